/*
 * Keeps an on/off marker on a separate partition and two counters in the agent's HKLM registry
 * key. ConfigSOSStatus mounts the partition, removes or rewrites a marker file and unmounts again,
 * serialized by a lock. The registry methods share the EnableSosCount and DisableSosCount values,
 * stored as decimal strings. UpdateSosEnableTimes either clears a pending disable count or
 * increments the enable count, ResetSosEnableTimes zeroes both, and GetSosEnableMaxTimes compares
 * the enable count with RegistryContents.SosMaxCount. Registry and file errors are mostly caught
 * and logged, becoming false or default results.
 */
using System;

using System.IO;

using DorviNor;

namespace utilities
{
    using Microsoft.Win32;
    /// <summary>
    /// back serivce 
    /// </summary>
    public class SOSControl
    {
        /// <summary>
        /// Marker file whose presence in the partition's logs folder records the disabled state.
        /// </summary>
        public const String sosOffFile = "SAOS_Off.txt";
        public const String sosDirPath = "logs";
        /// <summary>
        /// Single line written into the marker file.
        /// </summary>
        public const string sosDisabled = "Disabled";

           /// <summary>
           /// Serializes ConfigSOSStatus so two callers never mount, write and unmount the same
           /// path at once.
           /// </summary>
           private static object _mutex = new object();

        /// <summary>
        /// A status of true leaves the marker absent; false writes it with one line of sosDisabled.
        /// The partition is unmounted in finally even when mounting failed or the write threw, and
        /// exceptions are logged instead of propagated.
        /// </summary>
        public static void ConfigSOSStatus(Boolean status)
        {
            lock (_mutex)
            {

                String mountPath = Path.Combine(DorviNor.MainOSContents.ExcaliburDataFolder, "dellsupporttest");

                try
                {
                    if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, mountPath, null))
                    {
                        String sosDirPath_tmp = Path.Combine(mountPath, SOSControl.sosDirPath);
                        String filePath = Path.Combine(sosDirPath_tmp, SOSControl.sosOffFile);
                        LogWrapper.Logger.Info("SOSStatus Config update: " + status.ToString() + ", file: " + filePath);

                        // folder not exist, create
                        if (!Directory.Exists(sosDirPath_tmp))
                        {
                            Directory.CreateDirectory(sosDirPath_tmp);
                        }

                        //Delete existing file 
                        if (Directory.Exists(sosDirPath_tmp) && File.Exists(filePath))
                        {
                            // Deleting first means an enable removes the marker and a disable
                            // starts from a fresh file.
                            File.Delete(filePath);
                        }

                        //check is update SOS status to Disabled
                        if (status == false)
                        {
                            // The path was just cleared, so OpenOrCreate makes a new file with no
                            // leftover bytes past the written line.
                            using (FileStream fileStream = File.Open(filePath, FileMode.OpenOrCreate))
                            {
                                using (StreamWriter mWriter = new StreamWriter(fileStream))
                                {
                                    mWriter.WriteLine(SOSControl.sosDisabled);                                    
                                }
                            }
                        }
                        LogWrapper.Logger.Info("SOSStatus Config update done");
                    }
                    else
                    {
                        LogWrapper.Logger.Warn("SOSStatus partiton mount failed ");
                    }


                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Fatal("ConfigSOSStatus exception occurred : " + ex);
                }
                finally
                {
                    PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, mountPath);
                }


            }//end lock
        }

        /// <summary>
        /// Returns true only when EnableSosCount exists, parses as an integer and is at least
        /// SosMaxCount; a missing key or value, an unparsable value or an open failure gives false.
        /// If SosMaxCount were 3, a stored "3" would give true and "2" false.
        /// </summary>
        public static bool GetSosEnableMaxTimes()
        {
            int Times = 0;
            bool returnBool = false;
            RegistryKey Agent_regKey = null;
            try
            {
                Agent_regKey = Registry.LocalMachine.OpenSubKey(RegistryContents.Agent_HKLM_Regsitry_Entry, true);
            }
            catch (Exception)
            {
                LogWrapper.Logger.Info("Sosenable registrykey open error");
                return returnBool;
            }

            if (Agent_regKey != null)
            {
                // Checks the value names for an exact match first, so GetValue is only called for
                // a value that exists.
                string[] sName = Agent_regKey.GetValueNames();
                bool bName = false;
                for (int nn = 0; nn < sName.Length; nn++)
                {
                    if (sName[nn].Equals(RegistryContents.EnableSosCount))
                    {
                        bName = true;
                        break;
                    }
                }
                if (bName)
                {
                    if (Int32.TryParse(Agent_regKey.GetValue(RegistryContents.EnableSosCount).ToString(), out Times))
                    {
                        if (Times >= RegistryContents.SosMaxCount)
                        {
                            LogWrapper.Logger.Info("Sosenable count:" + Times + " max is " + RegistryContents.SosMaxCount);
                            returnBool = true;
                        }
                        LogWrapper.Logger.Info("Sosenable count:" + Times);
                    }
                    else
                    {
                        LogWrapper.Logger.Info("Sosenable count value error Parse");
                    }
                }
                else
                {
                    LogWrapper.Logger.Info("Sosenable  no name and value");
                }
                Agent_regKey.Close();
            }
            else
            {
                LogWrapper.Logger.Info("Sosenable registrykey is null");
            }
            return returnBool;
        }

        /// <summary>
        /// A positive disable count acts as a pending marker: this call resets it to 0 and leaves
        /// the enable count alone. Only when no disable is pending does the enable count rise by
        /// one.
        /// </summary>
        public static void UpdateSosEnableTimes()
        {
            if (GetSosDisableTimes() > 0)
            {
                LogWrapper.Logger.Info("SOSStatus disable by code, do not add enable times");
                CountSosDisableTimes(0);
                return;
            }
            LogWrapper.Logger.Info("SOSStatus add enable times");
            CountSosEnableTimes();
        }


        #region registry


        #region AgentRegistry

        /// <param name="value">0 for enable,1 for disable</param>
        public static bool CountSosDisableTimes(int value)
        {

            // Stores value as a string under DisableSosCount, opening the agent key for writing or
            // creating it when absent, and returns true once the write succeeds; each failure is
            // logged and yields false.
            bool returnFlag = false;
            RegistryKey Agent_regKey = null;
            try
            {
                Agent_regKey = Registry.LocalMachine.OpenSubKey(RegistryContents.Agent_HKLM_Regsitry_Entry, true);
            }
            catch (Exception)
            {
                LogWrapper.Logger.Info("Agent registrykey open error");
            }

            if (Agent_regKey != null)
            {
                try
                {
                    Agent_regKey.SetValue(RegistryContents.DisableSosCount, value.ToString());
                    LogWrapper.Logger.Info("Agent registrykey set " + RegistryContents.DisableSosCount + ",value:" + value);
                    returnFlag = true;
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Info("Agent registrykey set " + RegistryContents.DisableSosCount + " exception:" + ex.Message);
                }
            }
            else
            {
                try
                {
                    //Create new registry key
                    Agent_regKey = Registry.LocalMachine.CreateSubKey(RegistryContents.Agent_HKLM_Regsitry_Entry);
                    Agent_regKey.SetValue(RegistryContents.DisableSosCount, value.ToString());
                    returnFlag = true;
                    LogWrapper.Logger.Info("Agent registrykey create " + RegistryContents.DisableSosCount + ",value:" + value);
                }
                catch (Exception)
                {
                    LogWrapper.Logger.Info("Agent registrykey create error");
                }
            }
            // Closes whichever key was opened or created; it stays null when both attempts failed.
            Agent_regKey?.Close();

            return returnFlag;
        }

        /// <summary>
        /// Clears the disable count, then sets EnableSosCount to "0", creating the key if needed.
        /// </summary>
        public static void ResetSosEnableTimes()
        {
            CountSosDisableTimes(0);
            int Times = 0;            
            RegistryKey Agent_regKey = null;
            try
            {
                Agent_regKey = Registry.LocalMachine.OpenSubKey(RegistryContents.Agent_HKLM_Regsitry_Entry, true);
                if (Agent_regKey == null)
                {
                    // first time creat this registry, must be has at least 0
                    Agent_regKey = Registry.LocalMachine.CreateSubKey(RegistryContents.Agent_HKLM_Regsitry_Entry);                    
                }
                Agent_regKey.SetValue(RegistryContents.EnableSosCount, Times.ToString());
            }
            catch (Exception)
            {
                LogWrapper.Logger.Info("Sosenable registrykey create error");
                return;
            }
            finally
            {
                // Runs on the early return too, so the key is closed either way.
                Agent_regKey?.Close();
            }
            LogWrapper.Logger.Info("Sosenablecount registrykey reset");
        }

     
        /// <summary>
        /// Returns DisableSosCount as an integer, or 0 when the key or value is missing or not
        /// numeric. A missing key is created empty before returning 0.
        /// </summary>
        private static int GetSosDisableTimes()
        {
            int DisableTiems = 0;
            RegistryKey Agent_regKey = null;
            try
            {
                Agent_regKey = Registry.LocalMachine.OpenSubKey(RegistryContents.Agent_HKLM_Regsitry_Entry, true);
            }
            catch (Exception)
            {
                LogWrapper.Logger.Info("Agent registrykey open error");
            }
            string getStr;
            if (Agent_regKey != null)
            {
                try
                {
                    // For a missing value GetValue returns null and ToString throws, which the
                    // catch turns into "0".
                    getStr = Agent_regKey.GetValue(RegistryContents.DisableSosCount).ToString();
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Warn("SosDisable key DisableSosCount get error exception:" + ex.Message);
                    getStr = "0";
                }

                if (!Int32.TryParse(getStr, out DisableTiems))
                {
                    DisableTiems = 0;
                    LogWrapper.Logger.Info("SosDisable key get error, use default 0");
                }
            }
            else
            {
                try
                {
                    Agent_regKey = Registry.LocalMachine.CreateSubKey(RegistryContents.Agent_HKLM_Regsitry_Entry);
                }
                catch (Exception)
                {
                    LogWrapper.Logger.Info("Agent registrykey create error, use default 0");
                    return DisableTiems;
                }
            }
            Agent_regKey?.Close();

            return DisableTiems;
        }

        /// <summary>
        /// Adds one to EnableSosCount, creating the key if needed: stored "4" becomes "5", while a
        /// missing or unparsable value such as "abc" restarts the count at 1. Returns false only
        /// when the key can neither be opened nor created.
        /// </summary>
        private static bool CountSosEnableTimes()
{
           int Times = 0;
RegistryKey Agent_regKey = null;
try            {                Agent_regKey = Registry.LocalMachine.OpenSubKey(RegistryContents.Agent_HKLM_Regsitry_Entry, true);            }
            catch (Exception)            {                LogWrapper.Logger.Info("Sosenable registrykey open error");            }

            if (Agent_regKey == null)
            {

                try                {                    Agent_regKey = Registry.LocalMachine.CreateSubKey(RegistryContents.Agent_HKLM_Regsitry_Entry);                }                catch (Exception)                {                    LogWrapper.Logger.Info("Sosenable registrykey create error");                    return false;                }
            }

                // Looks for the value name before reading, so GetValue never returns null below.
                string[] sName = Agent_regKey.GetValueNames();
                bool bName = false;
                for (int nn = 0; nn < sName.Length; nn++)
                {
                    if (sName[nn].Equals(RegistryContents.EnableSosCount))
                    {
                        bName = true;
                        break;
                    }
                }
                if (bName)                {                    if (Int32.TryParse(Agent_regKey.GetValue(RegistryContents.EnableSosCount).ToString(), out Times))                    {                        Times += 1;                        LogWrapper.Logger.Info("Sosenable set count:" + Times);                    }                    else                    {                        Times = 1;                        LogWrapper.Logger.Info("Sosenable count error reset 1");                    }                }                else                {                    Times = 1;                    LogWrapper.Logger.Info("Change SOS no key reset to 1");                }
            // The using block closes the key after the write.
            using (Agent_regKey)
            {
                Agent_regKey.SetValue(RegistryContents.EnableSosCount, Times.ToString());
            }
return true;
}
#endregion AgentRegistry

        #endregion
}
}
