#!/usr/bin/env python3
"""Stand-in for the collect service (collect.example) that 005 ValneRio and 006 zalbevio_windows_anycpu post to.

It listens on 127.0.0.1 and is also the HTTP proxy the clients reach it through (http_proxy):
plain http requests arrive with an absolute URL, https requests arrive as CONNECT and are then
served over TLS with a certificate for the requested host, signed by a test CA it makes with openssl
(trust it with `cert-sync --user <certs>/ca.crt` under the client's HOME).

It does the service's work on each batch: checks `sign` against SHA-256(secret + data + secret),
decodes the Base64 `data`, appends the batch as one JSON line to the output file, and answers 200
with JSON; a bad signature is refused with 403.

usage: collect_service.py --out batches.jsonl --certs DIR [--port N]
"""
import argparse
import base64
import hashlib
import json
import os
import ssl
import subprocess
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse

SECRET = "YOUR_SIGN_SECRET"  # the secret of ValneRio.Utils.HttpRequest
lock = threading.Lock()


def make_certs(folder, host):
    """CA (once) and a server certificate for host, signed by it."""
    os.makedirs(folder, exist_ok=True)
    ca_key, ca_crt = os.path.join(folder, "ca.key"), os.path.join(folder, "ca.crt")
    if not os.path.exists(ca_crt):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", ca_key, "-out", ca_crt,
                        "-days", "3650", "-subj", "/CN=Velnera Test CA",
                        "-addext", "basicConstraints=critical,CA:TRUE",
                        "-addext", "keyUsage=critical,keyCertSign,cRLSign"], check=True, capture_output=True)
    key, crt = os.path.join(folder, host + ".key"), os.path.join(folder, host + ".crt")
    if not os.path.exists(crt):
        csr, ext = os.path.join(folder, host + ".csr"), os.path.join(folder, host + ".ext")
        with open(ext, "w") as f:
            f.write("subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n" % host)
        subprocess.run(["openssl", "req", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", csr,
                        "-subj", "/CN=" + host], check=True, capture_output=True)
        subprocess.run(["openssl", "x509", "-req", "-in", csr, "-CA", ca_crt, "-CAkey", ca_key, "-CAcreateserial",
                        "-out", crt, "-days", "825", "-sha256", "-extfile", ext], check=True, capture_output=True)
    return crt, key


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("collect_service: " + (fmt % args) + "\n")

    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        host = self.path.rsplit(":", 1)[0]
        crt, key = make_certs(self.server.certs, host)
        self.send_response(200, "Connection Established")
        self.end_headers()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(crt, key)
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.scheme = "https"
        self.close_connection = False
        while not self.close_connection:
            self.handle_one_request()

    def do_POST(self):
        url = urlparse(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if url.path != "/api/collect/batch":
            self.reply(404, {"code": 404, "msg": "not found"})
            return
        try:
            request = json.loads(body.decode("utf-8"))
            data, sign = request["data"], request["sign"]
        except (ValueError, KeyError, TypeError):
            self.reply(400, {"code": 400, "msg": "bad request"})
            return
        if hashlib.sha256((SECRET + data + SECRET).encode("utf-8")).hexdigest().lower() != str(sign).lower():
            self.reply(403, {"code": 403, "msg": "bad sign"})
            return
        batch = json.loads(base64.b64decode(data).decode("utf-8"))
        scheme = getattr(self, "scheme", url.scheme or "http")
        with lock, open(self.server.out, "a", encoding="utf-8") as f:
            f.write(json.dumps({"scheme": scheme, "batch": batch}, ensure_ascii=False) + "\n")
        self.reply(200, {"code": 0, "msg": "ok", "count": len(batch.get("collect_infos") or [])})


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--out", required=True)
    parser.add_argument("--certs", required=True)
    args = parser.parse_args()
    make_certs(args.certs, "collect.example")
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.out, server.certs = args.out, args.certs
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
