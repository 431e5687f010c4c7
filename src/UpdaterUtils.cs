using System;
using DorviNor;

namespace utilities
{
    public static class UpdaterUtils
    {
        /// <summary>
        /// A lower SOS version may be applied when HKLM\SOFTWARE\TORRITIX\SARemediation\SOS says downgrade=allow.
        /// </summary>
        public static bool AllowDowngradeSOS()
        {
            object value;
            // A missing key, missing value or non-string value gives false. The comparison ignores
            // case.
            return Utils.GetLocalMachineRegistryString(RegistryContents.SOS_HKLM_Regsitry_Entry, RegistryContents.DownGradeAllowKey, out value)
                && RegistryContents.DownGradeAllow.Equals(value as string, StringComparison.OrdinalIgnoreCase);
        }
    }
}
