/*
 * Reads and writes debug switches kept as string values under two registry subkey paths, one for
 * the agent and one shared, always in the 64-bit registry view. The typed getters return the
 * caller's default unless all of these hold: the build is not a release build, the value exists,
 * it is a string, and it parses. The setters store text, so a bool is stored as "True" or "False",
 * which Boolean.TryParse reads back case-insensitively. The named methods further down wrap these
 * helpers with fixed key names. A few of them, IsInAppStageType, GetDawsBackendType and
 * setKeyAsString, skip the release-build gate.
 */
using Microsoft.Win32;
using System;

namespace utilities
{
    public class EvrivexDebugSwitcher
    {
        public const string Agent_Debug_HKLM_Regsitry_Entry = "SOFTWARE\\TORRITIX\\SARemediation\\Agent\\Debug";

        public const string Common_Debug_HKLM_Regsitry_Entry = "SOFTWARE\\TORRITIX\\SARemediation\\Common\\Debug";

        private const string DawsKey = "StagingDawsBackend";

        private const string InAppStage = "InAppStage";

        /// <summary>
        /// Process-wide static flag with no synchronization. While it is true, GetDawsBackendType
        /// returns true without reading the registry.
        /// </summary>
        private static bool _isSosStagingDawsServer;

        public const string TelemetryUtilityInterval = "TelemetryUtilityInterval";

        public const string TelemetryUtilityDelay = "TelemetryUtilityDelay";

        public const string ManiSignatureName = "Manifestsignature";

        public const string ManiUpdateCountName = "Manifestupdatecount";

        public const string ErrorCodeName = "DeployErrorCode";

        public const string ManiBuildName = "BuildString";

        public static bool IsSosStagingDawsServer
        {
            get
            {
                return _isSosStagingDawsServer;
            }
            set
            {
                _isSosStagingDawsServer = value;
            }
        }

        /// <summary>
        /// Passing RegistryView.Registry64 makes a 32-bit process read the same 64-bit view as a
        /// 64-bit one. The value comes back as an object, which is why every caller checks `is
        /// String` before parsing it.
        /// </summary>
        public static bool GetDebugRegistryValue(string path,
            string keyName,
            out object value)
        {
            return Utils.GetLocalMachineRegistryString(path, keyName, out value, RegistryView.Registry64);
        }

        public static bool SetDebugRegistryValue(string path,
             string keyName,
             object value,
             RegistryValueKind valueKind)
        {
            return Utils.SetLocalMachineRegistryKey(path, keyName, value, valueKind, RegistryView.Registry64);
        }

        /// <summary>
        /// Example: a stored "false" or "TRUE" parses. A stored "1", "yes" or a DWORD value falls
        /// back to defaultValue. In a release build the registry is never read, and defaultValue
        /// comes straight back.
        /// </summary>
        public static bool getKeyAsBoolean(string path, string keyName, bool defaultValue)
        {
            bool bValue = defaultValue;
            bool tmpValue = false;
            object returnObj = null;

            if (!Utils.IsReleaseBuild())
            {
                if (GetDebugRegistryValue(path, keyName, out returnObj) && returnObj is String && Boolean.TryParse(returnObj as string, out tmpValue))
                {
                    bValue = tmpValue;
                }

            }

            return bValue;
        }

        /// <summary>
        /// Despite its name, defaultValue is the value that gets written. In a release build
        /// nothing is written and the method returns false.
        /// </summary>
        public static bool setKeyAsBoolean(string path, string keyName, bool defaultValue)
        {
            bool retValue = false;

            if (!Utils.IsReleaseBuild())
            {
                retValue = SetDebugRegistryValue(path, keyName, defaultValue.ToString(), RegistryValueKind.String);
            }

            return retValue;
        }

        /// <summary>
        /// There is no release-build gate here. Callers pass bools boxed as object, and
        /// Utils.SetLocalMachineRegistryKey decides how they are stored as a String value. In
        /// release builds, getKeyAsBoolean ignores what this writes.
        /// </summary>
        public static bool setKeyAsString(string path, string keyName, Object value)
        {
            return SetDebugRegistryValue(path, keyName, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Int32.TryParse with default styles accepts surrounding whitespace and a sign. So " 12 "
        /// yields 12, "-3" yields -3, and "1.5" or "0x10" yield defaultValue. No range check is
        /// done.
        /// </summary>
        public static int getKeyAsInt(string path, string keyName, int defaultValue)
        {
            int intValue = defaultValue;
            int tmpValue = 0;
            object returnObj = null;

            if (!Utils.IsReleaseBuild())
            {
                if (GetDebugRegistryValue(path, keyName, out returnObj) && returnObj is String && Int32.TryParse(returnObj as string, out tmpValue))
                {
                    intValue = tmpValue;
                }
            }

            return intValue;
        }

        /// <summary>
        /// A stored empty string counts as a value and is returned instead of defaultValue.
        /// </summary>
        public static string getKeyAsString(string path, string keyName, string defaultValue)
        {
            string strValue = defaultValue;
            object returnObj = null;

            if (!Utils.IsReleaseBuild())
            {
                if (EvrivexDebugSwitcher.GetDebugRegistryValue(path, keyName, out returnObj) && returnObj is String)
                {
                    strValue = returnObj as string;
                }
            }

            return strValue;
        }


        /// <summary>
        /// The bool is written as "True" or "False" under the shared path, whatever the build type.
        /// GetDawsBackendType reads it back.
        /// </summary>
        public static bool SetDawsBackendType(bool StagingDaws)
        {
            return EvrivexDebugSwitcher.SetDebugRegistryValue(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, DawsKey, StagingDaws.ToString(), RegistryValueKind.String);
        }

        /// <summary>
        /// The static flag and the registry value are combined with OR. Flag true gives true. Flag
        /// false with "True" stored gives true. Flag false with a missing or unparsable value gives
        /// false. Because of this, the flag can force staging on but never force it off.
        /// </summary>
        public static bool GetDawsBackendType()
        {
            bool isStagingDaws = IsSosStagingDawsServer;

            if (!isStagingDaws)
            {
                bool tmpValue = false;
                object returnObj = null;
                if (EvrivexDebugSwitcher.GetDebugRegistryValue(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, DawsKey, out returnObj) && returnObj is String && Boolean.TryParse(returnObj as string, out tmpValue))
                {
                    isStagingDaws = tmpValue;
                }
            }

            return isStagingDaws;
        }

        public static bool SetInAppBackendType(bool isStaging)
        {
            return EvrivexDebugSwitcher.SetDebugRegistryValue(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, InAppStage, isStaging.ToString(), RegistryValueKind.String);
        }

        /// <summary>
        /// There is no release-build gate. A missing, non-string or unparsable value yields false.
        /// </summary>
        public static bool IsInAppStageType()
        {
            bool IsInAppStage = false;
            bool tmpValue = false;
            object returnObj = null;

            if (EvrivexDebugSwitcher.GetDebugRegistryValue(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, InAppStage, out returnObj) && returnObj is String && Boolean.TryParse(returnObj as string, out tmpValue))
            {
                IsInAppStage = tmpValue;
            }

            return IsInAppStage;
        }


        /// <summary>
        /// Each named getter below pairs a fixed key name with one of the two subkey paths. Where a
        /// setter exists, it uses the same key name and path, so what it writes is what the getter
        /// reads.
        /// </summary>
        public static bool ShouldUseLocalFileSysForMailbox(bool defaultValue)
        {
            return getKeyAsBoolean(EvrivexDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry, "UseLocalFileSysForMailbox", defaultValue);
        }

        /// <summary>
        /// The default is fixed at false, so only a stored "True" in a non-release build returns
        /// true.
        /// </summary>
        public static bool ShouldAgentAttachToDebugger()
        {
            return getKeyAsBoolean(EvrivexDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry, "agent.debuggeron", false);
        }

        public static bool SetUseLocalFileSysForMailbox(bool value)
        {
            return setKeyAsString(EvrivexDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry, "UseLocalFileSysForMailbox", value);
        }

        /// <summary>
        /// Writes the same key that ShouldUseLocalProfile reads.
        /// </summary>
        public static bool SetUseLocalProfile(bool value)
        {
            return setKeyAsString(EvrivexDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry, "ShouldUseLocalProfile", value);
        }

        public static bool DoNotCheckPlatformSupport(bool defaultValue)
        {
            return getKeyAsBoolean(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, "DoNotCheckPlatformSupport", defaultValue);
        }

        public static bool SetNotCheckPlatformSupport(bool value)
        {
            return setKeyAsString(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, "DoNotCheckPlatformSupport", value);
        }

        public static bool DoNotCheckOSSupport(bool defaultValue)
        {
            return getKeyAsBoolean(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, "DoNotCheckOSSupport", defaultValue);
        }

        public static bool SetDoNotCheckOSSupport(bool value)
        {
            return setKeyAsString(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, "DoNotCheckOSSupport", value);
        }

        public static bool EnableDebugAssetInUtilsLog(bool defaultValue)
        {
            return getKeyAsBoolean(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry, "EnableDebugAssetInUtilsLog", defaultValue);
        }

        /// <summary>
        /// The registry is consulted only when the current process's main module path ends with the
        /// service executable name. In every other process, defaultValue is returned.
        /// </summary>
        public static bool FlushMailboxDataAtOnceIfChanged(bool defaultValue)
        {
            bool curValue;
            using System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();

            // The leading backslash means only a whole file name matches, not a longer name ending
            // the same way. EndsWith(string) is culture-sensitive and case-sensitive, so a path
            // differing only in case falls back to defaultValue.
            if (currentProcess.MainModule.FileName.EndsWith("\\TorritixSupportAssistRemedationService.exe"))
            {
                curValue = EvrivexDebugSwitcher.getKeyAsBoolean(EvrivexDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry,
                                                           "FlushMailboxDataAtOnceIfChanged",
                                                           defaultValue);
            }
            else
            {
                curValue = defaultValue;
            }

            return curValue;

        }

        public static bool ShouldUseLocalTelemetry(bool defaultValue = false)
        {
            return EvrivexDebugSwitcher.getKeyAsBoolean(EvrivexDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry,
                                                       "ShouldUseLocalTelemetry",
                                                       defaultValue);
        }

        public static bool ShouldUseLocalProfile(bool defaultValue = false)
        {
            return EvrivexDebugSwitcher.getKeyAsBoolean(EvrivexDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry,
                                                       "ShouldUseLocalProfile",
                                                       defaultValue);
        }

        public static bool ShouldKeepOldProfiles(bool defaultValue = false)
        {
            return EvrivexDebugSwitcher.getKeyAsBoolean(EvrivexDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry,
                                                       "ShouldKeepOldProfiles",
                                                       defaultValue);
        }

        /// <summary>
        /// The stored integer is returned unchecked, so a value of 0 or a negative value reaches
        /// the caller unchanged.
        /// </summary>
        public static int ProfileCheckFrequencyRatio(int defaultVRatio = 1)
        {
            return EvrivexDebugSwitcher.getKeyAsInt(EvrivexDebugSwitcher.Agent_Debug_HKLM_Regsitry_Entry,
                                                       "ProfileCheckFrequencyRatio",
                                                       defaultVRatio);
        }

        public static bool LogSeeds(bool defaultValue = false)
        {
            return EvrivexDebugSwitcher.getKeyAsBoolean(EvrivexDebugSwitcher.Common_Debug_HKLM_Regsitry_Entry,
                                                       "LogSeeds",
                                                       defaultValue);
        }
        /// <summary>
        /// Does nothing when attach is false or a debugger is already attached. Otherwise
        /// Debugger.Launch asks for a debugger to be attached to this process.
        /// </summary>
        public static void AttachToDebugger(bool attach)
        {
            if (!attach) return;
            if (System.Diagnostics.Debugger.IsAttached) return;
            System.Diagnostics.Debugger.Launch();
        }

	}
}
