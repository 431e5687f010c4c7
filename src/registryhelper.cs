using System;
using NativeWrapper;
using System.IO;

namespace utilities
{
    using Microsoft.Win32;
	public class RegistryHelper
	{
		/// <summary>
		/// Result of probing a parent key for its last name. Subkeys are checked before values, so
		/// a name that is both is treated as a subkey.
		/// </summary>
		private enum RegistryType
		{
			SubKey = 0,
			Value,
			None
		}

	    #region RunOnce and Load/Unload offline hive process

	    // Registry key for the RunOnce startup entries
		private const string APP_RUNONCE_SUBKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";

	    // RegLoadKey requires a predefined handle that is a hexadecimal number
	    private const uint HKU = 0x80000003;

	    // the root key name after loading the offline registry hive file
	    // "HKEY_USERS\OfflineTempHiveRoot\Software"
	    public const string TempOfflineHiveRootName = "OfflineTempHiveRoot";

	    #endregion

	    #region Register interface
		/// <summary>
		/// Delete a registry type which is SubKey or Value.
		/// </summary>
		/// <param name="registryKey">Register key for parse</param>
		/// <param name="registryHive">Register hive type</param>
		/// <param name="registryView">Register view type</param>
		public static void DeleteRegistry(Tuple<string, RegistryHive, RegistryView>[] tuples)
		{
			// Each tuple holds a full path below the hive. Missing keys and names are skipped, and
			// delete failures are swallowed.
			if (tuples == null || tuples.Length == 0)
			{
				return;
			}

			RegistryKey existRegistryKey = null;
			string val = "";

			foreach(Tuple<string, RegistryHive, RegistryView> item in tuples)
			{
				switch (RegistryHelper.ExistRegistry(out existRegistryKey, out val, item.Item1, item.Item2, item.Item3))
				{
					case RegistryHelper.RegistryType.SubKey:
						DeleteSubKey(existRegistryKey, val);
						break;
					case RegistryHelper.RegistryType.Value:
						DeleteValue(existRegistryKey, val);
						break;
					case RegistryType.None:
						break;
					default:
						break;
				}
				// The parent key opened by ExistRegistry is closed on every iteration, including
				// None.
				if (existRegistryKey != null)
				{
					existRegistryKey.Close();
				}
				val = "";
			}

		}
		#endregion

		#region Private methods
		/// <summary>
		/// Splits at the last backslash: SOFTWARE\A\B gives parent SOFTWARE\A and name B. With no
		/// backslash, Substring(0, -1) throws, and both outputs become "".
		/// </summary>
		private static void ParseRegistryKey(string registryKey, out string parentKey, out string value)
		{
			if (string.IsNullOrWhiteSpace(registryKey))
			{
				parentKey = value = "";
				return;
			}
			int index = 0;
			try
			{
				index = registryKey.LastIndexOf(@"\");

				parentKey = registryKey.Substring(0, index);
				value = registryKey.Substring(index + 1);
			}
			catch (Exception)
			{
				parentKey = value = "";
			}
		}

		private static RegistryType ExistRegistry(out RegistryKey existRegistryKey, out string value, string registryKey,
			RegistryHive registryHive = RegistryHive.LocalMachine, RegistryView registryView = RegistryView.Registry64)
		{
			existRegistryKey = null;
			value = "";

			if (string.IsNullOrWhiteSpace(registryKey))
			{
				return RegistryType.None;
			}
			string parentName = "";
			ParseRegistryKey(registryKey, out parentName, out value);
			// The parent is opened writable so the delete can follow. The result is null when the
			// parent does not exist.
			existRegistryKey = RegistryHelper.OpenRegistry(parentName, registryHive, registryView);

			if (existRegistryKey == null)
			{
				return RegistryType.None;
			}

			return RegistryHelper.GetRegistryType(existRegistryKey, value);
		}

		private static RegistryKey OpenRegistry(string name, RegistryHive registryHive = RegistryHive.LocalMachine,
			RegistryView registryView = RegistryView.Registry64)
		{
			RegistryKey root = RegistryKey.OpenBaseKey(registryHive, registryView);

			return root.OpenSubKey(name, true);
		}

		private static RegistryType GetRegistryType(RegistryKey registry, string value)
		{
			if (registry == null)
			{
				return RegistryType.None;
			}
			// Names compare case-insensitively, as registry names do.
			string[] names = registry.GetSubKeyNames();

			foreach (string item in names)
			{
				if (string.Compare(item, value, true) == 0)
				{
					return RegistryType.SubKey;
				}
			}

			names = registry.GetValueNames();

			foreach (string item in names)
			{
				if (string.Compare(item, value, true) == 0)
				{
					return RegistryType.Value;
				}
			}
			return RegistryType.None;
		}

		/// <summary>
		/// Delete a subkey registry. For instance:
		/// HKEY_CUPRRENT_CONFIG\System\Contorlset000\Control\WMI\Restrictanonymous
		/// DWOrd:0000000000
		/// </summary>
        /// <param name="root">registry.OpenSubKey</param>
        /// <param name="value">Registry path, Must be SubKey. HKEY_CUPRRENT_CONFIG\System\Contorlset000\Control\WMI is can't allow.</param>
        /// <returns>true successfull, else failure</returns>
		public static bool DeleteSubKey(RegistryKey registryKey, string value)
		{
			bool bRet = false;
			if (registryKey == null || string.IsNullOrWhiteSpace(value))
			{
				return bRet;
			}
			try
			{
				// With false, a missing subkey does not throw. The whole tree below the subkey is
				// removed.
				registryKey.DeleteSubKeyTree(value, false);
				bRet = true;
			}
			catch (Exception)
			{
				bRet = false;
			}
			return bRet;
		}

		/// <summary>
		/// Delete a value registry. For instance:
		/// HKEY_CUPRRENT_CONFIG\System\Contorlset000\Control\WMI\Restrictanonymous
		/// DWOrd:0000000000
		/// </summary>
		/// <param name="root">registry.OpenSubKey</param>
		/// <param name="value">Registry path, Must be Value</param>
		/// <returns>true successfull, else failure</returns>
		public static bool DeleteValue(RegistryKey registryKey, string value)
		{
			bool bRet = false;
			if (registryKey == null || string.IsNullOrWhiteSpace(value))
			{
				return bRet;
			}
			try
			{
				// With false, a missing value does not throw.
				registryKey.DeleteValue(value, false);
				bRet = true;
			}
			catch (Exception)
			{
				bRet = false;
			}
			return bRet;
		}

        /// <summary>
        /// Set a string value on the given registry key
        /// </summary>
        /// <param name="registryKey">Parent registry key</param>
        /// <param name="name">value name</param>
        /// <param name="value">data for the value</param>
        /// <returns>true for successful</returns>
		public static bool AddKeyStringValue(RegistryKey registryKey, string name, string value)
		{
			try
			{
				// A null key, for example when RunOnce cannot be opened, throws inside the try and
				// gives false.
				registryKey.SetValue(name, value, RegistryValueKind.String);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

        /// <summary>
        /// Delete a value from the given registry key
        /// </summary>
        /// <param name="registryKey">Parent registry key</param>
        /// <param name="name">value name</param>
        /// <returns>true for successful</returns>
		private static bool DeleteKeyStringValue(RegistryKey registryKey, string name)
		{
			try
			{
				// With true, a missing value throws, so the result is false.
				registryKey.DeleteValue(name, true);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

        /// <summary>
        /// Add a string value to specified registry
        /// </summary>
        /// <param name="name">value</param>
        /// <param name="appExePath">data for the value</param>
        /// <returns>true for successful</returns>
		public static bool AddAppToStartup(string appName, string appExePath)
		{
            try
            {
			    // AddAppToStartup and AddLocalMachineRunOnce write the same HKLM RunOnce value.
			    using (var key = Registry.LocalMachine.OpenSubKey(APP_RUNONCE_SUBKEY, true))
			    {
			    	return RegistryHelper.AddKeyStringValue(key, appName, appExePath);
			    }
            }
            catch (Exception)
            {
                return false;
            }
		}

        /// <summary>
        /// Add a string value to LocalMachine Run Once
        /// </summary>
        /// <param name="name">value</param>
        /// <param name="appExePath">data for the value</param>
        /// <returns>true for successful</returns>
        public static bool AddLocalMachineRunOnce(string appName, string appExePath)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(APP_RUNONCE_SUBKEY, true))
                {
                    return RegistryHelper.AddKeyStringValue(key, appName, appExePath);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Remove a string value from specified registry
        /// </summary>
        /// <param name="name">value</param>
        /// <returns>true for successful</returns>
		public static bool RemoveAppFromStartup(string appName)
		{
            try
            {
			    using (var key = Registry.LocalMachine.OpenSubKey(APP_RUNONCE_SUBKEY, true))
			    {
			    	RegistryHelper.DeleteKeyStringValue(key, appName);
			        return true;
			    }
            }
            catch (Exception)
            {
                return false;
            }
		}

	    #region load/unload hive

	    private static bool enableOfflineRegistryPrivilege()
        {
            // Restore is requested only after backup succeeds. RegLoadKey and RegUnLoadKey need
            // both privileges enabled.
            IntPtr processHandle = WinAPI.GetCurrentProcess();
            bool haveBackupPrivilege = ProcessHelper.AdjustProcessTokenPrivileges(processHandle, "SeBackupPrivilege");
            bool haveRestorePrivilege = haveBackupPrivilege && ProcessHelper.AdjustProcessTokenPrivileges(processHandle, "SeRestorePrivilege");

            return (haveBackupPrivilege && haveRestorePrivilege);
        }

        /// <summary>
        /// Loading the offline registry hive
        /// </summary>
        /// <param name="offlineHiveFilePath">File path for the offline registry hive</param>
        /// <returns>true if successful</returns>
        public static bool LoadOfflineHive(string offlineHiveFilePath)
        {
            try
            {
                bool loadSuccessful = false;

                if (enableOfflineRegistryPrivilege()
                    && System.IO.File.Exists(offlineHiveFilePath))
                {
                    // The hive is always mounted at the same HKEY_USERS name, so each load must be
                    // paired with UnLoadOfflineHive before another hive can use that name.
                    int RetVal = WinAPI.RegLoadKey(HKU, TempOfflineHiveRootName, offlineHiveFilePath);
                    LogWrapper.Logger.ErrorIf(RetVal == 0, "RegLoadKey return failed with code: " + RetVal);
                    loadSuccessful = (RetVal == 0) ? true : false;
                }

                LogWrapper.Logger.ErrorIf(loadSuccessful, "Cannot load offline registry hive!");

                return loadSuccessful;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to load offline registry hive with exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Unload the offline registry hive
        /// </summary>
        /// <returns>true if successful</returns>
	    public static bool UnLoadOfflineHive()
        {
            try
            {
                bool unloadSuccessful = false;

                if (enableOfflineRegistryPrivilege())
                {
                    int ret = WinAPI.RegUnLoadKey(HKU, TempOfflineHiveRootName);
                    LogWrapper.Logger.ErrorIf(ret == 0, "RegUnLoadKey return failed with code: " + ret);
                    unloadSuccessful = ret == 0 ? true : false;
                }

                LogWrapper.Logger.ErrorIf(unloadSuccessful, "Cannot unload offline registry hive!");

                return unloadSuccessful;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to unload offline registry hive with exception: " + ex);
                return false;
            }
        }

	    #endregion


		/// <summary>
		/// Create subkey
		/// </summary>
		/// <param name="openRegistryValue">Create regtistryKey</param>
		/// <param name="name">subkey name</param>
		/// <returns></returns>
		public static bool CreateSubKey(RegistryKey registryKey, string name)
		{
			if (registryKey == null || string.IsNullOrWhiteSpace(name))
			{
				return false;
			}


			try
			{
				// CreateSubKey opens the key if it already exists, so this also returns true for
				// an existing key. The returned handle is closed at once.
				registryKey.CreateSubKey(name).Close();

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

        /// <summary>
        /// Update a value at the registry
        /// </summary>
        /// <param name="openRegistryValue">Parent registry key</param>
        /// <param name="name">value name</param>
        /// <param name="value">value to be set</param>
        /// <returns></returns>
		public static bool SetKeyValue(RegistryKey registryKey, string name, string value, string kind)
		{
			if (registryKey == null || string.IsNullOrWhiteSpace(name)
				|| string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(value))
			{
				return false;
			}

			try
			{
				if (string.Compare(kind, "String", true) == 0)
				{
					registryKey.SetValue(name, value, RegistryValueKind.String);
				}
				else if (string.Compare(kind, "ExpandString", true) == 0)
				{
					registryKey.SetValue(name, value, RegistryValueKind.ExpandString);
				}
				else if (string.Compare(kind, "Binary", true) == 0)
				{
					registryKey.SetValue(name, System.Text.Encoding.Default.GetBytes(value), RegistryValueKind.Binary);
				}
				else if (string.Compare(kind, "DWord", true) == 0)
				{
					// The value is parsed as uint so the full DWORD range is accepted, then
					// reinterpreted as int for SetValue. For example, "4294967295" is stored as
					// -1, which is 0xFFFFFFFF.
					registryKey.SetValue(name, unchecked((int)uint.Parse(value)), RegistryValueKind.DWord);
				}
				else if (string.Compare(kind, "MultiString", true) == 0)
				{
					// MultiString items are comma separated: "a,b" becomes {"a","b"}. An item
					// cannot contain a comma.
					registryKey.SetValue(name, value.Split(','), RegistryValueKind.MultiString);
				}
				else if (string.Compare(kind, "QWord", true) == 0)
				{
					registryKey.SetValue(name, long.Parse(value), RegistryValueKind.QWord);
				}
				// An unrecognized kind writes nothing and still returns true.
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Rename the value name from registry
		/// </summary>
		/// <param name="registryKey">Parent registry</param>
		/// <param name="subKeyName">Old value name</param>
		/// <param name="newSubKeyName">New name</param>
		/// <returns></returns>
		public static bool RenameValue(RegistryKey registryKey, string valueName, string newValueName)
		{
			if (registryKey == null || string.IsNullOrWhiteSpace(valueName) || string.IsNullOrWhiteSpace(newValueName))
			{
				return false;
			}
			try
			{
				// DoNotExpandEnvironmentNames keeps %VAR% text literal, so an ExpandString keeps
				// its unexpanded data. The new value is written before the old one is deleted, so
				// a failure leaves the old name in place. An existing value named newValueName is
				// overwritten.
				object value = registryKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
				RegistryValueKind kind = registryKey.GetValueKind(valueName);
				registryKey.SetValue(newValueName, value, kind);
				registryKey.DeleteValue(valueName, false);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Rename the subkey name registry
		/// </summary>
		/// <param name="registryKey">Parent registry</param>
		/// <param name="subKeyName">Old key name</param>
		/// <param name="newSubKeyName">New name</param>
		/// <returns></returns>
		public static bool RenameSubKey(RegistryKey registryKey, string subKeyName, string newSubKeyName)
		{
			if (registryKey == null || string.IsNullOrWhiteSpace(subKeyName) || string.IsNullOrWhiteSpace(newSubKeyName))
			{
				return false;
			}

			try
			{
				// The old tree is deleted only after the whole copy succeeds.
				if (CopyKey(registryKey, subKeyName, newSubKeyName))
				{
					registryKey.DeleteSubKeyTree(subKeyName);
					return true;
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Copy the key name registry
		/// [SOFTWARE\xx\key1]
		/// 	key1value:"sdf"
		/// 	[SOFTWARE\xx\key1\key1-1]
		/// 		key1-1value:"sdf"
		/// 	[SOFTWARE\xx\key1\key1-2]
		/// 		key1-2value:"sdf"
		/// Copy SOFTWARE\xx\key1 tree --> key2, result is
		/// [SOFTWARE\xx\key2]
		/// 	key1value:"sdf"
		/// 	[SOFTWARE\xx\key2\key1-1]
		/// 		key1-1value:"sdf"
		/// 	[SOFTWARE\xx\key2\key1-2]
		/// 		key1-2value:"sdf"
		/// </summary>
		/// <param name="registryKey">registry.Open(...)</param>
		/// <param name="keyNameToCopy"></param>
		/// <param name="newKeyName"></param>
		/// <returns></returns>
		public static bool CopyKey(RegistryKey registryKey, string keyNameToCopy, string newKeyName)
		{
			try
			{
				// Create a new destination key (this will be the copy of the old name)
				RegistryKey destinationKey = registryKey.CreateSubKey(newKeyName);
				return RecurseCopyKey(registryKey.OpenSubKey(keyNameToCopy), destinationKey);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Recursion copy registry item to destination key
		/// </summary>
		/// <param name="sourceKey"></param>
		/// <param name="destinationKey"></param>
		private static bool RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
		{
			try
			{
				// RecurseCopyKey closes both keys it is given on every path. Each level owns the
				// handles passed to it, including the subkeys it opens for the next level.
				foreach (string valueName in sourceKey.GetValueNames())
				{
					object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
					RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
					destinationKey.SetValue(valueName, objValue, valKind);
				}

				foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
				{
					RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
					RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
					if (!RecurseCopyKey(sourceSubKey, destSubKey))
					{
						sourceKey.Close();
						destinationKey.Close();
						return false;
					}
				}
				sourceKey.Close();
				destinationKey.Close();
				return true;
			}
			catch (Exception)
			{
				sourceKey.Close();
				destinationKey.Close();
				return false;
			}

		}

		/// <summary>
		/// Check whether subkey is exited in registry
		/// </summary>
		/// <param name="registryKey">Registry</param>
		/// <param name="subkey">Subkey name</param>
		/// <returns></returns>
		public static bool IsSubKeyExist(RegistryKey registryKey, string subkey)
		{
			if (registryKey == null || string.IsNullOrWhiteSpace(subkey))
			{
				return false;
			}
			try
			{
				string[] subKeys = registryKey.GetSubKeyNames();
				foreach (string sk in subKeys)
				{
					// The comparison is case-insensitive, as registry names are.
					if (string.Compare(sk, subkey, true) == 0)
					{
						return true;
					}
				}
			}
			catch (Exception)
			{
				return false;
			}


			return false;
		}

		/// <summary>
		/// Check whether key value is existed in registry
		/// </summary>
		/// <param name="registryKey">Registry</param>
		/// <param name="key">key</param>
		/// <returns></returns>
		public static bool IsKeyValueExist(RegistryKey registryKey, string key)
		{
			if (registryKey == null || string.IsNullOrWhiteSpace(key))
			{
				return false;
			}
			try
			{
				string[] values = registryKey.GetValueNames();
				foreach (string valueName in values)
				{
					if (string.Compare(valueName, key, true) == 0)
					{
						return true;
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			return false;
		}

		/// <summary>
		/// Determine value and type is same as current registry key value.
		/// </summary>
		/// <param name="registryKey">Registry</param>
		/// <param name="keyname">key name</param>
		/// <param name="value">key value</param>
		/// <param name="kind">key type</param>
		/// <returns></returns>
		public static bool IsKeyValueEqual(RegistryKey registryKey, string keyname, string value, string kind)
		{
			if (registryKey == null || string.IsNullOrWhiteSpace(keyname)
				|| string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(kind))
			{
				return false;
			}
			try
			{
				if (IsKeyValueExist(registryKey, keyname))
				{
					object curValue = registryKey.GetValue(keyname, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
					RegistryValueKind curValueKind = registryKey.GetValueKind(keyname);

					// The stored kind drives the comparison, and kind must name that same kind.
					// String and ExpandString compare case-insensitively. A parse failure is
					// caught and gives false.
					switch (curValueKind)
					{
						case RegistryValueKind.String:
							if (string.Compare(kind, "String", true) == 0 && string.Compare(value, (string)curValue, true) == 0)
							{
								return true;
							}
							break;
						case RegistryValueKind.ExpandString:
							if (string.Compare(kind, "ExpandString", true) == 0 && string.Compare(value, (string)curValue, true) == 0)
							{
								return true;
							}
							break;
						case RegistryValueKind.Binary:
							if (string.Compare(kind, "Binary", true) == 0 && value == System.Text.Encoding.UTF8.GetString((byte[])curValue))
							{
								return true;
							}
							break;
						case RegistryValueKind.DWord:
							// The stored int is reinterpreted as uint, so a stored -1 equals
							// "4294967295", matching how SetKeyValue writes it.
							if (string.Compare(kind, "DWord", true) == 0 && uint.Parse(value) == unchecked((uint)(int)curValue))
							{
								return true;
							}
							break;
						case RegistryValueKind.MultiString:
							// MultiString compares against the items joined with commas, which is
							// the same form SetKeyValue splits.
							if ((string.Compare(kind, "MultiString", true) == 0) && (value == string.Join(",", (string[])curValue)))
							{
								return true;
							}
							break;
						case RegistryValueKind.QWord:
							if (string.Compare(kind, "QWord", true) == 0 && long.Parse(value) == (long)curValue)
							{
								return true;
							}
							break;
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			return false;
		}

		/// <summary>
		/// Read a value from a key of an offline registry hive.
		/// </summary>
		/// <param name="hivePath">offline hive file path</param>
		/// <param name="keyName">key path below the hive root</param>
		/// <param name="name">value name</param>
		/// <returns>the value, or null</returns>
        public static object GetOfflineHiveValue(string hivePath, string keyName, string name)
        {
			object result = null;

            // Release builds return null without touching the registry.
            if (Utils.IsReleaseBuild())
            {
              	return result;
            }

            LogWrapper.Logger.Info("RegistryHelper GetOfflineHiveValue, path is " + hivePath + ", keyname is " + keyName+ ", name is " +name);
            // An empty hivePath skips loading, and the read goes to whatever is currently mounted
            // at the temporary root.
            if (!string.IsNullOrWhiteSpace(hivePath) && !LoadOfflineHive(hivePath))
			{
				LogWrapper.Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + hivePath);
				return result;
			}
			// load the hive successfully
			RegistryKey registryKey = null;

			try
			{
				// Path.Combine joins with a backslash, for example OfflineTempHiveRoot\Software.
				registryKey = Microsoft.Win32.Registry.Users.OpenSubKey(Path.Combine(TempOfflineHiveRootName, keyName), true);

				if (registryKey != null)
				{
					// Null when the value is absent. GetValue without options expands environment
					// names in ExpandString data.
					result = registryKey.GetValue(name);
			        LogWrapper.Logger.Info(string.Format( "RegistryHelper GetOfflineHiveValue, result is {0}", result));
				}
				else
				{
					LogWrapper.Logger.Warn(@"RegistryHelper GetOfflineHiveValue, registryKey is null!");
				}
			}
			catch (Exception ex)
			{
				LogWrapper.Logger.Error("RegistryHelper GetOfflineHiveKey exception, message is " + ex.ToString());
				result = null;
			}
			finally
			{
				// The key is closed before unloading, because a hive cannot be unloaded while a
				// handle into it is open.
				if (registryKey != null)
				{
					registryKey.Close();
				}
				UnLoadOfflineHive();
			}

			return result;
		}

		#endregion
    }
}
