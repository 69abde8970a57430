using System;
using System.Net;

namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Data Port, for active mode over IPv4
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class PORT : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PORT"/> class.
        /// </summary>
        /// <param name="endPoint">The address and port the server connects to.</param>
        public PORT(IPEndPoint endPoint)
            : base("PORT", new FtpCodes[] { FtpCodes.CommandOK })
        {
            // h1,h2,h3,h4,p1,p2 where the port is p1*256+p2.
            byte[] address = endPoint.Address.GetAddressBytes();
            m_Parameters = String.Format("{0},{1},{2},{3},{4},{5}",
                address[0], address[1], address[2], address[3], endPoint.Port / 256, endPoint.Port % 256);
        }
    }
}
