/*
 * Gives settled orders per-day pickup numbers, then tracks their kitchen progress for a pickup
 * screen and a call screen. Assign runs at checkout: it writes pickup_no and pickup_day on the
 * order and inserts a waiting pickup_tasks row. State and TaskJson show those tasks only while the
 * order is settled and paid. Ready stores finished item ids as a comma-separated string in
 * ready_items and marks the task ready; Ready and Recall each append a call_logs row, which
 * CallState reads back. Ready, Back and Recall go through LoadTask, so they fail for orders that
 * have no pickup task yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;

namespace GarnoVik.Core.Domain
{
    /// <summary>
    /// 取餐号 + 取餐屏 + 叫号。
    /// - 结账（付清）时才分配取餐号；每天按「前缀+流水」编号，跨天归零。
    /// - 出餐：可按单菜出，也可整单出；单菜全部出完后自动标 ready。
    /// - 叫号：每次出餐/重叫记一条叫号记录，叫号屏据此显示当前号和最近的号。
    /// </summary>
    public static class PickupService
    {
        /// <summary>结账分配取餐号：已有则不动（修账时进来也保持原号）；并建取餐任务。</summary>
        internal static void Assign(ApiContext ctx, ISqlDatabase db, Row order)
        {
            // A non-blank existing number ends the call at once, so no new number is drawn and no
            // task insert is tried.
            if ((order.GetString("pickup_no") ?? "").Trim().Length > 0) return;
            string type = order.GetString("order_type") ?? "dinein";
            string prefix = PrefixOf(ctx, type);
            // The day is local time, and NextSeq filters by it, so numbering starts again from 1
            // on each new date.
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            // NextSeq returns the highest suffix already used today for this prefix. For example,
            // if A001 and A007 exist today, seq is 8 and the number is "A008". The "000" format
            // only pads, so 1000 prints as "A1000".
            int seq = NextSeq(db, day, prefix) + 1;
            string pickupNo = prefix + seq.ToString("000", CultureInfo.InvariantCulture);
            db.Exec("UPDATE orders SET pickup_no = ?, pickup_day = ? WHERE id = ?",
                pickupNo, day, order.GetLong("id"));
            // OR IGNORE leaves an already existing conflicting task row as it is. An empty
            // ready_items means no dish is ready yet.
            db.Exec(@"INSERT OR IGNORE INTO pickup_tasks(order_no, pickup_no, state, ready_items, create_time)
                      VALUES(?, ?, 'waiting', '', ?)", order.GetString("order_no"), pickupNo, Biz.Now());
        }

        private static string PrefixOf(ApiContext ctx, string orderType)
        {
            // Order types other than delivery and takeout, including the "dinein" fallback, get
            // "A".
            string def = "A";
            if ("delivery".Equals(orderType)) def = "B";
            else if ("takeout".Equals(orderType)) def = "C";
            // A config key per order type can override the default. It is trimmed and upper-cased,
            // and a blank value falls back to the default letter.
            string p = (Biz.Cfg(ctx, "pickup_prefix_" + orderType, def) ?? def).Trim().ToUpperInvariant();
            return p.Length > 0 ? p : def;
        }

        private static int NextSeq(ISqlDatabase db, string day, string prefix)
        {
            // SQLite SUBSTR is 1-based, so starting at prefix length + 1 drops the prefix: with
            // prefix "B", "B012" gives "012", which casts to 12. IFNULL turns "no rows today" into
            // 0.
            object? v = db.Scalar(
                "SELECT IFNULL(MAX(CAST(SUBSTR(pickup_no, ?) AS INTEGER)), 0) FROM orders WHERE pickup_day = ? AND pickup_no LIKE ?",
                prefix.Length + 1, day, prefix + "%");
            return v == null ? 0 : Convert.ToInt32(v);
        }

        /// <summary>进行中的取餐单：待做优先 + 最近已出餐（取餐屏只展示这几个）。</summary>
        public static JObject State(ApiContext ctx, ApiRequest req)
        {
            ApiServer.RequireLogin(req, ctx);
            ISqlDatabase db = ctx.Db.Db();
            var waiting = new JArray();
            // Oldest tasks come first (ascending task id), up to 200. Orders no longer settled or
            // paid drop off the screen even if their task is still waiting.
            foreach (Row t in db.Query(@"SELECT t.* FROM pickup_tasks t JOIN orders o ON o.order_no = t.order_no
                                         WHERE t.state = 'waiting' AND o.status = 'settled' AND o.pay_status = 'paid' ORDER BY t.id LIMIT 200"))
            {
                waiting.Add(TaskJson(db, t));
            }
            var done = new JArray();
            // Ready tasks come newest first, with task id breaking ties, up to 50. They carry no
            // item lines.
            foreach (Row t in db.Query(@"SELECT t.* FROM pickup_tasks t JOIN orders o ON o.order_no = t.order_no
                                         WHERE t.state = 'ready' AND o.status = 'settled' AND o.pay_status = 'paid'
                                         ORDER BY t.ready_time DESC, t.id DESC LIMIT 50"))
            {
                var jo = new JObject();
                jo["orderNo"] = t.GetString("order_no");
                jo["pickupNo"] = t.GetString("pickup_no");
                // Stored times may use an ISO "T" separator; it becomes a space for display.
                jo["readyTime"] = (t.GetString("ready_time") ?? "").Replace("T", " ");
                done.Add(jo);
            }
            return new JObject { ["waiting"] = waiting, ["done"] = done };
        }

        private static JObject TaskJson(ISqlDatabase db, Row t)
        {
            var jo = new JObject();
            string orderNo = t.GetString("order_no")!;
            jo["orderNo"] = orderNo;
            jo["pickupNo"] = t.GetString("pickup_no");
            jo["createTime"] = (t.GetString("create_time") ?? "").Replace("T", " ");
            // Item ids are compared as invariant strings, matching how Ready writes them into
            // ready_items.
            HashSet<string> okSet = ParseIds(t.GetString("ready_items"));
            var items = new JArray();
            // Cancelled lines are left out, and the order follows seq then id, the same filter
            // JoinAllItemIds uses.
            foreach (Row i in db.Query(@"SELECT i.id, i.dish_name, i.qty, i.spec_text, i.addon_text
                                         FROM order_items i WHERE i.order_id = (SELECT id FROM orders WHERE order_no = ?)
                                         AND i.status <> 'cancelled' ORDER BY i.seq, i.id", orderNo))
            {
                var line = new JObject();
                line["id"] = i.GetLong("id");
                line["dishName"] = i.GetString("dish_name") ?? "";
                line["qty"] = i.GetDouble("qty");
                line["spec"] = Biz.Join(" ", i.GetString("spec_text"), i.GetString("addon_text"));
                line["ready"] = okSet.Contains(i.GetLong("id").ToString(CultureInfo.InvariantCulture));
                items.Add(line);
            }
            jo["items"] = items;
            return jo;
        }

        /// <summary>出餐：整单或单菜，每次出餐记一条叫号记录。</summary>
        public static JObject Ready(ApiContext ctx, ApiRequest req)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_KITCHEN");
            ISqlDatabase db = ctx.Db.Db();
            string orderNo = Biz.S(req, "orderNo");
            long itemId = Biz.JLong(req.Body, "itemId", 0);
            Row task = LoadTask(db, orderNo);
            // A ready task is returned untouched, so neither a per-item nor a whole-order request
            // writes anything or adds a call.
            if ("ready".Equals(task.GetString("state")))  // 已出餐：不重复叫号，直接告诉前端
            {
                return new JObject { ["state"] = "ready" };
            }
            string pickupNo = task.GetString("pickup_no")!;
            HashSet<string> set = ParseIds(task.GetString("ready_items"));
            if (itemId > 0)
            {
                // The item must belong to this order and not be cancelled; otherwise the request
                // fails with NotFound.
                if (db.Scalar("SELECT id FROM order_items WHERE id = ? AND order_id = (SELECT id FROM orders WHERE order_no = ?) AND status <> 'cancelled'",
                        itemId, orderNo) == null)
                {
                    throw ApiException.NotFound("这道菜不在这个单里");
                }
                string key = itemId.ToString(CultureInfo.InvariantCulture);
                // An item already marked ready causes no write and no call log; the method just
                // returns the current state.
                if (!set.Contains(key))
                {
                    set.Add(key);
                    // The remaining count is taken after the new id is added. For example, with
                    // items 5 and 9 and a set of {5, 9}, the count is 0 and the task becomes
                    // ready. InList puts only ids that parse as numbers into the SQL text.
                    object? left = db.Scalar(@"SELECT COUNT(1) FROM order_items WHERE order_id = (SELECT id FROM orders WHERE order_no = ?)
                                               AND status <> 'cancelled' AND id NOT IN (" + InList(set) + ")", orderNo);
                    bool allDone = left != null && Convert.ToInt64(left) == 0;
                    db.Exec("UPDATE pickup_tasks SET ready_items = ? WHERE id = ?", string.Join(",", JoinKeys(set)), task.GetLong("id"));
                    // Each dish that is finished logs a call carrying its item id, with recall set
                    // to 0.
                    InsertCall(db, orderNo, pickupNo, itemId, 0);
                    if (allDone) db.Exec("UPDATE pickup_tasks SET state = 'ready', ready_time = ? WHERE id = ?", Biz.Now(), task.GetLong("id"));
                }
            }
            else  // 整单出餐（未上队列的菜也一并出）
            {
                // Whole-order readiness overwrites ready_items with every current non-cancelled
                // item id. Its call row uses item id 0.
                db.Exec("UPDATE pickup_tasks SET state = 'ready', ready_items = ?, ready_time = ? WHERE id = ?",
                    JoinAllItemIds(db, orderNo), Biz.Now(), task.GetLong("id"));
                InsertCall(db, orderNo, pickupNo, 0, 0);
            }
            // The state is read back so the reply shows whether the last dish flipped the task to
            // ready. If the row is missing, the reply says "ready".
            Rows again = db.Query("SELECT state FROM pickup_tasks WHERE id = ?", task.GetLong("id"));
            Row? row = again.First();
            return new JObject { ["state"] = row == null ? "ready" : row.GetString("state")! };
        }

        /// <summary>回退：已出餐的单退回进行中（叫错号/出完后发现没做完时用）。</summary>
        public static JObject Back(ApiContext ctx, ApiRequest req)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_KITCHEN");
            ISqlDatabase db = ctx.Db.Db();
            Row task = LoadTask(db, Biz.S(req, "orderNo"));
            // A task that is not ready is reported with its state and left unchanged.
            if (!"ready".Equals(task.GetString("state"))) return new JObject { ["state"] = task.GetString("state") };
            // Clearing ready_items makes every dish show as not ready again. Existing call_logs
            // rows are kept.
            db.Exec("UPDATE pickup_tasks SET state = 'waiting', ready_items = '', ready_time = NULL WHERE id = ?", task.GetLong("id"));
            return new JObject { ["state"] = "waiting" };
        }

        /// <summary>重新叫号：记一条重叫记录，返回取餐号。</summary>
        public static JObject Recall(ApiContext ctx, ApiRequest req)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_KITCHEN");
            ISqlDatabase db = ctx.Db.Db();
            Row task = LoadTask(db, Biz.S(req, "orderNo"));
            // Recall works in any task state and sets recall to 1, which CallState passes on as
            // the current call's flag.
            InsertCall(db, task.GetString("order_no")!, task.GetString("pickup_no")!, 0, 1);
            return new JObject { ["pickupNo"] = task.GetString("pickup_no") };
        }

        private static Row LoadTask(ISqlDatabase db, string orderNo)
        {
            Row? t = db.Query("SELECT * FROM pickup_tasks WHERE order_no = ?", orderNo).First();
            if (t == null) throw ApiException.NotFound("这个单不在取餐队列里（结账后才会分配取餐号）");
            return t;
        }

        private static void InsertCall(ISqlDatabase db, string orderNo, string pickupNo, long itemId, int recall)
        {
            db.Exec("INSERT INTO call_logs(order_no, pickup_no, item_id, recall, create_time) VALUES(?,?,?,?,?)",
                orderNo, pickupNo, itemId, recall, Biz.Now());
        }

        /// <summary>叫号屏数据：当前号（最新一条）+ 最近几条不重复的号。</summary>
        public static JObject CallState(ApiContext ctx, ApiRequest req)
        {
            ApiServer.RequireLogin(req, ctx);
            ISqlDatabase db = ctx.Db.Db();
            var jo = new JObject();
            Row? last = db.Query("SELECT * FROM call_logs ORDER BY id DESC LIMIT 1").First();
            // seq is the id of the newest call, or 0 when there are no calls.
            jo["seq"] = last == null ? 0L : last.GetLong("id");
            var recent = new JArray();
            if (last == null)
            {
                jo["current"] = null;
                jo["recent"] = recent;
                return jo;
            }
            string curNo = last.GetString("pickup_no")!;
            var cur = new JObject();
            cur["pickupNo"] = curNo;
            cur["orderNo"] = last.GetString("order_no");
            cur["time"] = (last.GetString("create_time") ?? "").Replace("T", " ");
            cur["recall"] = last.GetInt("recall");
            jo["current"] = cur;
            var seen = new HashSet<string>();
            // The loop scans up to 30 earlier calls, newest first, skipping the current number and
            // repeats, and keeps at most 3. For example, with ids 1–5 holding A001, A002, A003,
            // A002, A003, the current call is A003 and recent is [A002, A001].
            foreach (Row r in db.Query("SELECT pickup_no FROM call_logs WHERE id < ? ORDER BY id DESC LIMIT 30", last.GetLong("id")))
            {
                string no = r.GetString("pickup_no")!;
                if (string.Equals(no, curNo, StringComparison.Ordinal) || !seen.Add(no)) continue;
                recent.Add(no);
                if (recent.Count >= 3) break;
            }
            jo["recent"] = recent;
            return jo;
        }

        /// <summary>
        /// Parts are trimmed and empty ones dropped, so "3, 5,,3" gives {"3", "5"}; null or empty
        /// input gives an empty set.
        /// </summary>
        private static HashSet<string> ParseIds(string? csv)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (string part in (csv ?? "").Split(','))
            {
                string p = part.Trim();
                if (p.Length > 0) set.Add(p);
            }
            return set;
        }

        /// <summary>
        /// The set is copied into a list so string.Join can write it back as ready_items.
        /// </summary>
        private static IEnumerable<string> JoinKeys(HashSet<string> set) => new List<string>(set);

        private static string InList(HashSet<string> set)
        {
            var ids = new List<string>();
            foreach (string s in set)
            {
                long v;
                if (long.TryParse(s, out v)) ids.Add(v.ToString(CultureInfo.InvariantCulture));
            }
            // Non-numeric entries are skipped. "0" is used when nothing is left, so the NOT IN
            // list is never empty.
            return ids.Count > 0 ? string.Join(",", ids.ToArray()) : "0";
        }

        private static string JoinAllItemIds(ISqlDatabase db, string orderNo)
        {
            // Returns an empty string when the order has no non-cancelled items.
            Rows rows = db.Query("SELECT i.id FROM order_items i WHERE i.order_id = (SELECT id FROM orders WHERE order_no = ?) AND i.status <> 'cancelled' ORDER BY i.seq, i.id", orderNo);
            var ids = new List<string>();
            foreach (Row r in rows)
            {
                ids.Add(r.GetLong("id").ToString(CultureInfo.InvariantCulture));
            }
            return string.Join(",", ids.ToArray());
        }
    }
}
