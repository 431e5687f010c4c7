namespace DorviNor
{
    /// <summary>
    /// Language info.
    /// </summary>
    public static class LanguageInfo
    {
        /// <summary>
        /// These are static readonly rather than const, so callers read the value at run time.
        /// Names use the language-region form, such as "en-US". Both Chinese scripts and several
        /// regions appear as separate entries, from zh-CN through zh-SG.
        /// </summary>
        public static readonly string arAE = "ar-AE";
        public static readonly string csCZ = "cs-CZ";
        public static readonly string daDK = "da-DK";
        public static readonly string deDE = "de-DE";
        public static readonly string elGR = "el-GR";
        public static readonly string enUS = "en-US";
        public static readonly string esES = "es-ES";
        public static readonly string fiFI = "fi-FI";
        public static readonly string frFR = "fr-FR";
        public static readonly string heIL = "he-IL";
        public static readonly string huHU = "hu-HU";
        public static readonly string itIT = "it-IT";
        public static readonly string jaJP = "ja-JP";
        public static readonly string koKR = "ko-KR";
        public static readonly string nlNL = "nl-NL";
        public static readonly string nbNO = "nb-NO";
        public static readonly string plPL = "pl-PL";
        public static readonly string ptBR = "pt-BR";
        public static readonly string ptPT = "pt-PT";
        public static readonly string roRO = "ro-RO";
        public static readonly string ruRU = "ru-RU";
        public static readonly string skSK = "sk-SK";
        public static readonly string slSI = "sl-SI";
        public static readonly string svSE = "sv-SE";
        public static readonly string trTR = "tr-TR";
        public static readonly string ukUA = "uk-UA";
        public static readonly string zhCN = "zh-CN";
        public static readonly string zhTW = "zh-TW";
        public static readonly string zhHK = "zh-HK";
        public static readonly string zhMO = "zh-MO";
        public static readonly string zhSG = "zh-SG";
    }

    /// <summary>
    /// Language info special.
    /// </summary>
    public static class LanguageInfoSpecial
    {
        /// <summary>
        /// Kept in its own class, apart from LanguageInfo, whose list already carries nb-NO.
        /// Anything that walks LanguageInfo will not see this value.
        /// </summary>
        public static readonly string nnNO = "nn-NO";
    }
}
