using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Valmebex.Communications.FTP.Commands;
using Valmebex.Communications.FTP.Storage;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;

namespace Valmebex.Communications.FTP
{
    public class FtpClient
    {
        #region Constants

        readonly object lockRead = new object();
        readonly object lockConnection = new object();      
        readonly PWD m_WorkingDir = new PWD();
        protected Exception GlobalFtpException = new Exception();
        private int m_intTimeout = 15000;
        private int m_intMaxRetries = 3;
        private int m_intOnce = 1;
        private FEAT m_serverFeatures = new FEAT();

        public const char DIRECTORY_SEPERATOR = '/';

        DateTime m_LastExternalIPCheck = DateTime.Now;
        Random m_PortRandomiser = new Random(DateTime.Now.Millisecond);

        readonly int[] m_KnownFallbackPorts = new int[]
        {
            2000,                                   // Cisco SCCP
            2691,                                   // MxIC
            5000,                                   // Common
            2006, 2007,                             // Invision
            2027, 2027, 2028, 2029, 2030, 2031, 2032,    // SoftNAS
            2067, 2068, 2069, 2070, 2071,           // Solar FTP
            2575, 2576, 2582,                       // Solar FTP
            2615, 2616, 2617, 2618,                 // Solar FTP
            4999                                    // Solar FTP
        };

        readonly int m_KnownFallbackRangeStart = 2000;
        readonly int m_KnownFallbackRangeEnd = 5000;

        #endregion

        #region Declarations

        public delegate void FileProgressHandler(string filename, int currentbytes, int totalbytes, TimeSpan timetaken);
        public delegate void MessageLogHandler(FtpClientSettings settings, FtpClient.MessageState state, DateTime dt, string message);
        public delegate void TransferProgressCallback(int currentbytes, TimeSpan timetaken);
        public event FileProgressHandler UploadProgress;
        public event FileProgressHandler DownloadProgress;
        public event MessageLogHandler MessageLog;

        public bool ReconnectOnDataConnectionFailure { get; set; }

        #region Properties

        /// <summary>
        /// Gets the connection's current working directory.
        /// </summary>
        public string WorkingDirectory
        {
            get { return m_WorkingDir.CurrentDirectory; }
        }

        /// <summary>
        /// Gets the ClientSetup for the FTP Connection.
        /// </summary>
        public FtpClientSettings Settings
        {
            get { return m_FtpClientSettings; }
        }

        public virtual bool IsConnected
        {
            get
            {
                if (m_ctrlClient == null)
                {
                    return false;
                }

                // Poll with a zero timeout reports readable both when data is waiting and when the
                // peer has closed; the one-byte Peek tells these apart without consuming anything
                // from the control stream.
                if (m_ctrlClient.Client.Poll(0, SelectMode.SelectRead))
                {
                    byte[] buff = new Byte[1];
                    try
                    {
                        // A zero-byte receive on a readable socket means the remote side closed
                        // the connection gracefully.
                        if (m_ctrlClient.Client.Receive(buff, SocketFlags.Peek) == 0)
                        {
                            // Connection closed
                            return false;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                    return true;
                }
                else
                {
                    // A socket that is not readable is treated as still connected, so a silently
                    // dropped link is only noticed on the next send or read.
                    return true;
                }
            }
        }

        #endregion

        /// <summary>
        /// Kinds of message reported through the MessageLog event.
        /// </summary>
        public enum MessageState
        {
            Command,
            Response,
            Status,
            Error,
            Data
        }

        #endregion

        #region Class Members

        // Property storage
        FtpClientSettings m_FtpClientSettings;

        TcpClient m_ctrlClient;
        StreamReader m_ctrlStreamReader;
        StreamWriter m_ctrlStreamWriter;
        TcpClient m_DataClient;
        TcpListener m_DataListener;
        X509Certificate m_SslServerCertificate;
        bool m_IsTestingFallback;
        string m_ExternalIP;
        IPAddress m_ResolvedServerAddress;
        bool m_ForceFallbackMode;
        bool m_IsFallbackMode;
        bool m_RequiresReconnectAndFallback;
        #endregion

        #region Connection Methods

        /// <summary>
        /// Creates an instance of FTPClient using the provided FtpClientSettings.
        /// </summary>
        public FtpClient(FtpClientSettings a_FtpServerSetup)
        {
            ReconnectOnDataConnectionFailure = true;

            m_FtpClientSettings = a_FtpServerSetup;
            if (m_FtpClientSettings == null)
                throw new Exception("Empty Settings");

            // Since active mode fallback testing goes through the entire port range from 2000 to 4999
            // we need to test the mode without that. We do that by a command stub we check for at startup.
            // It even allows us to set this on already published software, so highly useful for testing 
            // this framework.
            foreach (string commandArg in Environment.GetCommandLineArgs())
            {
                if (commandArg == "-forceftpfallback")
                {
                    m_ForceFallbackMode = true;
                    break;
                }
            }
        }

        ~FtpClient()
        {
            CloseControlStreams();
        }

        /// <summary>
        /// Connects to FTP Server.
        /// </summary>
        /// <returns>True if connected and logged in, false otherwise</returns>
        public virtual bool Connect(int sourcePort = 0)
        {
            // Each explicit Connect starts back in passive mode; ReconnectInFallbackMode sets
            // m_IsFallbackMode again after it reconnects.
            m_IsFallbackMode = false;
            m_RequiresReconnectAndFallback = false;

            lock (lockConnection)
            {
                if (IsConnected)
                {
                    FireMessageLog(FtpClient.MessageState.Status, Language.srAlreadyConnected);
                    return true;
                }

                bool result = true;
                try
                {
                    // Implicit security (Ssl3 setting) connects straight to the SSL port and
                    // negotiates before any greeting; every other setting uses the plain port.
                    int port = CheckSecurity(SecurityProtocolType.Ssl3) ? m_FtpClientSettings.SSLPort : m_FtpClientSettings.Port;
                    string server = m_FtpClientSettings.ServerName.Replace("ftp://", "").Trim(DIRECTORY_SEPERATOR);

                    m_ResolvedServerAddress = ResolveServerIP(server);
                    // The local bind address must match the server's address family, otherwise
                    // connecting to an IPv6 server from an IPv4-bound socket fails. sourcePort 0
                    // lets the OS choose; fallback passes fixed ports here.
                    m_ctrlClient = new TcpClient(new IPEndPoint(m_ResolvedServerAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, sourcePort));
                    m_ctrlClient.Connect(server, port);

                    // With implicit security the TLS handshake happens before the greeting is
                    // read, so the reply reader must already sit on the SslStream.
                    if (CheckSecurity(SecurityProtocolType.Ssl3))
                        SetupSecureConnection(m_ctrlClient.GetStream(), true);
                    else
                        SetupControlConnection();

                    FtpReply r = GetReply();
                    if (r.Code == FtpCodes.ServiceReady)
                    {
                        // The FEAT reply fills m_serverFeatures, which later decides between MLSD
                        // and LIST listings and whether CLNT is sent.
                        result = SendCommand(m_serverFeatures, true);

                        bool secured = true;
                        // Explicit TLS: AUTH is sent in clear over the plain channel and only
                        // after it succeeds is the control stream upgraded; if AUTH fails, secured
                        // stays false and login is abandoned rather than sending credentials in
                        // clear.
                        if (CheckSecurity(SecurityProtocolType.Tls))
                        {
                            AUTH a = new AUTH(SecurityProtocolType.Tls);
                            // Assignment inside the condition is deliberate: secured records
                            // whether AUTH succeeded.
                            if (secured = SendCommand(a, true))
                            {
                                SetupSecureConnection(m_ctrlClient.GetStream(), true);
                            }
                        }

                        bool p;
                        if (!secured)
                        {
                            result = false;
                        }
                        else if (result = USER(m_FtpClientSettings.Credentials.UserName, out p))
                        {
                            // The password is sent only when the USER reply said one is required.
                            if (p) result = PASS(m_FtpClientSettings.Credentials.Password);

                            if (result)
                            {
                                // PBSZ and PROT must follow login so that data connections are
                                // also encrypted when security is on.
                                if (m_FtpClientSettings.UseSecurity)
                                    result = SetProtectionParameters();

                                // CLNT is sent only to servers that listed it in their FEAT reply.
                                if (m_serverFeatures.Features.Contains("CLNT"))
                                {
                                    if (result) result = CLNT();
                                }

                                if (result)
                                {
                                    // Binary transfer type is set before reading the working
                                    // directory, so byte counts and file contents are not altered
                                    // by line-ending conversion.
                                    if (result = TYPE(Commands.TYPE.TransferProtocol.I))
                                        result = PWD();
                                }
                            }
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
                catch (AuthenticationException ex)
                {
                    result = false;
                    this.GlobalFtpException = ex;
                    this.FireMessageLog(MessageState.Error, ex.Message);
                }
                catch (Exception ex)
                {
                    result = false;
                    this.GlobalFtpException = ex;
                    this.FireMessageLog(MessageState.Error, ex.Message);
                }

                if (result)
                {
                    FireMessageLog(FtpClient.MessageState.Status, String.Format("{0} ({1})", Language.srConnectedToServer, m_FtpClientSettings.ServerName));
                }
                else
                {
                    FireMessageLog(FtpClient.MessageState.Status, String.Format("{0} ({1})", Language.srFailedToConnect, m_FtpClientSettings.ServerName));
                    // Any failed step leaves the control connection half set up, so it is torn
                    // down to keep IsConnected false for the next Connect.
                    CloseControlStreams();
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the last exception thrown.
        /// </summary>
        public Exception GetLastException()
        {
            return GlobalFtpException;
        }

        #endregion

        #region Directory Methods

        /// <summary>
        /// Checks that the specified directory path exists and is accessible.
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public bool CheckDirectoryExists(String directoryPath)
        {
            bool result = false;
            directoryPath = directoryPath.TrimEnd(FtpClient.DIRECTORY_SEPERATOR);
            // The last path segment is the name looked up, the rest is the listed parent; for
            // "/a/b/" the trailing slash is dropped, giving directory "b" and root "/a". "/a" lists
            // root "/", and a name with no separator is looked up in the current directory ("").
            int separator = directoryPath.LastIndexOf(DIRECTORY_SEPERATOR);
            var directory = directoryPath.Substring(separator + 1);
            var root = separator > 0 ? directoryPath.Remove(separator) : directoryPath.Substring(0, separator + 1);

            var listing = new List<FtpStorage>();
            if (this.ListDirectory<FtpStorage>(root, out listing))
            {
                if (listing.Count == 0)
                {
                    result = false;
                }
                else
                {
                    foreach (var item in listing)
                    {
                        if (item.Name == directory)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        public void ChangeSettings(FtpClientSettings settings)
        {
            if (this.IsConnected)
                this.Close();

            m_FtpClientSettings = settings;
        }

        /// <summary>
        /// Retrieves a raw directory listing from the specified directory, if available.
        /// </summary>
        /// <param name="listing">The raw directory listing.</param>
        /// <returns>True if the operation succeeds; otherwise, false.</returns>
        public bool ListDirectoryRaw(string a_strDirectory, out string listing, out DirectoryListingType listingType)
        {
            bool result = true;
            listingType = DirectoryListingType.Unknown;

            lock (lockConnection)
            {
                object rawListing = null;
                // MLSD is preferred when the server advertises it, because its output is
                // machine-readable; LIST output is parsed heuristically.
                if (m_serverFeatures.Features.Contains(new MLSD(String.Empty).CommandPrefix))
                {
                    listingType = DirectoryListingType.MLSD;
                    result = FtpRetry.Times(m_intOnce).Do(MLSDRaw, out rawListing, a_strDirectory);
                }
                else
                {
                    listingType = DirectoryListingType.LIST;
                    result = FtpRetry.Times(m_intOnce).Do(LISTRaw, out rawListing, a_strDirectory);
                }

                listing = (string)rawListing;
            }

            // A data-connection failure that flagged m_RequiresReconnectAndFallback is retried
            // once after reconnecting in active mode. The m_IsTestingFallback guard stops the
            // probe listing made inside ReconnectInFallbackMode from recursing.
            if (!m_IsTestingFallback && !result && m_RequiresReconnectAndFallback)
            {
                if (ReconnectInFallbackMode())
                {
                    result = ListDirectoryRaw(a_strDirectory, out listing, out listingType);
                }
            }

            return result;
        }

        /// <summary>
        /// Retrieves a raw directory listing from the current directory, if available.
        /// </summary>
        /// <param name="listing">The raw directory listing.</param>
        /// <returns>True if the operation succeeds; otherwise, false.</returns>
        public bool ListDirectoryRaw(out string listing, out DirectoryListingType listingType)
        {
            bool result = true;
            listingType = DirectoryListingType.Unknown;

            lock (lockConnection)
            {
                object rawListing = null;
                if (m_serverFeatures.Features.Contains(new MLSD(String.Empty).CommandPrefix))
                {
                    listingType = DirectoryListingType.MLSD;
                    result = FtpRetry.Times(m_intOnce).Do(MLSDRaw, out rawListing, m_WorkingDir.CurrentDirectory);
                }
                else
                {
                    listingType = DirectoryListingType.LIST;
                    result = FtpRetry.Times(m_intOnce).Do(LISTRaw, out rawListing, m_WorkingDir.CurrentDirectory);
                }
                listing = (string)rawListing;
            }

            if (!m_IsTestingFallback && !result && m_RequiresReconnectAndFallback)
            {
                if (ReconnectInFallbackMode())
                {
                    result = ListDirectoryRaw(m_WorkingDir.CurrentDirectory, out listing, out listingType);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets directory listing of the specified directory from the FTP Server
        /// </summary>
        /// <param name="a_strDirectory">Directory of which the listing should be returned</param>
        /// <param name="a_ftpListDetails">Contents of the directory listing</param>
        /// <returns>True if successfull, false otherwise</returns>
        public virtual bool ListDirectory<TStorageType>(string a_strDirectory, out List<TStorageType> a_ftpListDetails) where TStorageType : FtpStorage
        {
            bool result = true;

            lock (lockConnection)
            {
                IEnumerable<TStorageType> details = null;

                if (m_serverFeatures.Features.Contains(new MLSD(String.Empty).CommandPrefix))
                {
                    result = MLSD(out details, a_strDirectory);
                }
                else
                {
                    result = LIST(out details, a_strDirectory);
                }

                // LIST and MLSD always build a List of TStorageType, so this cast holds for the
                // value they return.
                a_ftpListDetails = (List<TStorageType>)details;
            }

            if (!m_IsTestingFallback && !result && m_RequiresReconnectAndFallback)
            {
                if (ReconnectInFallbackMode())
                {
                    result = ListDirectory<TStorageType>(a_strDirectory, out a_ftpListDetails);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets directory listing of the current directory from the FTP Server
        /// </summary>
        /// <param name="a_ftpListDetails">Contents of the directory listing</param>
        /// <returns>True if successful, false otherwise</returns>
        public virtual bool ListDirectory(out List<FtpStorage> a_ftpListDetails)
        { 
            return ListDirectory<FtpStorage>(this.m_WorkingDir.CurrentDirectory, out a_ftpListDetails);
        }

        /// <summary>
        /// Gets the current directory through Remote Command
        /// </summary>
        /// <param name="a_strWorkingDirectory">the current working directory</param>
        /// <returns>true if successful, false otherwise</returns>
        public bool PrintWorkingDirectory(out string a_strWorkingDirectory)
        {
            lock (lockConnection)
            {

                bool result = this.PWD();
                a_strWorkingDirectory = m_WorkingDir.CurrentDirectory;

                return result;
            }
        }

        /// <summary>
        /// Changes the current directory on the server
        /// </summary>
        /// <param name="a_strNewWorkingDirectory">The new current directory</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool ChangeWorkingDirectory(string a_strNewWorkingDirectory)
        {
            return FtpRetry.Times(m_intOnce).Do(this.CWD, a_strNewWorkingDirectory);
        }

        /// <summary>
        /// Make directories on the FTP server.
        /// </summary>
        /// <param name="a_strNewDirectory"></param>
        /// <returns>true if any directory was created successfully</returns>
        public bool MakeDirectories(string a_strNewDirectory)
        {
            bool result = false;

            // Empty segments are dropped, so leading, trailing or doubled slashes do not produce
            // empty directory names.
            var path = a_strNewDirectory.Split(new char[] { FtpClient.DIRECTORY_SEPERATOR }, StringSplitOptions.RemoveEmptyEntries);

            // An absolute path starts from the root, a relative one from the current directory.
            var progress = a_strNewDirectory.StartsWith(FtpClient.DIRECTORY_SEPERATOR) ? FtpClient.DIRECTORY_SEPERATOR.ToString() : "";

            foreach (var part in path)
            {
                // Each level is created in turn, e.g. "a/b/c" tries "a", then "a/b", then "a/b/c".
                // Existing levels fail their MKD, which is why success means at least one level
                // was created.
                progress = FtpClient.PathCombine(progress, part);
                if (this.MakeDirectory(progress))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a new directory wtih the given name
        /// </summary>
        /// <param name="a_strNewDirectory">Name of the new directory</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool MakeDirectory(string a_strNewDirectory)
        {
            return FtpRetry.Times(m_intOnce).Do(this.MKD, a_strNewDirectory);
        }

        /// <summary>
        /// Renames the item on the server
        /// </summary>
        /// <param name="a_strRenameFrom">Original name of the item</param>
        /// <param name="a_strRenameTo">New name of the item</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool Rename(string a_strRenameFrom, string a_strRenameTo)
        {
            bool result = false;
            lock (lockConnection)
            {
                result = FtpRetry.Times(m_intMaxRetries).Do(this.RENAME, a_strRenameFrom, a_strRenameTo);
            }
            return result;
        }

        /// <summary>
        /// Removes a directory on the server
        /// </summary>
        /// <param name="a_strDirectory">The directory to remove</param>
        /// <returns>true if successful, false otherwise</returns>
        public virtual bool RemoveDirectory(string a_strDirectory)
        {
            bool result = false;
            lock (lockConnection)
            {
                result = FtpRetry.Times(m_intOnce).Do(this.RMD, a_strDirectory);
            }
            return result;
        }

        #endregion

        #region File Methods

        public bool Retrieve(FtpStorage file)
        {
            return Retrieve(file.Path, file.Name, file.Cache);
        }

        /// <summary>
        /// Gets a specified file from the FTP Server
        /// </summary>
        /// <param name="a_strDirectory">The directory holding the file</param>
        /// <param name="a_strFileName">The Filename to get</param>
        /// <param name="stream">The stream into which the file is written</param>
        /// <returns>True if downloaded without error</returns>
        public virtual bool Retrieve(string a_strDirectory, string a_strFileName, Stream stream)
        {
            bool result = true;
            lock (lockConnection)
            {
                result = FtpRetry.Times(m_intMaxRetries).Do(RETR, new RETRStreamArgs(a_strDirectory, a_strFileName, stream));
            }

            if (!m_IsTestingFallback && !result && m_RequiresReconnectAndFallback)
            {
                if (ReconnectInFallbackMode())
                {
                    result = Retrieve(a_strDirectory, a_strFileName, stream);
                }
            }

            return result;
        }

        #endregion

        #region General Methods

        public virtual void Close()
        {
            lock (lockConnection)
            {
                if (IsConnected)
                {
                    QUIT();
                    CloseControlStreams();
                }
            }
        }

        /// <summary>
        /// Sends the contents of a string as the file contents to the FTP Server.
        /// </summary>
        /// <param name="a_strFilePath">The path and name of the destination file (with respect to the current directory)</param>
        /// <param name="a_strFileContents">The contents to be stored</param>
        /// <returns>True if uploaded without error</returns>
        public bool Store(string a_strFilePath, string a_strFileContents)
        {
            bool result;
            lock (lockConnection)
            {
                using (var strm = StringToStream(a_strFileContents))
                {
                    result = Store(a_strFilePath, strm);
                }
            }

            return result;
        }

        /// <summary>
        /// Stores the contents of a stream as a file on the FTP Server.
        /// </summary>
        /// <param name="a_strFilePath">The path and name of the destination file (with respect to the current directory)</param>
        /// <param name="source">The stream of data to send</param>
        /// <returns>True if uploaded without error</returns>
        public virtual bool Store(string a_strFilePath, Stream source)
        {
            bool result;
            lock (lockConnection)
            {
                result = FtpRetry.Times(m_intMaxRetries).Do(STOR, new STORStreamArgs(a_strFilePath, source));
            }

            return result;
        }

        /// <summary>
        /// Deletes a file on the FTP Server.
        /// </summary>
        /// <param name="a_strRemoteFile">Path of the file on the FTP Server known from the current directory.</param>
        /// <returns>True if delete succeeded, false otherwise</returns>
        public virtual bool Delete(string a_strRemoteFile)
        {
            return FtpRetry.Times(m_intMaxRetries).Do(DELETE, a_strRemoteFile);
        }

        /// <summary>
        /// Deletes a file on the FTP Server.
        /// </summary>
        /// <param name="a_File">The file on the FTP Server.</param>
        /// <returns>True if delete succeeded, false otherwise</returns>
        public bool Delete(FtpStorage a_File)
        {
            return Delete(a_File.FullPath);
        }

        /// <summary>
        /// Makes a valid server path from the given sections.
        /// </summary>
        /// <param name="sections"></param>
        /// <returns></returns>
        public static string PathCombine(params string[] sections)
        {
            var sb = new StringBuilder();
            foreach (var section in sections)
            {
                // The first section keeps its leading separator, so an absolute path stays absolute;
                // an empty first section adds none, so a relative path stays relative.
                sb.Append(sb.Length == 0 ? section.TrimEnd(FtpClient.DIRECTORY_SEPERATOR) : section.Trim(FtpClient.DIRECTORY_SEPERATOR));
                if (sb.Length > 0 || section.Length > 0)
                    sb.Append(FtpClient.DIRECTORY_SEPERATOR);
            }
            // Removes the separator appended after the last section; with no sections, or only
            // empty ones, this throws, as Length becomes -1.
            sb.Length -= 1;
            return sb.ToString();
        }

        /// <summary>
        /// Returns a path formatted with the correct directory seperators, as well as a trailing slash.
        /// </summary>
        /// <param name="directories"></param>
        /// <returns></returns>
        public static string FormatPath(params string[] directories)
        {
            string result = "";
            foreach (string directory in directories)
            {
                // Every directory gets a trailing separator and none are trimmed, e.g. ("a","b")
                // gives "a/b/".
                result += directory + DIRECTORY_SEPERATOR;
            }
            return result;
        }

        /// <summary>
        /// Returns a path and filename formatted with the correct directory seperators for the protocol format.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="directories"></param>
        /// <returns></returns>
        public static string FormatFilePath(string filename, params string[] directories)
        {
            string result = FormatPath(directories);
            result += filename;
            return result;
        }

        #endregion

        #region Communication & Support Methods

        /// <summary>
        /// Sends a command over the control connection, optionally waiting for and parsing the reply.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        protected virtual bool SendCommand(Commands.FtpCommand command, bool waitForAnswer)
        {
            bool result = false;
            lock (lockRead)
            {
                FtpReply reply = null;
                try
                {
                    NetworkStream ns = m_ctrlClient?.GetStream();
                    if (IsConnected && !(m_ctrlStreamReader.BaseStream is SslStream))
                    {
                        // Stale bytes left on the control stream, such as a late reply, are
                        // discarded so that the next GetReply reads the reply to this command. Under
                        // TLS they are records that only the SslStream may read, so none are dropped.
                        byte[] dr = new byte[1024];
                        while (ns.DataAvailable)
                        {
                            ns.Read(dr, 0, 1024);
                        }
                    }

                    if (!IsConnected)
                    {
                        Reconnect();
                    }

                    if (IsConnected)
                    {
                        String strCommand = command.ToString();

                        m_ctrlStreamWriter.WriteLine(command.ToString());
                        m_ctrlStreamWriter.Flush();

                        // The real password has already gone to the server; only the logged copy
                        // is masked.
                        if (command is PASS)
                            strCommand = "PASS **********";

                        FireMessageLog(FtpClient.MessageState.Command, strCommand);

                        if (waitForAnswer)
                        {
                            reply = GetReply();
                            if ((result = command.Parse(reply)) == false)
                            {
                                this.GlobalFtpException = command.GetLastException();

                                // A "can't open data connection" reply closes the control
                                // connection so the next command reconnects, when
                                // ReconnectOnDataConnectionFailure is set.
                                if (ReconnectOnDataConnectionFailure && reply.Code == FtpCodes.CantOpenDataConnection)
                                    CloseControlStreams();

                                // A service-not-available reply means the server is closing the
                                // session, so the local side is closed too.
                                if (reply.Code == FtpCodes.ServiceNotAvailable)
                                    CloseControlStreams();

                                reply = null;
                            }
                        }
                    }
                    else
                    {
                        FireMessageLog(FtpClient.MessageState.Status, Language.srCannotSendWhileDisconnected);
                    }
                }
                catch (Exception ex)
                {
                    this.GlobalFtpException = ex;
                    this.FireMessageLog(MessageState.Error, ex.Message);
                    // Any exception during send or reply leaves the control stream in an unknown
                    // state, so the connection is dropped and later commands reconnect.
                    CloseControlStreams();
                }
            }
            return result;
        }

        public bool SendCommand(String strCommand, params FtpCodes[] codesExpected)
        {
            bool result = false;
            lock (lockConnection)
            {
                var command = new Custom(strCommand, codesExpected);
                result = this.SendCommand(command, true);
            }
            return result;
        }

        public bool SendCommand(String strCommand)
        {
            return SendCommand(strCommand, FtpCodes.CommandOK, FtpCodes.RequestedFileActionOK, FtpCodes.UserLoggedIn, FtpCodes.EnteringPassiveMode, FtpCodes.AuthSuccessful,
                FtpCodes.FileStatusOK, FtpCodes.SystemStatus, FtpCodes.UserNameOK, FtpCodes.RequestedFileAction, FtpCodes.PathNameCreated, FtpCodes.HelpMessage, FtpCodes.ClosingDataConnection);
        }

        public bool SendCommand(Commands.FtpCommand command)
        {
            bool result = false;
            lock (lockConnection)
            {
                result = this.SendCommand(command, true);
            }
            return result;
        }

        #region Data Command Wrappers

        public bool SendCommand(String dataCommand, String data, FtpDataType dataDirection, IEnumerable<FtpCodes> expectedCodes, TransferProgressCallback callback = null)
        {
            return SendCommand(new Custom(dataCommand, dataDirection, expectedCodes.ToArray()), data, callback);
        }
        public bool SendCommand(String dataCommand, Stream buffer, FtpDataType dataDirection, IEnumerable<FtpCodes> expectedCodes, TransferProgressCallback callback = null)
        {
            var command = new Custom(dataCommand, dataDirection, expectedCodes.ToArray());
            bool result = this.SendCommand(command, buffer, callback);
            return result;
        }

        public bool SendCommand(FtpDataCommand dataCommand, String data, TransferProgressCallback callback = null)
        {
            using (var strm = StringToStream(data))
            {
                // The transfer uses a second stream made from data, so strm still holds the
                // original text; any read-back gives the input back, and data is only a local
                // copy.
                bool result = SendCommand(dataCommand, StringToStream(data), callback);
                if (dataCommand.DataDirection == FtpDataType.Read)
                {
                    StreamReader sr = new StreamReader(strm);
                    data = sr.ReadToEnd();
                    sr.Close();
                }
                return result;
            }
        }

        public virtual bool SendCommand(FtpDataCommand dataCommand, Stream buffer, TransferProgressCallback callback = null)
        {
            bool result = false;
            lock (lockConnection)
            {
                IPEndPoint dataDetails = null;
                // The data endpoint is negotiated (PASV/EPSV or PORT/EPRT) before the transfer
                // command itself, as the protocol requires.
                if (result = GetDataConnectionInfo(out dataDetails))
                {
                    try
                    {
                        result = SetupDataConnection(dataDetails);
                    }
                    catch (Exception ex)
                    {
                        this.GlobalFtpException = ex;
                        result = false;
                    }

                    // A failed passive connect skips the transfer command entirely; the whole data
                    // command is retried once in active mode after reconnecting.
                    if (!m_IsTestingFallback && !result && m_RequiresReconnectAndFallback)
                    {
                        if (ReconnectInFallbackMode())
                        {
                            result = SendCommand(dataCommand, buffer, callback);
                        }

                        return result;
                    }

                    if (result = SendCommand(dataCommand, true))
                    {
                        // In active mode this waits for the server to connect back, which only
                        // happens after the transfer command was accepted; in passive mode it
                        // returns the client connected earlier.
                        TcpClient dataClient = GetDataClient();
                        if (dataClient != null)
                        {
                            FtpReply finalResult = null;
                            switch (dataCommand.DataDirection)
                            {
                                case FtpDataType.Read:
                                    result = RetrieveData(dataClient, buffer, callback, out finalResult);
                                    break;

                                case FtpDataType.Write:
                                    result = SendData(dataClient, buffer, callback, out finalResult);
                                    break;

                                case FtpDataType.None:
                                    result = true;
                                    break;
                            }

                            // The reply read after the transfer closes is kept as the error when
                            // the transfer did not end with ClosingDataConnection.
                            if (!result && finalResult != null && finalResult.Code != FtpCodes.ClosingDataConnection)
                                GlobalFtpException = new CommandFailedException(finalResult);

                            buffer.Flush();

                            // Each transfer uses a fresh data connection, so it is closed here
                            // even on success; RetrieveData and SendData have closed it already, which
                            // leaves Client null.
                            dataClient.Client?.Close();
                            dataClient.Close();
                        }
                        else
                        {
                            // No data connection came, so nothing was transferred; GetDataClient
                            // has recorded why.
                            result = false;
                        }
                    }
                }
            }
            return result;
        }
        #endregion
		
        /// <summary>
        /// Reads data from the data connection on the server
        /// </summary>
        /// <param name="newdata">Strign to recieve the data read</param>
        /// <returns>True if data read, false otherwise</returns>
        private bool RetrieveData(TcpClient client, out String newdata, Encoding encoding)
        {
            byte[] responseData = null;
            FtpReply finalResult = null;
            if (RetrieveData(client, out responseData, null, out finalResult))
            {
                newdata = encoding.GetString(responseData);
                return true;
            }
            else
            {
                newdata = null;
                return false;
            }
        }

        /// <summary>
        /// Reads data from the data connection on the server
        /// </summary>
        /// <param name="newdata">Bytes to recieve the data read</param>
        /// <returns>True if data read, false otherwise</returns>
        private bool RetrieveData(TcpClient client, out byte[] newdata, TransferProgressCallback callback, out FtpReply finalResult)
        {
            bool result = false;
            newdata = new byte[0];
            using (MemoryStream memstrm = new MemoryStream())
            {
                if (result = RetrieveData(client, memstrm, callback, out finalResult))
                {
                    newdata = memstrm.ToArray();
                }
            }

            return result;
        }

        private bool RetrieveData(TcpClient client, Stream outputStream, TransferProgressCallback callback, out FtpReply finalResult)
        {
            bool result = true;
            finalResult = null;
            if (client == null)
            {
                return false;
            }

            Stream io = null;
            try
            {
                DateTime start = DateTime.Now;
                // With security on, the data channel gets its own TLS handshake, matching PROT P
                // sent at login.
                io = m_FtpClientSettings.UseSecurity ? SetupSecureConnection(client.GetStream(), false) : client.GetStream();

                io.ReadTimeout = m_intTimeout;
                io.WriteTimeout = m_intTimeout;
                byte[] buffer = new byte[1024];
                String strResponse = null;
                int read = 0;
                int total = 0;

                do
                {
                    read = io.Read(buffer, 0, buffer.Length);
                    outputStream.Write(buffer, 0, read);
                    total += read;
                    if (callback != null)
                        callback.Invoke(total, DateTime.Now - start);
                    // Only the last chunk read is decoded for logging, so the Response log entry
                    // holds the tail of the data, not the whole transfer.
                    strResponse = Encoding.UTF8.GetString(buffer, 0, read);
                } while (read != 0);

                FireMessageLog(FtpClient.MessageState.Response, strResponse);
            }
            catch (Exception ex)
            {
                result = false;
                this.GlobalFtpException = ex;
                this.FireMessageLog(MessageState.Error, String.Format("{0} ({1})", Language.srFailedToRetrieve, ex.Message));
            }
            finally
            {
                if (io != null)
                    io.Close();

                // Closing the data connection first lets the server send its completion reply,
                // which is then read from the control connection.
                client.Close();
                finalResult = GetReply();
            }

            // Success needs both a read loop that did not throw and the server's final reply.
            return result && finalResult.Code == FtpCodes.ClosingDataConnection;
        }

        /// <summary>
        /// Sends data to the data connection on the server
        /// </summary>
        /// <param name="uploadData">Data to send to the server</param>
        /// <returns>True if data sent successfully, false otherwise</returns>
        private bool SendData(TcpClient client, String uploadData, TransferProgressCallback callback, out FtpReply finalResult)
        {
            byte[] data = Encoding.UTF8.GetBytes(uploadData);
            using (MemoryStream ms = new MemoryStream(data, 0, data.Length))
            {
                return this.SendData(client, ms, callback, out finalResult);
            }
        }

        private bool SendData(TcpClient client, Stream stream, TransferProgressCallback callback, out FtpReply finalResult)
        {
            bool result = true;
            finalResult = null;

            Stream io = null;
            try
            {
                DateTime start = DateTime.Now;
                io = m_FtpClientSettings.UseSecurity ? SetupSecureConnection(client.GetStream(), false) : client.GetStream();
                        
                io.ReadTimeout = m_intTimeout;
                io.WriteTimeout = m_intTimeout;
                byte[] buffer = new byte[1024];

                int read = 0;
                int total = 0;

                do
                {
                    read = stream.Read(buffer, 0, buffer.Length);

                    // The callback still runs on the final zero-byte read, so listeners always see
                    // the final total once.
                    if (read > 0)
                    {
                        io.Write(buffer, 0, read);
                        total += read;
                    }

                    if (callback != null)
                        callback.Invoke(total, DateTime.Now - start);

                } while (read > 0);
                    
                
            }
            catch (Exception ex)
            {
                result = false;
                this.GlobalFtpException = ex;
                this.FireMessageLog(MessageState.Error, String.Format("{0} ({1})", Language.srFailedToSend, ex.Message));
            }
            finally
            {
                if (io != null)
                    io.Close();

                client.Close();
                finalResult = GetReply();
            }

            return result && finalResult.Code == FtpCodes.ClosingDataConnection;
        }

        /// <summary>
        /// Retrieves an FtpResponse from the server.
        /// </summary>
        private FtpReply GetReply()
        {
            FtpReply result = null;

            try
            {
                result = FtpReply.Parse(m_ctrlStreamReader);
            }
            catch (Exception ex)
            {
                GlobalFtpException = ex;
                result = new FtpReply(FtpCodes.ExceptionOccurred, ex.Message);

                // A reply that cannot be parsed leaves the control stream out of step, so the
                // connection is closed and a synthetic ExceptionOccurred reply returned in place
                // of null.
                CloseControlStreams();
            }
            FireMessageLog(FtpClient.MessageState.Response, result.ToString());
            return result;
        }

        /// <summary>
        /// Ensures that the connection hasn't droped client-side. Can't account for cut-offs
        /// on the server or from upstream providers.
        /// </summary>
        /// <returns></returns>
        private bool TestConnection()
        {
            String response = String.Empty;
            bool result = false;
            try
            {
                result = PrintWorkingDirectory(out response);
            }
            catch
            {

            }
            return result;
        }

        /// <summary>
        /// Reconnects on fixed local source ports and probes each with a listing; presumably some
        /// networks only let server-initiated data connections through when the control connection
        /// comes from certain ports. The first successful listing keeps the connection.
        /// </summary>
        private bool ReconnectInFallbackMode()
        {
            FireMessageLog(MessageState.Status, "Attempting to fall back to active mode.");

            bool result = false;
            int lastTestedPort = -1;
            if (m_ctrlClient != null)
            {
                // The port the current control connection already uses is skipped, since it has
                // just failed.
                lastTestedPort = (m_ctrlClient.Client.LocalEndPoint as IPEndPoint).Port;
            }

            foreach (var knownPort in m_KnownFallbackPorts)
            {
                if (knownPort != lastTestedPort)
                {
                    FireMessageLog(MessageState.Status, String.Format("Attempting connection on local port {0}", knownPort));
                    if (result = Reconnect(knownPort))
                    {
                        m_IsFallbackMode = true;
                        List<FtpStorage> listing = null;
                        m_IsTestingFallback = true;
                        // The probe listing runs with m_IsTestingFallback set so its own failure
                        // does not trigger another fallback attempt.
                        if(!(result = ListDirectory(out listing)))
                        {
                            Close();
                        }
                        m_IsTestingFallback = false;
                    }

                    // Only the first known port that differs from lastTestedPort is tried; whether
                    // it succeeds or fails the loop stops, and on failure the random range below
                    // is used.
                    if (!result)
                        break;
                    else
                    {
                        FireMessageLog(MessageState.Status, "Active mode fallback successful.");
                        break;
                    }
                }
            }


            if(!result)
            {
                for(int i = 0; i < 100; i++)
                {
                    // Up to 100 random source ports in 2000..4999 are tried; Next excludes the
                    // upper bound 5000.
                    int portTest = m_PortRandomiser.Next(m_KnownFallbackRangeStart, m_KnownFallbackRangeEnd);
                    if(portTest != lastTestedPort)
                    {
                        FireMessageLog(MessageState.Status, String.Format("Attempting fallback connection on local port {0}", portTest));
                        if (result = Reconnect(portTest))
                        {
                            m_IsFallbackMode = true;
                            List<FtpStorage> listing = null;
                            m_IsTestingFallback = true;
                            if (!(result = ListDirectory(out listing)))
                            {
                                Close();
                            }
                            m_IsTestingFallback = false;
                        }

                        if (result)
                            break;
                    }
                }
            }

            return result;
        }

        #endregion

        #region Networking Support Methods

        /// <summary>
        /// Determines if the host name is an ip address (v4 or v6), if not it will resolve
        /// the hostname.
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        IPAddress ResolveServerIP(string host)
        {
            // host could be an IP (v4 and v6) - let's see if it is.
            IPAddress serverAddress;
            if (IPAddress.TryParse(host, out serverAddress))
                return serverAddress;

            IPHostEntry hostEntry = Dns.GetHostEntry(host);
            // The last address returned by DNS is used, whatever its family.
            foreach (IPAddress address in hostEntry.AddressList)
            {
                serverAddress = address;
            }
            return serverAddress;
        }

        /// <summary>
        /// Uses the remotes IP resolution service to determine this machines external IP.
        /// </summary>
        /// <returns></returns>
        private bool GetExternalIP()
        {
            bool result = false;

            // The external IP is cached for five minutes; the services in ExternalIPResources are
            // tried in order until one returns a non-empty body.
            if (m_ExternalIP == null || DateTime.Now.Subtract(m_LastExternalIPCheck).TotalMinutes > 5)
            {
                foreach (var resource in m_FtpClientSettings.ExternalIPResources)
                {
                    try
                    {
                        var request = WebRequest.Create(new Uri(resource));
                        var response = request.GetResponse();

                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            // The whole response body is taken as the address and later parsed
                            // with IPAddress.Parse, so a service must return only the bare
                            // address.
                            m_ExternalIP = reader.ReadToEnd();
                        }

                        if (!String.IsNullOrEmpty(m_ExternalIP))
                        {
                            m_LastExternalIPCheck = DateTime.Now;
                            return true;
                        }
                    }
                    catch
                    {

                    }
                }
            }
            else
            {
                return true;
            }

            GlobalFtpException = new Exception("Could not locate external IP.");
            return result;
        }

        private MemoryStream StringToStream(String data)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Establishes an active-mode connection with the FTP Server
        /// </summary>
        /// <returns>true if connected, false if no valid connection could be made</returns>
        private bool EstablishActiveMode(out IPEndPoint connectionEndPoint)
        {
            bool result = false;
            connectionEndPoint = null;

            // ugly bug in OS where even though we tell the socket to bind to 0 and
            // let the OS provide us with an open port, it sometimes binds weird and thus the FTP never properly
            // completes. this should reduce the cases of that considerably. I've noticed this bug before in
            // networking frameworks that use sockets, but don't always reuse the socket right away.
            if (StartActiveModeListener())
            {
                if (!m_FtpClientSettings.UseExternalIPForActiveMode || GetExternalIP())
                {
                    int port = (m_DataListener.LocalEndpoint as IPEndPoint).Port;
                    // This returned endpoint is only informational in active mode; the address
                    // actually announced to the server is built below.
                    connectionEndPoint = new IPEndPoint(IPAddress.Any, port);

                    IPEndPoint activeModeClientDetails = null;
                    // local routers usually will return our local IP address. This is problematic if we are attempting to use FTP over the internet, or to servers that won't route back to our ISP IP.
                    // this option allows us to bypass that.
                    if (m_FtpClientSettings.UseExternalIPForActiveMode)
                    {
                        activeModeClientDetails = new IPEndPoint(IPAddress.Parse(m_ExternalIP), port);
                    }
                    else
                    {
                        activeModeClientDetails = new IPEndPoint((m_ctrlClient.Client.LocalEndPoint as IPEndPoint).Address, port);
                    }

                    // Only an IPv6 control socket uses EPRT; PORT can carry IPv4 addresses only.
                    if (m_ctrlClient.Client.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        EPRT p = new EPRT(activeModeClientDetails);
                        result = SendCommand(p, true);
                    }
                    else // We're either using an IPv4/IPv6 hybrid stack (dual stack) or we're using exclusively IPv4.
                    {
                        PORT p = new PORT(activeModeClientDetails);
                        result = SendCommand(p, true);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Starts an active-mode listener for passive-mode connection reply emulation.
        /// </summary>
        /// <param name="portCount">Determines the number of ports tried when opening the listener</param>
        /// <returns>if the listener was successfully created</returns>
        private bool StartActiveModeListener(int portCount = 100)
        {
            bool result = false;

            // A specific configured port gets one attempt, because retrying the same port gives
            // the same result.
            int attempts = m_FtpClientSettings.ActiveModePortBehavior == ActiveModePort.SpecificPort ? 1 : portCount;

            for (int i = 0; i < attempts; i++)
            {
                int portToCheck = GetActiveModePort();
                try
                {
                    m_DataListener = new TcpListener(m_ctrlClient.Client.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, portToCheck);
                    m_DataListener.Start();
                    result = true;
                }
                catch
                {
                    // If the TcpListener constructor itself threw, m_DataListener may still hold a
                    // previous listener or null here.
                    m_DataListener.Stop();
                    continue;
                }
                break;
            }
            return result;
        }

        /// <summary>
        /// Establishes a passive-mode connection with the FTP Server and provides ephemeral port # to listen or send to.
        /// </summary>
        /// <returns>true if connected, false if no valid connection could be made</returns>
        private bool GetDataConnectionInfo(out IPEndPoint dataConnectionEndPoint)
        {
            dataConnectionEndPoint = null;

            if ((m_ctrlClient == null) || (m_ctrlClient.Connected == false))
                return false;

            if (IsConnected)
            {
                if (m_FtpClientSettings.UseActiveMode || m_IsFallbackMode)
                {
                    return EstablishActiveMode(out dataConnectionEndPoint);
                }
                else
                {
                    PASV pasv = new PASV();
                    // EPSV is used only on an IPv6 control socket; if it fails the code falls back
                    // to PASV.
                    EPSV epsv = new EPSV(m_ctrlClient.Client.RemoteEndPoint as IPEndPoint);

                    if (m_ctrlClient.Client.AddressFamily == AddressFamily.InterNetworkV6 && SendCommand(epsv, true))
                    {
                        dataConnectionEndPoint = epsv.DataConnection;
                    }
                    else if (SendCommand(pasv, true))
                    {
                        dataConnectionEndPoint = pasv.DataConnection;
                    }
                    else
                        return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets up a new connection using the passed-in data details. This function sets up both a passive mode and active mode, but only supports one data connection at a time.
        /// </summary>
        /// <param name="dataConnectionDetails">The passive-mode response from the FTP Server</param>
        /// <returns></returns>
        private bool SetupDataConnection(IPEndPoint dataConnectionDetails)
        {
            if (!m_FtpClientSettings.UseActiveMode && !m_IsFallbackMode)
            {
                try
                {
                    // The command-line switch simulates a passive connect failure so the
                    // active-mode fallback can be exercised.
                    if (m_ForceFallbackMode)
                        throw new SocketException();

                    // The data socket binds to the same local address as the control connection so
                    // both leave from the same interface.
                    IPEndPoint localEndpoint = new IPEndPoint((m_ctrlClient.Client.LocalEndPoint as IPEndPoint).Address, 0);
                    m_DataClient = new TcpClient(localEndpoint);
                    m_DataClient.Connect(dataConnectionDetails.Address.ToString(), dataConnectionDetails.Port);
                }
                catch (SocketException)
                {
                    if(!m_IsTestingFallback)
                    {
                        FireMessageLog(MessageState.Status, "Passive mode failed, falling back to active mode.");
                        // Set only outside the fallback probe, so the public methods know to
                        // reconnect in active mode.
                        m_RequiresReconnectAndFallback = true;
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Waits for a server to connect to an active-mode connection and gives the client access to a TcpClient instance for data transfer
        /// </summary>
        /// <returns></returns>
        private TcpClient GetDataClient()
        {
            TcpClient client = null;

            if (m_FtpClientSettings.UseActiveMode || m_IsFallbackMode)
            {
                if (m_DataListener != null)
                {
                    // The accept completes on another thread and writes client through the
                    // closure; the wait below is on the callback's own signal, so client is set
                    // before the listener closes, and gives it up to 20 seconds.
                    var accepted = new ManualResetEvent(false);
                    var testConnectionAsync = m_DataListener.BeginAcceptTcpClient((res) =>
                        {
                            try
                            {
                                if (m_DataListener != null)
                                {
                                    client = (res.AsyncState as TcpListener).EndAcceptTcpClient(res);
                                }
                            }
                            catch
                            {

                            }
                            accepted.Set();
                        }, m_DataListener);

                    // A timed-out wait returns with client still null; closing the listener then
                    // ends the pending accept, whose exception the callback ignores.
                    accepted.WaitOne(20000);

                    CloseActiveModeListener();

                    if (client == null)
                    {
                        GlobalFtpException = new TimeoutException("Server did not or could not establish active mode connection with client.");
                    }

                    // m_DataClient is replaced even with null, so a stale passive client is never
                    // reused in active mode.
                    m_DataClient = client;
                }
            }
            return m_DataClient;
        }

        private void CloseActiveModeListener()
        {
            m_DataListener.Stop();
            m_DataListener = null;
        }

        /// <summary>
        /// Gets an active mode port based on the value of ActiveModePortBehavior and other affecitng properties on 
        /// the current instance.
        /// </summary>
        /// <returns></returns>
        private int GetActiveModePort()
        {
            switch (m_FtpClientSettings.ActiveModePortBehavior)
            {
                case ActiveModePort.RandomPort:
                    return 0;
                case ActiveModePort.PortRange:
                    // Random.Next excludes the maximum, so ActivePortRangeMaximum itself is never
                    // chosen.
                    return this.m_PortRandomiser.Next(m_FtpClientSettings.ActivePortRangeMinimum, m_FtpClientSettings.ActivePortRangeMaximum);
                case ActiveModePort.SpecificPort:
                    return m_FtpClientSettings.ActiveModePort;
                default:
                    return 0;
            }
        }

        private void DisconnectTCPClient(TcpClient client)
        {
            if (client.Connected)
            {
                client.Client.Close();
                client.Close();
            }
        }

        #endregion

        #region Security Methods
        /// <summary>
        /// Upgrades the given network stream to an SslStream. Don't attempt to access the stream once passed into this method, as managed resources maybe invalidated.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="IsControl"></param>
        /// <returns></returns>
        private Stream SetupSecureConnection(Stream stream, bool IsControl)
        {
            // Pending plain-text writes are flushed before the stream is wrapped, so they are not
            // mixed into the TLS handshake.
            if (IsConnected)
                m_ctrlClient.GetStream().Flush();

            var io = new SslStream(
                stream,
                true,
                new RemoteCertificateValidationCallback(ValidateServerCertificate));

                
            X509CertificateCollection certificates = new X509CertificateCollection();
            io.AuthenticateAsClient(m_FtpClientSettings.ServerName.Replace("ftp://", "").Trim(DIRECTORY_SEPERATOR), certificates, SslProtocols.Tls12 | SslProtocols.Tls13, false);

            if (IsControl)
            {
                SetupControlReadWrite(io);
            }

            return io;
        }

        private bool CheckSecurity(SecurityProtocolType protocol)
        {
            return m_FtpClientSettings.UseSecurity && m_FtpClientSettings.SSLSecurity == protocol;
        }

        private bool SetProtectionParameters()
        {
            bool result = true;
            // PBSZ 0 is the only buffer size valid over TLS and must be sent before PROT.
            PBSZ pbsz = new PBSZ(0);
            if (result = SendCommand(pbsz, true))
            {
                PROT prot = new PROT(PROT.ProtectionLevel.P);
                result = SendCommand(prot, true);
            }

            return result;
        }

        private bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            bool result = true;

            // The first certificate on a connection must pass normal validation and is pinned;
            // every later handshake, such as each TLS data channel, must present the same
            // certificate or the handshake throws.
            if (m_SslServerCertificate == null)
            {
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    // The first certificate must validate without errors.
                    // Any following calls will be compared to the first certificate we recieve over the same channel
                    result = false;
                }

                if (result)
                {
                    // Save for comparrison with other queries, must make it a new object because I don't trust
                    // the original certificate object being in tact.
                    m_SslServerCertificate = new X509Certificate(certificate.Export(X509ContentType.Cert));
                }
            }
            else
            {
                if (!m_SslServerCertificate.Equals(certificate))
                {
                    // The certificate differs from the one first received on this connection.
                    throw new Exception(Language.srDuplicateCertificate);
                }
            }
            return result;
        }

        /// <summary>
        /// Closes and resets the control connection client to the FTP Server.
        /// </summary>
        private bool Reconnect(int localPort = 0)
        {
            // Close sends QUIT before reconnecting, so the server ends the old session cleanly.
            if (IsConnected)
                Close();

            return Connect(localPort);
        }
        #endregion

        #region Control Stream Management

        /// <summary>
        /// Initialises the TcpClient on the server's supplied port and creates a pair of
        /// reader/writer for communication.
        /// </summary>
        private Stream SetupControlConnection()
        {
            var stm = m_ctrlClient.GetStream();
            SetupControlReadWrite(stm);
            return stm;
        }

        private void SetupControlReadWrite(Stream stream)
        {
            stream.ReadTimeout = m_intTimeout;
            stream.WriteTimeout = m_intTimeout;

            // Use UTF8, but don't permit the byte-order mark. This should help prevent a difference in
            // implementations regarding readers/writers prepending BOMs on a per packet basis.
            var utf8 = new UTF8Encoding(false);
            m_ctrlStreamReader = new StreamReader(stream, utf8);
            m_ctrlStreamWriter = new StreamWriter(stream, utf8);

            // FTP commands on the control connection are terminated by CRLF.
            m_ctrlStreamWriter.NewLine = "\r\n";
        }

        /// <summary>
        /// Closes all streams and stream related processes.
        /// </summary>
        private void CloseControlStreams()
        {
            // Taking lockRead keeps the control connection from being torn down while SendCommand
            // is writing or reading on it.
            if (lockRead != null)
            {
                lock (lockRead)
                {
                    if (m_ctrlClient != null)
                    {
                        m_ctrlClient.Client.Close();
                        m_ctrlClient.Close();
                    }
                    if (m_ctrlStreamReader != null)
                        m_ctrlStreamReader.Close();
                    if (m_ctrlStreamWriter != null)
                        m_ctrlStreamWriter.Close();

                    m_ctrlClient = null;
                    // The pinned certificate is cleared with the connection, so a new connection
                    // pins afresh.
                    m_SslServerCertificate = null;
                }
            }
        }

        #endregion

        #region Communication Methods

        /// <summary>
        /// Fires a "MessageLog" event with the supplied data.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="message"></param>
        protected void FireMessageLog(FtpClient.MessageState state, String message)
        {
            if (this.MessageLog != null)
            {
                // From a debugging point of view it is probably more useful to have this timestamp on the actual log.
                MessageLog(this.m_FtpClientSettings, state, DateTime.Now, message);
            }
        }

        #endregion

        #region Command Methods

        /// <summary>
        /// Sends the specified client name to the FTP Server
        /// </summary>
        /// <returns>true if successful, false otherwise</returns>
        private bool CLNT()
        {
            return this.SendCommand(new CLNT(m_FtpClientSettings.ClientToString()), true);
        }

        /// <summary>
        /// Changes the working directory on the FTP Server to the one specified.
        /// </summary>
        /// <param name="a_strDirectory">The directory to change to</param>
        /// <returns>True if successful</returns>
        private bool CWD(params string[] a_strDirectory)
        {
            bool result = true;
            if (result = this.SendCommand(new CWD(a_strDirectory[0]), true))
            {
                // The stored working directory is the one the server names after the change, so a
                // relative path is stored as the absolute path it led to.
                PWD();
            }

            return result;
        }

        /// <summary>
        /// Gets a directory listing from the FTP Server
        /// </summary>
        /// <param name="a_ftpListDetails">The parsed listing entries</param>
        private bool LIST<TStorageType>(out IEnumerable<TStorageType> a_ftpListDetails, params string[] directory) 
            where TStorageType : FtpStorage
        {
            bool result = false;

            MemoryStream strm = new MemoryStream();

            StreamReader sr = new StreamReader(strm);
            var list = new List<TStorageType>();


            for (int i = 0; i < directory.Length; i++)
            {
                if (result = SendCommand(new LIST(directory[i]), strm))
                {
                    strm.Seek(0, SeekOrigin.Begin); // go to the beginning.
                    String data = sr.ReadToEnd();
                    String[] p = data.Split(new String[]{"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
                    FireMessageLog(FtpClient.MessageState.Data, data);
                    foreach (string line in p)
                    {
                        var element = (TStorageType)Activator.CreateInstance(typeof(TStorageType), m_FtpClientSettings);
                        // Every entry is parsed against directory[0], so all entries are labelled
                        // with the first directory even when several are listed.
                        if (element.Parse(line, directory[0], FtpStorage.ParseType.Auto))
                            list.Add(element);
                    }
                }

                // The buffer is emptied between directories so each listing is parsed separately.
                strm.SetLength(0);
            }

            sr.Close();

            a_ftpListDetails = list;
            return result;
        }

        private bool LISTRaw(out object a_ftpListDetails, params string[] directory)
        {
            bool result = false;

            MemoryStream strm = new MemoryStream();

            StreamReader sr = new StreamReader(strm);
            a_ftpListDetails = String.Empty;

            for (int i = 0; i < directory.Length; i++)
            {
                if (result = SendCommand(new LIST(directory[i]), strm))
                {
                    strm.Seek(0, SeekOrigin.Begin); // go to the beginning.
                    // With several directories only the last successful listing is returned, and
                    // result reflects the last one only.
                    a_ftpListDetails = sr.ReadToEnd();
                }

                strm.SetLength(0);
            }
            FireMessageLog(FtpClient.MessageState.Data, (string)a_ftpListDetails);
            sr.Close();
            return result;
        }

        private bool MLSD<TStorageType>(out IEnumerable<TStorageType> a_ftpListDetails, params string[] directory)
            where TStorageType : FtpStorage
        {
            bool result = false;

            var strm = new MemoryStream();
            var sr = new StreamReader(strm);
            var list = new List<TStorageType>();

            for (int i = 0; i < directory.Length; i++)
            {
                var mlsdCommand = new MLSD(directory[i]);

                if (result = SendCommand(mlsdCommand, strm))
                {
                    strm.Seek(0, SeekOrigin.Begin); // go to the beginning.
                    var data = sr.ReadToEnd();
                    FireMessageLog(FtpClient.MessageState.Data, data);
                    list.AddRange(Commands.MLSD.ParseDataResponse<TStorageType>(directory[0], data, this.Settings));
                }

                strm.SetLength(0);
            }

            sr.Close();

            a_ftpListDetails = list;
            return result;
        }

        private bool MLSDRaw(out object a_ftpListDetails, params string[] directory)
        {
            bool result = false;

            MemoryStream strm = new MemoryStream();

            StreamReader sr = new StreamReader(strm);
            a_ftpListDetails = String.Empty;

            for (int i = 0; i < directory.Length; i++)
            {
                var command = new MLSD(directory[i]);
                if (result = SendCommand(command, strm))
                {
                    strm.Seek(0, SeekOrigin.Begin); // go to the beginning.
                    a_ftpListDetails = sr.ReadToEnd();
                }

                strm.SetLength(0);
            }
            FireMessageLog(FtpClient.MessageState.Data, (string)a_ftpListDetails);
            sr.Close();
            return result;
        }

        /// <summary>
        /// Makes a directory on the FTP Server
        /// </summary>
        /// <param name="a_strNewDirectory">The directory to Make</param>
        private bool MKD(params string[] a_strNewDirectory)
        {
            MKD mkd = new MKD(a_strNewDirectory[0]);

            return SendCommand(mkd, true);
        }

        /// <summary>
        /// Sends the password to the FTP Server
        /// </summary>
        /// <param name="a_strPassword">Server password</param>
        private bool PASS(string a_strPassword)
        {
            return SendCommand(new PASS(a_strPassword), true);
        }

        /// <summary>
        /// Returns the present working directory.
        /// </summary>
        private bool PWD()
        {
            return SendCommand(m_WorkingDir, true);
        }

        /// <summary>
        /// Ends the current connection with the FTP Server
        /// </summary>
        /// <returns>true if successful, false otherwise</returns>
        private bool QUIT()
        {
            return SendCommand(new QUIT(), true);
        }

        /// <summary>
        /// Renames the specified file or folder.
        /// </summary>
        /// <param name="a_strDirectories">The file then the new file name.</param>
        private bool RENAME(params string[] a_strDirectories)
        {
            bool result = true;

            // RNTO is sent only after RNFR is accepted, as the protocol requires the pair in this
            // order.
            if (result = SendCommand(new RNFR(a_strDirectories[0]), true))
                result = SendCommand(new RNTO(a_strDirectories[1]), true);

            return result;
        }


        private class RETRStreamArgs
        {
            public string Directory { get; private set; }
            public string Filename { get; private set; }
            public Stream OutputStream { get; private set; }

            public RETRStreamArgs(string path, string fileName, Stream outputStream)
            {
                this.Directory = path;
                this.Filename = fileName;
                this.OutputStream = outputStream;
            }
        }

        private bool RETR(RETRStreamArgs args)
        {
            bool result = false;
            var p = FtpClient.PathCombine(args.Directory, args.Filename);
            var retrieve = new RETR(p);
            result = this.SendCommand(
                retrieve,
                args.OutputStream,
                (int current, TimeSpan timeTaken) =>
                {
                    if (this.DownloadProgress != null)
                        this.DownloadProgress(args.Filename, current, retrieve.Size, timeTaken);
                });

            return result;
        }

        /// <summary>
        /// Removes a directory
        /// </summary>
        /// <param name="a_strNewDirectory">The directory to remove.</param>
        private bool RMD(params string[] a_strNewDirectory)
        {
            RMD rmd = new RMD(a_strNewDirectory[0]);
            return SendCommand(rmd, true);
        }


        private class STORStreamArgs
        {
            public string DestinationPath { get; private set; }
            public Stream Source { get; private set; }

            public STORStreamArgs(string destinationPath, Stream source)
            {
                this.Source = source;
                this.DestinationPath = destinationPath;
            }
        }
        

        private bool STOR(string destPath, Stream source)
        {
            bool result = false;
            var s = new STOR(destPath);
            // Stream length is read up front for progress, so the source must be seekable;
            // Convert.ToInt32 throws for streams over int.MaxValue bytes.
            var total = source.Length;
            result = SendCommand(
                    s,
                    source,
                    (int current, TimeSpan timeTaken) =>
                    {
                        if (this.UploadProgress != null)
                            this.UploadProgress(destPath, current, Convert.ToInt32(total), timeTaken);
                    });

            return result;
        }


        /// <summary>
        /// Sends a file to the FTP Server
        /// </summary>
        /// <param name="args">The destination path and source stream.</param>
        /// <returns>true is successfulm false otherwise</returns>
        private bool STOR(STORStreamArgs args)
        {
            return this.STOR(args.DestinationPath, args.Source);
        }


        /// <summary>
        /// Sets the type of transfer between the client and the FTP Server
        /// </summary>
        /// <param name="eProtocol">ASCII/Binary</param>
        /// <returns>true if successful, false otherwise</returns>
        private bool TYPE(TYPE.TransferProtocol eProtocol)
        {
            return this.SendCommand(new TYPE(eProtocol), true);
        }

        /// <summary>
        /// Sends the username to the FTP Server
        /// </summary>
        /// <param name="a_strUserName">Username to log in as</param>
        private bool USER(string a_strUserName, out bool IsPasswordRequired)
        {
            bool result = true;
            // Defaults to requiring a password, so a failed USER never skips PASS on its own
            // account.
            IsPasswordRequired = true;

            USER user = new USER(a_strUserName);
            if (result = SendCommand(user, true))
            {
                IsPasswordRequired = user.IsPasswordRequired;
            }

            return result;
        }

        /// <summary>
        /// Deletes the file on the other end of the specified path.
        /// </summary>
        /// <param name="a_strRemoteFile">The path and filename of the file to delete</param>
        private bool DELETE(string a_strRemoteFile)
        {
            bool result = true;
            DELE dele = new DELE(a_strRemoteFile);
            result = SendCommand(dele, true);

            return result;
        }

        #endregion
    }
}
