/*******************************************************************************************
 *
 * WmiBcdstore.cs
 *
 * BCD store access through the WMI BCD provider (root\WMI: BcdStore, BcdObject)
 */

using System;
using System.Collections.Generic;
using System.Management;

namespace utilities
{
    public enum BCDObjectType : uint
    {
        BCDAPPLICATION_OSLOADER = 0x10200003,
    }

    /// <summary>
    /// Wraps one opened BCD store. If OpenStore fails, _store stays null, and OpenObject,
    /// EnumerateObjects and CreateObject return null or an empty list instead of throwing.
    /// </summary>
    public class WmiBcdstore
    {
        public enum BuiltinElementType : uint
        {
            BcdDeviceInteger_SdiDevice = 0x31000003,
        }

        private readonly ManagementScope _scope;
        private readonly ManagementObject _store;
        private readonly string _storeFilePath;

        /// <summary>
        /// Opens the BCD store file through BcdStore.OpenStore; "" opens the system store.
        /// </summary>
        public WmiBcdstore(string storeFilePath)
        {
            // Calls run under the caller's identity, with the privileges of the process token
            // enabled.
            ConnectionOptions conn = new ConnectionOptions();
            conn.Impersonation = ImpersonationLevel.Impersonate;
            conn.EnablePrivileges = true;
            _scope = new ManagementScope(@"root\WMI", conn);

            ManagementClass storeClass = new ManagementClass(_scope, new ManagementPath("BcdStore"), null);
            // A null argument becomes "", so OpenStore always receives a string.
            ManagementBaseObject outParam = Invoke(storeClass, "OpenStore", ("File", storeFilePath ?? ""));
            if (outParam == null)
            {
                LogWrapper.Logger.Error("Failed to open BCD store [" + storeFilePath + "]");
                return;
            }
            // The path is read back from the opened store instead of reusing storeFilePath. Every
            // object path built later then carries exactly the FilePath that the provider reports,
            // including for the "" system store.
            ManagementBaseObject store = (ManagementBaseObject)outParam["Store"];
            // The ?? "" keeps Escape from being called on null.
            _storeFilePath = (store["FilePath"] as string) ?? "";
            // The key value goes through Escape. For example, C:\b\BCD is written as C:\\b\\BCD
            // inside the quoted key.
            _store = new ManagementObject(_scope, new ManagementPath("root\\WMI:BcdStore.FilePath=\"" + Escape(_storeFilePath) + "\""), null);
        }

        /// <summary>
        /// BcdStore.OpenObject; null when the store or the object cannot be opened.
        /// </summary>
        public ManagementObject OpenObject(string id)
        {
            ManagementBaseObject outParam = _store == null ? null : Invoke(_store, "OpenObject", ("Id", id));
            // The returned Object is re-addressed through ObjectOf so that later method calls
            // target a full object path.
            return outParam == null ? null : ObjectOf((ManagementBaseObject)outParam["Object"]);
        }

        /// <summary>
        /// BcdObject.GetElement; the Element, or null when the object has no such element.
        /// </summary>
        public ManagementBaseObject GetElement(ManagementObject bcdObj, BuiltinElementType type)
        {
            ManagementBaseObject outParam = Invoke(bcdObj, "GetElement", ("Type", (uint)type));
            return outParam == null ? null : (ManagementBaseObject)outParam["Element"];
        }

        /// <summary>
        /// BcdStore.EnumerateObjects; empty when the store cannot be read.
        /// </summary>
        public IEnumerable<BCDObject> EnumerateObjects(BCDObjectType type)
        {
            List<BCDObject> objects = new List<BCDObject>();
            ManagementBaseObject outParam = _store == null ? null : Invoke(_store, "EnumerateObjects", ("Type", (uint)type));
            // If Objects is absent or not an array, the result stays empty.
            if (outParam != null && outParam["Objects"] is ManagementBaseObject[] found)
            {
                foreach (ManagementBaseObject obj in found)
                {
                    objects.Add(new BCDObject(ObjectOf(obj), (string)obj["Id"]));
                }
            }
            return objects;
        }

        /// <summary>
        /// BcdStore.CreateObject; null on failure.
        /// </summary>
        public BCDObject CreateObject(string id, uint type)
        {
            ManagementBaseObject outParam = _store == null ? null : Invoke(_store, "CreateObject", ("Id", id), ("Type", type));
            if (outParam == null)
            {
                return null;
            }
            ManagementBaseObject obj = (ManagementBaseObject)outParam["Object"];
            return new BCDObject(ObjectOf(obj), (string)obj["Id"]);
        }

        private ManagementObject ObjectOf(ManagementBaseObject obj)
        {
            // A BcdObject is addressed by both Id and StoreFilePath, which ties every wrapper to
            // this store.
            return new ManagementObject(_scope, new ManagementPath("root\\WMI:BcdObject.Id=\"" + (string)obj["Id"] + "\",StoreFilePath=\"" + Escape(_storeFilePath) + "\""), null);
        }

        private static string Escape(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added in front
            // of a quote is not doubled again. For example, a"b becomes a\"b; in the other order
            // it would become a\\"b.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Calls a BCD provider method; its out parameters when ReturnValue is true, else null.
        /// </summary>
        internal static ManagementBaseObject Invoke(ManagementObject target, string method, params (string Name, object Value)[] args)
        {
            // Every failure path comes back to the caller as null. This covers a bad parameter
            // name, a provider exception, a null result and a false ReturnValue.
            try
            {
                ManagementBaseObject inParams = target.GetMethodParameters(method);
                foreach (var arg in args)
                {
                    inParams[arg.Name] = arg.Value;
                }
                ManagementBaseObject outParam = target.InvokeMethod(method, inParams, null);
                // Convert.ToBoolean(null) is false, so a missing ReturnValue also counts as
                // failure.
                if (outParam != null && Convert.ToBoolean(outParam["ReturnValue"]))
                {
                    return outParam;
                }
                LogWrapper.Logger.Error("BCD " + method + " returned false");
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("BCD " + method + " failed with exception : " + ex.ToString());
            }
            return null;
        }
    }

    /// <summary>
    /// Holds a path-addressed BcdObject. Each Set method returns true only when the provider
    /// reports ReturnValue true.
    /// </summary>
    public class BCDObject
    {
        private readonly ManagementObject _obj;

        internal BCDObject(ManagementObject obj, string id)
        {
            _obj = obj;
            Id = id;
        }

        public string Id { get; }

        public bool SetStringElement(string value, uint type)
        {
            return Set("SetStringElement", ("Type", type), ("String", value));
        }

        public bool SetIntegerElement(ulong value, uint type)
        {
            return Set("SetIntegerElement", ("Type", type), ("Integer", value));
        }

        public bool SetBooleanElement(bool value, uint type)
        {
            return Set("SetBooleanElement", ("Type", type), ("Boolean", value));
        }

        public bool SetObjectListElement(string[] ids, uint type)
        {
            return Set("SetObjectListElement", ("Type", type), ("Ids", ids));
        }

        public bool SetPartitionDeviceElement(string path, uint type, string additionalOptions, int deviceType)
        {
            // The int device types are cast to uint before being passed.
            return Set("SetPartitionDeviceElement", ("Type", type), ("DeviceType", (uint)deviceType), ("AdditionalOptions", additionalOptions), ("Path", path));
        }

        public bool SetFileDeviceElement(uint type, string path, int deviceType, string additionalOptions, int parentDeviceType, string parentAdditionalOptions, string parentPath)
        {
            return Set("SetFileDeviceElement", ("Type", type), ("DeviceType", (uint)deviceType), ("AdditionalOptions", additionalOptions), ("Path", path),
                ("ParentDeviceType", (uint)parentDeviceType), ("ParentAdditionalOptions", parentAdditionalOptions), ("ParentPath", parentPath));
        }

        private bool Set(string method, params (string Name, object Value)[] args)
        {
            // Every Set caller passes Type first, so args[0] is the element type, logged in hex:
            // 255 prints as FF. Calling with no args throws here.
            LogWrapper.Logger.Info(String.Format("{0} {1} Type : {2:X}", method, Id, args[0].Value));
            return WmiBcdstore.Invoke(_obj, method, args) != null;
        }
    }
}
