using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using SoltaDor;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    // The machine is Data/wmi-machine.xml, served through the WMI stand-in.
    public class WmiJobsTests
    {
        private const string DspVolumeGuid = "3b8a0f1e-0005-4c1a-9d2e-5f6a7b8c9d05";

        public WmiJobsTests()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "wmi-machine.xml"));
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
        public void UsbInsertionWatcher_IsCreatedStartedAndDisposed()
        {
            ManagementEventWatcher watcher = Drive_Utilities.CreateUsbDeviceInsertionWatcher();
            EventArrivedEventHandler listener = (sender, e) => { };

            Assert.Equal("select * from __InstanceCreationEvent within 1 where TargetInstance ISA 'Win32_USBHub'", watcher.Query.QueryString);
            Drive_Utilities.SubscribeToWmiEventWatcher(listener, watcher);
            Drive_Utilities.UnsubscribeFromWmiEventWatcher(listener, watcher);
            Drive_Utilities.DisposeWmiEventWatcher(ref watcher);
            Assert.Null(watcher);
        }

        [Fact]
        public void GetBIOSVersion_GivesTheSmbiosBiosVersion()
        {
            Assert.Equal("1.18.0", HardwareInfo.GetBIOSVersion());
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
    }
}
