using NativeWrapper;

namespace utilities
{
    public static class DeviceAPI
    {
        /// <summary>
        /// Type of the drive at a root path (kernel32 GetDriveType): 2 removable, 3 fixed, 4 remote, 5 CD-ROM, 6 RAM disk.
        /// </summary>
        public static uint GetDriveType(string root)
        {
            return WinAPI.GetDriveType(root);
        }
    }
}
