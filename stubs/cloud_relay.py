#!/usr/bin/env python3
"""Stand-in for the cloud relay (中转) and its SaaS heartbeat endpoint, as reached by RelayClient
(started by AppHost.StartCloud; settings cloud_relay_host, cloud_relay_port, cloud_saas_url).

Relay, on 127.0.0.1 over TCP, one JSON object per line (RelayClient's protocol): the shop sends
register {role: server, customerId, storeName, phone} first and is answered {type: registered};
its pings get pongs, its profile-update frames are recorded. A request is sent to the shop as
{type: request, requestId, method, path, body, headers} (the shop signs what it forwards to its own
API itself, with RelayInternalAuth); the shop answers {type: response, requestId, statusCode, body,
headers}.

HTTP, on 127.0.0.1 (the SaaS address): POST /api/heartbeat records a heartbeat; and the control
calls of this stand-in:
    GET  /control/shops      {"shops": registered shops and their profiles,
                              "heartbeats": the heartbeats received, by client_id}
    POST /control/request    {"method", "path", "body", "headers", "customerId"} forwards one
                             request to the shop (customerId may be left out when one shop is
                             registered) and answers, and prints, the shop's response frame.

    python3 stubs/cloud_relay.py [relay_port] [saas_port]        (defaults 9876 and 9801; 0 = any)
"""
import json
import socketserver
import sys
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RELAY_PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 9876
SAAS_PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 9801

shops = {}       # customerId -> {"conn": Shop handler, "profile": {"storeName", "phone"}}
heartbeats = {}  # client_id -> list of heartbeat bodies
pending = {}     # requestId -> {"done": Event, "frame": response frame}
lock = threading.Lock()


class Shop(socketserver.StreamRequestHandler):
    def send(self, obj):
        with self.write_lock:
            self.wfile.write((json.dumps(obj, ensure_ascii=False) + "\n").encode("utf-8"))
            self.wfile.flush()

    def handle(self):
        self.write_lock = threading.Lock()
        self.cid = None
        try:
            self.frames()
        except OSError:
            pass
        with lock:
            if self.cid is not None and shops.get(self.cid, {}).get("conn") is self:
                del shops[self.cid]
        print("shop disconnected: %s" % self.cid, flush=True)

    def frames(self):
        for raw in self.rfile:
            try:
                msg = json.loads(raw.decode("utf-8"))
            except ValueError:
                continue
            kind = msg.get("type")
            profile = {k: msg.get(k, "") for k in ("storeName", "phone")}
            if self.cid is None:
                # The register frame must come first, from the shop (role server).
                if kind != "register" or msg.get("role") != "server" or not msg.get("customerId"):
                    self.send({"type": "error", "message": "请先注册"})
                    return
                self.cid = msg["customerId"]
                with lock:
                    shops[self.cid] = {"conn": self, "profile": profile}
                self.send({"type": "registered"})
                print("shop registered: %s %s %s" % (self.cid, profile["storeName"], profile["phone"]), flush=True)
            elif kind == "ping":
                self.send({"type": "pong"})
            elif kind == "profile-update":
                with lock:
                    shops[self.cid]["profile"] = profile
                print("shop profile: %s %s %s" % (self.cid, profile["storeName"], profile["phone"]), flush=True)
            elif kind == "response":
                with lock:
                    waiting = pending.get(msg.get("requestId"))
                if waiting is not None:
                    waiting["frame"] = msg
                    waiting["done"].set()


def forward(req):
    """Sends one request to a registered shop and waits for its response frame."""
    with lock:
        cid = req.get("customerId") or (next(iter(shops)) if len(shops) == 1 else "")
        shop = shops.get(cid)
    if shop is None:
        return 404, {"error": "shop not registered: " + cid}
    method = (req.get("method") or "GET").upper()
    path = req.get("path") or "/"
    if not path.startswith("/"):
        path = "/" + path
    body = req.get("body") or ""
    if not isinstance(body, str):
        body = json.dumps(body, ensure_ascii=False)
    headers = dict(req.get("headers") or {})
    rid = uuid.uuid4().hex
    waiting = {"done": threading.Event(), "frame": None}
    with lock:
        pending[rid] = waiting
    try:
        shop["conn"].send({"type": "request", "requestId": rid, "method": method, "path": path,
                           "body": body, "headers": headers})
        ok = waiting["done"].wait(30)
    finally:
        with lock:
            del pending[rid]
    if not ok:
        return 504, {"error": "no response from shop " + cid}
    frame = waiting["frame"]
    text = frame.get("body") or ""
    print("%s %s -> %s %s (%d chars)\n%s" % (method, path, frame.get("statusCode"),
          (frame.get("headers") or {}).get("Content-Type", ""), len(text),
          text if len(text) <= 600 else text[:600] + " ..."), flush=True)
    return 200, frame


class Saas(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive: the program's HttpClient reuses connections

    def do_GET(self):
        if self.path == "/control/shops":
            with lock:
                out = {"shops": {cid: s["profile"] for cid, s in shops.items()}, "heartbeats": heartbeats}
                return self.reply(200, out)
        self.reply(404, {"error": "not found"})

    def do_POST(self):
        n = int(self.headers.get("Content-Length") or 0)
        text = self.rfile.read(n).decode("utf-8") if n else ""
        try:
            body = json.loads(text or "{}")
        except ValueError:
            return self.reply(400, {"error": "bad json"})
        if self.path == "/api/heartbeat":
            cid = body.get("client_id", "")
            with lock:
                heartbeats.setdefault(cid, []).append(dict(body, at=int(time.time() * 1000)))
            print("heartbeat: %s %s" % (cid, body.get("info", "")), flush=True)
            return self.reply(200, {"ok": True})
        if self.path == "/control/request":
            return self.reply(*forward(body))
        self.reply(404, {"error": "not found"})

    def reply(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    relay = socketserver.ThreadingTCPServer(("127.0.0.1", RELAY_PORT), Shop)
    saas = ThreadingHTTPServer(("127.0.0.1", SAAS_PORT), Saas)
    print("relay listening on 127.0.0.1:%d" % relay.server_address[1], flush=True)
    print("saas listening on http://127.0.0.1:%d" % saas.server_address[1], flush=True)
    threading.Thread(target=relay.serve_forever, daemon=True).start()
    saas.serve_forever()
