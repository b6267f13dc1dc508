/*
 * Signs and sends payment requests to a JSON-over-HTTPS payment gateway and turns its replies into
 * small result objects. The constructor normalizes the gateway address and trims the credentials
 * and the merchant and terminal numbers once. Each public operation builds a req_data object from
 * those fields and passes it to Call. Call wraps it in an envelope, signs the exact serialized
 * body into an Authorization header through PayKeys, and posts it with PayHttp.Send. Replies are
 * classified by IsSuccessCode and IsProcessingCode, and absent fields read as empty strings
 * through PayHttp.Str and Obj. Every public operation catches exceptions and returns a failed
 * result with code CLIENT_ERROR instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Pay
{
    /// <summary>拉卡拉聚合支付客户端（LKLAPI-SHA256withRSA 签名 + JSON over HTTPS）。</summary>
    public class LakalaClient
    {
        /// <summary>生产网关</summary>
        public const string GatewayProd = "https://openapi.lakala.com";
        /// <summary>测试网关</summary>
        public const string GatewayTest = "https://test.wsmsd.cn/sit";

        /// <summary>内置凭据（软件方应用 AppId，免让门店填写）。</summary>
        public const string BuiltinAppId = "YOUR_APP_ID";
        /// <summary>内置 RSA 序列号（固定）。</summary>
        public const string BuiltinSerialNo = "YOUR_SERIAL_NO";
        /// <summary>内置私钥（Base64/PKCS#8）。</summary>
        public const string BuiltinPrivateKey = "YOUR_PRIVATE_KEY";

        /// <summary>
        /// Relative API paths that Call appends to the normalized gateway root. The root never ends
        /// in a slash, so each path supplies its own leading slash.
        /// </summary>
        internal const string PathMicropay = "/api/v3/labs/trans/micropay";
        internal const string PathTradeQuery = "/api/v3/labs/query/tradequery";
        internal const string PathRefund = "/api/v3/labs/relation/refund";
        internal const string PathPreorder = "/api/v3/labs/trans/preorder";
        internal const string PathCancel = "/api/v3/labs/trans/cancel";

        /// <summary>
        /// Set only in the constructor, where each value is trimmed and a null argument becomes an
        /// empty string rather than null, so one instance serves every call for the same merchant
        /// and terminal.
        /// </summary>
        private readonly string _gateway;
        private readonly string _appId;
        private readonly string _serialNo;
        private readonly string _privateKeyPem;
        private readonly string _mchNo;
        private readonly string _termNo;
        private readonly string _requestIp;

        public LakalaClient(string gatewayOrAlias, string appId, string serialNo, string privateKey,
            string mchNo, string termNo, string requestIp)
        {
            _gateway = NormalizeGateway(gatewayOrAlias);
            _appId = appId == null ? "" : appId.Trim();
            _serialNo = serialNo == null ? "" : serialNo.Trim();
            _privateKeyPem = privateKey == null ? "" : privateKey.Trim();
            _mchNo = mchNo == null ? "" : mchNo.Trim();
            _termNo = termNo == null ? "" : termNo.Trim();
            // A null or blank request IP falls back to the loopback address, so
            // location_info.request_ip is never sent empty.
            _requestIp = requestIp == null || requestIp.Trim().Length == 0 ? "127.0.0.1" : requestIp.Trim();
        }

        /// <summary>把别名（prod / test）或网址规整成网关根地址（去尾斜杠，补协议）。</summary>
        public static string NormalizeGateway(string url)
        {
            // Null or blank input yields the production gateway, so a missing setting never leaves
            // the client without an address.
            string u = url == null ? "" : url.Trim();
            if (u.Length == 0) { return GatewayProd; }
            // Aliases are matched case-insensitively, so "TEST", "Sandbox" and "test" all select
            // the test gateway.
            if ("test".Equals(u, StringComparison.OrdinalIgnoreCase) || "sandbox".Equals(u, StringComparison.OrdinalIgnoreCase))
            {
                return GatewayTest;
            }
            if ("prod".Equals(u, StringComparison.OrdinalIgnoreCase) || "production".Equals(u, StringComparison.OrdinalIgnoreCase))
            {
                return GatewayProd;
            }
            if (!(u.StartsWith("http://", StringComparison.Ordinal) || u.StartsWith("https://", StringComparison.Ordinal)))
            {
                u = "https://" + u;
            }
            // Strips every trailing slash, so "host//" becomes "host" and the API paths can be
            // appended directly.
            while (u.EndsWith("/", StringComparison.Ordinal)) { u = u.Substring(0, u.Length - 1); }
            return u;
        }

        /// <summary>按顾客付款码（16–24 位纯数字）前两位判渠道：10–15（18 位）微信，25–30 支付宝等。</summary>
        public static string DetectPayCodeChannel(string code)
        {
            // Returns null for null input, a trimmed length outside 16–24, any non-digit
            // character, or a prefix with no mapping.
            if (code == null) { return null; }
            string c = code.Trim();
            if (c.Length < 16 || c.Length > 24) { return null; }
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] < '0' || c[i] > '9') { return null; }
            }

            // The first two digits taken as a number. "134567890123456789" gives 13, which at
            // length 18 maps to WECHAT; a code starting "28" maps to ALIPAY at any allowed length;
            // "01…" gives 1 and maps to DCPAY.
            int prefix = (c[0] - '0') * 10 + (c[1] - '0');
            // The 10–15 range counts only at exactly 18 digits, so a 16-digit code starting with
            // 13 matches no rule and returns null.
            if (c.Length == 18 && prefix >= 10 && prefix <= 15) { return "WECHAT"; }
            if (prefix >= 25 && prefix <= 30) { return "ALIPAY"; }
            if (prefix == 62) { return "UQRCODEPAY"; }
            if (prefix == 1) { return "DCPAY"; }
            if (prefix == 51) { return "BESTPAY"; }
            if (prefix == 83) { return "SUNING"; }
            return null;
        }

        /// <summary>拉卡拉 v3 Authorization 正文（JSON over HTTPS）：</summary>
        /// <remarks>拼接顺序：appid + "\n" + serial_no + "\n" + timestamp + "\n" + nonce_str + "\n" + body + "\n"。
        /// 用 RSA2(SHA256withRSA) 私钥（PKCS#1 或 PKCS#8 PEM/Base64）签名，输出 Base64。</remarks>
        public static string AuthorizationHeader(string appId, string serialNo, string timestamp, string nonce,
            string bodyJson, string privateKey)
        {
            // The signature covers the body text byte for byte, so Call must pass exactly the
            // string it later sends. Every field, the last one included, ends in a newline.
            string signStr = appId + "\n" + serialNo + "\n" + timestamp + "\n" + nonce + "\n" + bodyJson + "\n";
            // The key is parsed again on every call and the UTF-8 bytes are signed. An empty or
            // malformed key throws ArgumentException or CryptographicException, and the public
            // operations turn that into CLIENT_ERROR.
            byte[] sign = PayKeys.Sha256RsaSign(PayKeys.ParsePrivateKey(privateKey), System.Text.Encoding.UTF8.GetBytes(signStr));
            string signB64 = Convert.ToBase64String(sign);
            return "LKLAPI-SHA256withRSA appid=\"" + appId + "\",serial_no=\"" + serialNo + "\",timestamp=\""
                + timestamp + "\",nonce_str=\"" + nonce + "\",signature=\"" + signB64 + "\"";
        }

        /// <summary>付款码反扫支付（被扫）：用顾客出示的支付码发起扣款。</summary>
        public PayResult PayByAuthCode(string orderId, long amountFen, string authCode)
        {
            try
            {
                // The amount goes out in fen as an invariant-culture integer string, so 1234 is
                // sent as "1234". The auth code is trimmed, and null becomes empty.
                var req = new JObject
                {
                    ["merchant_no"] = _mchNo,
                    ["term_no"] = _termNo,
                    ["out_trade_no"] = orderId,
                    ["auth_code"] = authCode == null ? "" : authCode.Trim(),
                    ["total_amount"] = amountFen.ToString(CultureInfo.InvariantCulture)
                };
                var locationInfo = new JObject { ["request_ip"] = _requestIp };
                req["location_info"] = locationInfo;
                JObject root = Call(PathMicropay, req);
                string code = PayHttp.Str(root, "code");
                string msg = PayHttp.Str(root, "msg");
                JObject resp = Obj(root, "resp_data");
                // A success code with need_query set to "1" still means PROCESSING, so the caller
                // should poll Query. Other success codes mean SUCCESS, BBS10000 means PROCESSING,
                // and every other code means FAIL.
                string status;
                if (IsSuccessCode(code))
                {
                    status = "1".Equals(PayHttp.Str(resp, "need_query")) ? "PROCESSING" : "SUCCESS";
                }
                else if (IsProcessingCode(code))
                {
                    status = "PROCESSING";
                }
                else
                {
                    status = "FAIL";
                }
                // Success is true for both success and processing codes, so callers must read
                // Status to learn whether the payment actually completed.
                return new PayResult(IsSuccessCode(code) || IsProcessingCode(code), code, msg, orderId,
                    PayHttp.Str(resp, "trade_no"), PayHttp.Str(resp, "account_type"), status);
            }
            catch (Exception ex)
            {
                // Any exception, from key parsing, the network or JSON parsing, yields a failed
                // result with a null Status.
                return new PayResult(false, "CLIENT_ERROR", "请求拉卡拉失败: " + ex.Message, orderId, null, null, null);
            }
        }

        /// <summary>交易查询：按我方流水号查当前支付状态（SUCCESS / FAIL / PROCESSING）。</summary>
        public QueryResult Query(string orderId)
        {
            try
            {
                var req = new JObject { ["merchant_no"] = _mchNo, ["term_no"] = _termNo, ["out_trade_no"] = orderId };
                JObject root = Call(PathTradeQuery, req);
                string code = PayHttp.Str(root, "code");
                string msg = PayHttp.Str(root, "msg");
                JObject resp = Obj(root, "resp_data");
                // trade_state is mapped only when the query call itself succeeded. Otherwise
                // Status stays null, which keeps a failed query distinct from a failed trade.
                bool ok = IsSuccessCode(code);
                return new QueryResult(ok, code, msg, ok ? MapTradeState(PayHttp.Str(resp, "trade_state")) : null,
                    PayHttp.Str(resp, "payer_amount"));
            }
            catch (Exception ex)
            {
                return new QueryResult(false, "CLIENT_ERROR", "请求拉卡拉失败: " + ex.Message, null, null);
            }
        }

        /// <summary>退款：退款流水号由我方生成保存（out_trade_no），原订单为原支付流水号。</summary>
        public RefundResult Refund(string outTradeNo, string originOutTradeNo, long amountFen)
        {
            try
            {
                // outTradeNo is the new refund serial kept by the caller, and originOutTradeNo
                // identifies the original payment. The original number is trimmed, and null
                // becomes empty.
                var req = new JObject
                {
                    ["merchant_no"] = _mchNo,
                    ["term_no"] = _termNo,
                    ["out_trade_no"] = outTradeNo,
                    ["origin_out_trade_no"] = originOutTradeNo == null ? "" : originOutTradeNo.Trim(),
                    ["refund_amount"] = amountFen.ToString(CultureInfo.InvariantCulture)
                };
                var locationInfo = new JObject { ["request_ip"] = _requestIp };
                req["location_info"] = locationInfo;
                JObject root = Call(PathRefund, req);
                string code = PayHttp.Str(root, "code");
                string msg = PayHttp.Str(root, "msg");
                JObject resp = Obj(root, "resp_data");
                // Success reflects only the response code; refunds get no PROCESSING state.
                return new RefundResult(IsSuccessCode(code), code, msg, PayHttp.Str(resp, "trade_no"),
                    PayHttp.Str(resp, "refund_amount"));
            }
            catch (Exception ex)
            {
                return new RefundResult(false, "CLIENT_ERROR", "请求拉卡拉失败: " + ex.Message, null, null);
            }
        }

        /// <summary>结果对象：预下单结果（QrCode = 拉卡拉收银台链接，前端用它生成二维码）。</summary>
        public sealed class PreorderResult
        {
            /// <summary>
            /// The internal constructor means only this assembly builds results. QrCode is null
            /// whenever no code was returned.
            /// </summary>
            internal PreorderResult(bool success, string code, string message, string orderId, string qrCode)
            {
                Success = success;
                Code = code;
                Message = message;
                OrderId = orderId;
                QrCode = qrCode;
            }
            public bool Success { get; }
            public string Code { get; }
            public string Message { get; }
            public string OrderId { get; }
            public string QrCode { get; }
        }

        /// <summary>结果对象：支付 / 撤单结果。</summary>
        public sealed class PayResult
        {
            /// <summary>
            /// Cancel fills only TradeNo here and leaves AccountType and Status null.
            /// </summary>
            internal PayResult(bool success, string code, string message, string orderId, string tradeNo,
                string accountType, string status)
            {
                Success = success;
                Code = code;
                Message = message;
                OrderId = orderId;
                TradeNo = tradeNo;
                AccountType = accountType;
                Status = status;
            }
            public bool Success { get; }
            public string Code { get; }
            public string Message { get; }
            public string OrderId { get; }
            public string TradeNo { get; }
            public string AccountType { get; }
            public string Status { get; }
        }

        /// <summary>结果对象：交易查询结果。</summary>
        public sealed class QueryResult
        {
            /// <summary>
            /// Status is null whenever Success is false. PayAmount is the payer_amount text as
            /// returned, or empty when it is absent.
            /// </summary>
            internal QueryResult(bool success, string code, string message, string status, string payAmount)
            {
                Success = success;
                Code = code;
                Message = message;
                Status = status;
                PayAmount = payAmount;
            }
            public bool Success { get; }
            public string Code { get; }
            public string Message { get; }
            public string Status { get; }
            public string PayAmount { get; }
        }

        /// <summary>结果对象：退款结果。</summary>
        public sealed class RefundResult
        {
            internal RefundResult(bool success, string code, string message, string tradeNo, string refundAmount)
            {
                Success = success;
                Code = code;
                Message = message;
                TradeNo = tradeNo;
                RefundAmount = refundAmount;
            }
            public bool Success { get; }
            public string Code { get; }
            public string Message { get; }
            public string TradeNo { get; }
            public string RefundAmount { get; }
        }

        /// <summary>主扫下单：返回收银台二维码 qr_code（由前端转成图片展示）。</summary>
        /// <remarks>payType 转大写后传给拉卡拉，为空时按 ALIPAY 下单。</remarks>
        public PreorderResult Preorder(string orderId, long amountFen, string payType, string subject, string timeoutExpress)
        {
            try
            {
                // Defaults apply when an argument is null or empty: pay type ALIPAY, the fixed
                // dining subject text, and a timeout of "5m". The pay type is otherwise trimmed
                // and upper-cased.
                var req = new JObject
                {
                    ["merchant_no"] = _mchNo,
                    ["term_no"] = _termNo,
                    ["out_trade_no"] = orderId,
                    ["total_amount"] = amountFen.ToString(CultureInfo.InvariantCulture),
                    ["pay_type"] = string.IsNullOrEmpty(payType) ? "ALIPAY" : payType.Trim().ToUpperInvariant(),
                    ["subject"] = string.IsNullOrEmpty(subject) ? "餐饮消费" : subject.Trim(),
                    ["timeout_express"] = string.IsNullOrEmpty(timeoutExpress) ? "5m" : timeoutExpress.Trim()
                };
                var loc = new JObject { ["request_ip"] = _requestIp };
                req["location_info"] = loc;
                JObject root = Call(PathPreorder, req);
                string code = PayHttp.Str(root, "code");
                string msg = PayHttp.Str(root, "msg");
                JObject resp = Obj(root, "resp_data");
                string qr = PayHttp.Str(resp, "qr_code");
                // Success needs both a success code and a non-empty qr_code.
                bool ok = IsSuccessCode(code) && qr.Length > 0;
                // A success or processing code that comes back without a QR code is reported as a
                // failure. Its message falls back to the code when msg is empty.
                if (qr.Length == 0 && (IsSuccessCode(code) || IsProcessingCode(code)))
                {
                    return new PreorderResult(false, code,
                        "拉卡拉未返回二维码（" + (msg.Length > 0 ? msg : code) + "）", orderId, null);
                }
                // Prefers the out_trade_no echoed by the gateway and falls back to the caller's
                // orderId when it is absent.
                string outTradeNo = PayHttp.Str(resp, "out_trade_no");
                return new PreorderResult(ok, code, msg, outTradeNo.Length > 0 ? outTradeNo : orderId,
                    qr.Length == 0 ? null : qr);
            }
            catch (Exception ex)
            {
                return new PreorderResult(false, "CLIENT_ERROR", "请求拉卡拉失败: " + ex.Message, orderId, null);
            }
        }

        /// <summary>撤单：撤销原交易。</summary>
        public PayResult Cancel(string orderId)
        {
            try
            {
                var req = new JObject { ["merchant_no"] = _mchNo, ["term_no"] = _termNo, ["out_trade_no"] = orderId };
                JObject root = Call(PathCancel, req);
                string code = PayHttp.Str(root, "code");
                string msg = PayHttp.Str(root, "msg");
                JObject resp = Obj(root, "resp_data");
                // Success follows only the response code; Status is not derived for a cancel.
                return new PayResult(IsSuccessCode(code), code, msg, orderId, PayHttp.Str(resp, "trade_no"), null, null);
            }
            catch (Exception ex)
            {
                return new PayResult(false, "CLIENT_ERROR", "请求拉卡拉失败: " + ex.Message, orderId, null, null, null);
            }
        }

        /// <summary>
        /// Matches trade_state without regard to case. Any unrecognized or empty value, null
        /// included, maps to PROCESSING, so the caller keeps polling instead of settling the order.
        /// </summary>
        internal static string MapTradeState(string tradeState)
        {
            string ts = tradeState == null ? "" : tradeState.Trim().ToUpperInvariant();
            switch (ts)
            {
                case "SUCCESS": return "SUCCESS";
                case "PART_REFUND": return "SUCCESS"; // 部分退款视为已收款
                case "REFUND": return "FAIL";         // 全额退款，整笔作废
                case "FAIL": return "FAIL";
                case "CLOSE": return "CLOSE";
                default: return "PROCESSING";
            }
        }

        /// <summary>
        /// Accepts four success codes after trimming and upper-casing, so " bbs00000 " returns true
        /// and null returns false.
        /// </summary>
        internal static bool IsSuccessCode(string code)
        {
            if (code == null) { return false; }
            string c = code.Trim().ToUpperInvariant();
            return "000000".Equals(c) || "BBS00000".Equals(c) || "DCP00000".Equals(c) || "00".Equals(c);
        }

        /// <summary>
        /// Only BBS10000 means the trade is still in progress; null compares as empty and returns
        /// false.
        /// </summary>
        internal static bool IsProcessingCode(string code)
        {
            string c = code == null ? "" : code.Trim().ToUpperInvariant();
            return "BBS10000".Equals(c);
        }

        private JObject Call(string path, JObject reqData)
        {
            // req_time is the local wall-clock time as yyyyMMddHHmmss, while the signature
            // timestamp below is Unix seconds in UTC.
            string reqTime = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            var envelope = new JObject
            {
                ["req_time"] = reqTime,
                ["version"] = "3.0",
                ["out_org_code"] = _appId,
                ["req_data"] = reqData
            };
            // The envelope is serialized once without indentation, and this one string is both
            // signed and sent.
            string body = envelope.ToString(Newtonsoft.Json.Formatting.None);
            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            // The nonce is the first 16 of the 32 hex characters of a fresh GUID with its dashes
            // removed.
            string nonce = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 16);
            string auth = AuthorizationHeader(_appId, _serialNo, timestamp, nonce, body, _privateKeyPem);

            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = auth,
                ["Content-Type"] = "application/json;charset=UTF-8"
            };
            // Send returns parsed JSON even for non-2xx replies. It throws on transport errors or
            // a non-JSON body, and the callers' try/catch turns either into CLIENT_ERROR.
            return PayHttp.Send("POST", _gateway + path, headers, body, "拉卡拉");
        }

        /// <summary>
        /// Returns the nested object under key. A null parent, a missing key or a non-object value
        /// gives a new empty JObject, so PayHttp.Str on the result yields empty strings instead of
        /// throwing.
        /// </summary>
        private static JObject Obj(JObject o, string key)
        {
            JToken t;
            return o != null && o.TryGetValue(key, out t) && t is JObject ? (JObject)t : new JObject();
        }
    }
}
