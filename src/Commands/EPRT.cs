using System;
using System.Net;
using System.Net.Sockets;

namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Extended Data Port, for active mode over IPv4 or IPv6
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class EPRT : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EPRT"/> class.
        /// </summary>
        /// <param name="endPoint">The address and port the server connects to.</param>
        public EPRT(IPEndPoint endPoint)
            : base("EPRT", new FtpCodes[] { FtpCodes.CommandOK })
        {
            // |1| is IPv4 and |2| IPv6.
            int protocol = endPoint.AddressFamily == AddressFamily.InterNetworkV6 ? 2 : 1;
            m_Parameters = String.Format("|{0}|{1}|{2}|", protocol, endPoint.Address, endPoint.Port);
        }
    }
}
