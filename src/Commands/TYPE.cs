namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Set the transfer type
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class TYPE : FtpCommand
    {
        /// <summary>
        /// Transfer types.
        /// </summary>
        public enum TransferProtocol
        {
            /// <summary>
            /// Image: binary transfer.
            /// </summary>
            I,
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TYPE"/> class.
        /// </summary>
        /// <param name="protocol">The transfer type.</param>
        public TYPE(TransferProtocol protocol)
            : base("TYPE", new FtpCodes[] { FtpCodes.CommandOK })
        {
            m_Parameters = protocol.ToString();
        }
    }
}
