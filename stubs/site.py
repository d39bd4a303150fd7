"""Stand-in for TalkTerm's web sites, nordatia.net (updates) and dougoliver.example (feedback),
which can't be reached here. It serves both over HTTPS on this machine only (see site.sh):

  GET  /talkterm/update.json         the newest version: version (given at start), url, size and
                                     sha256 of the setup file (computed at start), released, notes
  GET  /talkterm/TalkTerm-setup.exe  the setup file (a stand-in installer, installer.cs)
  POST /talkterm/feedback.php        each post kept in DATA/feedback.jsonl, answered {"ok":true},
                                     or {"ok":false,"error":"..."} when type, email or message is
                                     missing; 404 when started with --no-feedback
  anything else                      404
"""
import argparse, datetime, hashlib, http.server, json, os, ssl, urllib.parse

parser = argparse.ArgumentParser()
parser.add_argument("--version", default="1.1.0")
parser.add_argument("--setup", required=True)
parser.add_argument("--data", required=True)
parser.add_argument("--cert", required=True)
parser.add_argument("--key", required=True)
parser.add_argument("--port", type=int, default=443)
parser.add_argument("--no-feedback", action="store_true")
args = parser.parse_args()

setup = open(args.setup, "rb").read()
update = json.dumps({
    "version": args.version,
    "url": "https://nordatia.net/talkterm/TalkTerm-setup.exe",
    "size": len(setup),
    "sha256": hashlib.sha256(setup).hexdigest(),
    "released": datetime.date.today().isoformat(),
    "notes": ["Version " + args.version + " of TalkTerm.", "Served by the stand-in site."],
}).encode()


class Site(http.server.BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def send(self, code, body, kind="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = urllib.parse.urlparse(self.path).path
        if path == "/talkterm/update.json":
            self.send(200, update)
        elif path == "/talkterm/TalkTerm-setup.exe":
            self.send(200, open(args.setup, "rb").read(), "application/octet-stream")
        else:
            self.send(404, b"Not found", "text/plain")

    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        if urllib.parse.urlparse(self.path).path != "/talkterm/feedback.php" or args.no_feedback:
            return self.send(404, b"Not found", "text/plain")
        fields = {k: v[0] for k, v in form.items()}
        missing = [k for k in ("type", "email", "message") if not fields.get(k, "").strip()]
        if missing:
            return self.send(200, json.dumps({"ok": False, "error": "Please fill in: " + ", ".join(missing) + "."}).encode())
        os.makedirs(args.data, exist_ok=True)
        with open(os.path.join(args.data, "feedback.jsonl"), "a") as f:
            f.write(json.dumps(fields) + "\n")
        self.send(200, b'{"ok":true}')


server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Site)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(args.cert, args.key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
