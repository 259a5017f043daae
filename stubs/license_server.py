#!/usr/bin/env python3
"""Stand-in for the licence-key server: Polar's customer-portal licence-key endpoints
(https://api.polar.sh/v1/customer-portal/license-keys/), which PolarServer.cs calls.

It answers POST .../activate, .../validate and .../deactivate the way the real server answers a
key it does not know: 404 {"type": "ResourceNotFound", "detail": "Not found"}, which PolarServer
reads as "That license key wasn't found". It knows no keys: every key is refused.

Usage: python3 license_server.py PORT        (PORT 0 picks a free port; the port is printed when ready)
Then:  LAYOUTKEEPER_LICENSE_SERVER=http://127.0.0.1:PORT/   (the trailing slash is needed)
Python 3 standard library only; listens on 127.0.0.1 only.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ACTIONS = ("activate", "validate", "deactivate")


class Handler(BaseHTTPRequestHandler):
    def _answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        # The request body (key, organization_id, label or activation_id) is read and dropped:
        # no key is known here, so none can pass.
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.split("?")[0].rstrip("/").rsplit("/", 1)[-1] in ACTIONS:
            self._answer(404, {"type": "ResourceNotFound", "detail": "Not found"})
        else:
            self._answer(404, {"detail": "Not Found"})

    def do_GET(self):
        self._answer(404, {"detail": "Not Found"})


def main():
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
