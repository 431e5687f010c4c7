/*
 * Wraps Windows service control and uninstall steps for the agent. Start and stop go through
 * ServiceController and wait for the target state, while lookup by display name walks the full
 * service list. Start-mode changes and the fallback uninstall go through WMI. Most methods catch
 * and log exceptions and report failure as false or null.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;

namespace utilities
{
    public class ServiceHelper
    {
        /// <summary>
        /// These match the StartMode names that Win32_Service.ChangeStartMode accepts, for use with
        /// ChangeStartType.
        /// </summary>
        public const string StartTypeManual = "Manual";
        public const string StartTypeAuto = "Automatic";
        public const string StartTypeDisabled = "Disabled";

        /// <summary>
        /// Stops only a Running service and blocks with no timeout until it reports Stopped; a
        /// service already stopped or in another state returns true without action. An unknown
        /// service makes Status throw, which yields false.
        /// </summary>
        public static bool StopServcie(string serviceName)
        {
            using ServiceController controller = new ServiceController(serviceName);
            try
            {               
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                }
                LogWrapper.Logger.Debug("Servcie[" + serviceName + "] Stop Succeed: ");
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Servcie[" + serviceName + "] Stop failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Starts only a Stopped service and blocks with no timeout until Running; any other state
        /// returns true without action.
        /// </summary>
        public static bool StartService(string serviceName)
        {
            using ServiceController controller = new ServiceController(serviceName);
            try
            {
                if (controller.Status == ServiceControllerStatus.Stopped)
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running);                 
                }
                LogWrapper.Logger.Debug("Servcie[" + serviceName + "] Start Succeed: ");
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Servcie[" + serviceName + "] Stop failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Finds a service by display name, ignoring case, among all installed services.
        /// Non-matching controllers are disposed, and the match is handed to the caller, who must
        /// dispose it. When several display names match, the last one is kept.
        /// </summary>
        public static bool GetService(string serviceName, out ServiceController service)
        {
            bool succeed = false;
            service = null;
            try
            {
                ServiceController[] serviceControllers = ServiceController.GetServices();
                for (int index = 0; index < serviceControllers.Length; index++)
                {
                    if (0 == String.Compare(serviceControllers[index].DisplayName.ToString(), serviceName, true))
                    {
                        service = serviceControllers[index];                    
                        succeed = true;
                    }
                    else
                    {
                        serviceControllers[index].Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Servcie[" + serviceName + "] Serach failed: " + ex.Message);
            }
            return succeed;
        }

        /// <summary>
        /// Looks the service up by display name, while StopServcie and StartService pass the name
        /// straight to ServiceController.
        /// </summary>
        public static bool IsServiceRunning(string serviceName)
        {
            bool running = false;
            try
            {
                ServiceController service = null;
                if (GetService(serviceName, out service) && service != null)
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        running = true;
                    }
                    service.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Servcie[" + serviceName + "] check running status exception: " + ex.Message);
            }          
            return running;
        }
        /// <summary>
        /// The stop result is ignored, and StartService only starts a Stopped service, so a service
        /// that stays Running still returns true without restarting.
        /// </summary>
        public static bool RestartService(string serviceName)
        {
            StopServcie(serviceName);
            return StartService(serviceName);
        }
        /// <summary>
        /// Runs the cached installer quietly with a timestamped log path and returns the started
        /// Process without waiting for it. When no cache path is registered or the installer file
        /// is gone, it falls back to WMI Win32_Product and returns null.
        /// </summary>
        public static Process UninstallAgentFunc()
        {
            LogWrapper.Logger.Debug("UninstallServiceFunc() enter ");
            string strAppCachedPath;
            Process installprocess = null;
            //fix the issue that the registry key shows the agent is still installed; 5.0.3 regression
            bool result = Utils.GetAppPackageCachePath(DorviNor.MainOSContents.WinServiceAppName, out strAppCachedPath, Microsoft.Win32.RegistryView.Registry32);
            if (result)
            {
                if (System.IO.File.Exists(strAppCachedPath))
                {
                    LogWrapper.Logger.Debug("Uinstall Agent service: " + strAppCachedPath);

                    // Log file in C:\ProgramData\Torritix\SARemediation\log\plugin
                    String ServiceLogFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SARemediation", "log", "plugin") + "\\" + "ServiceUninstall" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
                    // Quotes the log path when it contains whitespace so the installer receives it
                    // as one argument.
                    if (Utils.IsWhiteSpaceIncluded(ServiceLogFile))
                        ServiceLogFile = "\"" + ServiceLogFile + "\"";

                    installprocess = Process.Start(new ProcessStartInfo
                    {
                        FileName = strAppCachedPath,
                        Arguments = "/uninstall /quiet /Log " + ServiceLogFile
                    }
                    );
                }
                else
                {
                    // installer not exist, remove cache info
                    Utils.DelAppRegistryKey(DorviNor.MainOSContents.WinServiceAppName, Microsoft.Win32.RegistryView.Registry32);
                    // Clearing result sends control into the WMI fallback below.
                    result = false;
                }
            }
            if (!result)
            {
                try
                {
                    // Backslashes and single quotes are escaped because the name sits inside a
                    // single-quoted WQL string literal.
                    string appName = (DorviNor.MainOSContents.WinServiceAppName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                    using ManagementObjectSearcher objProducts = new ManagementObjectSearcher("SELECT * FROM Win32_Product where Name = '" + appName + "'");
                    using ManagementObjectCollection result_products = objProducts.Get();
                    if (result_products != null)
                    {
                        foreach (ManagementObject prod in result_products)
                        {
                            if (prod != null && prod.GetPropertyValue("Name") != null)
                            {
                                LogWrapper.Logger.Debug("Unisntall service from product.");
                                // Uninstall runs on the first product with a non-null Name, then
                                // the loop stops.
                                prod.InvokeMethod("Uninstall", null);
                                break;
                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    LogWrapper.Logger.Error("UninstallAgentFunc() excetpion: " + ex);
                }
            }
            return installprocess;
        }

        /// <summary>
        /// Reference:     https://msdn.microsoft.com/en-us/library/windows/desktop/aa384018(v=vs.85).aspx
        /// </summary>
        public static bool ChangeStartType(string servicenName,string startType)
        {
            // Binds to the Win32_Service instance by service name and calls ChangeStartMode, where
            // a return code of 0 means success. Exceptions from WMI, such as for an unknown
            // service, are not caught here.
            bool result = false;
            // Escapes backslashes and double quotes for the double-quoted key in the object path.
            string escapedName = (servicenName ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            using (ManagementObject service =
            new ManagementObject(string.Format("Win32_Service.Name=\"{0}\"", escapedName)))
            {
                if (String.Equals(service.InvokeMethod("ChangeStartMode",new object[] { startType }).ToString(), "0", StringComparison.CurrentCultureIgnoreCase))
                {
                    result = true;
                }
            }
            return result;
        }
    }
}
