namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Create your own command.
    /// </summary>
    /// <seealso cref="FtpDataCommand" />
    internal sealed class Custom : FtpDataCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Custom"/> class.
        /// </summary>
        /// <param name="strCommand">The command.</param>
        public Custom(string strCommand, FtpDataType dataDirection, params FtpCodes[] codesExpectedResults)
            : base(strCommand, dataDirection, codesExpectedResults)
        { }

        /// <summary>
        /// A command without a direction opens no data connection.
        /// </summary>
        public Custom(string strCommand, params FtpCodes[] codesExpectedResults)
            : base(strCommand, FtpDataType.None, codesExpectedResults)
        { }
    }
}
