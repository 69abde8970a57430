using System.IO;
using System.Text.RegularExpressions;

namespace Valmebex.Communications.FTP.Storage
{
    /// <summary>
    /// A file or directory in a listing of the FTP server.
    /// </summary>
    public class FtpStorage
    {
        /// <summary>
        /// How a listing line is read.
        /// </summary>
        public enum ParseType
        {
            /// <summary>
            /// A Unix "ls -l" line or an MS-DOS line, whichever the line is.
            /// </summary>
            Auto,
        }

        /// <summary>
        /// Unix "ls -l": permissions, links, owner, group, size, month, day, time or year, then
        /// the name with its spaces.
        /// </summary>
        private static readonly Regex m_UnixLine = new Regex(
            @"^[-a-z][-rwxsStT]{9}\S*\s+\d+\s+\S+\s+\S+\s+\d+\s+\w{3}\s+\d{1,2}\s+(\d{1,2}:\d{2}|\d{4}) (?<name>.+)$");

        /// <summary>
        /// MS-DOS: date, time, "&lt;DIR&gt;" or the size, then the name.
        /// </summary>
        private static readonly Regex m_DosLine = new Regex(
            @"^\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}([AP]M)?\s+(<DIR>|\d+)\s+(?<name>.+)$");

        /// <summary>
        /// Initializes a new instance of the <see cref="FtpStorage"/> class.
        /// </summary>
        /// <param name="settings">The settings of the client that listed the entry.</param>
        public FtpStorage(FtpClientSettings settings)
        {
            Cache = new MemoryStream();
        }

        /// <summary>
        /// Gets or sets the name of the entry.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the directory that was listed.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets the directory and name joined.
        /// </summary>
        public string FullPath
        {
            get { return FtpClient.PathCombine(Path, Name); }
        }

        /// <summary>
        /// Gets or sets the stream that Retrieve writes the file into.
        /// </summary>
        public Stream Cache { get; set; }

        /// <summary>
        /// Reads a line of a LIST reply.
        /// </summary>
        /// <param name="line">The line.</param>
        /// <param name="directory">The directory that was listed.</param>
        /// <param name="type">How the line is read.</param>
        /// <returns>True if the line is an entry, false for any other line.</returns>
        public bool Parse(string line, string directory, ParseType type)
        {
            Match match = m_UnixLine.Match(line);
            if (!match.Success)
                match = m_DosLine.Match(line);

            if (!match.Success)
                return false;

            Name = match.Groups["name"].Value;
            Path = directory;
            return true;
        }
    }
}
