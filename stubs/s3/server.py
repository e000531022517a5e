#!/usr/bin/env python3
"""Stands in for the bucket, https://<bucket>.s3-eu-west-1.amazonaws.com/: serves FOLDER over HTTPS on 127.0.0.1,
answering HEAD and GET with Last-Modified (the file's time), as the launcher and velneRex.Updater read them.
setup.sh makes the certificate and points the bucket's host here first.
Usage: server.py FOLDER [PORT]   (PORT defaults to 443, the port of the code's URLs)"""
import functools
import http.server
import ssl
import sys

CERTS = '/usr/local/share/launcher-s3/'

folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 443
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(('127.0.0.1', port), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERTS + 'server.pem', CERTS + 'server.key')
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f'serving {folder} on https://127.0.0.1:{port}/', flush=True)
server.serve_forever()
