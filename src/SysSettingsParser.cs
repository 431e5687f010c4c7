/*
 * Reads XML system settings into a key/value map chosen by this machine's platform identifier,
 * falling back to "any" when no identifier is found. Both Parse overloads load each file with
 * XDocument and use QuerySettings to pull the "any" settings and the current platform's settings.
 * They merge the two so that a platform value wins over an "any" value with the same name. In
 * release builds each file must first pass UpdateChecker.verifyManifest. The merged map replaces
 * _sysSettings only when it has entries, and the typed getters read from it, returning the
 * caller's default when a key is absent or cannot be parsed.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Collections.Concurrent;
using System.Collections;

namespace utilities
{
    /// <summary>
    /// Subclasses choose which files to read and trigger loading through Reload; the base
    /// constructor only settles the platform name used for lookups.
    /// </summary>
    public abstract class SysSettingsParser
    {
        #region Constant
        /// <summary>
        /// Platform name whose settings apply to every machine; it is also the fallback when no
        /// platform ID is available.
        /// </summary>
        protected const string AnyPlatform = "any";
        /// <summary>
        /// Attribute read from both platform elements (to match the platform) and setting elements
        /// (as the setting's key).
        /// </summary>
        protected const string Name = "name";
        /// <summary>
        /// Element name of one setting; its text content is the value.
        /// </summary>
        protected const string Setting = "setting";

        #endregion

        #region Member fields
        /// <summary>
        /// Path used by the single-file Parse and by Reload; set by a subclass or replaced by a
        /// non-blank argument to Parse.
        /// </summary>
        protected string _file;
        protected string _platform;

        /// <summary>
        /// Filled only by the two-file Parse: _anySettings holds "any" values and _spSettings this
        /// platform's values, with a later file overwriting an earlier one on the same name.
        /// </summary>
        protected Dictionary<string, string> _anySettings;
        protected Dictionary<string, string> _spSettings;
        /// <summary>
        /// Merged result that all getters read; stays null until a parse yields at least one
        /// setting, and uses OrdinalIgnoreCase so lookups ignore key case.
        /// </summary>
        protected ConcurrentDictionary<string, string> _sysSettings;

        #endregion

        #region Constructor
        public SysSettingsParser()
        {
            _platform = SMbios_utils.getPlatformID();
            if (!string.IsNullOrEmpty(_platform))
            {
                _platform = _platform.ToLower();
            }
            else
            {
                // With no ID, the platform query asks for "any" again, so only the universal
                // settings take effect.
                _platform = AnyPlatform;
            }
        }
        #endregion

        #region Private method
        /// <summary>
        /// Loads one file; a blank argument keeps the current _file so Reload can re-run it.
        /// Returns false for a missing file, a failed release-build signature check, or an
        /// exception while loading, and in each of those cases _sysSettings keeps whatever an
        /// earlier parse stored.
        /// </summary>
        protected virtual bool Parse(string file = null)
        {
            if (!string.IsNullOrWhiteSpace(file))
            {
                _file = file;
            }
            LogWrapper.Logger.Debug("SysSettingsParser file: " + _file);
            if (!File.Exists(_file))
            {
                LogWrapper.Logger.Warn("SysSettingsParser file not existed: " + _file);
                return false;
            }

            // Check Release or Debug
            if (Utils.IsReleaseBuild())
            {
                // check the signature
                if (!UpdateChecker.verifyManifest(_file))
                {
                    LogWrapper.Logger.Error("Failed to pass system settings file signature checking: " + _file);
                    return false;
                }
            }


            try
            {
                var doc = XDocument.Load(_file);
                //Load any and special platform first
                var anySettings = QuerySettings(doc, AnyPlatform);
                var customSettings = QuerySettings(doc, _platform);

                // Platform values go in first, so the later "any" pass only fills names still
                // missing. Example: platform timeout=30, any timeout=10 and retries=3 gives
                // timeout=30, retries=3.
                var merge = new Dictionary<string, string>();
                if (customSettings != null)
                {
                    foreach (var x in customSettings)
                    {
                        foreach (var y in x.PFSettings)
                        {
                            merge[y.Name] = y.Value;
                        }
                    }
                }
                

                if (anySettings != null)
                {
                    foreach (var x in anySettings)
                    {
                        foreach (var y in x.PFSettings)
                        {
                            if (!merge.ContainsKey(y.Name))
                            {
                                merge[y.Name] = y.Value;
                            }
                        }
                    }
                }

                // An empty merge leaves _sysSettings untouched, so a file with no matching
                // settings still returns true without clearing earlier values.
                if (merge != null && merge.Count > 0)
                {
                    _sysSettings = new ConcurrentDictionary<string, string>(merge, StringComparer.OrdinalIgnoreCase);
                }

            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Failed to parse system settings, exception: " + ex);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Reads a base file and then an override file, skipping any path that is missing, fails
        /// the release-build signature check, or throws while loading. Returns true if at least one
        /// file was parsed.
        /// </summary>
        protected virtual bool Parse(string baseSettingsPath, string overrideSettingsPath)
        {
            //Loaded settings are stored in these 2 var
            this._anySettings = new Dictionary<string, string>();
            // Both maps are recreated on every call, so values from a previous parse are dropped
            // before the files are read.
            this._spSettings = new Dictionary<string, string>();

            var merge = new Dictionary<string, string>();
            bool loaded = false;
            var paths = new List<string>();
            // The override is read second, so its values overwrite the base file's values with the
            // same name in each of the two maps.
            paths.Add(baseSettingsPath);
            paths.Add(overrideSettingsPath);

            foreach (var path in paths)
            {
                if (!File.Exists(path))
                {
                    LogWrapper.Logger.Warn("SysSettingsParser file not existed: " + path);
                    continue;
                }

                // Check Release or Debug
                if (Utils.IsReleaseBuild())
                {
                    // check the signature
                    if (!UpdateChecker.verifyManifest(path))
                    {
                        LogWrapper.Logger.Error("Failed to pass system settings file signature checking: " + path);
                        continue;
                    }
                    
                }

                try
                {
                    var doc = XDocument.Load(path);
                    //Load any and special platform first
                    var anySettings = QuerySettings(doc, AnyPlatform);
                    var customSettings = QuerySettings(doc, _platform);

                    if (customSettings != null)
                    {
                        foreach (var x in customSettings)
                        {
                            foreach (var y in x.PFSettings)
                            {
                                _spSettings[y.Name] = y.Value;
                            }
                        }
                    }

                    if (anySettings != null)
                    {
                        foreach (var x in anySettings)
                        {
                            foreach (var y in x.PFSettings)
                            {
                                _anySettings[y.Name] = y.Value;
                            }
                        }
                    }
                    loaded = true;
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Error("Failed to parse system settings, exception: " + ex);
                    continue;
                }
            }

            // merge starts empty, so this copies the "any" values; the platform values then
            // overwrite shared names. Example: base any timeout=10, override any timeout=20,
            // override platform timeout=40 gives 40; without the platform entry it would be 20.
            if (merge != null && _anySettings != null)
            {
                    merge = merge.Concat(_anySettings).ToDictionary(x => x.Key, x => x.Value);
            }
            if (merge != null && _spSettings != null)
            {
                foreach (var item in _spSettings)
                {
                    merge[item.Key] = item.Value;
                }
            }

            
            // If neither file produced settings, _sysSettings keeps its previous contents.
            if (merge != null && merge.Count > 0)
            {
                _sysSettings = new ConcurrentDictionary<string, string>(merge, StringComparer.OrdinalIgnoreCase);
            }

            return loaded;
        }

        /// <summary>
        /// Collects setting lists for one platform name from two places under Object/settings:
        /// platform elements whose name attribute matches, and, for names other than "any",
        /// matching platform entries inside platformgroup. Only building each query's source runs
        /// inside the try; the lazy queries are evaluated by the final ToList. A missing Object or
        /// settings element leaves both queries null, and the method then returns null.
        /// </summary>
        private List<Platform> QuerySettings(XDocument doc, string platform)
        {
            var root = doc.Root;
            XNamespace ns = root.GetDefaultNamespace();

            IEnumerable<Platform> pValues = null;
            IEnumerable<Platform> pgValues = null;
            IEnumerable<Platform> values = null;
            try
            {
                //Load universal setting
                pValues = from e in doc.Root.Element(ns + "Object").Element(ns + "settings").Elements(ns + "platform")
                          where string.Equals((string)e.Attribute(Name), platform,StringComparison.OrdinalIgnoreCase)
                          select new Platform
                          {
                              PFSettings = (from r in e.Elements(ns + Setting)
                                            select new Settings
                                            {
                                                Name = (string)r.Attribute(Name),
                                                Value = r.Value,
                                            }).ToList()
                          };

                //Looking up in platform group
                if (!string.Equals(platform, AnyPlatform, StringComparison.OrdinalIgnoreCase))
                {
                    pgValues = from e in doc.Root.Element(ns + "Object").Element(ns + "settings").Element(ns + "platformgroup").Elements(ns + "platform")
                               where string.Equals((string)e.Attribute(Name), platform,StringComparison.OrdinalIgnoreCase)
                              select new Platform
                              {
                                  // e.Parent is the platformgroup element, so every platform
                                  // listed in a group receives all of that group's settings.
                                  PFSettings = (from r in e.Parent.Elements(ns + Setting)
                                                select new Settings
                                                {
                                                    Name = (string)r.Attribute(Name),
                                                    Value = r.Value,
                                                }).ToList()

                              };
                }
            }
            catch (Exception ex)
            {
                values = null;
                LogWrapper.Logger.Error("QuerySettings exception: " + ex);
            }

            // Direct matches come before group matches, so in the callers' overwrite loops a group
            // value replaces a direct value with the same name.
            if (pValues != null)
            {
                values = pValues;
                if (pgValues != null)
                {
                    values = pValues.Union<Platform>(pgValues);
                }
            }
            else
            {
                values = pgValues;
            }
            
            return values != null ? values.ToList() : null;
        }

        #endregion

        #region Public method
        /// <summary>
        /// Re-parses _file only when it exists; the result of Parse is not reported.
        /// </summary>
        public virtual void Reload()
        {
            if (File.Exists(_file))
            {
                Parse(_file);
            }
        }

        public string GetValue(string key)
        {
            return this.GetValue(key, null);
        }

        /// <summary>
        /// Returns defaultVal for a null or empty key, before any parse has stored settings, or
        /// when the key is absent; the match ignores case.
        /// </summary>
        public string GetValue(string key, string defaultVal)
        {
            if (string.IsNullOrEmpty(key) || _sysSettings == null || !_sysSettings.ContainsKey(key))
            {
                return defaultVal;
            }

            return _sysSettings[key];
        }

        public bool GetBoolValue(string key, bool defaultVal)
        {
            bool val = defaultVal;
            string valStr = this.GetValue(key);
            // TryParse sets val to false when it fails, so the default has to be restored. A
            // missing key also yields defaultVal.
            if (valStr != null && !bool.TryParse(valStr, out val))
            {
                val = defaultVal;
            }
            return val;
        }

        /// <summary>
        /// Errors thrown by ParseEnum, such as a non-enum T, are logged, and defaultVal is
        /// returned.
        /// </summary>
        public T GetEnumValue<T>(string key, T defaultVal) where T : struct, IConvertible
        {
            T val = defaultVal;
            try
            {
                string valStr = this.GetValue(key);
                if (valStr != null)
                {
                    val = ParseEnum<T>(valStr, defaultVal);
                }
            }
            catch (Exception exp)
            {
                LogWrapper.Logger.Error("Error occured at GetEnumValue. Error: " + exp.ToString());
            }
            return val;
        }

        /// <summary>
        /// Matches by member name only, comparing the lowercased name with the trimmed, lowercased
        /// value. Example: " Medium " matches Medium, while numeric strings or combined flag names
        /// fall through to defaultValue.
        /// </summary>
        private static T ParseEnum<T>(string value, T defaultValue) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            if (String.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            foreach (T val in Enum.GetValues(typeof(T)))
            {
                if (val.ToString().ToLower().Equals(value.Trim().ToLower()))
                {
                    return val;
                }
            }

            return defaultValue;
        }

        public int GetIntValue(string key, int defaultVal)
        {
            int val = defaultVal;
            string valStr = this.GetValue(key);
            // int.TryParse sets val to 0 on failure, so the default is restored; out-of-range text
            // such as 3000000000 also fails and gives defaultVal.
            if (valStr != null && !int.TryParse(valStr, out val))
            {
                val = defaultVal;
            }
            return val;
        }

        #endregion
    }
}
