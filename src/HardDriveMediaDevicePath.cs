/*
 * Holds a partition's disk and partition indexes plus fixed-size byte arrays for start, size,
 * signature, format and signature type, which EFIDevicePathInfo.GetBytes copies in that order.
 */
using System;

namespace utilities
{
    public class HardDriveMediaDevicePath
    {
        public int DiskIndex;
        public int PartIndex;
        public UInt32 PartitionNumber;
        public byte[] PartitionStart = new byte[8];
        public byte[] PartitionSize = new byte[8];
        public byte[] PartitionSignature = new byte[16];
        public byte[] PartitionFormat = new byte[1];
        public byte[] SignatureType = new byte[1];
        public Int32 PartitionStyle;
        public bool SignatureTypeExisted;
    }
}
