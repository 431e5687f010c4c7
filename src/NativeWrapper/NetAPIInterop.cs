using System;
using NativeWrapper;

namespace utilities
{
    public static class NetAPIInterop
    {
        /// <summary>
        /// Whether this computer is joined to a domain (netapi32 NetGetJoinInformation).
        /// </summary>
        public static bool IsInDomain()
        {
            IntPtr name;
            WinAPI.NETSETUP_JOIN_STATUS status;
            WinAPI.NET_API_STATUS ret = WinAPI.NetGetJoinInformation(null, out name, out status);
            if (ret != WinAPI.NET_API_STATUS.NERR_Success)
            {
                LogWrapper.Logger.Error("IsInDomain NetGetJoinInformation failed with " + ret);
                return false;
            }

            WinAPI.NetApiBufferFree(name);
            return status == WinAPI.NETSETUP_JOIN_STATUS.NetSetupDomainName;
        }
    }
}
