/*
 * Runs a timer that, whenever AutoBackup.IsDue reports a daily backup as due, writes one through
 * AutoBackup.RunOnce and appends the outcome to a log file in the backup directory. Each tick
 * reads the backup time from the config table and waits out a ten-minute cooldown after a failure.
 * The _busy flag keeps ticks from overlapping, and Dispose stops the timer once.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace GarnoVik.Core.Db
{
    /// <summary>
    /// 自动备份服务：按设置时间每天自动备份一次。
    /// </summary>
    public sealed class AutoBackupService : IDisposable
    {
        private readonly ISqlDatabase _db;
        private readonly string _dir;
        private readonly string _logPath;
        /// <summary>
        /// Starts ticking as soon as the constructor runs: the first call comes after 10 seconds,
        /// then every 60 seconds.
        /// </summary>
        private readonly Timer _timer;
        /// <summary>
        /// Holds 1 while a Tick is running and 0 otherwise, and is changed only through
        /// Interlocked.
        /// </summary>
        private int _busy;
        private int _disposed;
        /// <summary>
        /// Ticks before this instant skip the backup; MinValue means there is no cooldown.
        /// </summary>
        private DateTime _retryAfter = DateTime.MinValue;

        public AutoBackupService(ISqlDatabase db, string dataDir)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
            _dir = AutoBackup.DirOf(dataDir);
            _logPath = Path.Combine(_dir, "auto_backup.log");
            _timer = new Timer(Tick, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(60));
        }

        private void Tick(object state)
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return; // 防止执行期间 Timer 触发重入
            try
            {
                DateTime now = DateTime.Now;
                int hour, minute;
                Schedule(out hour, out minute);
                if (now < _retryAfter) return; // 失败重试有冷却，不再按 60 秒一次刷日志
                if (!AutoBackup.IsDue(_dir, now, hour, minute)) return;
                string file = AutoBackup.RunOnce(_db, _dir, now);
                Log(now, "已自动备份：" + Path.GetFileName(file));
            }
            catch (ObjectDisposedException) { } // 退出时 Timer 与 Dispose 竞争，静默即可
            catch (Exception ex)
            {
                _retryAfter = DateTime.Now.AddMinutes(10); // 失败后 10 分钟重试
                Log(DateTime.Now, "自动备份失败：" + ex.Message);
            }
            finally
            {
                // Released in finally, so a failed or skipped tick never leaves the flag stuck at
                // 1.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>
        /// Starts from the defaults and replaces them only when the auto_backup_time value parses;
        /// an unparsable or missing value keeps the defaults.
        /// </summary>
        private void Schedule(out int hour, out int minute)
        {
            hour = AutoBackup.DefaultHour;
            minute = AutoBackup.DefaultMinute;
            object v;
            try { v = _db.Scalar("SELECT value FROM config WHERE key = ?", new object[] { "auto_backup_time" }); }
            catch (Exception) { return; } // 读设置失败：沿用默认 19:00，而不是把这一轮吞掉
            TimeSpan? t = AutoBackup.ParseTime(v == null ? null : v.ToString());
            if (t.HasValue) { hour = t.Value.Hours; minute = t.Value.Minutes; }
        }

        private void Log(DateTime now, string message)
        {
            // Creates the directory first so the log can be written even when it does not exist
            // yet; write errors are swallowed so logging inside the catch cannot throw out of
            // Tick.
            try { Directory.CreateDirectory(_dir); File.AppendAllText(_logPath, now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, new UTF8Encoding(false)); }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Exchange turns repeat calls into no-ops; Tick checks the same flag before anything
            // else.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { _timer.Dispose(); } catch (Exception) { }
        }
    }
}
