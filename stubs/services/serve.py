#!/usr/bin/env python3
"""Stand-in for the outside services the program calls (shared design: one setting, one program).

Listens on 127.0.0.1 only. Each service is a module svc_<name>.py beside this file with PREFIX (the first
path segment, e.g. "license") and handle(req) -> Reply; the program reaches it as
http://127.0.0.1:PORT/<PREFIX>/... once App.config's ServiceStandIns names http://127.0.0.1:PORT.
Each module answers from the small text data in data/ and from what it was sent, as its service would.

    python3 stubs/services/serve.py [--port 8470]

prints "listening on http://127.0.0.1:PORT" (port 0 picks a free one) and serves until stopped.
"""
import argparse
import importlib
import json
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "data")
LOCK = threading.Lock()  # the modules keep their state in memory; one request changes it at a time


class Request:
    def __init__(self, method, path, query, headers, body, origin):
        self.method, self.path, self.query, self.headers, self.body = method, path, query, headers, body
        self.origin = origin  # http://127.0.0.1:PORT, for links the services hand out

    def arg(self, name, default=None):
        values = self.query.get(name)
        return values[0] if values else default

    def json(self):
        return json.loads(self.body.decode("utf-8")) if self.body else {}

    def form(self):
        return {k: v[0] for k, v in parse_qs(self.body.decode("utf-8"), keep_blank_values=True).items()}


class Reply:
    def __init__(self, status=200, body=b"", content_type="application/json; charset=utf-8", headers=None):
        if not isinstance(body, (bytes, bytearray)):
            body = (body if isinstance(body, str) else json.dumps(body)).encode("utf-8")
        self.status, self.body, self.content_type, self.headers = status, bytes(body), content_type, headers or {}


def data_path(*parts):
    return os.path.join(DATA, *parts)


def load_services():
    services = {}
    for name in sorted(os.listdir(HERE)):
        if name.startswith("svc_") and name.endswith(".py"):
            module = importlib.import_module(name[:-3])
            services[module.PREFIX] = module
    return services


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    services = {}

    def log_message(self, fmt, *args):
        if os.environ.get("STANDIN_LOG"):
            sys.stderr.write("stand-in: " + (fmt % args) + "\n")

    def serve(self):
        parts = urlsplit(self.path)
        segments = parts.path.lstrip("/").split("/", 1)
        module = self.services.get(segments[0])
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        if module is None:
            reply = Reply(404, {"error": "no such service"})
        else:
            req = Request(self.command, "/" + (segments[1] if len(segments) > 1 else ""),
                          parse_qs(parts.query, keep_blank_values=True), self.headers, body,
                          "http://127.0.0.1:%d" % self.server.server_address[1])
            try:
                with LOCK:
                    reply = module.handle(req)
            except Exception as error:  # a fault of the stand-in itself
                reply = Reply(500, {"error": repr(error)})
        self.send_response(reply.status)
        self.send_header("Content-Type", reply.content_type)
        self.send_header("Content-Length", str(len(reply.body)))
        for key, value in reply.headers.items():
            self.send_header(key, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(reply.body)

    do_GET = do_POST = do_PUT = do_DELETE = do_HEAD = serve


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8470)
    parser.add_argument("--stdin-bound", action="store_true", help="stop when standard input closes (the starter ended)")
    args = parser.parse_args()
    sys.path.insert(0, HERE)
    Handler.services = load_services()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    if args.stdin_bound:
        threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
    server.serve_forever()


if __name__ == "__main__":
    main()
