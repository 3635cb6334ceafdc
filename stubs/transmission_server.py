#!/usr/bin/env python3
"""Stand-in for the office's transmission server, which can't be had here.

Serves the calls that FileTransmission makes, over plain HTTP on 127.0.0.1; it
does not check the client certificate.
Usage: transmission_server.py PORT FOLDER USERNAME PASSWORD
Uploads are stored as FOLDER/received/<office>/<doctor>/<TYPE>/<name>; files
waiting for an office are read from FOLDER/outbox/<office>/<doctor>/<TYPE>/ and
FOLDER/outbox/<office>/MSGGEN/, and moved to FOLDER/delivered/ once acknowledged.
"""
import argparse
import json
import os
import secrets
import shutil
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

UPLOAD = "/api/FileUploadAPI/"
DOWNLOAD = "/api/FileDownloadAPI/"


def split_multipart(body, content_type):
    """Yields (headers, data) for each part of a multipart body."""
    boundary = content_type.split("boundary=", 1)[1].split(";")[0].strip().strip('"')
    for chunk in body.split(b"--" + boundary.encode())[1:]:
        if chunk.startswith(b"--"):
            break
        head, _, data = chunk[2:].partition(b"\r\n\r\n")
        headers = {}
        for line in head.decode("utf-8").split("\r\n"):
            name, _, value = line.partition(":")
            headers[name.strip().lower()] = value.strip()
        yield headers, data[:-2] if data.endswith(b"\r\n") else data


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=b"", content_type="application/json"):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def authorised(self):
        kind, _, token = self.headers.get("Authorization", "").partition(" ")
        return kind.lower() == "bearer" and token in self.server.tokens

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == UPLOAD + "Get":
            self.answer(200)
        elif url.path == DOWNLOAD + "Get":
            office, kind = query.get("officeNumber", ""), query.get("requestType", "")
            folder = os.path.join("outbox", office, kind) if kind.upper() == "MSGGEN" \
                else os.path.join("outbox", office, query.get("docNumb", ""), kind)
            full = os.path.join(self.server.folder, folder)
            names = sorted(os.listdir(full)) if os.path.isdir(full) else []
            self.answer(200, [os.path.join(folder, n).replace(os.sep, "/") for n in names
                              if os.path.isfile(os.path.join(full, n))])
        elif url.path == DOWNLOAD + "Send":
            name = query.get("fileName", "")
            source = os.path.join(self.server.folder, name)
            if not os.path.isfile(source):
                return self.answer(404)
            target = os.path.join(self.server.folder, "delivered", os.path.relpath(name, "outbox"))
            os.makedirs(os.path.dirname(target), exist_ok=True)
            shutil.move(source, target)
            self.answer(200)
        else:
            self.answer(404)

    def do_POST(self):
        path = urlsplit(self.path).path
        if path == "/Token":
            form = {k: v[0] for k, v in parse_qs(self.body().decode()).items()}
            if form.get("grant_type") == "password" and form.get("username") == self.server.user \
                    and form.get("password") == self.server.password:
                token = secrets.token_urlsafe(32)
                self.server.tokens.add(token)
                self.answer(200, {"access_token": token, "token_type": "bearer"})
            else:
                self.answer(400, {"error": "invalid_grant"})
        elif path == UPLOAD:
            if not self.authorised():
                return self.answer(401)
            stored = []
            for headers, data in split_multipart(self.body(), self.headers["Content-Type"]):
                disposition, _, params = headers["content-disposition"].partition(";")
                kind, doctor, office = disposition.strip().split("-", 2)
                name = os.path.basename(params.split("filename=", 1)[1].split(";")[0].strip().strip('"'))
                folder = os.path.join(self.server.folder, "received", office, doctor, kind)
                os.makedirs(folder, exist_ok=True)
                with open(os.path.join(folder, name), "wb") as f:
                    f.write(data)
                stored.append(name)
            self.answer(200, stored)
        elif path == DOWNLOAD:
            if not self.authorised():
                return self.answer(401)
            name = os.path.join(self.server.folder, self.body().decode().strip())
            if not os.path.isfile(name):
                return self.answer(404)
            with open(name, "rb") as f:
                self.answer(200, f.read(), "application/octet-stream")
        else:
            self.answer(404)


def make_server(port, folder, username, password, handler=Handler):
    server = ThreadingHTTPServer(("127.0.0.1", port), handler)
    server.folder, server.user, server.password, server.tokens = folder, username, password, set()
    return server


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("port", type=int)
    parser.add_argument("folder")
    parser.add_argument("username")
    parser.add_argument("password")
    args = parser.parse_args()
    server = make_server(args.port, args.folder, args.username, args.password)
    print("Transmission stand-in serving on http://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
