#!/usr/bin/env python3
"""Stand-in for the web hosts the tray app calls (Bright Sky, the news sites, the licence service):
an HTTPS-intercepting proxy on 127.0.0.1. It answers CONNECT for the hosts in sites.HOSTS, speaks TLS
with a certificate for that host signed by the throwaway authority in --dir (made by start.sh), and
hands each request to sites.answer. Other hosts are refused. Writes the port to <dir>/port once it
listens. Usage: proxy.py --dir DIR [--port N]   (port 0 = any free port)
"""
import argparse, http.server, os, random, socketserver, ssl, subprocess, sys, threading

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import sites

_lock = threading.Lock()


def context_for(dirname, host):
    """TLS server context with a leaf certificate for host, made once with openssl and cached."""
    pem = os.path.join(dirname, "hosts", host + ".crt")
    with _lock:
        if not os.path.exists(pem):
            os.makedirs(os.path.dirname(pem), exist_ok=True)
            ext = pem + ".ext"
            with open(ext, "w") as f:
                f.write(f"subjectAltName=DNS:{host}\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n")
            csr = subprocess.run(["openssl", "req", "-new", "-key", os.path.join(dirname, "leaf.key"), "-subj", "/CN=" + host],
                                 check=True, capture_output=True).stdout
            subprocess.run(["openssl", "x509", "-req", "-CA", os.path.join(dirname, "ca.crt"), "-CAkey", os.path.join(dirname, "ca.key"),
                            "-set_serial", str(random.getrandbits(63)), "-days", "30", "-extfile", ext, "-out", pem],
                           input=csr, check=True, capture_output=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(pem, os.path.join(dirname, "leaf.key"))
    return ctx


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    host = None  # set on the handler that serves the decrypted tunnel

    def send(self, status, body, ctype):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        host, _, port = self.path.partition(":")
        if host not in sites.HOSTS or port != "443":
            self.send(403, "host not served by the stand-in: " + self.path + "\n", "text/plain")
            self.close_connection = True
            return
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.wfile.flush()
        try:
            tls = context_for(self.server.dir, host).wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS with %s failed: %s", host, e)
            self.close_connection = True
            return
        inner = type("Tunnel", (Handler,), {"host": host})
        inner(tls, self.client_address, self.server)
        self.close_connection = True

    def dispatch(self):
        if self.host is None:  # plain-http proxy request or direct request: not served
            self.send(403, "only CONNECT to the served https hosts\n", "text/plain")
            return
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        status, ctype, text = sites.answer(self.host, self.command, self.path, body)
        self.send(status, text, ctype)

    do_GET = do_POST = do_PUT = do_DELETE = dispatch


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--dir", required=True)
    p.add_argument("--port", type=int, default=0)
    args = p.parse_args()
    srv = Server(("127.0.0.1", args.port), Handler)
    srv.dir = args.dir
    port = srv.server_address[1]
    with open(os.path.join(args.dir, "port.tmp"), "w") as f:
        f.write(str(port))
    os.replace(os.path.join(args.dir, "port.tmp"), os.path.join(args.dir, "port"))
    print(f"web stand-in listening: https_proxy=http://127.0.0.1:{port}", flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
