#!/usr/bin/env python3
"""Stand-in for the definitions feed host: the HTTPS web server that publishes the
definitions JSON behind Settings > "HTTPS update URL" ("Check now").

Usage: feed_server.py FOLDER PORT CERTDIR
Serves FOLDER over HTTPS on 127.0.0.1:PORT (0 picks a free port) and prints the port.
CERTDIR holds cert.pem/key.pem, a self-signed certificate for CN=localhost made with
openssl when missing; trust it with `cert-sync --user CERTDIR/cert.pem`, then fetch
https://localhost:PORT/file.json. The server exits when its standard input closes.
"""
import functools, http.server, os, ssl, subprocess, sys, threading

folder, port, certdir = sys.argv[1], int(sys.argv[2]), sys.argv[3]
cert, key = os.path.join(certdir, "cert.pem"), os.path.join(certdir, "key.pem")
if not os.path.exists(cert):
    os.makedirs(certdir, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)

class Quiet(http.server.SimpleHTTPRequestHandler):
    def log_message(self, *args):
        pass

server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Quiet, directory=folder))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
# Ends with the parent (a closed stdin), so no server outlives the run that started it.
threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
print(server.server_address[1], flush=True)
server.serve_forever()
