namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Data Channel Protection Level
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class PROT : FtpCommand
    {
        /// <summary>
        /// Protection levels of the data channel.
        /// </summary>
        public enum ProtectionLevel
        {
            /// <summary>
            /// Private: data connections are secured.
            /// </summary>
            P,
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PROT"/> class.
        /// </summary>
        /// <param name="level">The protection level.</param>
        public PROT(ProtectionLevel level)
            : base("PROT", new FtpCodes[] { FtpCodes.CommandOK })
        {
            m_Parameters = level.ToString();
        }
    }
}
