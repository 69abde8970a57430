using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Valmebex.Communications.FTP;
using Valmebex.Communications.FTP.Storage;

namespace Valmebex.Communications.FTP.Example
{
    /// <summary>
    /// Stores, lists, retrieves and deletes a small text file on an FTP server.
    /// Usage: server port user password [-forceftpfallback]
    /// </summary>
    internal static class Program
    {
        private const string FileName = "example.txt";

        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: server port user password [-forceftpfallback]");
                return 2;
            }

            var settings = new FtpClientSettings
            {
                ServerName = args[0],
                Port = int.Parse(args[1]),
                Credentials = new NetworkCredential(args[2], args[3]),
            };
            // Extra arguments such as -forceftpfallback are read by FtpClient from the command line.
            var client = new FtpClient(settings);
            client.MessageLog += (s, state, time, message) => Console.WriteLine("{0,-8} {1}", state, message.TrimEnd());

            if (!client.Connect())
                return Fail(client, "Connect");
            if (!client.Store(FileName, "Hello from the example."))
                return Fail(client, "Store");

            List<FtpStorage> listing;
            if (!client.ListDirectory(out listing))
                return Fail(client, "ListDirectory");
            foreach (var entry in listing)
                Console.WriteLine("Listed:  {0}", entry.FullPath);

            var download = new MemoryStream();
            if (!client.Retrieve(client.WorkingDirectory, FileName, download))
                return Fail(client, "Retrieve");
            Console.WriteLine("Retrieved: {0}", Encoding.UTF8.GetString(download.ToArray()));

            if (!client.Delete(FileName))
                return Fail(client, "Delete");
            client.Close();
            return 0;
        }

        /// <summary>
        /// Reports the step that failed and the client's last exception.
        /// </summary>
        private static int Fail(FtpClient client, string step)
        {
            Console.Error.WriteLine("{0} failed: {1}", step, client.GetLastException().Message);
            return 1;
        }
    }
}
