/*
 * Decides whether an existing SQLite file belongs to this product and, if not, moves it and its
 * journal files into a sibling legacy folder so that a fresh database can be created next.
 * ArchiveIfLegacy is the entry point: it gets a verdict from ReasonOf, which opens the file
 * read-only and checks table names from TablesOf and column names from ColumnsOf against two fixed
 * lists. Only a non-null reason triggers the move. Pooled connections are cleared before any file
 * is moved.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace GarnoVik.Core.Db
{
    /// <summary>
    /// 本产品是从零售/进销存软件裁剪出来的餐饮版,产品边界决定数据库形态:
    /// 只收纳带校验的餐饮表。进不来的库(零售老库,或未来 schema 变动后残留的坏库)
    /// 整体归档,下次启动干净重建,绝不动它里面的行。
    /// </summary>
    public static class LegacyDatabaseGuard
    {
        // 采用一份带坏的旧库意味着后面每一句带命名列的 INSERT 都会炸,
        // 餐厅开业秒挂。要采用就在这里补缺表、缺列,绝不静默放过。
        private static readonly KeyValuePair<string, string[]>[] Required =
        {
            new KeyValuePair<string, string[]>("dining_tables",
                new[] { "area_id", "current_order_id", "bill_amount", "guest_count", "qr_token" }),
            new KeyValuePair<string, string[]>("areas", new[] { "sort_no", "disabled" }),
            new KeyValuePair<string, string[]>("dishes", new[] { "stock_mode", "sold_out", "cost_price" }),
            new KeyValuePair<string, string[]>("orders", new[] { "pay_status", "table_id", "payable" }),
            new KeyValuePair<string, string[]>("order_items", new[] { "spec_text", "addon_text", "seq" }),
        };

        // 零售版还没退役前曾与本产品共用过 POS.db,它的表留在老库里就是“来自零售软件”的证据。
        private static readonly string[] RetailTables =
            { "goods", "sales", "hang_orders", "suppliers", "purchase_orders" };

        /// <summary>
        /// Result of a successful archive; ArchiveIfLegacy returns null instead when nothing was
        /// moved.
        /// </summary>
        public sealed class Archive
        {
            public string Path;    // 归档去处
            public string Reason;  // 为什么判定不是本产品
        }

        /// <summary>库能读、留有零售表或表缺列:返回原因;库打不开或读取出错时返回 null,不归档。</summary>
        private static string ReasonOf(string dbPath)
        {
            // Any failure, such as a file that is not SQLite, lands in the catch and yields null,
            // so an unreadable file is left where it is rather than archived.
            try
            {
                var b = new SqliteConnectionStringBuilder
                {
                    DataSource = Path.GetFullPath(dbPath),
                    Mode = SqliteOpenMode.ReadOnly,
                };
                using (var conn = new SqliteConnection(b.ToString()))
                {
                    conn.Open();
                    var have = TablesOf(conn);
                    // Retail tables are checked before columns, so a file that has both problems
                    // reports the retail table. The first match in RetailTables order wins.
                    foreach (var r in RetailTables)
                    {
                        if (have.Contains(r)) return "库里还留着零售表 " + r;
                    }
                    // A table that exists must carry every listed column. For example, an orders
                    // table with pay_status and table_id but no payable returns "orders 缺少列
                    // payable".
                    foreach (var need in Required)
                    {
                        if (!have.Contains(need.Key)) continue;  // 整表缺失不算不合格
                        var cols = ColumnsOf(conn, need.Key);
                        foreach (var c in need.Value)
                        {
                            if (!cols.Contains(c)) return need.Key + " 缺少列 " + c;
                        }
                    }
                }
                return null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Names are lower-cased, so the case-sensitive Contains checks against the lower-case
        /// names in RetailTables and Required match whatever case the file used.
        /// </summary>
        private static List<string> TablesOf(SqliteConnection conn)
        {
            var list = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read()) list.Add(rd.GetString(0).ToLowerInvariant());
                }
            }
            return list;
        }

        /// <summary>
        /// The name comparison ignores case, so a column declared as Sort_No still satisfies
        /// sort_no. Column 1 of the table_info rows is the column name.
        /// </summary>
        private static HashSet<string> ColumnsOf(SqliteConnection conn, string table)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(" + table + ")";
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read()) set.Add(rd.GetString(1));
                }
            }
            return set;
        }

        /// <summary>
        /// 把不合格的库挪到同目录的 legacy 文件夹。挪之前必须清掉本进程的连接池
        /// (WAL 文件被池子长期占着)。库合格或不存在时返回 null。
        /// </summary>
        public static Archive ArchiveIfLegacy(string dbPath)
        {
            // A blank path or a missing file means nothing to judge, so null is returned and no
            // legacy folder is created.
            if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath)) return null;
            string reason = ReasonOf(dbPath);
            if (reason == null) return null;

            string dir = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(dbPath)) ?? ".", "legacy");
            Directory.CreateDirectory(dir);
            // The name carries a per-second local timestamp, so successive archives sort by time
            // within the one legacy folder.
            string stamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string dest = System.IO.Path.Combine(dir, "pos-legacy-" + stamp + ".db");

            // Pooled connections can keep the database and its WAL files open, and File.Move would
            // then fail on an open file.
            SqliteConnection.ClearAllPools();
            File.Move(dbPath, dest);
            // -wal/-shm 是这个库的半截日志。留在原地的话,搬完新库一开门,
            // SQLite 会把旧日志“回放”进新库 —— 归档等于白做。
            MoveIfExists(dbPath + "-wal", dest + "-wal");
            // Errors moving either journal file are swallowed by MoveIfExists, so the result is
            // still returned once the main file has moved.
            MoveIfExists(dbPath + "-shm", dest + "-shm");
            return new Archive { Path = dest, Reason = reason };
        }

        private static void MoveIfExists(string from, string to)
        {
            try { if (File.Exists(from)) File.Move(from, to); } catch (Exception) { }
        }
    }
}
