#!/usr/bin/env python3
"""Stand-in for the Dhub web service that 009 (DataLayerDhub and the main frame page) calls.

It answers from the data it is started with, a JSON file:
  {"tickets": ["<ticket>", ...], "boms": ["<template tree id>", ...], "files": ["<template tree id>", ...]}

  POST <api>/template/existMyTemplatebomByID   ticket, projectTemplateTreeID -> -1 (unknown ticket) | 1 | 0
  POST <api>/template/existsProjectTemplateFile ticket, projectTemplateTreeID -> -1 (unknown ticket) | true | false
  POST /main/user/tlogin                        ticket, rememberMe, from       -> ok | 401

usage: dhub_service.py --data data.json [--port N]   (listens on 127.0.0.1, prints "listening on 127.0.0.1:<port>")
"""
import argparse
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write("dhub_service: " + (fmt % args) + "\n")

    def reply(self, status, text):
        body = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        length = int(self.headers.get("Content-Length", 0))
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode("utf-8")).items()}
        path = urlparse(self.path).path
        data = self.server.data
        known = form.get("ticket") in data.get("tickets", [])
        tree = form.get("projectTemplateTreeID")
        if path.endswith("/template/existMyTemplatebomByID"):
            self.reply(200, "1" if known and tree in data.get("boms", []) else ("0" if known else "-1"))
        elif path.endswith("/template/existsProjectTemplateFile"):
            self.reply(200, ("true" if tree in data.get("files", []) else "false") if known else "-1")
        elif path.endswith("/main/user/tlogin"):
            self.reply(200 if known else 401, "ok" if known else "unknown ticket")
        else:
            self.reply(404, "not found")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--data", required=True)
    parser.add_argument("--port", type=int, default=0)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    with open(args.data, encoding="utf-8") as f:
        server.data = json.load(f)
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
