using System.Collections.Generic;

namespace ContractLib
{
    public class OSIdentityDatum
    {
        public string FileRelativePath { get; set; }
    }

    /// <summary>
    /// Per OS, the files whose presence on a partition identifies that OS.
    /// </summary>
    public class OSCriticalFileSettings : Dictionary<string, List<OSIdentityDatum>>
    {
        public OSCriticalFileSettings()
        {
            // Keys are matched exactly and case-sensitively. HasValidWin10Partition looks up
            // "Win10", and one existing file from the list is enough.
            this["Win10"] = new List<OSIdentityDatum>()
            {
                new OSIdentityDatum { FileRelativePath = @"Windows\System32\ntoskrnl.exe" },
                new OSIdentityDatum { FileRelativePath = @"Windows\System32\winload.efi" },
                new OSIdentityDatum { FileRelativePath = @"Windows\System32\config\SYSTEM" }
            };
        }
    }
}
