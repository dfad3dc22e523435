/*
 * Copies WinForms controls by capturing each control's type name and serializable property values
 * into a CBFormCtrl snapshot and building a new instance from it. The snapshot feeds three paths:
 * in-memory cloning (one control or a whole subtree), a byte array for a single control, and a
 * file holding a flattened tree. CreateControl rebuilds the instance and SetControlProperties
 * copies values back by property name. For files, GetSelfAndChildrenRecursive flattens the tree,
 * each entry is tagged with hash-code ids of itself and its parent, and Deserializefromfile
 * reattaches controls by matching those ids. Every read goes through CBFormCtrlBinder, which
 * limits the types the formatter may create.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace Dyncontrols
{
    public static class ControlFactory
    {
        /// <summary>
        /// create a control
        /// </summary>
        /// <param name="ctrlName"></param>
        /// <returns></returns>
        private static Control CreateControl(string ctrlName, string partialName)
        {
            try
            {
                // The namespace is used as a partial assembly name; if no such assembly loads or
                // it lacks the type, every loaded assembly is searched for namespace.name, and
                // First throws when none has it.
                Assembly assm = Assembly.LoadWithPartialName(partialName);
                Type t = assm?.GetType(partialName + "." + ctrlName) ?? AppDomain.CurrentDomain.GetAssemblies()
                    .Select(loaded => loaded.GetType(partialName + "." + ctrlName)).First(found => found != null);
                // Needs a public parameterless constructor; a failure here or above lands in the
                // catch.
                Control ctrl = (Control)Activator.CreateInstance(t);
                return ctrl;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("create control failed:" + ex.Message);
                // On failure a bare Control is returned, so callers always get a control and go on
                // setting properties on it; saved names that a bare Control lacks are simply not
                // matched.
                return new Control();
            }
        }
        /// <summary>
        /// 用属性列表给控件赋值
        /// </summary>
        /// <param name="ctrl"></param>
        /// <param name="propertyList"></param>
        private static void SetControlProperties(Control ctrl, Hashtable propertyList)
        {
            // Walks the target's own descriptors, so a table key the target lacks is ignored and a
            // property absent from the table keeps its default.
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(ctrl);
            foreach (PropertyDescriptor p in props)
            {
                if (propertyList.Contains(p.Name))
                {
                    object value = propertyList[p.Name];
                    // Each property is set on its own; a rejected value is logged to Trace and the
                    // remaining properties are still set.
                    try
                    {
                        p.SetValue(ctrl, value);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// 用属性列表给控件赋值 递归到子控件
        /// </summary>
        /// <param name="ctrl"></param>
        /// <param name="propertyList"></param>
        private static void SetControlProperties_recursive(Control ctrl, Hashtable propertyList)
        {
            // Same per-property copy as SetControlProperties; it does not visit child controls
            // itself, as CloneCtrl_recursive walks the children and calls this once per control.
            PropertyDescriptorCollection props = TypeDescriptor.GetProperties(ctrl);
            foreach (PropertyDescriptor p in props)
            {
                if (propertyList.Contains(p.Name))
                {
                    object value = propertyList[p.Name];
                    try
                    {
                        p.SetValue(ctrl, value);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// 克隆一个控件 递归 把它下面的子控件全部clone到复制
        /// </summary>
        /// <returns></returns>
        public static Control CloneCtrl_recursive(Control ctrl)
        {
            //将ctrl里面的控件名和属性序列化
            CBFormCtrl cbc = new CBFormCtrl(ctrl);
            //产生和ctrl相同的控件
            Control clone = CreateControl(cbc.CtrlName, cbc.PartialName);
            //用属性列表里面的属性使控件和ctrl一致
            SetControlProperties_recursive(clone, cbc.PropertyList);
            //遍历目前控件的所有子控件 全部克隆一份到复制
            Control[] controls = ctrl.Controls.Cast<Control>().ToArray();
            // Children are read into an array first and cloned depth-first, so a panel holding two
            // buttons yields a new panel with two new buttons added in the original order.
            foreach (Control control in controls)
            {
                clone.Controls.Add(CloneCtrl_recursive(control));
            }
            //返回复制
            return clone;
        }

        /// <summary>
        /// 克隆一个控件
        /// </summary>
        /// <param name="ctrl"></param>
        /// <returns></returns>
        public static Control CloneCtrl(Control ctrl)
        {
            // Copies only this control's properties; its Controls collection is not cloned, so the
            // result has no children.
            CBFormCtrl cbc = new CBFormCtrl(ctrl);
            Control clone = CreateControl(cbc.CtrlName, cbc.PartialName);
            SetControlProperties(clone, cbc.PropertyList);
            return clone;
        }

        /// <summary>
        /// 把一个control递归的内部的所有control全部拿出来放到一个listIenumber里面
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static IEnumerable<Control> GetSelfAndChildrenRecursive(this Control parent)
        {
            List<Control> controlsList = new List<Control>();
            // Post-order: descendants are added before their parent, so a form holding a panel
            // holding a button gives [button, panel, form].
            foreach (Control child in parent.Controls)
            {
                //nested children
                controlsList.AddRange(GetSelfAndChildrenRecursive(child));
            }
            // A control whose ToString text contains "Base" is left out, though its children are
            // still in the list.
            if (!parent.ToString().Contains("Base"))
                controlsList.Add(parent);
            return controlsList;
        }

        /// <summary>
        /// 把控件clone到一个数据文件
        /// </summary>
        /// <param name="patient"></param>
        /// <param name="filename"></param>
        public static void Serializetofile( Control patient, string filename)
        {
            //把控件内部里面的控件都拿出来
            IEnumerable<Control> controls= GetSelfAndChildrenRecursive(patient);
           //每个里面的内容clone到list
            List<Tuple<CBFormCtrl, string, string>> SerializedList = new List<Tuple<CBFormCtrl, string, string>>();
            foreach (Control i in controls)
            {
                //clone控件到一个Tuple item 加入到list
                if (i.Parent != null)
                {
                    // Ids are the string form of GetHashCode; the reader links a child to the
                    // entry whose id equals the child's parent id.
                    SerializedList.Add(new Tuple<CBFormCtrl, string, string>(new ControlFactory.CBFormCtrl(i), i.GetHashCode().ToString(), i.Parent.GetHashCode().ToString()));

                }
                else
                {
                    // Only a control without a Parent gets the literal "null" parent id; if
                    // patient itself sits in a container, its parent id names a control not in the
                    // file, so no entry carries "null".
                    SerializedList.Add(new Tuple<CBFormCtrl, string, string>(new ControlFactory.CBFormCtrl(i), i.GetHashCode().ToString(), "null"));
                }
            }
            //序列化file
            using (FileStream outFile = File.Create(filename))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                // The whole list, with its tuples and snapshots, is written as one object graph.
                formatter.Serialize(outFile, SerializedList);
                outFile.Close();
            }
        }
        /// <summary>
        /// 反序列化
        /// </summary>
        /// <param name="Serializedcontrol"></param>
        /// <returns></returns>
        public static Control Deserialize(byte[] Serializedcontrol)
        {
            MemoryStream ms = new MemoryStream();
            BinaryFormatter formatter = new BinaryFormatter { Binder = new CBFormCtrlBinder() };
            ms.Write(Serializedcontrol, 0, Serializedcontrol.Length);
            // The stream is rewound after writing; without the Seek the formatter would start
            // reading at the end.
            ms.Seek(0, SeekOrigin.Begin);
            //得到反序列化后的控件
            CBFormCtrl cbc = (CBFormCtrl)formatter.Deserialize(ms);
            //根据这个内容重新建立起一个控件
            Control ctrl = CreateControl(cbc.CtrlName, cbc.PartialName);
            // Only one control comes back, with no children, matching what Serialize writes.
            SetControlProperties(ctrl, cbc.PropertyList);
            return ctrl;
        }


        /// <summary>
        /// 序列化
        /// </summary>
        /// <param name="patient"></param>
        /// <returns></returns>
        public static byte[] Serialize(Control patient)
        {
            // A null control gives a null array rather than an exception.
            if (patient == null)
                return null;

            //把patient里面非过程性的信息写到(CBFormCtrl)中
            //同时调用序列化的方法把内容写到MemoryStream中
            //在MemoryStream中获得转化的结果
            CBFormCtrl cbc = new CBFormCtrl(patient);
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            formatter.Serialize(ms, cbc);
            return ms.ToArray();
        }



        /// <summary>
        /// 反序列化 从文件反序列化一个recursive的控件每个子控件的clone 
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static Control Deserializefromfile(string filename)
        {
            //读文件的内容，并且反序列化
            List<Tuple<CBFormCtrl, string, string>> DeserializedList = new List<Tuple<CBFormCtrl, string, string>>();
            using (FileStream inFile = File.OpenRead(filename))
            {
                BinaryFormatter formatter = new BinaryFormatter { Binder = new CBFormCtrlBinder() };
                // The as-cast yields null if the file's root object is not this list type.
                DeserializedList =formatter.Deserialize(inFile) as List<Tuple<CBFormCtrl, string, string>>;
                inFile.Close();
            }
            //用反序列化后的内容构造出控件
            List<Tuple<Control, string, string>> Namedobjects = new List<Tuple<Control, string, string>>();
            foreach (Tuple<CBFormCtrl, string, string> i in DeserializedList)
            {
                CBFormCtrl cbc = i.Item1;
                string Id = i.Item2;
                string ParentId = i.Item3;
                // First pass: every entry becomes a fresh control carrying its saved properties.
                Control ctrl = CreateControl(cbc.CtrlName, cbc.PartialName);
                //根据反序列化的方法把控件完全复制
                SetControlProperties(ctrl, cbc.PropertyList);
                //全部置empty 控制控件关系
                ctrl.Controls.Clear();
                //list数据每一项是控件和控件和parent的Id
                Tuple<Control, string, string> tu = new Tuple<Control, string, string>(ctrl, Id, ParentId);
                // Each control is stored with its own id and parent id; its Controls were cleared
                // just before, so the tree is built only from the saved ids.
                Namedobjects.Add(tu);
            }
            //逐对象的分析其内容 根据里面对parentid的记录重新rebuild起控件关系
            foreach (Tuple<Control, string, string> i in Namedobjects)
            {
                //得到序列化后的内容到有用的变量中
                Control ctrl = i.Item1;
                // Second pass: entries whose parent id is "null" stay roots.
                String parentid = i.Item3;
                //得到parent的id
                if (parentid == "null")
                    continue;
                //寻找其他所有对象是不是parent 如果找到了就写下他的parent
                List<Tuple<Control, string, string>> templist = Namedobjects.Where(y => y.Item2 == parentid).ToList();
                // Only an unambiguous match attaches; with no match or several equal ids the
                // control stays without a parent. Setting Parent adds the control to that parent's
                // Controls.
                if (templist.Count == 1)
                {
                    ctrl.Parent = templist[0].Item1;
                }
            }
            //取出最根部的父节点一般来说是form对象 如果没有就把拥有子控件数目最多的当作除最根部的父节点
            List<Tuple<Control, string, string>> parentnulls = Namedobjects.Where(y => y.Item3 == "null").ToList();
            // With no root or several, the control with the most members in its flattened tree
            // wins: a panel with two buttons counts 3 and each button 1, so the panel is chosen.
            // An empty list makes First throw.
            Control first;
            // With exactly one root entry, that root is returned.
            if (parentnulls.Count == 1)
            {
                first = parentnulls[0].Item1;
            }
            else
                first = Namedobjects.OrderByDescending(y => GetSelfAndChildrenRecursive(y.Item1).Count()).First().Item1;
            return first;
        }
        /// <summary>
        /// 反序列化时只允许控件文件里会有的类型: CBFormCtrl, 文件的Tuple列表, 属性表Hashtable 和属性值
        /// (枚举, framework 的结构和下面的类), 其他类型在建立之前就拒绝
        /// </summary>
        class CBFormCtrlBinder : SerializationBinder
        {
            /// <summary>
            /// Generic definitions listed here are accepted only when all their type arguments are
            /// accepted too.
            /// </summary>
            static readonly Type[] AllowedTypes =
            {
                typeof(CBFormCtrl), typeof(List<>), typeof(Tuple<,,>), typeof(string), typeof(Hashtable), typeof(Font), typeof(Bitmap),
                typeof(Icon), typeof(Version), typeof(TableLayoutSettings)
            };

            /// <summary>
            /// Assemblies of object, Point and Control; types from them pass only if they are value
            /// types or in System.Globalization.
            /// </summary>
            static readonly Assembly[] FrameworkAssemblies =
            {
                typeof(object).Assembly, typeof(Point).Assembly, typeof(Control).Assembly
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolving with throwOnError true, so an unknown type stops the read with an
                // exception, and a resolved type outside the allow list throws before any instance
                // is made.
                Type t = Type.GetType(typeName + ", " + assemblyName, true);
                if (!IsAllowed(t))
                    throw new SerializationException("Type not allowed in a saved control: " + t);
                return t;
            }

            static bool IsAllowed(Type t)
            {
                // Arrays pass when their element type is object or is itself allowed, for example
                // string[].
                if (t.IsArray)
                    return t.GetElementType() == typeof(object) || IsAllowed(t.GetElementType());
                // Example: List<Tuple<CBFormCtrl,string,string>> passes because List<>, Tuple<,,>,
                // CBFormCtrl and string are all listed.
                if (t.IsGenericType)
                    return AllowedTypes.Contains(t.GetGenericTypeDefinition()) && t.GetGenericArguments().All(IsAllowed);
                // && binds tighter than ||, so enums from any assembly and listed types pass
                // outright, while types from the framework assemblies also need to be value types
                // or in System.Globalization.
                return t.IsEnum || AllowedTypes.Contains(t) || FrameworkAssemblies.Contains(t.Assembly)
                    && (t.IsValueType || t.Namespace == "System.Globalization");
            }
        }
        /// <summary>
        /// Snapshot of one control: its type name, namespace and property values. Serializable so
        /// BinaryFormatter can write it, which also requires each stored value to be serializable.
        /// </summary>
        [Serializable]
        class CBFormCtrl
        {
            static DataFormats.Format format;
            //控件的名字和mem
            string ctrlName;
            string partialName;
            /// <summary>
            /// CreateControl joins namespace and name as namespace + "." + name to find the type
            /// again.
            /// </summary>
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

            //属性列表
            Hashtable propertyList = new Hashtable();
            /// <summary>
            /// Parameterless constructor leaves an empty property table.
            /// </summary>
            public CBFormCtrl()
            {
            }
            public CBFormCtrl(Control ctrl)
            {
                //得到控件名
                CtrlName = ctrl.GetType().Name;
                PartialName = ctrl.GetType().Namespace;
                //得到控件所有属性名
                PropertyDescriptorCollection props = TypeDescriptor.GetProperties(ctrl);
                foreach (PropertyDescriptor p in props)
                {
                    //如果该属性是串行化的就加入到序列化属性表中
                    try
                    {
                        // Only properties whose declared type is marked serializable are kept,
                        // except Form[] and Cursor; a getter that throws, or an Add on a repeated
                        // name, is logged and skipped.
                        if (p.PropertyType.IsSerializable && p.PropertyType != typeof(Form[]) && p.PropertyType != typeof(Cursor))
                        {
                            propertyList.Add(p.Name, p.GetValue(ctrl));
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                }
            }
        }
    }
}
