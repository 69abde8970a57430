using System;
using System.Collections.Generic;
using Valmebex.Communications.FTP.Storage;

namespace Valmebex.Communications.FTP.Commands
{
    /// <summary>
    /// List a directory in machine-readable form
    /// </summary>
    /// <seealso cref="FtpDataCommand" />
    internal sealed class MLSD : FtpDataCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MLSD"/> class.
        /// </summary>
        /// <param name="directory">The directory; empty lists the working directory.</param>
        public MLSD(string directory)
            : base("MLSD", FtpDataType.Read, new FtpCodes[]
                {
                    FtpCodes.FileStatusOK,
                    FtpCodes.DataConnectionAlreadyOpen
                })
        {
            m_Parameters = directory;
        }

        /// <summary>
        /// Makes one entry for each line of MLSD data.
        /// </summary>
        /// <param name="directory">The directory listed.</param>
        /// <param name="data">The MLSD data.</param>
        /// <param name="settings">The settings each entry is made with.</param>
        public static List<TStorageType> ParseDataResponse<TStorageType>(string directory, string data, FtpClientSettings settings)
            where TStorageType : FtpStorage
        {
            var list = new List<TStorageType>();
            foreach (string line in data.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The facts hold no spaces and end with "; ", so the name is all after the first space.
                var element = (TStorageType)Activator.CreateInstance(typeof(TStorageType), settings);
                element.Name = line.Substring(line.IndexOf(' ') + 1);
                element.Path = directory;
                list.Add(element);
            }
            return list;
        }
    }
}
