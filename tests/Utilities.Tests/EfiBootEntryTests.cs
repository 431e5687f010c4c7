using System;
using System.Linq;
using System.Text;
using utilities;
using Xunit;

namespace Utilities.Tests
{
    /// <summary>
    /// Builds EFI load options and device path nodes by hand and checks parsing and serialization
    /// byte by byte.
    /// </summary>
    public class EfiBootEntryTests
    {
        // EFI_LOAD_OPTION: Attributes (UINT32), FilePathListLength (UINT16), Description (UTF-16, NUL-ended), FilePathList, OptionalData.
        private static byte[] LoadOption(uint attributes, ushort pathLength, string description, bool terminate, byte[] rest)
        {
            // Encoding.Unicode is little-endian UTF-16. With terminate false there is no NUL, so a
            // test can show that parsing stops at the given length.
            byte[] text = Encoding.Unicode.GetBytes(terminate ? description + "\0" : description);
            // BitConverter uses host byte order, so these expectations assume a little-endian
            // host. For example, attributes 1 gives 01 00 00 00 and path length 0x74 gives 74 00.
            return BitConverter.GetBytes(attributes).Concat(BitConverter.GetBytes(pathLength)).Concat(text).Concat(rest).ToArray();
        }

        [Fact]
        public void ParseBuffer_ReadsAttributesPathLengthAndDescription()
        {
            // The trailing bytes stand in the file path list position and must not leak into the
            // description.
            byte[] option = LoadOption(0x00000001, 0x74, "Windows Boot Manager", true, new byte[] { 0x04, 0x01, 0x2A, 0x00 });

            EFIBootEntry entry = EFIBootEntry.ParseBuffer(option, option.Length);

            Assert.Equal(1u, entry.Attributes);
            Assert.Equal(0x74, entry.FilePathListLength);
            Assert.Equal("Windows Boot Manager", entry.Description);
        }

        [Fact]
        public void ParseBuffer_StopsTheDescriptionAtTheGivenLength_AndRejectsTooShortBuffers()
        {
            byte[] option = LoadOption(0x00000009, 0x10, "ESP", false, new byte[0]);

            // Two bytes less cuts off the last UTF-16 unit, leaving "ES".
            Assert.Equal("ES", EFIBootEntry.ParseBuffer(option, option.Length - 2).Description);
            Assert.Equal("ESP", EFIBootEntry.ParseBuffer(option, option.Length).Description);
            // Buffers shorter than the 6-byte header (4 attribute bytes and 2 length bytes) give
            // null.
            Assert.Null(EFIBootEntry.ParseBuffer(option, 3));
            Assert.Null(EFIBootEntry.ParseBuffer(option, 5));
        }

        [Fact]
        public void HardDrivePath_GetBytes_GivesTheMediaDevicePathNode()
        {
            Guid signature = Guid.NewGuid();
            var path = new EFIDevicePathInfo
            {
                Type = EFIDevicePathTypeEnum.MediaDevicePathType,
                SubType = EFIMediaSubTypeEnum.HardDrive,
                Len = 42,
                HardDevicePath = new HardDriveMediaDevicePath
                {
                    PartitionNumber = 2,
                    PartitionStart = BitConverter.GetBytes(2048UL),
                    PartitionSize = BitConverter.GetBytes(532480UL),
                    PartitionSignature = signature.ToByteArray(),
                    PartitionFormat = new byte[] { 0x02 },
                    SignatureType = new byte[] { 0x02 },
                },
            };

            // The node is 4+4+8+8+16+1+1 = 42 bytes: type 4, subtype 1, the length as UINT16, the
            // partition number as UINT32, start and size as UINT64, the signature, then format and
            // signature type.
            byte[] expected = new byte[] { 0x04, 0x01, 42, 0, 2, 0, 0, 0 }
                .Concat(BitConverter.GetBytes(2048UL)).Concat(BitConverter.GetBytes(532480UL))
                .Concat(signature.ToByteArray()).Concat(new byte[] { 0x02, 0x02 }).ToArray();
            Assert.Equal(expected, path.GetBytes());
        }

        [Fact]
        public void FilePath_GetBytes_GivesTypeSubTypeLengthAndUtf16Path()
        {
            const string file = @"\EFI\Torritix\boot.efi";
            // Len counts the 4-byte header plus the UTF-16 path with its NUL: 4 + (22 + 1) * 2 =
            // 50.
            var path = new EfiDeviceFilePathProtocol
            {
                Type = EFIDevicePathTypeEnum.MediaDevicePathType,
                SubType = EFIMediaSubTypeEnum.FilePath,
                Len = (ushort)(4 + (file.Length + 1) * 2),
                PathName = file,
            };

            byte[] bytes = path.GetBytes();

            // Subtype 4 marks a file path node. Len fits in one byte here, so the high length byte
            // is 0.
            Assert.Equal(new byte[] { 0x04, 0x04, (byte)path.Len, 0 }, bytes.Take(4));
            Assert.Equal(file + "\0", Encoding.Unicode.GetString(bytes, 4, bytes.Length - 4));
        }

        [Fact]
        public void FilePath_GetBytes_MarksOtherTypesAsEndNodes()
        {
            // An end node writes 7F FF and its 4-byte length, even though SubType is left unset.
            var end = new EfiDeviceFilePathProtocol { Type = EFIDevicePathTypeEnum.EndofHardwareDevicePath, Len = 4 };

            Assert.Equal(new byte[] { 0x7F, 0xFF, 4, 0 }, end.GetBytes());
        }

        [Fact]
        public void DevicePath_GetBytes_GivesTheFilePathSubType04()
        {
            var path = new EFIDevicePathInfo { Type = EFIDevicePathTypeEnum.MediaDevicePathType, SubType = EFIMediaSubTypeEnum.FilePath, Len = 42, HardDevicePath = new HardDriveMediaDevicePath() };

            // With the FilePath subtype, EFIDevicePathInfo writes subtype 04, not the hard drive
            // subtype 01.
            Assert.Equal(0x04, path.GetBytes()[1]);
        }
    }
}
