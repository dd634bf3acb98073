#!/usr/bin/env python3
# Stand-in for BackupReceiverApi, the company's server program that VELTATO SecureBackup's
# "API over HTTPS" destination talks to (the real one can't be had). Python 3 standard library only;
# plain HTTP on the loopback address.
#   python3 backup_receiver.py --port PORT --key API_KEY --folder FOLDER   (port 0: any free one; it prints its address)
# Every request needs the header "X-Api-Key: API_KEY" (401 otherwise). Files are kept as FOLDER/<run>/<file>;
# an upload in progress is kept as FOLDER/.incoming/<run>/<file> until it is completed.
#   GET  /api/backups/ping                          -> {"status": "ok"}
#   GET  /api/backups                               -> [{"run", "file", "size", "modified"}, ...]
#   GET  /api/backups/upload/<run>/<file>           -> {"received": bytes held of the upload}
#   PUT  /api/backups/upload/<run>/<file>?offset=N  body = the chunk at N -> {"received": ...} (409 if N != held)
#   POST /api/backups/upload/<run>/<file>/complete  -> {"size", "sha256"} measured here, file moved into place
#   GET  /api/backups/download/<run>/<file>         -> the file's bytes
import argparse
import datetime
import hashlib
import json
import os
import shutil
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

PREFIX = "/api/backups"


def name(segment):
    segment = unquote(segment)
    if not segment or segment.startswith(".") or "/" in segment or "\\" in segment:
        raise ValueError("bad name: " + segment)
    return segment


class Handler(BaseHTTPRequestHandler):
    def head(self, code, ctype, length):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(length))
        self.send_header("Connection", "close")  # one request per connection, said plainly to the client
        self.end_headers()

    def reply(self, code, data):
        body = json.dumps(data).encode()
        self.head(code, "application/json", len(body))
        self.wfile.write(body)

    def handle_request(self, method):
        url = urlsplit(self.path)
        if self.headers.get("X-Api-Key") != KEY:
            return self.reply(401, {"error": "wrong API key"})
        if not (url.path + "/").startswith(PREFIX + "/"):
            return self.reply(404, {"error": "not found"})
        try:
            parts = [p for p in url.path[len(PREFIX):].split("/") if p]
            action, names = (parts[0], [name(p) for p in parts[1:3]]) if parts else ("", [])
        except ValueError as e:
            return self.reply(400, {"error": str(e)})
        incoming = os.path.join(ROOT, ".incoming", *names)
        final = os.path.join(ROOT, *names)
        held = os.path.getsize(incoming) if os.path.isfile(incoming) else 0

        if method == "GET" and parts == ["ping"]:
            return self.reply(200, {"status": "ok"})
        if method == "GET" and not parts:
            return self.reply(200, list_backups())
        if action == "upload" and len(parts) == 3 and method == "GET":
            return self.reply(200, {"received": held})
        if action == "upload" and len(parts) == 3 and method == "PUT":
            offset = int(parse_qs(url.query).get("offset", ["-1"])[0])
            if offset != held:
                return self.reply(409, {"received": held})
            length = int(self.headers.get("Content-Length", 0))
            os.makedirs(os.path.dirname(incoming), exist_ok=True)
            with open(incoming, "ab") as f:
                while length > 0:
                    block = self.rfile.read(min(length, 1 << 20))
                    if not block:
                        break
                    f.write(block)
                    length -= len(block)
            return self.reply(200, {"received": os.path.getsize(incoming)})
        if action == "upload" and len(parts) == 4 and parts[3] == "complete" and method == "POST":
            os.makedirs(os.path.dirname(incoming), exist_ok=True)
            open(incoming, "ab").close()
            size, sha = measure(incoming)
            os.makedirs(os.path.dirname(final), exist_ok=True)
            os.replace(incoming, final)
            return self.reply(200, {"size": size, "sha256": sha})
        if action == "download" and len(parts) == 3 and method == "GET" and os.path.isfile(final):
            self.head(200, "application/octet-stream", os.path.getsize(final))
            with open(final, "rb") as f:
                shutil.copyfileobj(f, self.wfile)
            return None
        return self.reply(404, {"error": "not found"})

    def do_GET(self):
        self.handle_request("GET")

    def do_PUT(self):
        self.handle_request("PUT")

    def do_POST(self):
        self.handle_request("POST")


def measure(path):
    sha = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            sha.update(block)
    return os.path.getsize(path), sha.hexdigest()


def list_backups():
    items = []
    for run in sorted(os.listdir(ROOT)):
        folder = os.path.join(ROOT, run)
        if run.startswith(".") or not os.path.isdir(folder):
            continue
        for file in sorted(os.listdir(folder)):
            st = os.stat(os.path.join(folder, file))
            modified = datetime.datetime.fromtimestamp(st.st_mtime).isoformat(timespec="seconds")
            items.append({"run": run, "file": file, "size": st.st_size, "modified": modified})
    return items


if __name__ == "__main__":
    args = argparse.ArgumentParser(description="Stand-in for BackupReceiverApi")
    args.add_argument("--port", type=int, required=True)
    args.add_argument("--key", required=True)
    args.add_argument("--folder", required=True)
    args = args.parse_args()
    KEY, ROOT = args.key, os.path.abspath(args.folder)
    os.makedirs(ROOT, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
