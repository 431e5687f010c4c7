// Stands in for Windows' WMI (System.Management; Mono's throws NotImplementedException): objects and their properties.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal string ClassName = string.Empty;
        internal string NamespacePath;
        internal string Server;
        internal XElement Source;
        private List<PropertyData> _props = new List<PropertyData>();

        // an object bound to a path reads its instance from the repository on first use
        internal virtual List<PropertyData> Props
        {
            get { return _props; }
            set { _props = value; }
        }

        // takes the class, properties and methods of a repository element
        internal void Fill(XElement element, string className, string namespacePath, string server)
        {
            ClassName = className ?? string.Empty;
            NamespacePath = namespacePath;
            Server = server;
            Source = element;
            Props = element.Elements("property").Select(p => new PropertyData((string)p.Attribute("name"), WmiRepository.Value(p), (bool?)p.Attribute("key") ?? false)).ToList();
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(Props); }
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set
            {
                PropertyData data = Props.Find(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
                if (data == null)
                {
                    Props.Add(new PropertyData(propertyName, value, false));
                }
                else
                {
                    data.Value = value;
                }
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            if (propertyName.Equals("__PATH", StringComparison.OrdinalIgnoreCase))
            {
                return InstancePath()?.Path;
            }
            return Properties[propertyName].Value;
        }

        // \\server\namespace:Class.Key="value",... from the properties marked as keys; null for embedded objects and parameters
        internal ManagementPath InstancePath()
        {
            if (NamespacePath == null)
            {
                return null;
            }
            ManagementPath path = new ManagementPath(ClassName) { Server = Server, NamespacePath = NamespacePath };
            path.Keys.AddRange(Props.Where(p => p.IsKey).Select(p => new KeyValuePair<string, string>(p.Name, ManagementPath.Literal(p.Value))));
            path.IsSingleton = path.Keys.Count == 0;
            return path;
        }

        public void Dispose()
        {
            Props = new List<PropertyData>();
            Source = null;
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value, bool isKey)
        {
            Name = name;
            Value = value;
            IsKey = isKey;
        }

        internal bool IsKey { get; }

        public string Name { get; }

        public object Value { get; set; }
    }

    public class PropertyDataCollection
    {
        private readonly List<PropertyData> _props;

        internal PropertyDataCollection(List<PropertyData> props)
        {
            _props = props;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                return _props.Find(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)) ?? throw new ManagementException("Not found");
            }
        }
    }
}
