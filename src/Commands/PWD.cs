using System;

namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Receive the current working directory
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class PWD : FtpCommand
    {
        public PWD()
            : base("PWD", new FtpCodes[] { FtpCodes.PathNameCreated })
        {
            CurrentDirectory = string.Empty;
        }

        /// <summary>
        /// Ges the current directory that the FTP server is in.
        /// </summary>
        public string CurrentDirectory { get; internal set; }

        /// <summary>
        /// Called when [parse].
        /// </summary>
        /// <param name="reply">The reply.</param>
        protected override void OnParse(FtpReply reply)
        {
            // Splitting on quotes with empty entries dropped makes the first piece the quoted path
            // in a 257 reply; a reply with no text at all would make dirs[0] throw.
            string[] dirs = reply.Message.Split(
                new char[] { '"' }, 
                StringSplitOptions.RemoveEmptyEntries);
            CurrentDirectory = dirs[0]; // "/" for BSD based systems otherwise it is "directory" on NT
            base.OnParse(reply);
        }
    }
}
