#!/usr/bin/env python3
"""Stand-in for the update site (not the real site): answers the updater's version request and
serves the installer file, on this machine only.

  python3 server.py PORT VERSION [MSI_FILE]

GET /site/program-version?app_code=... -> {"Version": VERSION}
GET /programm/GarvoLio_Deviation.msi   -> the bytes of MSI_FILE, or 404 when none is given.
Point the updater at it with NORSAVAN_UPDATE_SITE=http://127.0.0.1:PORT
"""
import http.server
import json
import sys

PORT, VERSION = int(sys.argv[1]), sys.argv[2]
MSI = sys.argv[3] if len(sys.argv) > 3 else None


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/site/program-version":
            self.reply(200, "application/json", json.dumps({"Version": VERSION}).encode())
        elif path == "/programm/GarvoLio_Deviation.msi" and MSI:
            with open(MSI, "rb") as f:
                self.reply(200, "application/octet-stream", f.read())
        else:
            self.reply(404, "text/plain", b"not found")

    def reply(self, status, kind, body):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
