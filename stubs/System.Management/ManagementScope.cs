// Stands in for Windows' WMI (System.Management; Mono's throws NotImplementedException): scopes, options and errors.
namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path) : this(new ManagementPath(path), null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options) : this(new ManagementPath(path), options)
        {
        }

        public ManagementScope(ManagementPath path) : this(path, null)
        {
        }

        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            Path = path;
            Options = options ?? new ConnectionOptions();
        }

        public ManagementPath Path { get; set; }

        // the scope's namespace; a path without one means root\cimv2
        internal string Namespace
        {
            get { return Path.NamespacePath.Length > 0 ? Path.NamespacePath : WmiRepository.DefaultNamespace; }
        }

        public ConnectionOptions Options { get; set; }
    }

    public enum ImpersonationLevel
    {
        Default = 0,
        Anonymous = 1,
        Identify = 2,
        Impersonate = 3,
        Delegate = 4,
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; } = ImpersonationLevel.Impersonate;

        public bool EnablePrivileges { get; set; }
    }

    // no get option is read here: instances come whole from the repository
    public class ObjectGetOptions
    {
    }

    // no invoke option is read here: a method answers from the repository at once
    public class InvokeMethodOptions
    {
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
