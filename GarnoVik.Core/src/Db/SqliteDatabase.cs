/*
 * Wraps a single open SQLite connection behind ISqlDatabase. Every call takes the same lock. Open
 * configures the connection with WAL journaling and a busy timeout. Command rewrites each '?'
 * outside quotes into a numbered parameter and attaches the current transaction, if any.
 * InTransaction keeps _tx set while its body runs, so every Query, Scalar, Exec or LastInsertId
 * made inside the body joins that transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace GarnoVik.Core.Db
{
    /// <summary>
    /// ISqlDatabase 的 SQLite 实现：一个库文件一条连接。API 各处理线程共用同一实例，
    /// 所以每次调用都串行；InTransaction 在整个 body 期间持有这把锁。
    /// SQL 里的 ? 按出现顺序绑定 args。
    /// </summary>
    public sealed class SqliteDatabase : ISqlDatabase
    {
        /// <summary>
        /// C# lock is reentrant on the same thread, which lets a body inside InTransaction call
        /// Query or Exec without deadlocking.
        /// </summary>
        private readonly object _gate = new object();
        private readonly SqliteConnection _conn;
        /// <summary>
        /// Non-null only while an InTransaction body runs; Command reads it to enlist each new
        /// command.
        /// </summary>
        private SqliteTransaction _tx;

        private SqliteDatabase(SqliteConnection conn) { _conn = conn; }

        public static SqliteDatabase Open(string path)
        {
            // e_sqlite3.dll 的显式加载只在 Windows 上有意义；其它系统走 SQLite 包自带的原生库。
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) NativeSqlite.EnsureLoaded();
            var b = new SqliteConnectionStringBuilder
            {
                DataSource = Path.GetFullPath(path),
                Mode = SqliteOpenMode.ReadWriteCreate,
                // 不进连接池：Dispose 后文件立即释放（模板库要删，归档要挪）。
                Pooling = false,
            };
            var conn = new SqliteConnection(b.ToString());
            conn.Open();
            var db = new SqliteDatabase(conn);
            db.Exec("PRAGMA journal_mode=WAL");
            // While another connection holds the database lock, statements wait up to 5000 ms
            // before failing as busy.
            db.Exec("PRAGMA busy_timeout=5000");
            return db;
        }

        public Rows Query(string sql, params object[] args)
        {
            lock (_gate)
            {
                var list = new List<Row>();
                using (var cmd = Command(sql, args))
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Column lookups ignore case. If a join returns two columns with the same
                        // name, the later one overwrites the earlier in the row.
                        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < rd.FieldCount; i++)
                        {
                            object v = rd.GetValue(i);
                            values[rd.GetName(i)] = v is DBNull ? null : v;
                        }
                        list.Add(new Row(values));
                    }
                }
                return new Rows(list);
            }
        }

        public object Scalar(string sql, params object[] args)
        {
            lock (_gate)
            {
                using (var cmd = Command(sql, args))
                {
                    object v = cmd.ExecuteScalar();
                    return v is DBNull ? null : v;
                }
            }
        }

        public int Exec(string sql, params object[] args)
        {
            lock (_gate)
            {
                using (var cmd = Command(sql, args)) return cmd.ExecuteNonQuery();
            }
        }

        public long LastInsertId()
        {
            lock (_gate)
            {
                // last_insert_rowid() comes back as a 64-bit integer, which is why the result is
                // cast to long.
                using (var cmd = Command("SELECT last_insert_rowid()", null)) return (long)cmd.ExecuteScalar();
            }
        }

        public void InTransaction(Action body)
        {
            lock (_gate)
            {
                // 已在事务里（同一线程嵌套调用）：并入外层事务。
                if (_tx != null) { body(); return; }
                _tx = _conn.BeginTransaction();
                try
                {
                    body();
                    _tx.Commit();
                }
                catch (Exception)
                {
                    // A failing rollback is swallowed so that the body's original exception is the
                    // one rethrown.
                    try { _tx.Rollback(); } catch (Exception) { }
                    throw;
                }
                finally
                {
                    // Clearing _tx afterwards means later commands run outside any transaction.
                    _tx.Dispose();
                    _tx = null;
                }
            }
        }

        public void Dispose()
        {
            lock (_gate) { _conn.Dispose(); }
        }

        /// <summary>把 SQL 里（引号外）的每个 ? 改写成 ?1、?2…，按序绑定参数。</summary>
        private SqliteCommand Command(string sql, object[] args)
        {
            var cmd = _conn.CreateCommand();
            cmd.Transaction = _tx;
            var sb = new StringBuilder(sql.Length + 16);
            int n = 0;
            // Tracks whether the scan is inside '...' or "...", so for example "SELECT ? WHERE
            // a='?' AND b=?" becomes "SELECT ?1 WHERE a='?' AND b=?2".
            char quote = '\0';
            foreach (char c in sql)
            {
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '?')
                {
                    n++;
                    sb.Append('?').Append(n);
                    continue;
                }
                sb.Append(c);
            }
            cmd.CommandText = sb.ToString();
            for (int i = 0; i < n; i++)
            {
                // Placeholders beyond the supplied args bind as NULL, and surplus args are
                // ignored.
                object v = args != null && i < args.Length ? args[i] : null;
                cmd.Parameters.AddWithValue("?" + (i + 1), v ?? DBNull.Value);
            }
            return cmd;
        }
    }
}
