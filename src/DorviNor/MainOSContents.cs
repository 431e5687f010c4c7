using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LogWrapper;
using utilities;

// ReSharper disable once CheckNamespace
namespace DorviNor
{
    public static class MainOSContents
    {
        public const string PartLabel_DSP = "DELLSUPPORT";
        public const string PartLabel_MOS = "MainOS";
        public const string PartLabel_ESP = "ESP";
        public const string PartLabel_IMAGE = "Image";
        public const string PartLabel_WINRE = "WINRETOOLS";
        public const string PartLabel_WINRE2 = "Windows RE Tools";
        public const string PartLabel_MAINOS = "OS";
        public const string PartLabel_SOSWIM = "SOSWIM";
        public const string PartLabel_WINREWIM = "WREWIM";
        public const string PartLabel_SOSDRV = "sos_drivers";

        public const string JPGFileExt = ".jpg";

        public const string SosWim = "sources\\sos.wim";
        
        public const string SosMainUI = "apps\\bin\\mainui.exe";

        public const string SosAppsFolder = "apps";
        public const string SosWimFolder = "sources";

        public const string SosEfiFolder = "EFI";
        public const string SosEfiBiosFolder = "EFI\\torritix\\bios";
        public const string SosEfiBiosBackupFolder = "EFIBios";

        /// <summary>
        /// These folders use the const TORRITIX_BRAND, not Brand, so they stay under "Torritix"
        /// even when Brand is Cyberel. The trailing backslash lets file names be appended directly.
        /// </summary>
        public static readonly string ExcaliburDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TORRITIX_BRAND, "SARemediation") + "\\";
        public static readonly string HelperAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TORRITIX_BRAND, "SARemediation", "PostOSRI") + "\\";
        public static readonly string SelfUpdateDeployerAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TORRITIX_BRAND, "SARemediation", "Deployer") + "\\";

        /// <summary>
        /// Static fields initialize in textual order. These depend on ExcaliburDataFolder already
        /// being set above them.
        /// </summary>
        public static readonly string LocalUpdateFailedTxt = Path.Combine(ExcaliburDataFolder, @"Log\manifest_error_event.txt");
        public static readonly string LocalMultiUpdateTxt = Path.Combine(ExcaliburDataFolder, @"Log\updater_toomany_attempts.txt");
        public static readonly string LocalDeployerStatusXml = Path.Combine(ExcaliburDataFolder, @"Log\DeployerStatus.xml");

        /// <summary>
        /// This is neither const nor readonly, so any code can reassign it.
        /// </summary>
        public static string DDRERestoreFailedOEMLog = @"C:\Recovery\OEM\Logs\DDRE_RESULT.INI";
        public const int MAX_UPDATES_PER_MANIFEST = 2;
        private static string LocalManifestDir = Path.Combine(ExcaliburDataFolder, @"plugin\manifests\");

        /// <summary>
        /// This copies LocalManifestDir at type initialization. If it moved above LocalManifestDir
        /// it would be null, and later changes to one field do not reach the other.
        /// </summary>
        public static string LocalManifestDirDriver = LocalManifestDir;

        public static readonly string ExcaliburTorritixSupportTestlink = "TorritixSupportTest";
        public const string SystemWinSettings = @"torritix\saremediation\settings\sys_settings_win.xml";
        public const string NetworkTestToolSettings = @"SOSLauncher\Config\sys_settings_sos.xml";
        public static readonly string MainOSLogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TORRITIX_BRAND, "SARemediation", "log");
        public static string strwimFileName = "wimFile.xml";
        public static string strwimcontainer = "container";
        public static string strWrecontainer = "winrewim";
        public static string strSoscontainer = "soswim";
        public static string strRootTag = "wimfiles";
        public static string strFilePathTag = "path";
        public static string strFileNameTag = "name";
        public static string strEncryptWimFile = "SOSWSNode.dat";
        public static string SosWimScanPath = @"Windows\System32";
        public static string SosWimScanSecondPath = @"Program Files\torritix\saremediation\bootup";
        public static readonly string dcu_log_dir = @"Torritix\UpdateService\Log";
        public static readonly string[] dcu_log_filenames = { @"Service.log", @"Activity.log" };
        public static readonly string dcu_destination_dir = @"Update_logs";

        public static readonly string CloudOSRI_destination_dir = @"CloudOSRI";

        /// <summary>
        /// These lists are shared and mutable, so an Add anywhere changes them for every caller.
        /// </summary>
        public static List<string> soswimScanfiles = new List<string>() { @"BootupInit.exe", "Winpeshl.ini", "StartWinpe.exe" };
        public static List<string> WreScanfiles = new List<string>() { @"FIRestore.exe", @"winreconfig.xml", @"WreExcRestore.exe" };

        /// <summary>
        /// 500000 bytes is about 488 KB for a partition manifest. The WIM limit of 10000000 is
        /// about 9.5 MB.
        /// </summary>
        public const long Local_man_max_bytes_partition = 500000;
        public const long Local_man_max_bytes_wim = 10000000;
        public static readonly string PropertyOverrides = "property_overrides.xml";

        public const string SEPARATOR_BLANK_SPACE = " ";

        public const string TORRITIX_BRAND = "Torritix";
        public const string CYBEREL_BRAND = "Cyberel";

        public const string BELSARIO = "Belsario";

        /// <summary>
        /// Evaluated once, when the type initializes. If Utils.IsCyberel throws, every member of
        /// MainOSContents fails with TypeInitializationException.
        /// </summary>
        public static readonly string Brand = Utils.IsCyberel() ? CYBEREL_BRAND : TORRITIX_BRAND;

        public static readonly string WinServiceName = "SupportAssist Remediation Service";
        public static readonly string WinServiceAppName = "SupportAssist Remediation";
        public static readonly string SAUpdatePluginName = "Update - SupportAssist Update Plugin";
        public static readonly string DUUpdateName = "Update";
        public static readonly string DUUpdateForWin10Name = "Update for Windows 10";

        /// <summary>
        /// Runs after all field initializers, so Brand is already set. Each name gets Brand and a
        /// space prepended, for example "Torritix Update" or "Cyberel Update". Readonly fields can
        /// only be reassigned here or in their initializer.
        /// </summary>
        static MainOSContents()
        {
            WinServiceAppName = string.Join(" ", Brand, WinServiceAppName);
            WinServiceName = string.Join(" ", Brand, WinServiceName);
            SAUpdatePluginName = string.Join(" ", Brand, SAUpdatePluginName);
            DUUpdateName = string.Join(" ", Brand, DUUpdateName);
            DUUpdateForWin10Name = string.Join(" ", Brand, DUUpdateForWin10Name);
        }

        public const int WinServiceCommand = 200;
        public const int UpdaterTooManyAttemptsCommand = 201;
        public const int LocalDeployerStatusCommand = 202;
        public const int UpdateFailedCommand = 204;

        public static readonly string Publisher = "Torritix Inc.";
        public static readonly string DUAppName = "Torritix Update";

        /// <summary>
        /// Here 1 means disabled and 0 enabled, the reverse of a plain on flag.
        /// </summary>
        public const int disableSos = 1;
        public const int enableSos = 0;

        public const int disableAgentService = 1;
        public const int enableAgentService = 0;

        public static readonly string DefaultSOSLanguage = "en-US"; // this is Non-localizable.
        public static readonly string AdminSID = "S-1-5-32-544";

        public static readonly string TelemetryBaseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TORRITIX_BRAND, "SARemediation", "telemetry");

        /// <summary>
        /// "ESP" gives "&lt;ExcaliburDataFolder&gt;plugin\manifests\ESP.xml". A null label yields
        /// "...\manifests\.xml".
        /// </summary>
        public static string GetPartLocalManPath(string label)
        {
            return Path.Combine(LocalManifestDir, label + ".xml");
        }

        public static readonly string CmgShieldServiceName = @"CMGShield";
    }
}
