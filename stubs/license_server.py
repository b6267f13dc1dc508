#!/usr/bin/env python3
"""Stand-in for the licence server (注册机) that GarnoVik's HttpLicenseRepository and LicenseSync call.

It listens on 127.0.0.1 only and ALWAYS REFUSES: it never grants a licence code, a renewal or a
password-reset code. Each call is answered in the program's own envelope
{"code", "message", "data"}; a refusal is HTTP 403 with code "REFUSED" and a message the dialogs
show as is. Point the program's `license_server` setting at it (see README, "Stand-ins").

    python3 stubs/license_server.py [PORT]      (default 18080; 0 = any free port)

It prints "listening on http://127.0.0.1:PORT" once it is ready.

The same address is the program's update server (OpsHandlers reads `server + "/upgrade/..."`
from `license_server`): GET /upgrade/<dir>/<file> hands out the file as it lies in the folder
UPGRADE_DIR (environment; default stubs/upgrade), <dir> being `prod` or `test`
(UpgradeManifest.HostedDir), e.g. prod/version.json and prod/setup.exe; a missing file is 404.
"""
import json
import os
import shutil
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

NOTE = "本注册机为本地替身，不签发授权码或重置码"
UPGRADE_DIR = os.path.realpath(os.environ.get("UPGRADE_DIR")
                               or os.path.join(os.path.dirname(os.path.abspath(__file__)), "upgrade"))


def refuse(what):
    """A handler that checks the request names a machine code, then refuses it."""
    def handle(params):
        mc = str(params.get("machineCode", "")).strip()
        if not mc:
            return 400, "BAD_REQUEST", "缺少机器码", None
        return 403, "REFUSED", "%s（机器码 %s）：%s" % (what, mc, NOTE), None
    return handle


# (method, path) -> handler(params) returning (http status, code, message, data)
ROUTES = {
    ("POST", "/api/license/apply"): refuse("注册申请未通过"),
    ("GET", "/api/license/status"): refuse("未查到已通过的授权"),
    ("POST", "/api/license/reset-request"): refuse("密码重置申请未通过"),
    ("GET", "/api/license/reset-status"): refuse("没有可用的重置码"),
    ("POST", "/api/license/reset-confirm"): refuse("重置码无效"),
    ("POST", "/api/feedback"): refuse("反馈未受理"),
    ("GET", "/api/feedback/mine"): refuse("没有反馈记录"),
    ("POST", "/api/feedback/seen"): refuse("反馈未受理"),
}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive: the program's HttpClient reuses connections

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlsplit(self.path)
        if method == "GET" and url.path.startswith("/upgrade/"):
            return self.send_file(url.path)
        params = {k: v[0] for k, v in parse_qs(url.query).items()}
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            try:
                body = json.loads(self.rfile.read(length).decode("utf-8"))
            except ValueError:
                return self.send(400, "BAD_REQUEST", "请求体不是合法的 JSON", None)
            if isinstance(body, dict):
                params.update(body)
        handler = ROUTES.get((method, url.path))
        if handler is None:
            return self.send(404, "NOT_FOUND", "接口不存在: " + url.path, None)
        self.send(*handler(params))

    def send_file(self, path):
        full = os.path.realpath(os.path.join(UPGRADE_DIR, path[len("/upgrade/"):]))
        if not full.startswith(UPGRADE_DIR + os.sep) or not os.path.isfile(full):
            return self.send(404, "NOT_FOUND", "没有这个升级文件: " + path, None)
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8" if full.endswith(".json")
                         else "application/octet-stream")
        self.send_header("Content-Length", str(os.path.getsize(full)))
        self.end_headers()
        with open(full, "rb") as f:
            shutil.copyfileobj(f, self.wfile)

    def send(self, status, code, message, data):
        raw = json.dumps({"code": code, "message": message, "data": data}, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 18080), Handler)
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
