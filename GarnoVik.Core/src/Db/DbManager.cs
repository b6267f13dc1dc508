using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GarnoVik.Core.Db
{
    /// <summary>
    /// 数据库管理器 — 持有 ISqlDatabase 引用，负责建表、补列与迁移
    /// </summary>
    public sealed class DbManager : IDisposable
    {
        private readonly ISqlDatabase _db;

        public DbManager(ISqlDatabase db)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        public ISqlDatabase Db() { return _db; }

        public void Init()
        {
            // Order matters: tables must exist before columns are compared and before migrations
            // call HasColumn, and seeding runs last against the finished schema.
            foreach (string stmt in Schema.Statements) _db.Exec(stmt);
            LogUpgrade("① 建表完成");
            EnsureColumnsFromSchema();
            LogUpgrade("② 补列完成");
            MigrateTables();
            LogUpgrade("③ 迁移完成");
            Seeder.Seed(_db);
        }

        /// <summary>
        /// 结构以建表语句为单一来源：启动时按建表语句建一份临时模板库，
        /// 对正式库中已存在的每张表，模板库有而正式库缺的列就补上。
        /// 正式库独有的列保持不动；主键列与 NOT NULL 且无默认值的列不补。
        /// </summary>
        private void EnsureColumnsFromSchema()
        {
            // A unique file name keeps separate starts from sharing one template database.
            string tempPath = Path.Combine(Path.GetTempPath(), "qd_schema_" + Guid.NewGuid().ToString("N") + ".db");
            SqliteDatabase tempDb = null;
            try
            {
                LogUpgrade("结构自检开始");
                tempDb = SqliteDatabase.Open(tempPath);
                foreach (string ddl in Schema.Statements)
                    tempDb.Exec(ddl);
                LogUpgrade("模板库就绪");
                foreach (Row tableRow in tempDb.Query("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'"))
                {
                    string table = tableRow.GetString("name");
                    object exists = _db.Scalar("SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name = ?", table);
                    if (exists == null || Convert.ToInt64(exists) == 0L) continue; // 正式库没有这张表：不处理
                    List<string> have = new List<string>();
                    foreach (Row lr in _db.Query("PRAGMA table_info(" + table + ")"))
                        have.Add(lr.GetString("name"));
                    // 列名比较不区分大小写
                    HashSet<string> haveSet = new HashSet<string>(have, StringComparer.OrdinalIgnoreCase);
                    foreach (Row tr in tempDb.Query("PRAGMA table_info(" + table + ")"))
                    {
                        string col = tr.GetString("name");
                        if (haveSet.Contains(col)) continue;      // 已存在，跳过；不修改已有类型
                        if (tr.GetInt("pk") > 0) continue;        // 主键列不补
                        string t = tr.GetString("type") ?? "";
                        bool nn = tr.GetInt("notnull") != 0;
                        string dflt = tr.GetString("dflt_value");
                        // Example: a column declared INTEGER NOT NULL DEFAULT 0 becomes ALTER
                        // TABLE t ADD COLUMN c INTEGER NOT NULL DEFAULT 0, while TEXT NOT NULL
                        // with no default is only logged.
                        if (nn && string.IsNullOrEmpty(dflt))
                        {
                            LogUpgrade("跳过补列 " + table + "." + col + "（NOT NULL 且无默认值，需手工迁移）");
                            continue;                              // 无安全默认值，避免 NOT NULL ALTER 失败
                        }
                        string ddl = "ALTER TABLE " + table + " ADD COLUMN " + col + (t.Length > 0 ? " " + t : "") +
                                     (nn ? " NOT NULL" : "") + (string.IsNullOrEmpty(dflt) ? "" : " DEFAULT " + dflt);
                        // A failed ALTER is logged and the loop moves on to the next column.
                        try { _db.Exec(ddl); LogUpgrade("老库自动补列：" + table + "." + col); }
                        catch (Exception ex) { LogUpgrade("补列失败 " + table + "." + col + "：" + ex.Message); }
                    }
                }
                LogUpgrade("结构自检完成");
            }
            catch (Exception ex)
            {
                // Any other error ends the check early but is only logged, so Init goes on to the
                // migrations.
                LogUpgrade("结构自检异常：" + ex.Message);
            }
            finally
            {
                if (tempDb != null) { try { tempDb.Dispose(); } catch (Exception) { } }
                // Runs after Dispose so the file is no longer held open, and also removes the -wal
                // and -shm side files SQLite may leave.
                TryDelete(tempPath);
            }
        }

        private static void TryDelete(string path)
        {
            foreach (string p in new[] { path, path + "-wal", path + "-shm" })
            {
                try { if (File.Exists(p)) File.Delete(p); }
                catch (Exception) { }
            }
        }

        private static void LogUpgrade(string message)
        {
            // Appends to a fixed file in the temp folder with millisecond timestamps and ignores
            // write errors.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "telvoro-schema-upgrade.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine, new UTF8Encoding(false)); }
            catch (Exception) { }
        }

        /// <summary>
        /// Each step checks before it changes anything, so running this on every start is
        /// repeatable; schema_version is written only when it is not already "2".
        /// </summary>
        private void MigrateTables()
        {
            MigrateOldApiPort();                                  // WebAPI 旧端口 +10
            MigrateDishLimit();                                   // 限时限量列补列
            MigrateDishPrintLabel();                              // 出品打印小票开关补列
            MigrateOrderCouponCut();                              // 下单优惠券抵扣补列
            MigrateOrderPickup();                                 // 下单叫号+取餐序号补列
            MigrateKitchenPrintSplit();                           // 分类/菜品厨打模式与指定打印机补列
            MigrateComboGroup();                                  // 套餐分组补列
            MigrateOptionGroupMulti();                            // 加料组多选开关回填
            if (ConfigValue("schema_version") != "2")
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('schema_version', ?)", "2");
        }

        /// <summary>
        /// 旧版 WebAPI 端口 18080-18089 迁移为原端口 +10；其他端口不动。
        /// </summary>
        private void MigrateOldApiPort()
        {
            string raw = ConfigValue("api_port");
            if (string.IsNullOrEmpty(raw)) return;
            int port;
            if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) return;
            // Example: 18083 becomes 18093, while 18079, 18090 and non-numeric values stay as they
            // are; a migrated value falls outside the range, so a second run changes nothing.
            if (port < 18080 || port > 18089) return;
            _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('api_port', ?)", (port + 10).ToString(CultureInfo.InvariantCulture));
        }

        private void MigrateDishLimit()
        {
            // Every NOT NULL column added here carries a DEFAULT, which SQLite requires before it
            // will add such a column to an existing table.
            if (!HasColumn("dishes", "limit_qty")) _db.Exec("ALTER TABLE dishes ADD COLUMN limit_qty REAL NOT NULL DEFAULT -1");
            if (!HasColumn("dishes", "limit_date")) _db.Exec("ALTER TABLE dishes ADD COLUMN limit_date TEXT");
        }

        private void MigrateDishPrintLabel()
        {
            if (!HasColumn("dishes", "print_label")) _db.Exec("ALTER TABLE dishes ADD COLUMN print_label INTEGER NOT NULL DEFAULT 1");
        }

        private void MigrateComboGroup()
        {
            if (!HasColumn("combo_items", "group_id")) _db.Exec("ALTER TABLE combo_items ADD COLUMN group_id INTEGER NOT NULL DEFAULT 0");
        }

        /// <summary>加料组多选只回填一次，否则用户关闭多选后重启会被强制打开。</summary>
        private void MigrateOptionGroupMulti()
        {
            // Without the column there is nothing to fill and the flag stays unset, so the
            // backfill still runs once the column appears.
            if (!HasColumn("option_groups", "multi")) return;
            if (ConfigValue("option_multi_backfilled") == "1") return;
            // Turns on multi for groups of kind addon or whose name contains either keyword; all
            // other groups keep their value.
            _db.Exec("UPDATE option_groups SET multi = 1 WHERE kind = 'addon' OR name LIKE '%加料%' OR name LIKE '%小料%'");
            _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('option_multi_backfilled','1')");
        }

        private string ConfigValue(string key)
        {
            // Returns null when the key has no row and also when the query fails.
            try { Row r = _db.Query("SELECT value FROM config WHERE key = ?", key).First(); return r == null ? null : r.GetString("value"); }
            catch (Exception) { return null; }
        }

        private void MigrateOrderCouponCut()
        {
            if (!HasColumn("orders", "coupon_cut")) _db.Exec("ALTER TABLE orders ADD COLUMN coupon_cut REAL NOT NULL DEFAULT 0");
        }

        private void MigrateOrderPickup()
        {
            if (!HasColumn("orders", "pickup_no")) _db.Exec("ALTER TABLE orders ADD COLUMN pickup_no TEXT NOT NULL DEFAULT ''");
            if (!HasColumn("orders", "pickup_day")) _db.Exec("ALTER TABLE orders ADD COLUMN pickup_day TEXT NOT NULL DEFAULT ''");
        }

        /// <summary>
        /// 厨打分流：分类与菜品的打印模式、菜品指定打印机补列。
        /// </summary>
        private void MigrateKitchenPrintSplit()
        {
            if (!HasColumn("categories", "print_mode")) _db.Exec("ALTER TABLE categories ADD COLUMN print_mode TEXT NOT NULL DEFAULT ''");
            if (!HasColumn("dishes", "print_mode")) _db.Exec("ALTER TABLE dishes ADD COLUMN print_mode TEXT NOT NULL DEFAULT ''");
            if (!HasColumn("dishes", "print_printer")) _db.Exec("ALTER TABLE dishes ADD COLUMN print_printer INTEGER NOT NULL DEFAULT 0");
        }

        /// <summary>
        /// 判断表是否已有指定列。表名只来自内部固定常量，拼 PRAGMA 不经外部输入。
        /// </summary>
        public bool HasColumn(string table, string column)
        {
            foreach (Row r in _db.Query("PRAGMA table_info(" + table + ")"))
            {
                if (string.Equals(r.GetString("name"), column, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public void Dispose()
        {
            // Disposes the ISqlDatabase passed to the constructor, so other holders of it must not
            // use it afterwards.
            if (_db != null) _db.Dispose();
        }
    }
}
