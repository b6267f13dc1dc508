/*
 * Tests for setting up the local SQLite database, each working on its own temp file that Dispose
 * removes along with SQLite's write-ahead-log and shared-memory side files. One test checks that
 * Init creates the tables listed in DbBackup.Tables, seeds the admin account, its permissions and
 * the app mode, and that a second Init leaves a full dump unchanged. Another checks that Init adds
 * new columns to an older dishes table and keeps its rows. The third checks that a transaction
 * which throws leaves no rows.
 */
using System;
using System.IO;
using System.Text;
using GarnoVik.Core;
using GarnoVik.Core.Db;
using Xunit;

namespace GarnoVik.Tests
{
    public class LocalDatabaseTests : IDisposable
    {
        /// <summary>
        /// A fresh name for each test instance keeps tests from sharing a database file.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "garnovik_test_" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            // In WAL mode SQLite keeps "-wal" and "-shm" files beside the database, so deleting
            // only the main file would leave them behind.
            foreach (string p in new[] { _path, _path + "-wal", _path + "-shm" })
                if (File.Exists(p)) File.Delete(p);
        }

        /// <summary>
        /// Runs Init, then writes each schema entry's SQL and, for tables, every row as
        /// column=value pairs, so two dumps match only if both schema and data match.
        /// </summary>
        private string InitAndDump()
        {
            using (var manager = new DbManager(SqliteDatabase.Open(_path)))
            {
                manager.Init();
                var db = manager.Db();
                var sb = new StringBuilder();
                foreach (Row t in db.Query("SELECT name, sql FROM sqlite_master ORDER BY name"))
                {
                    sb.AppendLine(t.GetString("sql"));
                    // Some schema entries have null SQL, and only tables have rows to dump; the
                    // SQL line is already appended before this check.
                    if (t.GetString("sql") == null || !t.GetString("sql").StartsWith("CREATE TABLE")) continue;
                    foreach (Row r in db.Query("SELECT * FROM " + t.GetString("name")))
                        foreach (string c in r.Columns()) sb.Append(c).Append('=').Append(r.GetString(c)).Append(';');
                    sb.AppendLine();
                }
                return sb.ToString();
            }
        }

        [Fact]
        public void InitCreatesEveryTableAndSeedsOnceSoASecondInitChangesNothing()
        {
            string first = InitAndDump();
            using (var db = SqliteDatabase.Open(_path))
            {
                foreach (string table in DbBackup.Tables)
                    Assert.NotNull(db.Scalar("SELECT name FROM sqlite_master WHERE type='table' AND name = ?", table));
                // 登录页预填 admin；AuthHandlers.Login 用 Seeder.VerifyPassword 核密码。
                Assert.True(Seeder.VerifyPassword("123456", (string)db.Scalar("SELECT password FROM users WHERE username = 'admin' AND status = 1")));
                Assert.Equal((long)PermissionPoints.All.Count, db.Scalar("SELECT COUNT(1) FROM role_permissions WHERE role = 'admin'"));
                Assert.Equal("SINGLE", db.Scalar("SELECT value FROM config WHERE key = 'app_mode'"));
            }
            // An equal dump shows the second Init changed no schema and seeded nothing twice.
            Assert.Equal(first, InitAndDump());
        }

        [Fact]
        public void InitAddsSchemaColumnsToAnOlderDatabase()
        {
            using (var db = SqliteDatabase.Open(_path))
            {
                // This older dishes layout has no member_price or print_label column.
                db.Exec("CREATE TABLE dishes (id INTEGER PRIMARY KEY AUTOINCREMENT, code TEXT, name TEXT NOT NULL, category_id INTEGER, price REAL NOT NULL DEFAULT 0, cost_price REAL, stock_mode TEXT, sold_out INTEGER)");
                db.Exec("INSERT INTO dishes(code, name, price) VALUES(?,?,?)", "1001", "宫保鸡丁", 32d);
            }
            using (var manager = new DbManager(SqliteDatabase.Open(_path)))
            {
                manager.Init();
                // member_price 只在建表语句里，没有专门的迁移：由模板库补上。
                Assert.True(manager.HasColumn("dishes", "member_price"));
                Row dish = manager.Db().Query("SELECT * FROM dishes WHERE code = ?", "1001").First();
                Assert.Equal("宫保鸡丁", dish.GetString("name"));
                // The existing row picks up the new columns' defaults: 0 for member_price and 1
                // for print_label.
                Assert.Equal(0d, dish.GetDouble("member_price"));
                Assert.Equal(1L, dish.GetLong("print_label"));
            }
        }

        [Fact]
        public void FailedTransactionLeavesNothingBehind()
        {
            using (var db = SqliteDatabase.Open(_path))
            {
                db.Exec("CREATE TABLE t (v TEXT)");
                Assert.Throws<InvalidOperationException>(() => db.InTransaction(delegate
                {
                    db.Exec("INSERT INTO t(v) VALUES(?)", "a?b");
                    throw new InvalidOperationException();
                }));
                // A count of 0 shows the insert was rolled back, while the exception still reached
                // the caller.
                Assert.Equal(0L, db.Scalar("SELECT COUNT(1) FROM t"));
            }
        }
    }
}
