#!/usr/bin/env python3
"""Stands in for the release host installer-host.example, which is not reachable here.
An HTTP proxy on 127.0.0.1: to CONNECT installer-host.example:443 it answers 200, then speaks TLS
with the given certificate and serves GET requests from a folder, only what was published there.
Usage: installer-host.py FOLDER CERT KEY; prints the port it listens on."""
import http.server, os, ssl, sys

root, cert, key = sys.argv[1:4]
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)


class Files(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        path = os.path.join(root, self.path.split("?")[0].lstrip("/"))
        inside = os.path.realpath(path).startswith(os.path.realpath(root) + os.sep)
        if not inside or not os.path.isfile(path):
            self.send_response(404); self.send_header("Content-Length", "0"); self.end_headers()
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        if self.path != "installer-host.example:443":
            self.send_error(403)
            return
        self.send_response(200); self.end_headers(); self.wfile.flush()
        self.close_connection = True
        try:
            Files(context.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        except (OSError, ssl.SSLError):
            pass  # the client went away, as a cancelled download does


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Proxy)
server.daemon_threads = True
print(server.server_address[1], flush=True)
server.serve_forever()
