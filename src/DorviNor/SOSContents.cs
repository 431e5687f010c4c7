namespace DorviNor
{
    /// <summary>
    /// The const is compiled into its callers, so changing it needs them rebuilt.
    /// </summary>
    public static class SOSContents
    {
        /// <summary>
        /// The local account created for the SOS when no name is given.
        /// </summary>
        public const string SOSLocalUserName = "SOSUser";
    }
}
