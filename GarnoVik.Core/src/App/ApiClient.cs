/*
 * Wraps a blocking JSON-over-HTTP client in which every call ends as an ApiResult built from the
 * body's code, message and data fields. Get, Post and Delete all go through one Send. Send adds
 * the token and device headers, resolves the path against the current base address, and waits
 * synchronously on HttpClient. When connecting fails or the body is not JSON, an optional Recovery
 * delegate may supply a new base address, which the client adopts before repeating the request
 * exactly once. Other failures surface as ApiClientException with a readable message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.App
{
    /// <summary>
    /// 点餐机 HTTP 客户端。响应体统一解析为 code/message/data。
    /// </summary>
    public sealed class ApiClient : IDisposable
    {
        /// <summary>
        /// There is one HttpClient per instance. Its handler's proxy choice is fixed in the
        /// constructor from the first base address and is not recomputed when TryRecover changes
        /// _baseUri.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _deviceMc;
        /// <summary>
        /// Not readonly because TryRecover replaces it; every later request resolves its path
        /// against the latest value.
        /// </summary>
        private Uri _baseUri;

        public ApiClient(string baseUrl) : this(baseUrl, null)
        {
        }

        public ApiClient(string baseUrl, string deviceMc)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentException("baseUrl 不能为空", "baseUrl");
            }

            // A null device code becomes empty, which makes Send omit the device header.
            _deviceMc = deviceMc == null ? "" : deviceMc.Trim();

            var handler = new HttpClientHandler();
            // new Uri throws for a string that is not an absolute URI, so a bad address fails
            // construction.
            _baseUri = new Uri(baseUrl);
            if (IsLanTarget(_baseUri))
            {
                handler.UseProxy = false;   // 局域网目标不走系统代理
            }

            // Ten seconds covers the whole exchange. When it runs out, HttpClient throws a
            // cancellation exception, which Describe reports as a timeout.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        }

        /// <summary>
        /// 直连 LAN 目标：回环、10.x、172.16-31.x、192.168.x、127.x。
        /// 这类目标不走系统代理。
        /// </summary>
        internal static bool IsLanTarget(Uri uri)
        {
            // A null URI counts as LAN, and IsLoopback also covers the name localhost.
            if (uri == null || uri.IsLoopback)
            {
                return true;
            }

            IPAddress ip;
            // Only literal IP hosts are classified. Any host name other than loopback returns
            // false, so its traffic keeps the system proxy.
            if (!IPAddress.TryParse(uri.Host, out ip))
            {
                return false;
            }

            byte[] b = ip.GetAddressBytes();
            if (b.Length != 4)
            {
                return false;  // IPv6：回环 ::1 已由 IsLoopback 放行
            }

            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || b[0] == 127;
        }

        /// <summary>身份令牌，以 x-auth-token 头发送。</summary>
        public string Token { get; set; }

        /// <summary>
        /// 地址恢复回调：连接失败或响应无法解析时调用，返回新的服务地址；
        /// 与当前地址不同时切换过去并重试一次。
        /// </summary>
        public HostResolver Recovery { get; set; }

        public ApiResult Get(string path)
        {
            return Send("GET", path, null);
        }

        public ApiResult Post(string path, JObject body)
        {
            return Send("POST", path, body);
        }

        public ApiResult Delete(string path)
        {
            return Send("DELETE", path, null);
        }

        private ApiResult Send(string method, string path, JObject body)
        {
            return Send(method, path, body, true);
        }

        /// <summary>allowRecover=false 是递归出口：恢复重试只发生一次，再失败按原错误浮出。</summary>
        private ApiResult Send(string method, string path, JObject body, bool allowRecover)
        {
            // With this relative-Uri constructor, a path starting with "/" replaces any path in
            // the base address. A path without it is resolved against the base's last segment.
            var req = new HttpRequestMessage(new HttpMethod(method), new Uri(_baseUri, path));
            if (!string.IsNullOrEmpty(Token))
            {
                req.Headers.Add("x-auth-token", Token);
            }

            if (_deviceMc.Length > 0)
            {
                req.Headers.Add("x-device-mc", _deviceMc);
            }

            if (body != null)
            {
                req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            }

            HttpResponseMessage resp;
            try
            {
                // Blocks the calling thread until response headers arrive or the timeout elapses;
                // every transport error, the timeout included, lands in the catch below.
                resp = _http.SendAsync(req).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                // Only the first attempt may recover. The retry passes false, so a second failure
                // throws instead of looping.
                if (allowRecover && TryRecover())
                {
                    return Send(method, path, body, false);
                }

                // Names the address in use when the failure happened, which after a recovery is
                // the new one.
                throw new ApiClientException("无法连接 " + _baseUri.Authority + "：" + Describe(e), e);
            }

            string text;
            try
            {
                // A failure while reading the body is thrown directly and never triggers recovery.
                text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                throw new ApiClientException("读取服务响应失败：" + e.Message, e);
            }

            try
            {
                // Any HTTP status reaches Parse. A 404 or 500 with a JSON body comes back as a
                // result; only a non-JSON body throws.
                return Parse((int)resp.StatusCode, text);
            }
            catch (ApiClientException)
            {
                // The bare rethrow keeps the original Parse exception when no retry is allowed or
                // recovery yields no new address.
                if (!allowRecover || !TryRecover())
                {
                    throw;
                }
                return Send(method, path, body, false);
            }
        }

        /// <summary>把底层网络异常翻译成人话。</summary>
        private static string Describe(Exception e)
        {
            // HttpClient timeouts surface as TaskCanceledException, a subclass of
            // OperationCanceledException.
            if (e is TaskCanceledException || e is OperationCanceledException)
            {
                return "连接超时";
            }

            if (e is HttpRequestException || e is System.Net.Sockets.SocketException)
            {
                return "网络不通或服务未开启";
            }

            return e.Message;
        }

        /// <summary>
        /// 重算本机候选地址并切换；只在确有变化且新地址能解析时生效。
        /// </summary>
        private bool TryRecover()
        {
            // Read once into a local, so the property cannot change between the null check and the
            // call.
            HostResolver resolver = Recovery;
            if (resolver == null)
            {
                return false;
            }

            string authority;
            try
            {
                // Exceptions from the delegate are swallowed and count as no recovery.
                authority = resolver();
            }
            catch (Exception)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(authority))
            {
                return false;
            }

            Uri next;
            try
            {
                // The value must be an absolute URI with its scheme; anything else throws here and
                // recovery is abandoned.
                next = new Uri(authority);
            }
            catch (Exception)
            {
                return false;
            }

            // Uri equality compares the addresses, not the references, so a resolver that returns
            // the current address leads to no retry.
            if (next == _baseUri)
            {
                return false;
            }

            _baseUri = next;
            return true;
        }

        /// <summary>解析响应体为 code/message/data。</summary>
        internal static ApiResult Parse(int httpStatus, string text)
        {
            JObject json;
            try
            {
                // Empty or null text parses as "{}", giving an empty code and message and null
                // data. DateParseHandling.None keeps date-like strings as plain strings inside
                // Data.
                json = JsonConvert.DeserializeObject<JObject>(string.IsNullOrEmpty(text) ? "{}" : text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            catch (Exception e)
            {
                string snippet = (text ?? "").Trim();
                // A leading "<" marks an HTML or XML reply, which gets the port-conflict message
                // instead of a snippet.
                bool html = snippet.StartsWith("<", StringComparison.Ordinal);   // 常见于：别的程序占了这个端口
                // Example: a 200-character body is cut to its first 80 characters plus an
                // ellipsis.
                if (snippet.Length > 80)
                {
                    snippet = snippet.Substring(0, 80) + "…";
                }

                throw new ApiClientException(html
                    ? "本机服务未正常应答（HTTP " + httpStatus + "）：该端口的应答不是本软件服务，多为端口被其它程序占用或系统代理劫持。可重启软件自动恢复，或在设置中更换端口"
                    : "服务响应异常（非 JSON，HTTP " + httpStatus + "）：" + snippet, e);
            }

            // Missing code or message fields become empty strings; Data stays null when absent.
            return new ApiResult
            {
                HttpStatus = httpStatus,
                Code = (string)json["code"] ?? "",
                Message = (string)json["message"] ?? "",
                Data = json["data"]
            };
        }

        public void Dispose()
        {
            // Disposing the HttpClient also disposes the handler it was built with.
            _http.Dispose();
        }

        /// <summary>
        /// Returns the new base address as a string; TryRecover ignores null, blank or unparseable
        /// results.
        /// </summary>
        public delegate string HostResolver();
    }

    public sealed class ApiResult
    {
        public int HttpStatus { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public JToken Data { get; set; }

        /// <summary>
        /// Example: HTTP 200 with code "OK" gives true. HTTP 200 with "ok", or HTTP 500 with "OK",
        /// gives false, because the comparison is ordinal and both conditions must hold.
        /// </summary>
        public bool Ok
        {
            get { return HttpStatus < 400 && "OK".Equals(Code); }
        }
    }

    public class ApiClientException : Exception
    {
        public ApiClientException(string message) : base(message)
        {
        }

        public ApiClientException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
