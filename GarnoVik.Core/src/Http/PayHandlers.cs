/*
 * HTTP handlers for scan-to-pay with two providers: QR prepay where the customer scans, auth-code
 * pay where the cashier scans, order query and order close. The provider-named entries fix the
 * provider, while the Qr* and Scan* entries resolve it from config through Picked, which fails
 * when none is set up. Each operation checks POS_SETTLE, builds a fresh client from current config
 * on every call, runs the provider-specific branch, and maps the differing result fields into one
 * response shape that carries the provider code. Nothing is kept between calls; the returned
 * orderId is what the caller later queries or closes.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Domain;
using GarnoVik.Core.Pay;

namespace GarnoVik.Core.Http
{
    /// <summary>
    /// 扫码收款（拉卡拉 / 易宝）：主扫预下单、付款码被扫、查单、关单。通道参数取「系统设置→支付对接」
    /// 保存的 lk_* / yb_* / pay_channel；只收款不落单，结账由收银端拿到已付结果后走 /api/checkout/pay。
    /// </summary>
    internal static class PayHandlers
    {
        private const string Lakala = "拉卡拉";
        private const string Yeepay = "易宝";

        internal static ApiResponse LakalaPrepay(ApiRequest req, ApiContext ctx) { return Prepay(req, ctx, Lakala); }
        internal static ApiResponse LakalaAuthCodePay(ApiRequest req, ApiContext ctx) { return AuthCodePay(req, ctx, Lakala); }
        internal static ApiResponse LakalaQuery(ApiRequest req, ApiContext ctx) { return Query(req, ctx, Lakala); }
        internal static ApiResponse LakalaClose(ApiRequest req, ApiContext ctx) { return Close(req, ctx, Lakala); }
        internal static ApiResponse YeepayPrepay(ApiRequest req, ApiContext ctx) { return Prepay(req, ctx, Yeepay); }
        internal static ApiResponse YeepayAuthCodePay(ApiRequest req, ApiContext ctx) { return AuthCodePay(req, ctx, Yeepay); }
        internal static ApiResponse YeepayQuery(ApiRequest req, ApiContext ctx) { return Query(req, ctx, Yeepay); }
        internal static ApiResponse YeepayClose(ApiRequest req, ApiContext ctx) { return Close(req, ctx, Yeepay); }

        // 按当前收款通道走
        internal static ApiResponse QrPrepay(ApiRequest req, ApiContext ctx) { return Prepay(req, ctx, Picked(ctx)); }
        internal static ApiResponse QrQuery(ApiRequest req, ApiContext ctx) { return Query(req, ctx, Picked(ctx)); }
        internal static ApiResponse QrClose(ApiRequest req, ApiContext ctx) { return Close(req, ctx, Picked(ctx)); }
        internal static ApiResponse ScanPay(ApiRequest req, ApiContext ctx) { return AuthCodePay(req, ctx, Picked(ctx)); }
        internal static ApiResponse ScanQuery(ApiRequest req, ApiContext ctx) { return Query(req, ctx, Picked(ctx)); }

        /// <summary>收银台是否能扫码收款：provider 为 lakala / yeepay，未配置为空串。</summary>
        internal static ApiResponse ScanProvider(ApiRequest req, ApiContext ctx)
        {
            // Only a login is required here, not POS_SETTLE. An unconfigured store gets an empty
            // provider rather than an error, unlike the Qr* and Scan* entries.
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(new JObject { ["provider"] = CodeOf(PickQrProvider(ctx)) });
        }

        /// <summary>
        /// 当前收款通道："拉卡拉" / "易宝"，都没配置为空串。pay_channel 选定且参数齐时用它，
        /// 否则按拉卡拉（商户号 + 终端号）、易宝（商户号）的顺序取参数齐的那个。
        /// </summary>
        internal static string PickQrProvider(ApiContext ctx)
        {
            bool lk = Cfg(ctx, "lk_mch_no", "").Length > 0 && Cfg(ctx, "lk_term_no", "").Length > 0;
            bool yb = Cfg(ctx, "yb_mch_no", "").Length > 0;
            // Example: pay_channel "yeepay" with yb_mch_no set picks Yeepay even when Lakala is
            // fully configured. If yb_mch_no is blank, it falls through to Lakala when both Lakala
            // numbers are set, otherwise empty. Any other pay_channel value prefers Lakala.
            if ("yeepay".Equals(Cfg(ctx, "pay_channel", "")) && yb) return Yeepay;
            if (lk) return Lakala;
            return yb ? Yeepay : "";
        }

        internal static LakalaClient BuildLakala(ApiContext ctx)
        {
            string mchNo = Cfg(ctx, "lk_mch_no", ""), termNo = Cfg(ctx, "lk_term_no", "");
            if (mchNo.Length == 0 || termNo.Length == 0)
                throw ApiException.BadRequest("还未配置拉卡拉商户号和终端号，请到「系统设置→支付对接」填写");
            // A blank app id, serial number or private key falls back to the client's built-in
            // value through Cfg. The local IPv4 address is passed to the client as well.
            return new LakalaClient(Cfg(ctx, "lk_url", ""), Cfg(ctx, "lk_app_id", LakalaClient.BuiltinAppId),
                Cfg(ctx, "lk_serial_no", LakalaClient.BuiltinSerialNo), Cfg(ctx, "lk_private_key", LakalaClient.BuiltinPrivateKey),
                mchNo, termNo, NetInfo.LocalIpv4());
        }

        internal static YeepayClient BuildYeepay(ApiContext ctx)
        {
            string mchNo = Cfg(ctx, "yb_mch_no", "");
            if (mchNo.Length == 0) throw ApiException.BadRequest("还未配置易宝商户号，请到「系统设置→支付对接」填写");
            return new YeepayClient(Cfg(ctx, "yb_url", ""), mchNo, Cfg(ctx, "yb_app_key", YeepayClient.BuiltinAppKey),
                Cfg(ctx, "yb_private_key", YeepayClient.BuiltinPrivateKey), NetInfo.LocalIpv4());
        }

        /// <summary>主扫：下单拿收银二维码内容 qrCode。</summary>
        private static ApiResponse Prepay(ApiRequest req, ApiContext ctx, string provider)
        {
            ApiServer.RequirePerm(req, ctx, "POS_SETTLE");
            long fen = AmountFen(req);
            // Channel defaults to WECHAT and is upper-cased, so "alipay" and "ALIPAY" are sent the
            // same way.
            string channel = Biz.S(req, "channel", "WECHAT").ToUpperInvariant();
            string orderId = NewOrderId();
            var data = new JObject { ["provider"] = CodeOf(provider), ["channel"] = channel };
            if (Lakala.Equals(provider))
            {
                // This branch passes the amount in fen as a long, while the Yeepay branch converts
                // it to a two-decimal yuan string. Both map their QR field to the same qrCode key.
                var r = BuildLakala(ctx).Preorder(orderId, fen, channel, Biz.S(req, "goodsName"), null);
                if (!r.Success) throw ApiException.BadRequest("支付下单失败：" + r.Message);
                data["orderId"] = r.OrderId;
                data["qrCode"] = r.QrCode;
            }
            else
            {
                var r = BuildYeepay(ctx).Prepay(orderId, Yuan(fen), channel, Biz.S(req, "goodsName"));
                if (!r.Success) throw ApiException.BadRequest("支付下单失败：" + r.Message);
                data["orderId"] = r.OrderId;
                data["qrCode"] = r.PrePayTn;
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>被扫：用顾客付款码扣款；status 为 SUCCESS 即已付，PROCESSING 时调用方按 orderId 轮询查单。</summary>
        private static ApiResponse AuthCodePay(ApiRequest req, ApiContext ctx, string provider)
        {
            ApiServer.RequirePerm(req, ctx, "POS_SETTLE");
            long fen = AmountFen(req);
            string authCode = Biz.S(req, "authCode");
            // A blank authCode is rejected before any order id is generated or any client is
            // built.
            if (authCode.Length == 0) throw ApiException.BadRequest("请先扫顾客的付款码");
            string orderId = NewOrderId();
            var data = new JObject { ["provider"] = CodeOf(provider) };
            bool ok;
            string status, message;
            if (Lakala.Equals(provider))
            {
                var r = BuildLakala(ctx).PayByAuthCode(orderId, fen, authCode);
                ok = r.Success; status = r.Status; message = r.Message;
                data["orderId"] = r.OrderId;
                data["tradeNo"] = r.TradeNo;
                data["accountType"] = r.AccountType;
                // accountType is only filled on this branch. Channel is inferred from the auth
                // code itself by each client's detector.
                data["channel"] = LakalaClient.DetectPayCodeChannel(authCode);
            }
            else
            {
                var r = BuildYeepay(ctx).PayByAuthCode(orderId, Yuan(fen), authCode, Biz.S(req, "goodsName"));
                ok = r.Success; status = r.Status; message = r.Message;
                data["orderId"] = r.OrderId;
                data["tradeNo"] = r.UniqueOrderNo;
                data["channel"] = YeepayClient.DetectPayCodeChannel(authCode);
            }
            // A failed charge becomes a 400 with text from ScanPayKit.FailText. On success the raw
            // status is returned, so PROCESSING still reaches the caller for polling.
            if (!ok) throw ApiException.BadRequest(ScanPayKit.FailText(status, message));
            data["status"] = status;
            data["message"] = message;
            return ApiResponse.Ok(data);
        }

        private static ApiResponse Query(ApiRequest req, ApiContext ctx, string provider)
        {
            ApiServer.RequirePerm(req, ctx, "POS_SETTLE");
            string orderId = OrderIdOf(req);
            bool ok;
            string status, message, payAmount;
            if (Lakala.Equals(provider))
            {
                var r = BuildLakala(ctx).Query(orderId);
                ok = r.Success; status = r.Status; message = r.Message; payAmount = r.PayAmount;
            }
            else
            {
                var r = BuildYeepay(ctx).Query(orderId);
                ok = r.Success; status = r.Status; message = r.Message; payAmount = r.PayAmount;
            }
            // paid is derived from status by ScanPayKit.IsPaid, so a successful query can still
            // report an unpaid order.
            if (!ok) throw ApiException.BadRequest("查单失败：" + message);
            return ApiResponse.Ok(new JObject
            {
                ["orderId"] = orderId,
                ["status"] = status,
                ["message"] = message,
                ["payAmount"] = payAmount,
                ["paid"] = ScanPayKit.IsPaid(status),
            });
        }

        /// <summary>关单：撤销还没付的收款单。</summary>
        private static ApiResponse Close(ApiRequest req, ApiContext ctx, string provider)
        {
            ApiServer.RequirePerm(req, ctx, "POS_SETTLE");
            string orderId = OrderIdOf(req);
            bool ok;
            string message;
            if (Lakala.Equals(provider))
            {
                // Closing maps to Cancel on this provider and to Close on the other. Either
                // failure surfaces the provider's message.
                var r = BuildLakala(ctx).Cancel(orderId);
                ok = r.Success; message = r.Message;
            }
            else
            {
                var r = BuildYeepay(ctx).Close(orderId);
                ok = r.Success; message = r.Message;
            }
            if (!ok) throw ApiException.BadRequest("关单失败：" + message);
            return ApiResponse.Ok(new JObject { ["orderId"] = orderId, ["closed"] = true });
        }

        private static string Picked(ApiContext ctx)
        {
            string p = PickQrProvider(ctx);
            // Picked runs as an argument before the handler body, so this throw makes every Qr*
            // and Scan* entry fail with a setup hint before permission is checked or the body is
            // read.
            if (p.Length == 0) throw ApiException.BadRequest("还未配置收款通道，请到「系统设置→支付对接」填写拉卡拉或易宝商户号");
            return p;
        }

        private static string CodeOf(string provider)
        {
            if (Lakala.Equals(provider)) return "lakala";
            // Returns the API code lakala or yeepay. Any other value, including the empty string
            // from PickQrProvider, maps to empty.
            return Yeepay.Equals(provider) ? "yeepay" : "";
        }

        // 空值（含存成空串的）取缺省
        private static string Cfg(ApiContext ctx, string key, string def)
        {
            // Values are trimmed, and a blank stored value counts as missing, so "  " for
            // lk_mch_no leaves Lakala unconfigured.
            string v = (ApiServer.ConfigGet(ctx, key, "") ?? "").Trim();
            return v.Length > 0 ? v : def;
        }

        private static long AmountFen(ApiRequest req)
        {
            // A missing amount is read as 0 before conversion, and any fen result of zero or less
            // is rejected.
            long fen = ScanPayKit.Fen(req.BodyDouble("amount", 0));
            if (fen <= 0) throw ApiException.BadRequest("收款金额必须大于 0");
            return fen;
        }

        /// <summary>
        /// Example: 1234 fen gives "12.34" and 5 fen gives "0.05". Invariant culture keeps the dot
        /// separator whatever the system locale.
        /// </summary>
        private static string Yuan(long fen) { return (fen / 100m).ToString("0.00", CultureInfo.InvariantCulture); }

        private static string OrderIdOf(ApiRequest req)
        {
            string orderId = Biz.S(req, "orderId");
            if (orderId.Length == 0) throw ApiException.BadRequest("缺少收款单号 orderId");
            return orderId;
        }

        /// <summary>
        /// Ids are "POS" followed by ApiServer.NowMs; for example, NowMs 123 gives "POS123".
        /// </summary>
        private static string NewOrderId() { return "POS" + ApiServer.NowMs(); }
    }
}
