/*
 * Holds the fixed messages the client reports. FtpReply.Parse and EPSV both format
 * srDoesntConformToFTP as "{0} ({1})", with the bad line or reply in the parentheses.
 */
namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// Messages reported by the client.
    /// </summary>
    internal static class Language
    {
        internal const string srAlreadyConnected = "Already connected.";
        internal const string srConnectedToServer = "Connected to the server";
        internal const string srFailedToConnect = "Failed to connect to the server";
        internal const string srCannotSendWhileDisconnected = "Cannot send a command while disconnected.";
        internal const string srFailedToRetrieve = "Failed to retrieve data";
        internal const string srFailedToSend = "Failed to send data";
        /// <summary>
        /// Reported when a later certificate on the same connection differs from the first one
        /// received.
        /// </summary>
        internal const string srDuplicateCertificate = "The server presented a different certificate from the one first received on this connection.";
        internal const string srDoesntConformToFTP = "The reply does not conform to the FTP protocol";
    }
}
