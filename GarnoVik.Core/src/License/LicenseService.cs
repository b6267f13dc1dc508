/*
 * Keeps the local license state in a key-value store and turns it into status snapshots. It also
 * forwards license calls over HTTP to a local license service and to a remote registration server.
 * The store holds the trial start time, the largest clock reading seen so far, device fingerprint
 * parts, and the last accepted code plus shop details. Status() re-derives everything on every
 * call from the stored code: LicenseCodec.Verify checks its RSA signature and parses the payload,
 * the machine code must match, and the expiry must hold. If no stored license applies, the trial
 * window decides. HttpLicenseRepository wraps every non-OK reply in a LicenseException, and
 * reaching the remote server goes through one ApiClient that is cached per base address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using GarnoVik.Core.App;

namespace GarnoVik.Core.License
{
    // =======================================================================
    //  授权相关 HTTP 接口 + 注册机接口。
    //  本机授权相关走本机授权服务（顺带把状态写进授权库）；
    //  申请/查询/重置/反馈直连注册机（HttpClient → ILicenseRepository）。
    // =======================================================================

    /// <summary>授权相关的可预期错误 —— Message 直接给对话框显示，要写清「该怎么办」。</summary>
    public class LicenseException : Exception
    {
        /// <summary>
        /// The message is shown to the user as is, so callers should phrase it as an instruction.
        /// </summary>
        public LicenseException(string message) : base(message) { }

        public LicenseException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>授权状态扩展方法（Usable）。</summary>
    public static class LicenseStatusExtensions
    {
        /// <summary>是否可使用（TRIAL / LICENSED 视为可用）。</summary>
        public static bool Usable(this LicenseStatus status)
        {
            // REVOKED, TRIAL_EXPIRED and LICENSED_EXPIRED all count as unusable here, so any
            // status other than these two blocks use.
            return status == LicenseStatus.TRIAL || status == LicenseStatus.LICENSED;
        }
    }

    /// <summary>本机授权状态快照（纯数据）。</summary>
    public class LicenseSnapshot
    {
        public LicenseStatus Status;
        public string MachineCode = "";
        public string ShopName = "";
        public string Phone = "";
        public string AppliedAt = "";
        /// <summary>
        /// Only the trial branch of LicenseService.Status sets this; every licensed, expired or
        /// revoked snapshot leaves it at 0.
        /// </summary>
        public int TrialDaysLeft;
        public int UsedDays;
        public bool Perpetual;
        public string ExpireAt = "";
        public int MaxDevices = 1;     // 授权名额（dev）
        public int SiteDevices = 1;    // 站点台数（sub）
        public string Message = "";

        /// <summary>
        /// Delegates to the enum extension so the snapshot and a bare status agree on what counts
        /// as usable.
        /// </summary>
        public bool Usable() { return Status.Usable(); }
    }

    /// <summary>授权状态机（本机）。</summary>
    public class LicenseService
    {
        /// <summary>
        /// Multiplied by DayMs, which is a long, so the trial length is computed in 64-bit: 30 ×
        /// 86,400,000 = 2,592,000,000 ms, which would not fit in an int.
        /// </summary>
        public const int TrialDays = 30;

        /// <summary>
        /// 24 × 60 × 60 × 1000 milliseconds; the clock and every stored time are compared in these
        /// units.
        /// </summary>
        private const long DayMs = 86400000L;

        /// <summary>
        /// These keys name entries in the shared key-value store, and Get/Put below expose the same
        /// entries to callers by key.
        /// </summary>
        public const string KDeviceParts = "license_device_parts";
        public const string KFirstRun = "license_first_run_at";
        public const string KMaxSeen = "license_max_seen_at";
        public const string KCode = "license_code";
        public const string KKind = "license_kind";
        public const string KExpire = "license_expire_at";
        public const string KShop = "license_shop_name";
        public const string KPhone = "license_phone";
        public const string KRevoked = "license_revoked";
        public const string KApplied = "license_apply_at";

        private readonly IKvStore _kv;
        /// <summary>
        /// Treated as Unix epoch milliseconds, because its readings are compared directly with
        /// EndOfDay and ParseDateTime results.
        /// </summary>
        private readonly Func<long> _clock;
        /// <summary>
        /// Base64 of a DER SubjectPublicKeyInfo; it is only decoded inside LicenseCodec on each
        /// Verify call.
        /// </summary>
        private readonly string _publicKeyB64;

        /// <summary>构造（使用默认公钥）。</summary>
        public LicenseService(IKvStore kv, Func<long> clock)
            : this(kv, clock, "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1fkkWyXWqVdGt6iik60eIhasM+00plv6tW/xWMa8QXK1efL1aDYwKpuKUsUWaekLrGdrMEncHom5Wq215hdV1xrwleAKDPWOgTwdA8B2+FmkWkJQfpmSnyAuQtpUecM16MAZcLd+Ec7ljlg3od+6DAoGrFE85A31JBngJhZQ7LpHXIADxgQhylxR1swlkSWRstNzPfyg9+mtB0FEj0PCq0Z32WxNeLTsAW8GOoj9JTUvsBQnbEVxrw8pOeyq50upzPYxmvKf3HZOowMBzz9nyDLnnYQPavoIJeP1i7u0bAAYULcmk/NycOiuFkKdDu2PDJtpC7URH8dRKbP+1ve87QIDAQAB")
        {
        }

        /// <summary>构造（自定义公钥）。</summary>
        public LicenseService(IKvStore kv, Func<long> clock, string publicKeyB64)
        {
            _kv = kv;
            _clock = clock;
            _publicKeyB64 = publicKeyB64;
        }

        /// <summary>首次运行时把「今天」记成试用期起点；原有值不动。</summary>
        public void EnsureInitialized()
        {
            // The clock is read once, so KFirstRun and KMaxSeen start from the same instant on a
            // fresh store.
            long now = _clock();
            if (IsBlank(_kv.Get(KFirstRun)))
            {
                _kv.Put(KFirstRun, now.ToString(CultureInfo.InvariantCulture));
            }
            if (IsBlank(_kv.Get(KMaxSeen)))
            {
                // KMaxSeen is seeded from the stored first-run value rather than from now, so an
                // existing first-run entry with a blank max-seen is kept consistent with it.
                _kv.Put(KMaxSeen, _kv.Get(KFirstRun));
            }
        }

        /// <summary>设备指纹只在尚未记录时写入。</summary>
        public void EnsureDeviceParts(string parts)
        {
            EnsureInitialized();
            // Written only once: a later call with different parts leaves the stored fingerprint,
            // and so the machine code, unchanged.
            if (IsBlank(_kv.Get(KDeviceParts)) && !IsBlank(parts))
            {
                _kv.Put(KDeviceParts, parts);
            }
        }

        /// <summary>本机机器码 = MachineCode.Of(devParts)</summary>
        public string MachineCode()
        {
            EnsureInitialized();
            // The machine code is derived from the stored fingerprint on every call, so it stays
            // stable as long as KDeviceParts is not rewritten through Put.
            return GarnoVik.Core.License.MachineCode.Of(_kv.Get(KDeviceParts));
        }

        /// <summary>有效时间：只增不减（把时钟往回调不会让授权/试用重新生效）。</summary>
        public long EffectiveNow()
        {
            long now = _clock();
            // A missing or unparsable value reads as 0, so the first call stores the current clock
            // reading.
            long maxSeen = LongValue(_kv.Get(KMaxSeen), 0L);
            if (now > maxSeen)
            {
                // Every call that sees a later time persists it. If the clock is set back, for
                // example from 1,000 to 400, this method keeps returning 1,000 until the real
                // clock passes it.
                _kv.Put(KMaxSeen, now.ToString(CultureInfo.InvariantCulture));
                return now;
            }
            return maxSeen;
        }

        /// <summary>当前状态快照。</summary>
        public LicenseSnapshot Status()
        {
            EnsureInitialized();
            // Uses the monotonic time, so turning the system clock back cannot shorten the elapsed
            // trial or un-expire a license.
            long now = EffectiveNow();
            var snap = new LicenseSnapshot();
            snap.MachineCode = MachineCode();
            snap.ShopName = Nz(_kv.Get(KShop));
            snap.Phone = Nz(_kv.Get(KPhone));
            snap.AppliedAt = Nz(_kv.Get(KApplied));
            // If the first-run entry is unreadable, now is used, so elapsed time counts as 0.
            long first = LongValue(_kv.Get(KFirstRun), now);
            // Integer division floors: 2.5 days elapsed (216,000,000 ms) gives UsedDays 2.
            snap.UsedDays = (int)Math.Max(0, (now - first) / DayMs);

            // The revoked flag is checked before the code and wins even over a valid perpetual
            // license. Only Activate resets it to "0".
            if (IsTrue(_kv.Get(KRevoked)))
            {
                snap.Status = LicenseStatus.REVOKED;
                snap.Message = "授权已被服务商终止，请联系服务商恢复";
                return snap;
            }

            string code = _kv.Get(KCode);
            // Collects why the stored code was rejected; the trial message below gets it as a
            // prefix instead of hiding it.
            string codeProblem = "";
            if (!IsBlank(code))
            {
                LicensePayload pl = null;
                try
                {
                    // Failures are caught here, so a corrupt stored code downgrades to trial
                    // evaluation instead of throwing out of Status.
                    pl = LicenseCodec.Verify(code, _publicKeyB64);
                }
                catch (LicenseException e)
                {
                    codeProblem = e.Message;
                }
                // A verified payload that is not a LICENSE (for example a reset code) falls
                // through to the trial logic without setting codeProblem.
                if (pl != null && pl.IsLicense())
                {
                    if (!GarnoVik.Core.License.MachineCode.Same(pl.Mc, snap.MachineCode))
                    {
                        codeProblem = "授权码与本机机器码不匹配";
                    }
                    else if (pl.IsPerpetual())
                    {
                        snap.Status = LicenseStatus.LICENSED;
                        snap.Perpetual = true;
                        // The payload clamps out-of-range counts to 1: Dev 0 or 1000 becomes 1,
                        // while Dev 5 stays 5; the same rule applies to SiteDevices.
                        snap.MaxDevices = pl.MaxDevices();
                        snap.SiteDevices = pl.SiteDevices();
                        snap.Message = "已授权 · 永久使用 · 站点数 " + pl.SiteDevices() + " 台";
                        return snap; // 永久授权不过期
                    }
                    else
                    {
                        // The expiry date counts through 23:59:59 local time of that day; an
                        // unparsable date comes back as -1 and fails the check below.
                        long exp = EndOfDay(pl.Exp);
                        if (exp <= 0)
                        {
                            codeProblem = "授权码到期日无效";
                        }
                        else if (now <= exp)
                        {
                            snap.Status = LicenseStatus.LICENSED;
                            snap.ExpireAt = Nz(pl.Exp);
                            snap.MaxDevices = pl.MaxDevices();
                            snap.SiteDevices = pl.SiteDevices();
                            snap.Message = "已授权 · 有效期至 " + pl.Exp + " · 站点数 " + pl.SiteDevices() + " 台";
                            return snap;
                        }
                        else
                        {
                            // A license that has run out returns here and does not fall back to
                            // any trial time that may remain.
                            snap.Status = LicenseStatus.LICENSED_EXPIRED;
                            snap.ExpireAt = Nz(pl.Exp);
                            snap.Message = "授权已于 " + pl.Exp + " 到期，请联系服务商续期";
                            return snap;
                        }
                    }
                }
            }

            // Reached when there is no stored code, or when the code was rejected, not a license,
            // or bound to another machine.
            long trialMs = TrialDays * DayMs;
            long elapsed = now - first;
            // The full-width bar separates the code problem from the trial text in a single
            // message line.
            string prefix = codeProblem.Length == 0 ? "" : (codeProblem + "｜");
            if (elapsed >= trialMs)
            {
                snap.Status = LicenseStatus.TRIAL_EXPIRED;
                snap.TrialDaysLeft = 0;
                snap.Message = prefix + "试用期（" + TrialDays + " 天）已结束，请注册后继续使用";
            }
            else
            {
                snap.Status = LicenseStatus.TRIAL;
                // Rounds up partial days: with 29.2 days elapsed, 0.8 day remains and the result
                // shows 1 day left. It reaches 0 only when the branch above applies.
                snap.TrialDaysLeft = (int)Math.Ceiling((trialMs - elapsed) / 86400000.0);
                snap.Message = prefix + "试用期剩余 " + snap.TrialDaysLeft + " 天";
            }
            return snap;
        }

        /// <summary>激活授权码。成功后返回新状态；失败抛 LicenseException（原授权不受影响）。</summary>
        public LicenseSnapshot Activate(string code)
        {
            EnsureInitialized();
            // Verify throws on a bad format, a bad signature or bad JSON, and every check here
            // runs before any write. A rejected code therefore leaves the previously stored
            // license untouched.
            LicensePayload pl = LicenseCodec.Verify(code, _publicKeyB64);
            if (!pl.IsLicense()) throw new LicenseException("这是密码重置码，不是授权码");
            string mine = MachineCode();
            if (!GarnoVik.Core.License.MachineCode.Same(pl.Mc, mine))
            {
                throw new LicenseException("授权码与本机机器码不匹配（本机：" + mine + "）");
            }
            if (!pl.IsPerpetual())
            {
                long exp = EndOfDay(pl.Exp);
                if (exp <= 0) throw new LicenseException("授权码到期日无效，请联系服务商");
                // Uses EffectiveNow, so an expired code cannot be activated by turning the clock
                // back.
                if (EffectiveNow() > exp) throw new LicenseException("授权码已于 " + pl.Exp + " 到期，请联系服务商续期");
            }
            // Stored with whitespace removed, so later Verify calls in Status see exactly the
            // verified text.
            _kv.Put(KCode, LicenseCodec.Clean(code));
            _kv.Put(KKind, pl.IsPerpetual() ? "PERPETUAL" : "DATED");
            _kv.Put(KExpire, Nz(pl.Exp));
            // Blank shop or phone fields in the payload keep the values already saved by
            // SaveShopInfo.
            if (!IsBlank(pl.Shop)) _kv.Put(KShop, pl.Shop);
            if (!IsBlank(pl.Phone)) _kv.Put(KPhone, pl.Phone);
            // Activation clears a local revocation, so a fresh code recovers a machine that was
            // previously marked revoked.
            _kv.Put(KRevoked, "0");
            // Returns the recomputed snapshot, which reads only KCode and not the KKind/KExpire
            // entries just written.
            return Status();
        }

        /// <summary>用注册机给的时间对齐试用期起点。只在「注册机时间更早」时才动。</summary>
        public bool AlignTrialStart(long serverFirstSeenMs)
        {
            // Zero or negative server times are ignored and the method reports no change.
            if (serverFirstSeenMs <= 0) return false;
            EnsureInitialized();
            // An unreadable stored start becomes long.MaxValue, so any positive server time
            // replaces it.
            long current = LongValue(_kv.Get(KFirstRun), long.MaxValue);
            // Only moves the start earlier. With a stored value of 1,000, a server value of 800 is
            // written and returns true, while 1,200 returns false. KMaxSeen is not touched.
            if (serverFirstSeenMs >= current) return false;
            _kv.Put(KFirstRun, serverFirstSeenMs.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>校验一张密码重置码。</summary>
        public void VerifyResetCode(string code)
        {
            EnsureInitialized();
            LicensePayload pl = LicenseCodec.Verify(code, _publicKeyB64);
            if (!pl.IsReset()) throw new LicenseException("这不是密码重置码");
            string mine = MachineCode();
            if (!GarnoVik.Core.License.MachineCode.Same(pl.Mc, mine))
            {
                throw new LicenseException("重置码与本机机器码不匹配，请重新申请（本机：" + mine + "）");
            }
            // Unlike a license expiry, a reset code carries a full date-time, which is parsed to
            // the exact instant rather than end of day.
            long exp = ParseDateTime(pl.Exp);
            if (exp <= 0) throw new LicenseException("重置码缺少有效期，请联系服务商重新生成");
            // Returns silently on success; every rejection is a LicenseException whose message
            // tells the user what to do next.
            if (EffectiveNow() > exp) throw new LicenseException("重置码已过期，请重新申请");
        }

        /// <summary>记一下注册机说的客户名 / 电话，供「关于」显示。</summary>
        public void SaveShopInfo(string shopName, string phone)
        {
            // Blank arguments leave the stored value as it was; non-blank ones are trimmed before
            // saving.
            if (!IsBlank(shopName)) _kv.Put(KShop, shopName.Trim());
            if (!IsBlank(phone)) _kv.Put(KPhone, phone.Trim());
        }

        /// <summary>记一下「已向注册机申请过」。</summary>
        public void MarkApplied()
        {
            // Records the raw clock time, not EffectiveNow, in the local ISO form produced by
            // IsoNow.
            _kv.Put(KApplied, IsoNow(_clock()));
        }

        /// <summary>本地记一下「被终止了」（注册机不通时的兜底）。</summary>
        public void MarkRevoked(string reason)
        {
            // Writes "1", which IsTrue recognises, so the next Status call returns REVOKED until
            // Activate writes "0".
            _kv.Put(KRevoked, "1");
        }

        /// <summary>取一个具体的授权库配置项。</summary>
        public string Get(string key)
        {
            return _kv.Get(key);
        }

        /// <summary>写一个授权库配置项。</summary>
        public void Put(string key, string value)
        {
            _kv.Put(key, value);
        }

        /// <summary>当前生效的「站点数量」（激活授权码里的 sub）；未激活返回 0。</summary>
        public int SiteDevicesNow()
        {
            // Needs only a stored code that verifies, is a LICENSE and matches this machine;
            // expiry and the revoked flag are not consulted here.
            string code = _kv.Get(KCode);
            if (IsBlank(code)) return 0;
            try
            {
                LicensePayload pl = LicenseCodec.Verify(code, _publicKeyB64);
                if (pl.IsLicense() && GarnoVik.Core.License.MachineCode.Same(pl.Mc, MachineCode()))
                    return pl.SiteDevices();
            }
            catch (LicenseException)
            {
            }
            // Also reached when verification throws, so callers get 0 for both "not activated" and
            // "code no longer valid".
            return 0;
        }

        // ------------------------------------------------------------ 日期工具

        /// <summary>到期日 = 这一天的 23:59:59（本地时区），返回 epoch 毫秒；解析失败返回 -1。</summary>
        public static long EndOfDay(string date)
        {
            try
            {
                // The date must be exactly yyyy-MM-dd after trimming; null is treated as empty
                // and, like any parse failure, lands in the catch below.
                DateTime d = DateTime.ParseExact(Nz(date).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var dt = new DateTime(d.Year, d.Month, d.Day, 23, 59, 59, DateTimeKind.Local);
                // DateTimeOffset over a Local kind applies the machine's current time-zone offset
                // for that date.
                var dto = new DateTimeOffset(dt);
                return dto.ToUnixTimeMilliseconds();
            }
            catch (Exception)
            {
                // Callers test for <= 0, so this sentinel is always read as an invalid expiry.
                return -1;
            }
        }

        /// <summary>注册机下发的 yyyy-MM-dd[T]HH:mm:ss 解析成 epoch 毫秒（本地时区）；空/格式不对返回 -1。</summary>
        public static long ParseDateTime(string text)
        {
            DateTime dt;
            // Tries the formats in IsoDateTimeFormats in order; a trailing time-zone marker or a
            // space instead of T does not match any of them.
            if (DateTime.TryParseExact(
                Nz(text).Trim(),
                IsoDateTimeFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out dt))
            {
                // The parsed value is taken as local wall-clock time before conversion to epoch
                // milliseconds.
                var dto = new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Local));
                return dto.ToUnixTimeMilliseconds();
            }
            return -1;
        }

        /// <summary>yyyy-MM-dd'T'HH:mm:ss（按本地时区，带毫秒时再跟一个 .xxx）。</summary>
        public static string IsoNow(long millis)
        {
            // Converts epoch milliseconds to local time through a UTC base, so the text matches
            // what ParseDateTime would read back.
            var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(millis).ToLocalTime();
            string baseStr = dt.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            if (dt.Millisecond == 0) return baseStr;
            // Trailing zeros of the millisecond part are dropped: 120 ms gives ".12", while 5 ms
            // stays ".005".
            string frac = dt.Millisecond.ToString("000", CultureInfo.InvariantCulture).TrimEnd('0');
            return baseStr + "." + frac;
        }

        private static string Nz(string s) { return s ?? ""; }

        private static bool IsBlank(string s)
        {
            // Whitespace-only values count as blank, the same as null or empty.
            return s == null || s.Trim().Length == 0;
        }

        private static bool IsTrue(string s)
        {
            // "1" must match exactly, while "true" is trimmed and case-insensitive: " 1 " is false
            // but " TRUE " is true.
            return "1".Equals(s) || "true".Equals(Nz(s).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static long LongValue(string s, long def)
        {
            long v;
            // Only plain integers parse; blank, decimal or non-numeric text returns the default
            // given by the caller.
            if (!long.TryParse(Nz(s).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                return def;
            return v;
        }

        /// <summary>
        /// FFFFFFF makes the fraction optional, accepting up to seven digits; the last format
        /// accepts text without seconds.
        /// </summary>
        private static readonly string[] IsoDateTimeFormats = new[]
        {
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF",
            "yyyy-MM-dd'T'HH:mm:ss",
            "yyyy-MM-dd'T'HH:mm"
        };
    }

    /// <summary>授权信息（GET /api/license/status 的 data，本机授权服务的结果）。</summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Defaults apply when a field is absent, so an empty reply reads as a usable trial.
        /// </summary>
        public string Status = "TRIAL";            // TRIAL / TRIAL_EXPIRED / LICENSED / LICENSED_EXPIRED / REVOKED
        public bool Usable = true;
        public int TrialDaysLeft;
        public int UsedDays;
        public bool Perpetual;
        public string MachineCode = "";
        public string ShopName = "";
        public string DisplayName = "";
        public string Phone = "";
        public string AppliedAt = "";              // 已向注册机申请的时间（空=未申请）
        public string ExpireAt = "";
        public string Message = "";
        public string ServerUrl = "";
        public int SiteDevices;                    // 同一地址允许同时在线台数（0 = 未激活）

        /// <summary>
        /// Whitespace-only text counts as not applied.
        /// </summary>
        public bool Applied() { return !string.IsNullOrWhiteSpace(AppliedAt); }

        /// <summary>
        /// The match is exact and case-sensitive; LICENSED_EXPIRED does not count.
        /// </summary>
        public bool Licensed() { return "LICENSED".Equals(Status); }

        /// <summary>从 JObject 解析。</summary>
        public static LicenseInfo From(Newtonsoft.Json.Linq.JObject o)
        {
            var x = new LicenseInfo();
            // A null object, which LocalData returns when the reply has no object data, yields an
            // instance with all defaults.
            if (o == null) return x;
            x.Status = LicenseJson.Str(o, "status", "TRIAL");
            x.Usable = LicenseJson.Bool(o, "usable", true);
            x.MachineCode = LicenseJson.Str(o, "machineCode", "");
            x.ShopName = LicenseJson.Str(o, "shopName", "");
            // Must come after ShopName is read, because a missing displayName falls back to it.
            x.DisplayName = LicenseJson.Str(o, "displayName", x.ShopName);
            x.Phone = LicenseJson.Str(o, "phone", "");
            x.AppliedAt = LicenseJson.Str(o, "appliedAt", "");
            x.TrialDaysLeft = LicenseJson.Int(o, "trialDaysLeft", 0);
            x.UsedDays = LicenseJson.Int(o, "usedDays", 0);
            x.Perpetual = LicenseJson.Bool(o, "perpetual", false);
            x.ExpireAt = LicenseJson.Str(o, "expireAt", "");
            x.SiteDevices = LicenseJson.Int(o, "siteDevices", 0);
            x.Message = LicenseJson.Str(o, "message", "");
            x.ServerUrl = LicenseJson.Str(o, "serverUrl", "");
            return x;
        }
    }

    /// <summary>授权码载荷（短键）。</summary>
    public class LicensePayload
    {
        /// <summary>类型：LICENSE=激活授权 / RESET=密码重置码。</summary>
        [JsonProperty("t")]
        public string T;
        /// <summary>目标机器码。</summary>
        [JsonProperty("mc")]
        public string Mc;
        /// <summary>授权客户档案名。</summary>
        [JsonProperty("shop")]
        public string Shop;
        [JsonProperty("phone")]
        public string Phone;
        /// <summary>授权类型：DATED=有效期 / PERPETUAL=永久。</summary>
        [JsonProperty("kind")]
        public string Kind;
        /// <summary>到期日 yyyy-MM-dd；PERPETUAL 没有。</summary>
        [JsonProperty("exp")]
        public string Exp;
        /// <summary>签发时间。</summary>
        [JsonProperty("iat")]
        public string Iat;
        [JsonProperty("no")]
        public string No;
        /// <summary>这台设备/实例名额（默认 1）。</summary>
        [JsonProperty("dev")]
        public int Dev;
        /// <summary>同一地址允许同时在线台数（默认 1）。</summary>
        [JsonProperty("sub")]
        public int Sub;

        /// <summary>生效名额：无效/缺失按 1（老码兼容）。</summary>
        public int MaxDevices() { return Dev < 1 || Dev > 999 ? 1 : Dev; }

        /// <summary>生效站点数：无效/缺失按 1（老码兼容）。</summary>
        public int SiteDevices() { return Sub < 1 || Sub > 999 ? 1 : Sub; }

        /// <summary>是不是可激活的授权码（不是重置码）。</summary>
        public bool IsLicense() { return "LICENSE".Equals(T, StringComparison.OrdinalIgnoreCase); }

        /// <summary>是不是永久授权码。</summary>
        public bool IsPerpetual() { return "PERPETUAL".Equals(Kind, StringComparison.OrdinalIgnoreCase); }

        /// <summary>是不是密码重置码。</summary>
        public bool IsReset() { return "RESET".Equals(T, StringComparison.OrdinalIgnoreCase); }

        /// <summary>展示用的授权类型。</summary>
        public string KindText()
        {
            // Reset is checked first, so any non-reset payload whose kind is not PERPETUAL is
            // shown as a dated license.
            if (IsReset()) return "密码重置码";
            return IsPerpetual() ? "永久授权" : "有效期授权";
        }
    }

    /// <summary>
    /// Tolerant readers used for both local and remote replies; each returns the caller's default
    /// instead of throwing for a missing, null or mistyped field.
    /// </summary>
    internal static class LicenseJson
    {
        public static string Str(Newtonsoft.Json.Linq.JObject o, string key, string def)
        {
            var v = o == null ? null : o[key];
            if (v == null || v.Type == Newtonsoft.Json.Linq.JTokenType.Null) return def;
            // Non-string tokens are turned into their JSON text, so a number 5 reads as "5".
            return v.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)v : v.ToString();
        }

        public static int Int(Newtonsoft.Json.Linq.JObject o, string key, int def)
        {
            var v = o == null ? null : o[key];
            if (v == null || v.Type == Newtonsoft.Json.Linq.JTokenType.Null) return def;
            // Any token that cannot convert, such as an object or a non-numeric string, gives the
            // default.
            try { return v.ToObject<int>(); } catch { return def; }
        }

        public static bool Bool(Newtonsoft.Json.Linq.JObject o, string key, bool def)
        {
            var v = o == null ? null : o[key];
            if (v == null || v.Type == Newtonsoft.Json.Linq.JTokenType.Null) return def;
            // A conversion failure yields the default, as in Int.
            try { return v.ToObject<bool>(); } catch { return def; }
        }
    }

    /// <summary>授权相关的 HTTP 实现。</summary>
    public class HttpLicenseRepository : ILicenseRepository, IDisposable
    {
        /// <summary>注册机不通时的默认错误提示。</summary>
        public const string RemoteUnreachable = "无法连接注册机，请确认注册机已启动、地址正确且网络通畅";

        /// <summary>
        /// Supplied by the caller; Dispose below does not release it.
        /// </summary>
        private readonly ApiClient _local;
        /// <summary>
        /// Created lazily by Client and replaced when the server address changes.
        /// </summary>
        private ApiClient _remote;
        private string _remoteBase = "";

        /// <summary>构造。local 指向本机授权服务的连接。</summary>
        public HttpLicenseRepository(ApiClient local)
        {
            // Remote calls can work without a local connection, but every local method needs one,
            // so it is required up front.
            if (local == null) throw new ArgumentNullException("local");
            this._local = local;
        }

        // ------------------------------------------------------------ 本机

        /// <inheritdoc/>
        public LicenseInfo Status()
        {
            // A failed reply throws a LicenseException carrying the service's message, or a
            // generic one if the message is empty.
            return LicenseInfo.From(LocalData(_local.Get("/api/license/status")));
        }

        /// <inheritdoc/>
        public LicenseInfo Activate(string code)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            // Only the ends are trimmed here; inner whitespace is left for LicenseCodec.Clean to
            // strip.
            body["code"] = Trim(code);
            return LicenseInfo.From(LocalData(_local.Post("/api/license/activate", body)));
        }

        /// <inheritdoc/>
        public LicenseInfo AlignTrialStart(long serverFirstSeenMs)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            // Sent as a JSON number in epoch milliseconds, the same unit
            // LicenseService.AlignTrialStart expects.
            body["serverFirstSeenMs"] = serverFirstSeenMs;
            return LicenseInfo.From(LocalData(_local.Post("/api/license/align-trial", body)));
        }

        /// <inheritdoc/>
        public LicenseInfo SaveShopInfo(string shopName, string phone)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            body["shopName"] = Trim(shopName);
            body["phone"] = Trim(phone);
            return LicenseInfo.From(LocalData(_local.Post("/api/license/shop-info", body)));
        }

        /// <inheritdoc/>
        public LicenseInfo SetServerUrl(string serverUrl)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            body["serverUrl"] = Trim(serverUrl);
            return LicenseInfo.From(LocalData(_local.Post("/api/license/server-url", body)));
        }

        /// <inheritdoc/>
        public LicenseInfo RemoteRevoke(string machineCode, string reason)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            body["machineCode"] = Trim(machineCode);
            // Null becomes an empty string so the body always carries every field.
            body["reason"] = reason == null ? "" : reason;
            return LicenseInfo.From(LocalData(_local.Post("/api/license/remote-revoke", body)));
        }

        /// <inheritdoc/>
        public void ForceResetPassword(string username, string code, string newPassword)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            string u = Trim(username);
            // A blank or missing username is sent as admin.
            body["username"] = u.Length == 0 ? "admin" : u;
            body["code"] = Trim(code);
            body["newPassword"] = newPassword == null ? "" : newPassword;
            LocalData(_local.Post("/api/auth/force-reset-password", body));
        }

        // ---------------------------------------------------------- 注册机

        /// <inheritdoc/>
        public RemoteLicenseInfo Apply(string serverUrl, string shopName, string phone,
                                       string machineCode, string deviceInfo, string versionName)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            body["shopName"] = Trim(shopName);
            body["phone"] = Trim(phone);
            body["machineCode"] = Trim(machineCode);
            body["deviceInfo"] = deviceInfo == null ? "" : deviceInfo;
            body["versionName"] = versionName == null ? "" : versionName;
            // A fixed platform tag is added to every application so the server can tell which
            // client type applied.
            body["platform"] = "win";
            return RemoteLicenseInfo.From(PostRemote(serverUrl, "/api/license/apply", body));
        }

        /// <inheritdoc/>
        public RemoteLicenseInfo RemoteStatus(string serverUrl, string machineCode)
        {
            // The machine code is URL-escaped, so characters such as + or / survive the query
            // string.
            return RemoteLicenseInfo.From(GetRemote(serverUrl,
                "/api/license/status?machineCode=" + Uri.EscapeDataString(Trim(machineCode))));
        }

        /// <inheritdoc/>
        public string ResetRequest(string serverUrl, string shopName, string phone, string machineCode)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            body["shopName"] = Trim(shopName);
            body["phone"] = Trim(phone);
            body["machineCode"] = Trim(machineCode);
            // Returns the server's requestId, or an empty string if the reply has none.
            return LicenseJson.Str(PostRemote(serverUrl, "/api/license/reset-request", body), "requestId", "");
        }

        /// <inheritdoc/>
        public RemoteResetStatus QueryResetStatus(string serverUrl, string machineCode)
        {
            return RemoteResetStatus.From(GetRemote(serverUrl,
                "/api/license/reset-status?machineCode=" + Uri.EscapeDataString(Trim(machineCode))));
        }

        /// <inheritdoc/>
        public void ResetConfirm(string serverUrl, string machineCode, string resetCode)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            body["machineCode"] = Trim(machineCode);
            body["resetCode"] = Trim(resetCode);
            PostRemote(serverUrl, "/api/license/reset-confirm", body);
        }

        /// <inheritdoc/>
        public string SubmitFeedback(string serverUrl, string shopName, string phone,
                                     string machineCode, string text)
        {
            // Same as the overload below with no images.
            return SubmitFeedback(serverUrl, shopName, phone, machineCode, text, null);
        }

        /// <inheritdoc/>
        public string SubmitFeedback(string serverUrl, string shopName, string phone,
                                     string machineCode, string text, List<string> images)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            body["shop"] = Trim(shopName);
            body["phone"] = Trim(phone);
            body["machineCode"] = Trim(machineCode);
            body["source"] = "pc";
            body["text"] = Trim(text);
            // The images key is left out when there are none, rather than sent as an empty array.
            if (images != null && images.Count > 0)
            {
                Newtonsoft.Json.Linq.JArray arr = new Newtonsoft.Json.Linq.JArray();
                // Entries are added as strings exactly as given, without trimming or validation.
                foreach (var d in images) arr.Add(d);
                body["images"] = arr;
            }
            return LicenseJson.Str(PostRemote(serverUrl, "/api/feedback", body), "id", "");
        }

        /// <inheritdoc/>
        public List<RemoteFeedbackItem> MyFeedback(string serverUrl, string machineCode)
        {
            Newtonsoft.Json.Linq.JObject data = GetRemote(serverUrl,
                "/api/feedback/mine?machineCode=" + Uri.EscapeDataString(Trim(machineCode)));
            List<RemoteFeedbackItem> outList = new List<RemoteFeedbackItem>();
            // A missing or non-array items field yields an empty list instead of an error.
            Newtonsoft.Json.Linq.JArray arr = data != null && data["items"] is Newtonsoft.Json.Linq.JArray
                ? (Newtonsoft.Json.Linq.JArray)data["items"] : null;
            if (arr != null)
            {
                foreach (var t in arr)
                {
                    var e = t as Newtonsoft.Json.Linq.JObject;
                    // Array entries that are not JSON objects are skipped.
                    if (e != null) outList.Add(RemoteFeedbackItem.From(e));
                }
            }
            return outList;
        }

        /// <inheritdoc/>
        public void FeedbackSeen(string serverUrl, string machineCode)
        {
            Newtonsoft.Json.Linq.JObject body = new Newtonsoft.Json.Linq.JObject();
            body["machineCode"] = Trim(machineCode);
            PostRemote(serverUrl, "/api/feedback/seen", body);
        }

        // ------------------------------------------------------------ 工具

        private static Newtonsoft.Json.Linq.JObject LocalData(ApiResult r)
        {
            // A non-OK result becomes a LicenseException; a successful reply whose data is not an
            // object gives null.
            if (!r.Ok) throw new LicenseException(r.Message.Length > 0 ? r.Message : "操作失败");
            return r.Data as Newtonsoft.Json.Linq.JObject;
        }

        private Newtonsoft.Json.Linq.JObject GetRemote(string serverUrl, string path)
        {
            try
            {
                // Client may itself throw a LicenseException for a blank or malformed address
                // before any request is made.
                return RemoteData(Client(serverUrl).Get(path));
            }
            catch (ApiClientException e)
            {
                // Only transport failures (ApiClientException) become the generic unreachable
                // message; server-side rejections keep their own text via RemoteData.
                throw new LicenseException(RemoteUnreachable, e);
            }
        }

        private Newtonsoft.Json.Linq.JObject PostRemote(string serverUrl, string path, Newtonsoft.Json.Linq.JObject body)
        {
            try
            {
                return RemoteData(Client(serverUrl).Post(path, body));
            }
            catch (ApiClientException e)
            {
                throw new LicenseException(RemoteUnreachable, e);
            }
        }

        private static Newtonsoft.Json.Linq.JObject RemoteData(ApiResult r)
        {
            if (!r.Ok) throw new LicenseException(r.Message.Length > 0 ? r.Message : "注册机返回失败");
            // Unlike LocalData, a missing data object becomes an empty one, so callers can always
            // read fields with defaults.
            return r.Data as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();
        }

        /// <summary>按注册机地址取/换连接（地址变了就换）。</summary>
        private ApiClient Client(string serverUrl)
        {
            // Trimmed, then every trailing slash is removed, so an address ending in "//" maps to
            // the same cached connection as one without.
            string b = Trim(serverUrl);
            while (b.EndsWith("/")) b = b.Substring(0, b.Length - 1);
            // Checked after stripping, so an address made only of slashes is reported as blank.
            if (b.Length == 0) throw new LicenseException("请先填写注册机地址（服务商提供）");
            Uri u;
            // Must be an absolute http or https URI; any other scheme is rejected before a
            // connection is created.
            if (!Uri.TryCreate(b, UriKind.Absolute, out u) || ("http" != u.Scheme && "https" != u.Scheme))
                throw new LicenseException("注册机地址格式不正确（应为 http:// 或 https:// 开头）");
            // Reuses the existing client while the normalized address is unchanged; a new address
            // disposes the old client first, so only one remote connection is held.
            if (b != _remoteBase || _remote == null)
            {
                if (_remote != null) _remote.Dispose();
                _remote = new ApiClient(b);
                _remoteBase = b;
            }
            return _remote;
        }

        /// <summary>
        /// Null-tolerant trim used for every outgoing field.
        /// </summary>
        private static string Trim(string s) { return s == null ? "" : s.Trim(); }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Releases only the remote client this class created; the local client stays with its
            // owner.
            if (_remote != null) _remote.Dispose();
        }
    }

    /// <summary>授权码校验。</summary>
    public static class LicenseCodec
    {
        /// <summary>
        /// The first of the three dot-separated segments must equal this value exactly.
        /// </summary>
        public const string Prefix = "QD1";

        /// <summary>验签 + 解析；失败抛 LicenseException；绝不返回非本系统签发的载荷。</summary>
        public static LicensePayload Verify(string code, string publicKeyBase64)
        {
            // Whitespace is stripped first, so a code pasted across several lines verifies the
            // same as one typed on a single line.
            string raw = Clean(code);
            if (raw.Length == 0) throw new LicenseException("请填写授权码");

            string[] parts = raw.Split('.');
            // The expected shape is prefix.payload.signature; a fourth dot or a wrong prefix fails
            // here, before any decoding.
            if (parts.Length != 3 || !Prefix.Equals(parts[0])) throw new LicenseException("授权码格式不正确，请核对后重新输入");

            byte[] p;
            byte[] sig;
            try
            {
                // Both segments are Base64Url; any decoding error is reported with the same format
                // message.
                p = RsaKeyIo.Base64UrlDecode(parts[1]);
                sig = RsaKeyIo.Base64UrlDecode(parts[2]);
            }
            catch (Exception)
            {
                throw new LicenseException("授权码格式不正确，请核对后重新输入");
            }

            // The key is decoded on every call; a broken key raises its own message rather than
            // blaming the user's code.
            System.Security.Cryptography.RSAParameters param = PublicKey(publicKeyBase64);

            bool ok;
            try
            {
                // Windows uses the CNG implementation, other platforms the default RSA; both
                // verify the same way.
                using (var rsa = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? new System.Security.Cryptography.RSACng() : System.Security.Cryptography.RSA.Create())
                {
                    rsa.ImportParameters(param);
                    // The signature covers the raw payload bytes, hashed with SHA-256 and padded
                    // with PKCS#1 v1.5, so changing any payload byte makes this return false.
                    ok = rsa.VerifyData(p, sig,
                        System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                }
            }
            catch (LicenseException)
            {
                // Lets an existing LicenseException pass through unchanged instead of being
                // wrapped by the general handler below.
                throw;
            }
            catch (Exception e)
            {
                throw new LicenseException("授权码校验失败: " + e.Message);
            }

            // A well-formed code that was not signed with the matching private key stops here,
            // before its JSON is read.
            if (!ok) throw new LicenseException("授权码校验失败（非本系统签发），请联系服务商");

            LicensePayload pl;
            try
            {
                // The payload is parsed only after the signature passes.
                string json = System.Text.Encoding.UTF8.GetString(p);
                pl = Newtonsoft.Json.JsonConvert.DeserializeObject<LicensePayload>(json);
            }
            catch (Exception)
            {
                throw new LicenseException("授权码内容无法解析");
            }

            // A type field is required; the other fields may be missing and are handled by the
            // payload's defaults.
            if (pl == null || string.IsNullOrEmpty(pl.T)) throw new LicenseException("授权码内容不完整");
            return pl;
        }

        /// <summary>去掉所有空白（授权码允许被换行/空格折行）。</summary>
        public static string Clean(string code)
        {
            // Null becomes empty, which Verify then reports as "please enter a code".
            if (code == null) return "";
            var sb = new System.Text.StringBuilder(code.Length);
            for (int i = 0; i < code.Length; i++)
            {
                char c = code[i];
                // Every Unicode whitespace character is removed, including ones inside segments:
                // "QD1.ab c\n.de" becomes "QD1.abc.de".
                if (!char.IsWhiteSpace(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        private static System.Security.Cryptography.RSAParameters PublicKey(string base64Der)
        {
            try
            {
                // Whitespace in the stored key is removed before standard Base64 decoding, then
                // the DER structure is turned into RSA parameters.
                byte[] der = Convert.FromBase64String(Clean(base64Der));
                return RsaKeyIo.DecodeSubjectPublicKeyInfo(der);
            }
            catch (Exception)
            {
                throw new LicenseException("内置公钥异常，请重新安装程序");
            }
        }
    }
}
