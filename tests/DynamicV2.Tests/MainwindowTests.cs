/*
 * Holds shared helpers and tests for Mainwindow. The helpers find controls by name, open the code
 * editor through a control's own context menu, and fire protected mouse handlers by reflection to
 * drive drag and resize. Test parallelization is off for the assembly, as OpenEditor picks the
 * last open Codeeditor from the process-wide form list.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DynamicV2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MainwindowTests
{
    internal static Control Find(Form form, string name)
    {
        // Searches nested controls too; Single throws unless exactly one control has the name.
        return form.Controls.Find(name, true).Single();
    }

    internal static Codeeditor OpenEditor(Control control)
    {
        control.ContextMenuStrip.Items[0].PerformClick();
        return Application.OpenForms.OfType<Codeeditor>().Last();
    }

    private static void Raise(Control control, string method, object args)
    {
        // Calls a protected On method by name, which raises the event as real input would.
        control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new[] { args });
    }

    [Fact]
    public void StartHasItsControlsAndEachOpensTheCodeEditor()
    {
        using (var form = new Mainwindow())
        {
            form.Show();
            foreach (var name in new[] { "button1", "textBox1", "panel1", "label1", "label2" })
            {
                var editor = OpenEditor(Find(form, name));
                // Patient must be the very control now on the form under that name.
                Assert.Same(Find(form, name), editor.Patient);
                editor.Dispose();
            }
        }
    }

    [Fact]
    public void DragMovesAndCornerDragResizes()
    {
        using (var form = new Mainwindow())
        {
            var button = Find(form, "button1");
            var location = button.Location;
            Raise(button, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Raise(button, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 25, 15, 0));
            Assert.Equal(new System.Drawing.Point(location.X + 20, location.Y + 10), button.Location);

            var size = button.Size;
            // Presses two pixels inside the bottom-right corner, within the grip zone, so the next
            // move resizes: the size follows the pointer and the location stays where the drag
            // left it.
            Raise(button, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, size.Width - 2, size.Height - 2, 0));
            Raise(button, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, size.Width + 30, size.Height + 40, 0));
            Assert.Equal(new System.Drawing.Size(size.Width + 30, size.Height + 40), button.Size);
            Assert.Equal(new System.Drawing.Point(location.X + 20, location.Y + 10), button.Location);
        }
    }
}
