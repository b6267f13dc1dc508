/*
 * Stock centre for raw materials: it keeps material records, and it changes stock through manual
 * in, out and count operations and through hooks that deduct or restore stock when orders are
 * settled or dishes are returned. Every change to materials.stock_qty is paired with a
 * material_flow row written by WriteFlow, which reads the balance back from the materials table,
 * so each UPDATE has to come before its flow insert. Move and StockCheck run their item loops
 * inside db.InTransaction. RecalcCost and RecalcAllCost derive a dish's theoretical cost from its
 * dish_bom rows and current material prices.
 */
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace GarnoVik.Core.Domain
{
    /// <summary>库存中心：原料进出、流水、BOM 扣料与理论成本。</summary>
    public static class StockService
    {
        public static JArray Materials(ApiContext ctx, ApiRequest req)
        {
            ISqlDatabase db = ctx.Db.Db();
            var args = new List<object>();
            // used_by counts the dish_bom rows that reference each material; DeleteMaterial uses
            // the same count to refuse deletion. WHERE 1 = 1 lets every optional filter be
            // appended as " AND ...".
            var sb = new StringBuilder("SELECT m.*, (SELECT COUNT(1) FROM dish_bom b WHERE b.material_id = m.id) AS used_by FROM materials m WHERE 1 = 1");
            string kw = (req.QueryParam("kw") ?? "").Trim();
            // The keyword is wrapped in % on both sides and matched against either name or code,
            // so it needs two bound arguments.
            if (kw.Length > 0) { sb.Append(" AND (m.name LIKE ? OR m.code LIKE ?)"); args.Add("%" + kw + "%"); args.Add("%" + kw + "%"); }
            if ("1".Equals(req.QueryParam("warning"))) sb.Append(" AND m.warn_qty > 0 AND m.stock_qty <= m.warn_qty");
            sb.Append(" ORDER BY m.code");
            Rows rows = db.Query(sb.ToString(), args.ToArray());
            var arr = new JArray();
            foreach (Row r in rows)
            {
                JObject o = Biz.Dict(r);
                // Computed per row with the same rule the warning=1 filter applies in SQL, so the
                // flag is present even when that filter is off; a warn_qty of 0 or less never
                // warns.
                o["warning"] = r.GetDouble("warn_qty") > 0 && r.GetDouble("stock_qty") <= r.GetDouble("warn_qty");
                arr.Add(o);
            }
            return arr;
        }

        public static JObject SaveMaterial(ApiRequest req, ApiContext ctx)
        {
            ISqlDatabase db = ctx.Db.Db();
            // An id greater than 0 means update and 0 means insert; the duplicate-code check below
            // excludes this id, so for a new record it checks every row.
            long id = Biz.L(req, "id", 0L);
            string name = Biz.S(req, "name");
            if (name.Length == 0) throw ApiException.BadRequest("原料名称不能为空");
            string code = Biz.S(req, "code");
            // With no code given, one is generated from the current maximum id plus one,
            // zero-padded to four digits: max id 41 gives M0042.
            if (code.Length == 0) code = "M" + (Biz.Long(db, "SELECT IFNULL(MAX(id),0) FROM materials") + 1).ToString("0000");
            if (db.Scalar("SELECT id FROM materials WHERE code = ? AND id <> ?", code, id) != null) throw ApiException.BadRequest("原料编码已存在：" + code);
            string unit = Biz.S(req, "unit", "g");
            double warn = Biz.D(req, "warnQty", 0), cost = Biz.R2(Biz.D(req, "costPrice", 0));
            bool disabled = Biz.B(req, "disabled", false);
            if (id > 0)
            {
                db.Exec("UPDATE materials SET code = ?, name = ?, unit = ?, warn_qty = ?, cost_price = ?, disabled = ?, update_time = ? WHERE id = ?",
                    code, name, unit, warn, cost, disabled ? 1 : 0, Biz.Now(), id);
            }
            else
            {
                // Opening stock is read only on insert; edits never touch stock_qty, which
                // afterwards changes only through Move, StockCheck and the order hooks.
                double stock = Biz.D(req, "stockQty", 0);
                db.Exec("INSERT INTO materials(code, name, unit, stock_qty, warn_qty, cost_price, disabled, create_time) VALUES(?,?,?,?,?,?,?,?)",
                    code, name, unit, stock, warn, cost, disabled ? 1 : 0, Biz.Now());
                id = db.LastInsertId();
                // The row already holds stock_qty, so WriteFlow records a balance equal to the
                // opening quantity.
                if (stock > 0) WriteFlow(db, id, "init", "期初", stock, cost, Biz.R2(stock * cost), ApiServer.OperatorOf(req, ctx), "建档期初库存", null);
            }
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "material.save", name, code);
            return new JObject { ["id"] = id };
        }

        public static void DeleteMaterial(ApiContext ctx, long id)
        {
            ISqlDatabase db = ctx.Db.Db();
            // Deletion is blocked while any recipe uses the material; once allowed, the material
            // and all its flow rows are removed.
            long used = Biz.Long(db, "SELECT COUNT(1) FROM dish_bom WHERE material_id = ?", id);
            if (used > 0) throw ApiException.BadRequest("该原料被 " + used + " 道菜的配方使用，请先改配方");
            db.Exec("DELETE FROM materials WHERE id = ?", id);
            db.Exec("DELETE FROM material_flow WHERE material_id = ?", id);
        }

        /// <summary>
        /// Records one ledger entry. balance_qty is read from materials at call time, so callers
        /// must update stock first; a null time falls back to Biz.Now().
        /// </summary>
        private static void WriteFlow(ISqlDatabase db, long materialId, string bizType, string bizNo, double qty, double price, double amount, string op, string remark, string time)
        {
            double balance = Biz.Dbl(db, "SELECT stock_qty FROM materials WHERE id = ?", materialId);
            db.Exec("INSERT INTO material_flow(material_id, biz_type, biz_no, qty, price, amount, balance_qty, operator, remark, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                materialId, bizType, bizNo ?? "", qty, price, amount, balance, op, remark ?? "", time ?? Biz.Now());
        }

        /// <summary>入库：{ bizNo?, remark, items: [{materialId, qty, price?}] }，qty 恒正。</summary>
        public static JObject StockIn(ApiRequest req, ApiContext ctx) { return Move(req, ctx, "in"); }

        /// <summary>出库：qty 恒正，扣减后库存不得为负。</summary>
        public static JObject StockOut(ApiRequest req, ApiContext ctx) { return Move(req, ctx, "out"); }

        /// <summary>
        /// Shared body of StockIn and StockOut. bizType "in" adds qty and "out" subtracts it. All
        /// items share one bizNo, and an exception from any item aborts the transaction before the
        /// log entry is written.
        /// </summary>
        private static JObject Move(ApiRequest req, ApiContext ctx, string bizType)
        {
            ISqlDatabase db = ctx.Db.Db();
            JArray items = req.Body["items"] as JArray;
            if (items == null || items.Count == 0) throw ApiException.BadRequest("请填写入库/出库明细");
            string op = ApiServer.OperatorOf(req, ctx);
            // Biz.NewNo is passed as the default bizNo, with prefix SK for in and CK for out.
            string bizNo = Biz.S(req, "bizNo", Biz.NewNo(bizType == "in" ? "SK" : "CK"));
            string remark = Biz.S(req, "remark");
            int count = 0;
            db.InTransaction(() =>
            {
                foreach (JToken it in items)
                {
                    long mid = Biz.JLong(it, "materialId");
                    double qty = Biz.JNum(it, "qty");
                    // Items with a missing id or a non-positive qty are skipped silently and are
                    // not counted; an unknown material id throws instead.
                    if (mid <= 0 || qty <= 0) continue;
                    Row m = db.Query("SELECT * FROM materials WHERE id = ?", mid).First();
                    if (m == null) throw ApiException.BadRequest("原料不存在：" + mid);
                    // The price defaults to the material's current cost_price, so an out movement
                    // is valued at the cost already on file.
                    double price = Biz.JNum(it, "price", m.GetDouble("cost_price"));
                    double signed = bizType == "in" ? qty : -qty;
                    double newStock = Biz.R2(m.GetDouble("stock_qty") + signed);
                    // The check applies to both directions, but only "out" can push stock below
                    // zero.
                    if (newStock < 0) throw ApiException.BadRequest("「" + m.GetString("name") + "」库存不足（现有 " + Biz.Fmt(m.GetDouble("stock_qty")) + m.GetString("unit") + "）");
                    double cost = m.GetDouble("cost_price");
                    // Moving weighted average: stock 10 at cost 4 plus an in of 5 at price 7 gives
                    // (40 + 35) / 15 = 5 before Biz.R2. Negative existing stock is weighted as 0.
                    // Outgoing moves and zero-price ins keep the old cost.
                    if (bizType == "in" && price > 0)              // 入库更新移动加权均价
                    {
                        double oldQty = Math.Max(0, m.GetDouble("stock_qty"));
                        double total = oldQty + qty;
                        cost = total <= 0 ? price : Biz.R2((oldQty * m.GetDouble("cost_price") + qty * price) / total);
                    }
                    db.Exec("UPDATE materials SET stock_qty = ?, cost_price = ?, update_time = ? WHERE id = ?", newStock, cost, Biz.Now(), mid);
                    // The flow qty carries the sign (negative for out), while amount uses the
                    // absolute quantity times the price.
                    WriteFlow(db, mid, bizType, bizNo, signed, price, Biz.R2(Math.Abs(qty) * price), op, remark, null);
                    count++;
                }
            });
            Biz.Log(ctx, op, bizType == "in" ? "stock.in" : "stock.out", bizNo, count + " 项");
            return new JObject { ["bizNo"] = bizNo, ["count"] = count };
        }

        /// <summary>盘点：items: [{materialId, countedQty}]，差异自动入流水。</summary>
        public static JObject StockCheck(ApiRequest req, ApiContext ctx)
        {
            ISqlDatabase db = ctx.Db.Db();
            JArray items = req.Body["items"] as JArray;
            if (items == null || items.Count == 0) throw ApiException.BadRequest("请填写盘点结果");
            string op = ApiServer.OperatorOf(req, ctx);
            string bizNo = Biz.S(req, "bizNo", Biz.NewNo("PD"));
            string remark = Biz.S(req, "remark");
            JArray diffs = new JArray();
            db.InTransaction(() =>
            {
                foreach (JToken it in items)
                {
                    long mid = Biz.JLong(it, "materialId");
                    // A missing countedQty defaults to -1 and is skipped. Unlike Move, an unknown
                    // material is also skipped rather than rejected.
                    double counted = Biz.JNum(it, "countedQty", -1);
                    if (mid <= 0 || counted < 0) continue;
                    Row m = db.Query("SELECT * FROM materials WHERE id = ?", mid).First();
                    if (m == null) continue;
                    double diff = Biz.R2(counted - m.GetDouble("stock_qty"));
                    // Differences under 0.005 count as equal. For counted 9.5 against stock 10,
                    // diff is -0.5, stock is set to 9.5 and a "count" flow of -0.5 is valued at
                    // cost_price.
                    if (Math.Abs(diff) < 0.005) continue;
                    db.Exec("UPDATE materials SET stock_qty = ?, update_time = ? WHERE id = ?", counted, Biz.Now(), mid);
                    WriteFlow(db, mid, "count", bizNo, diff, m.GetDouble("cost_price"), Biz.R2(Math.Abs(diff) * m.GetDouble("cost_price")), op, remark, null);
                    diffs.Add(new JObject { ["materialId"] = mid, ["name"] = m.GetString("name"), ["diff"] = diff });
                }
            });
            Biz.Log(ctx, op, "stock.check", bizNo, diffs.Count + " 项差异");
            return new JObject { ["bizNo"] = bizNo, ["diffs"] = diffs };
        }

        public static JArray Flow(ApiContext ctx, ApiRequest req)
        {
            ISqlDatabase db = ctx.Db.Db();
            var args = new List<object>();
            var sb = new StringBuilder("SELECT f.*, IFNULL(m.name, '') AS material_name, IFNULL(m.unit, '') AS unit FROM material_flow f LEFT JOIN materials m ON m.id = f.material_id WHERE 1 = 1");
            long mid = Biz.QLong(req, "materialId", 0);
            if (mid > 0) { sb.Append(" AND f.material_id = ?"); args.Add(mid); }
            string from = req.QueryParam("from"), to = req.QueryParam("to"), bt = req.QueryParam("bizType");
            // Dates are compared as text against the first ten characters of create_time, so from
            // and to must use the same leading format.
            if (!string.IsNullOrEmpty(from)) { sb.Append(" AND substr(f.create_time,1,10) >= ?"); args.Add(from.Trim()); }
            if (!string.IsNullOrEmpty(to)) { sb.Append(" AND substr(f.create_time,1,10) <= ?"); args.Add(to.Trim()); }
            if (!string.IsNullOrEmpty(bt) && bt != "all") { sb.Append(" AND f.biz_type = ?"); args.Add(bt.Trim()); }
            // Newest first, with the row count bound through Biz.PageSize, which defaults to 200.
            sb.Append(" ORDER BY f.id DESC LIMIT ?");
            args.Add(Biz.PageSize(req, 200));
            return Biz.Array(db.Query(sb.ToString(), args.ToArray()));
        }

        public static JArray Warning(ApiContext ctx)
        {
            // Unlike the warning filter in Materials, disabled materials are excluded. Ordering by
            // stock_qty - warn_qty puts the furthest below threshold first.
            return Biz.Array(ctx.Db.Db().Query("SELECT * FROM materials WHERE warn_qty > 0 AND stock_qty <= warn_qty AND disabled = 0 ORDER BY (stock_qty - warn_qty)", new object[0]));
        }

        // ---------------- 业务钩子：销售/退货 自动扣料 ----------------

        /// <summary>订单结账时按配方扣料：遍历订单明细，dish 模式扣库存，bom 模式扣原料。</summary>
        public static void DeductOrder(ApiContext ctx, long orderId)
        {
            Rows items = ctx.Db.Db().Query("SELECT i.*, IFNULL(d.is_combo,0) AS is_combo FROM order_items i LEFT JOIN dishes d ON d.id = i.dish_id WHERE i.order_id = ? AND i.status <> 'cancelled'", orderId);
            DeductItems(ctx, items, "sale", null);
        }

        /// <summary>
        /// bizType "return" adds stock back and any other value subtracts it. bizNo is the order_no
        /// of the first row's order unless undoBizNo is given. Stock is not checked against zero
        /// here, and every flow is written with the fixed operator "系统".
        /// </summary>
        private static void DeductItems(ApiContext ctx, Rows items, string bizType, string undoBizNo)
        {
            ISqlDatabase db = ctx.Db.Db();
            string bizNo = undoBizNo ?? Biz.Str(db, "SELECT order_no FROM orders WHERE id = ? LIMIT 1", items.Count == 0 ? 0 : items.First().GetLong("order_id"));
            foreach (Row it in items)
            {
                long dishId = it.GetLong("dish_id");
                // Rows without a positive dish_id and dishes that no longer exist are skipped.
                if (dishId <= 0) continue;
                // 组合套餐的壳行不扣料；子行按常规规则扣料
                if (it.GetBoolean("is_combo") && it.GetLong("combo_parent_id") == 0) continue;
                Row dish = db.Query("SELECT stock_mode, stock_qty, name FROM dishes WHERE id = ?", dishId).First();
                if (dish == null) continue;
                double qty = it.GetDouble("qty");
                double sign = "return".Equals(bizType) ? 1 : -1;
                string mode = dish.GetString("stock_mode") ?? "none";
                // In dish mode only dishes.stock_qty changes and no material_flow row is written;
                // a stock_mode of none or any other value changes nothing.
                if ("dish".Equals(mode))
                {
                    db.Exec("UPDATE dishes SET stock_qty = ?, update_time = ? WHERE id = ?", Biz.R2(dish.GetDouble("stock_qty") + sign * qty), Biz.Now(), dishId);
                }
                else if ("bom".Equals(mode))
                {
                    Rows bom = db.Query("SELECT * FROM dish_bom WHERE dish_id = ?", dishId);
                    foreach (Row b in bom)
                    {
                        // The material quantity is the per-dish BOM qty times the ordered qty: a
                        // BOM line of 30 with qty 2 gives -60 on sale and +60 on return.
                        double matQty = ("return".Equals(bizType) ? b.GetDouble("qty") * qty : -b.GetDouble("qty") * qty);
                        Row m = db.Query("SELECT * FROM materials WHERE id = ?", b.GetLong("material_id")).First();
                        if (m == null) continue;
                        double newStock = Biz.R2(m.GetDouble("stock_qty") + matQty);
                        // The update comes before WriteFlow so that the recorded balance reflects
                        // this change.
                        db.Exec("UPDATE materials SET stock_qty = ?, update_time = ? WHERE id = ?", newStock, Biz.Now(), m.GetLong("id"));
                        WriteFlow(db, m.GetLong("id"), bizType, bizNo, matQty, m.GetDouble("cost_price"), Biz.R2(Math.Abs(matQty) * m.GetDouble("cost_price")), "系统", "return".Equals(bizType) ? "退菜回补" : "销售扣料", null);
                    }
                }
            }
        }

        /// <summary>
        /// Same row selection as DeductOrder, but the caller's bizType chooses the direction, so
        /// only "return" adds stock back.
        /// </summary>
        public static void RestoreOrder(ApiContext ctx, long orderId, string bizType)
        {
            Rows items = ctx.Db.Db().Query("SELECT i.*, IFNULL(d.is_combo,0) AS is_combo FROM order_items i LEFT JOIN dishes d ON d.id = i.dish_id WHERE i.order_id = ? AND i.status <> 'cancelled'", orderId);
            DeductItems(ctx, items, bizType, null);
        }

        public static void RestoreItem(ApiContext ctx, long orderId, Row item, string bizType)
        {
            // Loads the single item by its id, without the cancelled-status filter the order-level
            // queries use; orderId is not used in the query.
            Rows items = ctx.Db.Db().Query("SELECT i.*, IFNULL(d.is_combo,0) AS is_combo FROM order_items i LEFT JOIN dishes d ON d.id = i.dish_id WHERE i.id = ?", item.GetLong("id"));
            DeductItems(ctx, items, bizType, null);
        }

        /// <summary>按 BOM 重算单道菜的理论成本（cost_price）。</summary>
        public static JObject RecalcCost(ApiContext ctx, long dishId)
        {
            ISqlDatabase db = ctx.Db.Db();
            // The inner JOIN drops BOM rows whose material no longer exists, and IFNULL makes a
            // dish with no BOM cost 0.
            double cost = Biz.Dbl(db, "SELECT IFNULL(SUM(b.qty * m.cost_price),0) FROM dish_bom b JOIN materials m ON m.id = b.material_id WHERE b.dish_id = ?", dishId);
            cost = Biz.R2(cost);
            Row d = db.Query("SELECT name, price FROM dishes WHERE id = ?", dishId).First();
            // A missing dish is not updated, and the result then has an empty name, price 0 and
            // margin 0.
            if (d != null) db.Exec("UPDATE dishes SET cost_price = ?, update_time = ? WHERE id = ?", cost, Biz.Now(), dishId);
            return new JObject
            {
                ["dishId"] = dishId,
                ["cost"] = cost,
                ["name"] = d == null ? "" : d.GetString("name"),
                ["price"] = d == null ? 0 : d.GetDouble("price"),
                ["margin"] = d == null || d.GetDouble("price") <= 0 ? 0 : Biz.R2((d.GetDouble("price") - cost) / d.GetDouble("price") * 100d)
            };
        }

        public static JObject RecalcAllCost(ApiContext ctx)
        {
            // Only dishes in bom mode are recalculated, each through RecalcCost with its own
            // update; the count returned is the number of dishes processed.
            Rows dishes = ctx.Db.Db().Query("SELECT id FROM dishes WHERE stock_mode = 'bom'", new object[0]);
            int n = 0;
            foreach (Row d in dishes) { RecalcCost(ctx, d.GetLong("id")); n++; }
            return new JObject { ["count"] = n };
        }
    }
}
