/*
 * Main form with a button, a text box and a panel holding two labels. After designer setup, each
 * of these five controls becomes draggable and resizable and gets a context menu that opens a code
 * editor on it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LoadExtensions;

namespace DynamicV2
{
    public class Mainwindow : Form
    {
        private Button button1;
        private TextBox textBox1;
        private Panel panel1;
        private Label label1;
        private Label label2;

        public Mainwindow()
        {
            InitializeComponent();
            foreach (Control ctrl in new Control[] { button1, textBox1, panel1, label1, label2 })
            {
                Extensions.Control_MoveandResize(ctrl);
                Addmenu(ctrl);
            }
        }

        public void Addmenu(Control control)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            // The lambda captures this control, so each menu opens an editor bound to its own
            // control.
            menu.Items.Add("Code editor", null, (sender, e) => new Codeeditor(control).Show());
            control.ContextMenuStrip = menu;
        }

        private void InitializeComponent()
        {
            this.button1 = new Button();
            this.textBox1 = new TextBox();
            this.panel1 = new Panel();
            this.label1 = new Label();
            this.label2 = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new Point(12, 12);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.Text = "button1";
            // 
            // textBox1
            // 
            this.textBox1.Location = new Point(12, 50);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(200, 20);
            // 
            // panel1
            // 
            this.panel1.BorderStyle = BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Location = new Point(12, 90);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(200, 100);
            // 
            // label1
            // 
            this.label1.Location = new Point(10, 10);
            this.label1.Name = "label1";
            this.label1.Size = new Size(100, 20);
            this.label1.Text = "label1";
            // 
            // label2
            // 
            this.label2.Location = new Point(10, 50);
            this.label2.Name = "label2";
            this.label2.Size = new Size(100, 20);
            this.label2.Text = "label2";
            // 
            // Mainwindow
            // 
            this.ClientSize = new Size(400, 300);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.panel1);
            this.Name = "Mainwindow";
            this.Text = "Mainwindow";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
