/*
 * Serves the guest-facing endpoints reached by scanning a table QR code. Every handler first
 * resolves the table from the request token through TableOf, so a guest sees and acts only on that
 * table's orders. Ordering and calling staff go through WithTable, which pins the table id and
 * name into a cloned body before OrderService or TableService see it. Online payment takes two
 * steps: Pay obtains a QR code from the configured provider and records the pending payment in
 * QrPayments. PayStatus later polls the provider and, on success, settles the order through
 * CheckoutService.Pay.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    internal static class CustomerHandlers
    {
        // 扫码支付单号 → (订单号, 桌台 id, 下单金额分)，用于支付回查时核对归属与金额。
        private static readonly ConcurrentDictionary<string, Tuple<string, long, long>> QrPayments =
            new ConcurrentDictionary<string, Tuple<string, long, long>>();

        /// <summary>
        /// Converts yuan to whole fen, rounding half away from zero, so amounts can be compared as
        /// integers. For example, 18.8 becomes 1880.
        /// </summary>
        private static long ToFen(double amount)
        {
            return (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero);
        }

        private static Row TableOf(ApiRequest req, ApiContext ctx)
        {
            // The token is read from the body field t and, if that is empty, from the query
            // string.
            string token = Biz.S(req, "t");
            if (token.Length == 0) token = req.QueryParam("t") ?? "";
            if (token.Length == 0) throw ApiException.BadRequest("缺少桌台口令，请重新扫码");
            // Only the trimmed token is matched and disabled tables are excluded, so a disabled
            // table's code gets the same 403 as an unknown one.
            Row t = ctx.Db.Db().Query("SELECT * FROM dining_tables WHERE qr_token = ? AND disabled = 0", token.Trim()).First();
            if (t == null) throw new ApiException(403, "NO_PERMISSION", "桌码已失效，请呼叫服务员");
            return t;
        }

        // 把请求里的桌台参数固定为扫码桌台。
        private static ApiRequest WithTable(ApiRequest req, Row table)
        {
            // The deep clone leaves the caller's body untouched. Any tableId or tableName the
            // guest sent is then overwritten with the scanned table's values, so an order cannot
            // target another table.
            var body = (JObject)req.Body.DeepClone();
            body["tableId"] = table.GetLong("id");
            body["tableName"] = table.GetString("name");
            // A missing or JSON-null orderType defaults to dinein; any value the guest sent is
            // kept.
            if (body["orderType"] == null || body["orderType"].Type == JTokenType.Null) body["orderType"] = "dinein";
            return new ApiRequest(req.Method, req.Path, req.QueryParams, body, req.Token, req.RemoteIp, req.Headers);
        }

        // H5 自主点菜
        internal static ApiResponse Menu(ApiRequest req, ApiContext ctx)
        {
            Row table = TableOf(req, ctx);
            JObject data = MenuService.Menu(ctx, false, true);
            data["tableId"] = table.GetLong("id");
            data["tableName"] = table.GetString("name");
            // Order fields are added only when the table has an open order, so a fresh table's
            // menu has no orderNo.
            Row openOrder = OrderService.OpenOrderOfTable(ctx.Db.Db(), table.GetLong("id"));
            if (openOrder != null)
            {
                data["orderNo"] = openOrder.GetString("order_no");
                data["orderStatus"] = openOrder.GetString("status");
                data["orderStatusText"] = Biz.StatusText(openOrder.GetString("status"));
            }
            // Payment counts as enabled whenever PickQrProvider returns a non-empty name; an empty
            // name means no provider.
            data["payEnabled"] = PayHandlers.PickQrProvider(ctx).Length > 0;
            return ApiResponse.Ok(data);
        }

        internal static ApiResponse Order(ApiRequest req, ApiContext ctx)
        {
            Row table = TableOf(req, ctx);
            ApiRequest scoped = WithTable(req, table);
            // The order is created with source tag h5 from the table-pinned request. The reply
            // copies only a few fields and uses defaults for missing ones; appended is true only
            // when the service returned a real JSON boolean true.
            JObject order = OrderService.Create(ctx, scoped, "h5");
            var data = new JObject
            {
                ["orderNo"] = Biz.JStr(order, "orderNo", ""),
                ["status"] = Biz.JStr(order, "status", "pending"),
                ["statusText"] = Biz.StatusText(Biz.JStr(order, "status", "pending")),
                ["total"] = Biz.JNum(order, "total", 0d),
                ["payable"] = Biz.JNum(order, "payable", 0d),
                ["appended"] = order["appended"] != null && order["appended"].Type == JTokenType.Boolean ? order["appended"].Value<bool>() : false,
                ["tableName"] = table.GetString("name"),
            };
            return ApiResponse.Ok(data);
        }

        internal static ApiResponse Status(ApiRequest req, ApiContext ctx)
        {
            Row table = TableOf(req, ctx);
            string orderNo = (req.QueryParam("orderNo") ?? "").Trim();
            Row order;
            // An explicit orderNo is searched only among this table's orders, so another table's
            // order cannot be read by number. Without one, the table's open order is used.
            if (orderNo.Length > 0)
                order = ctx.Db.Db().Query("SELECT * FROM orders WHERE order_no = ? AND table_id = ?", orderNo, table.GetLong("id")).First();
            else
                order = OrderService.OpenOrderOfTable(ctx.Db.Db(), table.GetLong("id"));
            var data = new JObject();
            data["tableName"] = table.GetString("name");
            // No order yields hasOrder false with just the table name, not an error.
            if (order == null) { data["hasOrder"] = false; return ApiResponse.Ok(data); }
            data["hasOrder"] = true;
            data["orderNo"] = order.GetString("order_no");
            data["status"] = order.GetString("status");
            data["statusText"] = Biz.StatusText(order.GetString("status"));
            data["payStatus"] = order.GetString("pay_status");
            data["total"] = order.GetDouble("total");
            data["discount"] = order.GetDouble("discount");
            data["payable"] = order.GetDouble("payable");
            data["createTime"] = order.GetString("create_time");
            // Lines with a non-zero combo_parent_id are skipped, so only top-level lines are
            // listed, ordered by seq then id.
            data["items"] = Biz.Array(ctx.Db.Db().Query(
                "SELECT id, dish_name, spec_text, addon_text, remark, price, qty, amount, status FROM order_items WHERE order_id = ? AND IFNULL(combo_parent_id,0) = 0 ORDER BY seq, id",
                order.GetLong("id")));
            return ApiResponse.Ok(data);
        }

        internal static ApiResponse Call(ApiRequest req, ApiContext ctx)
        {
            Row table = TableOf(req, ctx);
            ApiRequest scoped = WithTable(req, table);
            // kind defaults to service when the guest sends none.
            return ApiResponse.Ok(TableService.Call(scoped, ctx, Biz.S(req, "kind", "service")));
        }

        internal static ApiResponse Qr(ApiRequest req, ApiContext ctx)
        {
            // The table row is discarded; the call only makes the endpoint reject requests without
            // a valid table token.
            TableOf(req, ctx);
            string text = Biz.S(req, "text");
            // Text comes from the body or else the trimmed query value. It is capped at 512
            // characters and returned as a base64 PNG data URL.
            if (text.Length == 0) text = (req.QueryParam("text") ?? "").Trim();
            if (text.Length == 0) throw ApiException.BadRequest("缺少二维码内容");
            if (text.Length > 512) throw ApiException.BadRequest("二维码内容过长");
            var data = new JObject();
            data["dataUrl"] = "data:image/png;base64," + Convert.ToBase64String(global::GarnoVik.Core.Qr.QrImage.Png(text, 8));
            return ApiResponse.Ok(data);
        }

        internal static ApiResponse Pay(ApiRequest req, ApiContext ctx)
        {
            Row table = TableOf(req, ctx);
            string orderNo = Biz.S(req, "orderNo");
            // The order must belong to the scanned table. Settled orders and orders whose payable
            // is zero or less are refused.
            Row order = ctx.Db.Db().Query("SELECT * FROM orders WHERE order_no = ? AND table_id = ?", orderNo, table.GetLong("id")).First();
            if (order == null) throw ApiException.NotFound("订单不存在");
            if ("settled".Equals(order.GetString("status"))) throw ApiException.BadRequest("该单已结账");
            var data = new JObject();
            data["orderNo"] = orderNo;
            double payable = order.GetDouble("payable");
            data["payable"] = payable;
            if (payable <= 0) throw ApiException.BadRequest("还没有点菜，暂不能支付");
            string provider = PayHandlers.PickQrProvider(ctx);
            // A missing provider is not an error: the reply sets needCashier true and tells the
            // guest to pay at the counter.
            if (provider.Length == 0)
            {
                data["needCashier"] = true;
                data["message"] = "本店暂未开通在线支付，请到前台结账或呼叫服务员";
                return ApiResponse.Ok(data);
            }
            // The channel defaults to WECHAT and is uppercased, so wechat or alipay in any letter
            // case is accepted.
            var channel = Biz.S(req, "channel", "WECHAT").ToUpperInvariant();
            if (channel != "WECHAT" && channel != "ALIPAY") throw ApiException.BadRequest("仅支持微信/支付宝");
            // The local payment id is H5 followed by the current Unix time in milliseconds.
            string realOrderId = "H5" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if ("拉卡拉".Equals(provider))
            {
                var client = PayHandlers.BuildLakala(ctx);
                // This client takes the amount in fen, so payable 18.8 is sent as 1880. The other
                // branch sends it as the two-decimal invariant-culture string 18.80.
                long amountFen = (long)Math.Round(payable * 100, MidpointRounding.AwayFromZero);
                var pr = client.Preorder(realOrderId, amountFen, channel, "桌号 " + table.GetString("name"), "10m");
                if (!pr.Success) throw ApiException.BadRequest("支付下单失败：" + pr.Message);
                data["qrCode"] = pr.QrCode;
                // The provider's order id is preferred, and the local id is used only when none is
                // returned. Whichever is chosen is the orderId the guest must send back to
                // PayStatus.
                data["orderId"] = pr.OrderId ?? realOrderId;
            }
            else
            {
                var client = PayHandlers.BuildYeepay(ctx);
                var pr = client.Prepay(realOrderId, payable.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                    channel, "桌号 " + table.GetString("name"), "10m");
                if (!pr.Success) throw ApiException.BadRequest("支付下单失败：" + pr.Message);
                data["qrCode"] = pr.PrePayTn;
                data["orderId"] = pr.OrderId ?? realOrderId;
            }
            // The entry records the order number, the table id and the amount in fen at request
            // time. PayStatus uses it to confirm that a polled payment belongs to this order and
            // table and that the bill has not changed since.
            QrPayments[(string)data["orderId"]] = Tuple.Create(orderNo, table.GetLong("id"), ToFen(payable));
            data["provider"] = provider;
            data["channel"] = channel;
            data["needCashier"] = false;
            return ApiResponse.Ok(data);
        }

        internal static ApiResponse PayStatus(ApiRequest req, ApiContext ctx)
        {
            Row table = TableOf(req, ctx);
            string orderNo = Biz.S(req, "orderNo");
            string orderId = Biz.S(req, "orderId");
            string provider = PayHandlers.PickQrProvider(ctx);
            var data = new JObject();
            data["orderNo"] = orderNo;
            // With no provider or no orderId the reply is UNKNOWN, and no provider is queried.
            if (provider.Length == 0 || orderId.Length == 0)
            {
                data["status"] = "UNKNOWN";
                return ApiResponse.Ok(data);
            }
            Tuple<string, long, long> pending;
            // Only an orderId issued by Pay for this same order number and table is queried.
            // Anything else, including an id recorded for another table, gets UNKNOWN.
            if (!QrPayments.TryGetValue(orderId, out pending)
                || !string.Equals(pending.Item1, orderNo, StringComparison.Ordinal)
                || pending.Item2 != table.GetLong("id"))
            {
                data["status"] = "UNKNOWN";
                return ApiResponse.Ok(data);
            }
            string status;
            if ("拉卡拉".Equals(provider)) status = PayHandlers.BuildLakala(ctx).Query(orderId).Status;
            else status = PayHandlers.BuildYeepay(ctx).Query(orderId).Status;
            // A null provider status is reported as PROCESSING. Any status other than SUCCESS
            // returns without touching the order.
            data["status"] = status ?? "PROCESSING";
            if (!"SUCCESS".Equals(status)) return ApiResponse.Ok(data);
            Row order = ctx.Db.Db().Query("SELECT * FROM orders WHERE order_no = ? AND table_id = ?", orderNo, table.GetLong("id")).First();
            if (order == null) throw ApiException.NotFound("订单不存在");
            // If the order is already settled, the pending entry is simply dropped and nothing is
            // settled again.
            if ("settled".Equals(order.GetString("status")))
            {
                QrPayments.TryRemove(orderId, out pending);
            }
            else if (ToFen(order.GetDouble("payable")) == pending.Item3 && QrPayments.TryRemove(orderId, out pending))
            {
                // Settlement happens only when the current payable in fen still equals the amount
                // recorded by Pay and this caller wins TryRemove, so concurrent polls settle once.
                // If the bill changed, the entry stays and settled is not set.
                var pay = new JObject();
                pay["orderNo"] = orderNo;
                pay["payments"] = new JArray { new JObject { ["method"] = "微信", ["amount"] = order.GetDouble("payable"), ["refNo"] = orderId } };
                // A synthetic request with one payment line for the full payable, no token and the
                // provider order id as refNo goes straight to CheckoutService.Pay. It does not
                // pass through CheckoutHandlers.Pay, so no cashier permission check is involved.
                var settleReq = new ApiRequest("POST", "/api/checkout/pay", new System.Collections.Generic.Dictionary<string, string>(), pay, null, req.RemoteIp, req.Headers);
                CheckoutService.Pay(ctx, settleReq);
                data["settled"] = true;
            }
            return ApiResponse.Ok(data);
        }
    }
}
