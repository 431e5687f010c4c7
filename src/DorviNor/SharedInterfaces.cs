namespace DorviNor
{
    /// <summary>
    /// Defines enumerated values representing the status of the dignostics after Bootup SOS
    /// </summary>
    public enum DiagResultStatus
    {
        /// <summary>
        /// Pass is 0, so a default-initialised value reads as Pass.
        /// </summary>
        Pass = 0,
        Fail = 1
    }
}
