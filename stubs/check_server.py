"""Stand-in for the records server's check.php: python3 stubs/check_server.py PORT."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

stored = {}


class CheckHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        records = json.loads(self.rfile.read(int(self.headers["Content-Length"]))).values()
        stored.update((record["EventRecordId"], record) for record in records)
        self.send_response(200)
        self.end_headers()
        self.wfile.write(f"{len(records)} records received, {len(stored)} stored".encode())


HTTPServer(("127.0.0.1", int(sys.argv[1])), CheckHandler).serve_forever()
