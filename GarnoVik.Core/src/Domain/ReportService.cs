/*
 * Builds the report endpoints behind the management dashboard and the CSV export, each by running
 * SQL aggregates over orders, order items, payments, refunds, members and other tables and shaping
 * the rows into JSON. Every public entry point first resolves a date window with Range and then
 * filters on the first ten characters of create_time, so stored timestamps are expected to begin
 * with a zero-padded YYYY-MM-DD day that compares correctly as text. Overview reuses the private
 * Dishes, Hourly and PayRows helpers, and ExportCsv reuses them too, together with Sales and
 * Staff, so the CSV columns carry the same numbers as the JSON reports.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;

namespace GarnoVik.Core.Domain
{
    /// <summary>报表 + 导出 + 运营看板</summary>
    public static class ReportService
    {
        /// <summary>统一日期范围参数：date=YYYY-MM-DD 为单日快捷；否则 from/to。默认今天。</summary>
        private static void Range(ApiRequest req, out string from, out string to)
        {
            // A non-empty date parameter wins over from/to and gives a one-day window; otherwise a
            // missing from becomes today and a missing to copies from, so a request with no
            // parameters also covers only today.
            var d = req.QueryParam("date");
            if (!string.IsNullOrEmpty(d)) { from = d.Trim(); to = d.Trim(); return; }
            from = (req.QueryParam("from") ?? "").Trim();
            to = (req.QueryParam("to") ?? "").Trim();
            if (from.Length == 0) from = Biz.Today();
            if (to.Length == 0) to = from;
        }

        public static JObject Overview(ApiContext ctx, ApiRequest req)
        {
            ISqlDatabase db = ctx.Db.Db();
            string from, to;
            Range(req, out from, out to);

            // Bounds are inclusive on both ends because BETWEEN compares the day prefix as text,
            // so from=to selects exactly one day. IFNULL keeps the sums at 0 when no order is
            // settled, while COUNT then reports 0.
            var row = db.Query("SELECT IFNULL(SUM(payable),0) AS payable, COUNT(1) AS cnt, IFNULL(SUM(discount),0) AS discount, IFNULL(SUM(total),0) AS total FROM orders WHERE status = 'settled' AND substr(create_time,1,10) BETWEEN ? AND ?", from, to).First();
            var payable = row == null ? 0d : row.GetDouble("payable");
            var cnt = row == null ? 0L : row.GetLong("cnt");
            // Refunds are matched by their own create_time and not by the date of the original
            // order, and their order status is not checked, so a refund can lower a period's net
            // sales even when its order fell in an earlier period.
            double refund = Biz.Dbl(db, "SELECT IFNULL(SUM(amount),0) FROM refunds WHERE substr(create_time,1,10) BETWEEN ? AND ?", from, to);

            JObject o = new JObject();
            o["from"] = from; o["to"] = to;
            o["sales"] = Biz.R2(payable);
            // Worked example: payable 1000 and refunds 50 give netSales 950; with 20 orders
            // avgTicket is 1000 / 20 = 50, computed from gross payable, not net.
            o["netSales"] = Biz.R2(payable - refund);
            o["orderCount"] = cnt;
            o["avgTicket"] = cnt == 0 ? 0 : Biz.R2(payable / cnt);
            o["discount"] = row == null ? 0 : Biz.R2(row.GetDouble("discount"));
            o["refund"] = Biz.R2(refund);
            o["guestCount"] = Biz.Long(db, "SELECT IFNULL(SUM(guest_count),0) FROM orders WHERE status = 'settled' AND substr(create_time,1,10) BETWEEN ? AND ?", from, to);
            o["dineinCount"] = Biz.Long(db, "SELECT COUNT(1) FROM orders WHERE status = 'settled' AND order_type = 'dinein' AND substr(create_time,1,10) BETWEEN ? AND ?", from, to);
            // Any order_type other than 'dinein' is counted here as takeout, but rows whose
            // order_type is NULL match neither this count nor the dine-in count, because SQL
            // comparisons with NULL are not true.
            o["takeoutCount"] = Biz.Long(db, "SELECT COUNT(1) FROM orders WHERE status = 'settled' AND order_type <> 'dinein' AND substr(create_time,1,10) BETWEEN ? AND ?", from, to);
            o["rechargeAmount"] = Biz.R2(Biz.Dbl(db, "SELECT IFNULL(SUM(amount),0) FROM recharges WHERE substr(create_time,1,10) BETWEEN ? AND ?", from, to));
            // The counts from here down to pendingPrint describe the current state of tables,
            // calls, printing, stock and dishes, and they ignore the from/to window.
            o["openTables"] = Biz.Long(db, "SELECT COUNT(1) FROM dining_tables WHERE current_order_id IS NOT NULL");
            o["totalTables"] = Biz.Long(db, "SELECT COUNT(1) FROM dining_tables WHERE disabled = 0");
            o["openCalls"] = Biz.Long(db, "SELECT COUNT(1) FROM calls WHERE handled = 0");
            o["printFailed"] = Biz.Long(db, "SELECT COUNT(1) FROM print_jobs WHERE state = 'failed'");
            // A material raises a warning only when it has a positive threshold and its stock has
            // fallen to that threshold or below; warn_qty 0 turns the warning off.
            o["stockWarning"] = Biz.Long(db, "SELECT COUNT(1) FROM materials WHERE warn_qty > 0 AND stock_qty <= warn_qty");
            o["soldOut"] = Biz.Long(db, "SELECT COUNT(1) FROM dishes WHERE disabled = 0 AND " + SoldOutRule.SoldOutActiveSql());
            o["pendingPrint"] = Biz.Long(db, "SELECT COUNT(1) FROM print_jobs WHERE state = 'pending'");

            // The top five dishes by amount; the Dishes report endpoint defaults to 20 and the
            // dish export asks for 500.
            o["topDishes"] = Dishes(db, from, to, 5);
            o["hourly"] = Hourly(db, from, to);
            o["payRows"] = PayRows(db, from, to);
            // The open shift is any row whose close_time is NULL or empty. If more than one is
            // open, the one with the latest open_time is reported.
            var shift = db.Query("SELECT * FROM shifts WHERE close_time IS NULL OR close_time = '' ORDER BY open_time DESC LIMIT 1").First();
            o["shiftOpen"] = shift != null;
            // The shift fields are written only when a shift is open, so clients should read
            // shiftOpen before they read shiftNo and the other shift fields.
            if (shift != null) { o["shiftNo"] = shift.GetString("shift_no"); o["shiftOperator"] = shift.GetString("operator"); o["shiftOpenTime"] = shift.GetString("open_time"); }
            return o;
        }

        public static JArray Sales(ApiContext ctx, ApiRequest req)
        {
            ISqlDatabase db = ctx.Db.Db(); string from, to; Range(req, out from, out to);
            // One row per calendar day that has settled orders. Days without any settled order are
            // left out, so refunds made on those days do not appear in this list.
            Rows rows = db.Query(
                "SELECT substr(create_time,1,10) AS day, COUNT(1) AS cnt, IFNULL(SUM(total),0) AS total, IFNULL(SUM(payable),0) AS payable, IFNULL(SUM(discount),0) AS discount, IFNULL(SUM(guest_count),0) AS guests, IFNULL(SUM(cost),0) AS cost FROM orders WHERE status = 'settled' AND substr(create_time,1,10) BETWEEN ? AND ? GROUP BY day ORDER BY day",
                from, to);
            JArray arr = new JArray();
            foreach (Row r in rows) {
                JObject o = Biz.Dict(r);
                // A separate refund query runs for each day row, so the number of queries grows
                // with the length of the window.
                double refund = Biz.Dbl(db, "SELECT IFNULL(SUM(amount),0) FROM refunds WHERE substr(create_time,1,10) = ?", r.GetString("day"));
                o["refund"] = Biz.R2(refund);
                o["netSales"] = Biz.R2(r.GetDouble("payable") - refund);
                o["avgTicket"] = r.GetLong("cnt") == 0 ? 0 : Biz.R2(r.GetDouble("payable") / r.GetLong("cnt"));
                // Gross profit subtracts the recorded order cost and that day's refunds from
                // payable, for example 800 − 300 − 20 = 480.
                o["grossProfit"] = Biz.R2(r.GetDouble("payable") - r.GetDouble("cost") - refund);
                arr.Add(o);
            }
            return arr;
        }

        public static JArray Dishes(ApiContext ctx, ApiRequest req)
        {
            string from, to; Range(req, out from, out to);
            // The limit defaults to 20 when the query parameter is absent.
            int limit = (int)Biz.QLong(req, "limit", 20);
            return Dishes(ctx.Db.Db(), from, to, limit);
        }
        private static JArray Dishes(ISqlDatabase db, string from, string to, int limit)
        {
            // Rows are grouped by both dish_id and dish_name, so one dish stored under two
            // different names appears as two rows. Cancelled items are excluded, and items without
            // a matching category get an empty category_name.
            Rows rows = db.Query(
                "SELECT i.dish_id, i.dish_name, IFNULL(c.name,'') AS category_name, IFNULL(SUM(i.qty),0) AS qty, IFNULL(SUM(i.amount),0) AS amount, IFNULL(SUM(i.cost),0) AS cost FROM order_items i JOIN orders o ON o.id = i.order_id LEFT JOIN categories c ON c.id = i.category_id WHERE o.status = 'settled' AND i.status <> 'cancelled' AND substr(o.create_time,1,10) BETWEEN ? AND ? GROUP BY i.dish_id, i.dish_name ORDER BY amount DESC LIMIT ?",
                from, to, limit);
            JArray arr = new JArray();
            foreach (Row r in rows) {
                JObject o = Biz.Dict(r);
                o["grossProfit"] = Biz.R2(r.GetDouble("amount") - r.GetDouble("cost"));
                arr.Add(o);
            }
            return arr;
        }

        public static JArray Hourly(ApiContext ctx, ApiRequest req)
        {
            string from, to; Range(req, out from, out to);
            return Hourly(ctx.Db.Db(), from, to);
        }
        private static JArray Hourly(ISqlDatabase db, string from, string to)
        {
            // The hour is taken from characters 12–13 of create_time, which is the HH in a
            // "YYYY-MM-DD HH:MM:SS" stamp. Its two-digit form matches the "00".."23" keys built
            // below.
            Rows rows = db.Query(
                "SELECT substr(create_time,12,2) AS hour, COUNT(1) AS cnt, IFNULL(SUM(payable),0) AS amount FROM orders WHERE status = 'settled' AND substr(create_time,1,10) BETWEEN ? AND ? GROUP BY hour ORDER BY hour",
                from, to);
            Dictionary<string, Row> map = new Dictionary<string, Row>();
            foreach (Row r in rows) map[r.GetString("hour")] = r;
            JArray arr = new JArray();
            // The output always has exactly 24 entries. Hours with no settled orders are filled
            // with zero count and amount, so charts keep a continuous axis.
            for (int h = 0; h < 24; h++) {
                string key = h.ToString("00");
                Row r;
                JObject o = new JObject();
                o["hour"] = key; o["label"] = key + ":00";
                o["count"] = map.TryGetValue(key, out r) ? r.GetLong("cnt") : 0;
                o["amount"] = map.TryGetValue(key, out r) ? Biz.R2(r.GetDouble("amount")) : 0;
                arr.Add(o);
            }
            return arr;
        }

        public static JArray PayMethods(ApiContext ctx, ApiRequest req)
        {
            string from, to; Range(req, out from, out to);
            return PayRows(ctx.Db.Db(), from, to);
        }
        private static JArray PayRows(ISqlDatabase db, string from, string to)
        {
            // Payments are joined to orders through order_no, so cnt counts payment rows: an order
            // split across two methods adds one to each method.
            Rows rows = db.Query(
                "SELECT p.method, IFNULL(SUM(p.amount),0) AS amount, COUNT(1) AS cnt FROM order_payments p JOIN orders o ON o.order_no = p.order_no WHERE o.status = 'settled' AND substr(o.create_time,1,10) BETWEEN ? AND ? GROUP BY p.method ORDER BY amount DESC",
                from, to);
            double total = 0;
            // The amounts are summed in a first pass because each ratio below needs the grand
            // total.
            foreach (Row r in rows) total += r.GetDouble("amount");
            JArray arr = new JArray();
            foreach (Row r in rows) {
                JObject o = Biz.Dict(r);
                // The ratio is a percentage of the total paid: amounts 300 and 100 give 75 and 25.
                // It is 0 when nothing was paid, which avoids dividing by zero.
                o["ratio"] = total <= 0 ? 0 : Biz.R2(r.GetDouble("amount") / total * 100.0);
                arr.Add(o);
            }
            return arr;
        }

        public static JObject MemberConsume(ApiContext ctx, ApiRequest req)
        {
            ISqlDatabase db = ctx.Db.Db();
            string from, to; Range(req, out from, out to);
            JObject o = new JObject();
            // An order counts as a member order when member_phone is not NULL and not empty.
            var member = db.Query("SELECT COUNT(1) AS cnt, IFNULL(SUM(payable),0) AS amount FROM orders WHERE status = 'settled' AND IFNULL(member_phone,'') <> '' AND substr(create_time,1,10) BETWEEN ? AND ?", from, to).First();
            var all = db.Query("SELECT COUNT(1) AS cnt, IFNULL(SUM(payable),0) AS amount FROM orders WHERE status = 'settled' AND substr(create_time,1,10) BETWEEN ? AND ?", from, to).First();
            double memberAmt = member == null ? 0 : member.GetDouble("amount");
            double allAmt = all == null ? 0 : all.GetDouble("amount");
            o["memberOrders"] = member == null ? 0 : member.GetLong("cnt");
            o["memberAmount"] = Biz.R2(memberAmt);
            o["allAmount"] = Biz.R2(allAmt);
            // Member share as a percentage, for example 240 of 600 gives 40. It is 0 when there
            // are no settled sales.
            o["ratio"] = allAmt <= 0 ? 0 : Biz.R2(memberAmt / allAmt * 100.0);
            o["newMembers"] = Biz.Long(db, "SELECT COUNT(1) FROM members WHERE substr(create_time,1,10) BETWEEN ? AND ?", from, to);
            o["rechargeAmount"] = Biz.R2(Biz.Dbl(db, "SELECT IFNULL(SUM(amount),0) FROM recharges WHERE substr(create_time,1,10) BETWEEN ? AND ?", from, to));
            // The balance and points totals cover all members and are not limited to the window.
            o["balanceTotal"] = Biz.R2(Biz.Dbl(db, "SELECT IFNULL(SUM(balance),0) FROM members"));
            o["pointsTotal"] = Biz.R2(Biz.Dbl(db, "SELECT IFNULL(SUM(points),0) FROM members"));
            // The correlated subquery adds up each member's settled payable inside the window.
            // Members with no orders in the window still qualify, with period_amount 0, when fewer
            // than 20 members spent money.
            o["topMembers"] = Biz.Array(db.Query("SELECT m.phone, m.name, m.category, m.total_amount, m.visit_count, (SELECT IFNULL(SUM(o.payable),0) FROM orders o WHERE o.member_phone = m.phone  AND o.status = 'settled' AND substr(o.create_time,1,10) BETWEEN ? AND ?) AS period_amount FROM members m ORDER BY period_amount DESC LIMIT 20", from, to));
            return o;
        }

        public static JArray Refunds(ApiContext ctx, ApiRequest req)
        {
            ISqlDatabase db = ctx.Db.Db(); string from, to; Range(req, out from, out to);
            // item_qty adds up the refunded item quantities linked by refund_no and is 0 for a
            // refund with no item rows.
            return Biz.Array(db.Query("SELECT r.*, (SELECT IFNULL(SUM(i.qty),0) FROM refund_items i WHERE i.refund_no = r.refund_no) AS item_qty FROM refunds r WHERE substr(r.create_time,1,10) BETWEEN ? AND ? ORDER BY r.id DESC", from, to));
        }

        /// 退菜明细
        public static JArray CancelItems(ApiContext ctx, ApiRequest req)
        {
            ISqlDatabase db = ctx.Db.Db(); string from, to; Range(req, out from, out to);
            // The window is applied to the item's own create_time, not the order's. Only the 200
            // newest cancelled items by id are returned.
            return Biz.Array(db.Query(
                "SELECT i.id, i.dish_name, i.spec_text, i.qty, i.amount, i.cancel_reason, i.create_time, o.order_no, o.table_name, o.operator, o.status AS order_status FROM order_items i JOIN orders o ON o.id = i.order_id WHERE i.status = 'cancelled' AND substr(i.create_time,1,10) BETWEEN ? AND ? ORDER BY i.id DESC LIMIT 200", from, to));
        }
        /// 退菜统计：按菜品 / 原因 / 日期
        public static JObject CancelStats(ApiContext ctx, ApiRequest req)
        {
            ISqlDatabase db = ctx.Db.Db();
            string from, to; Range(req, out from, out to);
            // Rows are loaded once and aggregated in memory, so one pass fills the totals by dish,
            // by reason and by day.
            Rows rows = db.Query(
                "SELECT i.dish_name, i.qty, i.amount, i.cancel_reason, i.create_time FROM order_items i WHERE i.status = 'cancelled' AND substr(i.create_time,1,10) BETWEEN ? AND ?", from, to);
            var byDish = new Dictionary<string, double>(); var byDishAmt = new Dictionary<string, double>();
            var byReason = new Dictionary<string, double>(); var byReasonAmt = new Dictionary<string, double>();
            var byDay = new Dictionary<string, double>(); var byDayAmt = new Dictionary<string, double>();
            double totalQty = 0, totalAmt = 0;
            foreach (Row r in rows)
            {
                string dish = r.GetString("dish_name");
                string reason = ReasonOf(r.GetString("cancel_reason"));
                // The day is the first ten characters of create_time, or the whole string when it
                // is shorter. A null timestamp becomes the empty key.
                string day = (r.GetString("create_time") ?? "").Substring(0, Math.Min(10, (r.GetString("create_time") ?? "").Length));
                double qty = r.GetDouble("qty"); double amt = r.GetDouble("amount");
                Add(byDish, dish, qty); Add(byDishAmt, dish, amt);
                Add(byReason, reason, qty); Add(byReasonAmt, reason, amt);
                Add(byDay, day, qty); Add(byDayAmt, day, amt);
                totalQty += qty; totalAmt += amt;
            }
            // The cancellation ratio compares cancelled item amount with settled payable: 30
            // cancelled against 600 sales gives 5.
            double sales = Biz.Dbl(db, "SELECT IFNULL(SUM(payable),0) FROM orders WHERE status = 'settled' AND substr(create_time,1,10) BETWEEN ? AND ?", from, to);
            return new JObject
            {
                ["from"] = from, ["to"] = to,
                ["total"] = new JObject { ["qty"] = Biz.R2(totalQty), ["amount"] = Biz.R2(totalAmt), ["sales"] = Biz.R2(sales),
                    ["ratio"] = sales <= 0 ? 0 : Biz.R2(totalAmt / sales * 100.0) },
                ["byDish"] = Groups(byDish, byDishAmt, "dish_name"),
                ["byReason"] = Groups(byReason, byReasonAmt, "reason"),
                ["byDay"] = Groups(byDay, byDayAmt, "day")
            };
        }
        /// "制作失误｜补菜" → "制作失误"（原因只取前半段）
        private static string ReasonOf(string stored)
        {
            // A null reason becomes empty, and text without the full-width bar is kept whole.
            string s = stored ?? "";
            int i = s.IndexOf('｜');
            return i >= 0 ? s.Substring(0, i) : s;
        }
        private static void Add(Dictionary<string, double> map, string key, double v)
        { double o; map[key] = map.TryGetValue(key, out o) ? o + v : v; }
        private static JArray Groups(Dictionary<string, double> qty, Dictionary<string, double> amt, string key)
        {
            // Each row adds its key to both the amount and the quantity map, so the keys of amt
            // also cover every key of qty.
            var list = new List<KeyValuePair<string, double>>(amt);
            // Groups are sorted by amount from highest to lowest. Equal amounts are ordered by
            // quantity from highest to lowest, and a missing quantity counts as 0.
            list.Sort((a, b) => { int c = b.Value.CompareTo(a.Value); return c != 0 ? c : (qty.TryGetValue(b.Key, out var bq) ? bq : 0).CompareTo(qty.TryGetValue(a.Key, out var aq) ? aq : 0); });
            var arr = new JArray();
            foreach (var kv in list) arr.Add(new JObject { [key] = kv.Key, ["qty"] = Biz.R2(qty.TryGetValue(kv.Key, out var q) ? q : 0), ["amount"] = Biz.R2(kv.Value) });
            return arr;
        }

        /// 员工统计（含可配提成）
        public static JArray Staff(ApiContext ctx, ApiRequest req)
        {
            ISqlDatabase db = ctx.Db.Db();
            string from, to; Range(req, out from, out to);
            // staff_commission is read as a percentage and defaults to 0, which gives zero
            // commission.
            double rate = Biz.CfgDouble(ctx, "staff_commission", 0);
            Rows rows = db.Query(
                "SELECT operator, COUNT(1) AS cnt, IFNULL(SUM(payable),0) AS amount, IFNULL(SUM(discount),0) AS discount, IFNULL(SUM(guest_count),0) AS guests FROM orders WHERE status = 'settled' AND substr(create_time,1,10) BETWEEN ? AND ? GROUP BY operator ORDER BY amount DESC",
                from, to);
            JArray arr = new JArray();
            foreach (Row r in rows) {
                JObject o = Biz.Dict(r);
                o["avgTicket"] = r.GetLong("cnt") == 0 ? 0 : Biz.R2(r.GetDouble("amount") / r.GetLong("cnt"));
                o["commissionRate"] = rate;
                // For example, amount 2000 at rate 3 gives 2000 × 3 / 100 = 60. The rate is
                // applied to payable after discounts.
                o["commission"] = Biz.R2(r.GetDouble("amount") * rate / 100.0);
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>导出 CSV（type: sales | dish | pay | refund | staff | hourly）。返回 CSV 文本。</summary>
        public static string ExportCsv(ApiContext ctx, ApiRequest req)
        {
            // The type defaults to sales, and any value that matches none of the branches below
            // also falls through to the sales export.
            string type = (req.QueryParam("type") ?? "sales").Trim();
            string from, to; Range(req, out from, out to);
            StringBuilder sb = new StringBuilder();

            // The comparisons are exact and case-sensitive, so "Dish" produces the sales export.
            if ("dish".Equals(type))
            {
                sb.AppendLine("菜品,分类,数量,金额,毛利");
                foreach (JToken t in Dishes(ctx.Db.Db(), from, to, 500))
                    sb.AppendLine(Csv(Biz.JStr(t, "dish_name", "")) + "," + Csv(Biz.JStr(t, "category_name", "")) + "," + Biz.JNum(t, "qty", 0) + "," + Biz.Fmt(Biz.JNum(t, "amount", 0)) + "," + Biz.Fmt(Biz.JNum(t, "grossProfit", 0)));
            }
            else if ("pay".Equals(type))
            {
                sb.AppendLine("支付方式,金额,笔数,占比%");
                foreach (JToken t in PayRows(ctx.Db.Db(), from, to))
                    sb.AppendLine(Csv(Biz.JStr(t, "method", "")) + "," + Biz.Fmt(Biz.JNum(t, "amount", 0)) + "," + Biz.JLong(t, "cnt", 0) + "," + Biz.JNum(t, "ratio", 0));
            }
            else if ("hourly".Equals(type))
            {
                sb.AppendLine("时段,单数,金额");
                foreach (JToken t in Hourly(ctx.Db.Db(), from, to))
                    sb.AppendLine(Biz.JStr(t, "label", "") + "," + Biz.JLong(t, "count", 0) + "," + Biz.Fmt(Biz.JNum(t, "amount", 0)));
            }
            else if ("staff".Equals(type))
            {
                sb.AppendLine("员工,单数,营业额,客单价,优惠,提成");
                // The staff report reads its window from a request, so StaffArr builds one from
                // the window already resolved here.
                foreach (JToken t in StaffArr(ctx, from, to))
                    sb.AppendLine(Csv(Biz.JStr(t, "operator", "")) + "," + Biz.JLong(t, "cnt", 0) + "," + Biz.Fmt(Biz.JNum(t, "amount", 0)) + "," + Biz.Fmt(Biz.JNum(t, "avgTicket", 0)) + "," + Biz.Fmt(Biz.JNum(t, "discount", 0)) + "," + Biz.Fmt(Biz.JNum(t, "commission", 0)));
            }
            else if ("refund".Equals(type))
            {
                sb.AppendLine("退款单,原单,金额,方式,原因,操作员,时间");
                // Refunds are listed in ascending id order here, unlike the Refunds endpoint,
                // which lists them newest first.
                JArray arr = Biz.Array(ctx.Db.Db().Query("SELECT * FROM refunds WHERE substr(create_time,1,10) BETWEEN ? AND ? ORDER BY id", from, to));
                foreach (JToken t in arr)
                    sb.AppendLine(Csv(Biz.JStr(t, "refund_no", "")) + "," + Csv(Biz.JStr(t, "order_no", "")) + "," + Biz.Fmt(Biz.JNum(t, "amount", 0)) + "," + Csv(Biz.JStr(t, "pay_method", "")) + "," + Csv(Biz.JStr(t, "reason", "")) + "," + Csv(Biz.JStr(t, "operator", "")) + "," + Biz.JStr(t, "create_time", ""));
            }
            else
            {
                sb.AppendLine("日期,单数,营业额,优惠,退款,净营业,客单价,人数");
                // The original request is passed on, so Sales resolves the same window again
                // through Range.
                foreach (JToken t in Sales(ctx, req))
                    sb.AppendLine(Biz.JStr(t, "day", "") + "," + Biz.JLong(t, "cnt", 0) + "," + Biz.Fmt(Biz.JNum(t, "payable", 0)) + "," + Biz.Fmt(Biz.JNum(t, "discount", 0)) + "," + Biz.Fmt(Biz.JNum(t, "refund", 0)) + "," + Biz.Fmt(Biz.JNum(t, "netSales", 0)) + "," + Biz.Fmt(Biz.JNum(t, "avgTicket", 0)) + "," + Biz.JLong(t, "guests", 0));
            }
            return sb.ToString();
        }
        private static JArray StaffArr(ApiContext ctx, string from, string to)
        {
            JObject empty = new JObject();
            Dictionary<string, string> query = new Dictionary<string, string>();
            query["from"] = from; query["to"] = to;
            // Only from and to are set, with no date parameter, so Range inside Staff takes the
            // explicit window and returns the same bounds.
            ApiRequest r = new ApiRequest("GET", "/api/report/staff", query, empty, null);
            return Staff(ctx, r);
        }
        /// <summary>
        /// A field is quoted when it contains a comma, a double quote or a line feed, and inner
        /// quotes are doubled: a"b becomes "a""b". A null value becomes an empty field.
        /// </summary>
        private static string Csv(string s) { if (s == null) return ""; return s.IndexOf(',') >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; }
    }
}
