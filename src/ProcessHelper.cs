namespace utilities
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Security.Principal;

    using NativeWrapper;

    #region Public Data Structures

    public class TerminalSessionData
    {
        #region Public Fields

        public int SessionId;

        public WinAPI.WTS_CONNECTSTATE_CLASS ConnectionState;

        public string StationName;
        #endregion

        #region Constructors and Destructors

        public TerminalSessionData(int sessionId, WinAPI.WTS_CONNECTSTATE_CLASS connState, string stationName)
        {
            SessionId = sessionId;
            ConnectionState = connState;
            StationName = stationName;
        }

        #endregion

        #region Public Methods and Operators

        public override string ToString()
        {
            return string.Format("{0} {1} {2}", SessionId, ConnectionState, StationName);
        }
        #endregion
    }
    #endregion

    public static class ProcessHelper
    {
        #region Public Methods and Operators

        public static bool AdjustProcessTokenPrivileges(IntPtr in_ptrProcessHandle, string in_strTokenToEnable)
        {
            var val = IntPtr.Zero;
            var tokenHandle = IntPtr.Zero;

            // Get Process Token (TOKEN_QUERY | TOKEN_ADJUST_PRIVILEGES)
            if (!WinAPI.OpenProcessToken(in_ptrProcessHandle, 0x28, ref tokenHandle))
            {
                return false;
            }

            // Obtain LUID
            var luid = new WinAPI.LUID();
            if (!WinAPI.LookupPrivilegeValue(string.Empty, in_strTokenToEnable, ref luid))
            {
                CloseUserToken(tokenHandle);
                return false;
            }

            var tokenPrivs = new WinAPI.TOKEN_PRIVILEGES
                                        {
                                            m_nPrivilegeCount = 1, 
                                            m_oLUID = luid, 
                                            m_nAttributes = WinAPI.SE_PRIVILEGE_ENABLED
                                        };

            // Add ACLs (the call also succeeds when the token lacks the privilege: 1300, ERROR_NOT_ALL_ASSIGNED)
            if (!WinAPI.AdjustTokenPrivileges(tokenHandle, false, ref tokenPrivs, 0, val, val) || 1300 == Marshal.GetLastWin32Error())
            {
                CloseUserToken(tokenHandle);
                return false;
            }
            CloseUserToken(tokenHandle);
            return true;
        }

        /// <summary>
        /// This function would start the process within the System Context
        /// </summary>
        /// <param name="in_strTarget">
        /// Process to start
        /// </param>
        /// <param name="in_strArguments">
        /// Arguments for process
        /// </param>
        /// <returns>
        /// Process ID
        /// </returns>
        public static int SimpleProcessStart(string in_strTarget, string in_strArguments)
        {
            LogWrapper.Logger.Error("SimpleProcessStart() enter! in_strTarget:" + in_strTarget);
            var proc = new Process();
            proc.StartInfo.FileName = in_strTarget;
            proc.StartInfo.Arguments = in_strArguments;

            if (proc.Start())
            {
                return proc.Id;
            }

            return -1;
        }

        public static string PrefixCmdPath(string cmdToRun)
        {
            return "/c " + cmdToRun;
        }

        public static int LaunchApp(string programFilePath, string arguments, 
            int waitTimeoutSeconds = 0, string verb = null, string workingDirectory = ".", 
            ProcessWindowStyle windowStyle = ProcessWindowStyle.Hidden, 
            bool shouldCreateNoWindow = true, bool shouldUseShellExecute = false, 
            bool shouldRedirectStandardOutput = false,
            DataReceivedEventHandler dataReceivedHandler = null)
        {
            int res = 1;
            using (Process myProcess = new Process())
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                //boolean - indicates whether hidden, normal, etc.
                startInfo.WindowStyle = windowStyle;
                //boolean value - indicates record whether a new window should open
                startInfo.CreateNoWindow = shouldCreateNoWindow;
                //Don't use shell, will fail if use shell
                startInfo.UseShellExecute = shouldUseShellExecute;

                //working directory
                if (!string.IsNullOrEmpty(workingDirectory))
                {
                    startInfo.WorkingDirectory = workingDirectory;
                }
                else
                {
                    startInfo.WorkingDirectory = ".";
                }

                //full path to the file
                startInfo.FileName = programFilePath;

                if (!string.IsNullOrEmpty(verb))
                {
                    startInfo.Verb = verb;
                }

                //if cmd exe has parameter (arguments) then add that, your case might not have that
                if (!string.IsNullOrEmpty(arguments))
                {
                    startInfo.Arguments = arguments;
                }
                startInfo.RedirectStandardOutput = shouldRedirectStandardOutput;

                myProcess.OutputDataReceived += (sender, args) =>
                {
                    LogWrapper.Logger.Info(args.Data);
                };

                if (shouldRedirectStandardOutput && dataReceivedHandler != null)
                {
                    myProcess.OutputDataReceived += dataReceivedHandler;
                }

                myProcess.StartInfo = startInfo;
                myProcess.Start();

                //begins async read
                if (startInfo.RedirectStandardOutput)
                {
                    myProcess.BeginOutputReadLine();
                }

                //waits the end the process
                if (waitTimeoutSeconds > 0)
                {
                    myProcess.WaitForExit(waitTimeoutSeconds * 1000);
                }
                else
                {
                    myProcess.WaitForExit();
                }

                //check process if process is still running
                if (!myProcess.HasExited)
                {
                    myProcess.Kill();
                    myProcess.WaitForExit();
                }

                res = myProcess.ExitCode;
            }
            return res;
        }

        public static void LaunchProcessWithoutAdminPrivs(string appPath, string args)
        {
            IntPtr hToken = IntPtr.Zero;

            try
            {
                hToken = GetLogonUserImpersonationToken();
                WinAPI.STARTUPINFO si = new WinAPI.STARTUPINFO();
                si.cb = Marshal.SizeOf(si);
                si.dwFlags = WinAPI.STARTF_USESHOWWINDOW;
                si.wShowWindow = WinAPI.SW_HIDE;

                // Pass the command-line arguments in the lpCommandLine param.
                // Providing a non-null lpCommandLine is not the same as
                // providing non-null lpApplicationName. For example, the
                // cmd.exe file automatically prepends c:\windows\system32\cmd.exe
                // when you supply non-null lpCommandLine but not lpApplicationName.
                string commandLine = String.Format("\"{0}\" {1}", appPath, args);
                WinAPI.PROCESS_INFORMATION pi = new WinAPI.PROCESS_INFORMATION();
                bool success = WinAPI.CreateProcessWithTokenW(
                    hToken, // token, must be produced by CreateProcessWithLogonW, LogonUser, DuplicateTokenEx called within the context of a process in session 0 or an elevated process, etc...
                    WinAPI.LOGON_FLAGS.LOGON_WITH_PROFILE,
                    null,
                    commandLine, // can't be null, otherwise we can't pass the args.
                    WinAPI.CreationFlags.CREATE_NEW_PROCESS_GROUP,
                    IntPtr.Zero,
                    null,
                    ref si,
                    ref pi
                );
                if (!success)
                {
                    // Get the Win32 error code.
                    int error = Marshal.GetLastWin32Error();
                    LogWrapper.Logger.Error("CreateProcessWithTokenW failed with {0}.",
                        error);
                    // Throwing at this point is safe because the finally handler
                    // will release the token.
                    throw new System.ComponentModel.Win32Exception(error);
                }

                // Release handles or they'll just sit around taking up system resources.
                WinAPI.CloseHandle(pi.hProcess);
                WinAPI.CloseHandle(pi.hThread);
            }
            finally
            {
                CloseUserToken(hToken);
            }
        }
        
        public static Process StartProcess(string fileName, string args)
        {
            Process proc = null;
            try
            {
                proc = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.CreateNoWindow = false;
                startInfo.UseShellExecute = false;
                startInfo.FileName = fileName;
                if (!string.IsNullOrEmpty(args))
                {
                    startInfo.Arguments = args;
                }
                proc.StartInfo = startInfo;
                proc.Start();
            }
            catch (Exception)
            {
                if (null != proc)
                {
                    proc.Close();
                }
                proc = null;
            }
            return proc;
        }

        public static void EndProcess(Process proc)
        {
            if (proc == null)
            {
                return;
            }

            try
            {
                proc.CloseMainWindow();
                proc.Close();
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("End process error: " + ex);
            }
        }

        public static int ExecuteCMD(string programFilePath, string arguments, out string ouput)
        {
            int res = 1;
            ouput = string.Empty;
            using (Process myProcess = new Process())
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                //boolean - indicates whether hidden, normal, etc.
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                //boolean value - indicates record whether a new window should open
                startInfo.CreateNoWindow = true;
                //Don't use shell, will fail if use shell
                startInfo.UseShellExecute = false;
                //full path to the file
                startInfo.FileName = programFilePath;
                startInfo.RedirectStandardOutput = true; //output system?indicate if you wanna output some useful info
                startInfo.Verb = null;
                //if cmd exe has parameter (arguments) then add that, your case might not have that
                if (!string.IsNullOrEmpty(arguments))
                {
                    startInfo.Arguments = arguments;
                }

                myProcess.StartInfo = startInfo;
                myProcess.Start();
                //read the standard output first, so a full output pipe can't block the process
                ouput = myProcess.StandardOutput.ReadToEnd();
                //then wait the end of process
                myProcess.WaitForExit();
                //check process is not existed
                if (!myProcess.HasExited)
                {
                    //kill process if process is sitll running
                    myProcess.Kill();
                    myProcess.WaitForExit();
                }

                res = myProcess.ExitCode;
            }
            return res;
        }

        /// <summary>
        /// This function spawn a process as a user, who's logged on to the current session. 
        /// </summary>
        /// <param name="in_strTarget">
        /// Process to start
        /// </param>
        /// <param name="in_strArguments">
        /// Arguments for process
        /// </param>
        /// <param name="createOnlyForActiveUser">
        /// create process only for active user
        /// </param>
        /// <param name="shouldHidden">
        /// hidden window
        /// </param>
        /// <returns>
        /// The exit code of newly created process, -1 if error
        /// </returns>
        public static int CreateUIProcessFromLocalSystem(string in_strTarget, string in_strArguments, bool createOnlyForActiveUser = false, bool shouldHidden = false)
        {
            WinAPI.PROCESS_INFORMATION procInfo = new WinAPI.PROCESS_INFORMATION();
            WinAPI.SECURITY_ATTRIBUTES procAttr = new WinAPI.SECURITY_ATTRIBUTES() { bInheritHandle = false };
            WinAPI.STARTUPINFO startInfo = new WinAPI.STARTUPINFO();
            WinAPI.PROFILEINFO profileInfo = new WinAPI.PROFILEINFO();

            IntPtr hUserToken = IntPtr.Zero;
            IntPtr pEnv = IntPtr.Zero;

            uint activeSessionId = 0xFFFFFFFF;

            string activeConsoleUsername = "";

            int errCode = DorviNor.ProcessExitCode.NOT_CALLED;

            IntPtr userNameBuffer = IntPtr.Zero;
            uint bytesCount = 0;

            try
            {
                activeSessionId = WinAPI.WTSGetActiveConsoleSessionId();

                //01- Check if there is an active session
                if (activeSessionId == 0xFFFFFFFF)
                {
                    String msg = "ProcessUtilities->"
                        + System.Reflection.MethodBase.GetCurrentMethod().Name
                        + "->The call to WTSGetActiveConsoleSessionId failed,  GetLastError returns: "
                        + Marshal.GetLastWin32Error();

                    throw new Exception(msg);
                }

                #region get SessionType

                if (!WinAPI.WTSQuerySessionInformation(IntPtr.Zero, (int)activeSessionId, WinAPI.WTS_INFO_CLASS.WTSUserName, ref userNameBuffer, ref bytesCount))
                {
                    LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #2-1");
                    if (Marshal.GetLastWin32Error() != 1702)
                    {
                        LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #2-2");

                        String msg = "ProcessUtilities->"
                            + System.Reflection.MethodBase.GetCurrentMethod().Name
                            + "->The call to WTSQuerySessionInformation failed,  GetLastError returns: "
                            + Marshal.GetLastWin32Error();

                        throw new Exception(msg);
                    }
                    else
                    {
                        //Needed for sessions other than console
                        if (createOnlyForActiveUser)
                        {
                            LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #2-3");
                            throw new Exception("Can't create user process since no one logged in! WTSQuerySessionInformation() failed");
                        }
                        else
                        {
                            errCode = LaunchApp(in_strTarget, in_strArguments, windowStyle: ProcessWindowStyle.Normal, shouldCreateNoWindow: false, shouldUseShellExecute: true);
                            return errCode;
                        }
                    }
                }

                activeConsoleUsername = Marshal.PtrToStringAnsi(userNameBuffer);

                //Free memory
                WinAPI.WTSFreeMemory(userNameBuffer);

                #endregion

                ///////////////////////////////////////////////////////////////////////////////
                //02- Get the token of the active user using its session ID
                if (!WinAPI.WTSQueryUserToken(activeSessionId, ref hUserToken))
                {
                    // Check if we got exception due to Admin privilege missing
                    LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #4-1");

                    int loginErr = Marshal.GetLastWin32Error();
                    if (1008 != loginErr)
                    {
                        LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #4-2");
                        WindowsIdentity currIdent = WindowsIdentity.GetCurrent();

                        if ("NT AUTHORITY\\SYSTEM" != currIdent.Name)
                        {
                            LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #4-3");

                            String msg = "ProcessUtilities->"
                                + System.Reflection.MethodBase.GetCurrentMethod().Name
                                + "->The call to WTSQueryUserToken failed and querying the process' account identity results in an identity which does not match 'NT AUTHORITY\\SYSTEM' but instead returns the name:"
                                + currIdent.Name
                                + "  GetLastError returns: "
                                + loginErr;

                            throw new Exception(msg);
                        }
                        else
                        {
                            LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #4-4");

                            String msg = "ProcessUtilities->"
                                   + System.Reflection.MethodBase.GetCurrentMethod().Name
                                   + "->The call to WTSQueryUserToken failed, GetLastError returns: "
                                   + loginErr;
                            throw new Exception(msg);
                        }
                    }
                    else
                    {
                        LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #4-5");

                        //Needed for sessions other than console
                        if (createOnlyForActiveUser)
                        {
                            LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #4-6");
                            throw new Exception("Can't create user process since no one logged in! WTSQueryUserToken() failed");
                        }
                        else
                        {
                            errCode = LaunchApp(in_strTarget, in_strArguments, windowStyle: ProcessWindowStyle.Normal, shouldCreateNoWindow: false, shouldUseShellExecute: true);
                            return errCode;
                        }
                    }
                }

                procAttr.Length = Marshal.SizeOf(procAttr);

                if (!WinAPI.CreateEnvironmentBlock(ref pEnv, hUserToken, false))
                {
                    LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #5-1");

                    String msg = "ProcessUtilities->"
                        + System.Reflection.MethodBase.GetCurrentMethod().Name
                        + "->The call to CreateEnvironmentBlock failed, GetLastError returns: "
                        + Marshal.GetLastWin32Error();

                    throw new Exception(msg);

                }

                startInfo.cb = Marshal.SizeOf(startInfo);
                startInfo.lpDesktop = string.Empty; // Default is Winsta0

                int creationFlags = (int)WinAPI.CreationFlags.CREATE_UNICODE_ENVIRONMENT;
                if (shouldHidden)
                {
                    creationFlags |= (int)WinAPI.CreationFlags.CREATE_NO_WINDOW;
                }

                profileInfo.dwSize = Marshal.SizeOf(profileInfo);
                profileInfo.lpUserName = activeConsoleUsername;

                if (!WinAPI.LoadUserProfile(hUserToken, ref profileInfo))
                {
                    LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #7");

                    String msg = "ProcessUtilities->"
                        + System.Reflection.MethodBase.GetCurrentMethod().Name
                        + "->The call to LoadUserProfile failed, GetLastError returns: "
                        + Marshal.GetLastWin32Error();

                    throw new Exception(msg);
                }

                if (!WinAPI.CreateProcessAsUser(
                            hUserToken,
                            null,
                            "\"" + in_strTarget + "\" " + in_strArguments,
                            ref procAttr,
                            ref procAttr,
                            false,
                            creationFlags,
                            pEnv,
                            null,
                            ref startInfo,
                            ref procInfo))
                {
                    LogWrapper.Logger.Debug("CreateUIProcessFromLocalSystem() #8-1");

                    String msg = "ProcessUtilities->"
                        + System.Reflection.MethodBase.GetCurrentMethod().Name
                        + "->The call to CreateProcessAsUser failed, GetLastError returns: "
                        + Marshal.GetLastWin32Error();

                    throw new Exception(msg);
                }

                WinAPI.WaitForSingleObject(procInfo.hProcess, 0xFFFFFFFF);
                WinAPI.GetExitCodeProcess(procInfo.hProcess, ref errCode);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("ProcessUtilities.CreateUIProcessFromLocalSystem() exception:" + e);

                String msg = "ProcessUtilities->"
                    + System.Reflection.MethodBase.GetCurrentMethod().Name
                    + "->An unhandled exception was caught spawning the process, the exception was: "
                    + e.Message;

                throw new Exception(msg);
            }
            finally
            {
                if (procInfo.hProcess != IntPtr.Zero)
                {
                    WinAPI.CloseHandle(procInfo.hProcess);
                }

                if (procInfo.hThread != IntPtr.Zero)
                {
                    WinAPI.CloseHandle(procInfo.hThread);
                }

                if (profileInfo.hProfile != IntPtr.Zero)
                {
                    WinAPI.UnloadUserProfile(hUserToken, profileInfo.hProfile);
                }

                if (pEnv != IntPtr.Zero)
                {
                    WinAPI.DestroyEnvironmentBlock(pEnv);
                }

                CloseUserToken(hUserToken);

                LogWrapper.Logger.Info("CreateUIProcessFromLocalSystem() exitCode:" + errCode
                    + ", Target:" + in_strTarget + ", Args:" + in_strArguments + ", ActiveOnly:" + createOnlyForActiveUser.ToString()
                    + ", hidden:" + shouldHidden.ToString());
            }

            return errCode;
        }


        // http://www.codeproject.com/Articles/7042/How-to-interact-with-the-console-session-in-Sessio
        // http://support.microsoft.com/kb/306874
        public static IntPtr GetActiveUserToken(out int sessionID)
        {
            IntPtr retVal = IntPtr.Zero;
            sessionID = -1;
            IntPtr pWTSSessionInfo = IntPtr.Zero;
            uint sessBytesCount = 0;

            try
            {
                //01- Get Windows Terminal Session
                foreach (TerminalSessionData data in ListSessions(Environment.MachineName))
                {
                    if(data.ConnectionState == WinAPI.WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        sessionID = data.SessionId;
                        break;
                    }
                }

                //01- Check if there is an active session
                if (sessionID == -1)
                {
                    throw new Exception("The call to WTSGetActiveConsoleSessionId failed,  GetLastError returns: " + Marshal.GetLastWin32Error());
                }

                if (!WinAPI.WTSQuerySessionInformation(IntPtr.Zero, sessionID, WinAPI.WTS_INFO_CLASS.WTSUserName,
                                                ref pWTSSessionInfo, ref sessBytesCount))
                {
                    if (Marshal.GetLastWin32Error() != 1702)
                    {
                        throw new Exception("The call to WTSQuerySessionInformation failed,  GetLastError returns: " + Marshal.GetLastWin32Error());
                    }
                    else
                    {
                        //Needed for sessions other than console
                        throw new Exception("Can't create user process since no one logged in! WTSQuerySessionInformation() failed");
                    }
                }

                //Free memory
                WinAPI.WTSFreeMemory(pWTSSessionInfo);

                ///////////////////////////////////////////////////////////////////////////////
                //02- Get the token of the active user using its session ID
                if (!WinAPI.WTSQueryUserToken((uint)sessionID, ref retVal))
                {
                    // Check if we got exception due to Admin privilege missing
                    int loginErr = Marshal.GetLastWin32Error();
                    if (1008 != loginErr)
                    {
                        WindowsIdentity currIdent = WindowsIdentity.GetCurrent();

                        if (!currIdent.IsSystem)
                        {
                            String msg = "The call to WTSQueryUserToken failed and querying the process' account identity results in an identity which does not match 'NT AUTHORITY\\SYSTEM' but instead returns the name:"
                                + currIdent.Name
                                + "  GetLastError returns: "
                                + loginErr;

                            throw new Exception(msg);
                        }
                        else
                        {
                            String msg = "The call to WTSQueryUserToken failed, GetLastError returns: " + loginErr;
                            throw new Exception(msg);
                        }
                    }
                    else
                    {
                        //Needed for sessions other than console
                        throw new Exception("Can't create user process since no one logged in! WTSQueryUserToken() failed");
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Warn("ProcessUtilities->"
                     + System.Reflection.MethodBase.GetCurrentMethod().Name
                     + "->Failed, the exception was: "
                     + e.Message
                     );
            }
            return retVal;
        }
        #endregion

        #region Methods

        private static List<TerminalSessionData> ListSessions(string machineName)
        {
            var retValue = new List<TerminalSessionData>();

            IntPtr handle = WinAPI.WTSOpenServer(machineName);
            try
            {
                var dataPtr = IntPtr.Zero;
                var sessionInfo = IntPtr.Zero;
                int sessionCount = 0;
                int retval = WinAPI.WTSEnumerateSessions(handle, 0, 1, ref dataPtr, ref sessionCount);
                int dataSize = Marshal.SizeOf(typeof(WinAPI.WTS_SESSION_INFO));
                sessionInfo = dataPtr;

                if (retval != 0)
                {
                    for (int i = 0; i < sessionCount; i++)
                    {
                        var sessionData = (WinAPI.WTS_SESSION_INFO)Marshal.PtrToStructure(sessionInfo, typeof(WinAPI.WTS_SESSION_INFO));
                        sessionInfo += dataSize;

                        retValue.Add(new TerminalSessionData(sessionData.SessionID, sessionData.State, sessionData.pWinStationName));
                    }
                    WinAPI.WTSFreeMemory(dataPtr);
                }
            }
            finally
            {
                WinAPI.WTSCloseServer(handle);
            }

            return retValue;
        } 

        // This function finds the token of a user logged on interactively. 
        // This function gets the token from the shell process (explorer.exe) 
        private static IntPtr GetLogonUserImpersonationToken()
        {
            IntPtr hToken = IntPtr.Zero;
            IntPtr duplicateToken = IntPtr.Zero;
            IntPtr hProcess = IntPtr.Zero;

            try
            {
                // Find the shell's window.
                // Get the Window handle from the Shell
                IntPtr shellWindow = WinAPI.GetShellWindow();
                // Get your PID from the Hwnd
                int pid;
                WinAPI.GetWindowThreadProcessId(shellWindow, out pid);
                // Use the PID to open an explorer.exe process
                hProcess = WinAPI.OpenProcess(WinAPI.PROCESS_ACCESS_FLAGS.All, false, pid);
                // Open up the security token of the process explorer (same as shell) with TOKEN_ALL_ACCESS
                if (!WinAPI.OpenProcessToken(hProcess, 0xF01FF, ref hToken))
                {
                    int err = Marshal.GetLastWin32Error();
                    LogWrapper.Logger.Error("OpenProcessToken failed with {0}.", err);
                    throw new System.ComponentModel.Win32Exception(err);
                }

                WinAPI.SECURITY_ATTRIBUTES sa = new WinAPI.SECURITY_ATTRIBUTES();
                if (!WinAPI.DuplicateTokenEx(hToken, WinAPI.MAXIMUM_ALLOWED, ref sa, WinAPI.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, WinAPI.TOKEN_TYPE.TokenImpersonation, ref duplicateToken))
                {
                    int err = Marshal.GetLastWin32Error();
                    LogWrapper.Logger.Error("DuplicateTokenEx failed with {0}.", err);
                    throw new System.ComponentModel.Win32Exception(err);
                }
                return duplicateToken;
            }
            finally 
            {
                CloseUserToken(hToken);                
                if (hProcess != IntPtr.Zero)
                {
                    WinAPI.CloseHandle(hProcess);
                }
            }
        }

        private static void CloseUserToken(IntPtr token)
        {
            if (token != IntPtr.Zero)
            {
                WinAPI.CloseHandle(token);
                token = IntPtr.Zero;
            }
        }
        #endregion
    }

}
