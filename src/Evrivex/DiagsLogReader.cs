using System.IO;
using System.Xml;

namespace Evrivex
{
    /// <summary>
    /// Loads diags_current.xml and, when present, diags_previous.xml under a root directory. All
    /// file access happens in the constructor.
    /// </summary>
    public class DiagsLogReader
    {
        // Relative path from root for diags current & previous logs.
        private const string _curlog_relpath = @"EFI\Torritix\logs\diags_current.xml";

        private const string _prevlog_relpath = @"EFI\Torritix\logs\diags_previous.xml";

        // The current log. This is updated only once every time a DiagsLogReader object is instantiated.
        public DiagsLog Current;

        // The previous log. This is updated only once every time a DiagsLogReader object is instantiated.
        public DiagsLog Previous;

        // Directory for logs. This is set to the bootable windows directory for DALVALOR.
        private string _path_base = Directory.GetCurrentDirectory();

        // Concat of _basePath + _relpath for current & previous logs.
        private string _curlog_path = string.Empty;

        private string _prevlog_path = string.Empty;

        // The constructor. Sets the log paths and invokes Load() to read in both diags xml logs.
        public DiagsLogReader(string pathBase = null)
        {
            // Have our own root path if specified.
            if (!string.IsNullOrEmpty(pathBase) && !string.IsNullOrWhiteSpace(pathBase))
            {
                // IsNullOrWhiteSpace already covers null and empty. Blank input keeps the process
                // working directory as root.
                _path_base = pathBase;
            }

            // Set the file paths.
            _curlog_path = Path.Combine(_path_base, _curlog_relpath);
            // The relative paths are not rooted, so Path.Combine appends them to the root.
            _prevlog_path = Path.Combine(_path_base, _prevlog_relpath);

            // Set these objects once here.
            Current = new DiagsLog();
            // Both logs exist before Load so the null check in _Load passes. Previous stays empty
            // when its file is missing.
            Previous = new DiagsLog();

            // Load the xml files in log paths to above log objects.
            Load();
        }

        // Helper to retrieve the ePSA version off ESP when double clicked support assist
        public static string ReadESPAversion(string espRoot)
        {
            // Returned when the root is missing, the version element is absent or empty, or
            // loading throws.
            string ver = "unknown";

            LogWrapper.Logger.Info("ReadEpsaVersion()");
            try
            {
                if (!string.IsNullOrEmpty(espRoot) && System.IO.Directory.Exists(espRoot))
                {
                    // The constructor throws FileNotFoundException when diags_current.xml is
                    // missing; the catch below turns that into "unknown".
                    string responseVersion = new DiagsLogReader(espRoot).Current.epsaData.EpsaFullVersion;
                    if (!string.IsNullOrEmpty(responseVersion))
                    {
                        ver = responseVersion;
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("ReadEpsaVersion() Exception: {0}", ex));
            }
            return ver;
        }

        // Helper to read log files.
        protected void _Load(ref DiagsLog log, string path)
        {
            LogWrapper.Logger.Debug("DiagsLog._Load()");

            // These checks run outside the try, so their exceptions reach the caller instead of
            // being logged.
            if (log == null || string.IsNullOrEmpty(path))
            {
                throw new System.ArgumentNullException();
            }

            if (!File.Exists(path))
            {
                throw new System.IO.FileNotFoundException(@"Path: " + path);
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the file are not
                // fetched.
                doc.XmlResolver = null;

                doc.Load(path);

                // Loop thru the top level children.
                foreach (XmlNode node in doc.ChildNodes)
                {
                    LogWrapper.Logger.Debug(node.Name);
                    switch (node.Name)
                    {
                        // The XML declaration and comments are top-level children too and fall to
                        // default; only the root element is parsed.
                        case DiagsLog.N_ROOT:
                            log.Parse(node);
                            break;

                        default:
                            LogWrapper.Logger.Debug("Unknown node: " + node.Name);
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Parse errors are only logged. Because Parse appends as it goes, the log may keep
                // the lines read before the failure.
                LogWrapper.Logger.Error(string.Format("DiagsLog._Load() {0} error:{1} ", path, ex.ToString()));
            }
        }

        // Internal to drive loading of the current or previous log members.
        protected void Load()
        {
            LogWrapper.Logger.Debug("DiagsReader.Load()");
            // The current log is required: a missing file throws out of the constructor.
            _Load(ref Current, _curlog_path);
            // Only load previous if file exists.
            if (File.Exists(_prevlog_path))
            {
                _Load(ref Previous, _prevlog_path);
            }
        }
    }
}
