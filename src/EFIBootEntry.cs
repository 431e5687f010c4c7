/*
 * Models UEFI boot option entries and device path nodes, and converts them to and from raw bytes.
 * ParseBuffer reads a little-endian buffer in this order: a 32-bit attributes value, a 16-bit file
 * path list length, then a NUL-terminated UTF-16 description. It returns null when the buffer
 * cannot hold the first two fields. Each GetBytes method goes the other way: it allocates Len
 * bytes and writes a one-byte type code and a one-byte subtype code mapped from the enums, then
 * Len itself, then a node-specific payload. Len must be set large enough for that payload before
 * GetBytes is called, because CopyTo throws when the destination is too short.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace utilities
{
    public class EFIBootEntry{
        public uint Attributes;
        public ushort FilePathListLength;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Description;
		public EfiDeviceFilePathProtocol OSDevicePath;
        public UInt16 Id;
        public Byte[] FilePathList;
        public Byte[] OptionalData;
        /// <summary>
        /// Only the first lenght bytes of buffer are visible to the reader, and every read is
        /// checked against lenght first. For example, lenght 5 passes the 4-byte attributes check
        /// but fails the 6-byte check, so the method returns null.
        /// </summary>
        static public EFIBootEntry ParseBuffer(Byte[] buffer, int lenght)
        {
            EFIBootEntry entry = new EFIBootEntry();
 
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer, 0, lenght)))
            {
                // i holds the end offset of the field about to be read, so comparing it with
                // lenght prevents reading past the slice.
                int i = 4;
                if (lenght < i) return null;
                entry.Attributes = reader.ReadUInt32();
 
                i += 2;
                if (lenght < i) return null;
                entry.FilePathListLength = reader.ReadUInt16();

                StringBuilder str = new StringBuilder();
                // Stops at a NUL code unit or when fewer than two bytes remain. With lenght 11,
                // the reads end at offsets 8 and 10, then 12 exceeds 11, so two characters are
                // read and the odd last byte is ignored.
                while (true)
                {
                    i += 2;
                    if (lenght < i) break;
                    ushort wChar = reader.ReadUInt16();
                    if (wChar == 0x00) break;
                    // Each UTF-16 code unit is appended unchanged, so surrogate pairs reassemble
                    // correctly in the resulting string.
                    str.Append(Convert.ToChar(wChar));
                }
                entry.Description = str.ToString();

                    // An entry is returned even when the description ended because the buffer ran
                    // out rather than at a terminator.
                    return entry;
            }
        }
    }

    public class EFIDevicePathInfo
    {
		public EFIDevicePathTypeEnum Type;
		public EFIMediaSubTypeEnum SubType;
		public UInt16 Len;
        public HardDriveMediaDevicePath HardDevicePath;
        public UInt32 PartitionNumber;
        public byte[] PartitionStart = new byte[8];
        public byte[] PartitionSize = new byte[8];
        public byte[] PartitionSignature = new byte[16];
        public byte[] PartitionFormat = new byte[1];
        public byte[] SignatureType = new byte[1];
        public byte[] dpend;

		public byte[] GetBytes()
		{
			// Len must cover the 4-byte header plus the payload; with the default array sizes that
			// is 4 + 4 + 8 + 8 + 16 + 1 + 1 = 42 bytes.
			Byte[] buf = new Byte[Len];
			Byte[] tmpBuf = null;		

			// The end-of-path type and any unlisted type both map to 0x7F.
			Byte b = 0x7f;
			switch (Type)
			{
				case EFIDevicePathTypeEnum.HarderWareDevicePath:
					b = 0x01;
					break;
				case EFIDevicePathTypeEnum.ACPIDevicePat:
					b = 0x02;
					break;
				case EFIDevicePathTypeEnum.MessagingDevicePathType:
					b = 0x03;
					break;
				case EFIDevicePathTypeEnum.MediaDevicePathType:
					b = 0x04;
					break;
				case EFIDevicePathTypeEnum.BIOSBootSpecificationDevicePathType:
					b = 0x05;
					break;
				case EFIDevicePathTypeEnum.EndofHardwareDevicePath:
				default:
					b = 0x7f;
					break;
			}
			buf[0] = b;

			int offset = 1;
			// Only HardDrive (0x01) and FilePath (0x04) have codes; every other subtype is written
			// as 0xFF.
			b = 0xff;
			switch (SubType)
			{
				case EFIMediaSubTypeEnum.HardDrive:
					b = 0x01;
					break;
				case EFIMediaSubTypeEnum.FilePath:
					b = 0x04;
					break;
			}
			buf[1] = b;


			offset = 2;
			// BitConverter uses machine byte order, which is little-endian on x86 and x64.
			tmpBuf = BitConverter.GetBytes(Len);
			tmpBuf.CopyTo(buf, offset);

			offset += tmpBuf.Length;
			// The partition number occupies bytes 4 to 7.
			tmpBuf = BitConverter.GetBytes(HardDevicePath.PartitionNumber);
			tmpBuf.CopyTo(buf, offset);

			offset += tmpBuf.Length;
        	// Each offset advances by the source array's actual length; with default sizes, start
        	// lands at 8, size at 24, signature at 40, format at 56 and signature type at 57.
        	tmpBuf = new byte[HardDevicePath.PartitionStart.Length];
         	HardDevicePath.PartitionStart.CopyTo(tmpBuf,0);
			tmpBuf.CopyTo(buf, offset);

			offset += tmpBuf.Length;
            tmpBuf = new byte[HardDevicePath.PartitionSize.Length];
            HardDevicePath.PartitionSize.CopyTo(tmpBuf, 0);
			tmpBuf.CopyTo(buf, offset);

			offset += tmpBuf.Length;
			tmpBuf = new byte[HardDevicePath.PartitionSignature.Length];
			HardDevicePath.PartitionSignature.CopyTo(tmpBuf, 0);
			tmpBuf.CopyTo(buf, offset);

			offset += tmpBuf.Length;
			tmpBuf = new byte[HardDevicePath.PartitionFormat.Length];
			HardDevicePath.PartitionFormat.CopyTo(tmpBuf, 0);
			tmpBuf.CopyTo(buf, offset);

			offset += tmpBuf.Length;
			// SignatureType is copied into the scratch buffer from the format step, which is one
			// byte with the defaults.
			HardDevicePath.SignatureType.CopyTo(tmpBuf, 0);
			tmpBuf.CopyTo(buf, offset);

			offset += tmpBuf.Length;

			// Any bytes of buf beyond the written payload remain zero.
			return buf;
		}
    }

    public class EfiDeviceFilePathProtocol{
        public EFIDevicePathTypeEnum Type;
        public EFIMediaSubTypeEnum SubType;
        public UInt16 Len;
        public string PathName;
        public byte[] dpend;
 
        const Byte UEFI_DEVICE_PATH_TYPE_01 = 0x01;		//HARDWARE
        const Byte UEFI_DEVICE_PATH_TYPE_02 = 0x02;		//ACPI
        const Byte UEFI_DEVICE_PATH_TYPE_03 = 0x03;		//MESSAGING
        const Byte UEFI_DEVICE_PATH_TYPE_04 = 0x04;		//MEDIA
        const Byte UEFI_DEVICE_PATH_TYPE_05 = 0x05;		//BIOS BOOT SPECIFICATION
        const Byte UEFI_DEVICE_PATH_TYPE_7F = 0x7F;		//END OF HARDWARE DEVICE PATH

        const Byte UEFI_DEVICE_PATH_SUB_TYPE_01 = 0x01; //Hard Drive
        const Byte UEFI_DEVICE_PATH_SUB_TYPE_02 = 0x02; //CD-ROM
        const Byte UEFI_DEVICE_PATH_SUB_TYPE_03 = 0x03;
        const Byte UEFI_DEVICE_PATH_SUB_TYPE_04 = 0x04;
        const Byte UEFI_DEVICE_PATH_SUB_TYPE_05 = 0x05;
        const Byte UEFI_DEVICE_PATH_SUB_TYPE_06 = 0x06;
        const Byte UEFI_DEVICE_PATH_SUB_TYPE_07 = 0x07;
        const Byte UEFI_DEVICE_PATH_SUB_TYPE_08 = 0x08;
        const Byte UEFI_DEVICE_PATH_SUB_TYPE_09 = 0x09;
        const Byte UEFI_DEVICE_PATH_SUB_TYPE_FF = 0xFF; //End of Hardware Device Path

		public byte[] GetBytes()
		{
			// Len must be at least 4 + 2 × PathName.Length. A 10-character name needs 24, and Len
			// 26 leaves two trailing zero bytes that act as a NUL character.
			Byte[] buf = new Byte[Len];
			Byte[] tmpBuf = null;		

			// Only the ACPI and Media types get their own codes; every other type falls back to
			// 0x7F.
			Byte b = 0x7f;
			switch (Type)
			{
				case EFIDevicePathTypeEnum.ACPIDevicePat:
					b = UEFI_DEVICE_PATH_TYPE_02;
					break;
				case EFIDevicePathTypeEnum.MediaDevicePathType:
					b = UEFI_DEVICE_PATH_TYPE_04;
					break;
			}
			buf[0] = b;

			int offset = 1;
			b = 0xff;
			switch (SubType)
			{
				case EFIMediaSubTypeEnum.HardDrive:
					b = UEFI_DEVICE_PATH_SUB_TYPE_01;
					break;
				case EFIMediaSubTypeEnum.FilePath:
					b = UEFI_DEVICE_PATH_SUB_TYPE_04;
					break;
			}
			buf[1] = b;


			offset = 2;
			tmpBuf = BitConverter.GetBytes(Len);
			tmpBuf.CopyTo(buf, 2);
			offset += tmpBuf.Length;

			// A null or empty PathName produces only the 4-byte header.
			if (!string.IsNullOrEmpty(PathName))
			{
				tmpBuf = Encoding.Unicode.GetBytes(PathName);
				tmpBuf.CopyTo(buf, offset);
				offset += tmpBuf.Length;
			}
			return buf;
		}
    }
}
