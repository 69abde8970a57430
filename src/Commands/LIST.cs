namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// List a directory
    /// </summary>
    /// <seealso cref="FtpDataCommand" />
    internal sealed class LIST : FtpDataCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LIST"/> class.
        /// </summary>
        /// <param name="directory">The directory; empty lists the working directory.</param>
        public LIST(string directory)
            : base("LIST", FtpDataType.Read, new FtpCodes[]
                {
                    FtpCodes.FileStatusOK,
                    FtpCodes.DataConnectionAlreadyOpen
                })
        {
            m_Parameters = directory;
        }
    }
}
