namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Rename From
    /// </summary>
    /// <seealso cref="FtpCommand" />
    internal sealed class RNFR : FtpCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RNFR"/> class.
        /// </summary>
        /// <param name="path">The path to rename.</param>
        public RNFR(string path)
            : base("RNFR", new FtpCodes[] { FtpCodes.RequestedFileAction })
        {
            m_Parameters = path;
        }
    }
}
