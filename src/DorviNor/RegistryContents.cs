using Microsoft.Win32;

namespace DorviNor
{
    /// <summary>
    /// Registry info.
    /// </summary>
    public static class RegistryContents
    {
        #region Agent Registry key contents
        /// <summary>
        /// Windows registry key names ignore case, so "TORRITIX" here and "Torritix" elsewhere name
        /// the same key. Agent and SOS are sibling subkeys under SARemediation.
        /// </summary>
        public static readonly string Agent_HKLM_Regsitry_Entry = @"SOFTWARE\TORRITIX\SARemediation\Agent";

        public static readonly string EnableSosCount = @"enablesoscount";

        public static readonly string DisableSosCount = @"disablesoscount";

        /// <summary>
        /// The value name is used exactly as spelled. Correcting the spelling would read and write
        /// a different value.
        /// </summary>
        public static readonly string SysInfoEvtTick = @"SysInfoEvetTick";

        #endregion

        #region SOS Registry key contents

        public static readonly int SosMaxCount = 3;

        #region Language

        /// <summary>
        /// Language registry contents
        /// </summary>
        public static readonly string LanguageKeyString = @"Control Panel\International";

        /// <summary>
        /// Language registry content name
        /// </summary>
        public static readonly string LanguageValueName = @"LocaleName";

        /// <summary>
        /// User Profile registry contents
        /// </summary>
        public static readonly string LanguageProfileKeyString = @"Control Panel\International\User Profile";

        /// <summary>
        /// User profile registry content name
        /// </summary>
        public static readonly string LanguageProfileValueName = @"Languages";

        /// <summary>
        /// This value name lives under LanguageProfileKeyString, not LanguageKeyString.
        /// </summary>
        public static readonly string LanguageProfileOverrideValueName = @"WindowsOverride";

        /// <summary>
        /// Keyboard registry contents
        /// </summary>
        public static readonly string KeyboardList = @"Keyboard Layout\Preload";

        /// <summary>
        /// Like the other language paths, this has no SOFTWARE or hive prefix and is opened
        /// relative to a user hive.
        /// </summary>
        public static readonly string KeySubs = @"Keyboard Layout\Substitutes";

        public static readonly string DisplayName = @"LastLoggedOnDisplayName";

        public static readonly string LogonUipath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";

        /// <summary>
        /// ".DEFAULT" is a subkey of HKEY_USERS. The trailing backslash lets a name be appended
        /// directly.
        /// </summary>
        public static readonly string MSA_mapping_Sid = @".DEFAULT\Software\Microsoft\IdentityCRL\StoredIdentities\";
        #endregion

        #region Credentail Clear SOS Registry key contents
        /// <summary>
        /// Holds SOSVersion and the downgrade value, named by DownGradeAllowKey, that is compared
        /// with DownGradeAllow.
        /// </summary>
        public static readonly string SOS_HKLM_Regsitry_Entry = @"SOFTWARE\TORRITIX\SARemediation\SOS";

        public static readonly string SOSVersion = @"version";

        public static readonly string DownGradeAllowKey = @"downgrade";

        public static readonly string DownGradeAllow = @"allow";


       #endregion



        #region DDPE Protected SOS Registry key contents

        /// <summary>
        /// This uses "Software" casing. It still matches the same-named key in any case.
        /// </summary>
        public static readonly string DDPENewRegkey = @"Software\Torritix\Torritix Data Protection";

        public static readonly string DDPENewRegValueName = "State";

        public static readonly string DDPEPreWinKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\CMGShield";

        public static readonly string DDPEWinValueName = "DCID";

        public static readonly int DDPEWinValueLen = 8;

        public static readonly string CmgPreShieldRegKey = @"SOFTWARE\Credant\CMGShield";

        public static readonly string CmgPreShieldRegKeyValueName = @"FileFolderEncryptionActivated";
        #endregion
        #endregion
    }
}
