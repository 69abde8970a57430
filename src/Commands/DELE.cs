namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Delete a file
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class DELE : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DELE"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public DELE(string filePath)
            : base("DELE", new FtpCodes[] { FtpCodes.RequestedFileActionOK })
        {
            m_Parameters = filePath;
        }
    }
}
