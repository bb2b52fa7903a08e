#!/usr/bin/env python3
"""Stand-in for the document server (/DltId/DltIdServer.dll) that src/DltId.cs calls.

Its scanner is not rebuilt: the document it reads is the [DOCUMENTO] section of a
DLT_id.ini-style file (read at each request), as for the DLT_id.dll stand-in; the key
caras=2 there gives the document a second face.
Usage: python3 dltid_server.py PORT USER PWD INI   (listens on 127.0.0.1:PORT)
"""
import configparser
import email
import email.policy
import json
import os
import sys
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl

PORT, USER, PWD, INI = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
FIELDS = ('numero_documento numero_passaporte numero_soporte tipo_documento apellido1 apellido2 '
          'nombre sexo pais nacionalidad domicilio1 domicilio2 domicilio3 domicilio4 codigo_postal '
          'localidad_nacimiento provincia_nacimiento hijo_de fecha_nacimiento fecha_validez '
          'fecha_expedicion OCRB fichero_imagen1 fichero_imagen2 fichero_fotografia fichero_firma').split()
STORE = tempfile.mkdtemp(prefix='dltid-server-')


def scan():
    """The document on the scanner and its number of faces, or None."""
    ini = configparser.ConfigParser(interpolation=None, strict=False)
    ini.optionxform = str
    ini.read(INI, encoding='utf-8')
    if not ini.has_section('DOCUMENTO'):
        return None
    doc = dict(ini['DOCUMENTO'])
    documento = {f: doc.get(f, '') for f in FIELDS}
    documento['OCRB'] = documento['OCRB'].replace('<', '&lt;')
    return documento, int(doc.get('caras', '1'))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path, _, query = self.path.partition('?')
        function, _, params = query.partition('?')
        self.answer(path, function, dict(parse_qsl(params)), None)

    def do_POST(self):
        path, _, function = self.path.partition('?')
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        form = email.message_from_bytes(b'Content-Type: ' + self.headers['Content-Type'].encode() + b'\r\n\r\n' + body,
                                        policy=email.policy.HTTP)
        params, images = {}, {}
        for part in form.iter_parts():
            name = part.get_param('name', header='content-disposition')
            data = part.get_payload(decode=True)
            if name in ('imagen1', 'imagen2'):
                fd, images['fichero_' + name] = tempfile.mkstemp('.jpg', name + '-', STORE)
                with os.fdopen(fd, 'wb') as f:
                    f.write(data)
            else:
                params[name] = data.decode('utf-8')
        self.answer(path, function, params, images)

    def answer(self, path, function, params, images):
        if path != '/DltId/DltIdServer.dll' or function != ('DltGetDocument' if images is None else 'DltGetDocumentEx'):
            return self.send_error(404)
        if params.get('usuario') != USER or params.get('pwd') != PWD:
            return self.send_error(401)
        scanned = scan()
        if scanned is None:
            reply = {'documento': None, 'error': -10, 'description': 'No hay documento en el escaner'}
        elif images is None and params.get('nuevoEscaneo') == '1' and scanned[1] > 1:
            reply = {'documento': None, 'error': 0, 'description': 'necesita_siguiente_pagina'}
        else:
            documento, caras = scanned
            documento.update(images or {})
            documento['resultado'] = 1 if images is not None and len(images) < caras else 0
            reply = {'documento': documento, 'error': 0, 'description': ''}
        body = json.dumps(reply).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
