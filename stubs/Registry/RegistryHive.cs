// Stand-in for RegistryHive of the NuGet package "Registry": reads a regedit export (.reg, version 5.00) in place of a binary hive; the hive root is the root of the first key line (HKEY_LOCAL_MACHINE\<name> or HKEY_USERS\<name>, else the first component), and key paths are relative to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Registry.Abstractions;

namespace Registry
{
    public class RegistryHive
    {
        private static readonly Regex ValueLine = new Regex("^(@|\"(?<name>(?:[^\"\\\\]|\\\\.)*)\")=(?<data>.*)$");
        private readonly string _hivePath;
        private readonly List<RegistryKey> _keys = new List<RegistryKey>();

        public RegistryHive(string hivePath)
        {
            if (!File.Exists(hivePath))
            {
                throw new FileNotFoundException("Hive file not found", hivePath);
            }
            _hivePath = hivePath;
        }

        public bool ParseHive()
        {
            _keys.Clear();
            List<string> lines = JoinContinuedLines(File.ReadAllLines(_hivePath));
            if (lines.Count == 0 || lines[0] != "Windows Registry Editor Version 5.00")
            {
                return false;
            }

            string root = null;
            RegistryKey key = null;
            foreach (string line in lines.Skip(1))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string path = line.Substring(1, line.Length - 2);
                    root = root ?? HiveRoot(path);
                    key = null;
                    if (path.Equals(root, StringComparison.OrdinalIgnoreCase))
                    {
                        key = new RegistryKey(string.Empty);
                    }
                    else if (path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        key = new RegistryKey(path.Substring(root.Length + 1));
                    }
                    if (key != null)
                    {
                        _keys.Add(key);
                    }
                    continue;
                }

                Match m = ValueLine.Match(line);
                if (key != null && m.Success && m.Groups["data"].Value != "-")
                {
                    string name = m.Groups["name"].Success ? Unescape(m.Groups["name"].Value) : "(default)";
                    key.Values.Add(new KeyValue(name, ParseData(m.Groups["data"].Value)));
                }
            }
            return true;
        }

        public RegistryKey FindKey(string keyPath)
        {
            string path = keyPath.Trim('\\');
            return _keys.FirstOrDefault(k => k.KeyPath.Equals(path, StringComparison.OrdinalIgnoreCase));
        }

        public List<RegistryKey> FindKeySubset(string keyPath)
        {
            string prefix = keyPath.Trim('\\');
            prefix = prefix.Length == 0 ? prefix : prefix + "\\";
            return _keys.Where(k => k.KeyPath.Length > prefix.Length
                && k.KeyPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static string HiveRoot(string path)
        {
            string[] parts = path.Split('\\');
            bool twoLevels = parts.Length > 1 && (parts[0] == "HKEY_LOCAL_MACHINE" || parts[0] == "HKEY_USERS");
            return twoLevels ? parts[0] + "\\" + parts[1] : parts[0];
        }

        private static List<string> JoinContinuedLines(string[] rawLines)
        {
            var lines = new List<string>();
            var current = new StringBuilder();
            foreach (string raw in rawLines)
            {
                string line = current.Length > 0 ? raw.Trim() : raw.TrimEnd();
                if (line.EndsWith("\\"))
                {
                    current.Append(line, 0, line.Length - 1);
                    continue;
                }
                current.Append(line);
                if (current.Length > 0)
                {
                    lines.Add(current.ToString());
                }
                current.Clear();
            }
            return lines;
        }

        private static string Unescape(string quoted)
        {
            return Regex.Replace(quoted, @"\\(.)", "$1");
        }

        private static string ParseData(string data)
        {
            if (data.StartsWith("\"") && data.EndsWith("\"") && data.Length > 1)
            {
                return Unescape(data.Substring(1, data.Length - 2));
            }
            if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToUInt32(data.Substring(6), 16).ToString();
            }

            Match hex = Regex.Match(data, @"^hex(?:\((?<type>[0-9a-fA-F]+)\))?:(?<bytes>.*)$");
            if (!hex.Success)
            {
                throw new FormatException("Unknown registry value data: " + data);
            }
            byte[] bytes = hex.Groups["bytes"].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => Convert.ToByte(b.Trim(), 16)).ToArray();
            switch (hex.Groups["type"].Success ? Convert.ToInt32(hex.Groups["type"].Value, 16) : 3)
            {
                case 1:
                case 2:
                    return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                case 4:
                    return BitConverter.ToUInt32(bytes, 0).ToString();
                case 5:
                    return BitConverter.ToUInt32(bytes.Reverse().ToArray(), 0).ToString();
                case 7:
                    return string.Join(" ", Encoding.Unicode.GetString(bytes).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
                case 11:
                    return BitConverter.ToUInt64(bytes, 0).ToString();
                default:
                    return BitConverter.ToString(bytes);
            }
        }
    }
}
