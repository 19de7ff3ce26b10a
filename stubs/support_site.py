# Stand-in for the support site, which this machine cannot reach: serves one page on loopback, to a
# program that takes it as its proxy (http_proxy). Usage: support_site.py PORT PAGE_FILE (port 0: any
# free one); it prints the port it listens on.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        with open(sys.argv[2], "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(server.server_port, flush=True)
server.serve_forever()
