/*
 * Provides one process-wide parser for the Windows settings file at a fixed path under the common
 * application data folder, which the constructor loads through the base class's single-file Parse.
 */
using System.IO;

namespace utilities
{
    public class SysWinSettingsParser : SysSettingsParser
    {
        #region Member fields
        private static string Default_Sys_Settings_Win_Path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "torritix\\saremediation\\settings\\sys_settings_win.xml");
        #endregion

        #region Constructor
        protected SysWinSettingsParser()
        {
           _file = Default_Sys_Settings_Win_Path;
            Reload();
        }
        #endregion

        #region Public method
        private static SysWinSettingsParser _instance = null;
        private static readonly object _mutex = new object();

        /// <summary>
        /// Created once under a double-checked lock; later calls return the same instance, which
        /// re-reads the file only when Reload is called.
        /// </summary>
        public static SysWinSettingsParser GetInstace()
        {
            if (_instance == null)
            {
                lock (_mutex)
                {
                    if (_instance == null)
                    {
                        _instance = new SysWinSettingsParser();
                    }
                }
            }
            return _instance;
        }

        #endregion
    }
}
