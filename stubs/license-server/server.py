#!/usr/bin/env python3
"""Stand-in for the licence server (not the real server): refuses every request with the
wrong-login answer the plug-in handles, on this machine only.

  python3 server.py PORT

Point the plug-in at it with NORSAVAN_LICENSE_SERVER=http://127.0.0.1:PORT
"""
import http.server
import json
import sys

REFUSAL = json.dumps({"errors": {"email": ["Email does not exist or the password is wrong"]}}).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    do_GET = do_POST = refuse


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
