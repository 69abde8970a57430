using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// A reply read from the FTP server's control connection.
    /// </summary>
    public class FtpReply
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FtpReply"/> class.
        /// </summary>
        /// <param name="code">The reply code.</param>
        /// <param name="message">The reply text after the code.</param>
        public FtpReply(FtpCodes code, string message)
        {
            Code = code;
            Message = message;
        }

        /// <summary>
        /// Gets the reply code.
        /// </summary>
        public FtpCodes Code { get; private set; }

        /// <summary>
        /// Gets the reply text after the code; a multi-line reply keeps its following lines.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Reads one reply, "NNN text", or a multi-line reply from "NNN-text" to the line that
        /// starts "NNN ".
        /// </summary>
        /// <param name="reader">The control connection reader.</param>
        /// <returns>The reply read.</returns>
        public static FtpReply Parse(StreamReader reader)
        {
            string line = ReadLine(reader);
            int code;
            if (line.Length < 3 || !int.TryParse(line.Substring(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out code) || (line.Length > 3 && line[3] != ' ' && line[3] != '-'))
                throw new FormatException(String.Format("{0} ({1})", Language.srDoesntConformToFTP, line));

            var message = new StringBuilder(line.Length > 4 ? line.Substring(4) : String.Empty);
            if (line.Length > 3 && line[3] == '-')
            {
                string end = line.Substring(0, 3) + " ";
                do
                {
                    line = ReadLine(reader);
                    message.Append('\n');
                    message.Append(line.StartsWith(end) ? line.Substring(4) : line);
                } while (!line.StartsWith(end));
            }

            return new FtpReply((FtpCodes)code, message.ToString());
        }

        /// <summary>
        /// Reads a line, throwing when the stream has ended.
        /// </summary>
        private static string ReadLine(StreamReader reader)
        {
            string line = reader.ReadLine();
            if (line == null)
                throw new EndOfStreamException();
            return line;
        }

        /// <summary>
        /// Returns the reply as "NNN message".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} {1}", (int)Code, Message);
        }
    }
}
