using System;

namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// Retrieve a file
    /// </summary>
    /// <seealso cref="FtpDataCommand" />
    internal sealed class RETR : FtpDataCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RETR"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public RETR(string filePath)
            : base("RETR", FtpDataType.Read, new FtpCodes[]
                {
                    FtpCodes.FileStatusOK,
                    FtpCodes.DataConnectionAlreadyOpen
                })
        {
            m_Parameters = filePath;
            Size = 0;
        }

        /// <summary>
        /// Gets the size of the file.
        /// </summary>
        public int Size { get; private set; }

        protected override void OnParse(FtpReply reply)
        {
            // The base parse runs first; the size is then taken from the reply text, for example
            // "(1024 bytes)" gives 1024.
            base.OnParse(reply);
            int intOpen = reply.Message.LastIndexOf('(') + 1;
            int intClose = reply.Message.LastIndexOf(')');

            // A missing '(' makes intOpen 0 because of the +1; a missing ')' or one before the
            // last '(' leaves no size to read.
            if (intOpen == 0 || intClose < intOpen)
            {
                Size = 0;
                return;
            }

            string combined = reply.Message.Substring(intOpen, intClose - intOpen);
            string numbers = string.Empty;

            foreach (char c in combined)
            {
                // Only the leading digits are kept, so "(1024 bytes)" yields "1024".
                if (!char.IsDigit(c))
                    break;

                numbers += c;
            }

            int size = 0;
            // If there are no leading digits, or the value overflows int, TryParse fails and Size
            // keeps its earlier value.
            if (int.TryParse(numbers, out size))
                Size = size;
        }
    }
}
