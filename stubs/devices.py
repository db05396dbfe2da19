#!/usr/bin/env python3
"""Stand-in for the network devices that the service discovers; run it inside a network namespace
with only loopback (see README).

- announces itself to 239.255.250.250:9131 every 3 seconds (gcdiscovery);
- answers an SSDP M-SEARCH on 239.255.255.250:1900 with a LOCATION on its own HTTP server on 127.0.0.1
  (dlnadiscovery), which serves a small description document.
Usage: python3 stubs/devices.py [http port], 8200 by default.
"""
import http.server
import socket
import struct
import sys
import threading
import time

ANNOUNCE_GROUP = ("239.255.250.250", 9131)
SSDP_GROUP = ("239.255.255.250", 1900)
DESCRIPTION = b"""<?xml version="1.0"?>
<root xmlns="urn:schemas-upnp-org:device-1-0"><device><friendlyName>Stand-in renderer</friendlyName></device></root>
"""


def multicast_socket():
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.IPPROTO_IP, socket.IP_MULTICAST_IF, socket.inet_aton("127.0.0.1"))
    return sock


def announce():
    sock = multicast_socket()
    while True:
        sock.sendto(b"announce stand-in extender", ANNOUNCE_GROUP)
        time.sleep(3)


def answer(location):
    sock = multicast_socket()
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind(("", SSDP_GROUP[1]))
    membership = struct.pack("4s4s", socket.inet_aton(SSDP_GROUP[0]), socket.inet_aton("127.0.0.1"))
    sock.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, membership)
    while True:
        search, sender = sock.recvfrom(65535)
        if search.startswith(b"M-SEARCH"):
            print("M-SEARCH from %s:%d" % sender, flush=True)
            sock.sendto(b"HTTP/1.1 200 OK\r\nST: upnp:rootdevice\r\nLOCATION: " + location.encode() + b"\r\n\r\n", sender)


class Description(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(DESCRIPTION)))
        self.end_headers()
        self.wfile.write(DESCRIPTION)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8200
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Description)
threading.Thread(target=announce, daemon=True).start()
threading.Thread(target=answer, args=("http://127.0.0.1:%d/description.xml" % port,), daemon=True).start()
print("devices stand-in, description on 127.0.0.1:%d" % port, flush=True)
server.serve_forever()
