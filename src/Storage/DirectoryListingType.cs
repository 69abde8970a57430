namespace Valmebex.Communications.FTP.Storage
{
    /// <summary>
    /// Command used to list a directory.
    /// </summary>
    public enum DirectoryListingType : int
    {
        /// <summary>
        /// Unknown is zero, so this is the default value of an uninitialised field.
        /// </summary>
        Unknown = 0,
        LIST = 1,
        MLSD = 2,
    }
}
