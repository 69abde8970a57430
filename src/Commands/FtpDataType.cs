namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Direction of the data transferred by a command.
    /// </summary>
    public enum FtpDataType : int
    {
        /// <summary>
        /// None means the command opens no data connection.
        /// </summary>
        None = 0,
        Write = 1,
        Read = 2,
    }
}
