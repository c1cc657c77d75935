#!/usr/bin/env python3
"""Stand-in for Velnodex's update servers (update.launcher.example and updates.example): it serves one
folder for any host. Velnodex reaches it as its HTTP proxy (http_proxy=http://127.0.0.1:PORT), so the
request line carries the whole URL, of which only the path is used.

Usage: update_server.py FOLDER [PORT]. It prints the port it listens on; with no PORT, a free one."""
import functools
import http.server
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)

    def log_message(self, format, *args):
        pass


port = int(sys.argv[2]) if len(sys.argv) > 2 else 0
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=sys.argv[1]))
print(server.server_address[1], flush=True)
server.serve_forever()
