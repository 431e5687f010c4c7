using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DorviNor;
using Microsoft.Win32;
using SoltaDor;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    // The machine is Data/wmi-machine.xml, served through the WMI stand-in.
    public class WmiJobsTests
    {
        private const string DspVolumeGuid = "3b8a0f1e-0005-4c1a-9d2e-5f6a7b8c9d05";
        private const string AgentUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5C8E2A41-7B3D-4F60-9A1E-2D4C6B8F0A13}";

        public WmiJobsTests()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "wmi-machine.xml"));
        }

        private static RegistryKey LocalMachine
        {
            get { return Microsoft.Win32.Registry.LocalMachine; }
        }

        // the agent's Uninstall entry as its bundle installer leaves it
        private static void RegisterAgent(string bundleCachePath)
        {
            using (RegistryKey key = LocalMachine.CreateSubKey(AgentUninstallKey))
            {
                key.SetValue("DisplayName", MainOSContents.WinServiceAppName);
                key.SetValue("BundleCachePath", bundleCachePath);
            }
        }

        private static PartitionPos Pos(int disk, int part)
        {
            return new PartitionPos { disk_ind = disk, part_ind = part };
        }

        [Fact]
        public void ListAllVolumes_GivesLetterLabelPathAndSizeOfEachVolume()
        {
            PartitionHelper.listAllVolumes(out List<PartitionHelper.VolumeInfo> volumes);

            Assert.Equal(new[] { "ESP", "Windows", "WINRETOOLS", "DELLSUPPORT" }, volumes.Select(v => v.Label));
            Assert.Equal('C', volumes[1].Driverletter);
            Assert.Equal(@"\\?\Volume{3b8a0f1e-0003-4c1a-9d2e-5f6a7b8c9d03}\", volumes[1].VolPath);
            Assert.Equal(480103981056UL, volumes[1].VolSize);
            Assert.Equal('\0', volumes[0].Driverletter);
        }

        [Fact]
        public void FindByLabel_GivesTheStorageVolumeOfThatLabel()
        {
            ManagementObject volume = PartitionHelper.find_by_label("dellsupport");

            Assert.Equal(@"\\?\Volume{" + DspVolumeGuid + @"}\", volume["Path"]);
            Assert.Null(PartitionHelper.find_by_label("NOSUCH"));
        }

        [Fact]
        public void FindByGuid_GivesTheVolumeWhoseDeviceIdHoldsTheGuid()
        {
            ManagementObject volume = PartitionHelper.find_by_guid("Volume{" + DspVolumeGuid + "}").Cast<ManagementObject>().Single();

            Assert.Equal("DELLSUPPORT", volume["Label"]);
        }

        [Fact]
        public void FindPartitionByLetter_GivesDiskAndPartitionNumber()
        {
            Assert.Equal(Pos(0, 3), PartitionHelper.find_partition_by_letter("c"));
            Assert.Null(PartitionHelper.find_partition_by_letter("Q"));
        }

        [Fact]
        public void FormatVolume_FormatsTheVolumeOfTheLabelWithItsBlockSize()
        {
            Assert.True(PartitionHelper.formatVolume("image", 0, false, "NTFS", "IMAGE", true, 0));
        }

        [Fact]
        public void FormatVolume_FailsOnARefusedFormatOrAnUnknownLabel()
        {
            Assert.False(PartitionHelper.formatVolume("IMAGE", 0, false, "FAT32", "IMAGE", true, 0));
            Assert.False(PartitionHelper.formatVolume("NOSUCH", 0, false, "NTFS", "NOSUCH", true, 0));
        }

        [Fact]
        public void MountByGuid_TurnsTheAnswerOfAddMountPointIntoTheMountPointOrAnError()
        {
            string mountPoint = @"C:\ProgramData\Torritix\mnt\dsp\";

            Assert.Equal(mountPoint, PartitionHelper.mount_by_guid(DspVolumeGuid, mountPoint));
            Assert.Equal("Specified Directory Not Empty",
                Assert.Throws<FailedToMountException>(() => PartitionHelper.mount_by_guid(DspVolumeGuid, @"C:\Users\Public\")).Message);
            Assert.Equal("No partition found",
                Assert.Throws<FailedToMountException>(() => PartitionHelper.mount_by_guid(Guid.Empty.ToString(), mountPoint)).Message);
            Assert.Equal("More than one partition found",
                Assert.Throws<FailedToMountException>(() => PartitionHelper.mount_by_guid("4c1a-9d2e", mountPoint)).Message);
        }

        [Fact]
        public void FindPartByType_GivesTheFirstGptPartitionOfThatType()
        {
            Assert.Equal(Pos(0, 4), new PartitionPos(SymlnkBroker.find_part_by_type(PartitionInfoMng.PARTITION_MSFT_RECOVERY_GUID)));
            Assert.Null(SymlnkBroker.find_part_by_type(PartitionInfoMng.TORRITIX_SUPPORT_GUID));
        }

        [Fact]
        public void FindSystemPart_GivesTheEsp()
        {
            Assert.Equal(Pos(0, 1), new PartitionPos(SymlnkBroker.find_system_part()));
        }

        [Fact]
        public void FindPartitions_GivesThePartitionsOfTheTypeWithTheVolumeLabel()
        {
            Assert.Equal(new[] { Pos(0, 5) }, SymlnkBroker.FindPartitions(PartitionInfoMng.MOUNTABLE_TORRITIX_SUPPORT_GUID, null, "DELLSUPPORT"));
            Assert.Empty(SymlnkBroker.FindPartitions(PartitionInfoMng.MOUNTABLE_TORRITIX_SUPPORT_GUID, null, "Windows RE Tools"));
        }

        [Fact]
        public void FindPartitions_WithoutLabel_GivesEachPartitionOfTheType()
        {
            Assert.Equal(new[] { Pos(0, 4), Pos(0, 5) }, SymlnkBroker.FindPartitions(PartitionInfoMng.MOUNTABLE_TORRITIX_SUPPORT_GUID));
        }

        [Fact]
        public void UmountAllByGuid_EndsAtAVolumeWhoseNameIsNoMountPoint()
        {
            string copy = ServeChangedMachine(machine => machine.Add(Instance(@"root\cimv2", "Win32_Volume",
                Prop("DeviceID", "string", @"\\?\Volume{3b8a0f1e-0007-4c1a-9d2e-5f6a7b8c9d07}\"), Prop("Name", "string", Path.GetPathRoot(Path.GetTempPath())))));
            try
            {
                Task umount = Task.Run(() => PartitionHelper.umount_all_by_guid("3b8a0f1e-0007-4c1a-9d2e-5f6a7b8c9d07"));

                Assert.True(umount.Wait(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                StopServing(copy);
            }
        }

        [Fact]
        public void GetDriveCaptionByLabel_GivesTheDriveOrEmptyForAVolumeWithoutLetter()
        {
            Assert.Equal(@"C:\", SymlnkBroker.GetDriveCaptionByLabel("windows"));
            Assert.Equal(string.Empty, SymlnkBroker.GetDriveCaptionByLabel("DELLSUPPORT"));
        }

        [Fact]
        public void GetSSWEncSts_GivesTheProtectionStatusOfTheDrive()
        {
            Assert.True(Volume.GetSSWEncSts('c', out VolEncryptStatus status, true));
            Assert.Equal(VolEncryptStatus.Protected, status);
            Assert.False(Volume.GetSSWEncSts('Z', out status));
            Assert.Equal(VolEncryptStatus.Error, status);
        }

        [Fact]
        public void GetEncryptType_TellsBitLockerFromHardwareEncryption()
        {
            Assert.Equal(VolEnecryptionType.ENC_BITLOCKER, Volume.GetEncryptType('C'));
            Assert.Equal(VolEnecryptionType.ENC_HW, Volume.GetEncryptType('d'));
        }

        [Fact]
        public void EncryptionStatusAndType_PassOverAVolumeWithoutLetter()
        {
            string copy = ServeChangedMachine(machine => machine.Elements("instance").First(i => (string)i.Attribute("class") == "Win32_EncryptableVolume")
                .AddBeforeSelf(Instance(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "Win32_EncryptableVolume",
                    Prop("DeviceID", "string", @"\\?\Volume{3b8a0f1e-0004-4c1a-9d2e-5f6a7b8c9d04}\"), Prop("DriveLetter", null, null), Prop("ProtectionStatus", "uint", "0"))));
            try
            {
                Assert.True(Volume.GetSSWEncSts('c', out VolEncryptStatus status, true));
                Assert.Equal(VolEncryptStatus.Protected, status);
                Assert.Equal(VolEnecryptionType.ENC_BITLOCKER, Volume.GetEncryptType('C'));
            }
            finally
            {
                StopServing(copy);
            }
        }

        [Fact]
        public void GetLogicalDiskID_GivesTheDrivesOfTheVolumeName()
        {
            Assert.Equal(new[] { "C:" }, Drive_Utilities.GetLogicalDiskID("Windows"));
            Assert.Empty(Drive_Utilities.GetLogicalDiskID("NOSUCH"));
        }

        [Fact]
        public void GetDiskDriveModel_FollowsTheLogicalDiskThroughItsPartitionToTheDisk()
        {
            Assert.Equal("SED SSD 1TB", Drive_Utilities.GetDiskDriveModel("d:"));
            Assert.Equal(string.Empty, Drive_Utilities.GetDiskDriveModel("Z:"));
        }

        [Fact]
        public void UsbInsertionWatcher_CallsItsListenerOnceWhenAUsbHubArrives()
        {
            string copy = ServeChangedMachine(machine => { });
            int calls = 0;
            EventArrivedEventHandler listener = (sender, e) => Interlocked.Increment(ref calls);
            ManagementEventWatcher watcher = Drive_Utilities.CreateUsbDeviceInsertionWatcher();
            try
            {
                Drive_Utilities.SubscribeToWmiEventWatcher(listener, watcher);
                AddInstance(copy, "Win32_PnPEntity", @"PCI\VEN_10EC&DEV_8168\01");
                Thread.Sleep(2000);
                Assert.Equal(0, calls);

                AddInstance(copy, "Win32_USBHub", @"USB\ROOT_HUB30\4&2A9E1C1B&0&0");
                Thread.Sleep(2000);
                Assert.Equal(1, calls);
            }
            finally
            {
                Drive_Utilities.DisposeWmiEventWatcher(ref watcher);
                StopServing(copy);
            }
        }

        // a device arrives: its instance joins the repository in one step
        private static void AddInstance(string repository, string className, string deviceId)
        {
            XDocument machine = XDocument.Load(repository);
            machine.Root.Add(new XElement("instance", new XAttribute("namespace", @"root\cimv2"), new XAttribute("class", className),
                new XElement("property", new XAttribute("name", "DeviceID"), new XAttribute("type", "string"), new XAttribute("key", "true"), deviceId)));
            machine.Save(repository + ".new");
            File.Replace(repository + ".new", repository, null);
        }

        // a changed copy of the machine serves WMI until StopServing
        private static string ServeChangedMachine(Action<XElement> change)
        {
            string copy = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N") + ".xml");
            XDocument machine = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "wmi-machine.xml"));
            change(machine.Root);
            machine.Save(copy);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", copy);
            return copy;
        }

        private static void StopServing(string copy)
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "wmi-machine.xml"));
            File.Delete(copy);
        }

        private static XElement Instance(string ns, string className, params XElement[] properties)
        {
            return new XElement("instance", new XAttribute("namespace", ns), new XAttribute("class", className), properties);
        }

        // no type: a null value
        private static XElement Prop(string name, string type, string value)
        {
            return new XElement("property", new XAttribute("name", name), type == null ? null : new XAttribute("type", type), value);
        }

        [Fact]
        public void GetBIOSVersion_GivesTheSmbiosBiosVersion()
        {
            Assert.Equal("1.18.0", HardwareInfo.GetBIOSVersion());
        }

        [Fact]
        public void GetBIOSVersion_IsNullWhenTheBiosHoldsNoVersion()
        {
            string copy = ServeChangedMachine(machine => machine.Descendants("property").First(p => (string)p.Attribute("name") == "SMBIOSBIOSVersion")
                .ReplaceWith(Prop("SMBIOSBIOSVersion", null, null)));
            // the class reads the version once: a domain of its own reads it again
            AppDomain domain = AppDomain.CreateDomain("bios", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(() => Assert.Null(HardwareInfo.GetBIOSVersion()));
            }
            finally
            {
                AppDomain.Unload(domain);
                StopServing(copy);
            }
        }

        [Fact]
        public void GetAllDeviceInfo_ListsEachPnpDeviceWithItsHardwareIds()
        {
            List<DevInfo> devices = HardwareInfo.GetAllDeviceInfo();

            Assert.Equal(new[] { "Intel(R) Wi-Fi 6 AX201 160MHz", "Beep" }, devices.Select(d => d.Name));
            Assert.Equal(@"[PCI\VEN_8086&DEV_A0F0&SUBSYS_00748086&REV_20] [PCI\VEN_8086&DEV_A0F0] ", devices[0].HardwareID);
            Assert.Null(devices[1].HardwareID);
            Assert.Equal("Netwtw10", devices[0].Service);
        }

        [Fact]
        public void Battery_IsPresentWithItsChargeAndStatus()
        {
            Assert.True(OSUtilities.isBatteryPresent());
            Assert.Equal(87, OSUtilities.getBatteryRemaining());
            Assert.Equal(OSUtilities.BatteryStatus.AcConnected, OSUtilities.GetBatteryStatus());
            Assert.True(OSUtilities.IsPowerAcConnected());
        }

        [Fact]
        public void SetBootToDSP_PutsTheSupportLoaderInTheBootSequence()
        {
            Assert.True(OSUtilities.SetBootToDSP());
        }

        [Fact]
        public void ChangeStartType_IsTrueOnlyWhenTheServiceTakesTheMode()
        {
            Assert.True(ServiceHelper.ChangeStartType("SupportAssistAgent", ServiceHelper.StartTypeAuto));
            Assert.False(ServiceHelper.ChangeStartType("SupportAssistAgent", "Boot"));
        }

        [Fact]
        public void GetCurrentOSVersion_ReadsTheVersionValuesAndZeroForAMissingOne()
        {
            const string windowsNt = @"SOFTWARE\Microsoft\Windows NT";
            bool existed = LocalMachine.OpenSubKey(windowsNt) != null;
            using (RegistryKey key = LocalMachine.CreateSubKey(windowsNt + @"\CurrentVersion"))
            {
                key.SetValue("ProductName", "Windows 10 Pro");
                key.SetValue("CurrentBuildNumber", "19045");
                key.SetValue("CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
                key.SetValue("UBR", 4291, RegistryValueKind.DWord);
            }
            try
            {
                HardwareInfo.SystemVersion version = HardwareInfo.GetCurrentOSVersion();

                Assert.Equal(new[] { "Windows 10 Pro", "19045", "10", "4291", "0" },
                    new[] { version.ProductName, version.CurrentBuildNumber, version.CurrentMajorVersionNumber, version.UBR, version.EditionID });
            }
            finally
            {
                if (!existed)
                {
                    LocalMachine.DeleteSubKeyTree(windowsNt, false);
                }
            }
        }

        [Fact]
        public void GetMainOSVersion_IsEmptyWhenTheMainOSHiveIsNotFound()
        {
            HardwareInfo.SystemVersion version = HardwareInfo.GetMainOSVersion();

            Assert.Equal(new[] { "", "", "" }, new[] { version.ProductName, version.CurrentBuildNumber, version.EditionID });
        }

        [Fact]
        public void GetScreenResolution_GivesTheBoundsOfTheScreen()
        {
            // xvfb-run's one screen
            Assert.Equal(new[] { new Rectangle(0, 0, 1280, 1024) }, HardwareInfo.GetScreenResolution());
        }

        [Fact]
        public void IsRemovableDriver_IsTrueForTheVolumeOfAUsbDisk()
        {
            List<Volume> volumes = Drive_Utilities.findAllVolumes();

            Assert.Equal(new[] { "C:", "D:", "E:" }, volumes.Select(v => v.logicalDrive));
            Assert.Equal(new[] { false, false, true }, volumes.Select(v => Drive_Utilities.IsRemovableDriver(v)));
        }

        [Fact]
        public void IsRemovableDriver_FindsTheDiskOfABlankSerialByItsIndex()
        {
            string copy = ServeChangedMachine(machine =>
            {
                foreach (XElement serial in machine.Descendants("property").Where(p => (string)p.Attribute("name") == "SerialNumber"))
                {
                    serial.Value = string.Empty;
                }
                machine.Elements("instance").First(i => (string)i.Attribute("class") == "MSFT_PhysicalDisk").AddBeforeSelf(Instance(@"ROOT\Microsoft\Windows\Storage", "MSFT_PhysicalDisk",
                    Prop("ObjectId", "string", "PD:0"), Prop("DeviceID", "string", "0"), Prop("SerialNumber", "string", ""), Prop("BusType", "ushort", "11")));
            });
            try
            {
                Assert.True(Drive_Utilities.IsRemovableDriver(Drive_Utilities.findAllVolumes().Single(v => v.logicalDrive == "E:")));
            }
            finally
            {
                StopServing(copy);
            }
        }

        [Fact]
        public void FindHDD_FindsAFixedDriveThatIsNeitherBootNorRemovable()
        {
            // the drives here are mount points ("/"), which no volume letter of the machine names
            Assert.True(Drive_Utilities.FindHDD());
        }

        [Fact]
        public void IsReadOnly_FollowsTheDriveLetterToItsDisk()
        {
            Assert.True(Drive_Utilities.IsReadOnly(@"E:\"));
            Assert.False(Drive_Utilities.IsReadOnly(@"C:\"));
        }

        [Fact]
        public void VolumeSNtoVolumeLabel_GivesTheDriveOfTheSerialNumber()
        {
            Assert.Equal("E:", Drive_Utilities.VolumeSNtoVolumeLabel("6e21b04a"));
            Assert.Equal(string.Empty, Drive_Utilities.VolumeSNtoVolumeLabel("00000000"));
        }

        [Fact]
        public void CompareOSVersionWithoutRevision_IgnoresOnlyTheRevision()
        {
            Assert.True(OSUtilities.CompareOSVersionWithoutRevision("10.0.19045.4291", "10.0.19045.1"));
            Assert.False(OSUtilities.CompareOSVersionWithoutRevision("10.0.19045.4291", "10.0.22631.4291"));
        }

        [Fact]
        public void CompareOSVersionWithoutRevision_ComparesTextThatIsNoVersionAsIs()
        {
            Assert.True(OSUtilities.CompareOSVersionWithoutRevision("Unknown", "Unknown"));
            Assert.False(OSUtilities.CompareOSVersionWithoutRevision("10.0.19045", "Unknown"));
        }

        [Fact]
        public void UninstallAgentFunc_RunsTheCachedInstallerToUninstall()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string installer = Path.Combine(dir, "SupportAssistRemediation.exe");
            Directory.CreateDirectory(dir);
            File.WriteAllText(installer, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            Process.Start("chmod", "+x \"" + installer + "\"").WaitForExit();
            RegisterAgent(installer);
            try
            {
                Process uninstall = ServiceHelper.UninstallAgentFunc();
                uninstall.WaitForExit();

                Assert.StartsWith("/uninstall /quiet /Log ", File.ReadAllText(installer + ".args"));
            }
            finally
            {
                LocalMachine.DeleteSubKeyTree(AgentUninstallKey, false);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UninstallAgentFunc_WithoutTheCachedInstaller_DropsTheEntryAndUninstallsTheProduct()
        {
            RegisterAgent(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "SupportAssistRemediation.exe"));
            try
            {
                Assert.Null(ServiceHelper.UninstallAgentFunc());
                Assert.Null(LocalMachine.OpenSubKey(AgentUninstallKey));
            }
            finally
            {
                LocalMachine.DeleteSubKeyTree(AgentUninstallKey, false);
            }
        }
    }
}
