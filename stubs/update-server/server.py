#!/usr/bin/env python3
"""Stand-in for the update server: serves the files of a folder for GET and POST and prints each request.

The updater reaches it through the http_proxy setting, so a request line carries the whole address; the
address's path picks the file under the folder. Usage: server.py FOLDER [PORT] (PORT 0 takes a free one).
The first line printed names the address it listens on."""
import http.server, os, sys, urllib.parse

root = sys.argv[1]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        print(self.command, path, flush=True)
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        file = os.path.join(root, path.lstrip("/"))
        if not os.path.isfile(file):
            self.send_error(404)
            return
        with open(file, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_POST = do_GET

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 8080), Handler)
print("listening on 127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
