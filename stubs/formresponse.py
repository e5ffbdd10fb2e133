#!/usr/bin/env python3
"""Stand-in for the statistics form server that Convertor.SendStats posts to: listens on
127.0.0.1 at the port given on the command line, prints the form fields of every POST,
one name=value a line, and answers 200. Point SendStats at it with http_proxy=http://127.0.0.1:PORT."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl


class FormResponse(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('ascii')
        for name, value in parse_qsl(body, keep_blank_values=True):
            print(f'{name}={value}', flush=True)
        self.send_response(200)
        self.send_header('Content-Length', '0')
        self.end_headers()


HTTPServer(('127.0.0.1', int(sys.argv[1])), FormResponse).serve_forever()
