/*******************************************************************************************
 *
 * Win32Storage.cs
 *
 * Typed classes over the root\CIMV2 storage classes (Win32_Volume, Win32_DiskPartition,
 * Win32_LogicalDisk, Win32_DiskDrive, Win32_LogicalDiskToPartition).
 */

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management;

namespace Microsoft.WMI.Storage
{
    internal static class Cimv2
    {
        internal const string Scope = @"root\CIMV2";

        /// <summary>
        /// Runs "SELECT selectedProperties FROM className WHERE condition" and wraps each instance.
        /// </summary>
        internal static List<T> Select<T>(string className, string condition, string[] selectedProperties, Func<ManagementObject, T> wrap)
        {
            string select = (selectedProperties == null || selectedProperties.Length == 0) ? "*" : string.Join(", ", selectedProperties);
            string wql = "SELECT " + select + " FROM " + className;
            if (!string.IsNullOrEmpty(condition))
            {
                wql += " WHERE " + condition;
            }

            List<T> instances = new List<T>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, wql))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    instances.Add(wrap(mo));
                }
            }
            return instances;
        }
    }

    public class Win32_Volume
    {
        private readonly ManagementObject _mo;

        private Win32_Volume(ManagementObject mo)
        {
            _mo = mo;
        }

        public static List<Win32_Volume> GetInstances()
        {
            return Cimv2.Select("Win32_Volume", null, null, mo => new Win32_Volume(mo));
        }

        public string Label
        {
            get { return _mo["Label"] as string; }
        }

        public ulong BlockSize
        {
            get { return Convert.ToUInt64(_mo["BlockSize"]); }
        }

        /// <summary>
        /// Win32_Volume.Format; returns its ReturnValue (0 = success).
        /// </summary>
        public uint Format(uint ClusterSize, bool EnableCompression, string FileSystem, string Label, bool QuickFormat, uint Version)
        {
            ManagementBaseObject inParams = _mo.GetMethodParameters("Format");
            inParams["ClusterSize"] = ClusterSize;
            inParams["EnableCompression"] = EnableCompression;
            inParams["FileSystem"] = FileSystem;
            inParams["Label"] = Label;
            inParams["QuickFormat"] = QuickFormat;
            inParams["Version"] = Version;
            ManagementBaseObject outParams = _mo.InvokeMethod("Format", inParams, null);
            return Convert.ToUInt32(outParams["ReturnValue"]);
        }
    }

    public class Win32_DiskPartition
    {
        private readonly ManagementObject _mo;

        public Win32_DiskPartition(ManagementPath path)
            : this(new ManagementObject(path))
        {
        }

        private Win32_DiskPartition(ManagementObject mo)
        {
            _mo = mo;
        }

        public static List<Win32_DiskPartition> GetInstances()
        {
            return Cimv2.Select("Win32_DiskPartition", null, null, mo => new Win32_DiskPartition(mo));
        }

        public bool Bootable
        {
            get { return Convert.ToBoolean(_mo["Bootable"]); }
        }

        public uint DiskIndex
        {
            get { return Convert.ToUInt32(_mo["DiskIndex"]); }
        }

        public uint Index
        {
            get { return Convert.ToUInt32(_mo["Index"]); }
        }
    }

    public class Win32_Logicaldisk
    {
        private readonly ManagementObject _mo;

        public Win32_Logicaldisk(ManagementPath path)
            : this(new ManagementObject(path))
        {
        }

        private Win32_Logicaldisk(ManagementObject mo)
        {
            _mo = mo;
        }

        public static LogicaldiskCollection GetInstances(string condition, string[] selectedProperties)
        {
            return new LogicaldiskCollection(Cimv2.Select("Win32_LogicalDisk", condition, selectedProperties, mo => new Win32_Logicaldisk(mo)));
        }

        public string DeviceID
        {
            get { return _mo["DeviceID"] as string; }
        }

        public class LogicaldiskCollection : ReadOnlyCollection<Win32_Logicaldisk>
        {
            internal LogicaldiskCollection(IList<Win32_Logicaldisk> disks)
                : base(disks)
            {
            }
        }
    }

    public class Win32_Diskdrive
    {
        private readonly ManagementObject _mo;

        private Win32_Diskdrive(ManagementObject mo)
        {
            _mo = mo;
        }

        public static List<Win32_Diskdrive> GetInstances(string[] selectedProperties)
        {
            return Cimv2.Select("Win32_DiskDrive", null, selectedProperties, mo => new Win32_Diskdrive(mo));
        }

        public uint Index
        {
            get { return Convert.ToUInt32(_mo["Index"]); }
        }

        public string Model
        {
            get { return _mo["Model"] as string; }
        }
    }

    public class Win32_LogicalDiskToPartition
    {
        private readonly ManagementObject _mo;

        private Win32_LogicalDiskToPartition(ManagementObject mo)
        {
            _mo = mo;
        }

        public static List<Win32_LogicalDiskToPartition> GetInstances(string[] selectedProperties)
        {
            return Cimv2.Select("Win32_LogicalDiskToPartition", null, selectedProperties, mo => new Win32_LogicalDiskToPartition(mo));
        }

        /// <summary>
        /// Path of the Win32_DiskPartition.
        /// </summary>
        public ManagementPath Antecedent
        {
            get { return ToPath(_mo["Antecedent"]); }
        }

        /// <summary>
        /// Path of the Win32_LogicalDisk.
        /// </summary>
        public ManagementPath Dependent
        {
            get { return ToPath(_mo["Dependent"]); }
        }

        private static ManagementPath ToPath(object reference)
        {
            return reference == null ? null : new ManagementPath(reference.ToString());
        }
    }
}
