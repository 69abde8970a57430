namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Remove Directory
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class RMD : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RMD"/> class.
        /// </summary>
        /// <param name="directory">The directory to remove.</param>
        public RMD(string directory)
            : base("RMD", new FtpCodes[] { FtpCodes.RequestedFileActionOK })
        {
            m_Parameters = directory;
        }
    }
}
