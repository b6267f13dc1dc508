/*
 * Keeps login sessions in a concurrent map keyed by random tokens and mirrors them to a JSON file
 * after each creation or revocation. The constructor reloads that file, so sessions survive a
 * restart, and entries older than seven days are dropped. A separate service token is created on
 * each construction and never written to the file; IsValidToken accepts it too. Login failures are
 * counted per key inside a time window: LoginBlocked reports a lockout, and RecordFail and
 * RecordSuccess update the count. All timing uses the injected millisecond clock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Http
{
    /// <summary>服务端会话令牌和登录失败计数，线程安全。服务重启后会话仍有效。</summary>
    public class TokenStore
    {
        /// <summary>
        /// This is 604,800,000 ms. Only Load and Persist check it: Load drops older sessions from
        /// memory, and Persist leaves them out of the file.
        /// </summary>
        public const long SessionMaxAgeMs = 7L * 24 * 3600 * 1000;
        private const int MaxLoginFails = 5;
        private const long LoginLockMs = 60000;

        private readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();
        /// <summary>
        /// Each value is {failure count, time of last failure in clock milliseconds}.
        /// </summary>
        private readonly ConcurrentDictionary<string, long[]> _loginFails = new ConcurrentDictionary<string, long[]>();
        private readonly string _serviceToken;
        /// <summary>
        /// A null path turns off both loading and saving.
        /// </summary>
        private readonly string _storeFile;
        private readonly Func<long> _clock;
        /// <summary>
        /// Serializes file writes, so concurrent Persist calls do not interleave on the temp file.
        /// </summary>
        private readonly object _persistLock = new object();

        public TokenStore(string storeFile, Func<long> clock)
        {
            _storeFile = storeFile;
            // The default clock is UTC Unix milliseconds, the same unit as the loginAt values in
            // the file.
            _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            _serviceToken = Guid.NewGuid().ToString("N");
            // Load runs last, so _clock is already set when expiry is checked.
            Load();
        }

        public string ServiceToken { get { return _serviceToken; } }

        public bool LoginBlocked(string key)
        {
            long[] v;
            // A key is blocked only while it has at least five failures and the last one is under
            // 60 seconds old. After that the entry stays but no longer blocks.
            return _loginFails.TryGetValue(key, out v) && v[0] >= MaxLoginFails
                && _clock() - v[1] < LoginLockMs;
        }

        public void RecordFail(string key)
        {
            long now = _clock();
            long[] v;
            // A failure 60 seconds or more after the previous one starts a new count, so widely
            // spaced failures never reach the limit.
            if (!_loginFails.TryGetValue(key, out v) || now - v[1] >= LoginLockMs)
            {
                v = new long[] { 0L, now };
                _loginFails[key] = v;
            }
            v[0] += 1;
            // Each failure moves the window, so the fifth failure blocks for 60 seconds from
            // itself, and any later RecordFail inside that time extends the block.
            v[1] = now;
        }

        public void RecordSuccess(string key)
        {
            long[] v;
            // A successful login clears the count entirely.
            _loginFails.TryRemove(key, out v);
        }

        public bool IsValidToken(string token)
        {
            if (token == null) return false;
            // The service token passes without a session entry. Session tokens are checked only
            // for presence, not for age.
            if (_serviceToken.Equals(token)) return true;
            return _sessions.ContainsKey(token);
        }

        public Session GetSession(string token)
        {
            if (token == null) return null;
            Session s;
            _sessions.TryGetValue(token, out s);
            return s;
        }

        public string CreateSession(string username, string role, ISet<string> permissions)
        {
            string token = Guid.NewGuid().ToString("N");
            // The token is persisted straight away so it survives a restart. If the write fails,
            // the error is swallowed and the token still works in memory.
            _sessions[token] = new Session(username, role, permissions, _clock());
            Persist();
            return token;
        }

        public void Revoke(string token)
        {
            if (token == null) return;
            Session removed;
            // The file is written only when a session was actually removed.
            if (_sessions.TryRemove(token, out removed)) Persist();
        }

        /// <summary>踢下线某账号的全部会话，返回被撤销的数量。</summary>
        public int RevokeUser(string username)
        {
            if (string.IsNullOrEmpty(username)) return 0;
            int n = 0;
            // ConcurrentDictionary allows removal while it is being enumerated.
            foreach (KeyValuePair<string, Session> kv in _sessions)
            {
                if (!username.Equals(kv.Value.Username)) continue;
                Session removed;
                if (_sessions.TryRemove(kv.Key, out removed)) n++;
            }
            // One write covers all the removals.
            if (n > 0) Persist();
            return n;
        }

        private void Load()
        {
            if (_storeFile == null || !File.Exists(_storeFile)) return;
            string text;
            // An unreadable file is ignored and the store starts empty.
            try { text = File.ReadAllText(_storeFile, Utf8NoBom); }
            catch (Exception) { return; }
            bool cleaned = false;
            try
            {
                // Any parse or conversion error below clears the sessions already loaded, so a
                // partly bad file yields no sessions and stays on disk until the next Persist.
                JObject doc = JObject.Parse(text);
                JArray arr = doc.Value<JArray>("sessions");
                if (arr == null) arr = new JArray();
                long now = _clock();
                foreach (JObject item in arr)
                {
                    string token = item.Value<string>("token") ?? "";
                    if (token.Length == 0) continue;
                    // A missing loginAt counts as 0, which under the default clock is always older
                    // than seven days, so that item is dropped.
                    long loginAt = item.Value<long?>("loginAt") ?? 0L;
                    if (now - loginAt > SessionMaxAgeMs) { cleaned = true; continue; }
                    HashSet<string> perms = new HashSet<string>();
                    JArray pArr = item.Value<JArray>("permissions");
                    if (pArr != null)
                    {
                        foreach (JToken p in pArr) perms.Add(p.ToString());
                    }
                    _sessions[token] = new Session(
                        item.Value<string>("username") ?? "",
                        item.Value<string>("role") ?? "",
                        perms, loginAt);
                }
            }
            catch (Exception) { _sessions.Clear(); return; }
            // The file is rewritten only when expired items were dropped.
            if (cleaned) Persist();
        }

        private void Persist()
        {
            if (_storeFile == null) return;
            lock (_persistLock)
            {
                long now = _clock();
                JArray arr = new JArray();
                foreach (KeyValuePair<string, Session> kv in _sessions)
                {
                    Session s = kv.Value;
                    // Expired sessions are left out of the file but stay in memory.
                    if (now - s.LoginAt > SessionMaxAgeMs) continue;
                    JObject item = new JObject();
                    item["token"] = kv.Key;
                    item["username"] = s.Username;
                    item["role"] = s.Role;
                    item["loginAt"] = s.LoginAt;
                    JArray perms = new JArray();
                    if (s.Permissions != null)
                    {
                        foreach (string p in s.Permissions) perms.Add(p);
                    }
                    item["permissions"] = perms;
                    arr.Add(item);
                }
                JObject doc = new JObject();
                doc["sessions"] = arr;
                try
                {
                    // Writing to a .tmp sibling first means a failed write leaves the old file
                    // intact.
                    string tmp = _storeFile + ".tmp";
                    File.WriteAllText(tmp, doc.ToString(Formatting.None), Utf8NoBom);
                    // The delete is needed because the two-argument File.Move throws when the
                    // target already exists.
                    if (File.Exists(_storeFile)) File.Delete(_storeFile);
                    File.Move(tmp, _storeFile);
                }
                catch (Exception) { /* 会话丢失 = 重新登录，不影响业务数据 */ }
            }
        }

        /// <summary>
        /// Uses UTF-8 without a byte order mark for the store file.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Immutable record of who logged in, with which role and permissions, and when in clock
        /// milliseconds. Persist writes all four fields and Load rebuilds them.
        /// </summary>
        public sealed class Session
        {
            public string Username { get; }
            public string Role { get; }
            public ISet<string> Permissions { get; }
            public long LoginAt { get; }
            public Session(string username, string role, ISet<string> permissions, long loginAt)
            {
                Username = username; Role = role; Permissions = permissions; LoginAt = loginAt;
            }
        }
    }
}
