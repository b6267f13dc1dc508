#!/usr/bin/env python3
"""Stand-in for the scan-pay gateways (Lakala and Yeepay), as reached by LakalaClient and
YeepayClient (through PayHandlers).

Serves on 127.0.0.1 the paths the two clients call, answering in the shapes they parse, and keeps
each trade by its order id. A trade stays unpaid (PROCESSING) until this stand-in's own control
call marks it paid; closing an unpaid trade cancels it. Signatures are not checked.
It prints "listening on http://127.0.0.1:PORT" once it is ready.

    python3 stubs/paygate.py [PORT]      (default 18095; 0 = any free port)
    curl -X POST 'http://127.0.0.1:18095/control/pay?orderId=POS...'     mark a trade paid

Point the shop at it: lk_url (POST /api/settings/lakala, field "url") or yb_url
(POST /api/settings/pay, field "url") = http://127.0.0.1:18095, with a private key of your own
(field "privateKey", e.g. from `openssl genrsa 2048`) for the client to sign with.
"""
import json
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 18095
trades = {}  # order id -> {"status": PROCESSING | SUCCESS | CLOSE, "amount": yuan text, "tradeNo": ...}
lock = threading.Lock()


def channel_of(code):
    # Payment code prefix: 10-15 WeChat, 25-30 Alipay.
    p = code[:2]
    return "WECHAT" if "10" <= p <= "15" else "ALIPAY" if "25" <= p <= "30" else ""


def new_trade(order_id, amount):
    with lock:
        if order_id in trades:
            return None
        t = trades[order_id] = {"status": "PROCESSING", "amount": amount, "tradeNo": uuid.uuid4().hex[:20]}
    print("trade %s  %s yuan  unpaid; mark it paid: curl -X POST 'http://127.0.0.1:%d/control/pay?orderId=%s'"
          % (order_id, amount, PORT, order_id), flush=True)
    return t


def close_trade(order_id):
    """Cancels an unpaid trade; returns an error text or None."""
    with lock:
        t = trades.get(order_id)
        if t is None:
            return "交易不存在"
        if t["status"] == "SUCCESS":
            return "交易已支付，不能关单"
        t["status"] = "CLOSE"
    return None


def lakala(path, req):
    ok = lambda data: {"code": "BBS00000", "msg": "成功", "resp_data": data}
    err = lambda msg: {"code": "BBS11000", "msg": msg, "resp_data": None}
    oid = req.get("out_trade_no", "")
    if not req.get("merchant_no"):
        return err("商户号不能为空")
    if path.endswith("/trans/micropay") or path.endswith("/trans/preorder"):
        t = new_trade(oid, "%.2f" % (int(req.get("total_amount", "0")) / 100))
        if t is None:
            return err("商户订单号重复")
        if path.endswith("/preorder"):
            return ok({"out_trade_no": oid, "qr_code": "http://127.0.0.1:%d/qr/%s" % (PORT, oid)})
        return ok({"out_trade_no": oid, "trade_no": t["tradeNo"], "need_query": "1",
                   "account_type": channel_of(req.get("auth_code", ""))})
    if path.endswith("/query/tradequery"):
        t = trades.get(oid)
        if t is None:
            return err("交易不存在")
        return ok({"trade_state": t["status"], "payer_amount": t["amount"] if t["status"] == "SUCCESS" else ""})
    if path.endswith("/trans/cancel"):
        e = close_trade(oid)
        return err(e) if e else ok({"out_trade_no": oid, "trade_no": trades[oid]["tradeNo"]})
    return None


def yeepay(path, p):
    ok = lambda data: {"result": dict(data, code="OPR00000", message="成功")}
    err = lambda msg: {"state": "FAILURE", "error": {"code": "40044", "message": msg}}
    oid = p.get("orderId", "")
    if not p.get("merchantNo"):
        return err("商户号不能为空")
    if path.endswith("/aggpay/pre-pay") or path.endswith("/aggpay/pay"):
        t = new_trade(oid, p.get("orderAmount", ""))
        if t is None:
            return err("商户订单号重复")
        data = {"orderId": oid, "uniqueOrderNo": t["tradeNo"]}
        if path.endswith("/pre-pay"):
            data["prePayTn"] = "http://127.0.0.1:%d/qr/%s" % (PORT, oid)
        else:
            data["status"] = "PROCESSING"
        return ok(data)
    if path.endswith("/order/query"):
        t = trades.get(oid)
        if t is None:
            return err("订单不存在")
        return ok({"orderId": oid, "status": t["status"], "payAmount": t["amount"] if t["status"] == "SUCCESS" else ""})
    if path.endswith("/order/close"):
        e = close_trade(oid)
        return err(e) if e else ok({"orderId": oid, "status": "CLOSE"})
    return None


class Gate(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keep-alive: the program's HttpClient reuses connections

    def do_GET(self):
        self.handle_any()

    def do_POST(self):
        self.handle_any()

    def handle_any(self):
        url = urlsplit(self.path)
        n = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(n).decode("utf-8") if n else ""
        if url.path == "/control/pay":
            oid = parse_qs(url.query).get("orderId", [""])[0]
            with lock:
                t = trades.get(oid)
                if t is not None and t["status"] == "PROCESSING":
                    t["status"] = "SUCCESS"
            if t is None:
                return self.reply(404, {"error": "no such trade"})
            return self.reply(200, {"orderId": oid, "status": t["status"]})
        if url.path.startswith("/qr/"):
            # The code URL a pre-pay hands out: shows the trade (it pays nothing).
            t = trades.get(url.path[4:])
            return self.reply(200 if t else 404, dict(t or {"error": "no such trade"}))
        if url.path.startswith("/api/v3/"):
            answer = lakala(url.path, json.loads(body or "{}").get("req_data") or {})
        elif url.path.startswith("/rest/"):
            # Yeepay form values are sent encoded twice: parse_qs takes off one layer.
            form = parse_qs(url.query if self.command == "GET" else body)
            answer = yeepay(url.path, {k: unquote(v[0]) for k, v in form.items()})
        else:
            answer = None
        if answer is None:
            return self.reply(404, {"error": "not found"})
        self.reply(200, answer)

    def reply(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json;charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Gate)
    PORT = server.server_address[1]
    print("listening on http://127.0.0.1:%d" % PORT, flush=True)
    server.serve_forever()
