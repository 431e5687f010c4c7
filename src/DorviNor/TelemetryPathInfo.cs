namespace DorviNor {
    using System;
    using System.IO;

    /// <summary>
    /// Telemetry path information for Main OS and SOS
    /// </summary>
    public static class TelemetryPathInfo {
        /// <summary>
        /// The telemetry file name
        /// </summary>
        public const string TelemetryName = @"events.xml";

        /// <summary>
        /// The telemetry file folder name
        /// </summary>
        public const string TelemetryFolderInSOSPartition = @"telemetry\";

        /// <summary>
        /// Combined with TelemetryName in event_sub_path_sos to give "telemetry\events.xml", the
        /// same text as event_sub_path_mainos.
        /// </summary>
        public const string TelemetryDirName = @"telemetry";

        /// <summary>
        /// The telemetry folder in Main OS
        /// </summary>
        public static readonly string TelemetryFolderInMainOS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SARemediation", @"Telemetry") + "\\";

        /// <summary>
        /// The telemetry local folder in Main OS
        /// </summary>
        public static readonly string LocalTelemetryFolderInMainOS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SARemediation", "log");

        /// <summary>
        /// The event sub path that to save the mainOS telemetry event.
        /// </summary>
        public const string event_sub_path_mainos = @"telemetry\events.xml";

        /// <summary>
        /// This is relative with no extension, so it only resolves against a root such as an SOS
        /// partition.
        /// </summary>
        public const string TelemetryConfigFile = @"telemetry\config";

        /// <summary>
        /// Not readonly, so this can be reassigned. It is built at type initialization, after
        /// TelemetryDirName and TelemetryName are available as consts.
        /// </summary>
        public static string event_sub_path_sos = System.IO.Path.Combine(TelemetryDirName, TelemetryName);

        public const string last_Event_subpath_sos = @"logs\Last_Posted.xml";

        /// <summary>
        /// LocalTelemetryFolderInMainOS has no trailing backslash, unlike TelemetryFolderInMainOS.
        /// Path.Combine inserts the separator.
        /// </summary>
        public static readonly string last_Event_fullpath_mainos = Path.Combine(TelemetryPathInfo.LocalTelemetryFolderInMainOS, @"Last_Posted.xml");

        public const string os_repair_history_file = "OS_repair_history.xml";
    }
}
