/*
 * Keeps an outbound, line-delimited JSON connection to a relay host and answers it on behalf of
 * the local HTTP API, while a separate thread posts keep-alive heartbeats to a SaaS endpoint.
 * Start launches RelayLoop and HeartbeatLoop on background threads. RelayLoop repeatedly opens a
 * Session, which registers, starts a PingLoop bound to that socket, and reads frames until the
 * connection ends. Request frames pass an access check, LocalExchange forwards them to the local
 * API with signed timestamp headers, and each gets a response frame carrying the same requestId.
 * The threads share _running, _socket, the _wake monitor and _writeLock; Dispose clears _running,
 * closes the socket and wakes every waiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Http;

namespace GarnoVik.Core.Cloud
{
    /// <summary>
    /// 点餐机 → 中转服务的出站客户端。
    /// 帧协议（每行一个 JSON UTF-8，\n 结尾）：
    ///   点餐机→中转  register(role=server) / ping
    ///   中转→点餐机  request{requestId,method,path,body,headers} → response{requestId,statusCode,body,headers}
    /// 入站请求只转本机接口、失败 502、未放行 403。
    /// </summary>
    public sealed class RelayClient : IDisposable
    {
        /// <summary>
        /// Used when no log delegate is given, so logging calls never need a null check.
        /// </summary>
        private static readonly Action<string> NoopLog = message => { };
        /// <summary>
        /// UTF-8 without a byte order mark, so the first frame starts directly with JSON.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private const string JsonType = "application/json; charset=utf-8";
        private const string NoPermissionJson = "{\"code\":\"NO_PERMISSION\",\"message\":\"网页版不开放此功能\",\"data\":null}";
        private const string HostUnreachableJson = "{\"code\":\"HOST_UNREACHABLE\",\"message\":\"本机接口无响应\",\"data\":null}";
        private const string ServerErrorJson = "{\"code\":\"SERVER_ERROR\",\"message\":\"本机处理失败\",\"data\":null}";

        /// <summary>
        /// Kept as delegates rather than values: each loop iteration calls them again, so edited
        /// settings or a newly available identity take effect without a restart.
        /// </summary>
        private readonly Func<CloudSettings> _settings;
        private readonly Func<CloudIdentity> _identity;
        private readonly string _localBaseUrl;
        private readonly Action<string> _log;
        private readonly int _pingIntervalMs;
        private readonly int _heartbeatIntervalMs;
        private readonly HttpClient _localHttp;
        private readonly HttpClient _saasHttp;
        /// <summary>
        /// Serializes frame writes from the reader thread (pongs, responses) and the ping thread,
        /// so two frames never interleave bytes on the stream.
        /// </summary>
        private readonly object _writeLock = new object();
        /// <summary>
        /// Monitor for the interruptible waits of RelayLoop and HeartbeatLoop; Dispose pulses it to
        /// cut those waits short.
        /// </summary>
        private readonly object _wake = new object();

        private volatile bool _running = true;
        private volatile string _status = "未连接";
        private volatile string _saasStatus = "等待上报";
        /// <summary>
        /// Also marks which session is current: PingLoop exits once this no longer refers to its
        /// own socket.
        /// </summary>
        private volatile Socket _socket;   // 当前会话 socket（CloseSocket 关掉它以打断阻塞读取）

        public RelayClient(Func<CloudSettings> settings, Func<CloudIdentity> identity,
            string localBaseUrl, Action<string> log)
            : this(settings, identity, localBaseUrl, log, 25000, 60000)
        {
        }

        public RelayClient(Func<CloudSettings> settings, Func<CloudIdentity> identity,
            string localBaseUrl, Action<string> log, int pingIntervalMs, int heartbeatIntervalMs)
        {
            _settings = settings;
            _identity = identity;
            _localBaseUrl = TrimSlash(localBaseUrl);
            _log = log ?? NoopLog;
            // Intervals below 1 ms become 1, so a zero or negative value never reaches
            // Thread.Sleep or Monitor.Wait, where -1 would mean waiting forever.
            _pingIntervalMs = pingIntervalMs < 1 ? 1 : pingIntervalMs;
            _heartbeatIntervalMs = heartbeatIntervalMs < 1 ? 1 : heartbeatIntervalMs;
            // A local forward may take up to 20 seconds; a heartbeat post gets 8.
            _localHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            _saasHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        }

        /// <summary>中转连接状态（供设置界面显示）：未连接 / 未开启 / 等待机器码 / 连接中 / 已连接 / 重连中 / 已停止</summary>
        public string Status { get { return _status; } }

        /// <summary>SAAS 守活心跳状态：未开启 / 等待上报 / 已上报 / 上报失败</summary>
        public string SaasStatus { get { return _saasStatus; } }

        public void Start()
        {
            // Both are background threads, so they do not keep the process alive on exit.
            var relay = new Thread(RelayLoop) { IsBackground = true, Name = "cloud-relay" };
            relay.Start();
            var beat = new Thread(HeartbeatLoop) { IsBackground = true, Name = "cloud-heartbeat" };
            beat.Start();
        }

        /// <summary>请求停止；立即关连接并让循环线程退出（软件关闭时调用）</summary>
        public void Dispose()
        {
            // Order matters. Clearing _running first makes any loop that checks it under the _wake
            // lock exit. Closing the socket then unblocks the reader's ReadLine, and the pulse
            // ends waits already in progress.
            _running = false;
            CloseSocket();
            lock (_wake)
            {
                Monitor.PulseAll(_wake);
            }

            // A forward still in flight may then throw, which LocalExchange turns into a 502.
            try { _localHttp.Dispose(); } catch (Exception) { }
            try { _saasHttp.Dispose(); } catch (Exception) { }
        }

        // ------------------------------------------------------------ 中转长连接

        private void RelayLoop()
        {
            // Delay before reconnecting, doubled after each failed session: 3, 6, 12, 24, then
            // capped at 30 seconds.
            int backoffSeconds = 3;
            while (_running)
            {
                CloudSettings setting = SettingsNow();
                // While settings are missing, disabled or lack a relay host, the loop polls every
                // 5 seconds without connecting.
                if (setting == null || !setting.Enabled || setting.RelayHost.Length == 0)
                {
                    _status = "未开启";
                    SleepInterruptible(5000);
                    continue;
                }

                CloudIdentity id = IdentityNow();
                if (id == null || id.CustomerId.Length == 0)
                {
                    _status = "等待机器码";
                    SleepInterruptible(5000);
                    continue;
                }

                try
                {
                    _status = "连接中";
                    // Session returns only by throwing, so every session end passes through the
                    // catch below.
                    Session(setting, id);          // 阻塞直到断开
                    backoffSeconds = 3;
                }
                catch (Exception ex)
                {
                    // A throw caused by Dispose closing the socket ends the loop without another
                    // wait.
                    if (!_running)
                    {
                        break;
                    }
                    _status = "重连中";
                    _log("中转断开: " + ex.Message);
                    SleepInterruptible(backoffSeconds * 1000);
                    if (backoffSeconds < 30)
                    {
                        backoffSeconds = Math.Min(backoffSeconds * 2, 30);
                    }
                }
                finally
                {
                    // Runs on every exit path, so no session socket survives into the next
                    // iteration.
                    CloseSocket();
                }
            }

            _status = "已停止";
        }

        /// <summary>一次中转会话：连接 → 注册 → 收发请求 → 断开返回。断开抛异常。</summary>
        private void Session(CloudSettings s, CloudIdentity id)
        {
            var so = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Gives up after 8 seconds when the relay is unreachable; the exception ends this
            // attempt and RelayLoop backs off.
            Connect(so, s.RelayHost, s.RelayPort);
            try
            {
                // Keep-alive and no-delay are best effort; a platform refusing either option does
                // not stop the session.
                so.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            }
            catch (Exception)
            {
            }

            try
            {
                so.NoDelay = true;
            }
            catch (Exception)
            {
            }

            // Published only after connecting, so CloseSocket from another thread can now shut
            // this socket down.
            _socket = so;
            // The stream does not own the socket; the socket is closed only through CloseSocket.
            var raw = new NetworkStream(so, false);
            // The register frame must be the first frame on the connection.
            WriteMessage(raw, RegisterJson(id));

            // Each session gets its own ping thread bound to this socket, and that thread stops on
            // its own once a later session replaces _socket.
            var pingThread = new Thread(() => PingLoop(raw, s, so)) { IsBackground = true, Name = "relay-ping" };
            pingThread.Start();

            var reader = new StreamReader(raw, Utf8);
            string line;
            // ReadLine returns null when the relay closes the connection, and throws once
            // CloseSocket shuts the socket. Frames are handled one at a time on this thread, so a
            // slow local forward delays reading the next frame.
            while (_running && (line = reader.ReadLine()) != null)
            {
                HandleLine(raw, line);
            }

            // A normal close and a stop are both reported as a disconnect.
            throw new IOException("连接已关闭");
        }

        /// <summary>周期 ping 保活（顺带发现僵死连接），门店资料变化时推送资料帧给中转；
        /// 中转设置被关闭或改动时关闭连接。</summary>
        private void PingLoop(NetworkStream raw, CloudSettings s, Socket so)
        {
            // Starts empty, so the first tick after connecting always pushes the profile frame.
            string lastProfile = "";
            while (_running && ReferenceEquals(_socket, so))
            {
                try
                {
                    // A plain sleep that Dispose does not wake; the check right after it makes the
                    // thread exit once the sleep ends.
                    Thread.Sleep(_pingIntervalMs);
                    if (!_running || !ReferenceEquals(_socket, so))
                    {
                        break;
                    }

                    WriteMessage(raw, "{\"type\":\"ping\"}");

                    CloudIdentity identity = IdentityNow();
                    if (identity != null && identity.CustomerId.Length > 0)
                    {
                        string frame = ProfileJson(identity);
                        if (!frame.Equals(lastProfile))
                        {
                            // 门店资料变化时，随 ping 立即推一次
                            WriteMessage(raw, frame);
                            lastProfile = frame;
                        }
                    }

                    CloudSettings current = SettingsNow();
                    // Compares against the settings captured at session start. Disabling the relay
                    // or changing host or port closes the socket, which ends the read loop, and
                    // RelayLoop then reconnects with the new values.
                    if (current == null || !current.Enabled || !s.RelayHost.Equals(current.RelayHost)
                        || s.RelayPort != current.RelayPort)
                    {
                        CloseSocket();
                        break;
                    }
                }
                catch (Exception)
                {
                    // A failed write means the connection is dead; closing the socket makes the
                    // reader notice too.
                    CloseSocket();
                    break;
                }
            }
        }

        /// <summary>处理中转推来的一行：注册确认 / ping / pong / error / request。</summary>
        internal void HandleLine(NetworkStream raw, string line)
        {
            // Blank lines are skipped rather than ending the session.
            if (line == null || line.Trim().Length == 0)
            {
                return;
            }

            JObject msg;
            try
            {
                // A line that is not a JSON object throws here and is skipped silently.
                msg = JObject.Parse(line);
            }
            catch (Exception)
            {
                return;
            }

            string type = Str(msg, "type");
            if ("registered".Equals(type))
            {
                _status = "已连接";
                _log("中转已注册");
                return;
            }

            if ("ping".Equals(type))
            {
                WriteMessage(raw, "{\"type\":\"pong\"}");
                return;
            }

            if ("pong".Equals(type))
            {
                return;
            }

            // An error frame without a requestId concerns the whole connection, so the exception
            // leaves Session's read loop and ends the session. Error frames that carry a requestId
            // fall through to the request check and are ignored.
            if ("error".Equals(type) && Str(msg, "requestId").Length == 0)
            {
                throw new IOException(Str(msg, "message"));
            }

            if (!"request".Equals(type))
            {
                return;
            }

            // Copied unchanged into the response frame so the relay can match the reply to its
            // request.
            string requestId = Str(msg, "requestId");
            string method = Str(msg, "method");
            if (method.Length == 0)
            {
                method = "GET";
            }

            string path = Str(msg, "path");
            if (path.Length == 0)
            {
                path = "/";
            }

            // A string body comes back as is, but an object or array body becomes its JSON text,
            // indented by JToken.ToString.
            string body = Str(msg, "body");
            Dictionary<string, string> headers = new Dictionary<string, string>();
            if (msg["headers"] is JObject h)
            {
                foreach (KeyValuePair<string, JToken> kv in h)
                {
                    if (kv.Value != null && kv.Value.Type != JTokenType.Null)
                    {
                        // Non-string header values are stringified; null values are dropped.
                        headers[kv.Key] = kv.Value.ToString();
                    }
                }
            }

            LocalResult result;
            // The access check runs before any local call, so a refused request never reaches the
            // local API and gets a 403 with a fixed body.
            if (!RelayAccess.Allowed(method, path))
            {
                result = new LocalResult(403, NoPermissionJson, JsonType);
            }
            else
            {
                try
                {
                    result = LocalExchange(method, path, body, headers);
                }
                catch (Exception)
                {
                    // LocalExchange already converts its own failures into a 502; this catch
                    // covers anything that escapes it.
                    result = new LocalResult(502, ServerErrorJson, JsonType);
                }
            }

            // Only the content type is passed back; every other header of the local response is
            // dropped.
            var response = new JObject
            {
                ["type"] = "response",
                ["requestId"] = requestId,
                ["statusCode"] = result.Status,
                ["body"] = result.Body,
                ["headers"] = new JObject { ["Content-Type"] = result.ContentType }
            };

            WriteMessage(raw, response.ToString(Formatting.None));
        }

        /// <summary>把一个远端请求转到本机接口，原样返回结果。</summary>
        internal LocalResult LocalExchange(string method, string path, string body, Dictionary<string, string> headers)
        {
            // Example: " post " becomes "POST", and a path "orders?id=1" becomes "/orders?id=1",
            // appended to the base URL whose trailing slashes the constructor removed.
            string m = method == null ? "GET" : method.Trim().ToUpperInvariant();
            string p = path == null ? "/" : path;
            if (!p.StartsWith("/"))
            {
                p = "/" + p;
            }

            try
            {
                var req = new HttpRequestMessage(new HttpMethod(m), _localBaseUrl + p);
                // GET and HEAD carry no body. Every other method sends the body, or an empty
                // string, as UTF-8 JSON.
                if (!"GET".Equals(m) && !"HEAD".Equals(m))
                {
                    req.Content = new StringContent(body == null ? "" : body, Utf8, "application/json");
                }

                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> kv in headers)
                    {
                        string key = kv.Key;
                        string value = kv.Value;
                        if (string.IsNullOrEmpty(key) || value == null)
                        {
                            continue;
                        }

                        if ("Content-Type".Equals(key, StringComparison.OrdinalIgnoreCase)
                            || "Content-Length".Equals(key, StringComparison.OrdinalIgnoreCase)
                            || "Host".Equals(key, StringComparison.OrdinalIgnoreCase)
                            || "Connection".Equals(key, StringComparison.OrdinalIgnoreCase)
                            || "Transfer-Encoding".Equals(key, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;   // 内容类头交给 HttpClient 按实际内容重算，硬塞会多出一个不符值
                        }

                        // A header rejected as a request header is tried as a content header; when
                        // there is no content, it is dropped.
                        if (!req.Headers.TryAddWithoutValidation(key, value) && req.Content != null)
                        {
                            req.Content.Headers.TryAddWithoutValidation(key, value);
                        }
                    }
                }

                // 本机接口凭这两个头认出中转来的请求（见 ApiServer）：按 RelayInternalAuth 签名。
                string ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Any timestamp or signature headers that came from the relay are removed first,
                // so only the values computed here reach the local API. The signature covers the
                // method, the path with query, the millisecond timestamp and the body, with the
                // body counted as empty when none is sent.
                req.Headers.Remove(ApiServer.RelayTimestampHeader);
                req.Headers.Remove(ApiServer.RelaySignatureHeader);
                req.Headers.TryAddWithoutValidation(ApiServer.RelayTimestampHeader, ts);
                req.Headers.TryAddWithoutValidation(ApiServer.RelaySignatureHeader,
                    RelayInternalAuth.Sign(m, req.RequestUri.PathAndQuery, ts, req.Content == null ? "" : body ?? ""));

                // The response is disposed once its body and content type are copied into the
                // result.
                using (HttpResponseMessage resp = _localHttp.SendAsync(req).GetAwaiter().GetResult())
                {
                    string content = resp.Content == null ? "" : resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    string contentType = JsonType;
                    if (resp.Content != null && resp.Content.Headers.ContentType != null)
                    {
                        MediaTypeHeaderValue ct = resp.Content.Headers.ContentType;
                        // The content type is rebuilt from media type and charset only, e.g.
                        // "text/plain; charset=utf-8"; a response without one is labeled as JSON.
                        contentType = ct.MediaType ?? JsonType;
                        if (!string.IsNullOrEmpty(ct.CharSet))
                        {
                            contentType = contentType + "; charset=" + ct.CharSet;
                        }
                    }

                    // Local error statuses such as 404 or 500 pass through unchanged.
                    return new LocalResult((int)resp.StatusCode, content, contentType);
                }
            }
            catch (Exception)
            {
                // Any failure in this method becomes a 502: a bad method or URI, a refused
                // connection, or the 20-second timeout.
                return new LocalResult(502, HostUnreachableJson, JsonType);
            }
        }

        // ------------------------------------------------------------ SAAS 守活心跳

        /// <summary>独立于中转连接的守活心跳：定期把机器码、门店名、电脑信息上报 SAAS。</summary>
        private void HeartbeatLoop()
        {
            while (_running)
            {
                try
                {
                    CloudSettings setting = SettingsNow();
                    CloudIdentity id = IdentityNow();
                    // A post needs the feature enabled, a SaaS base URL and a customer id; without
                    // them the loop only updates the status and waits.
                    if (setting == null || !setting.Enabled || setting.SaasBaseUrl.Length == 0
                        || id == null || id.CustomerId.Length == 0)
                    {
                        _saasStatus = "未开启";
                    }
                    else
                    {
                        bool ok = PostHeartbeat(setting.SaasBaseUrl, HeartbeatBody(id));
                        _saasStatus = ok ? "已上报" : "上报失败";
                        if (ok)
                        {
                            _log("SAAS 心跳已上报 " + id.CustomerId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Network errors and timeouts from PostHeartbeat land here, so the loop keeps
                    // running.
                    _saasStatus = "上报失败";
                    _log("SAAS 心跳异常: " + ex.Message);
                }

                // The _running check and the wait share the lock Dispose takes to pulse, so a stop
                // cannot slip in between them and leave the thread waiting a full interval.
                lock (_wake)
                {
                    if (!_running)
                    {
                        break;
                    }

                    Monitor.Wait(_wake, _heartbeatIntervalMs);
                }
            }
        }

        /// <summary>守活心跳：POST saasBaseUrl + /api/heartbeat，2xx 视为成功。</summary>
        private bool PostHeartbeat(string saasBaseUrl, string jsonBody)
        {
            if (saasBaseUrl == null || saasBaseUrl.Trim().Length == 0)
            {
                return false;
            }

            // Example: a base URL ending in "/" loses the slash, so the post goes to a single
            // "/api/heartbeat" segment.
            string baseUrl = TrimSlash(saasBaseUrl.Trim());
            var content = new StringContent(jsonBody == null ? "{}" : jsonBody, Utf8, "application/json");
            using (HttpResponseMessage resp = _saasHttp.PostAsync(baseUrl + "/api/heartbeat", content).GetAwaiter().GetResult())
            {
                int code = (int)resp.StatusCode;
                // Only 2xx counts as success; any other status reports failure without throwing.
                return code >= 200 && code < 300;
            }
        }

        // ------------------------------------------------------------ 帧构造

        /// <summary>接入中转第一帧：本机以 server 角色注册。</summary>
        internal static string RegisterJson(CloudIdentity id)
        {
            // A null identity still registers, with empty fields.
            var o = new JObject
            {
                ["type"] = "register",
                ["role"] = "server",
                ["customerId"] = id == null ? "" : id.CustomerId,
                ["storeName"] = id == null ? "" : id.StoreName,
                ["phone"] = id == null ? "" : id.Phone
            };
            return o.ToString(Formatting.None);
        }

        /// <summary>
        /// Needs a non-null identity, which PingLoop checks before calling. PingLoop also compares
        /// the output as text to detect profile changes.
        /// </summary>
        internal static string ProfileJson(CloudIdentity id)
        {
            var o = new JObject
            {
                ["type"] = "profile-update",
                ["customerId"] = id.CustomerId,
                ["storeName"] = id.StoreName,
                ["phone"] = id.Phone
            };
            return o.ToString(Formatting.None);
        }

        /// <summary>守活心跳请求体。</summary>
        internal static string HeartbeatBody(CloudIdentity id)
        {
            string customerId = id == null ? "" : id.CustomerId;
            string version = id == null ? "" : id.Version;
            string os = id == null ? "" : id.Os;
            string diskId = id == null ? "" : id.DiskId;
            var o = new JObject();
            o["client_id"] = customerId;
            // Example: id "C1", version "2.0", os "Win10" and disk "D9" give "C1||2.0|Win10|D9",
            // where the double bar leaves the second field empty.
            o["info"] = customerId + "||" + version + "|" + os + "|" + diskId;
            o["store_name"] = id == null ? "" : id.StoreName;
            o["phone"] = id == null ? "" : id.Phone;
            return o.ToString(Formatting.None);
        }

        // ------------------------------------------------------------ IO 辅助

        /// <summary>带超时的 TCP 连接（中转不可达时不会长时间卡住）。</summary>
        private static void Connect(Socket so, string host, int port)
        {
            IAsyncResult ar = so.BeginConnect(host, port, null, null);
            // If the attempt has not finished after 8 seconds, the socket is closed and the
            // attempt is reported as a timeout.
            if (!ar.AsyncWaitHandle.WaitOne(8000))
            {
                try
                {
                    so.Close();
                }
                catch (Exception)
                {
                }

                throw new IOException("连接超时");
            }

            // When the attempt finished but failed, this rethrows the real connect error, such as
            // a refusal.
            so.EndConnect(ar);   // 抛真正的连接异常
        }

        private void WriteMessage(NetworkStream outStream, string message)
        {
            // Each frame is the message plus one newline. Compact JSON contains no raw newlines,
            // so every frame stays on one line.
            byte[] bytes = Utf8.GetBytes(message + "\n");
            lock (_writeLock)
            {
                outStream.Write(bytes, 0, bytes.Length);
                outStream.Flush();
            }
        }

        /// <summary>关闭当前会话 socket：打断阻塞读取、让 ping 线程与循环一起退出。</summary>
        private void CloseSocket()
        {
            // The field is cleared before closing, so PingLoop's identity check fails at once and
            // a second caller finds nothing to close.
            Socket so = _socket;
            _socket = null;
            if (so != null)
            {
                try
                {
                    // Several threads may call this; errors such as an already closed socket are
                    // ignored at both steps.
                    so.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }

                try
                {
                    so.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>可被 Dispose 即时唤醒的等待；停止时立即返回。</summary>
        private void SleepInterruptible(int millis)
        {
            lock (_wake)
            {
                // Checked under the lock Dispose pulses, so a stop issued earlier returns at once
                // instead of waiting the full time.
                if (!_running)
                {
                    return;
                }

                Monitor.Wait(_wake, millis);
            }
        }

        private CloudSettings SettingsNow()
        {
            try
            {
                // A throwing delegate is treated like missing settings, so callers see null
                // instead of an exception.
                return _settings == null ? null : _settings();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private CloudIdentity IdentityNow()
        {
            try
            {
                return _identity == null ? null : _identity();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Str(JObject o, string key)
        {
            if (o == null)
            {
                return "";
            }

            JToken t = o[key];
            // Missing keys and JSON null both become "", which callers treat as absent.
            if (t == null || t.Type == JTokenType.Null)
            {
                return "";
            }

            try
            {
                // Non-string tokens come back as their JSON text.
                return t.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string TrimSlash(string url)
        {
            string s = url == null ? "" : url;
            // Removes every trailing slash; a null URL becomes "".
            while (s.EndsWith("/"))
            {
                s = s.Substring(0, s.Length - 1);
            }

            return s;
        }

        /// <summary>一个本机响应（状态码 + 正文 + 内容类型）。</summary>
        internal sealed class LocalResult
        {
            public readonly int Status;
            public readonly string Body;
            public readonly string ContentType;

            public LocalResult(int status, string body, string contentType)
            {
                Status = status;
                // Null body and content type are normalized, so the response frame never holds
                // null.
                Body = body == null ? "" : body;
                ContentType = contentType == null ? JsonType : contentType;
            }
        }
    }
}
