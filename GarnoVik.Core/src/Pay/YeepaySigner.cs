/*
 * Signs Yeepay API requests with SHA256withRSA. Sign merges the business parameters with fixed
 * common ones, then builds a canonical string from the auth string, the upper-cased method, the
 * encoded path, the sorted encoded parameters and three sorted x-yop headers. It signs that string
 * with the PEM key through PayKeys and returns the body or query and all headers in a
 * SignedRequest. The canonical parts use single encoding through Normalize, while the transmitted
 * body or query is double-encoded. SessionId is created once per process and sent with every
 * request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GarnoVik.Core.Pay
{
    /// <summary>
    /// 易宝 YOP-RSA2048-SHA256 请求签名。
    ///
    /// 签名值为 RSA 私钥对待签名串的 SHA256withRSA 签名。具体到：
    ///   • 待签名串里的签名头取 x-yop-customerid（业务参数带 customerNo 时），
    ///     否则取 x-yop-appkey（与发出去的那个头保持一致）；
    ///   • 待签名串末尾不带换行，签名头为该头与 x-yop-date、x-yop-request-id；
    ///   • Authorization 的 extension 只列这 3 个签名头；
    ///   • 所有公共参数（v/locale/ts/appKey/method）都走 query string（GET 在 URL，POST 走 body）。
    ///
    /// 请求体按 x-www-form-urlencoded 发送，content-type 显式附上。
    /// </summary>
    public static class YeepaySigner
    {
        public const string ProtocolPrefix = "YOP-RSA2048-SHA256";
        public const string ProtocolVersion = "yop-auth-v2";
        /// <summary>
        /// This value is part of the auth string and therefore part of the signature.
        /// </summary>
        public const int ExpireSeconds = 1800; // 30 分钟
        public const string SdkVersion = "3.5.1";
        public const string ContentTypeForm = "application/x-www-form-urlencoded;charset=UTF-8";

        private const string SdkLangs = "C#";
        private const string Locale = "zh_CN";
        private const string Hex = "0123456789ABCDEF";
        /// <summary>
        /// Created once when the class is first used, so all requests from one process share it.
        /// </summary>
        private static readonly string SessionId = Guid.NewGuid().ToString();

        /// <summary>签名请求的结果：可直接发出去的报文。</summary>
        public sealed class SignedRequest
        {
            /// <summary>HTTP 方法。</summary>
            public string Method { get; }
            /// <summary>易宝接口路径。</summary>
            public string Path { get; }
            /// <summary>请求头（含 Authorization / 各 x-yop-*）。</summary>
            public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
            /// <summary>非 GET 时的请求体（form 序列化）；GET 时为 null。</summary>
            public string Body { get; }
            /// <summary>GET 时追加到路径后的 query；其它方法为 null。</summary>
            public string Query { get; }
            /// <summary>规范请求（待签名串，调试用）。</summary>
            public string CanonicalRequest { get; }
            /// <summary>Authorization 头原文。</summary>
            public string Authorization { get; }

            internal SignedRequest(string method, string path, string body, string query,
                                   string canonicalRequest, string authorization)
            {
                Method = method;
                Path = path;
                Body = body;
                Query = query;
                CanonicalRequest = canonicalRequest;
                Authorization = authorization;
            }
        }

        /// <summary>
        /// 对一次易宝 API 调用签名。
        /// <paramref name="parameters"/> 是业务参数（customerNo、orderId……），
        /// 不要把 v/locale/ts/appKey/method 放进来 —— 这些由本方法统一注入。
        /// </summary>
        public static SignedRequest Sign(string method, string path, IList<KeyValuePair<string, string>> parameters,
                                        string appKey, string privateKeyPem,
                                        string requestId, string dateIso, string tsMillis)
        {
            // A null method becomes empty; the upper-cased value feeds both the canonical string
            // and the GET check, so "get" is treated as GET.
            string m = (method ?? "").Trim().ToUpperInvariant();

            // The merged list, not the raw business parameters, is signed and sent, so the common
            // parameters are covered by the signature.
            var all = AllParams(parameters, appKey, path, tsMillis);

            // The first customerNo entry decides the header: non-blank selects x-yop-customerid,
            // otherwise x-yop-appkey. The same name is used in the canonical headers, in the
            // Authorization header and among the sent headers.
            string headerKeyForSign = "x-yop-customerid";
            string customerNo = ParamOf(parameters, "customerNo");
            if (customerNo == null || customerNo.Trim().Length == 0) headerKeyForSign = "x-yop-appkey";

            // For example, appKey K and date D give "yop-auth-v2/K/D/1800".
            string authString = ProtocolVersion + "/" + appKey + "/" + dateIso + "/" + ExpireSeconds;
            string canonicalQuery = CanonicalQueryString(all);
            string canonicalHeader = CanonicalHeaders(appKey, dateIso, requestId, headerKeyForSign);
            // The parts are joined with \n and nothing follows the headers, so any change to order
            // or separators changes the signature.
            string canonicalRequest = authString + "\n" + m + "\n" + CanonicalUri(path) + "\n" + canonicalQuery + "\n" + canonicalHeader;

            RSAParameters priv = PayKeys.ParsePrivateKey(privateKeyPem);
            // The signature bytes are base64url-encoded without padding, and "$SHA256" is added
            // after encoding.
            string sig = UrlSafeBase64NoPad(PayKeys.Sha256RsaSign(priv, Encoding.UTF8.GetBytes(canonicalRequest))) + "$SHA256";

            var signedHeaders = new List<string> { headerKeyForSign, "x-yop-date", "x-yop-request-id" };
            // An ordinal sort puts the id header first, since both x-yop-appkey and
            // x-yop-customerid sort before x-yop-date, giving for example
            // "x-yop-customerid;x-yop-date;x-yop-request-id".
            signedHeaders.Sort(StringComparer.Ordinal);
            string authorization = ProtocolPrefix + " " + authString + "/" + string.Join(";", signedHeaders) + "/" + sig;

            // GET fills only Query and every other method fills only Body, both built from the
            // merged list in its original order.
            var req = new SignedRequest(
                m,
                path,
                "GET".Equals(m) ? null : HttpFormBody(all),
                "GET".Equals(m) ? HttpFormBody(all) : null,
                canonicalRequest,
                authorization);
            // Headers are filled after construction; Content-Type is set even for GET.
            req.Headers["Authorization"] = authorization;
            req.Headers["Content-Type"] = ContentTypeForm; // 按文档显式附上
            req.Headers[headerKeyForSign] = appKey;          // 签名头本身也要发出去
            req.Headers["x-yop-date"] = dateIso;
            req.Headers["x-yop-request-id"] = requestId;
            req.Headers["x-yop-sdk-version"] = SdkVersion;
            req.Headers["x-yop-sdk-langs"] = SdkLangs;
            req.Headers["x-yop-session-id"] = SessionId;
            return req;
        }

        /// <summary>
        /// 公共参数叠加到业务参数上。顺序为 v、locale、ts、appKey、业务参数、method，
        /// 签名不依赖该顺序（签名时会统一排序）。
        /// </summary>
        private static List<KeyValuePair<string, string>> AllParams(IList<KeyValuePair<string, string>> parameters,
                                                                   string appKey, string path, string tsMillis)
        {
            // Keys are not merged, so a business parameter sharing a name with a common one would
            // appear twice, both in the signature and on the wire.
            var all = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("v", SdkVersion),
                new KeyValuePair<string, string>("locale", Locale),
                new KeyValuePair<string, string>("ts", tsMillis),
                new KeyValuePair<string, string>("appKey", appKey),
            };
            if (parameters != null) all.AddRange(parameters);
            // The method parameter is the API path itself, and it is added last.
            all.Add(new KeyValuePair<string, string>("method", path));
            return all;
        }

        /// <summary>
        /// 规范化 query：每个参数值先做一次易宝编码，再按 k=v
        /// 做字串序（Ordinal）排序，最后用 & 拼接。
        /// </summary>
        public static string CanonicalQueryString(IList<KeyValuePair<string, string>> parameters)
        {
            // Whole "k=v" strings are sorted, not just keys, and keys are not encoded. For
            // example, b=2 and a="x y" give "a=x%20y&b=2".
            if (parameters == null || parameters.Count == 0) return "";
            var parts = new List<string>();
            foreach (var kv in parameters) parts.Add(kv.Key + "=" + Normalize(kv.Value));
            parts.Sort(StringComparer.Ordinal);
            return string.Join("&", parts);
        }

        /// <summary>
        /// 规范化请求头：仅签 x-yop-* 三个头。
        /// 头名/值都先经易宝编码再字串序排序，最后用 \n 连接。
        /// </summary>
        public static string CanonicalHeaders(string appKey, string dateIso, string requestId, string idHeaderKey)
        {
            // The header names contain only unreserved characters and pass through unchanged,
            // while a date's colons become %3A, so 09:01 turns into 09%3A01.
            var h = new List<string>
            {
                Normalize(idHeaderKey) + ":" + Normalize(appKey),
                Normalize("x-yop-date") + ":" + Normalize(dateIso),
                Normalize("x-yop-request-id") + ":" + Normalize(requestId),
            };
            h.Sort(StringComparer.Ordinal);
            return string.Join("\n", h);
        }

        /// <summary>规范化路径：经易宝编码后把 %2F 还原为 /。</summary>
        public static string CanonicalUri(string path)
        {
            // A missing leading slash is added; restoring %2F keeps the separators, so
            // "/rest/v1.0/aggpay/pay" comes out unchanged.
            string p = path ?? "";
            if (!p.StartsWith("/", StringComparison.Ordinal)) p = "/" + p;
            return Normalize(p).Replace("%2F", "/");
        }

        /// <summary>
        /// form body 序列化：key=双编码值 用 & 连接（保持参数原顺序）。
        /// 这是请求体实际要发送的内容，与签名用的规范串是两件事。
        /// </summary>
        public static string HttpFormBody(IList<KeyValuePair<string, string>> parameters)
        {
            if (parameters == null || parameters.Count == 0) return "";
            var parts = new List<string>();
            // Keys go out raw and values double-encoded; a space becomes %20 on the first pass and
            // %2520 on the second.
            foreach (var kv in parameters) parts.Add(kv.Key + "=" + DoubleEncode(kv.Value));
            return string.Join("&", parts);
        }

        /// <summary>双编码：先编码一次再编码一次。</summary>
        public static string DoubleEncode(string value)
        {
            // The second pass turns each % from the first pass into %25.
            return Normalize(Normalize(value));
        }

        /// <summary>
        /// 易宝 URL 编码：UTF-8 + 大写百分号编码，
        /// 仅保留 A-Z a-z 0-9 - . _ ~，空格编码为 %20。
        /// </summary>
        public static string Normalize(string value)
        {
            // Works on UTF-8 bytes, so each byte of a multibyte character gets its own %XX group,
            // and null gives an empty string.
            if (value == null) return "";
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                int c = b;
                // These ranges are the ASCII codes of the unreserved set named above.
                if ((c >= 65 && c <= 90) || (c >= 97 && c <= 122) || (c >= 48 && c <= 57) ||
                    c == 45 || c == 46 || c == 95 || c == 126)
                {
                    sb.Append((char)c);
                }
                else
                {
                    sb.Append('%');
                    // The high and low nibbles index the upper-case hex table, so byte 0x3A
                    // becomes %3A.
                    sb.Append(Hex[(c >> 4) & 0xF]);
                    sb.Append(Hex[c & 0xF]);
                }
            }
            return sb.ToString();
        }

        /// <summary>ISO-8601 UTC 时间串，形如 2016-01-01T09:01:52Z（易宝格式）。</summary>
        public static string UtcTimestamp()
        {
            // Seconds precision only; the invariant culture keeps digits and separators fixed
            // whatever the system locale is.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>ts：毫秒时间戳。</summary>
        public static string NowMillis()
        {
            // Milliseconds since the Unix epoch, used as the ts parameter.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A new GUID for each call gives every request its own id in the signed headers.
        /// </summary>
        public static string NewRequestId() { return Guid.NewGuid().ToString(); }

        /// <summary>签名专用 URL-safe Base64：无填充，+ -> -，/ -> _。</summary>
        public static string UrlSafeBase64NoPad(byte[] bytes)
        {
            // TrimEnd removes the one or two trailing "=" padding characters.
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        /// <summary>
        /// Returns the value of the first ordinal, case-sensitive key match, or null when there is
        /// no match or no list.
        /// </summary>
        private static string ParamOf(IList<KeyValuePair<string, string>> parameters, string key)
        {
            if (parameters != null)
                foreach (var kv in parameters)
                    if (key.Equals(kv.Key, StringComparison.Ordinal)) return kv.Value;
            return null;
        }
    }
}
