/*
 * Gives names to the numeric replies an FTP server sends, so commands can list the codes they
 * expect and compare replies by name. Each value is the reply number itself, apart from Unknown
 * and ExceptionOccurred.
 */
namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// Reply codes returned by the FTP server.
    /// </summary>
    public enum FtpCodes : int
    {
        /// <summary>
        /// Zero is the enum's default, so an unset code reads as Unknown.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The first digit sorts replies: 1xx preliminary, 2xx done, 3xx needs more input, 4xx
        /// transient failure, 5xx permanent failure.
        /// </summary>
        ExpectAnotherReply = 100,
        RestartMarkerReplay = 110,
        ServiceReadyin_n_Minutes = 120,
        /// <summary>
        /// RETR and STOR both accept 125 or 150 as the opening reply of a transfer.
        /// </summary>
        DataConnectionAlreadyOpen = 125,
        FileStatusOK = 150,
        CommandOK = 200,
        CommandNotImplementedSuperfluous = 202,
        SystemStatus = 211,
        DirectoryStatus = 212,
        FileStatus = 213,
        HelpMessage = 214,
        NAME = 215,
        ServiceReady = 220,
        ServiceClosingControlConnection = 221,
        DataConnectionOpen = 225,
        ClosingDataConnection = 226,
        EnteringPassiveMode = 227,
        EnteringLongPassiveMode = 228,
        EnteringExtendedPassiveMode = 229,
        UserLoggedIn = 230,
        UserLoggedOut = 231,
        LogoutCommandNoted = 232,
        AuthSuccessful = 234,
        RequestedFileActionOK = 250,
        PathNameCreated = 257,
        UserNameOK = 331,
        NeedAccountForLogin = 332,
        RequestedFileAction = 350,
        ServiceNotAvailable = 421,
        CantOpenDataConnection = 425,
        ConnectionClosed = 426,
        InvalidUsernameOrPassword = 430,
        RequestedHostUnavailable = 434,
        RequestedFileActionNotTaken = 450,
        RequestionActionAborted = 451,
        RequestedActionNotTaken = 452,
        SyntaxErrorUnrecognised = 500,
        SyntaxErrorInArguments = 501,
        CommandNotImplemented = 502,
        BadSequenceOfCommands = 503,
        CommandNotImplementedForParameter = 504,
        NotLoggedIn = 530,
        NeedAccountForStoringFiles = 532,
        RequestedActionNotTaken_FileUnavailable = 550,
        RequestedActionAborted = 551,
        RequestedFileActionAborted = 552,
        RequestedActionNotTaken_FileNameNotAllowed = 553,
        IntegrityProtectedReply = 631,
        ConfidentialityAndIntegrityProtectedReply = 632,
        ConfidentialityProtectedReply = 633,
        /// <summary>
        /// 9999 lies outside any reply number, so it cannot clash with a server code.
        /// </summary>
        ExceptionOccurred = 9999,
    }
}
