/*******************************************************************************************
 *
 * osUtilities.cs
 *
 * utilities for OSUpdateService
 */

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Dism;
using DorviNor;

namespace utilities
{
    /// <summary>
    /// Static helpers for a Windows service. They power off or restart the machine after notifying
    /// subscribers, and they edit the boot manager's BCD store through the root\WMI BcdObject
    /// class. They also read and write UEFI firmware variables through native calls, and query the
    /// battery, local administrators and installed versions. The process-wide static fields hold
    /// the shutdown state, the cached OS drive root and the last battery readings.
    /// </summary>
    public class OSUtilities
    {
        // Flags

        // Guid of Windows Boot manager is a well known Guid, hence hard coding here.
        private const string winbootmanagerGUID = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
        /// <summary>
        /// The WMI Win32ShutdownTracker method takes a flag combining its shutdown (1) or reboot
        /// (2) flag with its force flag (4). So 5 requests a forced power-off and 6 a forced
        /// restart.
        /// </summary>
        private const int Win32ShutdownTrackerFlagShutdown = 5;
        private const int Win32ShutdownTrackerFlagReboot = 6;

        /// <summary>
        /// BCD element type codes passed as the Type argument to the GetElement, DeleteElement and
        /// SetObjectListElement helpers below. OSDevice is read from the default OS loader,
        /// BootSequence and DefaultObject from the boot manager, and RecoverySequence from the
        /// default loader.
        /// </summary>
        private const uint BcdOSLoaderDevice_OSDevice = 0x21000001;
        private const uint BcdBootMgrObjectList_BootSequence = 0x24000002;
        private const uint BcdBootMgrObject_DefaultObject = 0x23000003;
        private const uint BcdLibraryObjectList_RecoverySequence = 0x14000008;

        //Excalibur Log Available 
        private const string ExcaliburLogAvailableName = "ExcaliburLogAvailable";
        /// <summary>
        /// Name and vendor GUID of the firmware variable that IsExcaliburLogAvailable reads into a
        /// 4-byte buffer.
        /// </summary>
        private const string ExcaliburLogAvailableGuid = "{99C1E09D-FFAA-4213-B21C-80CCB6F4A527}";

        //uefi variables
        private static volatile bool _isShutdownInitiated = false;
        /// <summary>
        /// Set by BootToRecovery just before it calls Reboot. The handler task reads it on a pool
        /// thread to choose Reboot2WinRecovery instead of Reboot. volatile makes that cross-thread
        /// read see the latest write.
        /// </summary>
        private static volatile bool _goWinRecovery = false;
        private const string UefiVar_Epsa = "ePSAVersion";
        /// <summary>
        /// The buffer size used to read the ePSAVersion variable. The next constant caps how many
        /// characters of it are kept.
        /// </summary>
        private const int UefiVar_Epsa_LengthMax = 20;
        private const int UefiVar_Epsa_Length = 7;
        private const string UefiVar_Epsa_Guid = "{66b36b33-8094-424d-ba45-e876d62c45c1}";
        private const string UefiVar_User = "cSOSStaging";
        private const string UefiVar_User_Guid = "{65cbd9d9-ab77-4a61-b288-2763405d588a}";
        /// <summary>
        /// Both the read size and the write cap for cSOSStaging. SetUser writes at most this many
        /// bytes.
        /// </summary>
        private const int UefiVar_User_LengthMax = 200;
        private const string UefiVar_BcURL = "csosbaseurl";
        private const string UefiVar_BcURL_Guid = "{65cbd9d9-ab77-4a61-b288-2763405d588a}";
        /// <summary>
        /// Also the fixed buffer size used by the two-argument ReadUEFIVariable overload. That
        /// makes 2048 bytes the most that overload can return for any variable, including BootOrder
        /// and the Boot#### entries.
        /// </summary>
        private const int UefiVar_BcURL_LengthMax = 2048;
        /// <summary>
        /// Created fresh by TryInitiateShutdown for each accepted shutdown or reboot. The handler
        /// task sets it once every SystemChanged subscriber has returned.
        /// </summary>
        private static ManualResetEvent manualEvent;

        // reboot and shutdown event
        private static event SystemChangedEventHandler SystemChanged;

        // Battery Status
        public enum BatteryStatus : ushort
        {
            /// <summary>
            /// The numbering must match the raw BatteryStatus codes of the Win32_Battery WMI class,
            /// because GetBatteryStatus casts the WMI value straight to this enum.
            /// </summary>
            Discharging = 1,
            AcConnected = 2,
            FullyCharged = 3,
            Low = 4,
            Critical = 5,
            Charging = 6,
            ChargingAndHigh = 7,
            ChargingAndLow = 8,
            ChargingAndCritical = 9,
            Undefined = 10,
            PartiallyCharged =11
        }
        /// <summary>
        /// Last battery percentage and status that were read successfully. getBatteryRemaining and
        /// GetBatteryStatus return these when a WMI query throws. Before any successful read they
        /// are 0 and Undefined.
        /// </summary>
        private static ushort _batteryPercent = 0;
        private static BatteryStatus _batteryStatus = BatteryStatus.Undefined;

        // cached mainOS partition
        private static bool _cachedOSLetter = false;
        /// <summary>
        /// Drive root such as "C:\" found by GetMainOSPartitionLetter. It is only cached once a
        /// match is found, so failed lookups are retried on the next call.
        /// </summary>
        private static string _OSDriveRoot = String.Empty;
        private static object _osLetterLock = new object();
        private static object _shutdownLock = new object();
        /// <summary>
        /// Default delay for Shutdown, Reboot and BootToRecovery. The machine stays up for this
        /// many seconds, plus up to the same number again while waiting for handlers.
        /// </summary>
        private const int SYSTEMSHUTDOWN_TIMEOUTSECOND = 4;

        public static void RegisterSystemChangedEvent(SystemChangedEventHandler handler)
        {
            // Subscribers live on a static event, so they stay registered for the life of the
            // process until removed with UnRegisterSystemChangedEvent.
            SystemChanged += handler;
        }

        public static void UnRegisterSystemChangedEvent(SystemChangedEventHandler handler)
        {
            SystemChanged -= handler;
        }

        /// <summary>
        /// Errors from this call are logged and swallowed, so Shutdown and Reboot return normally
        /// even if the machine does not go down. Callers pass no delay because they have already
        /// done their own waiting.
        /// </summary>
        private static void Win32ShutdownTracker(int Flags, int delaySecs = 0)
        {
            try
            {
                // Shutdown the system using the WMI Win32ShutdownTracker method
                // More information about the Win32ShutdownTracker Method can be found here :
                // http://msdn2.microsoft.com/en-us/library/aa397359.aspx
                string Comment = string.Empty;
                string Computer = ".";

                // Binds to the local root\cimv2 namespace through a COM moniker. The moniker asks
                // for impersonation and enables the Shutdown privilege the WMI method needs.
                var objDst = Marshal.BindToMoniker("winmgmts:{impersonationLevel=impersonate,(Shutdown)}!\\\\" + Computer + "\\root\\cimv2");
                // Late-bound ExecQuery on the WMI services object. It returns the
                // Win32_OperatingSystem instances to call the method on.
                IEnumerator EnumOperatingSystems = ((IEnumerable)objDst.GetType().InvokeMember("ExecQuery", BindingFlags.InvokeMethod, null, objDst, new object[] { "Select * from Win32_OperatingSystem" })).GetEnumerator();
                while (EnumOperatingSystems.MoveNext())
                {
                    // Arguments are the timeout in seconds, the comment, reason code 0 and the
                    // flags. The call is made on each instance the query yields.
                    EnumOperatingSystems.Current.GetType().InvokeMember("Win32ShutdownTracker", BindingFlags.InvokeMethod, null, EnumOperatingSystems.Current,
                    new object[] { delaySecs, Comment, 0, Flags });
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Failed when calling Win32ShutdownTracker. Error: " + e.Message);
            }
        }

        // Only the first shutdown or reboot request goes on; it gets a fresh event to wait for the handlers.
        private static bool TryInitiateShutdown()
        {
            lock (_shutdownLock)
            {
                if (_isShutdownInitiated)
                {
                    return false;
                }
                // This flag is only ever set to true in this class. After the first shutdown,
                // reboot or BootToRecovery, every later call returns at once without notifying
                // handlers or calling WMI.
                _isShutdownInitiated = true;
                manualEvent = new ManualResetEvent(false);
                return true;
            }
        }

        public static void Shutdown(int delaySecs = SYSTEMSHUTDOWN_TIMEOUTSECOND)
        {
            // A second request, even one of a different kind, is dropped here. The first request's
            // shutdown or reboot goes ahead.
            if (!TryInitiateShutdown())
            {
                return;
            }
            LogWrapper.Logger.Info("Shutdown request raised");

            if (SystemChanged != null)
            {
                // Handlers run on a pool task so the caller's thread can time the delay
                // independently. Parallel.ForEach calls each delegate concurrently with its own
                // event args. If a handler throws, the aggregate exception ends the task before
                // Set, and the wait below simply times out.
                Task.Run(() =>
                    {
                        Parallel.ForEach(SystemChanged.GetInvocationList(), d =>
                        {
                            d.DynamicInvoke(new SystemChangedEventArgs(SystemChangedEventArgs.SystemStatus.Shutdown));
                        });
                        manualEvent.Set();
                    });
            }
            // The machine is always held for the full delay first, then for up to the same time
            // again until the handlers finish. With the default 4 seconds, it waits 4 to 8
            // seconds. With no subscribers nothing sets the event, so the full 8 seconds pass
            // before WMI is called.
            Thread.Sleep(delaySecs * 1000);
            manualEvent.WaitOne(delaySecs*1000);
            Win32ShutdownTracker(Win32ShutdownTrackerFlagShutdown);
        }

        public static void Reboot(int delaySecs = SYSTEMSHUTDOWN_TIMEOUTSECOND)
        {
            if (!TryInitiateShutdown())
            {
                return;
            }
            LogWrapper.Logger.Info("Reboot request raised");

            if (SystemChanged != null)
            {
                Task.Run(() =>
                    {
                        // The status is picked inside the task, so it reflects _goWinRecovery as
                        // it stands when the task runs. BootToRecovery sets the flag before
                        // calling Reboot.
                        var status = SystemChangedEventArgs.SystemStatus.Reboot;

                        if (_goWinRecovery)
                        {
                            status = SystemChangedEventArgs.SystemStatus.Reboot2WinRecovery;
                        }

                        Parallel.ForEach(SystemChanged.GetInvocationList(), d =>
                        {
                            d.DynamicInvoke(new SystemChangedEventArgs(status));
                        });
                        manualEvent.Set();
                    });
            }

            // Same timing as Shutdown: delaySecs of sleep, then up to delaySecs more for the
            // handlers. After that the forced reboot flag is sent.
            Thread.Sleep(delaySecs * 1000);
            manualEvent.WaitOne(delaySecs * 1000);
            Win32ShutdownTracker(Win32ShutdownTrackerFlagReboot);
        }

        /// <summary>
        /// DeleteElement
        /// Delete a boot element in windows boot manager storage.
        /// Windows Bcd element in store follows a very pre-defined format
        /// in which, ultimate delete will be performed on the object element
        /// Delete is performed using WMI interface. Please check in OSUpdateService.cs
        /// for Boot WMI interface object. (BcdObject) 
        /// </summary>
        /// <param name="windowsBootManObj"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        public static bool DeleteElement(ManagementObject windowsBootManObj, uint Type)
        {
            LogWrapper.Logger.Info("Enter DeleteElement");
            LogWrapper.Logger.Info(String.Format("Type : {0:X}", Type));

            // No try/catch here. WMI errors propagate to the caller, unlike GetElement, which logs
            // them and returns false.
            ManagementBaseObject inParams = null;
            // Create input parameters for the BcdObject.DeleteElement method
            inParams = windowsBootManObj.GetMethodParameters("DeleteElement");
            // The element type is one of the BCD element codes such as
            // BcdBootMgrObjectList_BootSequence.
            inParams["Type"] = Type;

            // Execute method BcdObject.DeleteElement
            ManagementBaseObject outParam = windowsBootManObj.InvokeMethod("DeleteElement", inParams, null);

            LogWrapper.Logger.Info("Leave DeleteElement");            
            // return ReturnValue of the BcdObject.DeleteElement method
            return Convert.ToBoolean(outParam.Properties["ReturnValue"].Value);
        }

        /// <summary>
        /// SetObjectListElement   
        /// A function to set the object list element for a given store.
        /// Object list define the boot order for bootmanag for UEFI system.
        /// BcdObjects are used as abstracton layer for UEFI variable storage
        /// since there are too may UEFI variables to be handled in a generic way.
        /// </summary>
        /// <param name="windowsBootManObj"></param>
        /// <param name="Ids"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        public static bool SetObjectListElement(ManagementObject windowsBootManObj, string[] Ids, uint Type)
        {
            LogWrapper.Logger.Info("Enter SetObjectListElement");
            LogWrapper.Logger.Info(String.Format("Type : {0:X}", Type));

            ManagementBaseObject inParams = null;
            // Create input parameters for the BcdObject.SetObjectListElement method
            inParams = windowsBootManObj.GetMethodParameters("SetObjectListElement");
            // The Ids array replaces the whole object list stored under Type. The order of the
            // array is the order written to the store.
            inParams["Ids"] = Ids;
            inParams["Type"] = Type;

            // Execute method BcdObject.SetObjectListElement
            ManagementBaseObject outParam = windowsBootManObj.InvokeMethod("SetObjectListElement", inParams, null);

            LogWrapper.Logger.Info("Leave SetObjectListElement");
            // return ReturnValue of the BcdObject.SetObjectListElement method
            return Convert.ToBoolean(outParam.Properties["ReturnValue"].Value);
        }

        /// <summary>
        /// GetElement
        /// Get boot manager element via WMI interface and
        /// return it via an out parameter. 
        /// </summary>
        /// <param name="windowsBootManObj"></param>
        /// <param name="Type"></param>
        /// <param name="Element"></param>
        /// <returns></returns>
        public static bool GetElement(ManagementObject windowsBootManObj, uint Type, out ManagementBaseObject Element)
        {
            LogWrapper.Logger.Info("Enter GetElement");
            LogWrapper.Logger.Info(String.Format("Type : {0:X}", Type));

            bool bRetVal = false;
            Element = null;
            try
            {
                ManagementBaseObject inParams = null;
                // Create input parameters for the BcdObject.GetElement method
                inParams = windowsBootManObj.GetMethodParameters("GetElement");
                inParams["Type"] = Type;

                // Execute method BcdObject.GetElement
                ManagementBaseObject outParam = windowsBootManObj.InvokeMethod("GetElement", inParams, null);
                // Element is assigned before ReturnValue is checked. It may therefore hold a value
                // even when the method reports false, and it stays null if an exception is thrown.
                Element = (ManagementBaseObject)outParam.Properties["Element"].Value;

                // get ReturnValue of the BcdObject.GetElement method
                bRetVal = Convert.ToBoolean(outParam.Properties["ReturnValue"].Value);
            }
            catch (Exception ex)
            {
                bRetVal = false;
                LogWrapper.Logger.Fatal(String.Format("Failed to Get Element with Type {0:x} with exception : {1}", Type, ex.ToString()));
            }
            LogWrapper.Logger.Info("Leave GetElement with return value : " + bRetVal);

            return bRetVal;
        }


        /// <summary>
        /// BootToRecovery
        /// This portion defines the behavior of whether to boot to
        /// Windows recovery environment.( Non-WinSE )
        /// Essentially the default boot manager settings was replaced
        /// by Windows recovery environment. After the next restart, user
        /// would be in the recoveryenvironment.  
        /// </summary>
        /// <param name="delaySecs"></param>
        public static void BootToRecovery(int delaySecs = SYSTEMSHUTDOWN_TIMEOUTSECOND)
        {
            try
            {
                // Impersonation with privileges enabled is required to read and change the system
                // BCD store through the root\WMI provider.
                ConnectionOptions conn = new ConnectionOptions();
                conn.Impersonation = ImpersonationLevel.Impersonate;
                conn.EnablePrivileges = true;
                ManagementScope Scope = new ManagementScope(@"root\WMI", conn);

                //Get boot manager settings from BCD stored
                ManagementObject windowsBootManObj = new ManagementObject(Scope, new ManagementPath("root\\WMI:BcdObject.Id=\"" + winbootmanagerGUID + "\",StoreFilePath=\"\""), null);

                //We then get default boot device configuration from boot manager
                ManagementBaseObject inParams = null;
                // Reads the boot manager's DefaultObject element. Its Id property is the GUID of
                // the OS loader entry that boots by default.
                inParams = windowsBootManObj.GetMethodParameters("GetElement");
                inParams["Type"] = BcdBootMgrObject_DefaultObject;
                ManagementBaseObject defaultObjectElement = (ManagementBaseObject)windowsBootManObj.InvokeMethod("GetElement", inParams, null).Properties["Element"].Value;
                string defaultBootDeviceId = (string)defaultObjectElement.GetPropertyValue("Id");

                LogWrapper.Logger.Info("Got default boot device id in BCD : " + defaultBootDeviceId);

                //Get the recovery environment BCD object id
                ManagementObject defaultBootDev = new ManagementObject(Scope, new ManagementPath("root\\WMI:BcdObject.Id=\"" + defaultBootDeviceId + "\",StoreFilePath=\"\""), null);
                ManagementBaseObject recoveryObject;
                // The return value is not checked. If the loader has no recovery sequence,
                // recoveryObject stays null, the next line throws, and the outer catch logs it
                // without rebooting.
                GetElement(defaultBootDev, BcdLibraryObjectList_RecoverySequence, out recoveryObject);
                string[] Ids = (string[])recoveryObject.GetPropertyValue("Ids");
                string recoverysequenceID = string.Empty;
                if (Ids.Length != 0)
                {
                    // Only the first Id is used, so the recovery entry becomes the single item in
                    // the boot sequence.
                    recoverysequenceID = Ids.ElementAt(0); // currently only 1 item in Ids array 
                }
                else
                {
                    LogWrapper.Logger.Fatal("Can't find the recoverysequenceID from default boot device settings");
                    return;
                }

                LogWrapper.Logger.Info("Got recovery sequnce variable in default boot device settings : " + recoverysequenceID);
                string[] RecoverySeq = { recoverysequenceID };

                //Once we know this, copying this BCD object target value on boot manager BCD object,
                //such that the default new boot device which the boot manager points to will be the recovery
                //environment.
                ManagementBaseObject bootSeq;
                // An existing BootSequence is removed before the new one is written. The boot
                // manager's BootSequence is a one-time order used on the next boot, so this makes
                // the next restart go to the recovery entry.
                if (GetElement(windowsBootManObj, BcdBootMgrObjectList_BootSequence, out bootSeq))
                {
                    DeleteElement(windowsBootManObj, BcdBootMgrObjectList_BootSequence);
                }
                // The result is not checked, so the reboot below proceeds even if writing the
                // sequence failed.
                SetObjectListElement(windowsBootManObj, RecoverySeq, BcdBootMgrObjectList_BootSequence);
                // Set before Reboot so that its handler task reports Reboot2WinRecovery. Reboot
                // runs inside this try, so its exceptions are logged by the catch below.
                _goWinRecovery = true;
                Reboot(delaySecs);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("[BootToRecovery] Failed to set boot sequence variable in windows boot manager BCD settings : " + ex.ToString());
            }

        }

        /// <summary>
        /// SetBootToDSP
        /// This portion defines the behavior of whether to boot to DSP
        /// Essentially the default boot manager settings was replaced
        /// by DSP, and after next restart, user would into In-SOS. 
        /// </summary>        
        public static bool SetBootToDSP()
        {
            // Returns true only when the new boot sequence is written. This method does not
            // reboot; the change takes effect on the next restart triggered elsewhere.
            bool retVal = false;
            try
            {
                ConnectionOptions conn = new ConnectionOptions();
                conn.Impersonation = ImpersonationLevel.Impersonate;
                conn.EnablePrivileges = true;
                ManagementScope ManageScope = new ManagementScope(@"root\WMI", conn);
                //Get boot manager settings from BCD stored
                ManagementObject windowsBootManObj = new ManagementObject(ManageScope, new ManagementPath("root\\WMI:BcdObject.Id=\"" + winbootmanagerGUID + "\",StoreFilePath=\"\""), null);

                WmiBcdstore bcdStore = new WmiBcdstore("");
                // Looks for an OS loader whose Id equals the fixed GUID that AddSOSBootEntry
                // creates. The entry is only created when it is missing, so repeated calls reuse
                // it.
                if (bcdStore.EnumerateObjects(BCDObjectType.BCDAPPLICATION_OSLOADER).FirstOrDefault(obj => obj.Id.Equals("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7b}")) == null)
                {
                    if (!AddSOSBootEntry(bcdStore))
                    {
                        return false;
                    }
                }
                // Currently, SOS will be the only one entry in the  SetObjectListElement.
                ManagementBaseObject bootSeq;
                // As in BootToRecovery, an existing BootSequence is deleted before the
                // single-entry list is written.
                if (GetElement(windowsBootManObj, BcdBootMgrObjectList_BootSequence, out bootSeq))
                {
                    DeleteElement(windowsBootManObj, BcdBootMgrObjectList_BootSequence);
                }
                string[] BootSequence = { "{09c405cc-9ec4-11e5-9b46-5ce0c5654d7b}" };
                // The sequence holds only the SOS loader GUID. The next boot goes straight to that
                // entry.
                retVal = SetObjectListElement(windowsBootManObj, BootSequence, BcdBootMgrObjectList_BootSequence);
                string result = retVal ? "successful" : "failed";
                LogWrapper.Logger.Info("Set boot requence in BCD settings result: " + result);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("[BootToDSP] Failed to set boot sequence variable in windows boot manager BCD settings : " + ex.ToString());
                retVal = false;
            }
            return retVal;
        }

        /// AddSOSBootEntry
        /// This portion is used to add a new TorritixSupport Boot entry for SOS UEFI boot
        /// there are huge number of variables involved, hence due to genericity they are
        /// only defined here.
        private static bool AddSOSBootEntry(WmiBcdstore wmiBcdStore)
        {
            LogWrapper.Logger.Debug("Entering AddSOSBootEntry");
            try
            {
                // Exactly one matching partition must be found. Zero or several matches both abort
                // with false before anything is written to the store.
                List<PartitionPos> dspPartitions = SymlnkBroker.FindPartitions(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, SOSProfile.dellsupport_crit_paths[SOSProfile.SOSBASE.WINPE], "DELLSUPPORT");
                if (dspPartitions.Count != 1)
                {
                    LogWrapper.Logger.Error($"Failed to find correct TorritixSupport partition! DSP counts: {dspPartitions.Count}");
                    return false;
                }

                //Since there's only 1 dellsupport partition don't even care if winb or winpe
                string part = PartitionHelper.GetSymbolicLinkTarget(dspPartitions.ElementAt(0));
                // part is the symbolic link target of the partition. Both the ramdisk options and
                // the loader's device elements use it to locate the SDI and WIM files.
                if (part == null)
                {
                    LogWrapper.Logger.Error("Failed to find the symbolic link target");
                    LogWrapper.Logger.Debug("Leaving AddSOSBootEntry with false");
                    return false;
                }

                //Defining Information about SOS bootup
                //Essentially these information are what we can find and changed using EFITools
                //These field are required for EFITools to perform UEFI variables
                string loaderPath = @"\windows\system32\winload.efi";
                string loadOptions = "Torritix SupportAssist";
                string locale = "en-US";
                string sdiPath = @"\sources\boot.sdi";
                string wimPath = @"\sources\sos.wim";
                string SystemRoot = "\\Windows";

                //Setup the ramdisk Option
                BCDObject ramdiskOptions = wmiBcdStore.CreateObject("{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}", 0x30000000);
                // If CreateObject returns null, the method falls through to return false. A
                // ramdisk options object that was created earlier is left in the store in that
                // case.
                if (ramdiskOptions != null)
                {
                    ramdiskOptions.SetStringElement(sdiPath, 0x32000004);
                    // Points the ramdisk SDI device at the partition, so the sdiPath set above
                    // resolves on that partition.
                    ramdiskOptions.SetPartitionDeviceElement(part, (uint)WmiBcdstore.BuiltinElementType.BcdDeviceInteger_SdiDevice, "", 2);

                    //Setup the OS loader
                    BCDObject obj_osloader = wmiBcdStore.CreateObject("{09c405cc-9ec4-11e5-9b46-5ce0c5654d7b}", (uint)BCDObjectType.BCDAPPLICATION_OSLOADER);

                    // This GUID must stay equal to the one SetBootToDSP checks for and writes into
                    // the boot sequence. Otherwise the entry would be recreated on every call and
                    // the sequence would point at nothing.
                    if (obj_osloader != null)
                    {
                        obj_osloader.SetStringElement(loaderPath, 0x12000002);
                        obj_osloader.SetStringElement(loadOptions, 0x12000004);
                        obj_osloader.SetStringElement(locale, 0x12000005);
                        string[] inheritedObjects = { "{6EFB52BF-1766-41DB-A6B3-0EE5EFF72BD7}" };
                        obj_osloader.SetObjectListElement(inheritedObjects, 0x14000006);
                        // Sets element 0x11000001 and the OS device element to the same file
                        // device. Each refers to wimPath on the partition, loaded through the
                        // ramdisk options object created above by its GUID.
                        obj_osloader.SetFileDeviceElement(0x11000001, wimPath, 4, "{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}", 2, "", part);
                        obj_osloader.SetFileDeviceElement(BcdOSLoaderDevice_OSDevice, wimPath, 4, "{492933ee-cd0d-11e1-9b66-d4bed91b7fc5}", 2, "", part);
                        obj_osloader.SetStringElement(SystemRoot, 0x22000002);
                        obj_osloader.SetIntegerElement(0, 0x25000020);
                        obj_osloader.SetIntegerElement(1, 0x250000C2);
                        obj_osloader.SetBooleanElement(true, 0x26000022);
                        LogWrapper.Logger.Debug("Leaving AddSOSBootEntry with true");
                        // True is returned only after every element setter has run. The setters'
                        // own results are not checked.
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Exception occurred in AddSOSBootEntry function, ex : " + ex);
            }
            LogWrapper.Logger.Debug("Leaving AddSOSBootEntry with false");
            // Reached when either CreateObject returns null or an exception is caught.
            return false;
        }

        // Set UEFI variable
        public static bool SetUEFIVariable(string name, byte[] buffer)
        {
            // Reading or writing firmware variables needs SeSystemEnvironmentPrivilege enabled on
            // the process token. Each read and write helper here enables it before its native
            // call.
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            
            // Writes under a fixed vendor GUID, the same one the two-argument ReadUEFIVariable
            // reads from. The whole buffer is written, with no length cap.
            bool bSucceeded = NativeWrapper.WinAPI.SetFirmwareEnvironmentVariable(name, "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", buffer, (uint)buffer.Length);
            if (bSucceeded)
            {
                LogWrapper.Logger.Info(String.Format("{0} has been set as {1}", name, buffer.ToString()));
                return bSucceeded;
            }
            // A failed write throws InvalidOperationException instead of returning false, so
            // SetBootNext callers must catch it.
            throw new System.InvalidOperationException("Unable to set variable");
        }

        // Read UEFI variable
        public static UInt32 ReadUEFIVariable(string name, ref byte[] buffer)
        {
            //BootNext variable generated in the pre-OS boot path where to is elevated admin has full permissions
            //In the OS boot path it needs to be elevated first
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");
            

            // Any buffer passed in is replaced by a new 2048-byte array. The return value is the
            // number of bytes the firmware filled, and 0 when the call fails, for example when the
            // variable does not exist.
            buffer = new byte[UefiVar_BcURL_LengthMax]; // max length for bleeding edge , defined as variable length in the task
            // Bytes past the returned length are left zero from allocation. Callers must use the
            // returned length, not buffer.Length.
            UInt32 bufferLength = NativeWrapper.WinAPI.GetFirmwareEnvironmentVariable(name, "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", buffer, (UInt32)buffer.Length);

            return bufferLength;
        }

        // Read UEFI variable (vendor specific data)
        public static UInt32 ReadUEFIVariable(string name, string guid, int length, ref byte[] buffer)
        {
            //BootNext variable generated in the pre-OS boot path where o.S is elevated admin has full permissions
            //In the OS boot path it needs to be elevated first
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");

            // The caller chooses both the vendor GUID and the buffer size. A variable larger than
            // length cannot be read and comes back as 0.
            buffer = new byte[length];
            UInt32 bufferLength = NativeWrapper.WinAPI.GetFirmwareEnvironmentVariable(name, guid, buffer, (UInt32)buffer.Length);

            return bufferLength;
        }

        // Set BootNext variable
        public static bool SetBootNext(UInt16 nextboot)
        {
            // BootNext is a 16-bit option number. BitConverter writes it in machine byte order,
            // which is little-endian on Windows, so option 3 is written as bytes 03 00.
            return SetUEFIVariable("BootNext", BitConverter.GetBytes(nextboot));
        }

        // Get BootNext variable
        public static UInt16 GetBootNext()
        {
            byte[] BootNextBuffer = null;
            ReadUEFIVariable("BootNext", ref BootNextBuffer);
            // The read length is ignored. If the variable is absent, the buffer is all zeros and 0
            // is returned, the same as a real BootNext of 0.
            return BitConverter.ToUInt16(BootNextBuffer, 0);
        }

        /// <summary>
        /// Detect whether the machine is UEFI supported machine
        /// </summary>
        /// <returns>True if UEFI supported</returns>
        public static bool IsUEFISupported()
        {
            NativeWrapper.WinAPI.FirmwareType type = NativeWrapper.WinAPI.FirmwareType.FirmwareTypeUnknown;
            // type starts as Unknown, so a failed query also leads to false.
            NativeWrapper.WinAPI.GetFirmwareType(ref type);
            if (type != NativeWrapper.WinAPI.FirmwareType.FirmwareTypeUefi)
            {
                return false;
            }
            return true;
        }

        // Get EFI boot entries
        public static List<EFIBootEntry> GetEFIBootEntries()
        {
            // Returns null, not an empty list, on non-UEFI firmware. On UEFI, failures return the
            // entries collected so far.
            if (!IsUEFISupported())
            {
                return null;
            }

            byte[] BootOrderBuffer = null;
            List<EFIBootEntry> bootoptions = new List<EFIBootEntry>();

            try
            {
                // BootOrder is a well-known variable
                UInt32 uBootOrderLength = ReadUEFIVariable("BootOrder", ref BootOrderBuffer);

                // Read the order from storage
                using (BinaryReader br = new BinaryReader(new MemoryStream(BootOrderBuffer, 0, (int)uBootOrderLength)))
                {
                    // BootOrder is a packed array of 16-bit option numbers. The stream is limited
                    // to the returned length, so zeros in the rest of the 2048-byte buffer are not
                    // read. For example, bytes 01 00 03 00 yield options 0x0001 and 0x0003.
                    while (br.BaseStream.Position != br.BaseStream.Length)
                    {
                        // An odd trailing byte makes ReadUInt16 throw. The catch below then keeps
                        // the entries already added.
                        UInt16 OptionId = br.ReadUInt16();
                        // Loop each reference from the list 
                        EFIBootEntry entry = GetBootEntry(OptionId);
                        // Id is set from BootOrder after parsing, so the entry carries the number
                        // it was listed under, whatever ParseBuffer produced.
                        entry.Id = OptionId;
                        bootoptions.Add(entry);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to fetch EFI boot entries : " + ex.ToString());
            }            
            return bootoptions;
        }

        public static string GetUser()
        {
            string userInfo = string.Empty;
            Byte[] buffer = null;

            try
            {
                // The full 200-byte buffer is allocated whatever the variable's real size, and
                // unused bytes stay zero.
                UInt32 userInfoLength = OSUtilities.ReadUEFIVariable(UefiVar_User, UefiVar_User_Guid, UefiVar_User_LengthMax, ref buffer);
                if (userInfoLength > 0)
                {
                    // Decodes the whole buffer, not just userInfoLength bytes, then keeps the
                    // first 7 characters. A 3-byte value therefore comes back as 3 characters
                    // followed by 4 null characters.
                    string userInfoStr = Encoding.ASCII.GetString(buffer);
                    LogWrapper.Logger.Debug(string.Format("length:{0}, content:{1}", userInfoLength, userInfoStr));

                    // recover the actual content
                    userInfo= userInfoStr.Substring(0, 7);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to get the userInfo : " + ex.ToString());
            }

            return userInfo;
        }
        public static bool SetUser(byte[] byteArray)
        {
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");

            // Writes at most 200 bytes. A 300-byte array is truncated to its first 200, and a
            // shorter array is written at its own length. Failure throws, as in SetUEFIVariable.
            bool bSucceeded = NativeWrapper.WinAPI.SetFirmwareEnvironmentVariable(UefiVar_User, UefiVar_User_Guid, byteArray, (uint)Math.Min(byteArray.Length, UefiVar_User_LengthMax));
            if (bSucceeded)
            {
                LogWrapper.Logger.Info(String.Format("{0} has been set as {1}", UefiVar_User, byteArray.ToString()));
                LogWrapper.Logger.Info("cSOSStaging has been set as " + byteArray.ToString());
                return bSucceeded;
            }
            throw new System.InvalidOperationException("Unable to set variable");
        }
        public static string GetBcURL()
        {
            String bcURL = string.Empty;
            Byte[] buffer = null;

            try
            {
                UInt32 bcURLLen = OSUtilities.ReadUEFIVariable(UefiVar_BcURL, UefiVar_BcURL_Guid, UefiVar_BcURL_LengthMax, ref buffer);
                if (bcURLLen > 0)
                {
                    // Decodes the whole 2048-byte buffer as UTF-8. Everything from the first null
                    // character onward is dropped.
                    String bcURLStr = Encoding.UTF8.GetString(buffer);
                    var index = bcURLStr.IndexOf('\0');
                    if (index >= 0)
                    {
                        // If the buffer has no null character at all, bcURL stays empty even
                        // though the read succeeded.
                        bcURL = bcURLStr.Substring(0, index);
                    }
                    LogWrapper.Logger.Debug(String.Format("length:{0}, content:{1}", bcURLLen, bcURL));
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to get the Bcurl : " + ex.ToString());
            }

            return bcURL;
        }
        public static bool SetBcURL(byte[] byteArray)
        {
            if (byteArray == null)
                return false;

            var bSucceeded = false;
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");

            try
            {
                // Length is capped at 2048 bytes, the same size GetBcURL reads back. Unlike
                // SetUser, a failed write returns false instead of throwing.
                bSucceeded = NativeWrapper.WinAPI.SetFirmwareEnvironmentVariable(UefiVar_BcURL, UefiVar_BcURL_Guid, byteArray, (uint)Math.Min(byteArray.Length, UefiVar_BcURL_LengthMax));
                if (!bSucceeded)
                    LogWrapper.Logger.Error("Cannot set uefi variable csosbaseurl");
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Failed to set uefi variable csosbaseurl exception: " + e);
            }

            return bSucceeded;
        }

        // Get ePSAversion
        public static string GetEPSAVersion()
        {
            string epsa = "Unknown"; //Defaulted to Unknown if EFIvariables do not exists or set yet
            Byte[] EpsaBuffer = null;
            try
            {
                UInt32 EpsaLength = OSUtilities.ReadUEFIVariable(UefiVar_Epsa, UefiVar_Epsa_Guid, UefiVar_Epsa_LengthMax, ref EpsaBuffer);
                if (EpsaLength > 0)
                {
                    // Strip the zero-length items
                    var validData = (from d in EpsaBuffer where d > 0 select d).ToArray();
                    // The query above removes every zero byte, not only trailing padding. The
                    // first 7 remaining bytes are then kept. For example, 5 non-zero bytes give a
                    // 5-character string, and 9 give the first 7. With no non-zero bytes the
                    // result is empty, not "Unknown".
                    epsa = Encoding.ASCII.GetString(validData).Substring(0, validData.Length > UefiVar_Epsa_Length ? UefiVar_Epsa_Length : validData.Length);
                    LogWrapper.Logger.Debug(String.Format("length:{0}, content:{1}", EpsaLength, epsa));
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to fetch EFI boot entries : " + ex.ToString());
            }

            return epsa;
        }

        public static EFIBootEntry GetBootEntry(UInt16 optionId)
        {
            byte[] BootOptionVarBuffer = null;
            // Option numbers map to variable names with four uppercase hex digits. Option 10 is
            // read from "Boot000A".
            UInt32 BootOptionVarSize = OSUtilities.ReadUEFIVariable(String.Format("Boot{0:X4}", optionId), ref BootOptionVarBuffer);
            // Parsing is bounded by the returned size, since the rest of the 2048-byte buffer is
            // zero padding.
            return EFIBootEntry.ParseBuffer(BootOptionVarBuffer, (int)BootOptionVarSize);
        }

        // Get primary partition letter
        public static string GetMainOSPartitionLetter()
        {
            // The lock serialises lookups and cache writes, so concurrent first callers do the WMI
            // work one at a time. Returns inside the try still pass through finally, which
            // releases it.
            Monitor.Enter(_osLetterLock);
            LogWrapper.Logger.Debug("GetMainOSPartitionLetter enter");
            try
            {
                // A cached hit skips WMI entirely. The cache is never invalidated in this class,
                // so a later change of drive letter is not seen.
                if (_cachedOSLetter)
                {
                    LogWrapper.Logger.Debug("GetMainOSPartitionLetter from cached value:" + _OSDriveRoot);
                    return _OSDriveRoot;
                }

                ConnectionOptions conn = new ConnectionOptions();
                conn.Impersonation = ImpersonationLevel.Impersonate;
                conn.EnablePrivileges = true;
                ManagementScope Scope = new ManagementScope(@"root\WMI", conn);

                //Get boot manager settings from BCD stored
                ManagementObject windowsBootManObj = new ManagementObject(Scope, new ManagementPath("root\\WMI:BcdObject.Id=\"" + winbootmanagerGUID + "\",StoreFilePath=\"\""), null);

                //We then get default boot device configuration from boot manager
                ManagementBaseObject inParams = null;
                // The same GetElement parameter object is reused for the second object below. Only
                // Type is changed, because both calls target the same BcdObject method.
                inParams = windowsBootManObj.GetMethodParameters("GetElement");
                inParams["Type"] = BcdBootMgrObject_DefaultObject;
                ManagementBaseObject defaultObjectElement = (ManagementBaseObject)windowsBootManObj.InvokeMethod("GetElement", inParams, null).Properties["Element"].Value;
                string defaultBootDeviceId = (string)defaultObjectElement.GetPropertyValue("Id");

                //Get the default os device id in BCD
                ManagementObject defaultBootDev = new ManagementObject(Scope, new ManagementPath("root\\WMI:BcdObject.Id=\"" + defaultBootDeviceId + "\",StoreFilePath=\"\""), null);
                inParams["Type"] = BcdOSLoaderDevice_OSDevice;
                // Reads the default loader's OSDevice element and takes its Device.Path. That path
                // is compared with each drive letter's device target below.
                string defaultBootDevOSDevice = ((ManagementBaseObject)((ManagementBaseObject)defaultBootDev.InvokeMethod("GetElement", inParams, null).Properties["Element"].Value).Properties["Device"].Value).Properties["Path"].Value.ToString();
                //get os letter for the default os device id, this is what we expect as main os partition.
                string[] drives = Directory.GetLogicalDrives();
                StringBuilder drive = new StringBuilder(250);
                foreach (string driveRoot in drives)
                {
                    // QueryDosDevice expects "C:" without the backslash, hence TrimEnd. The buffer
                    // holds 250 characters and 249 is passed as its size.
                    NativeWrapper.WinAPI.QueryDosDevice(driveRoot.TrimEnd('\\'), drive, 249);
                    // The comparison ignores case. The first drive whose device target equals the
                    // BCD device path wins, and its root, such as "C:\", is returned and cached.
                    if (String.Equals(defaultBootDevOSDevice, drive.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        LogWrapper.Logger.Debug("Find main os letter: " + driveRoot);
                        _OSDriveRoot = driveRoot;
                        _cachedOSLetter = true;
                        return driveRoot;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception clears the cache, and the method then returns an empty string
                // below.
                _OSDriveRoot = String.Empty;
                _cachedOSLetter = false;
                LogWrapper.Logger.Fatal("Exception occurred when fetch MainOS's partition: " + ex);
            }
            finally
            {
                Monitor.Exit(_osLetterLock);
            }

            LogWrapper.Logger.Debug("GetMainOSPartitionLetter exit with empty value");
            // Reached when no drive matches or an exception occurred. Neither case is cached.
            return string.Empty;
        }

        public static bool isBatteryPresent()
        {
            try
            {
                ManagementObjectSearcher query = new ManagementObjectSearcher("select * from Win32_Battery");
                ManagementObjectCollection queryCollection = query.Get();
                // Any Win32_Battery instance counts as a battery present. A query error returns
                // false, so IsPowerAcConnected then treats the machine as on AC power.
                if (queryCollection.Count == 0)
                {
                    LogWrapper.Logger.Info("There is no battery installed on this platform.");
                    return false;
                }
                else
                {
                    LogWrapper.Logger.Info("There is a battery installed on this platform.");
                    return true;
                }                        
            }
            catch (Exception e)
            {
                // delegate when shutdown multi-thread cancel will cause the exception with detailed information

                if (!_isShutdownInitiated)
                    LogWrapper.Logger.Error(e.Message);
                else
                    LogWrapper.Logger.Debug("isBatteryPresented(): " + e.Message);

                return false;
            }
        }

        public static UInt16 getBatteryRemaining()
        {
            UInt16 currentCapain = 0;
            try
            {
                ManagementObjectSearcher query = new ManagementObjectSearcher("select * from Win32_Battery");
                ManagementObjectCollection queryCollection = query.Get();
                // Only the first battery's value is used. With no battery the loop does not run,
                // and 0 is returned and cached.
                foreach (ManagementObject mo in queryCollection)
                {
                    // Unboxes the WMI value. A null property throws here and falls back to the
                    // last cached percentage.
                    currentCapain = (UInt16)mo["EstimatedChargeRemaining"];
                    LogWrapper.Logger.Info(String.Format("There is {0}% captain remained in battery on this platform.", currentCapain));
                    break;
                }
            }
            catch (Exception e)
            {
                // delegate when shutdown multi-thread cancel will cause the exception with detailed information

                if (!_isShutdownInitiated)
                    LogWrapper.Logger.Error(e.Message);
                else
                    LogWrapper.Logger.Debug("getBatteryRemaining(): " + e.Message);

                // The log level depends on whether a shutdown has started, but either way the last
                // good reading is returned instead of failing.
                return _batteryPercent;
            }
            // Values above 100 are clamped, so a reported 120 becomes 100 and is cached as 100.
            if (currentCapain > 100)           // valid value of percent range from 0 - 100
            {
                currentCapain = 100;
            }

            // for cached value
            _batteryPercent = currentCapain;

            return currentCapain;
        }

        public static BatteryStatus GetBatteryStatus()
        {
            BatteryStatus batteryStatus = BatteryStatus.Undefined;

            try
            {
                ManagementObjectSearcher query = new ManagementObjectSearcher("select * from Win32_Battery");
                ManagementObjectCollection queryCollection = query.Get();
                foreach (ManagementObject mo in queryCollection)
                {
                    // Casts the raw status code to the enum without checking its range, taking
                    // only the first battery. With no battery, Undefined is returned and cached.
                    batteryStatus = (BatteryStatus)mo["BatteryStatus"];
                    LogWrapper.Logger.Info(string.Format("Current battery status is {0}." ,batteryStatus.ToString()));
                    break;
                }
            }
            catch (Exception e)
            {
                // delegate when shutdown multi-thread cancel will cause the exception with detailed information

                if (!_isShutdownInitiated)
                    LogWrapper.Logger.Error(e.Message);
                else
                    LogWrapper.Logger.Debug("GetBatteryStatus(): " + e.Message);

                // Falls back to the last successful status, which is Undefined before any read.
                return _batteryStatus;
            }

            // For cached value
            _batteryStatus = batteryStatus;
            return batteryStatus;
        }

        public static bool IsPowerAcConnected()
        {
            // A machine without a battery, or one where the battery query failed, is treated as
            // running on AC power.
            if (isBatteryPresent() == false)
            {
                return true;
            }
            else
            {
                BatteryStatus batteryStatus = GetBatteryStatus();
                // Only AC-connected and the charging states count as on AC. FullyCharged and
                // PartiallyCharged return false even when a charger may be attached.
                if (batteryStatus == BatteryStatus.AcConnected // Identify if connected AC
                    || batteryStatus == BatteryStatus.Charging
                    || batteryStatus == BatteryStatus.ChargingAndCritical
                    || batteryStatus == BatteryStatus.ChargingAndHigh
                    || batteryStatus == BatteryStatus.ChargingAndLow)                
                {
                    return true;
                }
                return false;
            }
        }

        public static bool IsExcaliburLogAvailable()
        {
            // The 4-byte buffer starts zeroed. A 1-byte variable holding 01 reads as the Int32
            // value 1 in little-endian order and counts as available.
            byte[] buffer = new byte[4];
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");

            // The UEFI variable values will be one if logs should be available
            if (NativeWrapper.WinAPI.GetFirmwareEnvironmentVariable(ExcaliburLogAvailableName, ExcaliburLogAvailableGuid, buffer, (uint)buffer.Length) != 0)
            {
                // Any value other than exactly 1, including a read that returned data but held 0,
                // leads to false.
                if (BitConverter.ToInt32(buffer, 0) == 1)
                {
                    return true;
                }
            }
            else
            {
                NativeWrapper.WinAPI.GetLastError();
                LogWrapper.Logger.Info("Failed to read ExcaliburLogAvailable Uefi variable.");
            }
            return false;
        }

        public static bool CompareOSVersionWithoutRevision(string firstVersion, string secondVersion)
        {
            try
            {
                // Compares only Major, Minor and Build, so "10.0.19041.1" and "10.0.19041.2" are
                // equal. A version with no build part has Build -1, so "10.0" does not equal
                // "10.0.0".
                System.Version version1 = new System.Version(firstVersion);
                System.Version version2 = new System.Version(secondVersion);

                if(version1.Major == version2.Major && version1.Minor == version2.Minor && version1.Build == version2.Build)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                // Strings that System.Version cannot parse fall back to an exact, case-sensitive
                // string comparison.
                return firstVersion.Equals(secondVersion);
            }
        }

        public static int ListDomainAdminCount()
        {
            int result = 0;
            string machineName = Environment.MachineName;
            // Uses the WinNT ADSI provider on the local machine. Exceptions are not caught here
            // and reach the caller.
            using (DirectoryEntry localComputer = new DirectoryEntry("WinNT://" + machineName))
            {
                using (DirectoryEntry admGroup = localComputer.Children.Find("Administrators", "Group"))
                {
                    string SchemaClassName = null;
                    // Members is called through late binding on the Administrators group. Each
                    // returned COM object is wrapped in a DirectoryEntry and closed on every path
                    // through the loop.
                    foreach (object groupMember in (IEnumerable)admGroup.Invoke("Members", null))
                    {
                        DirectoryEntry member = new DirectoryEntry(groupMember);

                        // Only members whose schema class is User are counted, so groups nested in
                        // Administrators are skipped.
                        SchemaClassName = member.SchemaClassName;
                        // SchemaClassName may be null when we access a remote machine
                        if (SchemaClassName == null || !SchemaClassName.Equals("User", StringComparison.CurrentCultureIgnoreCase))
                        {
                            member.Close();
                            continue;
                        }

                        // append a leading '/' and tailing '/' for compare
                        string devicePath = "/" + machineName + "/";
                        string memberPath = member.Path;
                        if (memberPath == null || memberPath.Contains(devicePath))
                        {
                            member.Close();
                            continue;
                        }

                        // objectsid holds the binary SID. Its string form is used for the prefix
                        // and suffix tests below.
                        SecurityIdentifier sid = new SecurityIdentifier(member.Properties["objectsid"][0] as byte[], 0);
                        String userSid = sid.Value;

                        // S-1-5-21- prefix indicates is a domain user/group account
                        // -512 suffix is the security identifier of the domain admin group
                        if (userSid.StartsWith("S-1-5-21") && !userSid.EndsWith("-512"))
                        {
                            // Counted only for SIDs under S-1-5-21 that do not end in -512. Local
                            // accounts also start with S-1-5-21, which is why the path check above
                            // removes them first.
                            result++;
                        }

                        member.Close();
                    }
                }
            }

            LogWrapper.Logger.Info("list domain admin count: " + result);

            return result;
        }

        public static string GetMainSOSVersion()
        {
            string result = string.Empty;
            // The SOS partition is mounted into this folder under the data folder while
            // mainui.exe's version is read.
            string sosbaseMountRoot = Path.Combine(MainOSContents.ExcaliburDataFolder, "dellsupportTestGetVersion");
            LogWrapper.Logger.Info("Begin get mainsos version");
            try
            {
                // If mounting fails, the result stays empty. The finally block still calls
                // unmount.
                if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, sosbaseMountRoot))
                {
                    string mainUIPath = Path.Combine(sosbaseMountRoot, @"apps\bin\mainui.exe");
                    LogWrapper.Logger.Debug("MainUI.exe path: " + mainUIPath);

                    var info = new FileInfo(mainUIPath);
                    if (info != null && info.Exists == true)
                    {
                        // Returns the file's ProductVersion string, not its FileVersion.
                        result = FileVersionInfo.GetVersionInfo(mainUIPath).ProductVersion;
                        LogWrapper.Logger.Debug("MainUI.exe version is " + result);
                    }
                    else
                    {
                        LogWrapper.Logger.Error("MainUI.exe does not exist, path: " + mainUIPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetMainSOSVersion from " + sosbaseMountRoot + " exception:" + ex);
            }
            finally
            {
                // Runs on every path, including a failed mount or an exception, so the mount point
                // is not left behind.
                PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, sosbaseMountRoot);
                LogWrapper.Logger.Info("End get mainsos version " + result);
            }
            return result;
        }

        // Set UEFI variable
        public static bool SetNewBootEntry(string optionId, byte[] byteArray)
        {
            // optionId is used as the variable name, for example a Boot#### name. The data is
            // written whole under the same vendor GUID the two-argument read uses.
            if (byteArray == null)
                return false;

            var bSucceeded = false;
            ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");

            try
            {
                bSucceeded = NativeWrapper.WinAPI.SetFirmwareEnvironmentVariable(optionId, "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", byteArray, (UInt32)byteArray.Length);
                if (!bSucceeded)
                    LogWrapper.Logger.Error("Cannot set uefi variable csosbaseurl");
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Failed to set uefi variable csosbaseurl exception: " + e);
            }

            return bSucceeded;
        }

        // Remove boot entry
        public static bool RemoveBootEntry(string optionId)
        {
            byte[] data = new byte[0];
            bool bSucceeded = false;
            try
            {
                // A missing variable is only logged. The delete below is attempted anyway and its
                // result is what is returned.
                if (ReadUEFIVariable(optionId, ref data) == 0)
                {
                    LogWrapper.Logger.Warn("RemoveBootEntry: " + optionId + " not existed and stop remove from option entry list.");
                }
                // Writing a zero-length value with SetFirmwareEnvironmentVariable deletes the
                // firmware variable.
                data = new byte[0];

                ProcessHelper.AdjustProcessTokenPrivileges(NativeWrapper.WinAPI.GetCurrentProcess(), "SeSystemEnvironmentPrivilege");

                bSucceeded = NativeWrapper.WinAPI.SetFirmwareEnvironmentVariable(optionId, "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}", data, (UInt32)data.Length);
                LogWrapper.Logger.Warn(String.Format("RemoveBootEntry: {0} remove from option entry list result ={1}", optionId, bSucceeded));
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Failed to set uefi variable " + optionId + " exception: " + e);
            }

            return bSucceeded;
        }

        // Query firmware boot manager options
        public static List<EFIBootEntry> GetFirmwareBootMgrOptions()
        {
            byte[] BootOrderVarBuffer = null;
            // OK Get boot order settings
            List<EFIBootEntry> bootentries = null;
            try
            {
                // A failed read returns 0, which yields an empty list. An exception returns null
                // instead.
                Int32 bootOrderLength = (Int32)OSUtilities.ReadUEFIVariable("BootOrder", ref BootOrderVarBuffer);
                // Splits BootOrder into bootOrderLength / 2 little-endian 16-bit numbers, dropping
                // an odd trailing byte. Each number is then paired with its description. Bytes 00
                // 00 02 00 give options 0 and 2.
                bootentries =
                (from OptionId in (
                      from x in
                                   (
                                       from x in Enumerable.Range(0, bootOrderLength / sizeof(UInt16))
                                       select BitConverter.ToUInt16(BootOrderVarBuffer, x * sizeof(UInt16))
                                   )
                      select x).ToArray()
                 let Description = GetFWBootEntryDescription(OptionId)
                 select new EFIBootEntry()
                 {
                     // Only Id and Description are filled. Other entry fields keep their defaults,
                     // unlike GetEFIBootEntries, which parses the full option.
                     Id = OptionId,
                     Description = Description
                 }
                 ).ToList();
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetEntries: error happen and exception:" + e);
            }

            return bootentries;
        }

        // Get description entry from firmware
        public static string GetFWBootEntryDescription(UInt16 optionId)
        {
            String bootEntryDescription = string.Empty;
            Byte[] BootOptionVarBuffer = null;
            // Reads the matching Boot#### variable into a fresh 2048-byte buffer.
            Int32 bootOptionLength = (Int32)OSUtilities.ReadUEFIVariable(String.Format("Boot{0:X4}", optionId), ref BootOptionVarBuffer);

            // A load option begins with a 4-byte attribute field and a 2-byte file-path-list
            // length. The UTF-16 description starts at offset 6, so shorter buffers give an empty
            // description.
            if (BootOptionVarBuffer != null && BootOptionVarBuffer.Length >= 6)
            {
                // Decodes from offset 6 and stops at the first null character. That is the end of
                // the description, before the device path that follows it.
                bootEntryDescription = new String(Encoding.Unicode.GetString(BootOptionVarBuffer, 6, bootOptionLength).TakeWhile(x => x != '\0').ToArray());
            }

            return bootEntryDescription;
        }
    }
}
