#!/usr/bin/env python3
"""Stand-in for the vendor website's three calls (https://vendor.example/api/...), which the App makes:
  POST api/report     ReportProblemForm, through DiagnosticReport.SendAsync: a problem report
                      {"message", "email", "report", "version", "vskey"} -> kept as FOLDER/report-N.txt, 200
  POST api/review     ReviewForm, through Review.SendAsync: a review {"name", "rating", "comment",
                      "licenseKey", "instanceId", "appVersion", "language"} -> kept as
                      FOLDER/review-<licence id>.json, 200; 409 when that licence already left one
  POST api/lock-code  RecoveryPrompt, through PasscodeRecovery.SendEmailCodeAsync: {"email", "code",
                      "language"} -> the email the website would send is appended to FOLDER/mail, 200
A body (sent with a Content-Length or chunked) it can't read gets 400 {"error": "..."}; any other address 404 {"error": "..."}.
The licence id is the SHA-256 of the trimmed key, as Review.LicenseId counts it, so the key is not kept on disk.

Usage: python3 website.py PORT FOLDER   (PORT 0 picks a free port; the port is printed when ready)
Then:  LAYOUTKEEPER_WEBSITE=http://127.0.0.1:PORT/   (the trailing slash is needed)
Python 3 standard library only; listens on 127.0.0.1 only.
"""
import hashlib
import json
import os
import sys
import threading
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

FOLDER = sys.argv[2]
LOCK = threading.Lock()
# The fields each call must carry, and their JSON types.
FIELDS = {
    "report": {"message": str, "email": str, "report": str, "version": str},
    "review": {"name": str, "rating": int, "comment": str, "licenseKey": str},
    "lock-code": {"email": str, "code": str},
}


def report(body):
    n = 1
    while os.path.exists(os.path.join(FOLDER, f"report-{n}.txt")):
        n += 1
    with open(os.path.join(FOLDER, f"report-{n}.txt"), "w", encoding="utf-8") as f:
        f.write(f"Received: {datetime.now():%Y-%m-%d %H:%M:%S}\nFrom: {body['email']}\nVersion: {body['version']}\n\n"
                f"{body['message']}\n\n--- Diagnostic report ---\n{body['report']}\n")
    return 200, {}


def review(body):
    licence = hashlib.sha256(body["licenseKey"].strip().encode("utf-8")).hexdigest().upper()
    path = os.path.join(FOLDER, f"review-{licence}.json")
    if os.path.exists(path):
        return 409, {"error": "This license has already left a review."}
    kept = {k: v for k, v in body.items() if k != "licenseKey"}
    with open(path, "w", encoding="utf-8") as f:
        json.dump(kept, f, ensure_ascii=False, indent=2)
    return 200, {}


def lock_code(body):
    with open(os.path.join(FOLDER, "mail"), "a", encoding="utf-8") as f:
        f.write(f"Date: {datetime.now():%Y-%m-%d %H:%M:%S}\nTo: {body['email']}\nSubject: Your LayoutKeeper code\n"
                f"Language: {body.get('language')}\n\nYour code to unlock LayoutKeeper: {body['code']}\n\n")
    return 200, {}


CALLS = {"report": report, "review": review, "lock-code": lock_code}


class Handler(BaseHTTPRequestHandler):
    def _answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        raw = b""  # chunked (as Mono's HttpClient sends JSON): hex size line, data, CRLF; size 0 ends it
        while size := int(self.rfile.readline().split(b";")[0], 16):
            raw += self.rfile.read(size)
            self.rfile.readline()
        while self.rfile.readline().strip():  # trailer lines up to the blank one
            pass
        return raw

    def do_POST(self):
        raw = self._body()
        path = urlsplit(self.path).path
        call = path[len("/api/"):] if path.startswith("/api/") else None
        if call not in CALLS:
            return self._answer(404, {"error": "not found"})
        try:
            body = json.loads(raw.decode("utf-8"))
        except ValueError:
            return self._answer(400, {"error": "The request isn't JSON."})
        missing = [k for k, t in FIELDS[call].items() if not isinstance(body, dict) or type(body.get(k)) is not t]
        if missing:
            return self._answer(400, {"error": f"The request lacks {', '.join(missing)}."})
        with LOCK:
            self._answer(*CALLS[call](body))

    def do_GET(self):
        self._answer(404, {"error": "not found"})


def main():
    os.makedirs(FOLDER, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
