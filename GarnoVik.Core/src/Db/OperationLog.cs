/*
 * Writes and queries the operation_log table. Log stamps each row and, as a side effect, starts at
 * most one retention purge per local calendar day through DailyCleanup and Cleanup. List builds a
 * parameterised SELECT from the filters that are present, newest first and capped by a limit.
 * Blank filter strings count as absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GarnoVik.Core.License;

namespace GarnoVik.Core.Db
{
    /// <summary>
    /// 操作日志：桌台、账务、库存、菜品、授权的每一次变动都留一行。
    /// </summary>
    public static class OperationLog
    {
        /// <summary>保留天数。</summary>
        public const int KeepDays = 90;
        /// <summary>查询默认条数。</summary>
        public const int DefaultLimit = 200;

        /// <summary>
        /// Holds the local yyyyMMdd of the last day a purge was started. It starts empty, so the
        /// first Log in the process purges.
        /// </summary>
        private static string _lastCleanDate = "";

        /// <summary>记一条操作日志。操作人为空时记作“系统”。</summary>
        public static void Log(ISqlDatabase db, string @operator, string action, string target, string detail)
        {
            // Cleanup runs before the insert, so the first entry of a new day is written after old
            // rows are gone.
            DailyCleanup(db);
            string op = (@operator == null || @operator.Trim().Length == 0) ? "系统" : @operator.Trim();
            db.Exec("INSERT INTO operation_log(operator, action, target, detail, create_time) VALUES(?,?,?,?,?)",
                op, action, target, detail, Seeder.Now());
        }

        /// <summary>按单日、操作人、动作前缀筛选，最新的在前。</summary>
        public static Rows List(ISqlDatabase db, string date, string @operator, string action, int limit)
        {
            // Same query with no start date.
            return List(db, date, null, @operator, action, limit);
        }

        /// <summary>
        /// 按时间筛选，最新的在前。<paramref name="date"/> 给单日（yyyyMMdd）；
        /// 没有单日则由 <paramref name="from"/> 起算（yyyyMMdd，含当天）。
        /// </summary>
        public static Rows List(ISqlDatabase db, string date, string from, string @operator, string action, int limit)
        {
            var sql = new StringBuilder("SELECT * FROM operation_log WHERE 1=1");
            var args = new List<object>();

            string dateText = TrimToNull(date);
            string fromText = TrimToNull(from);
            // A single day takes precedence, and from is ignored whenever date is given. The day
            // becomes a half-open range of yyyy-MM-dd strings, from that day up to the next,
            // compared as text against create_time.
            if (dateText != null)
            {
                DateTime day = ToDate(dateText);
                sql.Append(" AND create_time >= ? AND create_time < ?");
                args.Add(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                args.Add(day.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            else if (fromText != null)
            {
                DateTime start = ToDate(fromText);
                sql.Append(" AND create_time >= ?");
                args.Add(start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            string operatorText = TrimToNull(@operator);
            if (operatorText != null)
            {
                sql.Append(" AND operator = ?");
                args.Add(operatorText);
            }
            string actionText = TrimToNull(action);
            if (actionText != null)
            {
                // Action matches by prefix, so a filter of "桌台" matches any action that begins
                // with it.
                sql.Append(" AND action LIKE ?");
                args.Add(actionText + "%");
            }

            sql.Append(" ORDER BY id DESC LIMIT ?");
            // Zero or negative limits fall back to DefaultLimit, so a limit of 0 returns up to 200
            // rows.
            args.Add(limit <= 0 ? DefaultLimit : limit);
            return db.Query(sql.ToString(), args.ToArray());
        }

        /// <summary>删掉 <paramref name="keepDays"/> 天之前的日志，返回删除行数。</summary>
        public static int Cleanup(ISqlDatabase db, long now, int keepDays)
        {
            // now is Unix milliseconds. The cutoff is computed in local time, keepDays days back,
            // and then formatted by LicenseService.IsoNow for a text comparison with create_time.
            DateTime local = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(now).ToLocalTime();
            string cutoff = License.LicenseService.IsoNow(new DateTimeOffset(local.AddDays(-keepDays)).ToUnixTimeMilliseconds());
            return db.Exec("DELETE FROM operation_log WHERE create_time < ?", cutoff);
        }

        private static void DailyCleanup(ISqlDatabase db)
        {
            string today = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string last = System.Threading.Volatile.Read(ref _lastCleanDate);
            if (today.Equals(last)) return;
            // Only the thread whose compare-exchange swaps in today runs the purge, so concurrent
            // first-of-day logs purge once.
            if (!ReferenceEquals(last, System.Threading.Interlocked.CompareExchange(ref _lastCleanDate, today, last))) return;
            try
            {
                // A failure is swallowed and the day stays marked, so the purge is not retried
                // until the date changes.
                Cleanup(db, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), KeepDays);
            }
            catch (Exception)
            {
            }
        }

        private static DateTime ToDate(string date)
        {
            DateTime d;
            // Only exact eight-digit yyyyMMdd text parses. Anything else throws ArgumentException
            // out of List.
            if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                throw new ArgumentException("日期格式应为 yyyyMMdd: " + date);
            return d;
        }

        private static string TrimToNull(string s)
        {
            if (s == null) return null;
            string t = s.Trim();
            return t.Length == 0 ? null : t;
        }
    }
}
