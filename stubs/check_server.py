"""Stand-in for the records server's check.php: keeps the records that the program posts, by their
EventRecordId, and answers how many a post carried and how many it holds.
Start: python3 stubs/check_server.py PORT (listens on 127.0.0.1)."""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

stored = {}


class CheckHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        records = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        for record in records.values():
            stored[record["EventRecordId"]] = record
        answer = f"{len(records)} records received, {len(stored)} stored".encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), CheckHandler).serve_forever()
