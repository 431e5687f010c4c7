namespace utilities
{
    /// <summary>
    /// Win32_EncryptableVolume ProtectionStatus, and Error when it could not be read.
    /// </summary>
    public enum VolEncryptStatus
    {
        Unprotected = 0,
        Protected = 1,
        /// <summary>
        /// IsEncrypted counts Unknown as encrypted, the same as Protected.
        /// </summary>
        Unknown = 2,
        Error = -1
    }

    public enum VolEnecryptionType
    {
        ENC_NONE,
        ENC_BITLOCKER,
        ENC_HW,
        ENC_DDPE,
        ENC_OTHER
    }
}
