/*
 * Collects counts and names of local, MSA and domain administrator accounts, reads the identity of
 * the active session's user, creates local accounts, and changes file permissions, all through
 * static helpers. The counting methods read the registry under HKEY_USERS, the WinNT directory
 * provider, WMI and the machine principal context. They report most failures as false or
 * UNKNOWN_COUNT (-1) instead of throwing. GetAdmGroupName finds the administrators group by SID,
 * and both admin-member walks use its result. GetTotalUsersCount chains the local, MSA and domain
 * counts and stops at the first unknown one, while account creation and group membership go
 * through NetUserAdd and NetLocalGroupAddMembers wrappers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using DorviNor;
using NativeWrapper;

namespace utilities
{
    using Microsoft.Win32;
    public class AccountUtils
    {
        /// <summary>
        /// Bit in the WinNT UserFlags property that marks an account as disabled. An account counts
        /// as enabled only when this bit is clear: flags 0x202 &amp; 2 = 2 means disabled, and
        /// 0x200 &amp; 2 = 0 means enabled.
        /// </summary>
        private const int USERFLAGS_DISABLED = 2;

        /// <summary>
        /// Path, relative to HKEY_USERS, of the key whose subkeys are named by an MSA email.
        /// getMSAIDFromEmail builds the same path with the email appended.
        /// </summary>
        private const string MSA_mapping_key_base = ".DEFAULT\\Software\\Microsoft\\IdentityCRL\\StoredIdentities\\";

        /// <summary>
        /// Name of the string value under each per-email key that holds the MSA ID read by
        /// getMSAIDFromEmail.
        /// </summary>
        private const string MSAID_reg_name = "CID";

        /// <summary>
        /// Sentinel that the counting methods return when a count cannot be found. Callers compare
        /// against it before adding counts together, so it is never summed into a total.
        /// </summary>
        private const int UNKNOWN_COUNT = -1;

        /// <summary>
        /// Walks two registry levels under HKEY_USERS: identity subkeys, and under each one,
        /// subkeys named by SID strings. Each SID is translated to an account name with the machine
        /// or domain part removed. Any failure (missing key, bad SID, SID that cannot be
        /// translated) sets the result to false, but the walk continues. The list can therefore be
        /// partial when false is returned.
        /// </summary>
        public static bool GetAllMSAAccountNames(out List<string> MSAAccountnames)
        {
            bool result = true;
            MSAAccountnames = new List<string>();
            // The key name comes from RegistryContents.MSA_mapping_Sid. If the key is missing, no
            // MSA data can be read, so the method returns false with an empty list.
            RegistryKey registryKey = Registry.Users.OpenSubKey(RegistryContents.MSA_mapping_Sid);
            if (registryKey == null)
            {
                LogWrapper.Logger.Debug($"MSA email registykey null");
                result = false;
            }
            else
            {
                string[] subKeyNames = registryKey.GetSubKeyNames();
                foreach (string name in subKeyNames)
                {
                    RegistryKey identityKey = registryKey.OpenSubKey(name);
                    if (identityKey == null)
                    {
                        result = false;
                        LogWrapper.Logger.Debug($"MSA email sid registykey {name} is null");
                    }
                    else
                    {
                        // Each subkey name is parsed as a SID string. A name that is not a valid
                        // SID, or that cannot be mapped to an account, throws; the exception is
                        // logged and the loop goes on to the next SID.
                        string[] sids = identityKey.GetSubKeyNames();
                        foreach (string sid in sids)
                        {
                            string value = "";
                            try
                            {
                                value = new SecurityIdentifier(sid).Translate(typeof(NTAccount)).ToString();
                                value = value.Substring(value.IndexOf('\\') + 1);
                                MSAAccountnames.Add(value);
                                LogWrapper.Logger.Info($"MSA {name}:{value}");
                            }
                            catch (Exception ex)
                            {
                                result = false;
                                LogWrapper.Logger.Error($"Exception on retriving Msa {name} local name {value}: {ex.Message}");
                            }
                        }
                        identityKey.Close();
                    }
                }
                registryKey.Close();
            }
            return result;
        }

        /// <summary>
        /// Lists the enabled user members of the local administrators group through the WinNT
        /// provider. Any exception, including one from the group lookup, is caught and logged and
        /// makes the result false. Names found before the failure stay in the list.
        /// </summary>
        public static bool GetAllLocalAdminAccountNames(out List<string> LocalAdmAccountnames)
        {
            bool result = true;
            LocalAdmAccountnames = new List<string>();
            try
            {
                string admGroupName = GetAdmGroupName();
                if (string.IsNullOrEmpty(admGroupName))
                {
                    LogWrapper.Logger.Fatal("Administrator Group name is null, return");
                    result = false;
                }
                using DirectoryEntry localComputer = new DirectoryEntry("WinNT://" + Environment.MachineName);
                using DirectoryEntry admGroup = localComputer.Children.Find(admGroupName, "group");
                // Invoke("members") calls the ADSI group's Members method, which yields COM
                // objects. Each one is wrapped in a DirectoryEntry so its class, flags and name
                // can be read.
                foreach (object item in (IEnumerable)admGroup.Invoke("members"))
                {
                    if (item != null)
                    {
                        using DirectoryEntry member = new DirectoryEntry(item);
                        // Only direct user members are collected. Nested groups are skipped and
                        // not expanded.
                        if ("User" == member.SchemaClassName)
                        {
                            int userFlags = (int)member.Properties["UserFlags"][0];
                            bool enabled = (userFlags & USERFLAGS_DISABLED) == 0;
                            if (member.Name != null & enabled)
                            {
                                LocalAdmAccountnames.Add(member.Name);
                                LogWrapper.Logger.Info($"Local admin name: {member.Name}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                LogWrapper.Logger.Error($"Exception on retriving local administrators: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Splits the enabled local administrators into MSA and local ones. An admin counts as MSA
        /// when its name matches an MSA account name, ignoring case; the rest count as local. A
        /// count that cannot be found is reported as UNKNOWN_COUNT instead of throwing.
        /// </summary>
        public static void GetCountsOfAdminAccounts(out int localAccountCount, out int msAccountCount)
        {
            bool gotMsaNames = false;
            bool gotLocalAdminNames = false;
            localAccountCount = (msAccountCount = 0);
            List<string> MSAAccountnames = new List<string>();
            List<string> LocalAdmAccountnames;
            try
            {
                gotMsaNames = GetAllMSAAccountNames(out MSAAccountnames);
                if (!gotMsaNames)
                {
                    LogWrapper.Logger.Error("GetCountsOfAdminAccounts()Failed to get count of MS admin accounts.");
                }
            }
            catch (Exception ex)
            {
                gotMsaNames = false;
                LogWrapper.Logger.Error("GetCountsOfAdminAccounts()Failed to get count of MS admin accounts with error '" + ex.Message + "'.");
            }
            // This call sits outside the try because GetAllLocalAdminAccountNames catches its own
            // exceptions and reports failure through its return value.
            gotLocalAdminNames = GetAllLocalAdminAccountNames(out LocalAdmAccountnames);
            if (gotMsaNames & gotLocalAdminNames)
            {
                msAccountCount = 0;
                using (List<string>.Enumerator enumerator = MSAAccountnames.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        string name = enumerator.Current;
                        // An MSA name counts only if it also appears among the enabled local
                        // admins. MSA accounts that are not administrators are ignored.
                        if (LocalAdmAccountnames.Exists((string a) => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)))
                        {
                            msAccountCount++;
                        }
                    }
                }
                // Every admin not matched to an MSA name is local. For example, 3 admins with 1
                // MSA match gives a local count of 2.
                localAccountCount = LocalAdmAccountnames.Count - msAccountCount;
            }
            // These steps set the final values. With both sources read, they repeat the result
            // above. Without MSA names, every admin counts as local and the MSA count is
            // UNKNOWN_COUNT. Without local admins, the local count is UNKNOWN_COUNT and the MSA
            // count keeps its initial 0.
            if (!gotMsaNames)
            {
                msAccountCount = UNKNOWN_COUNT;
            }
            if (gotLocalAdminNames)
            {
                localAccountCount = LocalAdmAccountnames.Count - (gotMsaNames ? msAccountCount : 0);
            }
            else
            {
                localAccountCount = UNKNOWN_COUNT;
            }
            LogWrapper.Logger.Info($"The count of local admin accounts is {localAccountCount}\r\nThe count of MS admin accounts is {msAccountCount}");
        }

        /// <summary>
        /// Counts members of the local administrators group that are user accounts from outside
        /// this machine, judged by ADsPath and SID. Returns UNKNOWN_COUNT when the group name is
        /// unknown or the walk fails.
        /// </summary>
        public static int GetDomainAdminCount()
        {
            int domainAccountCount = 0;
            string machineName = Environment.MachineName;
            // The group name is looked up before the try, so an exception from the WMI query
            // reaches the caller instead of becoming UNKNOWN_COUNT.
            string admGroupName = GetAdmGroupName();
            if (string.IsNullOrEmpty(admGroupName))
            {
                LogWrapper.Logger.Error("Cannot query count of domain accounts in a null or empty group.");
                return UNKNOWN_COUNT;
            }
            DirectoryEntry localComputer = null;
            DirectoryEntry admGroup = null;
            DirectoryEntry member = null;
            try
            {
                localComputer = new DirectoryEntry("WinNT://" + machineName);
                admGroup = localComputer.Children.Find(admGroupName, "Group");
                string schemaClassName = null;
                foreach (object item in (IEnumerable)admGroup.Invoke("Members"))
                {
                    // Only one member entry is open at a time. The previous entry is closed before
                    // the next one is wrapped, and the last one is closed in finally.
                    member?.Close();
                    member = new DirectoryEntry(item);
                    schemaClassName = member.SchemaClassName;
                    if (schemaClassName != null && schemaClassName.Equals("User", StringComparison.CurrentCultureIgnoreCase))
                    {
                        string localMachinePart = ("/" + machineName + "/").ToLowerInvariant();
                        string memberPath = member.Path.ToLowerInvariant();
                        if (!string.IsNullOrWhiteSpace(memberPath) && !memberPath.Contains(localMachinePart))
                        {
                            // objectsid holds the binary SID, which is converted to its "S-1-..."
                            // text form for the prefix and suffix tests.
                            string sid = new SecurityIdentifier((byte[])member.Properties["objectsid"][0], 0).Value;
                            // S-1-5-21 is the prefix of machine and domain account SIDs, so
                            // built-in well-known SIDs are not counted. SIDs ending in -512 are
                            // also left out.
                            if (!string.IsNullOrWhiteSpace(sid) && sid.StartsWith("S-1-5-21") && !sid.EndsWith("-512"))
                            {
                                domainAccountCount++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a member with no objectsid, throws away the partial count
                // and reports UNKNOWN_COUNT.
                LogWrapper.Logger.Error("Failed to get the number of domain accounts in group " + admGroupName + " on machine " + machineName + " due to error " + ex.Message + ".");
                domainAccountCount = UNKNOWN_COUNT;
            }
            finally
            {
                member?.Close();
                admGroup?.Close();
                localComputer?.Close();
            }
            LogWrapper.Logger.Info($"There are {domainAccountCount} domain accounts who are local administrators.");
            return domainAccountCount;
        }

        /// <summary>
        /// Counts every user in the local machine's account store by searching with a wildcard
        /// name. Returns UNKNOWN_COUNT if creating the context or running the search fails.
        /// </summary>
        public static int GetTotalLocalUsersCount()
        {
            int result = UNKNOWN_COUNT;
            try
            {
                using PrincipalContext principalContext = new PrincipalContext(ContextType.Machine);
                using UserPrincipal userPrincipal = new UserPrincipal(principalContext);
                userPrincipal.Name = "*";
                using PrincipalSearcher principalSearcher = new PrincipalSearcher(userPrincipal);
                // Count() enumerates the result set, so the whole search runs at this point.
                result = principalSearcher.FindAll().Count();
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Failed to query count of all the local users due to error:" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Counts the names from GetAllMSAAccountNames only when that call reports full success. A
        /// partial read gives UNKNOWN_COUNT instead of a count that is too low.
        /// </summary>
        public static int GetTotalMSAUsersCount()
        {
            int result = UNKNOWN_COUNT;
            try
            {
                if (GetAllMSAAccountNames(out var MSAAccountnames))
                {
                    result = MSAAccountnames.Count();
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Failed to query count of all MSA accounts on current machine due to error:" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Adds local users, MSA users and, only when NetAPIInterop.IsInDomain() is true, domain
        /// administrator accounts: for example 4 + 1 + 2 = 7. If any part returns UNKNOWN_COUNT,
        /// the whole result is UNKNOWN_COUNT, and later parts are not queried.
        /// </summary>
        public static int GetTotalUsersCount()
        {
            int totalCount = UNKNOWN_COUNT;
            try
            {
                int totalLocalUsersCount = GetTotalLocalUsersCount();
                if (UNKNOWN_COUNT == totalLocalUsersCount)
                {
                    LogWrapper.Logger.Error("Failed to get count of all the local users on current machine.");
                    return UNKNOWN_COUNT;
                }
                totalCount = totalLocalUsersCount;
                int totalMSAUsersCount = GetTotalMSAUsersCount();
                if (UNKNOWN_COUNT == totalMSAUsersCount)
                {
                    LogWrapper.Logger.Error("Failed to get count of all the MSA users on current machine.");
                    return UNKNOWN_COUNT;
                }
                totalCount += totalMSAUsersCount;
                if (NetAPIInterop.IsInDomain())
                {
                    int domainAdminCount = GetDomainAdminCount();
                    if (UNKNOWN_COUNT == domainAdminCount)
                    {
                        LogWrapper.Logger.Error("Failed to get count of the domain users on current machine.");
                        return UNKNOWN_COUNT;
                    }
                    totalCount += domainAdminCount;
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetTotalUsersCount(): Failed to get the numbers of all the local, MSA and domain users with " + ex.Message + ".");
                totalCount = UNKNOWN_COUNT;
            }
            return totalCount;
        }

        /// <summary>
        /// Finds the administrators group's name by comparing the SID of each WMI Win32_group with
        /// MainOSContents.AdminSID. Matching on SID means the lookup does not depend on a fixed
        /// group name. Returns null when no group matches, and both admin-member walks use this
        /// result.
        /// </summary>
        private static string GetAdmGroupName()
        {
            string result = null;
            ObjectQuery query = new SelectQuery("Win32_group");
            ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(query);
            foreach (ManagementObject item in managementObjectSearcher.Get())
            {
                if (MainOSContents.AdminSID.Equals(item["SID"].ToString()))
                {
                    result = item["Name"].ToString();
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Adds a local account through NetUserAdd at info level 1, with localAccountGUID as its
        /// password. An empty name falls back to SOSContents.SOSLocalUserName. Returns true only
        /// for NERR_Success; any other status, such as for an account that already exists, gives
        /// false without logging, and parmErr is not checked.
        /// </summary>
        public static bool CreateAccount(string strName, string localAccountGUID = "")
        {
            bool result = false;
            if (string.IsNullOrEmpty(strName))
            {
                strName = SOSContents.SOSLocalUserName;
            }
            uint parmErr = 0;
            try
            {
                WinAPI.USER_INFO_1 pBuff = default(WinAPI.USER_INFO_1);
                string homeDir = "";
                string usri1_comment = "create account";
                pBuff.usri1_name = strName;
                pBuff.usri1_password = localAccountGUID;
                // Privilege level 1 is USER_PRIV_USER, an ordinary account.
                pBuff.usri1_priv = 1u;
                pBuff.usri1_home_dir = homeDir;
                pBuff.usri1_comment = usri1_comment;
                pBuff.usri1_flags = 1u;
                if (WinAPI.NetUserAdd(string.Empty, 1u, ref pBuff, ref parmErr) == WinAPI.NET_API_STATUS.NERR_Success)
                {
                    result = true;
                }
                return result;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("create account fail:" + ex);
                return result;
            }
        }

        /// <summary>
        /// Adds one member to a local group (default "Users") on the local machine through
        /// NetLocalGroupAddMembers at level 3, where the member is given as a domain-and-name
        /// string. An empty user falls back to SOSContents.SOSLocalUserName. Returns true only for
        /// NERR_Success.
        /// </summary>
        public static bool AddAccountToGroup(string strUser, string strGroup = "Users")
        {
            bool result = false;
            if (string.IsNullOrEmpty(strUser))
            {
                strUser = SOSContents.SOSLocalUserName;
            }
            try
            {
                WinAPI.LOCALGROUP_MEMBERS_INFO_3 memberInfo = default(WinAPI.LOCALGROUP_MEMBERS_INFO_3);
                memberInfo.lgrmi3_domainandname = strUser;
                if (WinAPI.NetLocalGroupAddMembers(null, strGroup, 3u, ref memberInfo, 1u) == WinAPI.NET_API_STATUS.NERR_Success)
                {
                    result = true;
                }
                return result;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("add account to local group fail:" + ex);
                return result;
            }
        }

        public static bool CreateProcessAsUserInWinRE(string userName, string password, string commondLine)
        {
            bool result = false;
            if (string.IsNullOrEmpty(userName))
            {
                LogWrapper.Logger.Warn("userName is empty");
                return result;
            }
            if (string.IsNullOrEmpty(commondLine))
            {
                LogWrapper.Logger.Warn("commondLine is empty");
                return result;
            }
            try
            {
                string value = Utils.ObfuscateMsg.ObfuscateUsername(userName);
                LogWrapper.Logger.Info($"Start CreateProcessAsUserInWinRE call{commondLine},username={value}");
                result = CommonNativeAPI.CreateProcessAsUserInWinRE(userName, password, commondLine);
                value = Utils.ObfuscateMsg.ObfuscateUsername(userName);
                LogWrapper.Logger.Info($"End CreateProcessAsUserInWinRE call{commondLine},username={value},result={result}");
                return result;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("CreateProcessAsUserInWinRE fail:" + ex);
                throw;
            }
        }

        /// <summary>
        /// Creates the account, then adds it to the default "Users" group; both name and password
        /// must be non-empty. Because of &amp;&amp;, the group step runs only after creation
        /// succeeds. An account that is created but not added to the group still gives false and
        /// stays on the machine.
        /// </summary>
        public static bool CreateSingleUserAccount(string userName, string password)
        {
            bool result = false;
            if (string.IsNullOrEmpty(userName))
            {
                LogWrapper.Logger.Warn("userName is empty");
                return result;
            }
            if (string.IsNullOrEmpty(password))
            {
                LogWrapper.Logger.Warn("Find it empty in CreateSingle");
                return result;
            }
            try
            {
                if (CreateAccount(userName, password) && AddAccountToGroup(userName))
                {
                    result = true;
                    string value = Utils.ObfuscateMsg.ObfuscateUsername(userName);
                    LogWrapper.Logger.Debug($"create {value} account success!");
                }
                return result;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("CreateSingleUserAccount fail:" + ex);
                return result;
            }
        }

        /// <summary>
        /// Reads the identity behind the active session's user token. Name, domain and SID come
        /// from Utils.GetUserInfo. An MSA email is found by translating each group SID and looking
        /// for a name that starts with MicrosoftAccount\, and the MSA ID is then read from the
        /// registry by that email. Returns false if no token is obtained or anything throws. The
        /// token handle is closed in finally on every path after the token check.
        /// </summary>
        public static bool GetActiveAccount(out string localDomain, out string localUserName, out string SID, out string MSAEmal, out string cauMSAID, out int curSessionID)
        {
            LogWrapper.Logger.Info("GetActiveAccount enter");
            // All string outputs start empty and curSessionID starts at -1, so callers see defined
            // values even when the method returns false early.
            string sAMAccount = (localDomain = (localUserName = (SID = (MSAEmal = (cauMSAID = string.Empty)))));
            curSessionID = -1;
            IntPtr activeUserToken = ProcessHelper.GetActiveUserToken(out curSessionID);
            if (IntPtr.Zero == activeUserToken)
            {
                LogWrapper.Logger.Warn("GetActiveAccount failed to get active user's token");
                return false;
            }
            try
            {
                using WindowsIdentity windowsIdentity = new WindowsIdentity(activeUserToken);
                Utils.GetUserInfo(out localUserName, out localDomain, out sAMAccount, out SID, windowsIdentity);
                string prefix = "MicrosoftAccount\\";
                foreach (IdentityReference group in windowsIdentity.Groups)
                {
                    // Each group is translated separately, so a SID that cannot be mapped is
                    // logged and skipped instead of ending the search.
                    try
                    {
                        string value = new SecurityIdentifier(group.Value).Translate(typeof(NTAccount)).Value;
                        if (value.StartsWith(prefix))
                        {
                            MSAEmal = value;
                            break;
                        }
                    }
                    catch
                    {
                        LogWrapper.Logger.Warn("Can't Translate :" + ((group == null) ? "null" : group.Value.ToString()));
                    }
                }
                // Runs only when a group matched. If the account name is nothing but the prefix,
                // the email ends up empty and no MSA ID is looked up.
                if (!string.IsNullOrWhiteSpace(MSAEmal))
                {
                    LogWrapper.Logger.FatalIf(MSAEmal.StartsWith(prefix), "GetActiveAccount MSDN account must start with " + prefix + "! Now:" + MSAEmal);
                    // Removes the 17-character "MicrosoftAccount\" prefix, leaving only the email
                    // part.
                    MSAEmal = MSAEmal.Substring(prefix.Length);
                    if (!string.IsNullOrWhiteSpace(MSAEmal))
                    {
                        cauMSAID = getMSAIDFromEmail(MSAEmal);
                    }
                    else
                    {
                        LogWrapper.Logger.Fatal("GetActiveAccount MSAEmal is empty with legal domain lead!");
                    }
                }
                string obfuscatedUserName = Utils.ObfuscateMsg.ObfuscateUsername(localUserName);
                string obfuscatedEmail = Utils.ObfuscateMsg.ObfuscateEmail(MSAEmal);
                LogWrapper.Logger.Info("GetActiveAccount user:" + localDomain + "\\" + obfuscatedUserName + ", SID:" + SID + ", MSAEmal:" + obfuscatedEmail + ", MSAID:" + cauMSAID + ", sessionID:" + curSessionID);
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetActiveAccount occur error: " + ex.Message);
                return false;
            }
            finally
            {
                WinAPI.CloseHandle(activeUserToken);
            }
        }

        /// <summary>
        /// Does the same group scan as GetActiveAccount, but keeps the MicrosoftAccount\ prefix on
        /// the matched name and returns true at the first match. Null or blank groups are skipped.
        /// If nothing matches or anything fails, it returns false with an empty string. The
        /// identity and token are released in finally.
        /// </summary>
        public static bool GetMSAEmailFromActiveAccount(out string MSAEmal)
        {
            MSAEmal = string.Empty;
            int curSessionID = -1;
            IntPtr activeUserToken = IntPtr.Zero;
            WindowsIdentity windowsIdentity = null;
            try
            {
                activeUserToken = ProcessHelper.GetActiveUserToken(out curSessionID);
                if (IntPtr.Zero == activeUserToken)
                {
                    LogWrapper.Logger.Warn("GetActiveAccount failed to get active user's token");
                    return false;
                }
                windowsIdentity = new WindowsIdentity(activeUserToken);
                if (windowsIdentity == null)
                {
                    windowsIdentity = WindowsIdentity.GetCurrent();
                }
                string prefix = "MicrosoftAccount\\";
                foreach (IdentityReference group in windowsIdentity.Groups)
                {
                    try
                    {
                        if (group == null || string.IsNullOrWhiteSpace(group.Value))
                        {
                            LogWrapper.Logger.Warn("Can't Translate group or group.Value is null");
                            continue;
                        }
                        string value = new SecurityIdentifier(group.Value).Translate(typeof(NTAccount)).Value;
                        if (value.StartsWith(prefix))
                        {
                            MSAEmal = value;
                            return true;
                        }
                    }
                    catch
                    {
                        LogWrapper.Logger.Warn("Can't Translate :" + ((group == null) ? "null" : group.Value.ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error($"GetMSAEmailFromActiveAccount Exception: {ex.ToString()}");
            }
            finally
            {
                windowsIdentity?.Dispose();
                if (IntPtr.Zero != activeUserToken)
                {
                    WinAPI.CloseHandle(activeUserToken);
                }
            }
            return false;
        }

        public static bool ParseUserSIDActiveStatus(string domainName, string userName, out string userSID, out bool enabled)
        {
            bool result = false;
            userSID = null;
            enabled = false;
            List<string> list = new List<string>();
            list.Add("WinNT://" + domainName + "/" + userName);
            list.Add("WinNT://WORKGROUP/" + domainName + "/" + userName);
            foreach (string item in list)
            {
                DirectoryEntry directoryEntry = null;
                try
                {
                    // Secure authentication with null credentials binds as the identity of the
                    // current process.
                    directoryEntry = new DirectoryEntry(item, null, null, AuthenticationTypes.Secure);
                    SecurityIdentifier securityIdentifier = new SecurityIdentifier((byte[])directoryEntry.Properties["objectSid"][0], 0);
                    userSID = securityIdentifier.Value;
                    int userFlags = (int)directoryEntry.Properties["UserFlags"][0];
                    enabled = (userFlags & USERFLAGS_DISABLED) == 0;
                    string value = Utils.ObfuscateMsg.ObfuscateUsername(userName);
                    LogWrapper.Logger.Debug(domainName + "/" + value + " SID:" + userSID + ", UserFlags:" + userFlags.ToString("X") + ", enabled:" + enabled);
                    result = true;
                    break;
                }
                catch (Exception ex)
                {
                    LogWrapper.Logger.Warn("ParseUserSIDActiveStatus failed. User entry:" + item + ", Exception:" + ex);
                }
                finally
                {
                    // Each attempt's entry is closed before the next path is tried, whether that
                    // attempt succeeded or threw.
                    if (directoryEntry != null)
                    {
                        directoryEntry.Close();
                        directoryEntry = null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the CID string from
        /// HKEY_USERS\.DEFAULT\Software\Microsoft\IdentityCRL\StoredIdentities\&lt;email&gt;.
        /// Returns null when the key is missing, the value is absent or not a string, or the read
        /// throws. The subkey is closed in finally and the base key after the try.
        /// </summary>
        private static string getMSAIDFromEmail(string MSAEmail)
        {
            string msaId = null;
            LogWrapper.Logger.FatalIf(!string.IsNullOrWhiteSpace(MSAEmail), "getMSAIDFromEmail email can't be empty!");
            RegistryKey registryKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
            RegistryKey registryKey2 = null;
            string name = ".DEFAULT\\Software\\Microsoft\\IdentityCRL\\StoredIdentities\\" + MSAEmail;
            try
            {
                registryKey2 = registryKey.OpenSubKey(name);
                if (registryKey2 != null)
                {
                    msaId = registryKey2.GetValue("CID") as string;
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("getMSAIDFromEmail Exception:" + ex);
            }
            finally
            {
                if (registryKey2 != null)
                {
                    registryKey2.Close();
                }
            }
            registryKey.Close();
            string obfuscatedEmail = Utils.ObfuscateMsg.ObfuscateEmail(MSAEmail);
            LogWrapper.Logger.Info("getMSAIDFromEmail MSAEmail:" + obfuscatedEmail + ", id:" + msaId);
            return msaId;
        }

        /// <summary>
        /// Gives the SID full control of a file that exists. A missing file is left alone, and a
        /// failure to change access control is only logged. SetAccessRule replaces any existing
        /// Allow rules for the same SID instead of adding a new rule next to them.
        /// </summary>
        public static void AddFullControlToUser(string filePath, SecurityIdentifier cu)
        {
            if (File.Exists(filePath))
            {
                try
                {
                    FileSecurity accessControl = File.GetAccessControl(filePath);
                    accessControl.SetAccessRule(new FileSystemAccessRule(cu, FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(filePath, accessControl);
                }
                catch
                {
                    LogWrapper.Logger.Warn("Can't update access control for file: " + filePath);
                }
            }
        }
    }
}
