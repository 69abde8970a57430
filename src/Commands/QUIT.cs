namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// End the session
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class QUIT : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QUIT"/> class.
        /// </summary>
        public QUIT()
            : base("QUIT", new FtpCodes[] { FtpCodes.ServiceClosingControlConnection })
        { }
    }
}
