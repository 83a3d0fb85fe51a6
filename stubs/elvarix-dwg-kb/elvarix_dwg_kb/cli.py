"""Stand-in for elvarix-dwg-kb's command line: `serve --host H --port P --no-browser` runs a small
HTTP service over its own few triples: GET /health, GET /ui, POST /build (X-API-Key checked
against DWG_KB_API_KEY when that is set)."""
import argparse
import json
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from . import __version__

DATA = [
    ("drawing:A-101", "hasLayer", "layer:WALL"),
    ("drawing:A-101", "hasLayer", "layer:DOOR"),
    ("layer:WALL", "color", "7"),
    ("layer:DOOR", "color", "3"),
    ("block:DOOR-900", "onLayer", "layer:DOOR"),
]


class KnowledgeBase:
    def __init__(self):
        self.lock = threading.Lock()
        self.triples = []
        self.builds = 0
        self.build()

    def build(self):
        with self.lock:
            self.triples = sorted(set(DATA))
            self.builds += 1
            return {"status": "rebuilt", "triples": len(self.triples), "builds": self.builds}


def make_handler(kb):
    class Handler(BaseHTTPRequestHandler):
        def answer(self, code, body, kind="application/json"):
            data = (json.dumps(body) if kind == "application/json" else body).encode("utf-8")
            self.send_response(code)
            self.send_header("Content-Type", kind + "; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            if self.path == "/health":
                self.answer(200, {"version": __version__, "triples": len(kb.triples), "rdf_loaded": True})
            elif self.path.startswith("/ui"):
                rows = "".join("<li>%s %s %s</li>" % t for t in kb.triples)
                self.answer(200, "<html><body><h1>elvarix-dwg-kb %s</h1><ul>%s</ul></body></html>" % (__version__, rows), "text/html")
            else:
                self.answer(404, {"error": "not found"})

        def do_POST(self):
            self.rfile.read(int(self.headers.get("Content-Length") or 0))
            if self.path != "/build":
                self.answer(404, {"error": "not found"})
                return
            key = os.environ.get("DWG_KB_API_KEY", "")
            if key and self.headers.get("X-API-Key", "") != key:
                self.answer(401, {"error": "invalid API key"})
                return
            self.answer(200, kb.build())

        def log_message(self, fmt, *args):
            try:
                print("%s %s" % (self.address_string(), fmt % args), flush=True)
            except OSError:
                pass

    return Handler


def main(argv=None):
    parser = argparse.ArgumentParser(prog="elvarix-dwg-kb")
    commands = parser.add_subparsers(dest="command", required=True)
    serve = commands.add_parser("serve")
    serve.add_argument("--host", default="127.0.0.1")
    serve.add_argument("--port", type=int, default=8322)
    serve.add_argument("--no-browser", action="store_true")
    args = parser.parse_args(argv)
    server = ThreadingHTTPServer((args.host, args.port), make_handler(KnowledgeBase()))
    print("elvarix-dwg-kb %s serving on http://%s:%d" % (__version__, args.host, args.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
