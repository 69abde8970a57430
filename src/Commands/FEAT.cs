using System.Collections.Generic;
using System.Linq;

namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// List the features of the server
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class FEAT : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FEAT"/> class.
        /// </summary>
        public FEAT()
            : base("FEAT", new FtpCodes[] { FtpCodes.SystemStatus })
        {
            Features = new List<string>();
        }

        /// <summary>
        /// Gets the features the server listed, one a line, trimmed.
        /// </summary>
        public List<string> Features { get; private set; }

        protected override void OnParse(FtpReply reply)
        {
            // The feature lines of a 211 reply start with a space; the first and last lines do not.
            Features = reply.Message.Split('\n').Where(line => line.StartsWith(" ")).Select(line => line.Trim()).ToList();
            base.OnParse(reply);
        }
    }
}
