/*
 * Handles orders placed through the API: taking items for a new or an already open bill, listing
 * and showing orders, moving kitchen status, cancelling single items, voiding whole orders,
 * reminders and changing the order type. Create quotes every line before writing anything, then
 * inserts the order, its items, any combo children and the limit use in one transaction,
 * recomputes the amounts and status, and after that deducts stock for the new rows, syncs the
 * table and queues a kitchen ticket. The calls that change items first load the order through
 * OpenOrder, which refuses settled or cancelled orders. They then run Recalc when amounts change,
 * Restatus, and finally SyncTable. The orders row holds the real state; dining_tables only mirrors
 * it, and SettleTable frees the table once the order is settled or cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Domain
{
    /*  订单
        POST /api/order            {orderType, tableId, tableName, guestCount, memberPhone, remark,
                                    items:[{dishId, qty, specName, addonNames, remark, unitPrice?, comboPicks:[{groupId, dishId}]}]}
             桌台已有未结账单 => 加菜到该单（appended=true）；否则新开一单。下单即按配方扣料、扣限量，并出厨房单。
        GET  /api/order/list       ?date=&status=&kw=&open=1&tableId=
        GET  /api/order/detail     ?orderNo=
        POST /api/order/status     {orderNo, status, itemId?}     pending / making / served
        POST /api/order/cancel-item {orderNo, itemId, reason, note, adminPassword}   还没开做的回补库存
        POST /api/order/void       {orderNo, reason}              整单作废，桌台清空
        POST /api/order/remind     {orderNo}                      催菜：重打后厨单
        POST /api/order/order-type {orderNo, orderType}
        金额：total = 有效明细合计，payable = total - discount；抹零只在结账时按支付口径做（见 RoundOff）。
     */
    public static class OrderService
    {
        // 未结账、还挂在桌上的订单状态
        private const string OpenStatuses = "('pending','making','served')";

        // ---------------- 下单 / 加菜 ----------------
        public static JObject Create(ApiContext ctx, ApiRequest req, string source)
        {
            var db = ctx.Db.Db();
            var arr = req.Body["items"] as JArray;
            // An empty or missing items array is rejected before any database work.
            if (arr == null || arr.Count == 0) throw ApiException.BadRequest("请先选择菜品");
            string op = ApiServer.OperatorOf(req, ctx);
            string memberPhone = Biz.S(req, "memberPhone");
            // The member flag is read from the discount settings for the given phone and passed to
            // Quote, so every line in this request is priced the same way.
            bool member = Biz.JOn(MemberService.DiscountOf(db, memberPhone), "useMemberPrice");

            // 先逐行报价：停用 / 沽清的菜在写库前就整单拒绝
            var lines = new List<Tuple<JToken, JObject, double, double>>();
            // Each tuple holds the request item, its quote, the quantity and the final unit price.
            // This loop only reads, so a Quote that throws rejects the whole request before any
            // row is written. Items with a non-positive dishId or qty are skipped without an
            // error, and a missing qty counts as 1.
            foreach (JToken it in arr)
            {
                long dishId = Biz.JLong(it, "dishId");
                double qty = Biz.JNum(it, "qty", 1);
                if (dishId <= 0 || qty <= 0) continue;
                var q = MenuService.Quote(db, dishId, Biz.JStr(it, "specName", ""), AddonsOf(it), member);
                // 收银台可人工定价（unitPrice），不传则按报价；扫码点餐一律按报价
                double price = "h5".Equals(source) ? 0 : Biz.JNum(it, "unitPrice");
                // A manual price above zero is used after Biz.R2. A manual price of zero or below,
                // or any h5 order, falls back to the quoted price.
                lines.Add(Tuple.Create(it, q, qty, price > 0 ? Biz.R2(price) : Biz.JNum(q, "price")));
            }
            // This is reached when every item was skipped, so nothing has been written yet.
            if (lines.Count == 0) throw ApiException.BadRequest("没有可下单的菜品");

            string type = Biz.S(req, "orderType", "dinein");
            // An empty or unknown type becomes dinein. When the request appends to an open order,
            // this type is not written at all.
            if (type != "takeout" && type != "delivery") type = "dinein";
            long tableId = Biz.L(req, "tableId", 0);
            Row table = null, order = null;
            // Without a table, nothing can be appended and a new order is always opened under the
            // free-text tableName.
            if (tableId > 0)
            {
                table = db.Query("SELECT * FROM dining_tables WHERE id = ?", tableId).First();
                if (table == null) throw ApiException.NotFound("桌台不存在");
                // If the table already has an open order, the new lines join it instead of opening
                // a second bill.
                order = OpenOrderOfTable(db, tableId);
            }
            bool appended = order != null;
            int guests = (int)Biz.L(req, "guestCount", 0);
            string orderNo = appended ? order.GetString("order_no") : Biz.OrderNo();
            // firstSeq is set inside the transaction to the highest seq before this call. The
            // stock query after the commit then picks exactly the rows added now.
            long orderId = appended ? order.GetLong("id") : 0, firstSeq = 0;

            db.InTransaction(() =>
            {
                // When appending, guest_count is overwritten only if guests > 0, and member_phone
                // only if it is non-empty. The CASE expressions keep the stored values otherwise.
                if (!appended)
                    orderId = InsertOrder(ctx, orderNo, type, source, tableId,
                        table != null ? table.GetString("name") : Biz.S(req, "tableName"), guests, memberPhone, op, Biz.S(req, "remark"));
                else if (guests > 0 || memberPhone.Length > 0)
                    db.Exec("UPDATE orders SET guest_count = CASE WHEN ? > 0 THEN ? ELSE guest_count END, member_phone = CASE WHEN ? <> '' THEN ? ELSE member_phone END, update_time = ? WHERE id = ?",
                        guests, guests, memberPhone, memberPhone, Biz.Now(), orderId);
                // seq carries on from the current maximum. For example, with rows 1–4 present, the
                // next dish gets 5, two combo children get 6 and 7, and the following dish gets 8.
                long seq = firstSeq = Biz.Long(db, "SELECT IFNULL(MAX(seq),0) FROM order_items WHERE order_id = ?", orderId);
                foreach (var ln in lines)
                {
                    JToken it = ln.Item1; JObject q = ln.Item2;
                    long dishId = Biz.JLong(q, "dishId");
                    // The final 0 marks a top-level line. Name, category and cost come from the
                    // quote, while spec, addons and remark come from the request item.
                    long parentId = AddItem(db, orderId, dishId, Biz.JStr(q, "name"), Biz.JLong(q, "categoryId"),
                        Biz.JStr(it, "specName"), AddonsOf(it), Biz.JStr(it, "remark"), ln.Item4, ln.Item3, Biz.JNum(q, "costPrice"), ++seq, 0);
                    // AddComboItems returns the last seq it used, which keeps the numbering
                    // contiguous across the child rows.
                    if (Biz.JOn(q, "isCombo")) seq = AddComboItems(db, orderId, dishId, parentId, ln.Item3, it["comboPicks"] as JArray, seq);
                    // The limit is used once per top-level line by its quantity. Combo children do
                    // not use any limit.
                    MenuService.ConsumeLimit(db, dishId, ln.Item3);
                }
                Recalc(ctx, orderId);
                // Restatus runs after the new pending rows exist, so appending to a served order
                // turns it back into making.
                Restatus(db, orderId);
            });

            // 新加的菜按配方 / 按菜品扣库存（bizType=sale）
            foreach (Row it in db.Query("SELECT * FROM order_items WHERE order_id = ? AND seq > ?", orderId, firstSeq))
                StockService.RestoreItem(ctx, orderId, it, "sale");
            SyncTable(ctx, orderId);
            Biz.Log(ctx, op, appended ? "order.append" : "order.create", orderNo, lines.Count + " 项 / " + Biz.SourceText(source));
            try
            {
                // Printing depends on the auto_print_order switch. Any exception from the switch
                // or from queueing is swallowed, because the order is already saved.
                if (Biz.CfgSwitch(ctx, "auto_print_order", true))
                    PrintService.EnqueueOrder(ctx, orderNo, "order", false);
            }
            catch (Exception) { /* 出票失败不影响下单 */ }

            // The reply is the full order detail, with orderNo and an appended flag so the caller
            // can tell a new bill from an addition.
            var result = Detail(ctx, orderNo);
            result["orderNo"] = orderNo;
            result["appended"] = appended;
            return result;
        }

        static string AddonsOf(JToken it)
        {
            // addonNames is preferred and addonText is the fallback. An item with neither gets an
            // empty string.
            return Biz.JStr(it, "addonNames", Biz.JStr(it, "addonText", ""));
        }

        /// <summary>
        /// A new order starts pending and unpaid, with every amount at zero and the current shift
        /// number. The caller must add items and call Recalc to fill the totals. table_id is stored
        /// as NULL when there is no table.
        /// </summary>
        static long InsertOrder(ApiContext ctx, string orderNo, string type, string source, long tableId, string tableName,
            int guests, string memberPhone, string op, string remark)
        {
            var db = ctx.Db.Db();
            string now = Biz.Now();
            db.Exec("INSERT INTO orders(order_no, order_type, source, table_id, table_name, guest_count, status, pay_status, total, discount, payable, paid, cost, " +
                "member_phone, operator, shift_no, remark, print_state, call_count, create_time, update_time) " +
                "VALUES(?,?,?,?,?,?,'pending','unpaid',0,0,0,0,0,?,?,?,?,'none',0,?,?)",
                orderNo, type, source, tableId > 0 ? (object)tableId : null, tableName ?? "", guests,
                memberPhone, op, ShiftService.CurrentNo(ctx), remark, now, now);
            // The new id is returned so that callers can attach items or re-read the row.
            return db.LastInsertId();
        }

        /// <summary>
        /// The line amount and cost are price × qty and cost × qty, each passed through Biz.R2. For
        /// example, price 18 and qty 2 give amount 36. Every row starts pending and unprinted, with
        /// parentId stored as combo_parent_id.
        /// </summary>
        static long AddItem(ISqlDatabase db, long orderId, long dishId, string name, long categoryId, string spec, string addons,
            string remark, double price, double qty, double cost, long seq, long parentId)
        {
            string now = Biz.Now();
            db.Exec("INSERT INTO order_items(order_id, dish_id, dish_name, category_id, spec_text, addon_text, remark, price, qty, amount, cost, " +
                "status, printed, seq, combo_parent_id, create_time, update_time) VALUES(?,?,?,?,?,?,?,?,?,?,?,'pending',0,?,?,?,?)",
                orderId, dishId, name, categoryId, spec, addons, remark, price, qty, Biz.R2(price * qty), Biz.R2(cost * qty),
                seq, parentId, now, now);
            return db.LastInsertId();
        }

        // 套餐子项：固定搭配（group_id = 0）+ 所选的可选菜（须属于本套餐的该档）；子项挂在套餐行下，不计价。
        static long AddComboItems(ISqlDatabase db, long orderId, long comboId, long parentId, double qty, JArray picks, long seq)
        {
            var parts = new List<Row>();
            // Fixed parts are those with group 0 or NULL, taken in sort_no and then id order.
            foreach (Row ci in db.Query("SELECT * FROM combo_items WHERE combo_dish_id = ? AND IFNULL(group_id,0) = 0 ORDER BY sort_no, id", comboId))
                parts.Add(ci);
            if (picks != null)
                foreach (JToken p in picks)
                {
                    // A pick counts only if it matches a combo_items row with the same combo,
                    // group and dish. Picks that do not match are dropped without an error, and a
                    // repeated pick adds a row each time.
                    Row ci = db.Query("SELECT * FROM combo_items WHERE combo_dish_id = ? AND group_id = ? AND dish_id = ?",
                        comboId, Biz.JLong(p, "groupId"), Biz.JLong(p, "dishId")).First();
                    if (ci != null) parts.Add(ci);
                }
            foreach (Row ci in parts)
            {
                // A part whose dish row no longer exists is skipped.
                Row d = db.Query("SELECT * FROM dishes WHERE id = ?", ci.GetLong("dish_id")).First();
                if (d == null) continue;
                // The child quantity is the part quantity times the combo quantity, for example 2
                // per set × 3 sets = 6. Price and cost are 0, so children add nothing to the order
                // totals.
                AddItem(db, orderId, d.GetLong("id"), d.GetString("name"), d.GetLong("category_id"), "", "", "",
                    0, ci.GetDouble("qty") * qty, 0, ++seq, parentId);
            }
            return seq;
        }

        // ---------------- 查询 ----------------
        public static JArray List(ApiContext ctx, ApiRequest req)
        {
            // The filters are built as placeholders with matching args, and any of them can be
            // combined.
            var args = new List<object>();
            var sql = new StringBuilder("SELECT * FROM orders WHERE 1 = 1");
            string date = (req.QueryParam("date") ?? "").Trim();
            // The date is compared against the first 10 characters of create_time.
            if (date.Length > 0) { sql.Append(" AND substr(create_time,1,10) = ?"); args.Add(date); }
            string status = (req.QueryParam("status") ?? "").Trim();
            if (status.Length > 0) { sql.Append(" AND status = ?"); args.Add(status); }
            // The open filter applies only when the value is exactly "1", and it can be combined
            // with an explicit status.
            if ("1".Equals(req.QueryParam("open"))) sql.Append(" AND status IN " + OpenStatuses);
            long tableId = Biz.QLong(req, "tableId", 0);
            if (tableId > 0) { sql.Append(" AND table_id = ?"); args.Add(tableId); }
            string kw = (req.QueryParam("kw") ?? "").Trim();
            if (kw.Length > 0)
            {
                // The keyword is a substring match on the order number, table name or member
                // phone. NULL columns are treated as empty so they never match by accident.
                sql.Append(" AND (order_no LIKE ? OR IFNULL(table_name,'') LIKE ? OR IFNULL(member_phone,'') LIKE ?)");
                args.Add("%" + kw + "%"); args.Add("%" + kw + "%"); args.Add("%" + kw + "%");
            }
            // The newest orders come first, and the row count is capped by Biz.PageSize with 500
            // as its fallback argument.
            sql.Append(" ORDER BY id DESC LIMIT ?");
            args.Add(Biz.PageSize(req, 500));
            var arr = new JArray();
            foreach (Row r in ctx.Db.Db().Query(sql.ToString(), args.ToArray())) arr.Add(WithTexts(r));
            return arr;
        }

        public static JObject Detail(ApiContext ctx, string orderNo)
        {
            var db = ctx.Db.Db();
            Row o = db.Query("SELECT * FROM orders WHERE order_no = ?", orderNo).First();
            if (o == null) throw ApiException.NotFound("订单不存在：" + orderNo);
            JObject d = WithTexts(o);
            var items = new JArray();
            // Sorting by seq and then id places combo children right after their parent line,
            // because Create numbers them consecutively.
            foreach (Row it in db.Query("SELECT * FROM order_items WHERE order_id = ? ORDER BY seq, id", o.GetLong("id")))
            {
                var j = Biz.Dict(it);
                j["statusText"] = Biz.StatusText(it.GetString("status"));
                items.Add(j);
            }
            d["items"] = items;
            // Refunds are linked by order number rather than by id.
            d["refunds"] = Biz.Array(db.Query("SELECT * FROM refunds WHERE order_no = ? ORDER BY id", orderNo));
            return d;
        }

        static JObject WithTexts(Row r)
        {
            // The raw columns are kept, and display texts for status, payment, type and source are
            // added beside them.
            var o = Biz.Dict(r);
            o["statusText"] = Biz.StatusText(r.GetString("status"));
            o["payStatusText"] = Biz.StatusText(r.GetString("pay_status"));
            o["orderTypeText"] = Biz.OrderTypeText(r.GetString("order_type"));
            o["sourceText"] = Biz.SourceText(r.GetString("source"));
            return o;
        }

        /// <summary>桌台当前未结账的订单（最新一张），没有则 null。</summary>
        public static Row OpenOrderOfTable(ISqlDatabase db, long tableId)
        {
            // If a table somehow has several open orders, the newest by id wins.
            return db.Query("SELECT * FROM orders WHERE table_id = ? AND status IN " + OpenStatuses + " ORDER BY id DESC LIMIT 1", tableId).First();
        }

        // 还能改的订单：不存在 / 已结账 / 已作废都拒绝
        static Row OpenOrder(ISqlDatabase db, string orderNo)
        {
            // Any status other than settled or cancelled passes, including served orders that are
            // still unpaid.
            Row o = db.Query("SELECT * FROM orders WHERE order_no = ?", orderNo).First();
            if (o == null) throw ApiException.NotFound("订单不存在：" + orderNo);
            if ("settled".Equals(o.GetString("status"))) throw ApiException.BadRequest("该单已结账");
            if ("cancelled".Equals(o.GetString("status"))) throw ApiException.BadRequest("该单已作废");
            return o;
        }

        // ---------------- 开台 ----------------
        /// <summary>开台：建一张空账单挂到桌上；桌上已有未结账单则直接返回那张。</summary>
        public static JObject OpenTable(ApiContext ctx, long tableId, int guests, string source, string op)
        {
            var db = ctx.Db.Db();
            Row t = db.Query("SELECT * FROM dining_tables WHERE id = ?", tableId).First();
            if (t == null) throw ApiException.NotFound("桌台不存在");
            // Disabled tables are refused here before any order is made.
            if (t.GetBoolean("disabled")) throw ApiException.BadRequest("桌台「" + t.GetString("name") + "」已停用");
            // An existing open order is returned unchanged, and the guests value is used only when
            // a new order is created.
            Row o = OpenOrderOfTable(db, tableId);
            if (o == null)
            {
                long id = InsertOrder(ctx, Biz.OrderNo(), "dinein", source, tableId, t.GetString("name"), guests, "", op, "");
                // The new row is re-read so that the reply and SyncTable see the stored values.
                o = db.Query("SELECT * FROM orders WHERE id = ?", id).First();
                Biz.Log(ctx, op, "table.open", t.GetString("name"), guests + " 人");
            }
            SyncTable(ctx, o.GetLong("id"));
            return new JObject
            {
                ["orderNo"] = o.GetString("order_no"), ["orderId"] = o.GetLong("id"),
                ["tableId"] = tableId, ["tableName"] = t.GetString("name"), ["guestCount"] = o.GetLong("guest_count")
            };
        }

        // ---------------- 金额 / 状态 / 桌台同步 ----------------
        /// <summary>按有效明细重算合计、成本与应收。</summary>
        public static void Recalc(ApiContext ctx, long orderId)
        {
            var db = ctx.Db.Db();
            // Cancelled lines are left out of both the total and the cost.
            Row s = db.Query("SELECT IFNULL(SUM(amount),0) AS total, IFNULL(SUM(cost),0) AS cost FROM order_items WHERE order_id = ? AND status <> 'cancelled'", orderId).First();
            double total = Biz.R2(s.GetDouble("total"));
            // payable is the total minus the order's discount, floored at zero. For example, a
            // total of 100 with a discount of 120 gives a payable of 0.
            double payable = Biz.R2(total - Biz.Dbl(db, "SELECT discount FROM orders WHERE id = ?", orderId));
            db.Exec("UPDATE orders SET total = ?, cost = ?, payable = ?, update_time = ? WHERE id = ?",
                total, Biz.R2(s.GetDouble("cost")), payable < 0 ? 0 : payable, Biz.Now(), orderId);
        }

        // 整单状态跟明细走：全部上齐 = served，全未开做 = pending，其余 = making。没有有效明细时不动。
        static void Restatus(ISqlDatabase db, long orderId)
        {
            // The boolean comparisons count as 1 or 0. With three lines: all served gives served,
            // all pending gives pending, and one served with two pending gives making.
            Row s = db.Query("SELECT COUNT(1) AS n, IFNULL(SUM(status = 'pending'),0) AS p, IFNULL(SUM(status = 'served'),0) AS s " +
                "FROM order_items WHERE order_id = ? AND status <> 'cancelled'", orderId).First();
            long n = s.GetLong("n");
            // If every line is cancelled, the order keeps its previous status.
            if (n == 0) return;
            string st = s.GetLong("s") == n ? "served" : s.GetLong("p") == n ? "pending" : "making";
            // The status filter stops this from overwriting an order that is already settled or
            // cancelled.
            db.Exec("UPDATE orders SET status = ?, update_time = ? WHERE id = ? AND status IN " + OpenStatuses, st, Biz.Now(), orderId);
        }

        /// <summary>把订单的状态、人数、金额、菜数写到它的桌台上；已结账 / 作废的单释放桌台。</summary>
        public static void SyncTable(ApiContext ctx, long orderId)
        {
            var db = ctx.Db.Db();
            Row o = db.Query("SELECT * FROM orders WHERE id = ?", orderId).First();
            if (o == null) return;
            string st = o.GetString("status");
            // A closed order frees its table instead of updating it.
            if ("settled".Equals(st) || "cancelled".Equals(st)) { SettleTable(ctx, orderId); return; }
            if (o.GetLong("table_id") <= 0) return;
            // Order status maps to table status: served gives serving, making gives cooking, and
            // anything else gives occupied. bill_items counts the live lines including combo
            // children, and open_time is kept once it has been set.
            db.Exec("UPDATE dining_tables SET status = ?, current_order_id = ?, guest_count = ?, bill_amount = ?, " +
                "bill_items = (SELECT COUNT(1) FROM order_items WHERE order_id = ? AND status <> 'cancelled'), " +
                "open_time = IFNULL(open_time, ?), update_time = ? WHERE id = ?",
                "served".Equals(st) ? "serving" : "making".Equals(st) ? "cooking" : "occupied", orderId,
                o.GetLong("guest_count"), o.GetDouble("payable"), orderId, Biz.Now(), Biz.Now(), o.GetLong("table_id"));
        }

        /// <summary>结账 / 作废后收尾：挂着这张单的桌台清空。</summary>
        public static void SettleTable(ApiContext ctx, long orderId)
        {
            // Matching on current_order_id frees only a table that still points at this order.
            ctx.Db.Db().Exec("UPDATE dining_tables SET status = 'free', current_order_id = NULL, guest_count = 0, bill_amount = 0, " +
                "bill_items = 0, open_time = NULL, update_time = ? WHERE current_order_id = ?", Biz.Now(), orderId);
        }

        // ---------------- 状态流转 ----------------
        public static JObject SetStatus(ApiContext ctx, ApiRequest req, string op)
        {
            var db = ctx.Db.Db();
            string status = Biz.S(req, "status");
            // The status is checked before the order is loaded, so a bad value fails even for an
            // unknown order.
            if (status != "pending" && status != "making" && status != "served")
                throw ApiException.BadRequest("状态只能是 pending / making / served");
            Row o = OpenOrder(db, Biz.S(req, "orderNo"));
            long orderId = o.GetLong("id"), itemId = Biz.L(req, "itemId", 0);
            if (itemId > 0)
            {
                Row it = db.Query("SELECT * FROM order_items WHERE id = ? AND order_id = ?", itemId, orderId).First();
                if (it == null) throw ApiException.NotFound("明细不存在");
                if ("cancelled".Equals(it.GetString("status"))) throw ApiException.BadRequest("「" + it.GetString("dish_name") + "」已退菜");
                // The chosen line moves together with its live combo children, so a combo and its
                // parts always share one status.
                db.Exec("UPDATE order_items SET status = ?, update_time = ? WHERE id = ? OR (combo_parent_id = ? AND status <> 'cancelled')",
                    status, Biz.Now(), itemId, itemId);
            }
            else
            {
                // 整单开工只把还没开做的菜改成制作中；整单上齐 / 退回待做对全部有效明细生效
                db.Exec("UPDATE order_items SET status = ?, update_time = ? WHERE order_id = ? AND status <> 'cancelled'" +
                    ("making".Equals(status) ? " AND status = 'pending'" : ""), status, Biz.Now(), orderId);
            }
            Restatus(db, orderId);
            SyncTable(ctx, orderId);
            // The status is read back because Restatus can pick a different order-level status.
            // For example, marking one of two lines served leaves the order making.
            string st = Biz.Str(db, "SELECT status FROM orders WHERE id = ?", orderId);
            Biz.Log(ctx, op, "order.status", o.GetString("order_no"), (itemId > 0 ? "#" + itemId + " " : "") + status);
            return new JObject { ["orderNo"] = o.GetString("order_no"), ["itemId"] = itemId, ["status"] = st, ["statusText"] = Biz.StatusText(st) };
        }

        // ---------------- 退菜 ----------------
        public static JObject CancelItem(ApiContext ctx, ApiRequest req, string op)
        {
            var db = ctx.Db.Db();
            Row o = OpenOrder(db, Biz.S(req, "orderNo"));
            long orderId = o.GetLong("id"), itemId = Biz.L(req, "itemId", 0);
            Row it = db.Query("SELECT * FROM order_items WHERE id = ? AND order_id = ?", itemId, orderId).First();
            if (it == null) throw ApiException.NotFound("明细不存在");
            string reason = Biz.S(req, "reason");
            if (reason.Length == 0) throw ApiException.BadRequest("请选择退菜原因");
            // 退菜须管理员密码（任一在用的管理员账号），收银员自己的密码不算
            string pwd = Biz.S(req, "adminPassword");
            // An empty password is refused before any admin row is read.
            if (pwd.Length == 0 || !db.Query("SELECT password FROM users WHERE role = 'admin' AND status = 1").Any(a => Seeder.VerifyPassword(pwd, a.GetString("password"))))
                throw new ApiException(403, "NO_PERMISSION", "管理员密码不正确");
            var res = new JObject { ["orderNo"] = o.GetString("order_no"), ["itemId"] = itemId, ["cancelled"] = false };
            // Cancelling a line that is already cancelled returns cancelled=false and changes
            // nothing. This check comes only after the password has been verified.
            if ("cancelled".Equals(it.GetString("status"))) return res;

            db.InTransaction(() =>
            {
                // 本行连同套餐子项；还没开做的原料没动，回补库存
                foreach (Row r in db.Query("SELECT * FROM order_items WHERE (id = ? OR combo_parent_id = ?) AND status = 'pending'", itemId, itemId))
                    StockService.RestoreItem(ctx, orderId, r, "return");
                // The stored reason is the chosen reason followed by the optional note.
                db.Exec("UPDATE order_items SET status = 'cancelled', cancel_reason = ?, update_time = ? WHERE (id = ? OR combo_parent_id = ?) AND status <> 'cancelled'",
                    Biz.Join(" ", reason, Biz.S(req, "note")), Biz.Now(), itemId, itemId);
                Recalc(ctx, orderId);
                Restatus(db, orderId);
            });
            SyncTable(ctx, orderId);
            Biz.Log(ctx, op, "order.cancelItem", o.GetString("order_no"), it.GetString("dish_name") + " " + reason);
            res["cancelled"] = true;
            // The reply carries the payable recomputed after the cancellation.
            res["payable"] = Biz.Dbl(db, "SELECT payable FROM orders WHERE id = ?", orderId);
            return res;
        }

        // ---------------- 整单作废 ----------------
        public static JObject Void(ApiContext ctx, ApiRequest req, string op)
        {
            var db = ctx.Db.Db();
            Row o = OpenOrder(db, Biz.S(req, "orderNo"));
            long orderId = o.GetLong("id");
            string reason = Biz.S(req, "reason", "整单作废");
            db.InTransaction(() =>
            {
                // Only pending rows get their stock back. All live rows are then cancelled.
                foreach (Row r in db.Query("SELECT * FROM order_items WHERE order_id = ? AND status = 'pending'", orderId))
                    StockService.RestoreItem(ctx, orderId, r, "return");
                db.Exec("UPDATE order_items SET status = 'cancelled', cancel_reason = ?, update_time = ? WHERE order_id = ? AND status <> 'cancelled'",
                    reason, Biz.Now(), orderId);
                // 记在当前班次上，交班统计作废单数
                db.Exec("UPDATE orders SET status = 'cancelled', shift_no = ?, remark = ?, update_time = ? WHERE id = ?",
                    ShiftService.CurrentNo(ctx), Biz.Join(" ", o.GetString("remark"), "作废：" + reason), Biz.Now(), orderId);
                // With every line cancelled, this sets total and cost to 0 and payable to 0.
                Recalc(ctx, orderId);
            });
            // SettleTable is called directly here because the order is already cancelled.
            SettleTable(ctx, orderId);
            Biz.Log(ctx, op, "order.void", o.GetString("order_no"), reason);
            return new JObject { ["orderNo"] = o.GetString("order_no"), ["status"] = "cancelled" };
        }

        // ---------------- 催菜 ----------------
        public static JObject Remind(ApiContext ctx, ApiRequest req, string op)
        {
            var db = ctx.Db.Db();
            Row o = OpenOrder(db, Biz.S(req, "orderNo"));
            string orderNo = o.GetString("order_no");
            // The count covers lines not yet served. Served orders are still allowed and can
            // report 0.
            long pending = Biz.Long(db, "SELECT COUNT(1) FROM order_items WHERE order_id = ? AND status IN ('pending','making')", o.GetLong("id"));
            // call_count rises even if printing fails.
            db.Exec("UPDATE orders SET call_count = IFNULL(call_count,0) + 1, update_time = ? WHERE id = ?", Biz.Now(), o.GetLong("id"));
            long queued = 0;
            // queued comes from the print result and stays 0 when queueing throws.
            try { queued = Biz.JLong(PrintService.EnqueueOrder(ctx, orderNo, "remind", false), "queued"); }
            catch (Exception) { /* 打印失败不影响催菜记录 */ }
            Biz.Log(ctx, op, "order.remind", orderNo, pending + " 项");
            return new JObject { ["orderNo"] = orderNo, ["pending"] = pending, ["queued"] = queued };
        }

        // ---------------- 堂食 / 外带 / 外卖 ----------------
        public static JObject SetOrderType(ApiContext ctx, ApiRequest req, string op)
        {
            var db = ctx.Db.Db();
            string type = Biz.S(req, "orderType");
            // The type is checked before the order is loaded. Only order_type changes; items,
            // amounts and the table are left as they are.
            if (type != "dinein" && type != "takeout" && type != "delivery")
                throw ApiException.BadRequest("订单类型只能是 dinein / takeout / delivery");
            Row o = OpenOrder(db, Biz.S(req, "orderNo"));
            db.Exec("UPDATE orders SET order_type = ?, update_time = ? WHERE id = ?", type, Biz.Now(), o.GetLong("id"));
            Biz.Log(ctx, op, "order.type", o.GetString("order_no"), type);
            return new JObject { ["orderNo"] = o.GetString("order_no"), ["orderType"] = type, ["orderTypeText"] = Biz.OrderTypeText(type) };
        }
    }
}
