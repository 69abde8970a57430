using System.Net;

namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Send authorisation
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class AUTH : FtpCommand
    {
        /// <summary>
        /// Defaults to TLS, but the constructor always overwrites it through the setter.
        /// </summary>
        private SecurityProtocolType authorisation = SecurityProtocolType.Tls;

        /// <summary>
        /// Initializes a new instance of the <see cref="AUTH"/> class.
        /// </summary>
        public AUTH(SecurityProtocolType type)
            : base("AUTH", new FtpCodes[] { FtpCodes.AuthSuccessful })
        {
            this.Authorisation = type;
        }

        /// <summary>
        /// Gets or sets the authorisation protocol.
        /// </summary>
        public SecurityProtocolType Authorisation
        {
            get { return authorisation; }
            private set 
            {
                authorisation = value;
                // Every protocol other than Tls, including newer TLS versions, is sent as "SSL".
                m_Parameters = (authorisation == SecurityProtocolType.Tls) ? "TLS" : "SSL";
            }  
        }
    }
}
