/*
 * Checks login and reply parsing: a client connecting to a local TestServer, a rejected password,
 * and FtpReply.Parse reading single-line and multi-line replies from a text reader.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using Valmebex.Communications.FTP;
using Valmebex.Communications.FTP.Commands;
using Xunit;

namespace Valmebex.Communications.FTP.Tests
{
    public class LoginTests
    {
        [Fact]
        public void ConnectLogsInAtRoot()
        {
            using var server = new TestServer();
            var client = server.Connect();
            Assert.True(client.IsConnected);
            Assert.Equal("/", client.WorkingDirectory);
        }

        [Fact]
        public void WrongPasswordFailsWithNotLoggedIn()
        {
            using var server = new TestServer();
            var settings = server.Settings();
            settings.Credentials = new NetworkCredential(TestServer.User, "wrong");
            var client = new FtpClient(settings);

            // A rejected password makes Connect return false instead of throwing. The failure is
            // kept for GetLastException as a CommandFailedException that carries the server's
            // reply.
            Assert.False(client.Connect());
            var failure = Assert.IsType<CommandFailedException>(client.GetLastException());
            Assert.Equal(FtpCodes.NotLoggedIn, failure.FtpReply.Code);
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void ReplyParseReadsMultiLineReply()
        {
            // The "211-" prefix opens a multi-line reply that ends at the line starting "211 ".
            // The code is expected to be stripped from the first and last lines, inner lines keep
            // their leading space, and all lines are joined with \n.
            var reply = FtpReply.Parse(Reader("211-Features supported:\r\n MLSD\r\n CLNT\r\n211 End FEAT.\r\n"));
            Assert.Equal(FtpCodes.SystemStatus, reply.Code);
            Assert.Equal("Features supported:\n MLSD\n CLNT\nEnd FEAT.", reply.Message);
        }

        [Fact]
        public void ReplyParseThrowsOnLineWithoutCodeAndOnEnd()
        {
            Assert.ThrowsAny<System.Exception>(() => FtpReply.Parse(Reader("hello there\r\n")));
            // A multi-line reply that reaches the end of the stream before its closing "211 " line
            // must throw, just as a line without a code does.
            Assert.ThrowsAny<System.Exception>(() => FtpReply.Parse(Reader("211-Features\r\n MLSD\r\n")));
        }

        private static StreamReader Reader(string text)
        {
            return new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)));
        }
    }
}
