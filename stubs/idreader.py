#!/usr/bin/env python3
"""Stand-in for the ID card reader's local service: GET /readcard on 127.0.0.1:19196 answers
{"code":0,"data":<the JSON object in CARDFILE>}, or {"code":2} (no card) while CARDFILE is missing.
Usage: idreader.py CARDFILE"""
import json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Reader(BaseHTTPRequestHandler):
    def do_GET(self):
        if os.path.exists(sys.argv[1]):
            with open(sys.argv[1], encoding="utf-8") as f:
                reply = {"code": 0, "data": json.load(f)}
        else:
            reply = {"code": 2}
        body = json.dumps(reply).encode()
        self.send_response(200 if self.path == "/readcard" else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", 19196), Reader).serve_forever()
