/*
 * Tests ControlFactory's shallow and recursive cloning, its byte and file round trips, and how it
 * rebuilds parent links from a file. It also checks that serialized data of a type that is not a
 * control is refused before any instance of it is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Dyncontrols;
using Xunit;

// Compiled into Dyncontrols.Tests (001's copy) and DynamicV2.Tests (002's copy).
public class ControlFactoryTests
{
    /// <summary>
    /// Panel with a non-default width and two named children, so clones can be checked for copied
    /// properties and child order.
    /// </summary>
    private static Panel PanelWithChildren()
    {
        var panel = new Panel { Name = "panel1", Width = 123 };
        panel.Controls.Add(new Button { Name = "button1", Text = "Go" });
        panel.Controls.Add(new TextBox { Name = "textBox1", Text = "hello" });
        return panel;
    }

    [Fact]
    public void CloneCtrlCopiesPropertiesWithoutChildren()
    {
        var panel = PanelWithChildren();
        var clone = ControlFactory.CloneCtrl(panel);
        Assert.IsType<Panel>(clone);
        Assert.NotSame(panel, clone);
        Assert.Equal("panel1", clone.Name);
        Assert.Equal(123, clone.Width);
        // The shallow clone copies properties only, while the original keeps its two children.
        Assert.Empty(clone.Controls);
        Assert.IsType<Widgets.Dial>(ControlFactory.CloneCtrl(new Widgets.Dial()));
    }

    [Fact]
    public void CloneCtrlRecursiveClonesTheTree()
    {
        var clone = ControlFactory.CloneCtrl_recursive(PanelWithChildren());
        Assert.IsType<Panel>(clone);
        Assert.Equal(new[] { "button1", "textBox1" }, clone.Controls.Cast<Control>().Select(c => c.Name));
        Assert.IsType<Button>(clone.Controls[0]);
        Assert.Equal("hello", clone.Controls[1].Text);
    }

    [Fact]
    public void SerializeRoundTripsAndNullGivesNull()
    {
        var copy = ControlFactory.Deserialize(ControlFactory.Serialize(new TextBox { Name = "textBox1", Text = "hello", Width = 77 }));
        Assert.IsType<TextBox>(copy);
        Assert.Equal("textBox1", copy.Name);
        Assert.Equal("hello", copy.Text);
        Assert.Equal(77, copy.Width);
        // A null control serializes to null rather than throwing.
        Assert.Null(ControlFactory.Serialize(null));
    }

    [Fact]
    public void BytesOrFileNamingAnotherTypeAreRefusedBeforeItIsBuilt()
    {
        var other = new MemoryStream();
        // These bytes come from the same formatter but hold a serializable class that is not a
        // control.
        new BinaryFormatter().Serialize(other, new NotAControl());
        Assert.Throws<SerializationException>(() => ControlFactory.Deserialize(other.ToArray()));
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, other.ToArray());
        Assert.Throws<SerializationException>(() => ControlFactory.Deserializefromfile(file));
        File.Delete(file);
        // Built stays false only if the type was rejected before deserialization completed an
        // instance and ran its OnDeserialized hook.
        Assert.False(NotAControl.Built);
    }

    [Fact]
    public void FileRebuildsTheTreeWithParentLinks()
    {
        var form = new Form { Name = "form1", Text = "Saved" };
        form.Controls.Add(PanelWithChildren());
        var file = Path.GetTempFileName();
        ControlFactory.Serializetofile(form, file);
        var root = ControlFactory.Deserializefromfile(file);

        Assert.IsType<Form>(root);
        Assert.Equal("Saved", root.Text);
        var panel = root.Controls.Cast<Control>().Single();
        Assert.Equal("panel1", panel.Name);
        // Sorts the names before comparing, so this checks which children came back, not their
        // order.
        Assert.Equal(new[] { "button1", "textBox1" }, panel.Controls.Cast<Control>().Select(c => c.Name).OrderBy(n => n));
        // The rebuilt child must point back to the rebuilt panel, not just to some copy.
        Assert.Same(panel, panel.Controls[0].Parent);

        // A control saved from inside its form: the largest rebuilt tree is the root.
        ControlFactory.Serializetofile(form.Controls[0], file);
        panel = ControlFactory.Deserializefromfile(file);
        File.Delete(file);
        Assert.Equal("panel1", panel.Name);
        Assert.Equal(2, panel.Controls.Count);
    }
}

/// <summary>
/// Serializable class whose OnDeserialized hook sets the static Built flag, marking whether any
/// instance was ever fully deserialized in this process.
/// </summary>
[Serializable]
public class NotAControl
{
    public static bool Built;

    [OnDeserialized]
    private void Deserialized(StreamingContext context)
    {
        Built = true;
    }
}

namespace Widgets
{
    // Its namespace is not the name of its assembly.
    public class Dial : Label
    {
    }
}
