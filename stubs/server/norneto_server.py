#!/usr/bin/env python3
# Stand-in for the Norneto service (licence activation, name server, heartbeat, cloud sync, updates), on 127.0.0.1 only.
# Usage: norneto_server.py PORT DATADIR
#   DATADIR/names.json     username -> code (written by the server)
#   DATADIR/codes.json     code -> {"state": "logout"|"ban"|"revoked", "message": "..."} (edit by hand; a logout is delivered once)
#   DATADIR/cloud/         uploaded settings per code
#   DATADIR/releases/      Norneto-<version>.exe files offered to older callers
import base64, hashlib, json, os, re, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

PORT, DATA = int(sys.argv[1]), sys.argv[2]
NAME = re.compile(r'^[a-z0-9_.]{3,20}$')
RELEASE = re.compile(r'^Norneto-(\d+(?:\.\d+)*)\.exe$')
CLOUD_MAX = 256 * 1024
lock = threading.Lock()


def load(name):
    try:
        with open(os.path.join(DATA, name), encoding='utf-8') as f:
            return json.load(f)
    except FileNotFoundError:
        return {}


def store(name, value):
    with open(os.path.join(DATA, name), 'w', encoding='utf-8') as f:
        json.dump(value, f, indent=1)


def version(s):
    return tuple(int(x) for x in s.split('.'))


def cloud_file(code):
    return os.path.join(DATA, 'cloud', hashlib.sha256(code.encode()).hexdigest() + '.dat')


def activate(f):
    # No code is ever accepted here: this stand-in holds no signing key.
    return {'status': 'invalid'}


def name_check(f):
    user = f.get('user', '')
    if not NAME.match(user):
        return {'status': 'invalid'}
    return {'status': 'taken' if user in load('names.json') else 'available'}


def name_claim(f):
    user, code = f.get('user', ''), f.get('code', '')
    if not NAME.match(user) or not code:
        return {'status': 'invalid'}
    names = load('names.json')
    if names.get(user, code) != code:
        return {'status': 'taken'}
    names = {u: c for u, c in names.items() if c != code}  # one name per code
    names[user] = code
    store('names.json', names)
    return {'status': 'ok'}


def name_release(f):
    code = f.get('code', '')
    store('names.json', {u: c for u, c in load('names.json').items() if c != code})
    return {'status': 'ok'}


def heartbeat(f):
    codes = load('codes.json')
    entry = codes.get(f.get('code', ''))
    if not entry:
        return {'status': 'ok'}
    if entry.get('state') == 'logout':
        del codes[f['code']]
        store('codes.json', codes)
    return {'status': entry.get('state', 'ok'), 'message': entry.get('message', '')}


def cloud_upload(f):
    code = f.get('code', '')
    try:
        data = base64.b64decode(f.get('data', ''), validate=True)
    except ValueError:
        return {'status': 'refused'}
    if not code or not data:
        return {'status': 'refused'}
    if len(data) > CLOUD_MAX:
        return {'status': 'too_large'}
    os.makedirs(os.path.join(DATA, 'cloud'), exist_ok=True)
    with open(cloud_file(code), 'wb') as out:
        out.write(data)
    return {'status': 'ok'}


def cloud_download(f):
    path = cloud_file(f.get('code', ''))
    if not f.get('code') or not os.path.exists(path):
        return {'status': 'empty'}
    with open(path, 'rb') as src:
        return {'status': 'ok', 'data': base64.b64encode(src.read()).decode()}


def releases():
    folder = os.path.join(DATA, 'releases')
    names = os.listdir(folder) if os.path.isdir(folder) else []
    return [(version(m.group(1)), n) for n in names for m in [RELEASE.match(n)] if m]


def manifest(f):
    try:
        mine = version(f.get('version', ''))
    except ValueError:
        return {'status': 'invalid'}
    newer = [r for r in releases() if r[0] > mine]
    if not newer:
        return {'status': 'none'}
    ver, name = max(newer)
    with open(os.path.join(DATA, 'releases', name), 'rb') as src:
        digest = hashlib.sha256(src.read()).hexdigest()
    return {'status': 'ok', 'version': '.'.join(map(str, ver)), 'url': '/update/file/' + name, 'sha256': digest}


ROUTES = {'/license/activate': activate, '/name/check': name_check, '/name/claim': name_claim,
          '/name/release': name_release, '/heartbeat': heartbeat, '/cloud/upload': cloud_upload,
          '/cloud/download': cloud_download, '/update/manifest': manifest}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, kind='text/plain; charset=utf-8'):
        self.send_response(code)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        route = ROUTES.get(self.path)
        if not route:
            return self.reply(404, b'')
        raw = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8')
        form = {k: v[0] for k, v in parse_qs(raw, keep_blank_values=True).items()}
        with lock:
            answer = route(form)
        self.reply(200, ''.join('%s=%s\n' % kv for kv in answer.items()).encode('utf-8'))

    def do_GET(self):
        name = self.path[len('/update/file/'):] if self.path.startswith('/update/file/') else ''
        if name not in [n for _, n in releases()]:
            return self.reply(404, b'')
        with open(os.path.join(DATA, 'releases', name), 'rb') as src:
            self.reply(200, src.read(), 'application/octet-stream')

    def log_message(self, fmt, *args):
        pass


os.makedirs(DATA, exist_ok=True)
ThreadingHTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
