using System;
using System.Text;
using NativeWrapper;

namespace Torritix.Hardware
{
    /// <summary>
    /// A device interface found by the SetupAPI enumeration: its path and its device node.
    /// </summary>
    public class Device
    {
        private readonly uint _devInst;

        public Device(string path, uint devInst)
        {
            Path = path;
            _devInst = devInst;
        }

        /// <summary>Device-interface path, e.g. \\?\usbstor#disk&amp;ven_...#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}.</summary>
        public string Path { get; }

        /// <summary>
        /// Asks Plug and Play to eject the nearest removable device node at or above this device
        /// (for a USB disk, its USB device). With allowUI the system tells the user the outcome.
        /// </summary>
        /// <returns>true when the eject was not vetoed.</returns>
        public bool Eject(bool allowUI)
        {
            try
            {
                uint devInst = _devInst;
                while (!IsRemovable(devInst))
                {
                    uint parent;
                    int cr = WinAPI.CM_Get_Parent(out parent, devInst, 0);
                    if (cr != WinAPI.CR_SUCCESS)
                    {
                        LogWrapper.Logger.Error("Eject found no removable device for " + Path + ", CM_Get_Parent returned " + cr);
                        return false;
                    }
                    devInst = parent;
                }

                int vetoType;
                StringBuilder vetoName = allowUI ? null : new StringBuilder(WinAPI.MAX_PATH);
                int ret = WinAPI.CM_Request_Device_Eject(devInst, out vetoType, vetoName, allowUI ? 0 : vetoName.Capacity, 0);
                if (ret != WinAPI.CR_SUCCESS || vetoType != 0)
                {
                    LogWrapper.Logger.Error("Eject " + Path + " failed, CM_Request_Device_Eject returned " + ret + ", veto type " + vetoType + " " + vetoName);
                    return false;
                }

                LogWrapper.Logger.Info("Eject " + Path + " done");
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Eject " + Path + " exception: " + ex);
                return false;
            }
        }

        private static bool IsRemovable(uint devInst)
        {
            uint type;
            uint capabilities;
            uint length = sizeof(uint);
            return WinAPI.CM_Get_DevNode_Registry_Property(devInst, WinAPI.CM_DRP_CAPABILITIES, out type, out capabilities, ref length, 0) == WinAPI.CR_SUCCESS
                && (capabilities & WinAPI.CM_DEVCAP_REMOVABLE) != 0;
        }
    }
}
