using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NativeWrapper
{
    public static class CommonNativeAPI
    {
        /// <summary>
        /// Mode of the storage adapter on SCSI port <paramref name="scsiPort"/> (\\.\ScsiN:) as its STORAGE_BUS_TYPE:
        /// 8 = RAID, 11 = SATA (AHCI), 17 = NVMe, ...
        /// </summary>
        /// <returns>The bus type, or -1 when the adapter cannot be opened or queried.</returns>
        public static int GetRaidMode(int scsiPort)
        {
            string adapter = @"\\.\Scsi" + scsiPort + ":";
            using (SafeFileHandle handle = WinAPI.CreateFile(adapter, 0, WinAPI.FILE_SHARE_READ | WinAPI.FILE_SHARE_WRITE, IntPtr.Zero,
                WinAPI.OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    LogWrapper.Logger.Error("GetRaidMode cannot open " + adapter + ", errno=" + Marshal.GetLastWin32Error());
                    return -1;
                }

                var query = new WinAPI.STORAGE_PROPERTY_QUERY
                {
                    PropertyId = WinAPI.StorageAdapterProperty,
                    QueryType = WinAPI.PropertyStandardQuery
                };
                WinAPI.STORAGE_ADAPTER_DESCRIPTOR descriptor;
                int returned;
                if (!WinAPI.DeviceIoControl(handle, WinAPI.IOCTL_STORAGE_QUERY_PROPERTY, ref query, Marshal.SizeOf(query),
                    out descriptor, Marshal.SizeOf(typeof(WinAPI.STORAGE_ADAPTER_DESCRIPTOR)), out returned, IntPtr.Zero))
                {
                    LogWrapper.Logger.Error("GetRaidMode IOCTL_STORAGE_QUERY_PROPERTY on " + adapter + " failed, errno=" + Marshal.GetLastWin32Error());
                    return -1;
                }

                LogWrapper.Logger.Debug("GetRaidMode " + adapter + " bus type: " + descriptor.BusType);
                return descriptor.BusType;
            }
        }

        /// <summary>
        /// Starts a command line as a local account. WinRE runs as SYSTEM, which may start a process
        /// with the token of a logon (LogonUser + CreateProcessAsUser; CreateProcessWithLogonW refuses SYSTEM).
        /// </summary>
        /// <returns>true when the process was created.</returns>
        public static bool CreateProcessAsUserInWinRE(string userName, string password, string commandLine)
        {
            IntPtr token = IntPtr.Zero;
            var procInfo = new WinAPI.PROCESS_INFORMATION();
            try
            {
                IntPtr process = WinAPI.GetCurrentProcess();
                utilities.ProcessHelper.AdjustProcessTokenPrivileges(process, "SeAssignPrimaryTokenPrivilege");
                utilities.ProcessHelper.AdjustProcessTokenPrivileges(process, "SeIncreaseQuotaPrivilege");

                if (!WinAPI.LogonUser(userName, ".", password, WinAPI.LOGON32_LOGON_INTERACTIVE, WinAPI.LOGON32_PROVIDER_DEFAULT, out token))
                {
                    LogWrapper.Logger.Error("CreateProcessAsUserInWinRE LogonUser failed, errno=" + Marshal.GetLastWin32Error());
                    return false;
                }

                var attributes = new WinAPI.SECURITY_ATTRIBUTES();
                attributes.Length = Marshal.SizeOf(attributes);
                var startInfo = new WinAPI.STARTUPINFO();
                startInfo.cb = Marshal.SizeOf(startInfo);
                startInfo.lpDesktop = @"winsta0\default";
                if (!WinAPI.CreateProcessAsUser(token, null, commandLine, ref attributes, ref attributes, false, 0, IntPtr.Zero, null,
                    ref startInfo, ref procInfo))
                {
                    LogWrapper.Logger.Error("CreateProcessAsUserInWinRE CreateProcessAsUser failed, errno=" + Marshal.GetLastWin32Error());
                    return false;
                }

                LogWrapper.Logger.Info("CreateProcessAsUserInWinRE started process " + procInfo.dwProcessId);
                return true;
            }
            finally
            {
                foreach (IntPtr handle in new[] { procInfo.hProcess, procInfo.hThread, token })
                {
                    if (handle != IntPtr.Zero)
                    {
                        WinAPI.CloseHandle(handle);
                    }
                }
            }
        }
    }
}
