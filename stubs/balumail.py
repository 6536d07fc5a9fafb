# Stand-in for the Pellato-Mail mail service (balumail.py), which is not in this repository.
# It serves stubs/index.html at http://127.0.0.1:8025/ (or --port N) with a fresh token written
# in as BM_TOKEN, and stops on POST /api/quit with that token in X-Token. It sends no mail.
import http.server
import os
import secrets
import sys

ARGS = sys.argv[1:]
PORT = int(ARGS[ARGS.index("--port") + 1]) if "--port" in ARGS else 8025
TOKEN = secrets.token_hex(16)
PAGE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "index.html")


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body=b"", kind="text/plain; charset=utf-8"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.split("?")[0] != "/":
            return self.answer(404, b"not found")
        with open(PAGE, encoding="utf-8") as f:
            page = f.read().replace("</head>", '<script>var BM_TOKEN = "%s";</script>\n</head>' % TOKEN)
        self.answer(200, page.encode("utf-8"), "text/html; charset=utf-8")

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/api/quit":
            return self.answer(404, b"not found")
        if self.headers.get("X-Token") != TOKEN:
            return self.answer(403, b"wrong token")
        self.answer(200, b'{"ok": true}', "application/json")
        self.server.quitting = True


print("balumail stand-in: arguments %r, BALUMAIL_NOHOST=%r" % (ARGS, os.environ.get("BALUMAIL_NOHOST")), flush=True)
server = http.server.HTTPServer(("127.0.0.1", PORT), Handler)
server.quitting = False
print("balumail stand-in: serving http://127.0.0.1:%d/" % PORT, flush=True)
while not server.quitting:
    server.handle_request()
server.server_close()
print("balumail stand-in: stopped by api/quit", flush=True)
