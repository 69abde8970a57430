/*
 * xUnit tests that run FtpClient against a TestServer over real loopback sockets, covering
 * passive, active, external-address and fallback data connections. Each test starts a server, with
 * optional switches, and connects through server.Connect with an optional settings callback and
 * log list. Several tests then run the shared ListAndTransfer round trip and check the "Command
 * ..." and "Status ..." lines the log collected. FreePort supplies ports for active mode and for
 * addresses nothing listens on. The last test runs the example program as a child process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valmebex.Communications.FTP;
using Valmebex.Communications.FTP.Storage;
using Xunit;

namespace Valmebex.Communications.FTP.Tests
{
    public class DataConnectionTests
    {
        /// <summary>
        /// Stores, lists and retrieves a file over the client's data connections.
        /// </summary>
        private static void ListAndTransfer(FtpClient client)
        {
            // Store, ListDirectory and Retrieve each open their own data connection, so one call
            // here makes three of them.
            Assert.True(client.Store("/t.txt", "data"));
            Assert.True(client.ListDirectory(out List<FtpStorage> listing));
            // Assert.Single fails if the listing holds anything besides the stored file.
            Assert.Equal("t.txt", Assert.Single(listing).Name);
            var back = new MemoryStream();
            Assert.True(client.Retrieve("/", "t.txt", back));
            Assert.Equal("data", Encoding.UTF8.GetString(back.ToArray()));
        }

        /// <summary>
        /// Port 0 lets the OS pick an unused port. Stopping the listener frees it, so the caller
        /// can hand it to the client or use it as an address with no listener.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// IPv4 loopback expects the client to use PASV, and IPv6 loopback expects EPSV.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.1", "Command PASV")]
        [InlineData("::1", "Command EPSV")]
        public void Passive(string host, string command)
        {
            using var server = new TestServer("--host", host);
            var log = new List<string>();
            var client = server.Connect(null, log);

            ListAndTransfer(client);
            Assert.Contains(command, log);
        }

        [Theory]
        [InlineData("127.0.0.1", ActiveModePort.RandomPort)]
        [InlineData("::1", ActiveModePort.RandomPort)]
        [InlineData("127.0.0.1", ActiveModePort.PortRange)]
        [InlineData("127.0.0.1", ActiveModePort.SpecificPort)]
        public void Active(string host, ActiveModePort behavior)
        {
            using var server = new TestServer("--host", host);
            int port = FreePort();
            var log = new List<string>();
            var client = server.Connect(s =>
            {
                s.UseActiveMode = true;
                s.ActiveModePortBehavior = behavior;
                s.ActiveModePort = port;
                s.ActivePortRangeMinimum = port;
                s.ActivePortRangeMaximum = port + 20;
            }, log);

            ListAndTransfer(client);
            var sent = log.Where(line => line.StartsWith("Command PORT ") || line.StartsWith("Command EPRT ")).ToList();
            // Three lines are expected, one for each data connection opened by ListAndTransfer.
            Assert.Equal(3, sent.Count);
            if (host == "::1")
                Assert.All(sent, line => Assert.StartsWith("Command EPRT |2|::1|", line));
            // For PORT, fields 4 and 5 after splitting on commas are p1 and p2: "Command PORT
            // 127,0,0,1,19,137" gives 19*256+137 = 5001. For EPRT, "Command EPRT |2|::1|5001|"
            // split on '|' puts the port at index 3.
            var ports = sent.Select(line => line.StartsWith("Command PORT 127,0,0,1,")
                ? int.Parse(line.Split(',')[4]) * 256 + int.Parse(line.Split(',')[5])
                : int.Parse(line.Split('|')[3]));
            // With SpecificPort, every data connection must reuse the configured port.
            if (behavior == ActiveModePort.SpecificPort)
                Assert.All(ports, p => Assert.Equal(port, p));
            if (behavior == ActiveModePort.PortRange)
                Assert.All(ports, p => Assert.InRange(p, port, port + 19));
        }

        [Fact]
        public void ActiveFailsWhenTheServerNeverConnects()
        {
            // The assertions expect that, with this switch, no active data connection arrives, so
            // ListDirectory returns false and leaves a TimeoutException.
            using var server = new TestServer("--silent-port");
            var client = server.Connect(s => s.UseActiveMode = true);

            Assert.False(client.ListDirectory(out List<FtpStorage> listing));
            Assert.IsType<TimeoutException>(client.GetLastException());
        }

        [Fact]
        public void ExternalIPFromResourceOrFailure()
        {
            using var server = new TestServer();
            var http = new TcpListener(IPAddress.Loopback, 0);
            http.Start();
            int asked = 0;
            Task.Run(() =>
            {
                while (true)
                {
                    using var connection = http.AcceptTcpClient();
                    var reader = new StreamReader(connection.GetStream());
                    // The request headers end at the first empty line. Only then is the request
                    // counted and answered.
                    while (reader.ReadLine().Length > 0) { }
                    Interlocked.Increment(ref asked);
                    connection.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 9\r\nConnection: close\r\n\r\n127.0.0.1"));
                }
            });
            var log = new List<string>();
            var client = server.Connect(s =>
            {
                s.UseActiveMode = true;
                s.UseExternalIPForActiveMode = true;
                s.ExternalIPResources.Add("http://127.0.0.1:" + ((IPEndPoint)http.LocalEndpoint).Port + "/");
            }, log);

            ListAndTransfer(client);
            // The address from the resource is announced in PORT, and asked proves the resource
            // was queried.
            Assert.Contains(log, line => line.StartsWith("Command PORT 127,0,0,1,"));
            Assert.True(asked > 0);
            http.Stop();

            var unreachable = server.Connect(s =>
            {
                s.UseActiveMode = true;
                s.UseExternalIPForActiveMode = true;
                // No one listens on a fresh FreePort port, so the lookup fails and the data
                // command reports that message.
                s.ExternalIPResources.Add("http://127.0.0.1:" + FreePort() + "/");
            });
            Assert.False(unreachable.ListDirectory(out List<FtpStorage> listing));
            Assert.Equal("Could not locate external IP.", unreachable.GetLastException().Message);
        }

        [Fact]
        public void FallbackToActiveWhenPassiveFails()
        {
            using var server = new TestServer("--broken-pasv");
            // The file is written straight into the server's home, so the listing has one entry
            // without a Store.
            File.WriteAllText(Path.Combine(server.Home, "f.txt"), "fallback");
            var log = new List<string>();
            var client = server.Connect(null, log);

            Assert.True(client.ListDirectory(out List<FtpStorage> listing));
            Assert.Equal("f.txt", Assert.Single(listing).Name);
            // Log lines join state and message, so this is a Status entry from the client's
            // fallback.
            Assert.Contains("Status Active mode fallback successful.", log);
            var back = new MemoryStream();
            Assert.True(client.Retrieve("/", "f.txt", back));
            Assert.Equal("fallback", Encoding.UTF8.GetString(back.ToArray()));
        }

        [Fact]
        public void ForceFallbackSwitchOnTheExampleCommandLine()
        {
            using var server = new TestServer();
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // ArgumentList passes each argument unquoted, and the example finds its DLL in the
            // test output directory.
            foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "Valmebex.Communications.FTP.Example.dll"),
                server.Host, server.Port.ToString(), TestServer.User, TestServer.Password, "-forceftpfallback" })
                start.ArgumentList.Add(argument);
            using var example = Process.Start(start);
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            Assert.Equal(0, example.ExitCode);
            // These lines are the example's MessageLog output, which it echoes to the console.
            Assert.Contains("Passive mode failed, falling back to active mode.", output);
            Assert.Contains("Active mode fallback successful.", output);
            Assert.Contains("Retrieved: Hello from the example.", output);
        }
    }
}
