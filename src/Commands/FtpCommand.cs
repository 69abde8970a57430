using System;
using System.Linq;

namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// A command sent over the control connection.
    /// </summary>
    public abstract class FtpCommand
    {
        /// <summary>
        /// The command word.
        /// </summary>
        private readonly string m_Command;

        /// <summary>
        /// The reply codes that mean success.
        /// </summary>
        private readonly FtpCodes[] m_ExpectedCodes;

        /// <summary>
        /// The parameters sent after the command word.
        /// </summary>
        protected string m_Parameters = string.Empty;

        /// <summary>
        /// The failure recorded by the last parse.
        /// </summary>
        protected Exception m_lastException;

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpCommand"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="expectedCodes">The reply codes that mean success.</param>
        protected FtpCommand(string command, FtpCodes[] expectedCodes)
        {
            m_Command = command;
            m_ExpectedCodes = expectedCodes;
        }

        /// <summary>
        /// Gets the command word.
        /// </summary>
        public string CommandPrefix
        {
            get { return m_Command; }
        }

        /// <summary>
        /// Returns the line sent to the server.
        /// </summary>
        public override string ToString()
        {
            return m_Parameters.Length == 0 ? m_Command : m_Command + " " + m_Parameters;
        }

        /// <summary>
        /// Parses the server's reply to this command.
        /// </summary>
        /// <param name="reply">The reply.</param>
        /// <returns>True if the reply means success.</returns>
        public bool Parse(FtpReply reply)
        {
            m_lastException = null;
            OnParse(reply);
            return m_lastException == null;
        }

        /// <summary>
        /// Called when [parse]; records a failure when the reply code is not expected.
        /// </summary>
        /// <param name="reply">The reply.</param>
        protected virtual void OnParse(FtpReply reply)
        {
            if (!m_ExpectedCodes.Contains(reply.Code))
                m_lastException = new CommandFailedException(reply);
        }

        /// <summary>
        /// Gets the failure recorded by the last parse.
        /// </summary>
        public Exception GetLastException()
        {
            return m_lastException;
        }
    }
}
