#!/usr/bin/env python3
"""Stand-in for the update server and the error-report service, on 127.0.0.1 only.

GET  /<path>  serves files from ROOT, with Content-Length and byte ranges (206, Content-Range,
              Accept-Ranges), so a cut download can resume; with ?full it still advertises ranges but
              answers a range request with the whole file (200), as some servers do.
POST /<path>  takes a multipart upload (field "file"), stores each file under ROOT/uploads/ with
              its own file name and answers 200; with ?status=N it stores nothing and answers N.

Usage: stub_server.py ROOT [PORT]   (PORT 0 picks a free one; the port is printed on the first line)
"""
import email.parser
import email.policy
import os
import re
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    root = "."

    def log_message(self, fmt, *args):
        pass

    def _reply(self, status, body=b"", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = os.path.join(self.root, urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).lstrip("/"))
        if not os.path.isfile(path):
            return self._reply(404, b"not found")
        with open(path, "rb") as f:
            data = f.read()
        match = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        if not match or "full" in urllib.parse.parse_qs(urllib.parse.urlsplit(self.path).query, keep_blank_values=True):
            return self._reply(200, data, [("Accept-Ranges", "bytes")])
        start = int(match.group(1))
        end = int(match.group(2)) if match.group(2) else len(data) - 1
        if start >= len(data):
            return self._reply(416, b"", [("Content-Range", f"bytes */{len(data)}")])
        end = min(end, len(data) - 1)
        self._reply(206, data[start:end + 1],
                    [("Accept-Ranges", "bytes"), ("Content-Range", f"bytes {start}-{end}/{len(data)}")])

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        query = urllib.parse.parse_qs(urllib.parse.urlsplit(self.path).query)
        if "status" in query:
            return self._reply(int(query["status"][0]), b"refused as asked")
        head = f"Content-Type: {self.headers.get('Content-Type')}\r\n\r\n".encode()
        message = email.parser.BytesParser(policy=email.policy.default).parsebytes(head + body)
        uploads = os.path.join(self.root, "uploads")
        os.makedirs(uploads, exist_ok=True)
        stored = 0
        for part in message.iter_parts():
            name = part.get_filename()
            if name:
                with open(os.path.join(uploads, os.path.basename(name)), "wb") as f:
                    f.write(part.get_payload(decode=True))
                stored += 1
        self._reply(200 if stored else 400, b"stored" if stored else b"no file")


def main():
    Handler.root = sys.argv[1]
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
