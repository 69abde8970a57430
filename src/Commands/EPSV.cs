using System;
using System.Net;

namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Enter Extended Passive Mode
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class EPSV : FtpCommand
    {
        /// <summary>
        /// The server's address, which the data connection goes to.
        /// </summary>
        private readonly IPAddress m_ServerAddress;

        /// <summary>
        /// Initializes a new instance of the <see cref="EPSV"/> class.
        /// </summary>
        /// <param name="server">The server's end point of the control connection.</param>
        public EPSV(IPEndPoint server)
            : base("EPSV", new FtpCodes[] { FtpCodes.EnteringExtendedPassiveMode })
        {
            m_ServerAddress = server.Address;
            DataConnection = server;
        }

        /// <summary>
        /// Gets the end point of the data connection.
        /// </summary>
        public IPEndPoint DataConnection { get; private set; }

        protected override void OnParse(FtpReply reply)
        {
            try
            {
                // Entering Extended Passive Mode (|||6446|)
                int intOpen = reply.Message.LastIndexOf('(') + 1;
                int intClose = reply.Message.LastIndexOf(')');
                string[] fields = reply.Message.Substring(intOpen, intClose - intOpen).Split('|');
                DataConnection = new IPEndPoint(m_ServerAddress, int.Parse(fields[3]));
            }
            catch
            {
                m_lastException = new Exception(String.Format("{0} ({1})",
                    Language.srDoesntConformToFTP, reply));
            }

            base.OnParse(reply);
        }
    }
}
