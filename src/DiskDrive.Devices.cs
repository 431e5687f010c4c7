using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NativeWrapper;
using Torritix.Hardware;

namespace utilities
{
    public partial class DiskDrive
    {
        /// <summary>
        /// Lists the present disk device interfaces (_classGuid = GUID_DEVINTERFACE_DISK) into _diskDevices.
        /// </summary>
        private static void enumerate_diskdevices()
        {
            // The list is created before the handle is opened, so after any failure it is empty,
            // not null. The constructor then does not enumerate again.
            _diskDevices = new List<Device>();
            try
            {
                _deviceInfoSet = WinAPI.SetupDiGetClassDevs(ref _classGuid, null, IntPtr.Zero, WinAPI.DIGCF_PRESENT | WinAPI.DIGCF_DEVICEINTERFACE);
                if (_deviceInfoSet == WinAPI.INVALID_HANDLE_VALUE)
                {
                    LogWrapper.Logger.Error("enumerate_diskdevices SetupDiGetClassDevs failed, errno=" + Marshal.GetLastWin32Error());
                    return;
                }

                var interfaceData = new WinAPI.SP_DEVICE_INTERFACE_DATA();
                // cbSize must be set before the first enumeration call. The same struct is reused
                // for every index.
                interfaceData.cbSize = Marshal.SizeOf(interfaceData);
                for (uint index = 0; WinAPI.SetupDiEnumDeviceInterfaces(_deviceInfoSet, IntPtr.Zero, ref _classGuid, index, ref interfaceData); index++)
                {
                    var devInfo = new WinAPI.SP_DEVINFO_DATA();
                    devInfo.cbSize = Marshal.SizeOf(devInfo);
                    int size;
                    // This first call passes no buffer and only asks for the required size. It is
                    // expected to fail, so its result is ignored.
                    WinAPI.SetupDiGetDeviceInterfaceDetail(_deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out size, ref devInfo);
                    if (size <= 0)
                    {
                        LogWrapper.Logger.Error("enumerate_diskdevices no detail size for interface " + index + ", errno=" + Marshal.GetLastWin32Error());
                        continue;
                    }

                    IntPtr detail = Marshal.AllocHGlobal(size);
                    try
                    {
                        // SP_DEVICE_INTERFACE_DETAIL_DATA_W.cbSize: 8 on 64-bit, 6 on 32-bit (DWORD + one WCHAR, packed)
                        Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                        if (WinAPI.SetupDiGetDeviceInterfaceDetail(_deviceInfoSet, ref interfaceData, detail, size, out size, ref devInfo))
                        {
                            // The device path starts after the 4-byte cbSize field.
                            _diskDevices.Add(new Device(Marshal.PtrToStringUni(detail + 4), devInfo.DevInst));
                        }
                        else
                        {
                            LogWrapper.Logger.Error("enumerate_diskdevices SetupDiGetDeviceInterfaceDetail failed, errno=" + Marshal.GetLastWin32Error());
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(detail);
                    }
                }

                // The loop ends when SetupDiEnumDeviceInterfaces returns false.
                // ERROR_NO_MORE_ITEMS is the normal end; any other code is logged.
                int err = Marshal.GetLastWin32Error();
                if (err != WinAPI.ERROR_NO_MORE_ITEMS)
                {
                    LogWrapper.Logger.Error("enumerate_diskdevices SetupDiEnumDeviceInterfaces stopped, errno=" + err);
                }
                LogWrapper.Logger.Debug("enumerate_diskdevices found " + _diskDevices.Count + " disk devices");
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("enumerate_diskdevices exception: " + ex);
            }
            finally
            {
                // The handle is reset to zero, so a later call never destroys the same list twice.
                if (_deviceInfoSet != IntPtr.Zero && _deviceInfoSet != WinAPI.INVALID_HANDLE_VALUE)
                {
                    WinAPI.SetupDiDestroyDeviceInfoList(_deviceInfoSet);
                }
                _deviceInfoSet = IntPtr.Zero;
            }
        }
    }
}
