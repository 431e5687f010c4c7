/*
 * Holds one process-wide parser for the SOS settings, which reads a base file and a debug override
 * through the base class's two-file merge. After a successful merge it also builds a list of OS
 * entries from the osmap section of the same files. The static constructor sets both paths from
 * the running executable's location before any instance exists. ReSetFilePath and ReSetFile change
 * the paths later, and the next Reload on the instance uses them. GetInstace creates the instance
 * under a lock, and the constructor's Reload performs the first load.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Collections.Concurrent;


namespace utilities
{
    public class SysSosSettingsParser : SysSettingsParser
    {
        #region Member fields
        private static SysSosSettingsParser _instance = null;
        private static readonly object _mutex = new object();
        /// <summary>
        /// Public and mutable; read again at every Reload.
        /// </summary>
        public static string Base_Sys_Settings_Sos_Path = "";
        public static string Debug_Sys_Settings_Sos_Path= "";
        /// <summary>
        /// Null until a parse succeeds; replaced only when base.Parse returns true, so a failed
        /// reload keeps the previous list.
        /// </summary>
        protected List<OSInfo> _OSMaps;
        const string BaseFileName = "sys_settings_sos.xml";
        const string DebugFileName = @"data\sys_settings_sos.xml";
        #endregion

        #region private function
        private static void InitalConfigPath()
        {
            FileInfo fileInfo = new FileInfo(utilities.ProgramInfo.GetCurrentProcessFileName());

            // The base file sits beside the executable; the debug file goes under data on the root
            // of the executable's drive. Example: C:\app\bin\x.exe gives
            // C:\app\bin\sys_settings_sos.xml and C:\data\sys_settings_sos.xml.
            Base_Sys_Settings_Sos_Path = System.IO.Path.Combine(fileInfo.Directory.FullName, BaseFileName);
            Debug_Sys_Settings_Sos_Path = System.IO.Path.Combine(fileInfo.Directory.Root.FullName, DebugFileName);
        }
        #endregion

        #region Constructor

        static SysSosSettingsParser()
        {
            
            InitalConfigPath();
        }

        protected SysSosSettingsParser()
        {
         
            Reload();
        }
        #endregion

        #region Public method

        /// <summary>
        /// Double-checked lock: the inner null test stops two threads that both passed the outer
        /// test from creating two instances.
        /// </summary>
        public static SysSosSettingsParser GetInstace()
        {
            if (_instance == null)
            {
                lock (_mutex)
                {
                    if (_instance == null)
                    {
                        _instance = new SysSosSettingsParser();
                    }
                }
            }
            return _instance;
        }

        public static void ReSetFilePath(string dir)
        {
            // Base becomes dir\apps\bin\sys_settings_sos.xml and debug becomes
            // dir\data\sys_settings_sos.xml; an existing instance only sees them after Reload.
            Base_Sys_Settings_Sos_Path = Path.Combine(dir, @"apps\bin", BaseFileName);
            Debug_Sys_Settings_Sos_Path = Path.Combine(dir, DebugFileName);
        }

        public static void ReSetFile(string file)
        {
            Base_Sys_Settings_Sos_Path = file;
            // With the override cleared, the next Reload treats the given file as the only
            // settings source.
            Debug_Sys_Settings_Sos_Path = "";
        }

        public override void Reload()
        {
            LogWrapper.Logger.Info("SOS setting load base: " + Base_Sys_Settings_Sos_Path);
            LogWrapper.Logger.Info("SOS setting load debug: " + Debug_Sys_Settings_Sos_Path);

            Parse(Base_Sys_Settings_Sos_Path, Debug_Sys_Settings_Sos_Path);
        }

        protected override bool Parse(string baseSettingsPath, string overrideSettingsPath)
        {
            bool retVal = base.Parse(baseSettingsPath, overrideSettingsPath);

            if (retVal)
            {
                // The OS map is rebuilt from the same two paths only after the settings merge
                // succeeded.
                _OSMaps = ParseOSMapping(baseSettingsPath, overrideSettingsPath);
            }

            return retVal;
        }

        /// <summary>
        /// Reads the override before the base and adds an entry only if the list has no equal one,
        /// so override entries come first. Missing files are skipped, and the result is an empty
        /// list when neither file yields entries.
        /// </summary>
        private List<OSInfo> ParseOSMapping(string baseSettingsPath, string overrideSettingsPath)
        {
            List<OSInfo> osList = new List<OSInfo>();


            var paths = new List<string>();
            paths.Add(overrideSettingsPath);
            paths.Add(baseSettingsPath);

            foreach (var path in paths)
            {
                if (!File.Exists(path))
                {
                    LogWrapper.Logger.Warn("ParseOSMapping file not existed: " + path);
                    continue;
                }

                List<OSInfo> osMap = ParseOSMapping(path);

                if (osMap != null)
                {
                    foreach (var m in osMap)
                    {
                        if (!osList.Contains(m))
                        {
                            osList.Add(m);
                        }
                    }
                }
            }

            return osList;
        }
        /// <summary>
        /// Returns null for a blank or missing path or for any load error, including a document
        /// without Object or osmap elements.
        /// </summary>
        private List<OSInfo> ParseOSMapping(string file)
        {
            LogWrapper.Logger.Debug("ParseOSMapping file: " + file);

            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                LogWrapper.Logger.Warn("ParseOSMapping file not existed: " + file);
                return null;
            }

            IEnumerable<OSInfo> values = null;

            try
            {
                var doc = XDocument.Load(file);

                var root = doc.Root;
                XNamespace ns = root.GetDefaultNamespace();

                values = from e in doc.Root.Element(ns + "Object").Element(ns + "osmap").Elements(ns + "os")
                         select new OSInfo
                         {
                             // A missing index becomes 0 and missing code or subcode become null;
                             // a non-numeric index throws during the ToList below and discards the
                             // whole file.
                             Index = (int?)e.Attribute("index") ?? 0,
                             Code = (string)e.Attribute("code"),
                             SubCode = (string)e.Attribute("subcode"),
                             Locales = (from r in e.Elements(ns + "lang")
                                        select r.Value).ToList(),

                             Wim = (from r in e.Elements(ns + "url")
                                    select new WimInfo
                                    {
                                        Signature = (string)r.Attribute("signature"),
                                        Url = r.Value,
                                    }).ToList()
                         };
                // Forces evaluation inside the try, so conversion errors are caught here and not
                // later at the caller.
                values = values.ToList();
            }
            catch (Exception ex)
            {
                values = null;
                LogWrapper.Logger.Error("ParseOSMapping exception: " + ex);
            }

            return values != null ? values.ToList() : null;
        }

        #endregion
    }
}
