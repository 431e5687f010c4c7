// Stand-in for Xceed.FileSystem.Windows of Xceed Zip for .NET: its disk files and folders are refused like every Xceed object (no valid licence).
using Xceed.FileSystem;

namespace Xceed.FileSystem.Windows
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    public class WindowsDiskFile : AbstractFile
    {
        public WindowsDiskFile(string fullName) => throw Licence.Refused(GetType());
    }

    public class WindowsDiskFolder : AbstractFolder
    {
        public WindowsDiskFolder(string fullName) => throw Licence.Refused(GetType());
    }
}
