#!/usr/bin/env python3
"""Stand-in for an IR/serial extender: takes CR-terminated text commands over TCP on 127.0.0.1.

Each connection stays open; every command line is answered with one CR-terminated line made from it
("reply to <command>"), and printed. Usage: python3 stubs/extender.py [port], port 4998 by default.
"""
import socketserver
import sys


class Commands(socketserver.BaseRequestHandler):
    def handle(self):
        line = b""
        while True:
            data = self.request.recv(1024)
            if not data:
                return
            for byte in data:
                line += bytes([byte])
                if byte == 13:
                    print("received %r from %s:%d" % (line, *self.client_address), flush=True)
                    self.request.sendall(b"reply to " + line)
                    line = b""


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
port = int(sys.argv[1]) if len(sys.argv) > 1 else 4998
with socketserver.ThreadingTCPServer(("127.0.0.1", port), Commands) as server:
    print("extender stand-in on 127.0.0.1:%d" % port, flush=True)
    server.serve_forever()
