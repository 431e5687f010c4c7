// Stand-in for Xceed.Zip of Xceed Zip for .NET: archives, events and QuickZip are refused like every Xceed object (no valid licence), no zip work is done.
using System;
using Xceed.FileSystem;

namespace Xceed.Zip
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    public enum ExtraHeaders
    {
        FileTimes = 1
    }

    public enum SplitNameFormat
    {
        Z = 1
    }

    public class ZipArchive : AbstractFolder
    {
        public ZipArchive(AbstractFile zipFile) => throw Licence.Refused(GetType());
        public static AbstractFolder DefaultTempFolder { set => throw Licence.Refused(typeof(ZipArchive)); }
        public AbstractFolder TempFolder { set => throw Licence.Refused(GetType()); }
        public ExtraHeaders ExtraHeaders { set => throw Licence.Refused(GetType()); }
        public long SplitSize { set => throw Licence.Refused(GetType()); }
        public SplitNameFormat SplitNameFormat { set => throw Licence.Refused(GetType()); }
    }

    public class ZipEvents : FileSystemEvents
    {
        public event EventHandler<ItemProgressionEventArgs> ItemProgression { add => throw Licence.Refused(GetType()); remove => throw Licence.Refused(GetType()); }
    }

    public class ZipItemInfo
    {
        private ZipItemInfo() => throw Licence.Refused(GetType());
        public bool Encrypted => throw Licence.Refused(GetType());
    }

    public static class QuickZip
    {
        public static void Unzip(string zipFileName, string destinationFolder, bool replaceExistingFiles, bool recursive, bool preservePaths, params string[] filesToUnzip)
            => throw Licence.Refused(typeof(QuickZip));
        public static void Unzip(string zipFileName, string destinationFolder, string password, bool replaceExistingFiles, bool recursive, bool preservePaths, params string[] filesToUnzip)
            => throw Licence.Refused(typeof(QuickZip));
        public static ZipItemInfo[] GetZipContents(string zipFileName, params string[] filesToList) => throw Licence.Refused(typeof(QuickZip));
    }
}
