/*
 * Builds the store command, which writes the given file path over a data connection and accepts
 * either a 150 or a 125 reply as expected.
 */
namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Store a file
    /// </summary>
    /// <seealso cref="FtpDataCommand" />
    internal sealed class STOR : FtpDataCommand
    {
        public STOR(string filePath)
            : base("STOR", FtpDataType.Write, new FtpCodes[]
                {
                    FtpCodes.FileStatusOK,
                    FtpCodes.DataConnectionAlreadyOpen
                })
        {
            m_Parameters = filePath;
        }
    }
}
