using System;

namespace DorviNor
{
    /// <summary>
    /// Library name for windows user
    /// </summary>
    public static class WindowsLibraryName
    {
        /// <summary>
        /// Library name: documents
        /// </summary>
        public const string Documents = @"Documents";

        /// <summary>
        /// Library name: music
        /// </summary>
        public const string Music = @"Music";

        /// <summary>
        /// Library name: pictures
        /// </summary>
        public const string Pictures = @"Pictures";

        /// <summary>
        /// Library name: videos
        /// </summary>
        public const string Videos = @"Videos";

        /// <summary>
        /// Library name: others(a custom library)
        /// </summary>
        public const string Other = @"Other";

        /// <summary>
        /// Library name: desktop
        /// </summary>
        public const string Desktop = @"Desktop";

        /// <summary>
        /// Library name: Downloads
        /// </summary>
        public const string Downloads = @"Downloads";

        /// <summary>
        /// Determines whether the specified name is standard library.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns><c>true</c> if this is a standard library ; otherwise, <c>false</c>.</returns>
        public static bool IsStandardLibrary(string name)
        {
            // The comparison is ordinal and case-sensitive, so "documents" returns false. "Other"
            // is never standard here, and null or whitespace returns false.
            return !string.IsNullOrWhiteSpace(name)
                   && (name.Equals(WindowsLibraryName.Documents) || name.Equals(WindowsLibraryName.Music)
                       || name.Equals(WindowsLibraryName.Pictures) || name.Equals(WindowsLibraryName.Videos)
                       || name.Equals(WindowsLibraryName.Desktop) || name.Equals(WindowsLibraryName.Downloads));
        }
    }
}
