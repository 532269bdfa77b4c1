#!/usr/bin/env python3
"""Stand-in for the game's origin: serves stubs/origin/ on 127.0.0.1 (port 8765, or the first
argument) with Python's http.server. /play is the game page."""
import functools
import http.server
import os
import sys


class Origin(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        if path.split('?')[0] in ('/play', '/play/'):
            path = '/play/index.html'
        return super().translate_path(path)


root = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'origin')
port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
http.server.ThreadingHTTPServer(('127.0.0.1', port), functools.partial(Origin, directory=root)).serve_forever()
