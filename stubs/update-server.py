#!/usr/bin/env python3
"""Stands in for the program's update service: GET /update?version=...&id=... tells whether a
version newer than the one sent exists.

Usage: update-server.py PORT LATEST. Listens on 127.0.0.1 only. The sent version is compared with
LATEST as a version (3.0.0.9 < 3.0.0.10, 3.0 == 3.0.0.0); a missing or bad one gives HTTP 400.
Each request's query values are appended, one JSON object a line, to
${STUBS_STATE_DIR:-/tmp/stubs-state}/update-requests.log. GET /download is the page UpdateUrl names.
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl, urlsplit


def parse_version(text):
    parts = text.split(".")
    if not 2 <= len(parts) <= 4 or not all(p.isdigit() for p in parts):
        raise ValueError(text)
    numbers = [int(p) for p in parts]
    return numbers + [0] * (4 - len(numbers))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/download":
            self.answer(200, "text/html", f"<html><body><h1>Quick CPU {LATEST}</h1></body></html>")
            return
        if url.path != "/update":
            self.answer(404, "text/plain", "Not Found")
            return
        query = dict(parse_qsl(url.query, keep_blank_values=True))
        os.makedirs(STATE_DIR, exist_ok=True)
        with open(os.path.join(STATE_DIR, "update-requests.log"), "a") as log:
            log.write(json.dumps(query) + "\n")
        try:
            sent = parse_version(query["version"])
        except (KeyError, ValueError):
            self.answer(400, "text/plain", "Bad Request: version")
            return
        body = {
            "IsUpdateAvailable": parse_version(LATEST) > sent,
            "Details": {
                "ApplicationVersion": LATEST,
                "UpdateUrl": f"http://127.0.0.1:{PORT}/download",
            },
        }
        self.answer(200, "application/json", json.dumps(body))

    def answer(self, status, content_type, text):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", f"{content_type}; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    if len(sys.argv) != 3:
        sys.exit("usage: update-server.py PORT LATEST")
    PORT, LATEST = int(sys.argv[1]), sys.argv[2]
    parse_version(LATEST)
    STATE_DIR = os.environ.get("STUBS_STATE_DIR") or "/tmp/stubs-state"
    try:
        HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
    except KeyboardInterrupt:
        pass
