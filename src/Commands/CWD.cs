namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Change Working Directory
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class CWD : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CWD"/> class.
        /// </summary>
        /// <param name="directory">The new working directory.</param>
        public CWD(string directory)
            : base("CWD", new FtpCodes[] { FtpCodes.RequestedFileActionOK })
        {
            m_Parameters = directory;
        }
    }
}
