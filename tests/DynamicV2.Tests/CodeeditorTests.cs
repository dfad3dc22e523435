/*
 * Drives the code editor opened from Mainwindow's context menus through reflection and named child
 * controls. It checks the generated declarations, the control and event tree, tree double-clicks
 * that insert code, and the timer-driven compile check. It also checks that closing the editor
 * applies the code to the live form and swaps in a fresh clone of the control.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DynamicV2;
using Xunit;
using static MainwindowTests;

public class CodeeditorTests
{
    /// <summary>
    /// Reaches the editor's code area by its control name and reads it as a TextBox, which
    /// SyntaxEdit derives from.
    /// </summary>
    private static TextBox Code(Codeeditor editor)
    {
        return (TextBox)editor.Controls["syntaxEdit1"];
    }

    /// <summary>
    /// Walks the tree by node text from the root, and First throws if any step is missing. It then
    /// calls the protected double-click handler directly, so the editor reacts as to a real left
    /// double-click.
    /// </summary>
    private static void DoubleClick(Codeeditor editor, params string[] path)
    {
        var tree = (TreeView)editor.Controls["treeView1"];
        TreeNode treeNode = null;
        foreach (var text in path)
            treeNode = (treeNode == null ? tree.Nodes : treeNode.Nodes).Cast<TreeNode>().First(n => n.Text == text);
        typeof(TreeView).GetMethod("OnNodeMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(treeNode, MouseButtons.Left, 2, 0, 0) });
    }

    /// <summary>
    /// Runs the check timer's tick at once instead of waiting, then returns the first status bar
    /// item's text.
    /// </summary>
    private static string Check(Codeeditor editor)
    {
        typeof(Codeeditor).GetMethod("timer1_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { null, null });
        return ((StatusStrip)editor.Controls["statusStrip1"]).Items[0].Text;
    }

    /// <summary>
    /// Generates a Click handler through the Events tree, puts an assignment right after its
    /// opening brace, and closes the editor so the code is applied; if the searched text is not
    /// found, Replace changes nothing.
    /// </summary>
    private static void WriteClickHandler(Control button)
    {
        var editor = OpenEditor(button);
        DoubleClick(editor, "Events", "Click");
        Code(editor).Text = Code(editor).Text.Replace("button1_Click (object sender, EventArgs e)\r\n        {", "button1_Click (object sender, EventArgs e)\r\n        {textBox1.Text = \"clicked\";");
        editor.Close();
    }

    [Fact]
    public void EditorWritesDeclarationsAndListsControlsAndEvents()
    {
        using (var form = new Mainwindow())
        {
            var editor = OpenEditor(Find(form, "button1"));
            var code = Code(editor).Text;
            foreach (var name in new[] { "button1", "textBox1", "panel1", "label1", "label2", "Mainwindow" })
            {
                Assert.Contains(" " + name + ";", code);
                Assert.Contains(name + " = (", code);
            }
            var tree = (TreeView)editor.Controls["treeView1"];
            // The first root must list six children; the first of them must offer a Text property,
            // and the second root must offer a Click event.
            Assert.Equal(6, tree.Nodes[0].Nodes.Count);
            Assert.Contains(tree.Nodes[0].Nodes.Cast<TreeNode>().First().Nodes.Cast<TreeNode>(), n => n.Text == "Text");
            Assert.Contains(tree.Nodes[1].Nodes.Cast<TreeNode>(), n => n.Text == "Click");
            editor.Dispose();
        }
    }

    [Fact]
    public void EventNodeWiresHandlerAndPropertyNodeInsertsAssignment()
    {
        using (var form = new Mainwindow())
        {
            var editor = OpenEditor(Find(form, "button1"));
            DoubleClick(editor, "Events", "Click");
            var code = Code(editor).Text;
            Assert.Contains("button1 = (System.Windows.Forms.Button)Customercollection[0];\n\t\t\tbutton1.Click+= new EventHandler(button1_Click);", code);
            Assert.True(code.IndexOf("protected void button1_Click (object sender, EventArgs e)") > code.IndexOf("//User Code:"));

            // Puts the caret at the very start so the property insert lands as a prefix; the
            // expected value is the earlier text with that prefix.
            Code(editor).Select(0, 0);
            DoubleClick(editor, "Controls", "textBox1", "Text");
            Assert.Equal("textBox1.Text=" + code, Code(editor).Text);
            editor.Dispose();
        }
    }

    [Fact]
    public void LiveCheckShowsOkOrFirstError()
    {
        using (var form = new Mainwindow())
        {
            var editor = OpenEditor(Find(form, "button1"));
            Assert.Equal("Source File OK", Check(editor));
            Assert.True(editor.cancompile);
            // Puts a method that calls an undeclared name into the user-code area, so the check
            // must report it and clear cancompile.
            Code(editor).Text = Code(editor).Text.Replace("//User Code:", "//User Code:\r\n void M() { undefinedName(); }");
            Assert.Contains("undefinedName", Check(editor));
            Assert.False(editor.cancompile);
            editor.Dispose();
        }
    }

    [Fact]
    public void ClosingAppliesCodeToTheLiveForm()
    {
        using (var form = new Mainwindow())
        {
            form.Show();
            var button = (Button)Find(form, "button1");
            WriteClickHandler(button);
            button.PerformClick();
            Assert.Equal("clicked", Find(form, "textBox1").Text);
            // Besides wiring the handler, closing stores the code text in the control's Tag.
            Assert.Contains("textBox1.Text = \"clicked\";", (string)button.Tag);
        }
    }

    [Fact]
    public void ReopeningKeepsCodeOnAFreshCloneWithItsChildren()
    {
        using (var form = new Mainwindow())
        {
            form.Show();
            var button = Find(form, "button1");
            WriteClickHandler(button);
            var editor = OpenEditor(button);
            Assert.Contains("textBox1.Text = \"clicked\";", Code(editor).Text);
            var newButton = (Button)Find(form, "button1");
            // Opening the editor put a new instance on the form in place of the control, and that
            // instance still carries the code.
            Assert.NotSame(button, newButton);
            editor.Close();
            newButton.PerformClick();
            Assert.Equal("clicked", Find(form, "textBox1").Text);

            var panel = Find(form, "panel1");
            // Two open-close rounds on the panel; the labels must end up inside whichever panel is
            // now on the form, so children move with the clone.
            OpenEditor(panel).Close();
            OpenEditor(panel).Close();
            Assert.NotSame(panel, Find(form, "panel1"));
            Assert.Same(Find(form, "panel1"), Find(form, "label1").Parent);
            Assert.Same(Find(form, "panel1"), Find(form, "label2").Parent);
        }
    }
}
