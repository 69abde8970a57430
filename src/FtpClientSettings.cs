using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;

namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// Settings of the connection to an FTP server.
    /// </summary>
    public class FtpClientSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FtpClientSettings"/> class.
        /// </summary>
        public FtpClientSettings()
        {
            Port = 21;
            SSLPort = 990;
            SSLSecurity = SecurityProtocolType.Tls;
            ExternalIPResources = new List<string>();
        }

        /// <summary>
        /// Gets or sets the server's host name or address.
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Gets or sets the control port for plain and explicit TLS connections.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the control port for implicit TLS connections.
        /// </summary>
        public int SSLPort { get; set; }

        /// <summary>
        /// Gets or sets the user name and password to log in with.
        /// </summary>
        public NetworkCredential Credentials { get; set; }

        /// <summary>
        /// Gets or sets whether the connection is secured.
        /// </summary>
        public bool UseSecurity { get; set; }

        /// <summary>
        /// Gets or sets how the connection is secured: Tls is explicit AUTH TLS, Ssl3 is implicit
        /// TLS on the SSL port.
        /// </summary>
        public SecurityProtocolType SSLSecurity { get; set; }

        /// <summary>
        /// Gets or sets whether data connections are made in active mode.
        /// </summary>
        public bool UseActiveMode { get; set; }

        /// <summary>
        /// Gets or sets whether active mode announces the external IP address.
        /// </summary>
        public bool UseExternalIPForActiveMode { get; set; }

        /// <summary>
        /// Gets or sets the URLs that answer with this machine's external IP address.
        /// </summary>
        public List<string> ExternalIPResources { get; set; }

        /// <summary>
        /// Gets or sets how the port for an active mode data connection is chosen.
        /// </summary>
        public ActiveModePort ActiveModePortBehavior { get; set; }

        /// <summary>
        /// Gets or sets the lowest port of the active mode port range.
        /// </summary>
        public int ActivePortRangeMinimum { get; set; }

        /// <summary>
        /// Gets or sets the highest port of the active mode port range.
        /// </summary>
        public int ActivePortRangeMaximum { get; set; }

        /// <summary>
        /// Gets or sets the port used when the behaviour is SpecificPort.
        /// </summary>
        public int ActiveModePort { get; set; }

        /// <summary>
        /// Returns the client name sent to the server.
        /// </summary>
        public string ClientToString()
        {
            AssemblyName name = typeof(FtpClientSettings).Assembly.GetName();
            return String.Format("{0} {1}", name.Name, name.Version);
        }
    }
}
