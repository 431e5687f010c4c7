namespace utilities
{
    /// <summary>
    /// What to do with an item that fails while zipping or unzipping.
    /// </summary>
    public enum ZipItemErrorAction
    {
        /// <summary>
        /// Ignore is 0, so the default value skips the item.
        /// </summary>
        Ignore,
        Abort,
        Retry
    }
}
