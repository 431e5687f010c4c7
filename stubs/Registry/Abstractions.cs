// Stand-in for RegistryKey and KeyValue of the NuGet package "Registry" (Registry.Abstractions), filled from a regedit export.
using System.Collections.Generic;

namespace Registry.Abstractions
{
    public class RegistryKey
    {
        internal RegistryKey(string keyPath)
        {
            KeyPath = keyPath;
        }

        internal string KeyPath { get; }

        public List<KeyValue> Values { get; } = new List<KeyValue>();
    }

    public class KeyValue
    {
        internal KeyValue(string valueName, string valueData)
        {
            ValueName = valueName;
            ValueData = valueData;
        }

        public string ValueName { get; }

        public string ValueData { get; }
    }
}
