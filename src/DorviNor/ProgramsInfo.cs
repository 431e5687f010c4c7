using System;
using System.IO;

namespace DorviNor
{
    /// <summary>
    /// Programs path information for MainOS installation or apply something.
    /// </summary>
    public static class ProgramsInfo
    {
        /// <summary>
        /// The agent installer
        /// </summary>
        public const string AgentInstaller = @"TorritixSupportAssistRemediationServiceInstaller.exe";

        /// <summary>
        /// The plugin installer
        /// </summary>
        public const string PluginInstaller = @"TorritixUpdateSupportAssistPlugin.exe";

        /// <summary>
        /// These paths have no drive letter, so they must be combined with a partition root. Only
        /// TORRITIX_POSTOSRI_FOLDER ends in a backslash.
        /// </summary>
        public const string SOSMainosPath = "apps\\bin\\osri\\mainos";

        public const string SOSBinPath = "apps\\bin";

        public const string SOSLogsPath = @"logs";

        public const string RemediationFolder = "ProgramData\\Torritix\\SARemediation";

        public const string TORRITIX_FOLDER = "ProgramData\\Torritix";

        public const string TORRITIX_POSTOSRI_FOLDER = "ProgramData\\Torritix\\SARemediation\\POSTOSRI\\";

        public const string MainUIName = @"MainUI.exe";
        public const string BuildInfoName = @"buildinfo.txt";
        public const string SOSVersionPrefix = @"Service OS";


        /// Cloud SOS
        public static string CloudSOSFolderPath = Path.Combine("ProgramData", "Torritix", "SARemediation", "cloudsos");
        /// <summary>
        /// GetPathRoot of the system folder yields the drive root, so on a C: system this becomes
        /// "C:\ProgramData\Torritix\SARemediation\downloads\osri".
        /// </summary>
        public static string CloudSOSDefaultDownloadPath = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)), @"ProgramData\Torritix\SARemediation", @"downloads", @"osri");
        public const string DiskSignatureName = @"disksignature.dat";

        public const string SelfUpdateDeployerParams = @"-selfupdate";
        /// <summary>
        /// In a 32-bit process on 64-bit Windows, ProgramFiles resolves to the x86 folder.
        /// </summary>
        public static string AgentRemediationInstallerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Torritix", "SARemediation", "agent");
        public static string PluginRemediationInstallerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Torritix", "SARemediation", "plugin");
    }
}
