/*
 * Reads values from an offline registry hive file through RegistryHive from the Registry
 * namespace. The constructor keeps a hive object only when the file exists, and LoadHive parses
 * it. The getters then find a key by path and scan its values for an exact, case-sensitive name
 * match.
 */
using System.Collections.Generic;
using System.IO;
using Registry;
using Registry.Abstractions;
using System;

namespace utilities
{
    public class Registry_Utilities
    {
        private RegistryHive _registryhive;
        public Registry_Utilities(string hivepath)
        {
            if (File.Exists(hivepath))
            {
                _registryhive = new RegistryHive(hivepath);
                return;
            }

            _registryhive = null;
        }

        public bool LoadHive()
        {
            // False both when no file was found at construction and when parsing fails.
            return _registryhive != null && _registryhive.ParseHive();
        }

        public string GetKeyValue(string keyPath, string valueName)
        {
            // Relies on _registryhive being set, which happens only when the constructor found the
            // hive file.
            RegistryKey key = _registryhive.FindKey(keyPath);
            if (key == null)
            {
                // A missing key and a missing value both give an empty string, so they look the
                // same as a value whose data prints as empty.
                return string.Empty;
            }

            foreach (var value in key.Values)
            {
                if (value.ValueName.Equals(valueName))
                {
                    return value.ValueData.ToString();
                }
            }

            return string.Empty;
        }

        public KeyValue GetKeyValueAsObject(string keyPath, string valueName)
        {
            RegistryKey key = _registryhive.FindKey(keyPath);
            if (key == null)
            {
                // Returns null for a missing key or value, so callers can tell absence apart from
                // empty data.
                return null;
            }

            foreach (var value in key.Values)
            {
                if (value.ValueName.Equals(valueName))
                {
                    return value;
                }
            }

            return null;
        }

        public List<RegistryKey> GetAllKeyValues(string keyPath)
        {
            return _registryhive.FindKeySubset(keyPath);
        }
    }
}
