namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Rename To
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class RNTO : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RNTO"/> class.
        /// </summary>
        /// <param name="path">The new path.</param>
        public RNTO(string path)
            : base("RNTO", new FtpCodes[] { FtpCodes.RequestedFileActionOK })
        {
            m_Parameters = path;
        }
    }
}
