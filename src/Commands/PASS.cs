namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Send Password
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class PASS : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PASS"/> class.
        /// </summary>
        /// <param name="password">The password.</param>
        public PASS(string password) : base("PASS", new FtpCodes[] { FtpCodes.UserLoggedIn })
        {
            // The password is stored as the command parameter, so it is sent as plain text over an
            // unsecured session.
            Password = password;
        }

        /// <summary>
        /// Sets the pass.
        /// </summary>
        public string Password { get { return m_Parameters; } private set { m_Parameters = value; } }
    }
}
