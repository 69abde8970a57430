namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// A command that transfers data over a data connection.
    /// </summary>
    /// <seealso cref="FtpCommand" />
    public abstract class FtpDataCommand : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FtpDataCommand"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="dataDirection">The direction of the data.</param>
        /// <param name="expectedCodes">The reply codes that mean success.</param>
        protected FtpDataCommand(string command, FtpDataType dataDirection, FtpCodes[] expectedCodes)
            : base(command, expectedCodes)
        {
            DataDirection = dataDirection;
        }

        /// <summary>
        /// Gets the direction of the data.
        /// </summary>
        public FtpDataType DataDirection { get; private set; }
    }
}
