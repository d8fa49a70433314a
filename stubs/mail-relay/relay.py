#!/usr/bin/env python3
"""Stand-in for the product's recovery mail service (outside; not rebuilt).

Takes what the server app's RecoveryMailClient sends -- POST of JSON {"to": ..., "code": ...} --
and writes each message as a small mail file to a folder instead of sending it.

    python3 stubs/mail-relay/relay.py [port] [folder]     (defaults: 8025, ./mail-out)
    PELBETEC_MAIL_URL=http://127.0.0.1:8025/ <run the server app>
"""
import json
import os
import sys
import time
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8025
OUT = sys.argv[2] if len(sys.argv) > 2 else "mail-out"


class Relay(BaseHTTPRequestHandler):
    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            chunk = self.rfile.read(size)
            self.rfile.readline()
            if size == 0:
                return data
            data += chunk

    def do_POST(self):
        try:
            msg = json.loads(self.body())
            to, code = str(msg["to"]), str(msg["code"])
        except (ValueError, KeyError, TypeError):
            self.send_response(400)
            self.end_headers()
            return
        os.makedirs(OUT, exist_ok=True)
        name = os.path.join(OUT, f"{time.strftime('%Y%m%d-%H%M%S')}-{time.time_ns() % 10**9}.eml")
        with open(name, "w", encoding="utf-8") as f:
            f.write(f"To: {to}\nSubject: Password reset code\n\nYour password reset code is {code}\n")
        self.send_response(200)
        self.end_headers()

    def log_message(self, fmt, *args):
        sys.stderr.write("relay: " + fmt % args + "\n")


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", PORT), Relay).serve_forever()
