/*
 * Shared helpers for the business domain: local-time stamps in one sortable format, half-up
 * rounding of amounts to cents, prefixed order, refund and shift numbers from a locked in-process
 * counter, reads and writes of the key/value config table, scalar and row conversion to numbers or
 * JSON, tolerant reading of request fields, mapping of status and type codes to display text, and
 * sort_no rewriting. The only state the class holds is the number counter and its lock. Config and
 * query helpers work through the database handle they are given. Request helpers read an
 * ApiRequest's body or query string.
 */
using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;

namespace GarnoVik.Core.Domain
{
    /// <summary>
    /// 业务域共用的时间、金额、编号、数据转换工具。时间统一用本地时间 "yyyy-MM-ddTHH:mm:ss.fff"，
    /// 字符串比较即时间排序；字符串前 10 位是日期。
    /// </summary>
    public static class Biz
    {
        /// <summary>金额比较容差。</summary>
        public const double Eps = 0.005;

        /// <summary>
        /// Guards _noCounter so that concurrent NewNo calls each take their own increment.
        /// </summary>
        private static readonly object NoLock = new object();
        /// <summary>
        /// Last sequence handed out. It cycles 1..99 and then 0, and starts from 0 in each process.
        /// </summary>
        private static int _noCounter;

        // ---------------------------------------------------------------- 时间
        public static string Now()
        {
            // Gives a 23-character local time with milliseconds. Its first 10 characters are the
            // date that DateOf extracts.
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff");
        }

        public static string Today()
        {
            // Uses the same layout as the first 10 characters of Now, so it compares directly with
            // DateOf results.
            return DateTime.Now.ToString("yyyy-MM-dd");
        }

        /// <summary>从记录时间串取日期部分。</summary>
        public static string DateOf(string time)
        {
            // Null or empty input gives "" rather than null. A string shorter than 10 characters
            // comes back unchanged.
            if (string.IsNullOrEmpty(time)) return "";
            return time.Length < 10 ? time : time.Substring(0, 10);
        }

        /// <summary>从记录时间串取时间点 HH:mm。</summary>
        public static string ClockOf(string time)
        {
            // In the Now layout, characters 11–15 are HH:mm. Anything shorter than 16 characters,
            // including a date-only string, gives "".
            return !string.IsNullOrEmpty(time) && time.Length >= 16 ? time.Substring(11, 5) : "";
        }

        // ---------------------------------------------------------------- 金额
        public static double R2(double v)
        {
            // Rounds half up toward positive infinity. For 0.125: floor(12.5 + 0.5) = 13, giving
            // 0.13. For -0.125: floor(-12.5 + 0.5) = -12, giving -0.12.
            return Math.Floor(v * 100 + 0.5) / 100;
        }

        public static string Fmt(double v)
        {
            // Always prints two decimals with a dot, whatever the machine culture, so 3 becomes
            // "3.00".
            return R2(v).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>宽松解析金额串，解析失败返回默认值。</summary>
        public static double ParseDouble(string text, double def)
        {
            // Null, empty or whitespace-only text returns def without parsing.
            if (string.IsNullOrWhiteSpace(text)) return def;
            double d;
            // With the invariant culture and Float style, " 1e3 " parses to 1000. "12,5" fails and
            // returns def, because commas are not accepted.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
        }

        // ---------------------------------------------------------------- 编号
        /// <summary>单号：前缀 + 年月日时分秒 + 进程内两位顺序号。</summary>
        public static string NewNo(string prefix)
        {
            int seq;
            lock (NoLock)
            {
                // Wrapping at 100 keeps the suffix at two digits: the 99th call gives 99 and the
                // 100th gives 0.
                _noCounter = (_noCounter + 1) % 100;
                seq = _noCounter;
            }
            // The result is the prefix, 14 timestamp digits and 2 sequence digits, so "XS" yields
            // an 18-character number. Numbers with the same prefix made in the same second differ
            // only in the suffix.
            return prefix + DateTime.Now.ToString("yyyyMMddHHmmss") + seq.ToString("00");
        }

        public static string OrderNo() { return NewNo("XS"); }

        public static string RefundNo() { return NewNo("TH"); }

        public static string ShiftNo() { return NewNo("BC"); }

        // ---------------------------------------------------------------- 配置
        public static string Cfg(ApiContext ctx, string key, string def)
        {
            // When no row matches the key, Scalar gives null and def is returned.
            object v = ctx.Db.Db().Scalar("SELECT value FROM config WHERE key = ?", key);
            return v != null ? v.ToString() : def;
        }

        public static int CfgInt(ApiContext ctx, string key, int def)
        {
            int i;
            // def is passed in as text, so a missing key parses back to def. A stored value that
            // is not an integer also yields def.
            return int.TryParse(Cfg(ctx, key, def.ToString(CultureInfo.InvariantCulture)).Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : def;
        }

        public static double CfgDouble(ApiContext ctx, string key, double def)
        {
            // Uses the same fallback as CfgInt, but parses leniently through ParseDouble.
            return ParseDouble(Cfg(ctx, key, def.ToString(CultureInfo.InvariantCulture)), def);
        }

        public static bool CfgSwitch(ApiContext ctx, string key, bool def)
        {
            // A missing key takes "1" or "0" from def. Any stored value other than "1" or a
            // case-insensitive "true", such as "yes" or "on", reads as false.
            string v = Cfg(ctx, key, def ? "1" : "0").Trim();
            return "1".Equals(v) || "true".Equals(v, StringComparison.OrdinalIgnoreCase);
        }

        public static void SetCfg(ApiContext ctx, string key, string value)
        {
            // A null value is stored as an empty string.
            ctx.Db.Db().Exec("INSERT OR REPLACE INTO config(key, value) VALUES(?, ?)",
                key, value == null ? "" : value);
        }

        /// <summary>店名取配置 shop_name，缺失时回退默认店名。</summary>
        public static string ShopName(ApiContext ctx)
        {
            string s = Cfg(ctx, "shop_name", "").Trim();
            // A shop_name that is blank or whitespace-only also falls back to the built-in name.
            return s.Length > 0 ? s : "示例餐厅";
        }

        // ---------------------------------------------------------------- 数据转换
        /// <summary>标量查询转字符串，无结果返回 null。</summary>
        public static string Str(ISqlDatabase db, string sql, params object[] args)
        {
            object v = db.Scalar(sql, args);
            // Unlike Long and Dbl, this has no DBNull branch: any non-null result goes through
            // ToString.
            return v != null ? v.ToString() : null;
        }

        /// <summary>标量查询转 long，无结果返回 0。</summary>
        public static long Long(ISqlDatabase db, string sql, params object[] args)
        {
            object v = db.Scalar(sql, args);
            // No row and SQL NULL both give 0, so callers cannot tell them apart from a real zero.
            return v == null || v is DBNull ? 0L : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        /// <summary>标量查询转 double，无结果返回 0。</summary>
        public static double Dbl(ISqlDatabase db, string sql, params object[] args)
        {
            object v = db.Scalar(sql, args);
            // Uses the same zero fallback as Long, so an empty SUM reads as 0.
            return v == null || v is DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        /// <summary>单行转 JSON 对象；数值列保留数值类型。</summary>
        public static JObject Dict(Row r)
        {
            JObject o = new JObject();
            // A null row gives an empty object, never null.
            if (r == null) return o;
            foreach (string c in r.Columns())
            {
                object v = r.Get(c);
                // Integral types become JSON integers and floating or decimal types become JSON
                // floats. Any other type, such as a date or a byte array, is written as its
                // ToString text.
                if (v == null || v is DBNull) o[c] = JValue.CreateNull();
                else if (v is long || v is int || v is short) o[c] = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                else if (v is double || v is float || v is decimal) o[c] = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                else o[c] = v.ToString();
            }
            return o;
        }

        /// <summary>整集转 JSON 数组。</summary>
        public static JArray Array(Rows rows)
        {
            JArray arr = new JArray();
            if (rows == null) return arr;
            // Each row goes through Dict. A null set gives an empty array.
            foreach (Row r in rows) arr.Add(Dict(r));
            return arr;
        }

        // ---------------------------------------------------------------- 请求参数
        public static string S(ApiRequest req, string key)
        {
            string v = req.BodyString(key);
            // A missing body field becomes "" and present values are trimmed, so callers never get
            // null.
            return v != null ? v.Trim() : "";
        }

        public static string S(ApiRequest req, string key, string def)
        {
            string v = S(req, key);
            // A value that is blank after trimming counts as missing.
            return v.Length > 0 ? v : def;
        }

        public static long L(ApiRequest req, string key, long def = 0) { return req.BodyLong(key, def); }

        public static double D(ApiRequest req, string key, double def = 0) { return req.BodyDouble(key, def); }

        public static bool B(ApiRequest req, string key, bool def = false) { return req.BodyBool(key, def); }

        /// <summary>URL 查询参数解析为 long，非数字或缺失返回默认值。</summary>
        public static long QLong(ApiRequest req, string key, long def = 0)
        {
            long v;
            // A missing parameter, or one like "12abc" or "1.5", fails TryParse and returns def.
            return long.TryParse(req.QueryParam(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        // ---------------------------------------------------------------- 请求体解析
        /// <summary>字符串字段：缺失、null、空白都返回 def。</summary>
        public static string JStr(JToken o, string key, string def = "")
        {
            if (o == null) return def;
            JToken t = o[key];
            // JSON null counts as missing.
            if (t == null || t.Type == JTokenType.Null) return def;
            // Non-string tokens use their text, so the number 5 gives "5" and a nested object
            // gives its JSON text.
            string s = t.ToString().Trim();
            return s.Length > 0 ? s : def;
        }

        /// <summary>开关字段：JSON 布尔或 0/1 / "true"/"1" 字符串都认。缺失 / null 返回 false。</summary>
        public static bool JOn(JToken o, string key)
        {
            if (o == null) return false;
            JToken t = o[key];
            if (t == null || t.Type == JTokenType.Null) return false;
            if (t.Type == JTokenType.Boolean) return t.Value<bool>();
            // An integer token is on when it is non-zero, so 2 counts as on.
            if (t.Type == JTokenType.Integer) return t.Value<long>() != 0L;
            string s = t.ToString().Trim();
            // Any other token type, such as a float, is judged only by its trimmed text.
            return "1".Equals(s) || "true".Equals(s, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>数值字段：数值 JSON 或数字字符串都认；缺失或无法解析返回 def。</summary>
        public static double JNum(JToken o, string key, double def = 0)
        {
            if (o == null) return def;
            JToken t = o[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Numeric tokens are returned directly as double.
            if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) return t.Value<double>();
            // Strings go through ParseDouble, so " 3.5 " gives 3.5 and "abc" gives def.
            return ParseDouble(t.ToString(), def);
        }

        public static long JLong(JToken o, string key, long def = 0)
        {
            if (o == null) return def;
            JToken t = o[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            if (t.Type == JTokenType.Integer) return t.Value<long>();
            long v;
            // Non-integer tokens are parsed from their text: the string "42" gives 42, while "2.5"
            // or "x" gives def.
            return long.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        // ---------------------------------------------------------------- 状态转中文
        public static string StatusText(string status)
        {
            // making and cooking map to the same text. An unknown code comes back unchanged, and
            // null stays null, because default returns the original argument.
            switch (status ?? "")
            {
                case "pending": return "待接单";
                case "making": return "制作中";
                case "served": return "已上齐";
                case "settled": return "已结账";
                case "cancelled": return "已取消";
                case "free": return "空闲";
                case "occupied": return "已开台";
                case "cooking": return "制作中";
                case "serving": return "待结账";
                case "unpaid": return "未付款";
                case "partial": return "部分付款";
                case "paid": return "已付款";
                default: return status;
            }
        }

        public static string OrderTypeText(string t)
        {
            // Any value other than takeout or delivery, including null and empty, shows as
            // dine-in.
            switch (t ?? "")
            {
                case "takeout": return "外带";
                case "delivery": return "外卖";
                default: return "堂食";
            }
        }

        public static string SourceText(string s)
        {
            // Only mp and h5 have their own text. Every other source, including null, shows as the
            // cashier counter.
            switch (s ?? "")
            {
                case "mp": return "服务员";
                case "h5": return "扫码";
                default: return "收银台";
            }
        }

        // ---------------------------------------------------------------- 日历
        public static string DateText(DateTime d)
        {
            // Uses the same layout as Today, but for a given date.
            return d.ToString("yyyy-MM-dd");
        }

        /// <summary>周一为一周第一天。</summary>
        public static DateTime StartOfWeek(DateTime d)
        {
            // DayOfWeek numbers Sunday as 0, so Sunday steps back 6 days and Wednesday (3) steps
            // back 2.
            int off = (int)d.DayOfWeek;
            // Drops the time of day, so the result is midnight of that Monday.
            DateTime day = d.Date;
            return day.AddDays(-(off == 0 ? 6 : off - 1));
        }

        /// <summary>分页大小：limit 参数，缺失或非法返回 def，上限 1000。</summary>
        public static int PageSize(ApiRequest req, int def)
        {
            // A missing or non-numeric limit arrives here as def.
            long limit = QLong(req, "limit", def);
            if (limit <= 0) return def;
            // Zero and negative limits give def and large ones are capped: limit=5000 gives 1000,
            // limit=-3 gives def.
            return limit > 1000 ? 1000 : (int)limit;
        }

        /// <summary>业务操作日志。</summary>
        public static void Log(ApiContext ctx, string op, string action, string target, string detail)
        {
            ApiServer.Audit(ctx, op, action, target, detail);
        }

        /// <summary>前缀 + "-" + 值；值为空时只返回前缀。</summary>
        public static string Tag(string prefix, string value)
        {
            // Tag("T", "5") gives "T-5" and Tag("T", "") gives "T".
            return string.IsNullOrEmpty(value) ? prefix : prefix + "-" + value;
        }

        // ---------------------------------------------------------------- 排序
        /// <summary>按传入 id 数组顺序回写 sort_no（阶梯 10/20/30…，留出空档方便插入）。返回成功条数。</summary>
        public static int ApplySort(ISqlDatabase db, string table, JArray ids)
        {
            // A null or empty array writes nothing and returns 0.
            if (ids == null || ids.Count == 0) return 0;
            int n = 0;
            for (int i = 0; i < ids.Count; i++)
            {
                long id;
                // An entry that cannot convert to long is skipped.
                try { id = ids[i].Value<long>(); } catch { continue; }
                if (id <= 0) continue;
                // The sort number comes from the array position, not from the count of accepted
                // ids, so skipped entries leave a gap. For [7, "x", 9], id 7 gets 10 and id 9 gets
                // 30.
                db.Exec("UPDATE " + table + " SET sort_no = ? WHERE id = ?", (i + 1) * 10, id);
                // n counts UPDATE statements issued, whether or not a row with that id exists.
                n++;
            }
            return n;
        }

        /// <summary>拼接非空片段，跳过空白。</summary>
        public static string Join(string sep, params string[] parts)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string part in parts)
            {
                // Null, empty and whitespace-only parts are dropped and the rest are trimmed, so
                // Join(", ", " a", "", "b ") gives "a, b".
                if (string.IsNullOrEmpty(part) || part.Trim().Length == 0) continue;
                if (sb.Length > 0) sb.Append(sep);
                sb.Append(part.Trim());
            }
            return sb.ToString();
        }
    }
}
