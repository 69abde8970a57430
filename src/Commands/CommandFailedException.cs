/*
 * Wraps a server reply in an exception whose message is the reply's text and which keeps the
 * reply.
 */
using System;

namespace Valmebex.Communications.FTP.Commands
{
    public class CommandFailedException : Exception
    {
        public FtpReply FtpReply { get; private set; }

        public CommandFailedException(FtpReply reply)
            : base(reply.ToString())
        {
            this.FtpReply = reply;
        }
    }
}
