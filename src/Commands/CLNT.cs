namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Send the client name
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class CLNT : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CLNT"/> class.
        /// </summary>
        /// <param name="clientName">The client name.</param>
        public CLNT(string clientName)
            : base("CLNT", new FtpCodes[] { FtpCodes.CommandOK })
        {
            m_Parameters = clientName;
        }
    }
}
