/*
 * Keeps a map from application name to session ID and stores it as an XML file named
 * app_session_info.xml in one folder, with Application elements that carry Name and SessionId
 * attributes under an Applications root. Initialize or SetSessionFileFolder chooses the folder and
 * merges any existing file into the map. GetApplicationSessionId and ResetSessionId change the map
 * and mark it dirty, and SaveSessionData rewrites the whole file only when it is dirty or forced.
 * A static lock serializes saving and removing the file, and clearing the folder path turns saving
 * off until a folder is set again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace utilities
{
    public class AppSessionManager : Singleton<AppSessionManager>
    {
        /// <summary>
        /// Fixed session folder under the common application data folder, exposed to callers. Path
        /// handling inside this class goes through _currentSessionFolder instead.
        /// </summary>
        public static readonly string SessionXMLPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix\\OS Recovery Tool\\data\\session\\");

        public const string SESSION_FILE_NAME = "app_session_info.xml";

        private const string XML_ROOT_NAME = "Applications";

        private const string APP_NODE_NAME = "Application";

        private const string APP_NAME_ATTR = "Name";

        private const string APP_SESSION_ID_ATTR = "SessionId";

        /// <summary>
        /// Application name to session ID. Entries loaded from disk are merged in, and only entries
        /// with a non-empty name and ID are written back.
        /// </summary>
        private Dictionary<string, string> _sessions;

        /// <summary>
        /// True while SaveSessionData is writing. RemoveSessionFile and GetApplicationSessionId
        /// check it before deleting or saving again. It is reset in finally, so a failed save
        /// cannot leave it set.
        /// </summary>
        private bool _isSavingSessionData;

        /// <summary>
        /// Set only after Initialize finishes without an exception, so a failed Initialize runs
        /// again on the next call.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Marks changes in memory that are not yet on disk. SaveSessionData writes only when this
        /// flag or forceSave is set, and clears the flag after a successful write.
        /// </summary>
        private bool _isFileDirty;

        /// <summary>
        /// Folder that holds the session file. It becomes null after RemoveSessionFile succeeds,
        /// which makes CurrentSessionFileFullPath empty.
        /// </summary>
        private string _currentSessionFolder;

        /// <summary>
        /// Static, so saves and removals are serialized across all instances.
        /// </summary>
        private static object _syncLocker = new object();

        /// <summary>
        /// The getter gives the file path only while the folder exists, and an empty string
        /// otherwise; callers treat empty as "no file", and Directory.Exists returns false for
        /// null. The setter keeps only the folder part and ignores blank input, so setting
        /// C:\data\other.xml reads back as C:\data\app_session_info.xml.
        /// </summary>
        public string CurrentSessionFileFullPath
        {
            get
            {
                if (Directory.Exists(_currentSessionFolder))
                {
                    return Path.Combine(_currentSessionFolder, SESSION_FILE_NAME);
                }
                return string.Empty;
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _currentSessionFolder = Path.GetDirectoryName(value);
                }
            }
        }

        public AppSessionManager()
        {
            _sessions = new Dictionary<string, string>();
        }

        /// <summary>
        /// Points at a new folder and merges its file, if there is one, into the map without
        /// clearing the entries already held. It neither marks the map dirty nor sets _initialized.
        /// </summary>
        public void SetSessionFileFolder(string sessionFileFolder)
        {
            _currentSessionFolder = FileUtils.GetValidFullPath(sessionFileFolder);
            loadSessionData();
        }

        /// <summary>
        /// Runs only once. The folder is resolved (falling back to the application base directory
        /// and created if missing), then an existing file is loaded. Otherwise SaveSessionData is
        /// called, which writes only if changes are already pending.
        /// </summary>
        public void Initialize(string saveSessionFileFolder)
        {
            if (_initialized)
            {
                return;
            }
            try
            {
                string sessionFileFullPath = GetSessionFileFullPath(saveSessionFileFolder);
                _currentSessionFolder = Path.GetDirectoryName(sessionFileFullPath);
                if (File.Exists(sessionFileFullPath))
                {
                    loadSessionData(sessionFileFullPath);
                }
                else
                {
                    SaveSessionData();
                }
                _initialized = true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("AppSessionManager initialize failed with exception: " + ex);
            }
        }

        public bool SessionFileExists()
        {
            try
            {
                return File.Exists(CurrentSessionFileFullPath);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("AppSessionManager IsExistSessionFile failed with exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the stored ID, null when the name has no entry, or an empty string for an empty
        /// name. forceCreateNewId first replaces any entry with a new ID. If the file is missing
        /// and no save is running, it saves, which writes only when changes are pending.
        /// </summary>
        public string GetApplicationSessionId(string applicationName, bool forceCreateNewId = false)
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(applicationName))
            {
                result = getApplicationSessionIdInternal(applicationName, forceCreateNewId);
            }
            if (!_isSavingSessionData && !SessionFileExists())
            {
                SaveSessionData();
            }
            return result;
        }

        /// <summary>
        /// Both arguments must be non-empty. The entry is overwritten, marked dirty and saved at
        /// once. The result is true once the save has been attempted, because SaveSessionData logs
        /// its own failures instead of throwing.
        /// </summary>
        public bool ResetSessionId(string applicationName, string sessionId)
        {
            bool result = false;
            try
            {
                if (!string.IsNullOrEmpty(applicationName) && !string.IsNullOrEmpty(sessionId))
                {
                    _sessions[applicationName] = sessionId;
                    _isFileDirty = true;
                    SaveSessionData();
                    result = true;
                }
            }
            catch (Exception ex)
            {
                result = false;
                LogWrapper.Logger.Error("Exception occurred when ResetSessionId : " + ex.ToString());
            }
            LogWrapper.Logger.Info($"ResetSessionId: applicationName={applicationName} sessionId={sessionId} result={result}");
            return result;
        }

        /// <summary>
        /// Writes pending changes first so the exported copy matches the map, then returns the
        /// result of CopyFileQuietly.
        /// </summary>
        public bool ExportCurrentSessionFile(string destFileFullPath)
        {
            SaveSessionData();
            bool copied = FileUtils.CopyFileQuietly(CurrentSessionFileFullPath, destFileFullPath);
            LogWrapper.Logger.Info($"Export current app session xml file to {destFileFullPath}, result is: {copied}");
            return copied;
        }

        /// <summary>
        /// Deletes the file under the lock unless a save is marked as running. On success the
        /// folder is forgotten, so later saves are skipped and the path stays empty until a folder
        /// is set again. The map in memory is kept.
        /// </summary>
        public bool RemoveSessionFile()
        {
            bool deleted = false;
            lock (_syncLocker)
            {
                if (!_isSavingSessionData)
                {
                    deleted = FileUtils.DeleteFileQuietly(CurrentSessionFileFullPath);
                }
            }
            if (deleted)
            {
                _currentSessionFolder = null;
            }
            LogWrapper.Logger.Info("Delete current app session xml file result is: " + deleted);
            return deleted;
        }

        /// <summary>
        /// Builds an ID by hashing the text of a new GUID with Utils.GetMD5, so each call gives an
        /// unrelated value.
        /// </summary>
        private string generateNewSessionId()
        {
            string s = Guid.NewGuid().ToString();
            return Utils.GetMD5(Encoding.ASCII.GetBytes(s));
        }

        private string getApplicationSessionIdInternal(string applicationName, bool forceCreateNewId)
        {
            if (forceCreateNewId)
            {
                _sessions[applicationName] = generateNewSessionId();
                _isFileDirty = true;
            }
            string value = null;
            _sessions.TryGetValue(applicationName, out value);
            return value;
        }

        /// <summary>
        /// Rebuilds the whole document from the map and overwrites the file (File.Create truncates
        /// it), as UTF-8 without a byte order mark. Nothing is written when the path is empty
        /// because the folder is unset or missing, or when the map is clean and forceSave is false.
        /// Exceptions are logged, not thrown, and _isFileDirty stays set after a failed write, so
        /// the next save tries again.
        /// </summary>
        public void SaveSessionData(bool forceSave = false)
        {
            try
            {
                lock (_syncLocker)
                {
                    if (!string.IsNullOrEmpty(CurrentSessionFileFullPath) && (_isFileDirty || forceSave))
                    {
                        _isSavingSessionData = true;
                        XElement xElement = new XElement(XML_ROOT_NAME);
                        appendSessionData(xElement);
                        XDocument xDocument = new XDocument();
                        xDocument.Add(xElement);
                        FileUtils.CreateDirQuietly(_currentSessionFolder, forceClean: false);
                        using (FileStream stream = File.Create(CurrentSessionFileFullPath))
                        {
                            using (StreamWriter textWriter = new StreamWriter(stream, new UTF8Encoding(false)))
                            {
                                xDocument.Save(textWriter);
                            }
                        }
                        _isFileDirty = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("AppSessionManager saveSessionData failed with exception: " + ex);
            }
            finally
            {
                _isSavingSessionData = false;
            }
        }

        /// <summary>
        /// Deletes the whole folder that holds the session file through FileUtils.DeleteDirQuietly,
        /// but only when the file itself exists. The map and _currentSessionFolder are left as they
        /// are, though the path getter returns empty once the folder is gone.
        /// </summary>
        public bool ClearSessionFiles()
        {
            bool result = false;
            try
            {
                string sessionFilePath = CurrentSessionFileFullPath;
                if (!string.IsNullOrEmpty(sessionFilePath) && File.Exists(sessionFilePath))
                {
                    result = FileUtils.DeleteDirQuietly(Path.GetDirectoryName(sessionFilePath), true);
                    LogWrapper.Logger.Info("Delete current app session xml directory and files ,result" + result);
                    return result;
                }
                return result;
            }
            catch (Exception ex)
            {
                result = false;
                LogWrapper.Logger.Error("Exception occurred when delete current app session xml directory and files : " + ex.ToString());
                return result;
            }
        }

        /// <summary>
        /// Deletes only the session file and keeps the folder and the map. Returns false when there
        /// is no file, and a later dirty save writes the file again.
        /// </summary>
        public bool ClearAppSessionFile()
        {
            bool result = false;
            try
            {
                string sessionFilePath = CurrentSessionFileFullPath;
                if (File.Exists(sessionFilePath))
                {
                    File.Delete(sessionFilePath);
                    result = true;
                    LogWrapper.Logger.Info("Delete current app session xml file ,result" + result);
                }
                return result;
            }
            catch (Exception ex)
            {
                result = false;
                LogWrapper.Logger.Error("Exception occurred when delete current app session xml file : " + ex.ToString());
                return result;
            }
        }

        /// <summary>
        /// Adds one Application element per entry and skips entries with an empty name or ID. A
        /// null or empty map leaves the root element empty.
        /// </summary>
        private void appendSessionData(XElement rootElement)
        {
            if (!(_sessions?.Count > 0))
            {
                return;
            }
            foreach (KeyValuePair<string, string> session in _sessions)
            {
                if (!string.IsNullOrEmpty(session.Key) && !string.IsNullOrEmpty(session.Value))
                {
                    XElement xElement = new XElement(APP_NODE_NAME);
                    xElement.SetAttributeValue(APP_NAME_ATTR, session.Key);
                    xElement.SetAttributeValue(APP_SESSION_ID_ATTR, session.Value);
                    rootElement.Add(xElement);
                }
            }
        }

        /// <summary>
        /// Reads the file at CurrentSessionFileFullPath and merges each Application element into
        /// the map, overwriting the IDs of names already present. An element missing either
        /// attribute throws, which is logged and stops the load, keeping the entries read before
        /// it. XML that cannot be parsed is handled the same way.
        /// </summary>
        private void loadSessionData(string sessionFileName = null)
        {
            try
            {
                if (!File.Exists(CurrentSessionFileFullPath))
                {
                    return;
                }
                IEnumerable<XElement> appElements = XDocument.Parse(File.ReadAllText(CurrentSessionFileFullPath, Encoding.UTF8)).Root.Elements(APP_NODE_NAME);
                if (appElements == null || appElements.Count() <= 0)
                {
                    return;
                }
                foreach (XElement item in appElements)
                {
                    string appName = item.Attribute(APP_NAME_ATTR).Value;
                    string sessionId = item.Attribute(APP_SESSION_ID_ATTR).Value;
                    if (!string.IsNullOrEmpty(appName) && !string.IsNullOrEmpty(sessionId))
                    {
                        _sessions[appName] = sessionId;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("Exception on loadSessionData:{0}", ex));
            }
        }

        /// <summary>
        /// Returns the session file path inside the checked folder. If FileUtils.GetValidFullPath
        /// gives nothing, it uses the application base directory, and it creates the folder when
        /// needed.
        /// </summary>
        private string GetSessionFileFullPath(string sessionFileFolder)
        {
            string folder = FileUtils.GetValidFullPath(sessionFileFolder);
            if (string.IsNullOrEmpty(folder))
            {
                folder = AppDomain.CurrentDomain.BaseDirectory;
            }
            if (!Directory.Exists(folder))
            {
                FileUtils.CreateDirQuietly(folder, forceClean: false);
            }
            return Path.Combine(folder, SESSION_FILE_NAME);
        }
    }
}
