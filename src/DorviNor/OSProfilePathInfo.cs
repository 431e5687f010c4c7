using System;
using System.IO;

namespace DorviNor
{
    /// <summary>
    /// OS Profile path information for Main OS and SOS
    /// </summary>
    public static class OSProfilePathInfo
    {
        /// <summary>
        /// The profile file name
        /// </summary>
        public const string ProfileFileName = @"MainOSProfile.data";

        /// <summary>
        /// The profile file folder name
        /// </summary>
        public const string ProfileFileFolderInTorritixSupportPartition = @"data\";

        /// <summary>
        /// The local profile file name in Main OS
        /// </summary>
        public const string LocalProfileFileNameInMainOS = @"local_MainOSProfile.data";

        /// <summary>
        /// The profile folder in Main OS
        /// </summary>
        public static readonly string ProfileFileFolderInMainOS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SARemediation", @"Profile") + "\\";

        /// <summary>
        /// The profile folder in Main OS
        /// </summary>
        public static readonly string LocalProfileFolderInMainOS = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SARemediation", @"LocalProfile") + "\\";

        /// <summary>
        /// Gets the local profile folder per user.
        /// </summary>
        /// <param name="userAppDataPath">The user application data path.</param>
        /// <returns></returns>
        public static string GetLocalProfileFolderPerUser(string userAppDataPath)
        {
            // A null, empty or whitespace path returns string.Empty, not null. For
            // "C:\Users\a\AppData\Roaming" the result is
            // "C:\Users\a\AppData\Roaming\Torritix\SARemediation\Profile", with no trailing
            // backslash. The two private fields below are declared after this method. They are
            // initialized with the type, so calls here always see them set.
            return !string.IsNullOrWhiteSpace(userAppDataPath)
                ? Path.Combine(userAppDataPath, OSProfilePathInfo.LocalUserProfileSubPath)
                : OSProfilePathInfo.InvalidLocalProfileFolder;
        }

        /// <summary>
        /// The invalid local profile folder
        /// </summary>
        private static readonly string InvalidLocalProfileFolder = string.Empty;

        /// <summary>
        /// The local user profile sub path
        /// </summary>
        private static readonly string LocalUserProfileSubPath = Path.Combine("Torritix", "SARemediation", @"Profile");        
    }
}
