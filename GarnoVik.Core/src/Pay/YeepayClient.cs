/*
 * Builds request parameters for four Yeepay aggregated-payment operations: buyer-scan pre-pay,
 * pay-by-buyer-code, order query and order close. Each call goes through the private Request
 * helper, which signs with YeepaySigner, sends through PayHttp and unwraps the reply with
 * NormalizeResponse. The results come back as PrepayResult or QueryResult objects. Gateway,
 * merchant number, key material and terminal IP are fixed in the constructor and shared by every
 * call. Any exception while signing, sending or parsing is caught in the public method and
 * returned as a failed result with code CLIENT_ERROR instead of being thrown.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Pay
{
    /// <summary>
    /// 易宝聚合支付客户端（签名走 <see cref="YeepaySigner"/>）。
    ///
    /// 约定：
    ///   1. JSON 响应的统一协议包一层外壳：{"result":{...业务结果...}}；出错时
    ///      外壳带 "state":"FAILURE" 与 "error":{code,message}。
    ///   2. 成功码：OPR00000 与 00000 都认作成功。
    /// </summary>
    public class YeepayClient
    {
        /// <summary>官方生产网关。</summary>
        public const string GatewayProd = "https://openapi.yeepay.com/yop-center";

        /// <summary>官方测试沙箱。</summary>
        public const string GatewaySandbox = "https://sandbox.yeepay.com/yop-center";

        /// <summary>内置应用凭证。</summary>
        public const string BuiltinAppKey = "YOUR_APP_KEY";

        public const string BuiltinPrivateKey = "YOUR_PRIVATE_KEY";

        /// <summary>预下单（返回 prePayTn），对应扫码的"生成订单"。</summary>
        internal const string PathPrePay = "/rest/v1.0/aggpay/pre-pay";

        /// <summary>直接支付（付款码反扫）。</summary>
        internal const string PathAuthCodePay = "/rest/v1.0/aggpay/pay";

        /// <summary>订单查询。</summary>
        internal const string PathOrderQuery = "/rest/v1.0/trade/order/query";

        /// <summary>关单。</summary>
        internal const string PathOrderClose = "/rest/v1.0/trade/order/close";

        /// <summary>
        /// Base URL after NormalizeGateway, which strips trailing slashes, so the signed path
        /// (always starting with /) can be appended directly.
        /// </summary>
        private readonly string _gateway;
        /// <summary>
        /// The merchant number goes out as customerNo, merchantNo and parentMerchantNo; a non-blank
        /// customerNo makes the signer use the x-yop-customerid header.
        /// </summary>
        private readonly string _mchNo;
        private readonly string _appKey;
        private readonly string _privateKeyPem;
        private readonly string _userIp;

        /// <param name="gatewayOrAlias">网关配置：完整 URL，或 sandbox/prod</param>
        /// <param name="mchNo">入驻商户编号（商户号）</param>
        /// <param name="appKey">APPID</param>
        /// <param name="privateKeyPem">商户私钥 PEM</param>
        /// <param name="userIp">终端 IP（收银场景通常是 POS 所在机）</param>
        public YeepayClient(string gatewayOrAlias, string mchNo, string appKey, string privateKeyPem, string userIp)
        {
            _gateway = NormalizeGateway(gatewayOrAlias);
            _mchNo = mchNo == null ? "" : mchNo.Trim();
            _appKey = appKey == null ? "" : appKey.Trim();
            _privateKeyPem = privateKeyPem == null ? "" : privateKeyPem.Trim();
            _userIp = userIp == null || userIp.Trim().Length == 0 ? "127.0.0.1" : userIp.Trim();
        }

        /// <summary>
        /// 网关格式化：易宝网关的服务路径带 URL 前缀（/yop-center），因此不能只用主机名。
        /// 下列写法均指同一网关：
        ///   openapi.yeepay.com                                 → https://openapi.yeepay.com/yop-center
        ///   https://openapi.yeepay.com                         → https://openapi.yeepay.com/yop-center
        ///   https://openapi.yeepay.com/yop-center/             → https://openapi.yeepay.com/yop-center
        ///   https://sandbox.yeepay.com/yop-center              → https://sandbox.yeepay.com/yop-center
        ///   https://openapi-qa.yeepay.com/yop-center-daily     → 原样
        /// </summary>
        public static string NormalizeGateway(string url)
        {
            // Empty or null input selects production, and the aliases are matched
            // case-insensitively before any URL handling happens.
            string g = url == null ? "" : url.Trim();
            if (g.Length == 0) return GatewayProd;
            if ("sandbox".Equals(g, StringComparison.OrdinalIgnoreCase) ||
                "test".Equals(g, StringComparison.OrdinalIgnoreCase)) return GatewaySandbox;
            if ("prod".Equals(g, StringComparison.OrdinalIgnoreCase) ||
                "production".Equals(g, StringComparison.OrdinalIgnoreCase)) return GatewayProd;
            if (!g.StartsWith("http://", StringComparison.Ordinal) &&
                !g.StartsWith("https://", StringComparison.Ordinal)) g = "https://" + g;
            while (g.EndsWith("/", StringComparison.Ordinal)) g = g.Substring(0, g.Length - 1);
            int hostStart = g.IndexOf("://", StringComparison.Ordinal) + 3;
            int slash = g.IndexOf('/', hostStart);
            string host = slash < 0 ? g : g.Substring(0, slash);
            string path = slash < 0 ? "" : g.Substring(slash);
            // The port is cut off only to compare the host name; host still carries it when the
            // URL is rebuilt.
            int colon = host.IndexOf(':', hostStart);
            string hostName = colon < 0 ? host.Substring(hostStart) : host.Substring(hostStart, colon - hostStart);
            // Only yeepay.com and its subdomains get /yop-center inserted, and only when the path
            // lacks that prefix. /yop-center-daily already starts with it and is kept, and any
            // other host is returned as given.
            if ((hostName == "yeepay.com" || hostName.EndsWith(".yeepay.com", StringComparison.Ordinal)) &&
                !path.StartsWith("/yop-center", StringComparison.Ordinal))
            {
                g = host + "/yop-center" + path;
            }
            return g;
        }

        /// <summary>
        /// 预下单（扫码聚合下单）：拿到 prePayTn 后本地生成二维码，
        /// 买家用微信或支付宝扫码支付。
        /// </summary>
        /// <param name="orderId">业务订单号</param>
        /// <param name="amountYuan">订单总金额（元）</param>
        /// <param name="channel">支付类型 WECHAT（微信）或 ALIPAY（支付宝）</param>
        /// <param name="goodsName">商品描述</param>
        /// <param name="timeoutExpress">订单有效期，默认 5m</param>
        public PrepayResult Prepay(string orderId, string amountYuan, string channel, string goodsName, string timeoutExpress = "5m")
        {
            // USER_SCAN marks the flow where the buyer scans; the amount is sent exactly as the
            // caller's yuan string, with no formatting here.
            var p = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("payWay", "USER_SCAN"),
                new KeyValuePair<string, string>("channel", channel),
                new KeyValuePair<string, string>("customerNo", _mchNo),
                new KeyValuePair<string, string>("userIp", _userIp),
                new KeyValuePair<string, string>("merchantNo", _mchNo),
                new KeyValuePair<string, string>("parentMerchantNo", _mchNo),
                new KeyValuePair<string, string>("orderId", orderId),
                new KeyValuePair<string, string>("orderAmount", amountYuan),
                new KeyValuePair<string, string>("goodsName", GoodsNameOf(goodsName)),
                new KeyValuePair<string, string>("timeoutExpress", string.IsNullOrEmpty(timeoutExpress) ? "5m" : timeoutExpress.Trim()),
                new KeyValuePair<string, string>("scene", "OFFLINE"),
            };
            try
            {
                JObject resp = Request("POST", PathPrePay, p);
                string code = PayHttp.Str(resp, "code");
                string message = PayHttp.Str(resp, "message");
                string prePayTn = PayHttp.Str(resp, "prePayTn");
                // A success code alone is not enough here: without a prePayTn there is nothing to
                // render as a QR code, so the call counts as failed and the message is rebuilt
                // from the sub fields.
                bool ok = IsSuccessCode(code) && prePayTn.Length > 0;
                if (!ok) message = ErrorText(resp, message, code);
                // OrderId falls back to the caller's id when the response omits it, an empty
                // prePayTn becomes null, and Status stays null for pre-pay.
                return new PrepayResult(
                    ok, code, message,
                    Nvl(PayHttp.Str(resp, "orderId"), orderId),
                    PayHttp.Str(resp, "uniqueOrderNo"),
                    prePayTn.Length == 0 ? null : prePayTn,
                    null);
            }
            catch (Exception ex)
            {
                // The caller's own orderId is still returned so the order can be queried or closed
                // after a transport or signing error.
                return new PrepayResult(false, "CLIENT_ERROR", "请求易宝失败: " + ex.Message, orderId, null, null, null);
            }
        }

        /// <summary>
        /// 直接支付（付款码反扫）。
        /// </summary>
        /// <param name="orderId">由本机生成、全局唯一的业务订单号</param>
        /// <param name="amountYuan">订单总金额（元）</param>
        /// <param name="authCode">买家付款码</param>
        /// <param name="goodsName">商品描述</param>
        public PrepayResult PayByAuthCode(string orderId, string amountYuan, string authCode, string goodsName)
        {
            // MERCHANT_SCAN is the flow where the merchant scans the buyer's code; the auth code
            // is only trimmed, not checked, and terminalId is a fixed value.
            var p = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("payWay", "MERCHANT_SCAN"),
                new KeyValuePair<string, string>("authCode", authCode == null ? "" : authCode.Trim()),
                new KeyValuePair<string, string>("customerNo", _mchNo),
                new KeyValuePair<string, string>("userIp", _userIp),
                new KeyValuePair<string, string>("terminalId", "POS001"),
                new KeyValuePair<string, string>("merchantNo", _mchNo),
                new KeyValuePair<string, string>("parentMerchantNo", _mchNo),
                new KeyValuePair<string, string>("orderId", orderId),
                new KeyValuePair<string, string>("orderAmount", amountYuan),
                new KeyValuePair<string, string>("goodsName", GoodsNameOf(goodsName)),
                new KeyValuePair<string, string>("scene", "OFFLINE"),
            };
            try
            {
                JObject resp = Request("POST", PathAuthCodePay, p);
                string code = PayHttp.Str(resp, "code");
                string message = PayHttp.Str(resp, "message");
                // The status is upper-cased so callers can compare it against fixed upper-case
                // values.
                string status = PayHttp.Str(resp, "status").ToUpperInvariant();
                // Unlike Prepay, the code alone decides Success; whether the payment has completed
                // is carried by status.
                bool ok = IsSuccessCode(code);
                if (ok && status.Length == 0) status = "PROCESSING"; // 未返回状态时按支付中处理
                if (!ok) message = ErrorText(resp, message, code);
                return new PrepayResult(
                    ok, code, message,
                    Nvl(PayHttp.Str(resp, "orderId"), orderId),
                    PayHttp.Str(resp, "uniqueOrderNo"),
                    null,
                    status);
            }
            catch (Exception ex)
            {
                return new PrepayResult(false, "CLIENT_ERROR", "请求易宝失败: " + ex.Message, orderId, null, null, null);
            }
        }

        /// <summary>关单（撤销仍未支付的订单）。</summary>
        public QueryResult Close(string orderId)
        {
            // No customerNo is included, so the signer picks the x-yop-appkey header for close
            // requests, and likewise for query.
            var p = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("merchantNo", _mchNo),
                new KeyValuePair<string, string>("parentMerchantNo", _mchNo),
                new KeyValuePair<string, string>("orderId", orderId),
            };
            try
            {
                JObject resp = Request("POST", PathOrderClose, p);
                string code = PayHttp.Str(resp, "code");
                bool ok = IsSuccessCode(code);
                string message = PayHttp.Str(resp, "message");
                if (!ok) message = ErrorText(resp, message, code);
                // Close reports the status as returned and no amount.
                return new QueryResult(ok, code, message, PayHttp.Str(resp, "status"), null);
            }
            catch (Exception ex)
            {
                return new QueryResult(false, "CLIENT_ERROR", "请求易宝失败: " + ex.Message, null, null);
            }
        }

        /// <summary>
        /// 查询订单状态。
        /// </summary>
        public QueryResult Query(string orderId)
        {
            var p = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("merchantNo", _mchNo),
                new KeyValuePair<string, string>("parentMerchantNo", _mchNo),
                new KeyValuePair<string, string>("orderId", orderId),
            };
            try
            {
                // Query is the only GET call, so Request puts its parameters in the URL query
                // instead of a body.
                JObject resp = Request("GET", PathOrderQuery, p);
                string code = PayHttp.Str(resp, "code");
                bool ok = IsSuccessCode(code);
                string message = PayHttp.Str(resp, "message");
                if (!ok) message = ErrorText(resp, message, code);
                // PayAmount is passed through as the response string, in yuan.
                return new QueryResult(ok, code, message, PayHttp.Str(resp, "status"), PayHttp.Str(resp, "payAmount"));
            }
            catch (Exception ex)
            {
                return new QueryResult(false, "CLIENT_ERROR", "请求易宝失败: " + ex.Message, null, null);
            }
        }

        /// <summary>付款码识别分流：16–24 位数字；18 位且 10-15 开头为微信，25-30 开头为支付宝。</summary>
        public static string DetectPayCodeChannel(string code)
        {
            // A null input gives null; after trimming, anything outside 16–24 characters or
            // containing a non-digit also gives null.
            if (code == null) return null;
            string c = code.Trim();
            int n = c.Length;
            if (n < 16 || n > 24) return null;
            for (int i = 0; i < n; i++) if (c[i] < '0' || c[i] > '9') return null;
            // pre is the first two digits read as a number. For example, an 18-digit code with pre
            // 13 gives WECHAT, and a 16-digit code with pre 28 gives ALIPAY because that rule has
            // no length check. An 18-digit code with pre 20 matches neither rule and gives null.
            int pre = (c[0] - '0') * 10 + (c[1] - '0');
            if (n == 18 && pre >= 10 && pre <= 15) return "WECHAT";
            if (pre >= 25 && pre <= 30) return "ALIPAY";
            return null;
        }

        /// <summary>
        /// 取出真正的业务结果。易宝 JSON 响应是一层协议外壳 {"result":{...}}，
        /// result 可能是对象、数组或字符串（字符串时重新解析为 JSON）。
        /// 没有外壳或无法解析时退回顶层解读。
        /// </summary>
        internal static JObject NormalizeResponse(JObject top)
        {
            // A FAILURE envelope is reduced to the code and message of its error object. A missing
            // or non-object error is read as an empty object instead.
            if ("FAILURE".Equals(PayHttp.Str(top, "state"), StringComparison.OrdinalIgnoreCase))
            {
                JToken errToken;
                JObject err = top != null && top.TryGetValue("error", out errToken) && errToken is JObject
                    ? (JObject)errToken : new JObject();
                return new JObject
                {
                    ["code"] = PayHttp.Str(err, "code"),
                    ["message"] = PayHttp.Str(err, "message"),
                };
            }
            JToken resultToken;
            // An absent or JSON-null result falls through to returning the top object, which also
            // covers replies without an envelope.
            if (top != null && top.TryGetValue("result", out resultToken) && resultToken.Type != JTokenType.Null)
            {
                if (resultToken is JObject) return (JObject)resultToken;
                if (resultToken is JArray)
                {
                    JArray arr = (JArray)resultToken;
                    // For an array, only the first element is used and only if it is an object;
                    // otherwise the top object is returned.
                    if (arr.Count > 0 && arr[0] is JObject) return (JObject)arr[0];
                }
                if (resultToken is JValue)
                {
                    // A string result holds JSON text and is parsed into the business object.
                    try { return JObject.Parse(resultToken.ToString()); }
                    catch (Exception) { /* 不是 JSON，按顶层解读 */ }
                }
            }
            return top;
        }

        /// <summary>
        /// 易宝里"成功"有两套码：00000 与 OPR00000，这里两套都认。
        /// </summary>
        internal static bool IsSuccessCode(string code)
        {
            // The comparison trims and ignores case, so " opr00000 " also counts; null or any
            // other code is failure.
            if (code == null) return false;
            string c = code.Trim().ToUpperInvariant();
            return "00000".Equals(c) || "OPR00000".Equals(c);
        }

        /// <summary>组装可读的错误文本（message + subMessage + 子码 + 常见子码指引）。</summary>
        internal static string ErrorText(JObject resp, string message, string code)
        {
            // The base text comes first, then subMessage and subCode only if the text does not
            // already contain them, then a hint for known subcodes. For example, message A,
            // subMessage B and subCode C give "A：B（C）".
            string subCode = PayHttp.Str(resp, "subCode");
            string subMessage = PayHttp.Str(resp, "subMessage");
            var sb = new System.Text.StringBuilder();
            if (message.Length > 0) sb.Append(message);
            else if (code.Length > 0) sb.Append("易宝返回码 ").Append(code);
            else sb.Append("易宝请求失败");
            if (subMessage.Length > 0 && sb.ToString().IndexOf(subMessage, StringComparison.Ordinal) < 0)
                sb.Append("：").Append(subMessage);
            if (subCode.Length > 0 && sb.ToString().IndexOf(subCode, StringComparison.Ordinal) < 0)
                sb.Append("（").Append(subCode).Append("）");
            string hint = HintOf(subCode);
            if (hint.Length > 0) sb.Append("｜").Append(hint);
            return sb.ToString();
        }

        private static string HintOf(string subCode)
        {
            // Only exact subcodes after trimming map to a hint; null and unknown subcodes give an
            // empty string, so ErrorText appends nothing.
            if (subCode == null) return "";
            switch (subCode.Trim())
            {
                case "isv.app.not-exists": return "请联系软件服务商配置有效的易宝应用凭证后再试";
                case "isv.authentication.digest.verify-failure": return "易宝应用凭证与商户私钥不配套，请联系软件服务商检查应用配置";
                case "isv.service.not-exists": return "易宝接口地址不正确（服务不存在），请更新软件版本后重试";
                default: return "";
            }
        }

        private JObject Request(string method, string path, IList<KeyValuePair<string, string>> parameters)
        {
            // A fresh request id, UTC date and millisecond timestamp are made for each call, so
            // every signature covers its own time values.
            YeepaySigner.SignedRequest sr = YeepaySigner.Sign(
                method, path, parameters, _appKey, _privateKeyPem,
                YeepaySigner.NewRequestId(), YeepaySigner.UtcTimestamp(), YeepaySigner.NowMillis());
            string url = _gateway + sr.Path;
            string body = null;
            // GET appends the encoded parameters after "?"; every other method sends them as the
            // form body.
            if ("GET".Equals(sr.Method)) url = url + "?" + sr.Query; else body = sr.Body;
            JObject top = PayHttp.Send(sr.Method, url, sr.Headers, body, "易宝");
            // Callers always get the unwrapped business object or the flattened error, never the
            // raw envelope.
            return NormalizeResponse(top);
        }

        private static string GoodsNameOf(string goodsName)
        {
            // Blank names become a default text; longer names are cut to 85 UTF-16 characters,
            // counted as chars rather than bytes.
            string g = goodsName == null ? "" : goodsName.Trim();
            if (g.Length == 0) g = "POS收银";
            return g.Length <= 85 ? g : g.Substring(0, 85);
        }

        /// <summary>
        /// Null and empty are treated alike and replaced by the fallback.
        /// </summary>
        private static string Nvl(string v, string def) { return v == null || v.Length == 0 ? def : v; }

        // ---------------------------------------------------------------- 结果类型

        /// <summary>预下单（扫码/反扫）的返回。</summary>
        public sealed class PrepayResult
        {
            /// <summary>
            /// True only for a success code, and for pre-pay only when a prePayTn came back as
            /// well; always false for CLIENT_ERROR.
            /// </summary>
            public bool Success { get; }
            /// <summary>易宝返回码。</summary>
            public string Code { get; }
            /// <summary>
            /// Holds the gateway message on success, or the ErrorText result or the exception text
            /// on failure.
            /// </summary>
            public string Message { get; }
            public string OrderId { get; }
            public string UniqueOrderNo { get; }
            /// <summary>扫码预下单的收银 TN，反扫无此字段。</summary>
            public string PrePayTn { get; }
            /// <summary>订单状态：扫码预下单无此字段；反扫成功但未返回状态时为 PROCESSING。</summary>
            public string Status { get; }

            internal PrepayResult(bool success, string code, string message, string orderId,
                                  string uniqueOrderNo, string prePayTn, string status)
            {
                Success = success;
                Code = code;
                Message = message;
                OrderId = orderId;
                UniqueOrderNo = uniqueOrderNo;
                PrePayTn = prePayTn;
                Status = status;
            }
        }

        /// <summary>订单查询的返回。</summary>
        public sealed class QueryResult
        {
            /// <summary>
            /// Reflects only the response code; the order's state is in Status.
            /// </summary>
            public bool Success { get; }
            /// <summary>易宝返回码；请求失败时为 CLIENT_ERROR。</summary>
            public string Code { get; }
            public string Message { get; }
            /// <summary>订单状态。</summary>
            public string Status { get; }
            /// <summary>实际支付金额（元）。</summary>
            public string PayAmount { get; }

            internal QueryResult(bool success, string code, string message, string status, string payAmount)
            {
                Success = success;
                Code = code;
                Message = message;
                Status = status;
                PayAmount = payAmount;
            }
        }
    }
}
