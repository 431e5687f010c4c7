// Stands in for Windows' WMI (System.Management; Mono's throws NotImplementedException): the instances, read from the XML file named by WMI_REPOSITORY.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    // <wmi server="NAME">
    //   <instance namespace="root\cimv2" class="Win32_Volume">
    //     <property name="DeviceID" type="string" key="true">...</property>   (no type: null; "T[]" holds <item>s;
    //     <property name="Device" type="object" class="...">  <property .../>  </property>      "object" holds <property>s)
    //     <method name="Format"> <in name="FileSystem" type="string">NTFS</in> <out name="ReturnValue" type="uint">0</out> </method>
    //   </instance>
    //   <class namespace="root\WMI" class="BcdStore"> <method .../> </class>          (methods called on the class)
    // </wmi>
    // A call answers with the <out>s of the first <method> of its name whose <in>s all equal the call's in-parameters.
    internal static class WmiRepository
    {
        internal const string DefaultNamespace = @"root\cimv2";

        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "string", typeof(string) }, { "datetime", typeof(string) }, { "char", typeof(char) }, { "bool", typeof(bool) },
            { "byte", typeof(byte) }, { "sbyte", typeof(sbyte) }, { "short", typeof(short) }, { "ushort", typeof(ushort) },
            { "int", typeof(int) }, { "uint", typeof(uint) }, { "long", typeof(long) }, { "ulong", typeof(ulong) },
            { "double", typeof(double) }, { "object", typeof(ManagementBaseObject) },
        };

        /// <summary>
        /// An unset or missing WMI_REPOSITORY gives an empty repository, so every lookup throws
        /// "Not found" and every query yields nothing, where Windows would ask the live WMI
        /// service.
        /// </summary>
        private static XElement Load(out string server)
        {
            string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            // The file is reread on every call, so edits to it take effect on the next lookup.
            XElement root = string.IsNullOrEmpty(file) || !File.Exists(file) ? new XElement("wmi") : XDocument.Load(file).Root;
            server = (string)root.Attribute("server") ?? Environment.MachineName;
            return root;
        }

        private static IEnumerable<XElement> Of(XElement root, string kind, string namespacePath, string className)
        {
            return root.Elements(kind).Where(e => ManagementPath.SameNamespace((string)e.Attribute("namespace") ?? DefaultNamespace, namespacePath)
                && (className == null || className.Equals((string)e.Attribute("class"), StringComparison.OrdinalIgnoreCase)));
        }

        // a null class name takes the instances of every class
        internal static List<ManagementObject> Instances(string namespacePath, string className)
        {
            XElement root = Load(out string server);
            return Of(root, "instance", namespacePath, className)
                .Select(e => new ManagementObject(e, (string)e.Attribute("class"), (string)e.Attribute("namespace") ?? DefaultNamespace, server)).ToList();
        }

        // a <class> element holds the methods called on the class itself (static methods)
        internal static XElement Class(string namespacePath, string className)
        {
            return Of(Load(out string server), "class", namespacePath, className).FirstOrDefault();
        }

        // the instance whose properties named in the path hold the path's key values
        internal static ManagementObject Find(string namespacePath, ManagementPath path)
        {
            return Instances(namespacePath, path.ClassName).FirstOrDefault(o => path.Keys.All(k =>
                o.Props.Exists(p => p.Name.Equals(k.Key, StringComparison.OrdinalIgnoreCase) && Same(p.Value, ManagementPath.Unquote(k.Value)))))
                ?? throw new ManagementException("Not found");
        }

        internal static object Value(XElement element)
        {
            string type = (string)element.Attribute("type");
            if (type == null)
            {
                return null;
            }
            if (!type.EndsWith("[]"))
            {
                return Scalar(type, element);
            }
            string itemType = type.Substring(0, type.Length - 2);
            object[] items = element.Elements("item").Select(i => Scalar(itemType, i)).ToArray();
            Array array = Array.CreateInstance(TypeOf(itemType), items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }

        private static Type TypeOf(string type)
        {
            return Types.TryGetValue(type, out Type t) ? t : throw new ManagementException("Type mismatch: " + type);
        }

        private static object Scalar(string type, XElement element)
        {
            Type t = TypeOf(type);
            string text = element.Value;
            if (t == typeof(ManagementBaseObject))
            {
                ManagementBaseObject embedded = new ManagementBaseObject();
                embedded.Fill(element, (string)element.Attribute("class"), null, null);
                return embedded;
            }
            if (t == typeof(string))
            {
                return text;
            }
            if (t == typeof(char))
            {
                return text.Length == 0 ? '\0' : text[0];
            }
            if (t == typeof(bool))
            {
                return bool.Parse(text.Trim());
            }
            if (text.Trim().StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ChangeType(ulong.Parse(text.Trim().Substring(2), NumberStyles.HexNumber), t, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
        }

        internal static string Text(object value)
        {
            if (value is IEnumerable items && !(value is string))
            {
                return string.Join(",", items.Cast<object>().Select(Text));
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool Same(object value, object other)
        {
            return value != null && other != null && string.Equals(Text(value), Text(other), StringComparison.OrdinalIgnoreCase);
        }

        internal static List<XElement> Methods(XElement instance, string methodName)
        {
            return instance?.Elements("method").Where(m => methodName.Equals((string)m.Attribute("name"), StringComparison.OrdinalIgnoreCase)).ToList()
                ?? new List<XElement>();
        }

        // the out-parameters of the first <method> entry whose <in>s all equal the given in-parameters
        internal static ManagementBaseObject Invoke(XElement instance, string methodName, Func<XElement, int, object> given)
        {
            List<XElement> entries = Methods(instance, methodName);
            if (entries.Count == 0)
            {
                throw new ManagementException("Invalid method");
            }
            XElement entry = entries.FirstOrDefault(m => m.Elements("in").Select((i, n) => Same(Value(i), given(i, n))).All(ok => ok))
                ?? throw new ManagementException("Invalid method Parameter(s)");
            ManagementBaseObject result = new ManagementBaseObject();
            result.ClassName = "__PARAMETERS";
            result.Props = entry.Elements("out").Select(o => new PropertyData((string)o.Attribute("name"), Value(o), false)).ToList();
            return result;
        }
    }
}
