/*
 * Request handlers for dining areas, tables and their order lifecycle (open, transfer, merge,
 * split, clear), table QR ordering codes and customer service calls. Each handler takes the
 * database from ctx.Db.Db(), reads fields through the Biz helpers, runs SQL and returns a JObject
 * or JArray. Many of them record an operator log entry. A dining_tables row caches its current
 * order: current_order_id, status, guest_count, bill_amount, bill_items and open_time. Handlers
 * that move orders or items either write these columns directly or call OrderService.Recalc and
 * then SyncTable, so the table and the order stay consistent.
 */
using System;
using System.Text;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;
using GarnoVik.Core.Qr;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Domain
{
    /// <summary>区域 / 桌台 / 扫码点餐 / 呼叫。</summary>
    public static class TableService
    {
        // ---------------- 区域 ----------------
        public static JArray Areas(ISqlDatabase db, bool includeDisabled)
        {
            // Hiding disabled areas is optional, but table_count always counts only enabled
            // tables.
            var cond = includeDisabled ? "" : " WHERE disabled = 0";
            return Biz.Array(db.Query(
                "SELECT a.*, (SELECT COUNT(1) FROM dining_tables t WHERE t.area_id = a.id AND t.disabled = 0) AS table_count " +
                "FROM areas a" + cond + " ORDER BY a.sort_no, a.id"));
        }

        public static JObject SaveArea(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            long id = Biz.L(req, "id", 0);
            string name = Biz.S(req, "name");
            if (name.Length == 0) throw ApiException.BadRequest("区域名称不能为空");
            // The id <> ? condition skips the row being edited, so saving an area under its
            // current name does not report it as a duplicate.
            if (db.Scalar("SELECT id FROM areas WHERE name = ? AND id <> ?", name, id) != null)
                throw ApiException.BadRequest("区域已存在：" + name);
            int sort = (int)Biz.L(req, "sortNo", 0);
            bool disabled = Biz.B(req, "disabled", false);
            if (id > 0)
            {
                db.Exec("UPDATE areas SET name = ?, sort_no = ?, disabled = ? WHERE id = ?", name, sort, disabled ? 1 : 0, id);
            }
            else
            {
                db.Exec("INSERT INTO areas(name, sort_no, disabled, create_time) VALUES(?,?,?,?)",
                    name, sort, disabled ? 1 : 0, Biz.Now());
                // LastInsertId is read right after the INSERT so that it refers to this new row.
                id = db.LastInsertId();
            }
            return new JObject { ["id"] = id };
        }

        public static void DeleteArea(ApiRequest req, ApiContext ctx, long id)
        {
            var db = ctx.Db.Db();
            // Disabled tables also count here, so an area cannot be deleted while any table row
            // still points at it.
            long n = Biz.Long(db, "SELECT COUNT(1) FROM dining_tables WHERE area_id = ?", id);
            if (n > 0) throw ApiException.BadRequest("该区域下还有 " + n + " 张桌台，请先删除或移走");
            db.Exec("DELETE FROM areas WHERE id = ?", id);
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "area.delete", id.ToString(), "");
        }

        // ---------------- 桌台 ----------------
        public static JArray Tables(ApiContext ctx, ApiRequest req)
        {
            var db = ctx.Db.Db();
            // Placeholders are appended to sql and values to args in the same order; the two must
            // stay aligned.
            var args = new System.Collections.Generic.List<object>();
            var sql = new StringBuilder(
                "SELECT t.*, IFNULL(a.name, '') AS area_name, IFNULL(a.sort_no, 0) AS area_sort, " +
                "IFNULL(o.order_no, '') AS order_no, IFNULL(o.status, '') AS order_status, " +
                "IFNULL(o.pay_status, '') AS pay_status, IFNULL(o.guest_count, 0) AS order_guests " +
                "FROM dining_tables t LEFT JOIN areas a ON a.id = t.area_id " +
                "LEFT JOIN orders o ON o.id = t.current_order_id WHERE 1 = 1");
            long areaId = Biz.QLong(req, "areaId", 0);
            if (areaId > 0) { sql.Append(" AND t.area_id = ?"); args.Add(areaId); }
            // Disabled tables are included only when the query value is exactly "1".
            if (!"1".Equals(req.QueryParam("includeDisabled"))) sql.Append(" AND t.disabled = 0");
            // Tables with no area sort as area order 0, ahead of or alongside areas with sort
            // number 0.
            sql.Append(" ORDER BY IFNULL(a.sort_no, 0), t.sort_no, t.id");

            var rows = db.Query(sql.ToString(), args.ToArray());
            var arr = new JArray();
            // One now for the whole list, so every row's openMinutes is measured against the same
            // moment.
            DateTime now = DateTime.Now;
            foreach (var r in rows)
            {
                var o = Biz.Dict(r);
                o["statusText"] = Biz.StatusText(r.GetString("status"));
                o["orderStatusText"] = Biz.StatusText(r.GetString("order_status"));
                o["openMinutes"] = OpenMinutes(r.GetString("open_time"), now);
                // A table counts as occupied by whether it has an order id, not by its status
                // text.
                o["seated"] = r.GetLong("current_order_id") > 0;
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>已开台时长（分钟）。开台时间缺失或解析失败按 0 处理。</summary>
        private static int OpenMinutes(string openTime, DateTime now)
        {
            if (string.IsNullOrEmpty(openTime)) return 0;
            DateTime t;
            if (!DateTime.TryParse(openTime, out t)) return 0;
            // The value is truncated: opened at 12:00 and read at 12:45:30 gives 45. A future open
            // time, from clock drift, would be negative and is clamped to 0 below.
            int minutes = (int)(now - t).TotalMinutes;
            return minutes < 0 ? 0 : minutes;
        }

        public static JObject SaveTable(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            long id = Biz.L(req, "id", 0);
            string name = Biz.S(req, "name");
            if (name.Length == 0) throw ApiException.BadRequest("桌台名称不能为空");
            long areaId = Biz.L(req, "areaId", 0);
            int seats = (int)Biz.L(req, "seats", 4);
            int sort = (int)Biz.L(req, "sortNo", 0);
            bool disabled = Biz.B(req, "disabled", false);
            // Names are checked across all areas, so two tables in different areas still cannot
            // share a name.
            if (db.Scalar("SELECT id FROM dining_tables WHERE name = ? AND id <> ?", name, id) != null)
                throw ApiException.BadRequest("桌台名称已存在：" + name);

            if (id > 0)
            {
                // An update leaves status and current_order_id alone, so editing an occupied table
                // does not release it; only a new table starts as 'free'.
                db.Exec("UPDATE dining_tables SET name = ?, area_id = ?, seats = ?, sort_no = ?, disabled = ?, update_time = ? WHERE id = ?",
                    name, areaId, seats, sort, disabled ? 1 : 0, Biz.Now(), id);
            }
            else
            {
                db.Exec("INSERT INTO dining_tables(name, area_id, seats, status, sort_no, disabled, create_time) " +
                    "VALUES(?,?,?,'free',?,?,?)", name, areaId, seats, sort, disabled ? 1 : 0, Biz.Now());
                id = db.LastInsertId();
            }
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "table.save", name, "");
            return new JObject { ["id"] = id };
        }

        /// <summary>批量建桌：A01-A12 这样连号生成。已存在的名称自动跳过。</summary>
        public static JObject BatchTables(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            long areaId = Biz.L(req, "areaId", 0);
            string prefix = Biz.S(req, "prefix", "A");
            int from = (int)Biz.L(req, "from", 1);
            int count = (int)Biz.L(req, "count", 8);
            int seats = (int)Biz.L(req, "seats", 4);
            // Requests for 0 tables or for more than 200 are refused before anything is inserted.
            if (count <= 0 || count > 200) throw ApiException.BadRequest("数量需在 1-200 之间");
            int created = 0;
            for (int i = 0; i < count; i++)
            {
                // With prefix "A", from 1 and count 12 this gives A01…A12 with sort_no 10…120. The
                // "00" format only sets a minimum width, so 100 becomes "A100".
                string name = prefix + (from + i).ToString("00");
                // Existing names are skipped and not counted, so created can be smaller than
                // count.
                if (db.Scalar("SELECT id FROM dining_tables WHERE name = ?", name) != null) continue;
                db.Exec("INSERT INTO dining_tables(name, area_id, seats, status, sort_no, disabled, create_time) " +
                    "VALUES(?,?,?,'free',?,0,?)", name, areaId, seats, (from + i) * 10, Biz.Now());
                created++;
            }
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "table.batch", prefix + from, created + " 张");
            return new JObject { ["created"] = created };
        }

        public static void DeleteTable(ApiRequest req, ApiContext ctx, long id)
        {
            var db = ctx.Db.Db();
            var t = db.Query("SELECT * FROM dining_tables WHERE id = ?", id).First();
            // Deleting a table that no longer exists is a silent no-op.
            if (t == null) return;
            // A table holding an order must be settled or cleared first, so an order is never left
            // pointing at a deleted table.
            if (t.GetLong("current_order_id") > 0)
                throw ApiException.BadRequest("桌台正在使用，请先结账或清台");
            db.Exec("DELETE FROM dining_tables WHERE id = ?", id);
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "table.delete", t.GetString("name"), "");
        }

        // ---------------- 开台 ----------------
        public static JObject Open(ApiRequest req, ApiContext ctx, string source)
        {
            long tableId = Biz.L(req, "tableId", 0);
            int guests = (int)Biz.L(req, "guestCount", 0);
            var r = OrderService.OpenTable(ctx, tableId, guests, source, ApiServer.OperatorOf(req, ctx));
            // The response carries the refreshed table list, filtered by the same request's query
            // parameters.
            r["tables"] = Tables(ctx, req);
            return r;
        }

        // ---------------- 转台 ----------------
        public static JObject Transfer(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            long toTable = Biz.L(req, "toTableId", 0);
            string orderNo = Biz.S(req, "orderNo");
            long fromTable = Biz.L(req, "fromTableId", 0);

            Row o = null;
            // An order number takes precedence; the source table's open order is used only when no
            // number is given.
            if (orderNo.Length > 0)
                o = db.Query("SELECT * FROM orders WHERE order_no = ?", orderNo).First();
            else if (fromTable > 0)
                o = OrderService.OpenOrderOfTable(db, fromTable);
            if (o == null) throw ApiException.BadRequest("找不到要转的账单");

            var target = db.Query("SELECT * FROM dining_tables WHERE id = ?", toTable).First();
            if (target == null) throw ApiException.NotFound("目标桌台不存在");
            // Only an empty target is accepted; merging into an occupied table is Merge's job.
            if (target.GetLong("current_order_id") > 0)
                throw ApiException.BadRequest("目标桌台「" + target.GetString("name") + "」已有账单，不能转入");

            // The source table is taken from the order before it is repointed, because the next
            // UPDATE overwrites table_id.
            long srcTableId = o.GetLong("table_id");
            db.Exec("UPDATE orders SET table_id = ?, table_name = ?, update_time = ? WHERE id = ?",
                toTable, target.GetString("name"), Biz.Now(), o.GetLong("id"));

            // 源桌释放，目标桌按账单状态设为就餐或制作中
            db.Exec("UPDATE dining_tables SET status = 'free', current_order_id = NULL, guest_count = 0, " +
                "bill_amount = 0, bill_items = 0, open_time = NULL, update_time = ? WHERE id = ?", Biz.Now(), srcTableId);
            // The target's status becomes 'serving' if the order is 'served', and 'cooking'
            // otherwise. bill_items counts items that are not cancelled, and IFNULL keeps any
            // open_time the target already has.
            db.Exec("UPDATE dining_tables SET status = ?, current_order_id = ?, guest_count = ?, bill_amount = ?, " +
                "bill_items = (SELECT COUNT(1) FROM order_items WHERE order_id = ? AND status <> 'cancelled'), " +
                "open_time = IFNULL(open_time, ?), update_time = ? WHERE id = ?",
                o.GetString("status") == "served" ? "serving" : "cooking", o.GetLong("id"),
                o.GetLong("guest_count"), o.GetDouble("payable"), o.GetLong("id"), Biz.Now(), Biz.Now(), toTable);

            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "table.transfer", o.GetString("order_no"),
                srcTableId + " → " + toTable);
            return new JObject { ["orderNo"] = o.GetString("order_no"), ["toTableName"] = target.GetString("name") };
        }

        // ---------------- 并桌 ----------------
        public static JObject Merge(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            long fromTable = Biz.L(req, "fromTableId", 0);
            long toTable = Biz.L(req, "toTableId", 0);
            // Merging a table with itself is rejected before any order is looked up.
            if (fromTable == toTable) throw ApiException.BadRequest("不能和自己并桌");

            Row from = OrderService.OpenOrderOfTable(db, fromTable);
            if (from == null) throw ApiException.BadRequest("来源桌没有未结账账单");
            if (db.Query("SELECT * FROM dining_tables WHERE id = ?", toTable).First() == null)
                throw ApiException.NotFound("目标桌台不存在");

            string op = ApiServer.OperatorOf(req, ctx);
            Row to = OrderService.OpenOrderOfTable(db, toTable);
            if (to == null)
            {
                // 目标桌没有账单：等价转台
                var transferBody = new JObject { ["orderNo"] = from.GetString("order_no"), ["toTableId"] = toTable };
                // When the target has no open order, the request is rebuilt as a transfer by order
                // number, so Transfer's checks and table updates apply, with the same token and
                // IP.
                var r = Transfer(new ApiRequest("POST", "/api/table/transfer", new System.Collections.Generic.Dictionary<string, string>(), transferBody, req.Token, req.RemoteIp), ctx);
                r["merged"] = false;
                return r;
            }

            // Items move first, then the source order is cancelled and its table freed; the target
            // order's totals are recalculated only after that.
            db.Exec("UPDATE order_items SET order_id = ?, update_time = ? WHERE order_id = ?",
                to.GetLong("id"), Biz.Now(), from.GetLong("id"));
            db.Exec("UPDATE orders SET status = 'cancelled', remark = ?, update_time = ? WHERE id = ?",
                Biz.Join(" ", from.GetString("remark"), "并入 " + to.GetString("order_no")), Biz.Now(), from.GetLong("id"));
            db.Exec("UPDATE dining_tables SET status = 'free', current_order_id = NULL, guest_count = 0, " +
                "bill_amount = 0, bill_items = 0, open_time = NULL, update_time = ? WHERE id = ?", Biz.Now(), fromTable);

            // Recalc must run before SyncTable so that the target table copies the merged totals
            // rather than the old ones.
            OrderService.Recalc(ctx, to.GetLong("id"));
            OrderService.SyncTable(ctx, to.GetLong("id"));
            Biz.Log(ctx, op, "table.merge", fromTable + " + " + toTable, to.GetString("order_no"));

            var results = new JObject { ["orderNo"] = to.GetString("order_no"), ["merged"] = true };
            // 把合并后的单子推到厨房
            try { PrintService.EnqueueOrder(ctx, to.GetString("order_no"), "order", false); } catch (Exception) { }
            return results;
        }

        // ---------------- 拆账（拆单打印） ----------------
        public static JObject Split(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            long toTable = Biz.L(req, "toTableId", 0);
            JArray itemIds = req.Body["itemIds"] as JArray;
            if (itemIds == null || itemIds.Count == 0)
                throw ApiException.BadRequest("请选择要拆走的菜品");
            var target = db.Query("SELECT * FROM dining_tables WHERE id = ?", toTable).First();
            if (target == null) throw ApiException.NotFound("目标桌台不存在");
            if (target.GetLong("current_order_id") > 0)
                throw ApiException.BadRequest("目标桌台已有账单，请先结账或换一张空桌");
            var ids = new System.Collections.Generic.List<string>();
            foreach (var j in itemIds)
            {
                long v = Biz.JLong(null, "", 0);
                // Each id is parsed to a number, and only positive values are kept, so the IN list
                // below is built from digits only.
                long.TryParse(j.ToString(), out v);
                if (v > 0) ids.Add(v.ToString());
            }
            if (ids.Count == 0) throw ApiException.BadRequest("请选择要拆走的菜品");

            // The source order is taken from the first selected item.
            Row first = db.Query("SELECT * FROM order_items WHERE id = ?", long.Parse(ids[0])).First();
            if (first == null) throw ApiException.NotFound("明细不存在");
            Row from = db.Query("SELECT * FROM orders WHERE id = ?", first.GetLong("order_id")).First();
            string op = ApiServer.OperatorOf(req, ctx);

            // 建目标桌新账单
            var opened = OrderService.OpenTable(ctx, toTable, (int)from.GetLong("guest_count"), "pos", op);
            long toOrderId = Biz.JLong(opened, "orderId", 0);

            // 把这些明细移到新账单
            string idsStr = string.Join(",", ids.ToArray());
            db.Exec("UPDATE order_items SET order_id = ?, update_time = ? WHERE id IN (" + idsStr + ")",
                toOrderId, Biz.Now());

            // Both orders are recalculated before either table is synced, so each table copies its
            // order's new totals.
            OrderService.Recalc(ctx, first.GetLong("order_id"));
            OrderService.Recalc(ctx, toOrderId);
            OrderService.SyncTable(ctx, first.GetLong("order_id"));
            OrderService.SyncTable(ctx, toOrderId);

            Biz.Log(ctx, op, "table.split", from.GetString("order_no"), ids.Count + " 项 → " + target.GetString("name"));
            return new JObject { ["orderNo"] = Biz.JStr(opened, "orderNo", ""), ["movedItems"] = ids.Count };
        }

        /// <summary>清台：把桌台释放（账单直接作废）。</summary>
        public static JObject Clear(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            long tableId = Biz.L(req, "tableId", 0);
            var t = db.Query("SELECT * FROM dining_tables WHERE id = ?", tableId).First();
            if (t == null) throw ApiException.NotFound("桌台不存在");
            long orderId = t.GetLong("current_order_id");
            if (orderId > 0)
            {
                var o = db.Query("SELECT * FROM orders WHERE id = ?", orderId).First();
                // Only orders still in progress are cancelled along with their remaining items;
                // settled or already cancelled orders are left as they are.
                if (o != null && !"settled".Equals(o.GetString("status")) && !"cancelled".Equals(o.GetString("status")))
                {
                    db.Exec("UPDATE orders SET status = 'cancelled', remark = ?, update_time = ? WHERE id = ?",
                        Biz.Join(" ", o.GetString("remark"), "清台作废"), Biz.Now(), orderId);
                    db.Exec("UPDATE order_items SET status = 'cancelled', cancel_reason = '清台', update_time = ? " +
                        "WHERE order_id = ? AND status <> 'cancelled'", Biz.Now(), orderId);
                }
            }
            // The table is freed in every case, even when it had no order or its order was already
            // closed.
            db.Exec("UPDATE dining_tables SET status = 'free', current_order_id = NULL, guest_count = 0, bill_amount = 0, " +
                "bill_items = 0, open_time = NULL, update_time = ? WHERE id = ?", Biz.Now(), tableId);
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "table.clear", t.GetString("name"), "");
            return new JObject { ["tableId"] = tableId };
        }

        // ---------------- 扫码点餐 ----------------
        public static JObject QrCode(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            long tableId = Biz.L(req, "tableId", 0);
            // The id is taken from the body, or from the query string when the body has none, so
            // the handler serves both POST and GET callers.
            if (tableId <= 0) tableId = Biz.QLong(req, "tableId", 0);
            var t = db.Query("SELECT * FROM dining_tables WHERE id = ?", tableId).First();
            if (t == null) throw ApiException.NotFound("桌台不存在");
            string token = t.GetString("qr_token");
            // An existing token is reused unless refresh is set; a new token changes the URL that
            // the code encodes.
            if (string.IsNullOrEmpty(token) || Biz.B(req, "refresh", false))
            {
                // Guid format "N" gives 32 hex digits, of which the first 12 form the token.
                token = Guid.NewGuid().ToString("N").Substring(0, 12);
                db.Exec("UPDATE dining_tables SET qr_token = ?, update_time = ? WHERE id = ?", token, Biz.Now(), tableId);
            }
            int port = Biz.CfgInt(ctx, "api_port", FoodNetPorts.Api);
            // The URL points at this machine's LAN IPv4 and the configured api_port, falling back
            // to FoodNetPorts.Api.
            string url = "http://" + NetInfo.LocalIpv4() + ":" + port + "/web/order.html?t=" + token;
            byte[] png = QrImage.Png(url, 8);
            return new JObject
            {
                ["tableId"] = tableId,
                ["tableName"] = t.GetString("name"),
                ["token"] = token,
                ["url"] = url,
                ["qrPng"] = "data:image/png;base64," + Convert.ToBase64String(png)
            };
        }

        /// <summary>返回桌码海报 PNG 原始字节（店名 + 桌名 + 扫码 URL）。</summary>
        public static byte[] Poster(ApiRequest req, ApiContext ctx)
        {
            // Goes through QrCode, so a poster request can also create the token or replace it
            // when refresh is set.
            JObject qr = QrCode(req, ctx);
            return TablePoster.Render(
                Biz.ShopName(ctx),
                Biz.JStr(qr, "tableName", ""),
                Biz.JStr(qr, "url", ""));
        }

        // ---------------- 催菜 / 呼叫服务 ----------------
        public static JObject Call(ApiRequest req, ApiContext ctx, string kind)
        {
            var db = ctx.Db.Db();
            long tableId = Biz.L(req, "tableId", 0);
            var t = db.Query("SELECT * FROM dining_tables WHERE id = ?", tableId).First();
            if (t == null) throw ApiException.NotFound("桌台不存在");
            // Any kind other than "bill" or "kitchen" is stored as "service", which is the set
            // Calls maps to display text.
            if (kind != "bill" && kind != "kitchen") kind = "service";
            db.Exec("INSERT INTO calls(table_id, table_name, kind, handled, create_time) VALUES(?,?,?,0,?)",
                tableId, t.GetString("name"), kind, Biz.Now());
            return new JObject { ["id"] = db.LastInsertId(), ["kind"] = kind };
        }

        public static JArray Calls(ApiContext ctx, ApiRequest req)
        {
            var db = ctx.Db.Db();
            bool all = "1".Equals(req.QueryParam("all"));
            // By default only unhandled calls are listed; all=1 adds handled ones. Unhandled calls
            // come first, newest first, with at most 100 rows.
            var rows = db.Query("SELECT * FROM calls" + (all ? "" : " WHERE handled = 0") +
                " ORDER BY handled, id DESC LIMIT 100");
            var arr = new JArray();
            foreach (var r in rows)
            {
                var o = Biz.Dict(r);
                o["kindText"] = "bill".Equals(r.GetString("kind")) ? "请求结账" : ("kitchen".Equals(r.GetString("kind")) ? "催菜" : "呼叫服务员");
                arr.Add(o);
            }
            return arr;
        }

        public static JObject HandleCall(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            long id = Biz.L(req, "id", 0);
            string op = ApiServer.OperatorOf(req, ctx);
            // The call is marked handled together with who handled it and when.
            db.Exec("UPDATE calls SET handled = 1, operator = ?, finish_time = ? WHERE id = ?", op, Biz.Now(), id);
            return new JObject { ["id"] = id, ["handled"] = true };
        }
    }
}
