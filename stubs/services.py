#!/usr/bin/env python3
"""Stand-in for the web services of daldebex.example, reached as the program's HTTP proxy
(http_proxy=http://127.0.0.1:PORT), so the program keeps its own addresses.

- SOAP activate and deactivate always refuse: this stands in for a licence server.
- SOAP logProblem appends the report to the reports file and answers with its reference.
- GET .../appcast.xml serves the update feed from the feed file.
- Started with --user and --password, it answers 407 until a request brings them.

    python3 stubs/services.py --port 8081 [--feed FILE] [--reports FILE] [--user U --password P]
"""
import argparse
import base64
import binascii
import json
import os
import xml.etree.ElementTree as ElementTree
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

REFUSALS = {
    "activate": "Activation refused: this key is not valid for this product.",
    "deactivate": "Deactivation refused: this copy is not activated.",
}


def soap_response(method, namespace, text):
    return ('<?xml version="1.0" encoding="utf-8"?>'
            '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>'
            '<ns:%sResponse xmlns:ns="%s"><return>%s</return></ns:%sResponse>'
            '</soap:Body></soap:Envelope>' % (method, escape(namespace), escape(text), method)).encode("utf-8")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def authorised(self):
        if not self.server.credentials:
            return True
        scheme, _, encoded = self.headers.get("Proxy-Authorization", "").partition(" ")
        try:
            user, _, password = base64.b64decode(encoded).decode().partition(":")
        except (binascii.Error, ValueError):
            user = password = ""
        # Windows clients send DOMAIN\user: the domain is not checked.
        if scheme == "Basic" and (user.split("\\")[-1], password) == self.server.credentials:
            return True
        self.send_response(407, "Proxy Authentication Required")
        self.send_header("Proxy-Authenticate", 'Basic realm="daldebex.example"')
        self.send_header("Content-Length", "0")
        self.end_headers()
        return False

    def reply(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if not self.authorised():
            return
        if self.path.endswith("/appcast.xml") and self.server.feed and os.path.exists(self.server.feed):
            with open(self.server.feed, "rb") as feed:
                self.reply(200, feed.read(), "application/rss+xml")
        else:
            self.reply(404, b"not found", "text/plain")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if not self.authorised():
            return
        try:
            envelope = ElementTree.fromstring(body)
            call = next(iter(envelope.find("{http://schemas.xmlsoap.org/soap/envelope/}Body")))
        except (ElementTree.ParseError, StopIteration, TypeError):
            self.reply(400, b"not a SOAP request", "text/plain")
            return
        namespace, method = call.tag[1:].split("}")
        arguments = {}
        for element in call:
            arguments.setdefault(element.tag.split("}")[-1], []).append(element.text or "")
        if method == "logProblem":
            text = self.server.log_problem({name: values[0] for name, values in arguments.items()})
        else:
            text = REFUSALS.get(method, "Unknown call " + method)
        self.reply(200, soap_response(method, namespace, text), "text/xml; charset=utf-8")

    def log_message(self, format, *args):
        pass


class Server(ThreadingHTTPServer):
    def __init__(self, options):
        super().__init__(("127.0.0.1", options.port), Handler)
        self.feed = options.feed
        self.reports = options.reports
        self.credentials = (options.user, options.password or "") if options.user is not None else None

    def log_problem(self, report):
        count = 0
        if os.path.exists(self.reports):
            with open(self.reports) as reports:
                count = sum(1 for _ in reports)
        reference = "DBX-%04d" % (count + 1)
        report["reference"] = reference
        with open(self.reports, "a") as reports:
            reports.write(json.dumps(report) + "\n")
        return "Thank you. Your report has been logged with reference %s." % reference


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--feed", help="the update feed to serve")
    parser.add_argument("--reports", default="support-reports.jsonl", help="where problem reports are kept")
    parser.add_argument("--user")
    parser.add_argument("--password")
    Server(parser.parse_args()).serve_forever()


if __name__ == "__main__":
    main()
