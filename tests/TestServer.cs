/*
 * Starts a Python FTP server script as a child process for each test, with a fresh temporary home
 * folder and the fixed User and Password. It hands out client settings and connected clients for
 * that server. The constructor blocks until the script prints its listening port on its first line
 * of output. Dispose kills the process and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using Valmebex.Communications.FTP;

namespace Valmebex.Communications.FTP.Tests
{
    /// <summary>
    /// Runs ftpserver.py (Debian's pyftpdlib) on a free loopback port with a home folder of its
    /// own, and stops it when disposed.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public const string User = "tester";
        public const string Password = "secret";

        private readonly Process m_Process;

        public TestServer(params string[] options)
        {
            Home = Directory.CreateTempSubdirectory("ftphome").FullName;
            // Passing "::1" among the options switches the client host to IPv6 loopback. The
            // option is also forwarded to the script.
            Host = Array.IndexOf(options, "::1") >= 0 ? "::1" : "127.0.0.1";
            var start = new ProcessStartInfo("/usr/bin/python3")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ftpserver.py"));
            start.ArgumentList.Add("--home");
            start.ArgumentList.Add(Home);
            foreach (string option in options)
                start.ArgumentList.Add(option);
            m_Process = Process.Start(start);
            // This blocks until the script writes its port. A missing or non-numeric first line
            // makes int.Parse throw.
            Port = int.Parse(m_Process.StandardOutput.ReadLine());
        }

        public string Home { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }

        public FtpClientSettings Settings()
        {
            // Port and SSLPort are set to the same value so that one server port serves both plain
            // and TLS connections.
            return new FtpClientSettings
            {
                ServerName = Host,
                Port = Port,
                SSLPort = Port,
                Credentials = new NetworkCredential(User, Password),
            };
        }

        /// <summary>
        /// Connects a client with these settings, changed by configure, and keeps its log.
        /// </summary>
        public FtpClient Connect(Action<FtpClientSettings> configure = null, List<string> log = null)
        {
            var settings = Settings();
            configure?.Invoke(settings);
            var client = new FtpClient(settings);
            // The lock serializes additions to the shared list.
            if (log != null)
                client.MessageLog += (s, state, time, message) => { lock (log) log.Add(state + " " + message); };
            // A failed connect throws here with the client's last exception. Tests that expect a
            // failed login therefore build their FtpClient themselves.
            if (!client.Connect())
                throw new InvalidOperationException("Connect failed: " + client.GetLastException());
            return client;
        }

        public void Dispose()
        {
            // The process is killed and awaited before its home folder is deleted.
            m_Process.Kill();
            m_Process.WaitForExit();
            Directory.Delete(Home, true);
        }
    }
}
