#!/usr/bin/env python3
"""Stand-in for the update server at AppVersion.UpdateInfoUrl (https://updates.example), which can't be had here.

Usage: update_server.py PORT [FOLDER]
Listens on 127.0.0.1:PORT and answers GET requests with the file of FOLDER (default: www/ beside
this file) at the URL's path, 404 when there is none. The program reaches it as its HTTP proxy
(http_proxy=http://127.0.0.1:PORT): it asks for a tunnel to updates.example:443 (CONNECT), and the
server answers inside it over TLS with a certificate for updates.example, made on the first start in
$HOME/.update_server (openssl) and trusted by Mono for that HOME (cert-sync --user): run it with the
program's HOME.
A plain HTTP request is refused.
"""
import functools
import http.server
import os
import ssl
import subprocess
import sys
import urllib.parse


def trusted_context():
    folder = os.path.join(os.path.expanduser("~"), ".update_server")
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    if not os.path.exists(cert):
        os.makedirs(folder, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert,
                        "-days", "3650", "-subj", "/CN=updates.example", "-addext", "subjectAltName=DNS:updates.example"],
                       check=True, capture_output=True)
        subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)

    def list_directory(self, path):
        self.send_error(404)

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.request = self.server.context.wrap_socket(self.request, server_side=True)
        self.setup()
        self.handle_one_request()

    def do_GET(self):
        if not isinstance(self.connection, ssl.SSLSocket):
            return self.send_error(403, "HTTPS only")
        super().do_GET()


def main():
    port = int(sys.argv[1])
    folder = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
    context = trusted_context()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder))
    server.context = context
    print("update server on 127.0.0.1:%d serving %s" % (port, folder), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
