namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Protection Buffer Size
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class PBSZ : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PBSZ"/> class.
        /// </summary>
        /// <param name="size">The buffer size; 0 over TLS.</param>
        public PBSZ(int size)
            : base("PBSZ", new FtpCodes[] { FtpCodes.CommandOK })
        {
            m_Parameters = size.ToString();
        }
    }
}
