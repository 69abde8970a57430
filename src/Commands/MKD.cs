namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Make Directory
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class MKD : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MKD"/> class.
        /// </summary>
        /// <param name="directory">The directory to make.</param>
        public MKD(string directory)
            : base("MKD", new FtpCodes[] { FtpCodes.PathNameCreated })
        {
            m_Parameters = directory;
        }
    }
}
