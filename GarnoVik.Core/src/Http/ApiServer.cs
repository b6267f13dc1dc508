/*
 * Embedded HTTP server that binds a listener, accepts requests on a background thread and serves
 * each one on the thread pool. Each request goes first to WebHost for pages. Otherwise Dispatch
 * parses headers, query and JSON body, checks the relay signature when one is present, matches a
 * route, refreshes the remote device slot and runs the handler. The handler's result, or any
 * exception, is written as a {code, message, data} JSON envelope. The public static helpers give
 * handlers shared login, permission, config, audit and licence access through the ApiContext built
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Cloud;
using GarnoVik.Core.Db;
using GarnoVik.Core.Domain;
using GarnoVik.Core.License;

namespace GarnoVik.Core.Http
{
    /// <summary>
    /// 内嵌 HTTP 服务：先交给 WebHost 出页面，其余按路由表分发到处理器，
    /// 结果统一写成 {code, message, data} 信封。
    /// </summary>
    public sealed class ApiServer : IDisposable
    {
        /// <summary>经云中转进来的请求带这两个头：毫秒时间戳与 RelayInternalAuth 签名。</summary>
        public const string RelayTimestampHeader = "x-relay-ts";
        public const string RelaySignatureHeader = "x-relay-sign";

        private readonly RunConfig _run;
        private readonly Router _router = new Router();
        private readonly ApiContext _ctx;
        private HttpListener _listener;

        public ApiServer(RunConfig run, DbManager manager, TokenStore tokens)
        {
            _run = run;
            _ctx = new ApiContext(manager, tokens, new DeviceSlots(NowMs), null);
            // Routes are registered once, here, and Dispatch resolves every request against this
            // table through Match.
            FoodRoutes.Register(_router);
        }

        /// <summary>配置要求对外监听、却只能退回 127.0.0.1 时为 true（局域网副机连不上）。</summary>
        public bool LocalOnlyFallback { get; private set; }

        /// <summary>授权刷新（/api/license/refresh）时要做的事，由宿主挂上。</summary>
        public static Action LicenseRefreshTrigger { get; set; }

        public void SetDataDir(string dataDir) { _ctx.DataDir = dataDir; }

        /// <summary>在 ip:port 上开始监听；端口被占时抛出 PortGuard 认得的异常。</summary>
        public void Start(string ip, int port)
        {
            // Stopping first means a second Start closes the old listener before binding again.
            Stop();
            string host = "0.0.0.0".Equals(ip) || "*".Equals(ip) ? ListenFallback.WildcardHost : ip;
            HttpListener bound = null;
            // The callback closes its own listener and rethrows when Start fails, so Bind sees the
            // failure; bound keeps the listener that did start, and Bind's return value becomes
            // LocalOnlyFallback.
            LocalOnlyFallback = ListenFallback.Bind(host, h =>
            {
                var l = new HttpListener();
                l.Prefixes.Add("http://" + h + ":" + port + "/");
                try { l.Start(); }
                catch { l.Close(); throw; }
                bound = l;
            });
            _listener = bound;
            // The loop gets the local listener rather than the field, so Stop clearing the field
            // does not affect it. The background flag keeps the thread from holding the process
            // open.
            var t = new Thread(() => AcceptLoop(bound)) { IsBackground = true, Name = "api-" + port };
            t.Start();
        }

        public void Stop()
        {
            HttpListener l = _listener;
            // The field is cleared before stopping, so a repeated Stop or Dispose returns early;
            // errors from Stop and Close are swallowed.
            _listener = null;
            if (l == null) return;
            try { l.Stop(); } catch (Exception) { }
            try { l.Close(); } catch (Exception) { }
        }

        public void Dispose() { Stop(); }

        private void AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext hc;
                // GetContext throws once the listener is stopped, and any exception ends the loop.
                try { hc = listener.GetContext(); }
                catch (Exception) { return; }
                // Requests run on the pool, so a slow handler does not hold up accepting the next
                // one.
                ThreadPool.QueueUserWorkItem(_ => Serve(hc));
            }
        }

        private void Serve(HttpListenerContext hc)
        {
            HttpListenerRequest hr = hc.Request;
            HttpListenerResponse resp = hc.Response;
            int status = 200;
            JObject envelope;
            try
            {
                // A request WebHost serves returns here without a JSON envelope being written.
                if (WebHost.TryServe(hr, resp)) return;
                envelope = ApiResponse.Envelope("OK", "", Dispatch(hr).Data);
            }
            catch (ApiException e)
            {
                status = e.Status;
                envelope = ApiResponse.Envelope(e.Code, e.Message, null);
            }
            catch (Exception e)
            {
                status = 500;
                envelope = ApiResponse.Envelope("SERVER_ERROR", e.Message, null);
            }
            try
            {
                // UTF-8 is used without a BOM. Write errors, such as a client that has
                // disconnected, are swallowed because the response can no longer be sent.
                byte[] bytes = new UTF8Encoding(false).GetBytes(envelope.ToString(Formatting.None));
                resp.StatusCode = status;
                resp.ContentType = "application/json; charset=utf-8";
                resp.ContentLength64 = bytes.Length;
                resp.OutputStream.Write(bytes, 0, bytes.Length);
                resp.OutputStream.Close();
            }
            catch (Exception) { }
        }

        private ApiResponse Dispatch(HttpListenerRequest hr)
        {
            // A null method counts as GET, and it is uppercased for both route matching and relay
            // signature checking.
            string method = (hr.HttpMethod ?? "GET").ToUpperInvariant();
            string path = hr.Url.AbsolutePath;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Header lookups ignore case, so x-auth-token matches in any casing. Query keys keep
            // the default case-sensitive comparer.
            foreach (string k in hr.Headers.AllKeys) if (k != null) headers[k] = hr.Headers[k];
            var query = new Dictionary<string, string>();
            foreach (string k in hr.QueryString.AllKeys) if (k != null) query[k] = hr.QueryString[k];

            string text = "";
            if (hr.HasEntityBody)
                using (var r = new StreamReader(hr.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
            JObject body;
            // 时间字段保持原文（"yyyy-MM-ddTHH:mm:ss"），不让 Json.NET 转成 DateTime 再按区域格式写回。
            try { body = text.Trim().Length == 0 ? new JObject() : JObject.Load(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None }); }
            catch (JsonException) { throw ApiException.BadRequest("请求体不是合法的 JSON 对象"); }

            // With no remote endpoint the address is "", which IsLoopback treats as not local.
            string remoteIp = hr.RemoteEndPoint == null ? "" : hr.RemoteEndPoint.Address.ToString();
            string relaySign;
            if (headers.TryGetValue(RelaySignatureHeader, out relaySign))
            {
                // 中转来的请求：签名不对或路径不在放行名单内一律拒绝，且不当作本机请求。
                string ts;
                headers.TryGetValue(RelayTimestampHeader, out ts);
                // The signature covers the method, the path with its query, the timestamp header
                // (null when absent) and the raw body.
                if (!RelayInternalAuth.Verify(method, hr.Url.PathAndQuery, ts, relaySign, text))
                    throw new ApiException(403, "NO_PERMISSION", "中转请求签名无效");
                if (!RelayAccess.Allowed(method, path))
                    throw new ApiException(403, "NO_PERMISSION", "网页版不开放此功能");
                // "relay" does not parse as an IP, so relayed requests never count as loopback and
                // are refused by RequireSensitive.
                remoteIp = "relay";
            }

            var pathParams = new Dictionary<string, string>();
            ApiHandler handler = _router.Match(method, path, pathParams);
            // An unknown route gives 404 before the token is looked at.
            if (handler == null) throw ApiException.NotFound("接口不存在: " + path);

            string token;
            headers.TryGetValue("x-auth-token", out token);
            var req = new ApiRequest(method, path, query, body, token, remoteIp, headers);
            foreach (var kv in pathParams) req.PathParams[kv.Key] = kv.Value;

            // 远端设备每次带有效会话的请求都刷新它的设备槽。
            if (!IsLoopback(remoteIp) && _ctx.Tokens.GetSession(token) != null)
                _ctx.DeviceSlots.Handle(DeviceSlots.KeyOf(remoteIp, req.Header("x-device-mc")), false, int.MaxValue);
            return handler(req, _ctx);
        }

        // ------------------------------------------------------------ 处理器共用

        /// <summary>
        /// 要求已登录，返回会话。本机服务令牌（宿主进程自己）视为系统管理员。
        /// </summary>
        public static TokenStore.Session RequireLogin(ApiRequest req, ApiContext ctx)
        {
            if (!ctx.Tokens.IsValidToken(req.Token))
                throw new ApiException(401, "UNAUTHORIZED", "请先登录");
            // A token that IsValidToken accepts but that has no session gets a synthetic admin
            // session named 系统 with an empty permission set.
            return ctx.Tokens.GetSession(req.Token)
                ?? new TokenStore.Session("系统", "admin", new HashSet<string>(), 0L);
        }

        /// <summary>要求具备其中任一权限；admin 角色全部放行。权限按角色当前配置实时判断。</summary>
        public static TokenStore.Session RequirePerm(ApiRequest req, ApiContext ctx, params string[] perms)
        {
            var s = RequireLogin(req, ctx);
            // Admin skips the table. Other roles trigger one query per permission, and the first
            // hit returns. An empty perms list always gives 403.
            if ("admin".Equals(s.Role)) return s;
            foreach (string p in perms)
                if (ctx.Db.Db().Scalar("SELECT 1 FROM role_permissions WHERE role = ? AND perm = ?", s.Role, p) != null)
                    return s;
            throw new ApiException(403, "NO_PERMISSION", "没有权限（" + string.Join("/", perms) + "）");
        }

        /// <summary>敏感操作（备份导出、恢复、清库）：须登录，只能在本机上做，并以当前账号的登录密码（currentPassword）复核。</summary>
        public static TokenStore.Session RequireSensitive(ApiRequest req, ApiContext ctx)
        {
            var s = RequireLogin(req, ctx);
            // Relayed requests fail here, because their RemoteIp is "relay".
            if (!IsLoopback(req.RemoteIp))
                throw new ApiException(403, "NO_PERMISSION", "该操作只能在主机本机上进行");
            // The body value takes precedence over the query parameter.
            string pwd = req.BodyString("currentPassword") ?? req.QueryParam("currentPassword");
            var rows = ctx.Db.Db().Query("SELECT password FROM users WHERE username = ?", s.Username);
            // A missing password, an unknown user and a wrong password all give the same message.
            if (string.IsNullOrEmpty(pwd) || rows.IsEmpty() || !Seeder.VerifyPassword(pwd, rows.First().GetString("password")))
                throw ApiException.BadRequest("登录密码不正确");
            return s;
        }

        /// <summary>当前操作人账号；未登录为空串（记日志时记作“系统”）。</summary>
        public static string OperatorOf(ApiRequest req, ApiContext ctx)
        {
            // The token is not validated here; an unknown token just yields "".
            var s = ctx.Tokens.GetSession(req.Token);
            return s == null ? "" : s.Username;
        }

        public static string ConfigGet(ApiContext ctx, string key, string def) { return Biz.Cfg(ctx, key, def); }

        public static void ConfigSet(ApiContext ctx, string key, string value) { Biz.SetCfg(ctx, key, value); }

        public static int ConfigGetInt(ApiContext ctx, string key, int def) { return Biz.CfgInt(ctx, key, def); }

        /// <summary>开关配置，缺省为开。</summary>
        public static bool ConfigGetSwitch(ApiContext ctx, string key) { return Biz.CfgSwitch(ctx, key, true); }

        public static void Audit(ApiContext ctx, string op, string action, string target, string detail)
        {
            OperationLog.Log(ctx.Db.Db(), op, action, target, detail);
        }

        public static bool HasBodyKey(ApiRequest req, string key) { return req.Body[key] != null; }

        public static LicenseService LicenseServiceOf(ApiContext ctx)
        {
            // A new service is built on each call over the database key-value store, so all state
            // lives in the store.
            return new LicenseService(new DbKvStore(ctx.Db), NowMs);
        }

        public static bool IsBuiltInRole(ApiContext ctx, string name)
        {
            // A role with no row gives null, which becomes 0 and so false.
            return Convert.ToInt64(ctx.Db.Db().Scalar("SELECT built_in FROM roles WHERE name = ?", name) ?? 0L) != 0L;
        }

        public static bool IsLoopback(string ip)
        {
            IPAddress a;
            // Null, "" and non-IP text such as "relay" all return false.
            return ip != null && IPAddress.TryParse(ip, out a) && IPAddress.IsLoopback(a);
        }

        public static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>权限项必须都在权限字典里。</summary>
        public static void ValidatePerms(IEnumerable<string> perms)
        {
            // The first unknown permission throws, and an empty sequence passes.
            foreach (string p in perms)
                if (!PermissionPoints.All.Contains(p)) throw ApiException.BadRequest("未知权限: " + p);
        }
    }
}
