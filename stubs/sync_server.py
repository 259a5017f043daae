#!/usr/bin/env python3
"""Stand-in for the LayoutKeeper cloud sync service (https://sync-service.example/api/sync/),
which CloudSyncStore.cs calls. It keeps what it is given, per licence, in memory or in a folder.

Routes, relative to http://127.0.0.1:PORT/ (an /api/sync/ prefix is accepted too):
  GET    pcs                -> 200 {"pcs": ["pc", ...]}   every PC holding at least one blob
  GET    blob/{pc}/{name}   -> 200 the stored bytes (application/octet-stream), 404 when missing
  PUT    blob/{pc}/{name}   -> 204, keeps the request body (already encrypted by the app)
  DELETE blob/{pc}/{name}   -> 204, also when there was nothing to delete
  DELETE pc/{pc}            -> 204, drops all of that PC's blobs
  DELETE all                -> 204, drops everything held for this licence
Every request needs the headers X-LK-License and X-LK-Instance, else 401. Blobs are kept apart by
the X-LK-License value; the key itself is not checked (the real service would ask the licence server).

Usage: python3 sync_server.py PORT [FOLDER]   (PORT 0 picks a free port; the port is printed when
ready; without FOLDER everything is kept in memory and is gone when the server stops)
Then:  LAYOUTKEEPER_SYNC_SERVER=http://127.0.0.1:PORT/   (the trailing slash is needed)
Python 3 standard library only; listens on 127.0.0.1 only.
"""
import hashlib
import json
import os
import shutil
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit

FOLDER = sys.argv[2] if len(sys.argv) > 2 else None
MEMORY = {}  # licence -> pc -> name -> bytes
LOCK = threading.Lock()


def account(licence):
    # The folder is named by a hash of the licence key, so the key is not written to disk.
    return hashlib.sha256(licence.encode("utf-8")).hexdigest()[:32]


def list_pcs(licence):
    if FOLDER is None:
        return sorted(pc for pc, blobs in MEMORY.get(licence, {}).items() if blobs)
    root = os.path.join(FOLDER, account(licence))
    if not os.path.isdir(root):
        return []
    return sorted(unquote(d) for d in os.listdir(root) if os.listdir(os.path.join(root, d)))


def read(licence, pc, name):
    if FOLDER is None:
        return MEMORY.get(licence, {}).get(pc, {}).get(name)
    path = os.path.join(FOLDER, account(licence), quote(pc, safe=""), quote(name, safe=""))
    if not os.path.isfile(path):
        return None
    with open(path, "rb") as f:
        return f.read()


def write(licence, pc, name, data):
    if FOLDER is None:
        MEMORY.setdefault(licence, {}).setdefault(pc, {})[name] = data
        return
    directory = os.path.join(FOLDER, account(licence), quote(pc, safe=""))
    os.makedirs(directory, exist_ok=True)
    path = os.path.join(directory, quote(name, safe=""))
    with open(path + ".tmp", "wb") as f:
        f.write(data)
    os.replace(path + ".tmp", path)


def delete(licence, pc=None, name=None):
    """Deletes one blob, one PC (name None) or everything for the licence (pc None)."""
    if FOLDER is None:
        held = MEMORY.get(licence, {})
        if pc is None:
            held.clear()
        elif name is None:
            held.pop(pc, None)
        else:
            held.get(pc, {}).pop(name, None)
        return
    path = os.path.join(FOLDER, account(licence))
    if pc is not None:
        path = os.path.join(path, quote(pc, safe=""))
    if name is not None:
        path = os.path.join(path, quote(name, safe=""))
        if os.path.isfile(path):
            os.remove(path)
    elif os.path.isdir(path):
        shutil.rmtree(path)


class Handler(BaseHTTPRequestHandler):
    def _answer(self, status, body=None, content_type="application/json"):
        data = json.dumps(body).encode("utf-8") if isinstance(body, dict) else (body or b"")
        self.send_response(status)
        if status != 204:
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _handle(self, method):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        licence = (self.headers.get("X-LK-License") or "").strip()
        if not licence or not self.headers.get("X-LK-Instance"):
            return self._answer(401, {"error": "X-LK-License and X-LK-Instance are required"})
        path = urlsplit(self.path).path
        path = path[len("/api/sync/"):] if path.startswith("/api/sync/") else path[1:]
        parts = [unquote(p) for p in path.split("/")]
        if any(p in ("", ".", "..") for p in parts):
            return self._answer(404, {"error": "not found"})
        with LOCK:
            if parts == ["pcs"] and method == "GET":
                return self._answer(200, {"pcs": list_pcs(licence)})
            if len(parts) == 3 and parts[0] == "blob":
                if method == "GET":
                    data = read(licence, parts[1], parts[2])
                    if data is None:
                        return self._answer(404, {"error": "no such blob"})
                    return self._answer(200, data, "application/octet-stream")
                if method == "PUT":
                    write(licence, parts[1], parts[2], body)
                    return self._answer(204)
                if method == "DELETE":
                    delete(licence, parts[1], parts[2])
                    return self._answer(204)
            if len(parts) == 2 and parts[0] == "pc" and method == "DELETE":
                delete(licence, parts[1])
                return self._answer(204)
            if parts == ["all"] and method == "DELETE":
                delete(licence)
                return self._answer(204)
        return self._answer(404, {"error": "not found"})

    def do_GET(self):
        self._handle("GET")

    def do_PUT(self):
        self._handle("PUT")

    def do_DELETE(self):
        self._handle("DELETE")


def main():
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
