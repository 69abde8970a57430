namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Send User Name
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class USER : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="USER"/> class.
        /// </summary>
        /// <param name="userName">The user name.</param>
        public USER(string userName)
            : base("USER", new FtpCodes[] { FtpCodes.UserNameOK, FtpCodes.UserLoggedIn })
        {
            m_Parameters = userName;
        }

        /// <summary>
        /// Gets whether the server asked for a password.
        /// </summary>
        public bool IsPasswordRequired { get; private set; }

        protected override void OnParse(FtpReply reply)
        {
            // 331 asks for a password; 230 means logged in without one.
            IsPasswordRequired = reply.Code == FtpCodes.UserNameOK;
            base.OnParse(reply);
        }
    }
}
