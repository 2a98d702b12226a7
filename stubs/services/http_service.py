"""What the replacements in this folder share: a request handler that logs nothing and answers with a
whole body, and the start on 127.0.0.1 that prints "listening on PORT" once ready (PORT 0 picks a free one)."""
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class QuietHandler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def respond(self, status, body, content_type="application/octet-stream", headers=()):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        for header in (("Content-Type", content_type), ("Content-Length", str(len(body)))) + tuple(headers):
            self.send_header(*header)
        self.end_headers()
        self.wfile.write(body)


def serve(handler, port):
    server = ThreadingHTTPServer(("127.0.0.1", port), handler)
    print(f"listening on {server.server_address[1]}", flush=True)
    server.serve_forever()
