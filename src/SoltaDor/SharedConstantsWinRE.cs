/*
 * Holds relative paths, file names, window names and message IDs shared across the program, most
 * of them under an apps\bin folder. Several static fields are built from earlier ones, so their
 * textual order matters. GetMailboxLocalFilePath combines the support-partition root stored in
 * PartitionInfoMng with a mailbox folder.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;

namespace SoltaDor
{
    public static class SharedConstantsWinRE
    {
        public const string TORRITIX_IMG_PATH = @"apps\bin\Images\";
        public const string TORRITIX_SAOS_ICONNAME = "SAOS.ico";
        public const string TORRITIX_SAOS_AUTORUNNAME = "AUTORUN.inf";
        /// <summary>
        /// TORRITIX_IMG_PATH ends in a backslash, so plain concatenation gives
        /// apps\bin\Images\SAOS.ico.
        /// </summary>
        public const string TORRITIX_SAOS_ICONPATH = TORRITIX_IMG_PATH + TORRITIX_SAOS_ICONNAME;
        public const string TORRITIX_SAOS_AUTORUNPATH = TORRITIX_IMG_PATH + TORRITIX_SAOS_AUTORUNNAME;

        public const string SAOS_CYBEREL_ICONNAME = @"SAOSCyberel.ico";
        public const string SAOS_CYBEREL_ICONPATH = TORRITIX_IMG_PATH + SAOS_CYBEREL_ICONNAME;

        public const string SOS_LOGS_PATH = "logs";

        private static readonly string APPS = "apps";
        private static readonly string BIN = "bin";
        private static readonly string SOURCES = "sources";
        private static readonly string RECOVERY = "recovery";
        /// <summary>
        /// Must stay below APPS and BIN, because static initializers run in textual order and
        /// Path.Combine would otherwise get null and throw during type initialization.
        /// </summary>
        public static string APPS_BIN_PATH = Path.Combine(APPS, BIN);

        public static readonly string EXE_PATH_BootupSOS = Path.Combine(APPS_BIN_PATH, "BootupSOS.exe");
        public static readonly string EXE_PATH_MainUI = Path.Combine(APPS_BIN_PATH, "MainUI.exe");
        public static readonly string EXE_PATH_BiosUtil = Path.Combine(APPS_BIN_PATH, "platformconfig64.exe");
        public static readonly string EXE_PATH_SOSLauncher = Path.Combine(APPS_BIN_PATH, "networktestlauncher.exe");

        public static readonly string FONT_PATH = APPS + "\\fonts";


        public static readonly string BackupManifestFilePath = @"\logs\last_backup.xml";

        /// <summary>
        /// An absolute folder under the machine-wide application data directory, unlike the
        /// relative paths around it.
        /// </summary>
        public static readonly string AvartarDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"torritix\SARemediation\avatars");


        public const int WM_HEARBEAT_ID = 1034;
        public const int WM_SOS_STARTED_ID = 1035;
        public const int WM_SOS_SELFUPDATE_ID = 1036;
        public const int WM_AUDIT_FINISHED_ID = 1036;
        /// <summary>
        /// Standard Win32 WM_ACTIVATEAPP message number.
        /// </summary>
        public const Int32 WM_ACTIVATEAPP = 0x001C;

        public const string watchdogWindowName = "BootupSOS";
        public const string bootupInitWindowName = "BootupInit";
        public const string customAuditWindowName = "CustomAudit";

        public const string UserPictureDir = "pictures";
        public const string DO_NOT_DELETE_DIR = "Do_Not_Delete";
        public const string BACKUP_SECOND_DIR = "backup";

        // in dsp partition
        private static readonly string local_mailbox_folder = @"data\mailbox";
        /// <summary>
        /// Built from local_mailbox_folder, so that field must be declared first.
        /// </summary>
        private static readonly string local_mailbox_id_file = local_mailbox_folder + @"\IDFile12329I87yh6uiuy12jh4bfdsf#sshet2hdppofa-fmngJjddcv---";
        private static readonly string local_mailbox_filepath = local_mailbox_folder + @"\mailbox.data";

        /// <summary>
        /// For a support root of E:\ this returns E:\data\mailbox\mailbox.data, but only when the
        /// ID file exists there, and otherwise null; it expects a stored root, since Path.Combine
        /// rejects null.
        /// </summary>
        public static string GetMailboxLocalFilePath()
        {
            // read from dsp root folder path
            string dspDrive = PartitionInfoMng.GetMountedDriveRoot(PartitionType.TorritixSupport);
            string id_file = Path.Combine(dspDrive, local_mailbox_id_file);

            return File.Exists(id_file) ? Path.Combine(dspDrive, local_mailbox_filepath) : null;
        }

        #region File Key Names

        /// <summary>
        /// Paths relative to a drive root, each joining a folder name and a file name by
        /// concatenation.
        /// </summary>
        public static readonly List<string> dsp_key_files = new List<string>() { SOURCES + @"\sos.wim",
                                                      SOURCES + @"\boot.sdi",
                                                      APPS_BIN_PATH + @"\BootupSOS.exe",
                                                      APPS_BIN_PATH + @"\MainUI.exe" };

        public static readonly List<string> winre_key_files = new List<string>() { RECOVERY + @"\windowsre\winre.wim",
                                                                        RECOVERY + @"\windowsre\boot.sdi" };

        #endregion File Key Names

        public static readonly string OSREPAIR_LOG_FILE = "osRepair.log";

    }
}
