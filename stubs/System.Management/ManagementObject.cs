// Stands in for Windows' WMI (System.Management; Mono's throws NotImplementedException): instances, classes, searches.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObject : ManagementBaseObject
    {
        private readonly ManagementPath _path;
        private bool _bound;

        public ManagementObject(string path) : this(null, new ManagementPath(path), null)
        {
        }

        public ManagementObject(ManagementPath path) : this(null, path, null)
        {
        }

        /// <summary>
        /// The options argument is ignored here, while Windows applies it when binding.
        /// </summary>
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            _path = path;
            Scope = scope ?? new ManagementScope(path.NamespacePath.Length > 0 ? path.NamespacePath : WmiRepository.DefaultNamespace);
        }

        internal ManagementObject(XElement element, string className, string namespacePath, string server)
        {
            Fill(element, className, namespacePath, server);
            _bound = true;
            _path = InstancePath();
            Scope = new ManagementScope(namespacePath);
        }

        public ManagementScope Scope { get; set; }

        public ManagementPath Path
        {
            get { return _path; }
        }

        internal string EffectiveNamespace
        {
            get { return _path.NamespacePath.Length > 0 ? _path.NamespacePath : Scope.Namespace; }
        }

        internal override List<PropertyData> Props
        {
            get
            {
                Bound();
                return base.Props;
            }
            set { base.Props = value; }
        }

        private XElement Bound()
        {
            if (!_bound)
            {
                Get();
            }
            return Source;
        }

        // binds to the instance the path names, or for a class path to the class's methods
        public void Get()
        {
            if (!_path.IsClass)
            {
                ManagementObject found = WmiRepository.Find(EffectiveNamespace, _path);
                Fill(found.Source, found.ClassName, found.NamespacePath, found.Server);
            }
            else
            {
                ClassName = _path.ClassName;
                NamespacePath = EffectiveNamespace;
                Source = WmiRepository.Class(NamespacePath, ClassName);
            }
            _bound = true;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            List<XElement> entries = WmiRepository.Methods(Bound(), methodName);
            if (entries.Count == 0)
            {
                throw new ManagementException("Not found");
            }
            ManagementBaseObject parameters = new ManagementBaseObject();
            parameters.ClassName = "__PARAMETERS";
            parameters.Props = entries.SelectMany(m => m.Elements("in")).Select(i => (string)i.Attribute("name"))
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(n => new PropertyData(n, null, false)).ToList();
            return parameters;
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return WmiRepository.Invoke(Bound(), methodName, (i, n) => inParameters?.Props.Find(p => p.Name.Equals((string)i.Attribute("name"), StringComparison.OrdinalIgnoreCase))?.Value);
        }

        // in-parameters given in order; answers the method's ReturnValue
        public object InvokeMethod(string methodName, object[] args)
        {
            // Out-parameters other than ReturnValue are not written back into args here, unlike
            // Windows, which fills them in.
            ManagementBaseObject result = WmiRepository.Invoke(Bound(), methodName, (i, n) => args != null && n < args.Length ? args[n] : null);
            return result.Props.Find(p => p.Name == "ReturnValue")?.Value;
        }

        public override string ToString()
        {
            return _path.Path;
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path)
        {
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options)
        {
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(WmiRepository.Instances(EffectiveNamespace, Path.ClassName));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count
        {
            get { return _objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        // as Windows' collection lets its enumeration go; the objects taken from it stay whole
        public void Dispose()
        {
            _objects.Clear();
        }
    }

    public class ManagementObjectSearcher : System.ComponentModel.Component
    {
        public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(null, query)
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope ?? new ManagementScope(WmiRepository.DefaultNamespace);
            Query = query;
        }

        public ManagementScope Scope { get; set; }

        public ObjectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Wql.Select(Scope.Namespace, Query.QueryString));
        }
    }
}
