/*
 * Declares the string names of configuration settings, mostly dotted lowercase keys grouped by
 * area: cloud, updater, telemetry, feature switches, launcher, content source and auto start. It
 * also declares a few fixed values: launcher argument placeholders, auto start names, a separator
 * set and a date format. The class only declares values; nothing here reads, checks or stores a
 * setting.
 */
namespace utilities
{
    public class SysSettingsConstants
    {
        // Settings Key
        public const string CLOUDSOSURL_TAG = "cloudsos.url";
        public const string WIMHEALTHCHECK_INTERVAL_TAG = "wimhealthcheck.interval";
        public const string UPDATESILENTMODE_TAG = "updater.hidden";
        /// <summary>
        /// This is static readonly rather than const, so other assemblies read the value at run
        /// time instead of copying it in at compile time. The same holds for
        /// FEATURE_OSRI_APPS_EXCLUEDED and KEY_INSTANT_RESTORE_FEATURE_SWITCH.
        /// </summary>
        public static readonly string WIFI_INFO_CAPTURE_DISABLED_TAG = "network.captureapinfo.disabled";

        /// <summary>
        /// This key ends in .enabled while HARDWAREDIAGS_STAT_TAG ends in .disabled, so they are
        /// two distinct keys and setting one leaves the other unchanged.
        /// </summary>
        public const string HardwareDiagsStat_Tag = "feature.hardwarediags.enabled";
        public const string RepairWindowHealthStat_Tag = "feature.repair.windowhealth.enabled";
        public const string SOSDisableTag = "sos.disabled";
        public const string TelemetryDisableTag = "telemetry.disabled";
        public const string BiosConnectDisableTag = "biosconnect.disabled";
        public const string AgentServiceDisableTag = "agentservice.disabled";

        public const string HostSilentUpdateName = "plugin.host.issilent";
        public const string AGENT_MAX_HEAP_SIZE = "agent.maxheapsize";

        public readonly static string FEATURE_OSRI_APPS_EXCLUEDED = "feature.osri.apps.exclude";
        /// <summary>
        /// The set is comma, space, CR, LF and tab. With String.Split, "a, b" yields "a", "" and
        /// "b" unless empty entries are removed, because the comma and the space each split.
        /// </summary>
        public readonly static char[] FEATURE_OSRI_APPS_EXCLUEDED_VARIABLE_SEPARATORs = new char[] { ',', ' ', '\r',  '\n',  '\t' };

        public const string TELEMETRY_RESEND_ENABLED_TAG = "telemetry.resend.enabled";
        public const string TELEMETRY_RESEND_DATE_TAG = "telemetry.resend.date";
        /// <summary>
        /// In .NET custom formats "/" is replaced by the date separator of the culture used for
        /// formatting or parsing. The text produced or expected therefore depends on the culture
        /// passed.
        /// </summary>
        public const string TELEMETRY_RESEND_DATE_FORMAT = "yyyy/MM/dd";
        public const string LOG_UPLOAD_CONTROL = "log.upload.control";

        // Package feature swith tags
        public const string HARDWAREDIAGS_STAT_TAG = "feature.hardwarediags.disabled";
        public const string OSREPAIR_STAT_TAG = "feature.osrepair.disabled";
        public const string BACKUP_STAT_TAG = "feature.backup.disabled";
        public const string IMAGERESTORE_STAT_TAG = "feature.imagerestore.disabled";
        public const string CLOUDOSRI_STAT_TAG = "feature.cloudosri.disabled";
        public const string TELEMETRY_STAT_TAG = "feature.telemetry.disabled";
        public const string TELEMETRY_BIOSIQ_STAT_TAG = "telemetry.biosiq.disabled";

        public static readonly string KEY_INSTANT_RESTORE_FEATURE_SWITCH = "feature.instantrestore.disabled";

        // Hardware diagnose feature switch tags
        public const string HARDWAREDIAGS_BATTERY_STAT_TAG = "feature.hardwarediags.battery.disabled";
        public const string HARDWAREDIAGS_CABLE_STAT_TAG = "feature.hardwarediags.cable.disabled";
        public const string HARDWAREDIAGS_FAN_STAT_TAG = "feature.hardwarediags.fan.disabled";
        public const string HARDWAREDIAGS_HARDDISK_STAT_TAG = "feature.hardwarediags.harddisk.disabled";
        public const string HARDWAREDIAGS_MEMORY_STAT_TAG = "feature.hardwarediags.memory.disabled";

        // Window os health feature switch tags
        public const string OSREPAIR_PARTITIONTABLE_STAT_TAG = "feature.repair.partiontable.disabled";
        /// <summary>
        /// This shares its middle part with RepairWindowHealthStat_Tag but ends in .disabled
        /// instead of .enabled, so the two are different keys.
        /// </summary>
        public const string OSREPAIR_BOOTFILES_STAT_TAG = "feature.repair.bootfiles.disabled";
        public const string OSREPAIR_WINDOWHEALTH_STAT_TAG = "feature.repair.windowhealth.disabled";

        // Backup feature usb/sd media feature switch
        public const string BACKUSB_STAT_TAG = "feature.backup.usbmedia.disabled";
        public const string BACKUPSD_STAT_TAG = "feature.backup.sdmedia.disabled";

        // SOS, sos.xml launcher installation settings
        public const string KEY_SOS_WATCHDOG_DISABLED = "sos.watchdog.disabled";
        public const string KEY_SOS_CUSTOM_LAUNCHER_PATH = "sos.custom.launcher.path";
        public const string KEY_SOS_CUSTOM_LAUNCHER_ARGS = "sos.custom.launcher.args";
        public const string KEY_SOS_HOME_LAUNCHER_PATH = "sos.home.launcher.path";
        public const string KEY_SOS_HOME_LAUNCHER_ARGS = "sos.home.launcher.args";
        public const string SOS_LOGIN_ENABLED = "sos.login.enabled";
        public const string SOS_MIN_VERSION = "sos.minversion";
        public const string SOS_VERSION = "sos.version";
        /// <summary>
        /// Unlike the other SOS entries in this group, this value begins with the osri prefix.
        /// </summary>
        public const string SOS_OS_VERSION = "osri.os.win10.version";

        // CUSTOM Launcher Arguments Pattern
        public const string CUSTOM_LAUNCHER_PATTERN_MAINOS = "[mainos]";
        /// <summary>
        /// The placeholder values include the square brackets, so a text replace must match them
        /// too: for example "[dsp]" inside "-p [dsp]".
        /// </summary>
        public const string CUSTOM_LAUNCHER_PATTERN_DSP = "[dsp]";
        public const string CUSTOM_LAUNCHER_PATTERN_ESP = "[esp]";
        public const string CUSTOM_LAUNCHER_PATTERN_EXTERNAL = "[external]";

        // OSRI Content Source settings
        public const string OSRI_SOURCE_TYPE = "feature.osri.contentsource.type";
        public const string OSRI_SOURCE_ROOT = "feature.osri.contentsource.root";
        public const string OSRI_STAGING_VER = "feature.osri.staging.ver";

        // OSRI Tool settings
        public const string COSRI_EXCLUDE_LANG = "cosri.locales.excluded";

        // SOS startup notification
        public const string SOS_STARTUP_NOTICE = "feature.startup.notification.enabled";

        // Auto start App
        public const string AUTOSTARTAPP_ENABLED = "sos.launcher.autostartapp.enabled";
        public const string AUTOSTARTAPP_NAME = "sos.launcher.autostartapp.name";
        public const string AUTOSTARTAPP_ARGS = "sos.launcher.autostartapp.args";

        // Auto start App
        public const string AUTOSTARTAPP_HWDIAGS = "hwdiags";
        /// <summary>
        /// These are short plain values, not dotted keys like most of this class.
        /// </summary>
        public const string AUTOSTARTAPP_REPAIR = "repair";
        public const string AUTOSTARTAPP_BACKUP = "backup";
        public const string AUTOSTARTAPP_NETWORKSETUP = "networksetup";

        public const string AUTOSTARTAPP_ARGS_WIRED = "wired";
        public const string AUTOSTARTAPP_FIR = "fir";
        public const string AUTOSTARTAPP_CIR = "cir";


        /// <summary>
        /// These three use underscores while the group starting at DISABLE_SELFUPDATE_LOCAL uses
        /// dots. For example, DISABLE_SELFUPDATE_USB and DISABLE_SELFUPDATE_USB_KEY are different
        /// strings.
        /// </summary>
        public const string DISABLE_SELFUPDATE_BIOS_CONNECT = "disable_selfupdate_bios_connect";
        public const string DISABLE_SELFUPDATE_ON_THE_BOX = "disable_seflupdate_on_the_box";
        public const string DISABLE_SELFUPDATE_USB = "disable_selfupdate_usb";

        // OSRI Boot Mode Control tags
        public const string OSRI_BOOTMODECTL_DISABLED = "feature.osri.bootmodectl.disabled";

        // InstantRestore Drivers Ccontrol tags
        public const string DISABLE_SELFUPDATE_LOCAL = "disable.seflupdate.local";
        public const string DISABLE_SELFUPDATE_EXTERNAL = "disable.selfupdate.external";
        public const string DISABLE_SELFUPDATE_USB_KEY = "disable.selfupdate.usb.drivers";
        public const string KEY_SOS_DRIVERS_FORCELOADING = "sos.drivers.forceloading";

        // OSRI Tool settings
        public const string OSRI_TOOL_MIN_VERSION_NAME = "osritool.minversion";
        /// <summary>
        /// This holds the same text as COSRI_EXCLUDE_LANG, so both constants name one setting.
        /// </summary>
        public const string OSRI_TOOL_COSRI_LOCALES_EXCLUDE_NAME = "cosri.locales.excluded";
        public const string OSRI_TOOL_SOS_Drivers_EXCLUDE_NAME = "sos.drivers.exclude";
    }
}
