"""The FTP server that the tests run: Debian's pyftpdlib on a free loopback port.

Run with /usr/bin/python3. Prints the port it listens on, then serves until its
standard input closes or it is killed."""
import argparse
import logging
import os
import sys
import threading

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.log import config_logging
from pyftpdlib.servers import FTPServer
from OpenSSL import SSL

parser = argparse.ArgumentParser()
parser.add_argument('--home', required=True)
parser.add_argument('--user', default='tester')
parser.add_argument('--password', default='secret')
parser.add_argument('--host', default='127.0.0.1', help='127.0.0.1 or ::1')
parser.add_argument('--feat', action='append', default=[], help='a line added to FEAT')
parser.add_argument('--certfile', help='PEM with certificate and key: explicit TLS')
parser.add_argument('--implicit', action='store_true', help='TLS before the greeting')
parser.add_argument('--tls13-only', action='store_true', help='no TLS 1.2 or older')
parser.add_argument('--broken-pasv', action='store_true', help='PASV names a closed port')
parser.add_argument('--silent-port', action='store_true', help='PORT is accepted, never connected')
args = parser.parse_args()

base = TLS_FTPHandler if args.certfile else FTPHandler


class Handler(base):
    proto_cmds = dict(base.proto_cmds, CLNT=dict(
        perm=None, auth=False, arg=True, help='Syntax: CLNT <SP> client-name.'))
    auth_failed_timeout = 0
    certfile = args.certfile
    if args.tls13_only:
        ssl_options = base.ssl_options | SSL.OP_NO_TLSv1_2

    def __init__(self, *a, **kw):
        super().__init__(*a, **kw)
        self._extra_feats = self._extra_feats + args.feat

    def ftp_CLNT(self, line):
        self.respond('200 Noted.')

    def ftp_PASV(self, line):
        if args.broken_pasv:
            self.respond('227 Entering passive mode (127,0,0,1,0,1).')
        else:
            super().ftp_PASV(line)

    def ftp_PORT(self, line):
        if args.silent_port:
            self.respond('200 PORT noted.')
        else:
            super().ftp_PORT(line)

    def handle(self):
        if args.implicit:
            self.secure_connection(self.ssl_context)
        else:
            super().handle()

    def handle_ssl_established(self):
        if args.implicit:
            base.handle(self)


authorizer = DummyAuthorizer()
authorizer.add_user(args.user, args.password, args.home, perm='elradfmwMT')
Handler.authorizer = authorizer
config_logging(level=logging.WARNING)
server = FTPServer((args.host, 0), Handler)
print(server.address[1], flush=True)
threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
server.serve_forever(handle_exit=True)
