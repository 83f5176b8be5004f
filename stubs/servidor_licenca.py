#!/usr/bin/env python3
"""Stand-in for the licence/feed server (FeedClient's /check and /data).

A tiny local HTTP server, written from FeedClient's callers only: it ALWAYS REFUSES.
  /check  -> 200, JSON {"authorized": false, "status": <status>, ...}  (FeedClient.ParseAuth)
  /data   -> 401                                                       (FeedClient.Fetch)
  other   -> 404
It never authorizes, never hands out a token and knows no key. Each request is logged to stdout.

Usage: python3 stubs/servidor_licenca.py PORT [STATUS]
  listens on 127.0.0.1 only; STATUS (default "no_license") is the refused licence status,
  one that FeedStatus.Classificar knows (e.g. no_license, expired, revoked, pay_gate).
Point the overlay at it with config.json: {"feedUrl": "http://127.0.0.1:PORT"}.
"""
import json
import sys
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

STATUS = "no_license"


class Recusa(BaseHTTPRequestHandler):
    def _responder(self, codigo, corpo):
        dados = json.dumps(corpo).encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)

    def do_GET(self):
        caminho = urlsplit(self.path).path.rstrip("/")
        if caminho == "/check":
            self._responder(200, {"authorized": False, "status": STATUS, "type": "",
                                  "message": "licence server stand-in: always refuses"})
        elif caminho == "/data":
            self._responder(401, {"error": "unauthorized"})
        else:
            self._responder(404, {"error": "not found"})

    def log_message(self, fmt, *args):
        print("%s %s %s" % (datetime.now().strftime("%H:%M:%S"), self.address_string(), fmt % args), flush=True)


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit(__doc__)
    if len(sys.argv) > 2:
        STATUS = sys.argv[2]
    servidor = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Recusa)
    print("licence server stand-in (always refuses, status=%s) on http://127.0.0.1:%s" % (STATUS, sys.argv[1]), flush=True)
    try:
        servidor.serve_forever()
    except KeyboardInterrupt:
        pass
