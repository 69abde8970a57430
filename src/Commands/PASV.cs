using System;
using System.Net;

namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Enter Passive Mode
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class PASV : FtpCommand
    {
        /// <summary>
        /// The placeholder endpoint only keeps DataConnection non-null until a 227 reply is parsed.
        /// </summary>
        public PASV()
            : base("PASV", new FtpCodes[] { FtpCodes.EnteringPassiveMode })
        {
            /* Can use any ip address because a netstream will be generate it. */
            DataConnection = new IPEndPoint(new IPAddress(1), 21);
        }

        /// <summary>
        /// Gets the async connection.
        /// </summary>
        public IPEndPoint DataConnection { get; private set; }

        protected override void OnParse(FtpReply reply)
        {
            try
            {
                // extract ip address and port

                int intOpen = reply.Message.LastIndexOf('(') + 1;
                // LastIndexOf is used so that parentheses earlier in the message text do not hide
                // the address group.
                int intClose = reply.Message.LastIndexOf(')');
                string[] hostPort;

                // get ip and port from the reply (227)
                // Entering Passive Mode (127,0,0,1,7,138)
                // IP Address = 127.0.0.1
                // Port 7*256 + 138 = 1930

                string ip = reply.Message.Substring(intOpen, intClose - intOpen);
                hostPort = ip.Split(',');
                var iaAddress = IPAddress.Parse(string.Format("{0}.{1}.{2}.{3}", hostPort[0], hostPort[1], hostPort[2], hostPort[3]));
                // Each port byte must be 0-255 or byte.Parse throws; for example (127,0,0,1,7,138)
                // gives port 7*256+138 = 1930.
                int intPort = byte.Parse(hostPort[4]) * 256 + byte.Parse(hostPort[5]);
                DataConnection = new IPEndPoint(iaAddress, intPort);
            }
            catch
            {
                // A malformed reply is recorded as the last exception rather than thrown, and
                // DataConnection keeps its previous value.
                m_lastException = new Exception(String.Format("{0} ({1})",
                    Language.srDoesntConformToFTP, reply));
            }

            base.OnParse(reply);
        }
    }
}
