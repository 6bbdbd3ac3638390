#!/usr/bin/env python3
"""Stand-in for the update server at AppVersion.UpdateInfoUrl (updates.example), which can't be had here.

Usage: update_server.py PORT [FOLDER]
Listens on 127.0.0.1:PORT and answers GET requests with the file of FOLDER (default: www/ beside
this file) at the URL's path, 404 when there is none. The program reaches it as its HTTP proxy
(http_proxy=http://127.0.0.1:PORT), so the request line holds the whole URL: only its path is used.
"""
import functools
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)

    def list_directory(self, path):
        self.send_error(404)


def main():
    port = int(sys.argv[1])
    folder = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "www")
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder))
    print("update server on 127.0.0.1:%d serving %s" % (port, folder), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
