#!/usr/bin/env python3
"""STAND-IN for the FiveM server staff site that receives shared PellaVik reports (not the real site).
HTTPS on 127.0.0.1 with a self-signed certificate it makes itself (openssl). POST /scan/<token> with a JSON
report: the body must parse, is kept in the data folder, and the answer is computed from what was received.
Port: first argument or PELLAVIK_STAFF_PORT (default 8443); folder: PELLAVIK_STAFF_DIR (default ./staff-data)."""
import hashlib, http.server, json, os, re, ssl, subprocess, sys

port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("PELLAVIK_STAFF_PORT", "8443"))
folder = os.path.abspath(os.environ.get("PELLAVIK_STAFF_DIR", "staff-data"))
os.makedirs(folder, exist_ok=True)
cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
if not os.path.exists(cert):
    # the name is in the CN alone: Mono's TLS checks an IP host against the CN, not against an IP subjectAltName
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=127.0.0.1",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)

class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, code, text):
        data = text.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer(405, "POST a JSON report to /scan/<token>\n")

    def do_POST(self):
        match = re.fullmatch(r"/scan/([A-Za-z0-9_-]{1,64})", self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if not match:
            return self.answer(404, "unknown scan link\n")
        try:
            report = json.loads(body.decode("utf-8"))
        except ValueError:
            return self.answer(400, "report is not JSON\n")
        digest = hashlib.sha256(body).hexdigest()
        with open(os.path.join(folder, "%s-%s.json" % (match.group(1), digest[:16])), "wb") as f:
            f.write(body)
        parts = [report.get(s) for s in ("files", "memory")] if isinstance(report, dict) else []
        findings = sum(len(p.get("findings") or []) for p in parts if isinstance(p, dict))
        self.answer(200, "Rapport recu pour le scan %s: %d octets, %d observations, SHA-256 %s\n" % (match.group(1), len(body), findings, digest))

server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("staff stand-in on https://127.0.0.1:%d/scan/<token>, certificate %s" % (port, cert), flush=True)
server.serve_forever()
