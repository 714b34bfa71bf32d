#!/usr/bin/env python3
"""Stand-in for the agent's back end, which cannot be reached here; loopback only.

It serves what the agent calls, and no more:
  http://127.0.0.1:PORT/REST      the task endpoint (registry value RESTEndpoint)
  http://127.0.0.1:PORT/notify    the notification server (registry value notificationUrl)
  https://localhost:STORAGE_PORT  the storage account (registry value CydetroStorageUrl is
                                  localhost:STORAGE_PORT); its certificate is made with openssl
  POST /control/tasks             queues the task XML in the body
  POST /control/notifications     queues the notification command in the body
Files live in --folder: cert.pem and key.pem, blobs under storage/, modules (MODULE.cab) under
modules/.
"""
import argparse
import base64
import hashlib
import http.server
import json
import os
import queue
import re
import secrets
import ssl
import subprocess
import threading
import urllib.parse
from xml.etree import ElementTree

TASKS_PATH = re.compile(r'^/REST/Agents/([^/]+)/Tasks/([^/?]+)$')
TOKENS_PATH = re.compile(r'^/REST/Agents/([^/]+)/StorageAccessTokens$')
MODULE_PATH = re.compile(r'^/publicfiles/SoftwareAgentModules/net40/([^/]+\.cab)$')


def password_hash(password):
    """The hash that SetCredentials stores for a password."""
    normal = password.strip().lower().replace('i', '1').replace('l', '1').replace('o', '0')
    return base64.b64encode(hashlib.sha256(normal.encode('utf-8')).digest()).decode()


class Backend:
    def __init__(self, args):
        self.args = args
        self.credentials = args.user + ':' + password_hash(args.password)
        self.lock = threading.Lock()
        self.tasks = {}         # id -> task XML
        self.queued = []        # ids not yet handed out, oldest first
        self.notifications = queue.Queue()
        self.signatures = {}    # signature -> container

    def queue_task(self, xml):
        task_id = ElementTree.fromstring(xml).get('id')
        with self.lock:
            self.tasks[task_id] = xml
            self.queued.append(task_id)
        return task_id

    def take_task(self, task_id):
        with self.lock:
            if task_id == 'next':
                if not self.queued:
                    return ''
                task_id = self.queued[0]
            if task_id in self.queued:
                self.queued.remove(task_id)
            return self.tasks.get(task_id, '')

    def issue_signature(self, container):
        signature = '?sig=' + secrets.token_hex(16)
        with self.lock:
            self.signatures[signature] = container
        return signature

    def signature_allows(self, signature, container):
        with self.lock:
            return self.signatures.get(signature) == container


def handler_for(backend):
    class Handler(http.server.BaseHTTPRequestHandler):
        def log_message(self, fmt, *args):
            print('%s %s' % (self.address_string(), fmt % args), flush=True)

        def body(self):
            return self.rfile.read(int(self.headers.get('Content-Length') or 0))

        def answer(self, status, text='', content_type='text/plain'):
            data = text.encode('utf-8')
            self.send_response(status)
            self.send_header('Content-Type', content_type)
            self.send_header('Content-Length', str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def authorized(self):
            if self.headers.get('X-Cydetro-Credentials') == backend.credentials:
                return True
            print('credentials refused: %r' % self.headers.get('X-Cydetro-Credentials'), flush=True)
            self.answer(403, 'Forbidden')
            return False

        def do_GET(self):
            url = urllib.parse.urlsplit(self.path)
            tasks = TASKS_PATH.match(url.path)
            if tasks:
                if self.authorized():
                    self.answer(200, backend.take_task(tasks.group(2)), 'application/xml')
            elif url.path == '/notify':
                self.notify()
            else:
                self.answer(404, 'Not found')

        def do_POST(self):
            url = urllib.parse.urlsplit(self.path)
            body = self.body().decode('utf-8')
            tasks = TASKS_PATH.match(url.path)
            tokens = TOKENS_PATH.match(url.path)
            if url.path == '/control/tasks':
                self.answer(200, 'queued task %s\n' % backend.queue_task(body))
            elif url.path == '/control/notifications':
                backend.notifications.put(body.strip())
                self.answer(200, 'queued notification %s\n' % body.strip())
            elif not (tasks or tokens):
                self.answer(404, 'Not found')
            elif not self.authorized():
                return
            elif tasks:
                status = urllib.parse.parse_qs(body).get('status', [''])[0]
                print('task %s of agent %s: %s' % (tasks.group(2), tasks.group(1), status), flush=True)
                self.answer(200)
            else:
                signature = backend.issue_signature(json.loads(body)['Container'])
                self.answer(200, '{"Signature":"%s","Duration":"PT1H"}' % signature, 'application/json')

        def notify(self):
            if 'text/event-stream' in (self.headers.get('Accept') or '') and not backend.args.plain:
                self.send_response(200)
                self.send_header('Content-Type', 'text/event-stream')
                self.end_headers()
                self.wfile.flush()
                while True:
                    try:
                        command = backend.notifications.get(timeout=15)
                    except queue.Empty:
                        command = None
                    try:
                        self.wfile.write((': keepalive\n\n' if command is None else 'data: %s\n\n' % command).encode())
                        self.wfile.flush()
                    except OSError:
                        if command is not None:
                            backend.notifications.put(command)
                        return
            else:
                try:
                    command = backend.notifications.get(timeout=30)
                except queue.Empty:
                    command = ''
                self.answer(200, command)

    return Handler


def storage_handler_for(backend):
    class StorageHandler(http.server.BaseHTTPRequestHandler):
        def log_message(self, fmt, *args):
            print('storage: %s' % (fmt % args), flush=True)

        def answer(self, status, data=b''):
            self.send_response(status)
            self.send_header('Content-Length', str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_PUT(self):
            url = urllib.parse.urlsplit(self.path)
            data = self.rfile.read(int(self.headers.get('Content-Length') or 0))
            parts = url.path.lstrip('/').split('/', 1)
            if len(parts) < 2 or '..' in parts[1] or not backend.signature_allows('?' + url.query, parts[0]):
                self.answer(403)
                return
            path = os.path.join(backend.args.folder, 'storage', parts[0], parts[1])
            os.makedirs(os.path.dirname(path), exist_ok=True)
            with open(path, 'wb') as f:
                f.write(data)
            print('stored %s (%d bytes)' % (path, len(data)), flush=True)
            self.answer(201)

        def do_GET(self):
            module = MODULE_PATH.match(urllib.parse.urlsplit(self.path).path)
            path = module and os.path.join(backend.args.folder, 'modules', module.group(1))
            if not path or not os.path.isfile(path):
                self.answer(404)
                return
            with open(path, 'rb') as f:
                self.answer(200, f.read())

    return StorageHandler


def make_certificate(folder):
    cert, key = os.path.join(folder, 'cert.pem'), os.path.join(folder, 'key.pem')
    if not os.path.exists(cert):
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '365',
                        '-subj', '/CN=localhost', '-addext', 'subjectAltName=DNS:localhost',
                        '-keyout', key, '-out', cert], check=True, capture_output=True)
    return cert, key


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--user', required=True, help='the user name given to SetCredentials')
    parser.add_argument('--password', required=True, help='the password given to SetCredentials')
    parser.add_argument('--port', type=int, default=8080, help='REST, notifications and control')
    parser.add_argument('--storage-port', type=int, default=8443, help='storage, over TLS')
    parser.add_argument('--folder', default='backend-data', help='certificate, blobs and modules')
    parser.add_argument('--plain', action='store_true',
                        help='answer notifications as text/plain even when an event stream is asked')
    args = parser.parse_args()

    os.makedirs(os.path.join(args.folder, 'modules'), exist_ok=True)
    backend = Backend(args)
    cert, key = make_certificate(args.folder)

    storage = http.server.ThreadingHTTPServer(('127.0.0.1', args.storage_port), storage_handler_for(backend))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    storage.socket = context.wrap_socket(storage.socket, server_side=True)
    threading.Thread(target=storage.serve_forever, daemon=True).start()

    server = http.server.ThreadingHTTPServer(('127.0.0.1', args.port), handler_for(backend))
    server.daemon_threads = True
    print('REST http://127.0.0.1:%d/REST, notifications http://127.0.0.1:%d/notify, '
          'storage https://localhost:%d, certificate %s' % (args.port, args.port, args.storage_port, cert), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
