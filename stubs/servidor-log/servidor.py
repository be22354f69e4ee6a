#!/usr/bin/env python3
"""Stand-in for the log server that the log window uploads to (Diagnostico.EnviarAsync).

    servidor.py PORT

Listens on 127.0.0.1:PORT. A POST stores its JSON body as logs/<id>.json under the current
folder, with a new id, and answers {"id": "<id>"}; a body that is not JSON gets 400.
Point the program at it with SYBETOR_LOG_URL=http://127.0.0.1:PORT/logs.
"""
import json
import os
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Envio(BaseHTTPRequestHandler):
    def do_POST(self):
        corpo = self.corpo()
        try:
            json.loads(corpo)
        except ValueError:
            return self.responder(400, {"erro": "json"})
        id = uuid.uuid4().hex[:12]
        os.makedirs("logs", exist_ok=True)
        with open(os.path.join("logs", id + ".json"), "wb") as f:
            f.write(corpo)
        self.responder(200, {"id": id})

    def corpo(self):
        """The request body, sent whole or in chunks."""
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        partes = []
        while (n := int(self.rfile.readline().split(b";")[0], 16)) > 0:
            partes.append(self.rfile.read(n))
            self.rfile.readline()
        while self.rfile.readline().strip():
            pass
        return b"".join(partes)

    def responder(self, codigo, dados):
        texto = json.dumps(dados).encode()
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(texto)))
        self.end_headers()
        self.wfile.write(texto)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Envio).serve_forever()
