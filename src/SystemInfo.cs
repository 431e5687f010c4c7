namespace utilities
{
    public static class SystemInfo
    {
        /// <summary>
        /// The running Windows version as major.minor.build.UBR.
        /// </summary>
        public static string GetOsVer()
        {
            HardwareInfo.SystemVersion version = HardwareInfo.GetCurrentOSVersion();
            // This is text, so "10.0.9" sorts after "10.0.10". Compare the parts as numbers.
            return string.Join(".", version.CurrentMajorVersionNumber, version.CurrentMinorVersionNumber, version.CurrentBuildNumber, version.UBR);
        }
    }
}
