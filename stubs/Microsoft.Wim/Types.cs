// Stand-in for the handle, info, message and option types of ManagedWimgApi (Microsoft.Wim) that WimgApi's stand-in uses.
using System;
using System.Collections.Generic;

namespace Microsoft.Wim
{
    public delegate WimMessageResult WimMessageCallback(WimMessageType messageType, object message, object userData);

    public enum WimMessageType : uint
    {
        Progress = 0x9477
    }

    public enum WimMessageResult : uint
    {
        Success = 0,
        Abort = 0xFFFFFFFF
    }

    public enum WimFileAccess : uint
    {
        Read = 0x80000000
    }

    public enum WimCreationDisposition : uint
    {
        OpenExisting = 3
    }

    [Flags]
    public enum WimCreateFileOptions : uint
    {
        Verify = 0x2
    }

    public enum WimCompressionType : uint
    {
        None = 0
    }

    public enum WimSetReferenceMode : uint
    {
        Append = 0x10000
    }

    [Flags]
    public enum WimSetReferenceOptions : uint
    {
        None = 0
    }

    [Flags]
    public enum WimApplyImageOptions : uint
    {
        None = 0
    }

    public sealed class WimMessageProgress
    {
        internal WimMessageProgress(int percentComplete)
        {
            PercentComplete = percentComplete;
        }

        public int PercentComplete { get; }
    }

    public sealed class WimInfo
    {
        internal WimInfo(int imageCount, int totalParts)
        {
            ImageCount = imageCount;
            TotalParts = totalParts;
        }

        internal int ImageCount { get; }

        public int TotalParts { get; }
    }

    public sealed class WimHandle : IDisposable
    {
        internal WimHandle(string path, bool verify)
        {
            Path = path;
            Verify = verify;
            Wim = this;
        }

        internal WimHandle(WimHandle wim, int imageIndex)
        {
            Wim = wim;
            ImageIndex = imageIndex;
        }

        internal string Path { get; }
        internal bool Verify { get; }
        internal WimHandle Wim { get; }
        internal int ImageIndex { get; }
        internal string TemporaryPath { get; set; }
        internal List<string> References { get; } = new List<string>();
        internal bool IsClosed { get; private set; }

        public void Dispose()
        {
            IsClosed = true;
        }
    }
}
