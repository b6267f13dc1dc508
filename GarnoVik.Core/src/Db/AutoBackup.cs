/*
 * Writes a daily JSON export of the business data into an auto_backup subfolder, decides when the
 * next one is due, and keeps only the newest few. File names carry a fixed-width timestamp, so the
 * directory listing alone serves as the record of past runs. Files sorts those names, Latest takes
 * the newest, StampOf reads its time back, and IsDue compares that time with the most recent
 * scheduled moment that has already passed. A caller is expected to check IsDue, then call
 * RunOnce, which writes the file, verifies it, deletes it on failure and prunes older copies only
 * after a verified write.
 */
using System;
using System.Globalization;
using System.IO;

namespace GarnoVik.Core.Db
{
    /// <summary>
    /// 每天写一份业务数据备份（JSON），文件按「auto_daily_ + 时间戳」命名，保留最近几份。
    /// </summary>
    public static class AutoBackup
    {
        /// <summary>每天几点写：配置项 <see cref="KeyTime"/> 没设或读不出来就用它（19:00）。</summary>
        public const int DefaultHour = 19;
        /// <summary>
        /// Together with DefaultHour this gives 19:00, which the overloads without hour and minute
        /// use.
        /// </summary>
        public const int DefaultMinute = 0;

        /// <summary>保留几份。</summary>
        public const int Keep = 5;
        /// <summary>
        /// Matches the names RunOnce writes, so Files, Latest and Prune see only automatic backups
        /// and not other files in the folder.
        /// </summary>
        public static string FilePattern { get { return "auto_daily_*.json"; } }
        public const string Tag = "daily";
        public const string KeyTime = "auto_backup_time";

        /// <summary>
        /// The folder may not exist yet: Files returns an empty list for it, and RunOnce creates
        /// it.
        /// </summary>
        public static string DirOf(string dataDir) { return Path.Combine(dataDir, "auto_backup"); }

        /// <summary>
        /// 把 "HH:mm" 读成时间；格式不对返回 null。
        /// 8:5、8:005 这些也是合法的分钟写法，不逼着补零。
        /// </summary>
        public static TimeSpan? ParseTime(string text)
        {
            // Null or empty text is "no setting"; surrounding whitespace is removed by Trim on the
            // next line.
            if (string.IsNullOrEmpty(text)) return null;
            string[] parts = text.Trim().Split(':');
            // Exactly one colon is required, so "8:30:00" or "830" returns null.
            if (parts.Length != 2) return null;
            int hour, minute;
            // NumberStyles.Integer also allows inner whitespace and a sign, so " 8 : 005" reads as
            // hour 8 and minute 5, giving 08:05.
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out hour)) return null;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minute)) return null;
            // Values outside 0–23 or 0–59 are rejected rather than wrapped, so "24:00" returns
            // null.
            if (hour < 0 || hour > 23 || minute < 0 || minute > 59) return null;
            return new TimeSpan(hour, minute, 0);
        }

        /// <summary>把小时、分钟拼成「HH:mm」（写回配置项时用）。</summary>
        public static string FormatTime(int hour, int minute)
        {
            // Pads both parts to two digits, so (8, 5) becomes "08:05", which ParseTime reads back
            // to the same time.
            return hour.ToString("00", CultureInfo.InvariantCulture) + ":" + minute.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 「已经过去的那个预定时刻」：今天的 <paramref name="hour"/>:<paramref name="minute"/>（没到就退到昨天那个时刻）。
        /// </summary>
        public static DateTime DueSince(DateTime now, int hour, int minute)
        {
            // With a 19:00 schedule, at 10:00 this gives yesterday 19:00, and at 20:00 it gives
            // today 19:00. At exactly 19:00 the comparison is false, so today's time counts as
            // already passed.
            DateTime todayDue = now.Date.AddHours(hour).AddMinutes(minute);
            return now < todayDue ? todayDue.AddDays(-1) : todayDue;
        }

        public static DateTime DueSince(DateTime now) { return DueSince(now, DefaultHour, DefaultMinute); }

        /// <summary>下一次预定时刻：今天的 <paramref name="hour"/>:<paramref name="minute"/> 还没到就是今天的，过了就是明天的。</summary>
        public static DateTime NextDue(DateTime now, int hour, int minute)
        {
            // This mirrors DueSince: at exactly 19:00 the result is tomorrow's 19:00, so the two
            // never return the same moment.
            DateTime todayDue = now.Date.AddHours(hour).AddMinutes(minute);
            return now < todayDue ? todayDue : todayDue.AddDays(1);
        }

        public static DateTime NextDue(DateTime now) { return NextDue(now, DefaultHour, DefaultMinute); }

        /// <summary>目录下已有的自动备份，按文件名排（时间戳是定宽的，排序就是时间顺序）。</summary>
        public static string[] Files(string dir)
        {
            // A missing folder gives an empty array rather than an exception, so IsDue treats it
            // as "no backup yet".
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new string[0];
            try
            {
                string[] files = Directory.GetFiles(dir, FilePattern);
                // Ordinal sorting of the fixed-width yyyyMMdd_HHmmss stamps gives oldest-first
                // order, which Latest and Prune both rely on.
                Array.Sort(files, StringComparer.Ordinal);
                return files;
            }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>最新那份；没有返回 null。</summary>
        public static string Latest(string dir)
        {
            string[] files = Files(dir);
            // Because Files sorts oldest first, the last entry is the newest.
            return files.Length > 0 ? files[files.Length - 1] : null;
        }

        /// <summary>从文件名解出它写出来的时间，解不出返回 MinValue。</summary>
        public static DateTime StampOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return DateTime.MinValue;
            string prefix = "auto_daily_";
            string name = Path.GetFileNameWithoutExtension(path) ?? "";
            // Only names with the exact prefix are read; anything else gives MinValue, which IsDue
            // treats as older than any due time.
            if (!name.StartsWith(prefix, StringComparison.Ordinal)) return DateTime.MinValue;
            DateTime stamp;
            // The format must match the one RunOnce writes character for character, or the stamp
            // is not recovered.
            if (!DateTime.TryParseExact(name.Substring(prefix.Length), "yyyyMMdd_HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp)) return DateTime.MinValue;
            return stamp;
        }

        /// <summary>没有备份，或者最新那份早于上一个已经过去的预定时刻，就是该写一份了。</summary>
        public static bool IsDue(string dir, DateTime now, int hour, int minute)
        {
            string latest = Latest(dir);
            // With a 19:00 schedule at 10:00, the cutoff is yesterday 19:00. A backup stamped
            // yesterday 19:05 means no backup is due, while one stamped yesterday 18:00, or an
            // unreadable name, means one is due.
            return latest == null || StampOf(latest) < DueSince(now, hour, minute);
        }

        public static bool IsDue(string dir, DateTime now) { return IsDue(dir, now, DefaultHour, DefaultMinute); }

        /// <summary>
        /// 写一份。库里完全没有业务数据的时候不写，直接抛异常——
        /// 免得把一份什么都没有的备份摆在那里。
        /// </summary>
        public static string RunOnce(ISqlDatabase db, string dir, DateTime now)
        {
            if (db == null) throw new ArgumentNullException("db");
            // The check happens before any folder or file is created, so a skipped run leaves
            // nothing behind.
            if (!DbBackup.HasBusinessData(db))
                throw new InvalidOperationException("数据库没有任何业务数据，已跳过自动备份");

            Directory.CreateDirectory(dir);
            // The stamp comes from the caller's now, the same clock IsDue is given, so the
            // comparison uses one time source.
            string path = Path.Combine(dir, "auto_daily_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
            try
            {
                DbBackup.ExportToFile(db, path);
                if (!DbBackup.VerifyFile(path))
                    throw new InvalidOperationException("自动备份写入后回读校验失败");
            }
            catch (Exception)
            {
                // Removing the failed file keeps it from becoming the newest entry, so IsDue still
                // reports a backup as due. Errors from the delete itself are ignored so that the
                // original exception is the one rethrown.
                try { File.Delete(path); } catch (Exception) { }
                throw;
            }
            // Pruning runs only after a verified write, so a failed run never removes older good
            // copies.
            Prune(dir, Keep);
            return path;
        }

        /// <summary>只留最新的 <paramref name="keep"/> 份，多出来的删掉。</summary>
        public static void Prune(string dir, int keep)
        {
            try
            {
                string[] files = Files(dir);
                // With 7 files and keep 5, removeCount is 2 and the two oldest files go. When keep
                // is equal to or greater than the count, the loop does not run.
                int removeCount = files.Length - keep;
                for (int i = 0; i < removeCount; i++)
                {
                    // A file that cannot be deleted is skipped so that the rest are still pruned.
                    try { File.Delete(files[i]); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
    }
}
