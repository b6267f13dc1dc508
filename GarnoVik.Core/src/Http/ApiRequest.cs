/*
 * Holds one incoming API call. The constructors normalise missing parts to empty values, so
 * lookups never hit a null map. Typed readers pull body fields by key and fall back to a
 * caller-supplied default when a field is missing or JSON null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core
{
    /// <summary>
    /// 一次 API 请求：方法、路径、查询参数、JSON 请求体、令牌、来源 IP 与请求头。
    /// 路径参数由路由匹配时填入 PathParams。
    /// </summary>
    public sealed class ApiRequest
    {
        public ApiRequest(string method, string path, IDictionary<string, string> queryParams, JObject body, string token)
            : this(method, path, queryParams, body, token, null, null)
        {
        }

        public ApiRequest(string method, string path, IDictionary<string, string> queryParams, JObject body, string token,
                          string remoteIp)
            : this(method, path, queryParams, body, token, remoteIp, null)
        {
        }

        public ApiRequest(string method, string path, IDictionary<string, string> queryParams, JObject body, string token,
                          string remoteIp, IDictionary<string, string> headers)
        {
            Method = method;
            Path = path;
            // A null query map or body becomes empty, so QueryParam and the Body readers need no
            // null checks.
            QueryParams = queryParams ?? new Dictionary<string, string>();
            Body = body ?? new JObject();
            Token = token;
            RemoteIp = remoteIp ?? "";
            // Headers are copied into a new case-insensitive dictionary, so later changes to the
            // caller's map are not seen. Query and path maps keep their own comparers.
            Headers = headers == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        }

        public string Method { get; }
        public string Path { get; }
        public IDictionary<string, string> QueryParams { get; }
        public IDictionary<string, string> PathParams { get; } = new Dictionary<string, string>();
        public JObject Body { get; }
        public string Token { get; }
        public string RemoteIp { get; }
        public IDictionary<string, string> Headers { get; }

        public string Header(string name) { return Lookup(Headers, name); }

        public string QueryParam(string name) { return Lookup(QueryParams, name); }

        public string PathParam(string name) { return Lookup(PathParams, name); }

        private static string Lookup(IDictionary<string, string> map, string name)
        {
            string v;
            // A null name returns null instead of throwing.
            return name != null && map.TryGetValue(name, out v) ? v : null;
        }

        /// <summary>请求体字段转文本；缺失或 null 返回 null。</summary>
        public string BodyString(string key)
        {
            JToken t = Body[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            // Scalars are converted in invariant culture (12.5 gives "12.5"); objects and arrays
            // come back as compact JSON text.
            return t is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : t.ToString(Formatting.None);
        }

        public string BodyString(string key, string def) { return BodyString(key) ?? def; }

        public long BodyLong(string key, long def)
        {
            JToken t = Body[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            if (t.Type == JTokenType.Integer) return t.Value<long>();
            // Floats are truncated toward zero, so 3.9 gives 3 and -3.9 gives -3. Strings are
            // trimmed and parsed, so " 42 " gives 42, while "4.2" fails to parse and returns def.
            if (t.Type == JTokenType.Float) return (long)t.Value<double>();
            long l;
            return long.TryParse(t.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? l : def;
        }

        public double BodyDouble(string key, double def) { return Domain.Biz.JNum(Body, key, def); }

        /// <summary>布尔字段：JSON 布尔、非零整数、"1"/"true" 为真；缺失返回 def。</summary>
        public bool BodyBool(string key, bool def)
        {
            JToken t = Body[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            if (t.Type == JTokenType.Boolean) return t.Value<bool>();
            if (t.Type == JTokenType.Integer) return t.Value<long>() != 0L;
            string s = t.ToString().Trim();
            if (s.Length == 0) return def;
            // Any other non-blank string, such as "yes" or "0", gives false rather than def.
            return "1".Equals(s) || "true".Equals(s, StringComparison.OrdinalIgnoreCase);
        }
    }
}
