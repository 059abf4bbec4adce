"""Stand-in for the product's web site, https://galrarix.example: /api/public describes the Desktop
installer file that it is given, as read at start, and that file is served at the download path."""
import argparse
import hashlib
import http.server
import json
import os
import ssl

parser = argparse.ArgumentParser()
parser.add_argument("installer")
parser.add_argument("--cert", required=True)
parser.add_argument("--key", required=True)
parser.add_argument("--port", type=int, default=443)
args = parser.parse_args()

with open(args.installer, "rb") as f:
    data = f.read()
DOWNLOAD = "/download/" + os.path.basename(args.installer)
PUBLIC = json.dumps({"desktop": {"download": DOWNLOAD, "sha256": hashlib.sha256(data).hexdigest(),
                                 "bytes": len(data)}}).encode()


class Site(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/public":
            self.send(200, "application/json", PUBLIC)
        elif self.path == DOWNLOAD:
            with open(args.installer, "rb") as f:
                self.send(200, "application/octet-stream", f.read())
        else:
            self.send(404, "text/plain", b"not found")

    def send(self, status, kind, body):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Site)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(args.cert, args.key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("site serving " + DOWNLOAD + " on https://galrarix.example:" + str(args.port), flush=True)
server.serve_forever()
