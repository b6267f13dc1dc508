/*
 * Turns the business tables listed in Tables into a JSON object keyed by table name, where each
 * table holds an array of row objects whose values are strings or null, and loads that shape back.
 * Export and Restore work on an in-memory JObject. ExportToFile, VerifyFile and RestoreFromFile
 * stream the same shape through Newtonsoft readers and writers. WriteAutoSnapshotFile chains the
 * streaming export, a read-back check and PruneAutoSnapshots, and deletes its own file if either
 * step throws. Each restore replaces the tables found in the JSON within a single InTransaction
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Db
{
    public static class DbBackup
    {
        /// <summary>备份与恢复涉及的业务表集合。新增业务表时必须在此同步，避免数据静默丢失。</summary>
        public static readonly IList<string> Tables = new List<string>
        {
            "areas","dining_tables","categories","dishes","dish_specs","dish_addons","dish_option_groups","combo_groups","combo_items",
            "option_groups","option_items","price_periods",
            "materials","dish_bom","material_flow","orders","order_items","order_payments","refunds","refund_items",
            "printers","print_rules","calls","shifts","member_categories","members","points_flow","balance_flow",
            "recharges","rules","coupons","pay_methods","users","roles","role_permissions",
        };

        /// <summary>每批读取行数。导出时分批读取，不整表读入内存。</summary>
        public const int ExportBatchSize = 5000;

        /// <summary>自动快照保留份数。</summary>
        public const int AutoKeep = 10;

        /// <summary>
        /// Reads every table whole inside one transaction, so the snapshot is consistent across
        /// tables but every row sits in memory; each value goes through GetString, so numbers come
        /// out as JSON strings.
        /// </summary>
        public static JObject Export(ISqlDatabase db)
        {
            JObject result = null;
            db.InTransaction(delegate
            {
                JObject obj = new JObject();
                foreach (string table in Tables)
                {
                    JArray arr = new JArray();
                    foreach (Row row in db.Query("SELECT * FROM " + table))
                    {
                        JObject o = new JObject();
                        foreach (string col in row.Columns())
                        {
                            string v = row.GetString(col);
                            o[col] = v == null ? JValue.CreateNull() : (JToken)v;
                        }
                        arr.Add(o);
                    }
                    obj[table] = arr;
                }
                result = obj;
            });
            return result;
        }

        /// <summary>
        /// Returns true as soon as any listed table has a non-empty array; unknown keys, empty
        /// arrays and non-array values count for nothing, so an object holding only "orders": [] is
        /// rejected.
        /// </summary>
        public static bool LooksValid(JObject data)
        {
            if (data == null) return false;
            foreach (string name in Tables)
            {
                JToken t = data[name];
                if (t != null && t.Type == JTokenType.Array && t.HasValues) return true;
            }
            return false;
        }

        /// <summary>
        /// 库里是否有真实业务数据：orders / dishes / members 任一表有行即视为有。
        /// </summary>
        public static bool HasBusinessData(ISqlDatabase db)
        {
            string[] probes = { "orders", "dishes", "members" };
            foreach (string table in probes)
            {
                object c = db.Scalar("SELECT COUNT(*) FROM " + table);
                // A null count is treated as no rows.
                if (c != null && Convert.ToInt64(c, CultureInfo.InvariantCulture) > 0L) return true;
            }
            return false;
        }

        /// <summary>
        /// 流式导出到文件：每张表先取 MAX(rowid)，再按 rowid 区间分批读写，
        /// 单批内存不随数据量线性增长。应在 InTransaction 内调用（跨批一致性）。
        /// 空表同样写出 []，保证产物是合法 JSON。
        /// </summary>
        public static void ExportToFile(ISqlDatabase db, string path)
        {
            if (db == null) throw new ArgumentNullException("db");
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");

            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
            using (JsonTextWriter w = new JsonTextWriter(sw))
            {
                w.WriteStartObject();
                foreach (string t in Tables)
                {
                    w.WritePropertyName(t);
                    w.WriteStartArray();
                    // The upper bound is fixed once per table, so rows inserted after this point
                    // are not exported; an empty table gives 0, the loop below never runs, and []
                    // is written.
                    long maxId = Convert.ToInt64(db.Scalar("SELECT IFNULL(MAX(rowid),0) FROM " + t) ?? 0L, CultureInfo.InvariantCulture);
                    long lastId = 0L;
                    while (lastId < maxId)
                    {
                        // Keyset paging on rowid, where each batch starts after the largest rowid
                        // already written. Example with rowids 1..12000: batches end at 5000,
                        // 10000 and 12000, then lastId equals maxId and the loop stops. The __rid
                        // alias carries the rowid alongside the real columns.
                        Rows batch = db.Query("SELECT rowid AS __rid, * FROM " + t + " WHERE rowid > ? AND rowid <= ? ORDER BY rowid LIMIT " + ExportBatchSize.ToString(), lastId, maxId);
                        // Prevents endless looping when no row remains in (lastId, maxId], because
                        // lastId could not advance.
                        if (batch.IsEmpty()) break;
                        foreach (Row row in batch)
                        {
                            long rid = row.GetLong("__rid");
                            if (rid > lastId) lastId = rid;
                            w.WriteStartObject();
                            foreach (string col in row.Columns())
                            {
                                // The helper column is dropped, so files have the same shape as
                                // Export's output.
                                if (col == "__rid") continue;
                                string v = row.GetString(col);
                                w.WritePropertyName(col);
                                if (v == null) w.WriteNull();
                                else w.WriteValue(v);
                            }
                            w.WriteEndObject();
                        }
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();
            }
        }

        /// <summary>
        /// 校验备份文件：任一 Tables 中业务表数组内含至少一行对象即视为有效。
        /// 坏 JSON 返回 false。
        /// </summary>
        public static bool VerifyFile(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                using (JsonTextReader r = new JsonTextReader(sr))
                {
                    bool hit = false;
                    bool inKnown = false;
                    // Reads to the end even after a hit, so a file that is cut short after its
                    // first row still throws and returns false.
                    while (r.Read())
                    {
                        // Depth-1 property names are the top-level table keys, and a StartObject
                        // at depth 2 is a row inside that table's array.
                        if (r.TokenType == JsonToken.PropertyName && r.Depth == 1)
                        {
                            string name = r.Value == null ? null : r.Value.ToString();
                            // inKnown stays set until the next top-level key, so rows under
                            // unknown keys are never counted.
                            inKnown = name != null && Tables.Contains(name);
                        }
                        else if (r.TokenType == JsonToken.StartObject && r.Depth == 2 && inKnown)
                        {
                            hit = true;
                        }
                    }
                    return hit;
                }
            }
            catch (Exception)
            {
                // A missing file, unreadable text and malformed JSON all end up here.
                return false;
            }
        }

        /// <summary>
        /// 流式恢复：逐行读取并插入，避免一次性解析整份为 JObject 导致内存峰值翻倍。
        /// 一行都没有恢复时拒绝恢复，整个事务回滚。
        /// </summary>
        public static void RestoreFromFile(ISqlDatabase db, string path)
        {
            if (db == null) throw new ArgumentNullException("db");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new FileNotFoundException("备份文件不存在", path);

            db.InTransaction(delegate
            {
                int rowsInserted = 0;
                using (FileStream fs = File.OpenRead(path))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, true))
                using (JsonTextReader r = new JsonTextReader(sr))
                {
                    // Keeps date-like strings as their original text instead of DateTime values,
                    // so they are inserted back unchanged.
                    r.DateParseHandling = DateParseHandling.None;
                    if (!r.Read() || r.TokenType != JsonToken.StartObject)
                        throw new ArgumentException("备份文件格式无效：根节点不是对象");
                    while (r.Read() && r.TokenType != JsonToken.EndObject)
                    {
                        if (r.TokenType != JsonToken.PropertyName) continue;
                        string name = Convert.ToString(r.Value, CultureInfo.InvariantCulture);
                        if (!r.Read()) break;
                        // Unknown keys and non-array values are skipped whole and their tables are
                        // not cleared; tables absent from the file keep their current rows.
                        if (!Tables.Contains(name) || r.TokenType != JsonToken.StartArray) { r.Skip(); continue; }
                        // A table is cleared only once its array has begun, and before any of its
                        // rows are inserted.
                        db.Exec("DELETE FROM " + name);
                        while (r.Read() && r.TokenType != JsonToken.EndArray)
                        {
                            if (r.TokenType != JsonToken.StartObject) { r.Skip(); continue; }
                            StringBuilder cols = new StringBuilder();
                            StringBuilder ph = new StringBuilder();
                            List<object> vals = new List<object>();
                            while (r.Read() && r.TokenType != JsonToken.EndObject)
                            {
                                if (r.TokenType != JsonToken.PropertyName) continue;
                                string col = Convert.ToString(r.Value, CultureInfo.InvariantCulture);
                                if (!r.Read()) break;
                                object v = null;
                                if (r.TokenType != JsonToken.Null)
                                    v = r.Value == null ? null : Convert.ToString(r.Value, CultureInfo.InvariantCulture);
                                if (cols.Length > 0) { cols.Append(','); ph.Append(','); }
                                // Column names come from the file and are quoted; values are
                                // always passed as parameters.
                                cols.Append(QuoteName(col)); ph.Append('?'); vals.Add(v);
                            }
                            // An empty object {} inserts nothing and does not count toward
                            // rowsInserted.
                            if (cols.Length == 0) continue;
                            db.Exec("INSERT INTO " + name + "(" + cols + ") VALUES(" + ph + ")", vals.ToArray());
                            rowsInserted++;
                        }
                    }
                }
                if (rowsInserted == 0)
                    throw new ArgumentException("备份内容无效：未找到任何业务表，已拒绝恢复以保护数据");
            });
        }

        public static void Restore(ISqlDatabase db, JObject data)
        {
            if (!LooksValid(data)) throw new ArgumentException("备份内容无效：未找到任何业务表，已拒绝恢复以保护数据");
            db.InTransaction(delegate
            {
                foreach (string table in Tables)
                {
                    JToken rows = data[table];
                    if (rows == null) continue;
                    // A key present with a non-array value still clears its table, because DELETE
                    // runs before the type check; absent keys leave the table alone.
                    db.Exec("DELETE FROM " + table);
                    if (rows.Type != JTokenType.Array) continue;
                    foreach (JToken row in rows)
                    {
                        JObject obj = row as JObject;
                        if (obj == null) continue;
                        StringBuilder cols = new StringBuilder();
                        StringBuilder ph = new StringBuilder();
                        List<object> vals = new List<object>();
                        foreach (JProperty p in obj.Properties())
                        {
                            if (cols.Length > 0) { cols.Append(','); ph.Append(','); }
                            cols.Append(QuoteName(p.Name));
                            ph.Append('?');
                            // Non-null tokens become text through ToString, so a nested object or
                            // array would be stored as its JSON text.
                            vals.Add(p.Value.Type == JTokenType.Null ? null : p.Value.ToString());
                        }
                        if (cols.Length == 0) continue;
                        db.Exec("INSERT INTO " + table + "(" + cols + ") VALUES(" + ph + ")", vals.ToArray());
                    }
                }
            });
        }

        /// <summary>列名来自备份文件，拼入 SQL 前按标识符转义。</summary>
        private static string QuoteName(string name)
        {
            // Doubles embedded quotes, so a column named a"b becomes "a""b", and null becomes "".
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// 把当前库流式导出为自动快照文件，写后回读校验，并立即裁剪保留份数。
        /// </summary>
        public static string WriteAutoSnapshotFile(ISqlDatabase db, string dir, string tag, DateTime now)
        {
            Directory.CreateDirectory(dir);
            // Names follow the pattern auto_<tag>_yyyyMMdd_HHmmss.json, whose fixed-width
            // timestamp lets PruneAutoSnapshots sort by name.
            string file = Path.Combine(dir, "auto_" + tag + "_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
            try
            {
                ExportToFile(db, file);
                if (!VerifyFile(file)) throw new InvalidOperationException("快照写入后回读校验失败");
            }
            catch (Exception)
            {
                // Removes the partial or unverified file so none is left behind, then rethrows the
                // original exception.
                try { File.Delete(file); } catch (Exception) { }
                throw;
            }
            // Pruning runs only after a verified write, so a failed export never deletes older
            // snapshots.
            PruneAutoSnapshots(dir, tag, AutoKeep);
            return file;
        }

        /// <summary>由已持有的快照对象写出自动快照文件。</summary>
        public static string WriteAutoSnapshot(JObject data, string dir, string tag, DateTime now)
        {
            if (data == null) throw new ArgumentNullException("data");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "auto_" + tag + "_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
            // Unlike WriteAutoSnapshotFile, this path has no read-back check.
            File.WriteAllText(file, data.ToString(), new UTF8Encoding(false));
            PruneAutoSnapshots(dir, tag, AutoKeep);
            return file;
        }

        /// <summary>
        /// Deletes the oldest auto_&lt;tag&gt;_*.json files until keep remain and swallows every
        /// error. Example: 13 files with keep 10 deletes the first 3 after sorting.
        /// </summary>
        public static void PruneAutoSnapshots(string dir, string tag, int keep)
        {
            try
            {
                string[] files = Directory.GetFiles(dir, "auto_" + tag + "_*.json");
                if (files.Length <= keep) return;
                Array.Sort(files, StringComparer.Ordinal); // 时间戳文件名，字典序即时间序
                for (int i = 0; i < files.Length - keep; i++)
                {
                    try { File.Delete(files[i]); } catch (Exception) { }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
