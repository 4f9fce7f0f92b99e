#!/usr/bin/env python3
"""Substituto (stand-in) dos servidores do GalmeDex, que daqui não se alcançam: o site https://site.example/ (versao.json),
o host de arquivos arquivos-do-jogo.example e o recebedor de defeitos https://defeitos.example/api/defeitos.
Uso: python3 stubs/site.py PORTA PASTA  (escuta em 127.0.0.1 e serve o que está em PASTA).
Os três endereços https, fixos no iniciador, chegam por este mesmo servidor como proxy (http_proxy):
o CONNECT é atendido com TLS sob o certificado que stubs/ambiente.sh faz para os três nomes."""
import hashlib, http.server, io, json, os, re, ssl, sys, urllib.parse, zipfile

FILES_HOST = "arquivos-do-jogo.example"
MAX_BODY = 25 * 1024 * 1024
PORT, FOLDER = int(sys.argv[1]), os.path.realpath(sys.argv[2])
CERT = os.path.join(os.environ.get("GALMEDEX_AMBIENTE", os.path.expanduser("~/.cache/galmedex-ambiente")), "site.pem")


class Site(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None  # nome pedido no CONNECT: dentro do túnel a linha traz só o caminho

    def target(self):
        url = urllib.parse.urlsplit(self.path)
        host = url.hostname or self.tunnel_host or (self.headers.get("Host") or "").split(":")[0]
        return host, urllib.parse.unquote(url.path)

    def reply(self, code, body=None, headers=()):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(code)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(CERT)
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb")
        self.tunnel_host = self.path.rsplit(":", 1)[0]

    def do_GET(self):
        host, path = self.target()
        file = os.path.realpath(os.path.join(FOLDER, path.lstrip("/")))
        if not file.startswith(FOLDER + os.sep) or not os.path.isfile(file):
            # O host de arquivos responde 403 a um link que não vale mais.
            return self.reply(403 if host == FILES_HOST else 404)
        with open(file, "rb") as f:
            data = f.read()
        etag = '"%s"' % hashlib.sha256(data).hexdigest()[:16]
        if self.headers.get("If-Match") not in (None, etag):
            return self.reply(412)
        start, status, headers = 0, 200, [("ETag", etag), ("Accept-Ranges", "bytes")]
        wanted = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        if wanted:
            start, status = int(wanted.group(1)), 206
            if start >= len(data):
                return self.reply(416, None, [("Content-Range", "bytes */%d" % len(data))])
            headers.append(("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data))))
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(data) - start))
        self.end_headers()
        self.wfile.write(data[start:])

    def do_POST(self):
        host, path = self.target()
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if path != "/api/defeitos":
            return self.reply(404)
        if len(body) > MAX_BODY:
            return self.reply(413, {"categoria": "tamanho"})
        try:
            with zipfile.ZipFile(io.BytesIO(body)) as z:
                code = json.loads(z.read("manifesto.json"))["codigo"]
            if not re.fullmatch(r"\w+", code):
                raise ValueError(code)
        except Exception:
            return self.reply(400, {"categoria": "formato"})
        os.makedirs(os.path.join(FOLDER, "defeitos"), exist_ok=True)
        with open(os.path.join(FOLDER, "defeitos", code + ".zip"), "wb") as f:
            f.write(body)
        self.reply(200, {"codigo": code})


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Site).serve_forever()
