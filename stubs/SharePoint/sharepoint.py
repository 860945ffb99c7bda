# Stand-in for a SharePoint document library: the REST calls of SPUtils, over files kept in a
# folder. POST /_api/contextinfo answers a form digest; POST /_api/web/folders makes the folder
# named by ServerRelativeUrl; PUT stores a file (with "Overwrite: F" an existing file is refused
# with 409); GET returns a file; DELETE removes it. POST /asystSPUtil/SPUtil.asmx/SaveExcelExport
# stores the posted html table as an .xls file under exports/ and answers its url.
# Usage: python3 sharepoint.py <port> <folder>
import json, os, re, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlparse

ROOT = os.path.abspath(sys.argv[2])


def local(url_path):
    path = os.path.normpath(os.path.join(ROOT, unquote(urlparse(url_path).path).lstrip('/')))
    if not path.startswith(ROOT):
        raise ValueError(url_path)
    return path


class Library(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'  # answers "Expect: 100-continue" before the client sends a body

    def answer(self, status, body=b'', content_type='text/plain'):
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.send_header('Connection', 'close')
        self.end_headers()
        self.close_connection = True
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def do_POST(self):
        data = self.body()
        if self.path.endswith('/_api/contextinfo'):
            digest = '<d:FormDigestValue>%s</d:FormDigestValue>' % uuid.uuid4()
            self.answer(200, ('<?xml version="1.0"?><d:GetContextWebInformation xmlns:d="http://schemas.microsoft.com/ado/2007/08/dataservices">%s</d:GetContextWebInformation>' % digest).encode(), 'application/xml')
        elif self.path.endswith('/_api/web/folders'):
            url = json.loads(data.decode().replace("'", '"'))['ServerRelativeUrl']
            os.makedirs(local(url), exist_ok=True)
            self.answer(201, b'{}', 'application/json')
        elif self.path.endswith('/SPUtil.asmx/SaveExcelExport'):
            table = re.search(r"html\W*:\s*(['\"])(.*)\1", data.decode(), re.S)
            if not table:
                self.answer(400)
                return
            name = 'exports/%s.xls' % uuid.uuid4()
            os.makedirs(os.path.dirname(local(name)), exist_ok=True)
            with open(local(name), 'w', encoding='utf-8') as f:
                f.write(table.group(2))
            self.answer(200, json.dumps({'d': '/' + name}).encode(), 'application/json')
        else:
            self.answer(404)

    def do_PUT(self):
        data = self.body()
        path = local(self.path)
        if os.path.exists(path) and self.headers.get('Overwrite') == 'F':
            self.answer(409)
            return
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, 'wb') as f:
            f.write(data)
        self.answer(201)

    def do_GET(self):
        path = local(self.path)
        if not os.path.isfile(path):
            self.answer(404)
            return
        with open(path, 'rb') as f:
            self.answer(200, f.read(), 'application/octet-stream')

    def do_DELETE(self):
        path = local(self.path)
        if not os.path.isfile(path):
            self.answer(404)
            return
        os.remove(path)
        self.answer(200)

    def log_message(self, *args):
        pass


os.makedirs(ROOT, exist_ok=True)
ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Library).serve_forever()
