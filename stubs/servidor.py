#!/usr/bin/env python3
"""STAND-IN, not the real thing: a local replacement for the two outside servers EllaNex talks to,
which these machines cannot reach, so the program's licence, update and AI paths can be tried.

1. The program's own server (servidor_licencia in ajustes.txt):
   POST /v1/licencia/activar, /v1/licencia/estado and /v1/ia always refuse (403).
   GET /v1/version and /v1/descarga offer FILE as version V (with --version V --notas T --exe FILE);
   without --exe both answer 404.
2. The AI model's messages API (the developer build's "Servidor de la IA"): POST /v1/messages.
   There is no model in it: it calls the tool the user's text names, quotes the tools' results,
   or echoes the text.

Standard library only. Usage:
    python3 stubs/servidor.py --port 8765 [--clave K] [--version 2.2 --notas "..." --exe EllaNex.exe]
It prints its address when it is listening (--port 0 takes a free port).
"""
import argparse, hashlib, itertools, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

op = argparse.ArgumentParser(description=__doc__.split("\n")[0])
op.add_argument("--port", type=int, required=True)
op.add_argument("--clave", help="the only key /v1/messages accepts (without it, any key)")
op.add_argument("--version", default="")
op.add_argument("--notas", default="")
op.add_argument("--exe", help="the file /v1/descarga serves as the new version")
args = op.parse_args()
contador = itertools.count(1)


def texto(contenido):
    """The text of a message's content: a string, or a list of blocks."""
    if isinstance(contenido, str):
        return contenido
    partes = []
    for b in contenido or []:
        if isinstance(b, dict) and b.get("type") == "text":
            partes.append(b.get("text", ""))
        elif isinstance(b, dict) and b.get("type") == "tool_result":
            partes.append(texto(b.get("content", "")))
    return "\n".join(partes)


def mensajes(pedido):
    """The answer of the messages API to a request: a tool call, the results quoted, or an echo."""
    ultimo = (pedido.get("messages") or [{}])[-1]
    contenido = ultimo.get("content", "")
    resultados = [b for b in contenido if isinstance(b, dict) and b.get("type") == "tool_result"] \
        if isinstance(contenido, list) else []
    dicho = texto(contenido)
    if resultados:
        lineas = [(texto(b.get("content", "")).strip().splitlines() or [""])[0] for b in resultados]
        bloques, fin = [{"type": "text", "text": "Según tu PC: " + " | ".join(lineas)}], "end_turn"
    else:
        bloques, fin = [{"type": "text", "text": "Recibido: " + dicho}], "end_turn"
        herramientas = pedido.get("tools") or [] if ultimo.get("role") == "user" else []
        for h in herramientas:
            nombre = h.get("name", "")
            if nombre and nombre in dicho:
                resto = dicho.split(nombre, 1)[1].strip(" ?¿!¡.,:")
                entrada = {}
                for clave, prop in (h.get("input_schema", {}).get("properties") or {}).items():
                    entrada[clave] = [resto] if prop.get("type") == "array" else resto
                bloques = [{"type": "tool_use", "id": "toolu_%d" % next(contador), "name": nombre, "input": entrada}]
                fin = "tool_use"
                break
    return {"id": "msg_%d" % next(contador), "type": "message", "role": "assistant", "content": bloques, "stop_reason": fin}


class Manejador(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def responder(self, estado, cuerpo, tipo="application/json"):
        if not isinstance(cuerpo, bytes):
            cuerpo = json.dumps(cuerpo, ensure_ascii=False).encode("utf-8")
        self.send_response(estado)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)

    def do_GET(self):
        if self.path not in ("/v1/version", "/v1/descarga") or not args.exe:
            return self.responder(404, {"error": "No existe."})
        with open(args.exe, "rb") as f:
            datos = f.read()
        if self.path == "/v1/descarga":
            return self.responder(200, datos, "application/octet-stream")
        url = "http://%s:%d/v1/descarga" % self.server.server_address[:2]
        self.responder(200, {"version": args.version, "notas": args.notas, "url": url,
                             "sha256": hashlib.sha256(datos).hexdigest()})

    def do_POST(self):
        cuerpo = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path in ("/v1/licencia/activar", "/v1/licencia/estado", "/v1/ia"):
            return self.responder(403, {"error": "Esta clave no es válida."})
        if self.path != "/v1/messages":
            return self.responder(404, {"error": "No existe."})
        clave = self.headers.get("x-api-key")
        if not clave or not self.headers.get("anthropic-version") or (args.clave and clave != args.clave):
            return self.responder(401, {"type": "error", "error": {"type": "authentication_error", "message": "invalid x-api-key"}})
        try:
            pedido = json.loads(cuerpo.decode("utf-8"))
        except ValueError:
            return self.responder(400, {"type": "error", "error": {"type": "invalid_request_error", "message": "JSON no válido"}})
        self.responder(200, mensajes(pedido))


servidor = ThreadingHTTPServer(("127.0.0.1", args.port), Manejador)
print("http://127.0.0.1:%d" % servidor.server_address[1], flush=True)
servidor.serve_forever()
