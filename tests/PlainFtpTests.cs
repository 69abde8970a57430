/*
 * Exercises FtpClient against a live TestServer on loopback. It covers working-directory changes,
 * listings through LIST or MLSD, creating and removing directories, renames and deletes, uploads
 * and downloads with progress events, custom commands, reconnects and settings changes. Each test
 * starts its own server, puts files straight into server.Home, and checks results both through the
 * client and on the local disk. The listing-parse and path-helper tests call static or parsing
 * members with no server at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Valmebex.Communications.FTP;
using Valmebex.Communications.FTP.Commands;
using Valmebex.Communications.FTP.Storage;
using Xunit;

namespace Valmebex.Communications.FTP.Tests
{
    public class PlainFtpTests
    {
        /// <summary>
        /// A caller's own listing entry.
        /// </summary>
        public class Entry : FtpStorage
        {
            /// <summary>
            /// ListDirectory(path, out List&lt;Entry&gt;) in ListDirectoryThroughListOrMlsd fills a
            /// list of this type, so it needs this constructor taking settings.
            /// </summary>
            public Entry(FtpClientSettings settings) : base(settings) { }
        }

        [Fact]
        public void ClntIsSentWhenListedAndLogMasksPassword()
        {
            // The --feat CLNT option makes the server announce CLNT, so the client is expected to
            // send its identity string after login.
            using var server = new TestServer("--feat", "CLNT");
            var log = new List<string>();
            server.Connect(null, log);

            // Log entries have the form "state message", as TestServer.Connect builds them.
            Assert.Contains("Command CLNT " + new FtpClientSettings().ClientToString(), log);
            Assert.Contains("Response 200 Noted.", log);
            // The mask is a fixed ten asterisks, not one per character of the six-letter password.
            Assert.Contains("Command PASS **********", log);
            Assert.DoesNotContain(log, line => line.Contains(TestServer.Password));
        }

        [Fact]
        public void ChangeAndPrintWorkingDirectory()
        {
            using var server = new TestServer();
            Directory.CreateDirectory(Path.Combine(server.Home, "sub"));
            var client = server.Connect();

            Assert.True(client.ChangeWorkingDirectory("/sub"));
            Assert.True(client.PrintWorkingDirectory(out string directory));
            Assert.Equal("/sub", directory);
            // A missing directory yields false rather than an exception.
            Assert.False(client.ChangeWorkingDirectory("/missing"));

            File.WriteAllText(Path.Combine(server.Home, "sub", "inner.txt"), "y");
            Assert.True(client.ChangeWorkingDirectory("/"));
            // After returning to the root, the relative name sub resolves against the new working
            // directory, giving /sub.
            Assert.True(client.ChangeWorkingDirectory("sub"));
            Assert.Equal("/sub", client.WorkingDirectory);
            Assert.True(client.ListDirectory(out List<FtpStorage> listing));
            Assert.Equal("inner.txt", Assert.Single(listing).Name);
        }

        [Theory]
        [InlineData(null, DirectoryListingType.LIST)]
        [InlineData("MLSD", DirectoryListingType.MLSD)]
        public void ListDirectoryThroughListOrMlsd(string feature, DirectoryListingType expected)
        {
            // With no option the server announces no MLSD, so the client falls back to LIST.
            // Passing --feat MLSD lets it use MLSD, which ListDirectoryRaw reports as its type.
            using var server = new TestServer(feature == null ? new string[0] : new[] { "--feat", feature });
            Directory.CreateDirectory(Path.Combine(server.Home, "sub"));
            File.WriteAllText(Path.Combine(server.Home, "a file.txt"), "x");
            File.WriteAllText(Path.Combine(server.Home, "sub", "inner.txt"), "y");
            var client = server.Connect();

            Assert.True(client.ListDirectory(out List<FtpStorage> root));
            // Names are sorted because listing order is left to the server. The space in "a
            // file.txt" checks that a name is read whole.
            Assert.Equal(new[] { "a file.txt", "sub" }, root.Select(e => e.Name).OrderBy(n => n));
            Assert.True(client.ListDirectory("/sub", out List<Entry> inner));
            Assert.Equal("inner.txt", Assert.Single(inner).Name);
            // Entries keep the folder they were listed from as Path, not the working directory,
            // which is still /.
            Assert.Equal("/sub", inner[0].Path);

            Assert.True(client.ListDirectoryRaw(out string raw, out DirectoryListingType type));
            Assert.Equal(expected, type);
            Assert.Contains("a file.txt", raw);
            Assert.True(client.ListDirectoryRaw("/sub", out raw, out type));
            Assert.Contains("inner.txt", raw);
            Assert.DoesNotContain("a file.txt", raw);
        }

        [Fact]
        public void ListingLinesUnixDosAndOther()
        {
            var entry = new FtpStorage(new FtpClientSettings());
            // In this Unix-style line the name is everything after the year field, so the double
            // space in "old  dir" must survive. Path comes from the second argument.
            Assert.True(entry.Parse("drwxr-xr-x   2 root     root         4096 Dec 14  2025 old  dir", "/x", FtpStorage.ParseType.Auto));
            Assert.Equal("old  dir", entry.Name);
            Assert.Equal("/x", entry.Path);
            // In a DOS-style line <DIR> marks a directory; in the next line a byte count stands in
            // its place.
            Assert.True(entry.Parse("12-14-26  03:03AM       <DIR>          my dir", "/", FtpStorage.ParseType.Auto));
            Assert.Equal("my dir", entry.Name);
            Assert.True(entry.Parse("12-14-26  03:03AM                 1234 file.bin", "/", FtpStorage.ParseType.Auto));
            Assert.Equal("file.bin", entry.Name);
            // The summary line of a Unix listing is not an entry, so Parse returns false.
            Assert.False(entry.Parse("total 8", "/", FtpStorage.ParseType.Auto));
        }

        [Fact]
        public void CheckDirectoryExists()
        {
            using var server = new TestServer();
            Directory.CreateDirectory(Path.Combine(server.Home, "sub", "deep"));
            var client = server.Connect();

            Assert.True(client.CheckDirectoryExists("/sub/deep"));
            Assert.False(client.CheckDirectoryExists("/sub/none"));

            Assert.True(client.ChangeWorkingDirectory("/sub"));
            Assert.True(client.CheckDirectoryExists("/sub"));
            // With /sub as working directory, the relative name deep means /sub/deep.
            Assert.True(client.CheckDirectoryExists("deep"));
        }

        [Fact]
        public void MakeDirectoryAndDirectories()
        {
            using var server = new TestServer();
            var client = server.Connect();

            Assert.True(client.MakeDirectory("one"));
            Assert.True(client.MakeDirectories("a/b/c"));
            Assert.True(Directory.Exists(Path.Combine(server.Home, "one")));
            Assert.True(Directory.Exists(Path.Combine(server.Home, "a", "b", "c")));

            Assert.True(client.ChangeWorkingDirectory("/one"));
            // Relative paths are made under the working directory /one. The leading slash in
            // /abs/d starts from the root instead.
            Assert.True(client.MakeDirectories("x/y"));
            Assert.True(client.MakeDirectories("/abs/d"));
            Assert.True(Directory.Exists(Path.Combine(server.Home, "one", "x", "y")));
            Assert.True(Directory.Exists(Path.Combine(server.Home, "abs", "d")));
        }

        [Fact]
        public void RemoveRenameAndDelete()
        {
            using var server = new TestServer();
            Directory.CreateDirectory(Path.Combine(server.Home, "gone"));
            File.WriteAllText(Path.Combine(server.Home, "old.txt"), "x");
            File.WriteAllText(Path.Combine(server.Home, "del.txt"), "x");
            File.WriteAllText(Path.Combine(server.Home, "listed.txt"), "x");
            var client = server.Connect();

            Assert.True(client.RemoveDirectory("/gone"));
            Assert.True(client.Rename("/old.txt", "/new.txt"));
            Assert.True(client.Delete("/del.txt"));
            Assert.True(client.ListDirectory(out List<FtpStorage> listing));
            // Delete also accepts a listing entry instead of a path string.
            Assert.True(client.Delete(listing.Single(e => e.Name == "listed.txt")));

            // Only the renamed file may remain, so the removal, both deletes and the rename must
            // all have reached the disk.
            Assert.Equal(new[] { "new.txt" }, Directory.GetFileSystemEntries(server.Home).Select(Path.GetFileName));
        }

        [Fact]
        public void StoreStringAndStreamWithProgress()
        {
            using var server = new TestServer();
            var client = server.Connect();
            var progress = new List<(int current, int total)>();
            client.UploadProgress += (name, current, total, time) => progress.Add((current, total));
            // Byte i holds i modulo 256, so a shifted or truncated upload fails the comparison.
            byte[] bytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

            Assert.True(client.Store("/text.txt", "hello there"));
            Assert.True(client.Store("/data.bin", new MemoryStream(bytes)));

            Assert.Equal("hello there", File.ReadAllText(Path.Combine(server.Home, "text.txt")));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(server.Home, "data.bin")));
            Assert.Equal((5000, 5000), progress.Last());

            // A write-only stream cannot be read, so Store fails and keeps the
            // NotSupportedException that reading raises. DeleteOnClose removes the temporary file
            // when the using scope ends.
            using var writeOnly = new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.Write, FileShare.None, 4096, FileOptions.DeleteOnClose);
            Assert.False(client.Store("/unread.txt", writeOnly));
            Assert.IsType<NotSupportedException>(client.GetLastException());
        }

        [Fact]
        public void RetrieveIntoStreamAndCacheWithProgress()
        {
            using var server = new TestServer();
            // The cast wraps modulo 256. For example, i = 40 gives 280, which is stored as 24.
            byte[] bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            Directory.CreateDirectory(Path.Combine(server.Home, "sub"));
            File.WriteAllBytes(Path.Combine(server.Home, "sub", "data.bin"), bytes);
            var client = server.Connect();
            int received = 0;
            client.DownloadProgress += (name, current, total, time) => received = current;
            Assert.True(client.ChangeWorkingDirectory("/sub"));

            var stream = new MemoryStream();
            Assert.True(client.Retrieve("/sub", "data.bin", stream));
            Assert.Equal(bytes, stream.ToArray());
            Assert.Equal(5000, received);

            Assert.True(client.ListDirectory(out List<FtpStorage> listing));
            var file = listing.Single();
            // Given only an entry, Retrieve downloads into the entry's Cache, which the test reads
            // back as a MemoryStream.
            Assert.True(client.Retrieve(file));
            Assert.Equal(bytes, ((MemoryStream)file.Cache).ToArray());

            Assert.False(client.Retrieve("/sub", "missing.bin", new MemoryStream()));
            File.WriteAllText(Path.Combine(server.Home, "small.txt"), "x");
            // A MemoryStream over a fixed array with writable false rejects writes, so even a
            // one-byte download fails with NotSupportedException.
            Assert.False(client.Retrieve("/", "small.txt", new MemoryStream(new byte[0], false)));
            Assert.IsType<NotSupportedException>(client.GetLastException());
        }

        [Fact]
        public void CustomCommands()
        {
            using var server = new TestServer();
            File.WriteAllText(Path.Combine(server.Home, "one.txt"), "x");
            var client = server.Connect();

            Assert.True(client.SendCommand("NOOP"));
            // When an expected code is given, NOOP's 200 reply counts as a failure, and the
            // recorded exception carries the actual reply.
            Assert.False(client.SendCommand("NOOP", FtpCodes.ServiceReady));
            var failure = Assert.IsType<CommandFailedException>(client.GetLastException());
            Assert.Equal(FtpCodes.CommandOK, failure.FtpReply.Code);

            // The server's 425 closes the control connection; the next command reconnects.
            int closed = DataConnectionTests.FreePort();
            // PORT gives the port as high and low bytes. For example, port 50000 becomes 195,80,
            // since 195 × 256 + 80 = 50000.
            Assert.False(client.SendCommand(String.Format("PORT 127,0,0,1,{0},{1}", closed / 256, closed % 256)));
            Assert.False(client.IsConnected);
            Assert.True(client.SendCommand("NOOP"));

            var names = new MemoryStream();
            int progress = 0;
            // Either FileStatusOK or DataConnectionAlreadyOpen is accepted as the reply that
            // starts the transfer. The callback receives the running byte count.
            Assert.True(client.SendCommand("NLST", names, FtpDataType.Read,
                new[] { FtpCodes.FileStatusOK, FtpCodes.DataConnectionAlreadyOpen }, (current, time) => progress = current));
            Assert.Equal("one.txt\r\n", Encoding.UTF8.GetString(names.ToArray()));
            // "one.txt\r\n" is 9 bytes, so the last report covers the whole name list.
            Assert.Equal(9, progress);
        }

        [Fact]
        public void CloseAndChangeSettings()
        {
            using var server = new TestServer();
            using var other = new TestServer();
            File.WriteAllText(Path.Combine(other.Home, "other.txt"), "x");
            var log = new List<string>();
            var client = server.Connect(null, log);

            // Close sends QUIT and leaves the client disconnected but reusable, as the Connect
            // right after shows.
            client.Close();
            Assert.Contains("Command QUIT", log);
            Assert.False(client.IsConnected);

            Assert.True(client.Connect());
            // Changing settings drops the live connection, and the next Connect reaches the other
            // server, which the single listed file shows.
            client.ChangeSettings(other.Settings());
            Assert.False(client.IsConnected);
            Assert.True(client.Connect());
            Assert.True(client.ListDirectory(out List<FtpStorage> listing));
            Assert.Equal("other.txt", Assert.Single(listing).Name);
        }

        [Fact]
        public void PathHelpers()
        {
            // Parts are joined with single slashes: the trailing slash of "/a/" and the slashes
            // around "/b" merge, a leading slash on the first part is kept, and an empty first
            // part adds nothing.
            Assert.Equal("/a/b/c.txt", FtpClient.PathCombine("/a/", "b", "c.txt"));
            Assert.Equal("a/b", FtpClient.PathCombine("a", "/b/"));
            Assert.Equal("a/b", FtpClient.PathCombine("", "a", "b"));
            // FormatPath ends the joined folders with a slash. FormatFilePath takes the file name
            // first and the folders after it.
            Assert.Equal("a/b/", FtpClient.FormatPath("a", "b"));
            Assert.Equal("a/b/c.txt", FtpClient.FormatFilePath("c.txt", "a", "b"));
        }
    }
}
