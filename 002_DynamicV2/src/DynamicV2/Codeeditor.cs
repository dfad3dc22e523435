/*
 * Lets the user write C# for a control on a designer form, compile it, and run it against that
 * form's live controls. The editor text is a generated class: its Declarations region holds one
 * field per control on the form and a ControlInit method that assigns each field from a list by
 * position. The tree on the right lists the form's controls with their properties, and the edited
 * control's events; picking a node inserts code into the text. A timer recompiles the text every
 * 500 ms and records whether it compiles. On closing, a compiling text is built again, ControlInit
 * is invoked with the form's controls, and the text is stored in the control's Tag so a later
 * editor reloads it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using LoadExtensions;
using System.Reflection;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using QWhale.Editor; using QWhale.Syntax;
using Dyncontrols;

namespace DynamicV2
{
    public class Codeeditor : Form 
    {
        /// <summary>
        /// The control whose code is edited; the constructor replaces it with a clone when the
        /// control already carries saved code in Tag.
        /// </summary>
        public Control Patient;

        /// <summary>
        /// Set by each timer tick to whether the last compile had no errors; closing only compiles
        /// and applies the code while this is true. It starts true, so closing before the first
        /// tick still tries.
        /// </summary>
        public bool cancompile = true;

        private IContainer components = null;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private TreeView treeView1;
        private QWhale.Syntax.Parsers.CsParser csParser1;
        private SyntaxEdit syntaxEdit1;
        private ToolStrip toolStrip1;
        /// <summary>
        /// Drives the background compile check; enabled from the start with a 500 ms interval and
        /// stopped when the form closes.
        /// </summary>
        private Timer timer1;

        /// <summary>
        /// Replaces a control by a clone made by ControlFactory.CloneCtrl: the original is detached
        /// from its parent, its children are moved onto the clone, and the clone is attached where
        /// the original was. Callers must use the returned clone from then on.
        /// </summary>
        public Control Copyandaddmenu(Control tocopy)
        {//copy patient and move it + change virtual tool.
            Control original_parent = tocopy.Parent;
            // This is the original's live collection, not a copy.
            Control.ControlCollection originalcontrols = tocopy.Controls;
            Control new_ctrl =ControlFactory.CloneCtrl(tocopy);
            tocopy.Parent = null;
            tocopy = null;
            // ToArray snapshots the children first, because setting Parent removes each child from
            // originalcontrols while the loop runs.
            foreach(Control ctrl in originalcontrols.Cast<Control>().ToArray())
            {
                ctrl.Parent = new_ctrl;
            }
            new_ctrl.Parent = original_parent;
           
            return new_ctrl;
        }

        /// <summary>
        /// When Tag holds saved code, the patient is cloned and registered with its Mainwindow, and
        /// the Declarations region is then regenerated so the fields match the form's current
        /// controls. Otherwise a fresh template is written. Afterwards the tree is filled and the
        /// double-click handler is wired.
        /// </summary>
        public Codeeditor(Control patient)
        {

            Patient = patient;
            InitializeComponent();
            if (patient.Tag != null)
            {

                this.syntaxEdit1.Text = patient.Tag.ToString();
                Patient=Copyandaddmenu(patient);
                
                Extensions.Control_MoveandResize(Patient);
                // Assumes the clone's form is a Mainwindow, since Addmenu is called on the cast
                // result.
                Mainwindow form = Patient.FindForm() as Mainwindow;

                form.Addmenu(Patient);
                collapsetext();
               
                UpdateText();

            }
            else
            {
                SetText();
            }

            this.Text = "Codeditor of: " + Patient.Name;

            TreeNode events = new TreeNode("Events");
            TreeNode ctrls = new TreeNode("Controls");

            

            EventInfo[] Ev = Patient.GetType().GetEvents();
            // Icon for the event nodes; a blank 16x16 bitmap is used when the attribute yields no
            // image. It is added to the list first, so it sits at index 0.
            Icon imageIcon = Icon.FromHandle(new Bitmap(new ToolboxBitmapAttribute(Ev[0].GetType()).GetImage(Ev[0]) ?? new Bitmap(16, 16)).GetHicon());

            ImageList ilist = new ImageList();
            ilist.Images.Add("Event", imageIcon);
            treeView1.ImageList = ilist;

            // Same enumeration that get_varnames and get_zuweisung walk, so tree entries follow
            // the order of the generated fields.
            IEnumerable<Control> ch = Patient.FindForm().GetSelfAndChildrenRecursive();

            int counter = 0;
            foreach (Control cc in ch)
            {
                // counter is raised before use, so the first control gets image index 1, matching
                // its image's position right after the "Event" image at index 0.
                counter++;
                Icon imageIcon2 = Icon.FromHandle(new Bitmap(new ToolboxBitmapAttribute(cc.GetType()).GetImage(cc) ?? new Bitmap(16, 16)).GetHicon());
                if (cc.Name == "Mainwindow")
                {
                    // The form named Mainwindow shows its own window icon instead of a toolbox
                    // bitmap.
                    imageIcon2 = (cc as Form).Icon;
                }

                ilist.Images.Add(cc.Name, imageIcon2);

                TreeNode node = new TreeNode(cc.Name);
                PropertyInfo[] props = cc.GetType().GetProperties();
                foreach (PropertyInfo prop in props)
                {
                    node.Nodes.Add(prop.Name);
                    // The tooltip holds the property's type name.
                    node.LastNode.ToolTipText = prop.GetGetMethod().ReturnType.ToString();
                }
               
                node.ImageKey = cc.Name;
                node.ImageIndex = node.SelectedImageIndex = counter;
                ctrls.Nodes.Add(node);
            }

            // Events are sorted by name so the Events branch reads alphabetically.
            Ev=Ev.OrderBy(x => x.Name).ToArray();
            foreach (EventInfo ei in Ev)
            {
                TreeNode node = new TreeNode(ei.Name);
                node.ImageKey = "Event";
                events.Nodes.Add(node);
            }
            treeView1.Nodes.Add(ctrls);
            treeView1.Nodes.Add(events);

            foreach (TreeNode node in treeView1.Nodes)
            {
                node.Expand();
            }
            ToolTip ToolTip1 = new ToolTip()
            {
                AutoPopDelay = 5000,
                InitialDelay = 1000,
                ReshowDelay = 500,
                ShowAlways=true,
                
            };

            ToolTip1.SetToolTip(
                this.treeView1,
                "Hello");
            
            treeView1.NodeMouseDoubleClick +=
        new TreeNodeMouseClickEventHandler(Node_Click);
        }

        /// <summary>
        /// Enter in the tree does the same as a double-click on the selected node; Node_Click does
        /// not use the sender.
        /// </summary>
        void treeView1_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                TreeNodeMouseClickEventArgs er = new TreeNodeMouseClickEventArgs(treeView1.SelectedNode,
                                                            MouseButtons.Left,0,0,0);

                Node_Click(null,er);
            }
            
        }

        /// <summary>
        /// For a child of Events, this adds a subscription and an empty handler; for any other
        /// non-root node, it inserts a member access at the caret. Root nodes do nothing.
        /// </summary>
        private void Node_Click(Object sender,TreeNodeMouseClickEventArgs e)
        {
            if (e.Node.Parent != null && e.Node.Parent.Text == "Events")
            {
                List<System.Reflection.EventInfo> matchingevents = Patient.GetType().GetEvents().Where(y => y.Name == e.Node.Text).ToList();


                string subscription = "\t\t\t" + Patient.Name + "." + e.Node.Text + "+=";
                string vars = "EventArgs e)";
                // When the name does not match exactly one event, the generic EventHandler
                // signature with EventArgs is used.
                if (matchingevents.Count == 1)
                {
                    string handlertype = matchingevents[0].EventHandlerType.Name;

                    // The handler's argument type is the second parameter of the delegate's Invoke
                    // method, e.g. MouseEventArgs for a MouseEventHandler event.
                    vars =
                        matchingevents[0].EventHandlerType.GetMethod("Invoke").
                            GetParameters()[1].ParameterType.Name + " e)";


                    subscription = subscription + " new " + handlertype + "(" + Patient.Name + "_" + e.Node.Text + ");";
                }
                else
                {
                    subscription = subscription + "new EventHandler(" + Patient.Name + "_" + e.Node.Text + ");";
                }

                string methoddecl = "\r\n        protected void "
                                    + Patient.Name + "_" + e.Node.Text +
                                    " (object sender, "
                                    +
                                    vars +
                                    "\r\n        {\r\n            \r\n        }\r\n        ";

                // Finds the "Name =" assignment that get_zuweisung writes into ControlInit, then
                // removes that line and puts it back followed by the subscription. For button1 and
                // Click the result is "button1.Click+= new EventHandler(button1_Click);", the "+=
                // new" form UpdateText keeps.
                int controlline = this.syntaxEdit1.Text.IndexOf(Patient.Name + " =", 0);
                int controllineend = this.syntaxEdit1.Text.IndexOf("\n", controlline);
                string tocontinue = syntaxEdit1.Text.Substring(controlline, controllineend - controlline);
                this.syntaxEdit1.Text = this.syntaxEdit1.Text.Remove(controlline, controllineend - controlline);
                this.syntaxEdit1.Text = this.syntaxEdit1.Text.Insert(controlline, tocontinue + "\n" + subscription);
                // The empty handler goes right after the "//User Code:" marker line, which the
                // template asks the user not to delete.
                int usercode = this.syntaxEdit1.Text.IndexOf("//User Code:", 0);
                int usercodeend = this.syntaxEdit1.Text.IndexOf("\n", usercode);

                this.syntaxEdit1.Text = this.syntaxEdit1.Text.Insert(usercodeend, methoddecl);
                this.syntaxEdit1.Focus();


            }
            else
            {
                if (e.Node.Parent != null)
                {
                    // Example: the Text property under button1 inserts "button1.Text=".
                    string s = e.Node.Parent.Text + "." + e.Node.Text + "=";
                    this.syntaxEdit1.Insert(s);
                }
            }
        }

        /// <summary>
        /// Builds the outline, then collapses the first block and every line holding "#region", so
        /// the generated declarations start folded.
        /// </summary>
        private void collapsetext()
        {
            this.syntaxEdit1.Outlining.OutlineText();
           this.syntaxEdit1.Outlining.Collapse(0);
           for (int i = 0; i < syntaxEdit1.Lines.Count; i++)
           {
               if (syntaxEdit1.Lines[i].Contains("#region"))
               {
                   this.syntaxEdit1.Outlining.Collapse(i);
               }
           }


        }


        /// <summary>
        /// Rebuilds the Declarations region for the form's current controls while keeping event
        /// subscriptions the user already added.
        /// </summary>
        private void UpdateText()
        {

            int insertindex =
                syntaxEdit1.Text.IndexOf("#region Declarations") + "#region Declarations".Length + 1;
            
          
            // Minus 10 steps back over the "\n" plus nine spaces that SetText's template puts
            // before the end marker, so that indentation lies outside the replaced range.
            int regionend = syntaxEdit1.Text.IndexOf("#endregion Declarations")-10;


            string declarations_string = get_varnames();
            string initialisation_string = get_zuweisung();


            List<string> lines = syntaxEdit1.Text.Split('\n').ToList();


            // Subscriptions live inside ControlInit, which is about to be replaced. They are
            // gathered from the whole text before removal and appended at the end of the new
            // ControlInit; only lines containing "+= new" carry over.
            List<string> funcstoinsert =
                lines.Where(y => y.Contains("+= new")).ToList();

            string funcstring = string.Join("\n", funcstoinsert.ToArray()); 



            string regiontext = declarations_string +
                "\r\n        //All initializations:\r\n        public void ControlInit(object Controlobj,List<Control> Customercollection )\r\n        {\r\n"+initialisation_string+funcstring+"\r\n        }";


            syntaxEdit1.Text = this.syntaxEdit1.Text.Remove(insertindex, regionend - insertindex);
            syntaxEdit1.Text = this.syntaxEdit1.Text.Insert(insertindex,regiontext);

            
        }

        /// <summary>
        /// Writes one private field per control, typed by its full type name, e.g. "private
        /// System.Windows.Forms.Button button1;". The control named Mainwindow is declared as Form.
        /// </summary>
        private string get_varnames()
        {
            IEnumerable<Control> ctrls = Patient.FindForm().GetSelfAndChildrenRecursive();
            string text = null;
            foreach (Control ctrl in ctrls)
            {


                if(ctrl.Name!="Mainwindow")
                    text = text + "\t\tprivate "+ctrl.GetType().FullName+" "+ctrl.Name+";\n";

                if (ctrl.Name == "Mainwindow")
                    text = text + "\t\tprivate "+typeof (Form).FullName + " " + ctrl.Name + ";\n";
            }
            return text;
        }

        /// <summary>
        /// Writes one assignment per control, casting the list element at that control's position;
        /// both branches raise i, so it counts every control. The list passed to ControlInit on
        /// closing comes from the same enumeration, so the positions only line up while the form's
        /// controls and their order are unchanged.
        /// </summary>
        private string get_zuweisung()
        {
            string text = null;
           IEnumerable<Control> ctrls = Patient.FindForm().GetSelfAndChildrenRecursive();
                

            int i = 0;
            foreach (Control ctrl in ctrls)
            {
                if (ctrl.Name != "Mainwindow")
                {
                    text = text + "\t\t\t" + ctrl.Name + " = (" + ctrl.GetType().FullName + ")Customercollection[" + i + "];\n";
                    i++;
                }
                else
                {
                    text = text + "\t\t\t" + ctrl.Name + " = (" + typeof (Form).FullName + ")Customercollection[" + i + "];\n";
                    i++;
                }

            }
            return text;
        }


        /// <summary>
        /// Writes the starting template with namespace Dynamicform, class Changeclass, the
        /// Declarations region and the "//User Code:" marker that Node_Click searches for.
        /// </summary>
        private void SetText()
        {
            string declarations_string= get_varnames();
            string initialisation_string =  get_zuweisung();

            syntaxEdit1.Text = "using System;\r\nusing System.Reflection;\r\nusing System.Windows.Forms;\r\nusing System.Drawing;\r\nusing System.Runtime.InteropServices;\r\nusing System.Collections.Generic;\r\nusing System.Text;\r\n\r\n\r\nnamespace Dynamicform\r\n{\r\n    public class Changeclass : Form\r\n    {\r\n        #region Declarations\r\n        //All controls and name declarations:\r\n"
                + declarations_string +
                "\r\n\r\n        //All initializations:\r\n        public void ControlInit(object Controlobj,List<Control> Customercollection )\r\n        {\r\n"
                + initialisation_string +
                "\r\n        }\r\n         #endregion Declarations\r\n        \r\n        //Choose an event on the right via doubleclick\r\n        //Do not delete this line\r\n        //User Code:\r\n\r\n    }\r\n}\r\n";
        collapsetext();
        }
        

        /// <summary>
        /// Compiles the editor text to an assembly file with warnings off, referencing only System,
        /// Windows Forms, Drawing and mscorlib. There is no await, so this runs on the caller's
        /// thread and returns an already completed task.
        /// </summary>
        async private Task<CompilerResults> compile()
        {
            CSharpCodeProvider cprov =
                new CSharpCodeProvider(new Dictionary<string, string> { { "CompilerVersion", "v3.5" } });
            CompilerParameters cp = new CompilerParameters { GenerateInMemory = false, GenerateExecutable = false, WarningLevel = 0 };
            cp.ReferencedAssemblies.Add(@"System.dll");
            cp.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            cp.ReferencedAssemblies.Add(@"System.Drawing.dll");
            cp.ReferencedAssemblies.Add("mscorlib.dll");

            CompilerResults cresult = cprov.CompileAssemblyFromSource(cp, syntaxEdit1.Text);
            return cresult;
        }


        /// <summary>
        /// On each tick, shows "Source File OK" or the first error's text in the status bar and
        /// sets cancompile accordingly.
        /// </summary>
        private async void timer1_Tick(object sender, EventArgs e)
        {
            CompilerResults cr = await compile();
            if (cr.Errors.Count == 0)
            {   toolStripStatusLabel1.Text = "Source File OK";
                cancompile = true;

            }
            else
            {
                toolStripStatusLabel1.Text = cr.Errors[0].ErrorText;
                cancompile = false;
            }
        }

        /// <summary>
        /// Applies the code without closing the window, through the same path that closing uses.
        /// </summary>
        public void Compile()
        {
            Codeeditor_FormClosing(null, null);
        }

        /// <summary>
        /// Stops the timer first. If the last check passed, it compiles again, creates
        /// Dynamicform.Changeclass from the template's names, and calls ControlInit with the
        /// patient and all the form's controls.
        /// </summary>
        public void Codeeditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            timer1.Enabled = false;
            
            if (cancompile)
            {

                // Result does not wait on other work here, because compile completes
                // synchronously.
                CompilerResults cr = compile().Result;

                if (cr.Errors.Count == 0)
                {
                    object classobj = cr.CompiledAssembly.CreateInstance("Dynamicform.Changeclass");


                    MethodInfo methodinfo = classobj.GetType().GetMethod("ControlInit");

                    IEnumerable<Control> p = Patient.FindForm().GetSelfAndChildrenRecursive();
                    try
                    {
                        // A wrong cast or an out-of-range index in the generated assignments
                        // surfaces here as an exception from Invoke.
                        methodinfo.Invoke(classobj, new object[] {Patient, p.ToList()});

                        
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("A control was not found, deleted or renamed!");
                        Patient.Tag = null;
                    }

                    // Stores the source in Tag; the constructor's saved-code branch reloads it
                    // from there.
                    Patient.Tag = syntaxEdit1.Text;
                }
            }
        }

        /// <summary>
        /// Disposing the components container also disposes the timer and the editor, which were
        /// created with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the editor on the left and the tree anchored to the right, with the status
        /// label below for the compile result. It starts the timer enabled and wires FormClosing.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Codeeditor));
            this.statusStrip1 = new StatusStrip();
            this.toolStripStatusLabel1 = new ToolStripStatusLabel();
            this.treeView1 = new TreeView();
            this.csParser1 = new QWhale.Syntax.Parsers.CsParser();
            this.syntaxEdit1 = new SyntaxEdit(this.components);
            this.toolStrip1 = new ToolStrip();
            this.timer1 = new Timer(this.components);
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] { this.toolStripStatusLabel1 });
            this.statusStrip1.Location = new Point(0, 598);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(1014, 22);
            this.statusStrip1.TabIndex = 0;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new Size(0, 17);
            // 
            // treeView1
            // 
            this.treeView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.treeView1.Location = new Point(768, 32);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new Size(246, 566);
            this.treeView1.TabIndex = 1;
            this.treeView1.PreviewKeyDown += new PreviewKeyDownEventHandler(this.treeView1_PreviewKeyDown);
            // 
            // csParser1
            // 
            this.csParser1.DefaultState = 0;
            this.csParser1.Options = SyntaxOptions.Outline | SyntaxOptions.SmartIndent | SyntaxOptions.CodeCompletion
                | SyntaxOptions.SyntaxErrors | SyntaxOptions.FormatSpaces | SyntaxOptions.QuickInfoTips
                | SyntaxOptions.CodeCompletionTabs | SyntaxOptions.SmartFormat | SyntaxOptions.CodeCompletionBrackets;
            this.csParser1.XmlScheme = resources.GetString("csParser1.XmlScheme");
            // 
            // syntaxEdit1
            // 
            this.syntaxEdit1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.syntaxEdit1.BackColor = SystemColors.Window;
            this.syntaxEdit1.Cursor = Cursors.IBeam;
            this.syntaxEdit1.Font = new Font("Courier New", 10F);
            this.syntaxEdit1.Lexer = this.csParser1;
            this.syntaxEdit1.Location = new Point(0, 32);
            this.syntaxEdit1.Name = "syntaxEdit1";
            this.syntaxEdit1.Outlining.AllowOutlining = true;
            this.syntaxEdit1.SearchGlobal = false;
            this.syntaxEdit1.Size = new Size(762, 566);
            this.syntaxEdit1.TabIndex = 2;
            this.syntaxEdit1.Text = "";
            // 
            // toolStrip1
            // 
            this.toolStrip1.Location = new Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new Size(1014, 25);
            this.toolStrip1.TabIndex = 3;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 500;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // Codeeditor
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1014, 620);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.syntaxEdit1);
            this.Controls.Add(this.treeView1);
            this.Controls.Add(this.statusStrip1);
            this.Name = "Codeeditor";
            this.Text = "Codeeditor";
            this.FormClosing += new FormClosingEventHandler(this.Codeeditor_FormClosing);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }


    }
}
