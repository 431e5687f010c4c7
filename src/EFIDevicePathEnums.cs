namespace utilities
{
    /// <summary>
    /// UEFI device path node types.
    /// </summary>
    public enum EFIDevicePathTypeEnum : byte
    {
        /// <summary>
        /// These values equal the type bytes that the GetBytes methods write, so keep the two in
        /// step.
        /// </summary>
        HarderWareDevicePath = 0x01,
        ACPIDevicePat = 0x02,
        MessagingDevicePathType = 0x03,
        MediaDevicePathType = 0x04,
        BIOSBootSpecificationDevicePathType = 0x05,
        EndofHardwareDevicePath = 0x7F
    }

    /// <summary>
    /// UEFI media device path subtypes.
    /// </summary>
    public enum EFIMediaSubTypeEnum : byte
    {
        HardDrive = 0x01,
        FilePath = 0x04
    }
}
