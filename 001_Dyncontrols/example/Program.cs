/*
 * Builds a form holding a panel with a button and a text box. It then prints ControlFactory's
 * copies as indented trees: a single-control clone, a recursive clone of the panel, and a byte
 * round trip. Last, it saves the whole form to the file path given as the first argument and reads
 * it back.
 */
using System;
using System.Windows.Forms;
using Dyncontrols;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Prints one line per control with its type, name and quoted text, then recurses into its
        /// children with two more spaces; only the top call passes a title.
        /// </summary>
        private static void Print(string title, Control ctrl, string indent = "  ")
        {
            if (title != null)
                Console.WriteLine(title);
            Console.WriteLine(indent + ctrl.GetType().Name + " " + ctrl.Name + " \"" + ctrl.Text + "\"");
            foreach (Control child in ctrl.Controls)
                Print(null, child, indent + "  ");
        }

        private static void Main(string[] args)
        {
            var form = new Form { Name = "form1", Text = "Example form" };
            var panel = new Panel { Name = "panel1" };
            var button = new Button { Name = "button1", Text = "Press" };
            var textBox = new TextBox { Name = "textBox1", Text = "Some text" };
            panel.Controls.Add(button);
            panel.Controls.Add(textBox);
            form.Controls.Add(panel);

            Print("CloneCtrl(button1):", ControlFactory.CloneCtrl(button));
            Print("CloneCtrl_recursive(panel1):", ControlFactory.CloneCtrl_recursive(panel));
            Print("Deserialize(Serialize(textBox1)):", ControlFactory.Deserialize(ControlFactory.Serialize(textBox)));
            ControlFactory.Serializetofile(form, args[0]);
            Print("Deserializefromfile(" + args[0] + "):", ControlFactory.Deserializefromfile(args[0]));
        }
    }
}
