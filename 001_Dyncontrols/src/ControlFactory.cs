/*
 * Copies WinForms controls by recording each control's type name, namespace and the serializable
 * values of its designer-visible properties, then building a new instance of that type and writing
 * the values back. CBFormCtrl is the snapshot, and CreateControl with SetControlProperties turns a
 * snapshot back into a control. The clone methods go straight from snapshot to control in memory,
 * Serialize and Deserialize pass one snapshot through BinaryFormatter bytes, and the file methods
 * store a whole tree as a list of snapshots tagged with hash-code ids that Deserializefromfile
 * uses to rebuild the nesting. Reading, but not writing, goes through CBFormCtrlBinder, which
 * limits the types the formatter may build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace Dyncontrols
{
    public class ControlFactory
    {
        /// <summary>
        /// Snapshot of one control without its children: the type is kept as name plus namespace so
        /// the reader can look it up again, and property values are keyed by property name.
        /// </summary>
        [Serializable]
        private class CBFormCtrl
        {
            private static DataFormats.Format format;

            private string ctrlName;

            private string partialName;

            private Hashtable propertyList = new Hashtable();

            public string CtrlName
            {
                get { return ctrlName; }
                set { ctrlName = value; }
            }

            public string PartialName
            {
                get { return partialName; }
                set { partialName = value; }
            }

            public Hashtable PropertyList
            {
                get { return propertyList; }
            }

            public CBFormCtrl()
            {
            }

            public CBFormCtrl(Control ctrl)
            {
                CtrlName = ctrl.GetType().Name;
                PartialName = ctrl.GetType().Namespace;
                var properties = TypeDescriptor.GetProperties(ctrl);
                foreach (PropertyDescriptor property in properties)
                {
                    // Only property types marked serializable are kept, except Form[] and Cursor,
                    // which are excluded by name; a getter that throws, or a duplicate key in Add,
                    // is swallowed, so that property is left out and the rest are still captured.
                    try
                    {
                        if (property.PropertyType.IsSerializable && property.PropertyType != typeof(Form[]) && property.PropertyType != typeof(Cursor))
                        {
                            propertyList.Add(property.Name, property.GetValue(ctrl));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Used only on the reading side, so a stream can build the snapshot list and its values
        /// but no arbitrary type.
        /// </summary>
        private class CBFormCtrlBinder : SerializationBinder
        {
            // A saved control holds its CBFormCtrl, the file's list of tuples, the Hashtable of property values
            // and the values: enums, framework structs and these classes. Any other type is refused unbuilt.
            private static readonly Type[] AllowedTypes =
            {
                typeof(CBFormCtrl), typeof(List<>), typeof(Tuple<,,>), typeof(string), typeof(Hashtable), typeof(Font), typeof(Bitmap),
                typeof(Icon), typeof(Version), typeof(TableLayoutSettings)
            };

            private static readonly Assembly[] FrameworkAssemblies =
            {
                typeof(object).Assembly, typeof(Point).Assembly, typeof(Control).Assembly
            };

            /// <summary>
            /// throwOnError is true, so an unknown type name throws instead of returning null, and
            /// a refused type raises SerializationException, which escapes from Deserialize and
            /// Deserializefromfile.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = Type.GetType(typeName + ", " + assemblyName, true);
                if (!IsAllowed(type))
                    throw new SerializationException("Type not allowed in a saved control: " + type);
                return type;
            }

            /// <summary>
            /// Checks a type and everything inside it: List&lt;Tuple&lt;CBFormCtrl, string,
            /// string&gt;&gt; passes because List&lt;&gt; and Tuple&lt;,,&gt; are listed generic
            /// definitions and each argument passes in turn; arrays pass when their element type is
            /// object or passes.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                    return type.GetElementType() == typeof(object) || IsAllowed(type.GetElementType());
                if (type.IsGenericType)
                    return AllowedTypes.Contains(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAllowed);
                // && binds tighter than ||, so the framework-assembly test admits only value types
                // or System.Globalization types from those assemblies, while enums and the listed
                // types pass whatever their assembly.
                return type.IsEnum || AllowedTypes.Contains(type) || FrameworkAssemblies.Contains(type.Assembly)
                    && (type.IsValueType || type.Namespace == "System.Globalization");
            }
        }

        /// <summary>
        /// Never throws: any failure to find or build the type yields a plain Control, so the saved
        /// properties are then applied to that instead.
        /// </summary>
        private static Control CreateControl(string ctrlName, string partialName)
        {
            try
            {
                // The namespace doubles as the partial assembly name, which works when they match,
                // as with System.Windows.Forms.Button.
                Assembly asm = Assembly.LoadWithPartialName(partialName);
                // If that load or lookup gives nothing, each loaded assembly is searched for the
                // full name; First throws when none has it, which lands in the catch.
                Type type = asm?.GetType(partialName + "." + ctrlName) ?? AppDomain.CurrentDomain.GetAssemblies()
                    .Select(loaded => loaded.GetType(partialName + "." + ctrlName)).First(found => found != null);
                var createdCtrl = (Control)Activator.CreateInstance(type);
                return createdCtrl;

            }
            catch (Exception)
            {
                return new Control();
            }
        }

        /// <summary>
        /// Sets only properties that exist on the target and have a saved value, in the
        /// descriptor's order; setters that reject a value or are read-only throw, and those are
        /// ignored one by one.
        /// </summary>
        private static void SetControlProperties(Control ctrl, Hashtable propertyList)
        {
            var properties = TypeDescriptor.GetProperties(ctrl);
            foreach (PropertyDescriptor property in properties)
            {
                if (propertyList.Contains(property.Name))
                {
                    object value = propertyList[property.Name];
                    try
                    {
                        property.SetValue(ctrl, value);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Applies saved values the same way as SetControlProperties; the recursion over children
        /// happens in CloneCtrl_recursive.
        /// </summary>
        private static void SetControlProperties_recursive(Control ctrl, Hashtable propertyList)
        {
            var properties = TypeDescriptor.GetProperties(ctrl);
            foreach (PropertyDescriptor property in properties)
            {
                if (propertyList.Contains(property.Name))
                {
                    object value = propertyList[property.Name];
                    try
                    {
                        property.SetValue(ctrl, value);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Clones depth-first: each child is cloned with its own subtree and added to the new
        /// control, so the copy keeps the source's nesting and child order.
        /// </summary>
        public static Control CloneCtrl_recursive(Control ctrl)
        {
            var cbCtrl = new CBFormCtrl(ctrl);

            var createdCtrl = CreateControl(cbCtrl.CtrlName, cbCtrl.PartialName);

            SetControlProperties_recursive(createdCtrl, cbCtrl.PropertyList);

            var SubControlList = ctrl.Controls.Cast<Control>().ToArray();
            foreach (var subctrl in SubControlList)
            {
                createdCtrl.Controls.Add(CloneCtrl_recursive(subctrl));
            }

            return createdCtrl;
        }

        /// <summary>
        /// Copies only the control itself; its children are not cloned.
        /// </summary>
        public static Control CloneCtrl(Control ctrl)
        {
            var cbCtrl = new CBFormCtrl(ctrl);
            var createdCtrl = CreateControl(cbCtrl.CtrlName, cbCtrl.PartialName);
            SetControlProperties(createdCtrl, cbCtrl.PropertyList);
            return createdCtrl;
        }

        /// <summary>
        /// Gathers children before their parent, so for a tree the root comes last;
        /// Deserializefromfile also uses the count of this list to pick a root.
        /// </summary>
        private static IEnumerable<Control> GetSelfAndChildrenRecursive(Control parent)
        {
            var controlList = new List<Control>();

            foreach (Control child in parent.Controls)
            {
                controlList.AddRange(GetSelfAndChildrenRecursive(child));
            }
            // A control whose ToString contains "Base" is left out itself, but its children are
            // still gathered above.
            if (!parent.ToString().Contains("Base"))
                controlList.Add(parent);
            return controlList;
        }

        /// <summary>
        /// Each entry stores the snapshot, the control's hash code as an id and its parent's hash
        /// code, or "null" only when the control has no parent at all, so the saved root keeps an
        /// id for a parent that is not in the file.
        /// </summary>
        public static void Serializetofile(Control patient, string filename)
        {
            var controlList = GetSelfAndChildrenRecursive(patient);

            var SerializeablecontrolList = new List<Tuple<CBFormCtrl, string, string>>();
            foreach (Control ctrl in controlList)
            {
                if (ctrl.Parent != null)
                {
                    SerializeablecontrolList.Add(new Tuple<CBFormCtrl, string, string>(new CBFormCtrl(ctrl),
                        ctrl.GetHashCode().ToString(), ctrl.Parent.GetHashCode().ToString()));
                }
                else
                {
                    SerializeablecontrolList.Add(new Tuple<CBFormCtrl, string, string>(new CBFormCtrl(ctrl),
                        ctrl.GetHashCode().ToString(), "null"));
                }
            }

            // File.Create replaces any existing file with that name.
            using (FileStream serializationFile = File.Create(filename))
            {
                // Construct a BinaryFormatter and use it 
                // to serialize the data to the stream.
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(serializationFile, SerializeablecontrolList);
                // make sure to close the stream
                serializationFile.Close();
            }
        }

        /// <summary>
        /// Expects bytes holding one CBFormCtrl, as Serialize writes; the list written by
        /// Serializetofile fails the cast.
        /// </summary>
        public static Control Deserialize(byte[] Serializedcontrol)
        {
            MemoryStream pastedStream = new MemoryStream();
            BinaryFormatter formatter = new BinaryFormatter { Binder = new CBFormCtrlBinder() };
            pastedStream.Write(Serializedcontrol, 0, Serializedcontrol.Length);
            // Writing leaves the position at the end, so the stream is rewound before the
            // formatter reads it.
            pastedStream.Seek(0, SeekOrigin.Begin);

            var cbCtrl = (CBFormCtrl)formatter.Deserialize(pastedStream);
            var createdCtrl = CreateControl(cbCtrl.CtrlName, cbCtrl.PartialName);
            SetControlProperties(createdCtrl, cbCtrl.PropertyList);
            return createdCtrl;
        }

        /// <summary>
        /// Returns null for a null control; otherwise the bytes hold one snapshot of that control
        /// without children.
        /// </summary>
        public static byte[] Serialize(Control patient)
        {
            if (patient == null) return null;
            var cbCtrl = new CBFormCtrl(patient);

            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream dump = new MemoryStream();
            formatter.Serialize(dump, cbCtrl);
            return dump.ToArray();
        }

        /// <summary>
        /// Works in two passes: first every saved control is built, then each is attached to its
        /// parent, so a parent appearing later in the file can still be found.
        /// </summary>
        public static Control Deserializefromfile(string filename)
        {
            var SerializeablecontrolList = new List<Tuple<CBFormCtrl, string, string>>();
            using (FileStream serializationFile = File.OpenRead(filename))
            {
                BinaryFormatter formatter = new BinaryFormatter { Binder = new CBFormCtrlBinder() };
                // Deserialize the list.
                SerializeablecontrolList = formatter.Deserialize(serializationFile) as List<Tuple<CBFormCtrl, string, string>>;
            }


            var controlList = new List<Tuple<Control, string,string>>();
            foreach (var savedTuple in SerializeablecontrolList)
            {
                var cbCtrl = savedTuple.Item1;
                var hashId = savedTuple.Item2;
                var parentId = savedTuple.Item3;
                var createdCtrl = CreateControl(cbCtrl.CtrlName, cbCtrl.PartialName);
                SetControlProperties(createdCtrl, cbCtrl.PropertyList);
                // Clears any child controls the new instance already has, so only the children
                // recorded in the file end up under it.
                createdCtrl.Controls.Clear();
                var createdTuple = new Tuple<Control, string,string>(createdCtrl, hashId,parentId);
                controlList.Add(createdTuple);
            }

            // A control is attached only when exactly one created entry has its parent id; setting
            // Parent also adds it to that parent's Controls.
            foreach (var createdTuple in controlList)
            {
                var control = createdTuple.Item1;
                var parentid = createdTuple.Item3;
                var parentTuple = controlList.Where(y => y.Item2 == parentid).ToList();
                if (parentid != "null" && parentTuple.Count == 1)
                    control.Parent = parentTuple[0].Item1;
            }

            // With exactly one "null" entry that control is the root; otherwise, as when the saved
            // root itself had a parent, the control with the largest gathered subtree is returned,
            // e.g. a panel saved from inside a form wins because every other control lies under
            // it.
            var ControlWithOutParent = controlList.Where(y => y.Item3 == "null").ToList();


            if (ControlWithOutParent.Count == 1)
            {
                return ControlWithOutParent[0].Item1;
            }
            else
            {
                return controlList.OrderByDescending(y => GetSelfAndChildrenRecursive(y.Item1).Count()).First().Item1;
            }
        }
    }
}
