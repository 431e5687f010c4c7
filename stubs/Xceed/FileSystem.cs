// Stand-in for Xceed.FileSystem of Xceed Zip for .NET: no licence key is valid here, so every object and call is refused with a LicenseException.
using System;
using System.ComponentModel;

namespace Xceed.FileSystem
{
    internal static class Licence
    {
        internal static LicenseException Refused(Type type)
        {
            return new LicenseException(type, null, "Xceed Zip for .NET: no valid licence, " + type.FullName + " cannot be used.");
        }
    }

    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    public abstract class FileSystemItem
    {
        protected FileSystemItem() => throw Licence.Refused(GetType());
        public string FullName => throw Licence.Refused(GetType());
        public bool Exists => throw Licence.Refused(GetType());
        public void Create() => throw Licence.Refused(GetType());
    }

    public abstract class AbstractFolder : FileSystemItem
    {
        public AbstractFolder GetFolder(string folderName) => throw Licence.Refused(GetType());
        public void CopyItemsTo(AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles) => throw Licence.Refused(GetType());
        public void MoveItemsTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool recursive, bool replaceExistingFiles) => throw Licence.Refused(GetType());
    }

    public abstract class AbstractFile : FileSystemItem
    {
        public long Size => throw Licence.Refused(GetType());
        public AbstractFile CopyTo(AbstractFolder destinationFolder, bool replaceExistingFiles) => throw Licence.Refused(GetType());
        public AbstractFile CopyTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool replaceExistingFiles) => throw Licence.Refused(GetType());
    }

    public class AutoBatchUpdate : IDisposable
    {
        public AutoBatchUpdate(AbstractFolder folder) => throw Licence.Refused(GetType());
        public void Dispose() => throw Licence.Refused(GetType());
    }

    public class FileSystemInternalException : Exception
    {
        private FileSystemInternalException() => throw Licence.Refused(GetType());
    }

    public enum ItemExceptionAction
    {
        Abort,
        Ignore,
        Retry
    }

    public class FileSystemEvents
    {
        public FileSystemEvents() => throw Licence.Refused(GetType());
        public event EventHandler<ByteProgressionEventArgs> ByteProgression { add => throw Licence.Refused(GetType()); remove => throw Licence.Refused(GetType()); }
        public event EventHandler<ItemExceptionEventArgs> ItemException { add => throw Licence.Refused(GetType()); remove => throw Licence.Refused(GetType()); }
    }

    public class ProgressionInfo
    {
        private ProgressionInfo() => throw Licence.Refused(GetType());
        public int Percent => throw Licence.Refused(GetType());
        public long Processed => throw Licence.Refused(GetType());
    }

    public class ByteProgressionEventArgs : EventArgs
    {
        private ByteProgressionEventArgs() => throw Licence.Refused(GetType());
        public ProgressionInfo AllFilesBytes => throw Licence.Refused(GetType());
        public ProgressionInfo CurrentFileBytes => throw Licence.Refused(GetType());
        public FileSystemItem CurrentItem => throw Licence.Refused(GetType());
    }

    public class ItemProgressionEventArgs : EventArgs
    {
        private ItemProgressionEventArgs() => throw Licence.Refused(GetType());
        public ProgressionInfo AllItems => throw Licence.Refused(GetType());
        public FileSystemItem CurrentItem => throw Licence.Refused(GetType());
    }

    public class ItemExceptionEventArgs : EventArgs
    {
        private ItemExceptionEventArgs() => throw Licence.Refused(GetType());
        public ItemExceptionAction Action { set => throw Licence.Refused(GetType()); }
        public Exception Exception => throw Licence.Refused(GetType());
        public FileSystemItem CurrentItem => throw Licence.Refused(GetType());
    }
}
