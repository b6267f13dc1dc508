/*
 * Handles the till shift: opening one, closing it against a cash count, and reporting on it. Every
 * figure is recomputed from orders, payments, refunds and recharges on each call rather than read
 * back from stored totals. An open shift is found with the same query throughout: the latest
 * open_time among rows whose close_time is null or empty. Close takes its totals from Summary,
 * writes them onto the shift row, clears held bills and then queues a print. Summary merges
 * per-method payment totals with the enabled pay_methods list, so configured methods appear even
 * at zero and "现金" is always listed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;

namespace GarnoVik.Core.Domain
{
    /// <summary>班次服务（报告每次即时汇总）。</summary>
    public static class ShiftService
    {
        /// <summary>
        /// Builds the ordered method-name list from enabled pay_methods rows (by sort, then id),
        /// trimming names and dropping blanks and duplicates. If "现金" is missing it is put first
        /// and an enabled built-in row is inserted; INSERT OR IGNORE skips the insert if it
        /// conflicts with an existing row. Because Summary calls this, even a read-only report can
        /// write to the database.
        /// </summary>
        private static List<string> FixedMethods(ISqlDatabase db)
        {
            List<string> list = new List<string>();
            foreach (Row row in db.Query("SELECT name FROM pay_methods WHERE enabled = 1 ORDER BY sort, id"))
            {
                string name = (row.GetString("name") ?? "").Trim();
                if (name.Length > 0 && !list.Contains(name))
                {
                    list.Add(name);
                }
            }
            if (!list.Contains("现金"))
            {
                list.Insert(0, "现金");
                db.Exec("INSERT OR IGNORE INTO pay_methods(name, sort, enabled, built_in) VALUES('现金',0,1,1)");
            }
            return list;
        }

        /// <summary>
        /// Returns the number of the most recently opened shift that has no close time, or an empty
        /// string when none is open.
        /// </summary>
        public static string CurrentNo(ApiContext ctx)
        {
            return Biz.Str(ctx.Db.Db(), "SELECT shift_no FROM shifts WHERE close_time IS NULL OR close_time = '' ORDER BY open_time DESC LIMIT 1") ?? "";
        }

        /// <summary>
        /// When a shift is open, the result carries its row and a freshly computed Summary;
        /// otherwise it carries only open = false.
        /// </summary>
        public static JObject Current(ApiContext ctx)
        {
            Row current = ctx.Db.Db().Query("SELECT * FROM shifts WHERE close_time IS NULL OR close_time = '' ORDER BY open_time DESC LIMIT 1").First();
            JObject result = new JObject();
            if (current == null)
            {
                result["open"] = false;
            }
            else
            {
                result["open"] = true;
                result["shift"] = Biz.Dict(current);
                result["summary"] = Summary(ctx, current.GetString("shift_no"));
            }
            return result;
        }

        /// <summary>
        /// Opening does nothing new while a shift is open: the existing number comes back with
        /// reused = true, and the request's openCash is ignored.
        /// </summary>
        public static JObject Open(ApiRequest req, ApiContext ctx)
        {
            ISqlDatabase db = ctx.Db.Db();
            string by = ApiServer.OperatorOf(req, ctx);
            Row current = db.Query("SELECT * FROM shifts WHERE close_time IS NULL OR close_time = '' ORDER BY open_time DESC LIMIT 1").First();
            if (current != null)
            {
                return new JObject
                {
                    ["shiftNo"] = current.GetString("shift_no"),
                    ["reused"] = true
                };
            }
            double openCash = Biz.R2(Biz.D(req, "openCash", 0));
            string shiftNo = Biz.ShiftNo();
            db.Exec("INSERT INTO shifts(shift_no, operator, open_time, open_cash) VALUES(?,?,?,?)", shiftNo, by, Biz.Now(), openCash);
            Biz.Log(ctx, by, "shift.open", shiftNo, Biz.Fmt(openCash));
            return new JObject
            {
                ["shiftNo"] = shiftNo,
                ["reused"] = false
            };
        }

        /// <summary>
        /// Closes the named shift, or the latest open one if shiftNo is empty; an already closed
        /// shift is rejected rather than closed twice.
        /// </summary>
        public static JObject Close(ApiRequest req, ApiContext ctx)
        {
            ISqlDatabase db = ctx.Db.Db();
            string by = ApiServer.OperatorOf(req, ctx);
            string shiftNo = Biz.S(req, "shiftNo");
            Row shift;
            if (shiftNo.Length > 0)
            {
                shift = db.Query("SELECT * FROM shifts WHERE shift_no = ?", shiftNo).First();
            }
            else
            {
                shift = db.Query("SELECT * FROM shifts WHERE close_time IS NULL OR close_time = '' ORDER BY open_time DESC LIMIT 1").First();
            }
            if (shift == null)
            {
                throw ApiException.BadRequest("当前没有打开的班次");
            }
            if (!string.IsNullOrEmpty(shift.GetString("close_time")))
            {
                throw ApiException.BadRequest("该班次已经交过班了");
            }
            shiftNo = shift.GetString("shift_no");
            // A negative countedCash means no count was given and records a difference of 0.
            double countedCash = Biz.R2(Biz.D(req, "countedCash", -1));
            JObject preview = Summary(ctx, shiftNo);
            double cashSales = Biz.JNum(preview, "cashSales");
            // Expected cash is open_cash plus the cash takings; for example open_cash 200,
            // cashSales 358.5 and a count of 560 give a difference of +1.5.
            double diff = countedCash < 0 ? 0 : Biz.R2(countedCash - (shift.GetDouble("open_cash") + cashSales));
            // A non-zero difference blocks closing until the request carries a truthy confirmDiff,
            // so the cashier has to acknowledge it.
            if (Math.Abs(diff) > Biz.Eps && !ConfirmDiff(req))
            {
                throw ApiException.BadRequest("现金差额 " + ((diff > 0 ? "+" : "") + Biz.Fmt(diff)) + " 元未核对，请点清现金、核对差额后再交班");
            }
            // Stored totals come from the same Summary used for the cash check, so the row matches
            // the difference that was confirmed. The order count is cast to long from the JSON
            // number.
            db.Exec("UPDATE shifts SET close_time = ?, cash_sales = ?, total_sales = ?, refund_amount = ?, recharge_amount = ?, order_count = ?, diff_cash = ?, remark = ? WHERE shift_no = ?", Biz.Now(), cashSales, Biz.JNum(preview, "saleTotal"), Biz.JNum(preview, "refundAmount"), Biz.JNum(preview, "rechargeAmount"), (long)Biz.JNum(preview, "orderCount"), diff, Biz.S(req, "remark"), shiftNo);
            // 班次结束后清掉挂单（幂等、不影响本次报告）
            db.Exec("DELETE FROM held_bills");
            Biz.Log(ctx, by, "shift.close", shiftNo, "实收 " + Biz.Fmt(Biz.JNum(preview, "salePayable")));
            // Report recomputes the summary; it is then replaced with preview so the caller sees
            // exactly the figures that were stored.
            JObject result = Report(ctx, shiftNo);
            result["summary"] = preview;
            // Print errors are swallowed, so a shift that is already updated in the database is
            // still reported as closed.
            try
            {
                PrintService.EnqueueShift(ctx, shiftNo);
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Works for open and closed shifts alike and recomputes the summary instead of using the
        /// totals stored at close; an unknown number throws NotFound.
        /// </summary>
        public static JObject Report(ApiContext ctx, string shiftNo)
        {
            Row shift = ctx.Db.Db().Query("SELECT * FROM shifts WHERE shift_no = ?", shiftNo).First();
            if (shift == null)
            {
                throw ApiException.NotFound("班次不存在");
            }
            JObject result = new JObject();
            result["shift"] = Biz.Dict(shift);
            result["summary"] = Summary(ctx, shiftNo);
            return result;
        }

        /// <summary>
        /// Missing or null means false and a JSON boolean is taken as is. A number counts as true
        /// when its magnitude exceeds Biz.Eps. Anything else is true only if its trimmed text is
        /// "1", so the string "true" counts as false.
        /// </summary>
        private static bool ConfirmDiff(ApiRequest req)
        {
            JToken t = req.Body == null ? null : req.Body["confirmDiff"];
            if (t == null || t.Type == JTokenType.Null)
            {
                return false;
            }
            if (t.Type == JTokenType.Boolean)
            {
                return t.Value<bool>();
            }
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
            {
                return Math.Abs(t.Value<double>()) > Biz.Eps;
            }
            return "1".Equals(t.ToString().Trim());
        }

        /// <summary>
        /// Returns at most 100 shifts, newest first. WHERE 1 = 1 lets the optional filter be
        /// appended with AND. The from value is compared as text with the first 10 characters of
        /// open_time, so it must use the same leading layout.
        /// </summary>
        public static JArray List(ApiContext ctx, ApiRequest req)
        {
            ISqlDatabase db = ctx.Db.Db();
            string from = req.QueryParam("from");
            List<object> args = new List<object>();
            StringBuilder sql = new StringBuilder("SELECT * FROM shifts WHERE 1 = 1");
            if (!string.IsNullOrEmpty(from))
            {
                sql.Append(" AND substr(open_time,1,10) >= ?");
                args.Add(from.Trim());
            }
            sql.Append(" ORDER BY open_time DESC LIMIT 100");
            return Biz.Array(db.Query(sql.ToString(), args.ToArray()));
        }

        /// <summary>班次汇总：有效收款、支付方式分布、券/退款/充值、堂食外卖笔数。方式取自方式表。</summary>
        public static JObject Summary(ApiContext ctx, string shiftNo)
        {
            ISqlDatabase db = ctx.Db.Db();
            JObject result = new JObject();
            object[] args = new object[] { shiftNo };
            // Sales count only settled orders; IFNULL turns empty sums into 0 when the shift has
            // no orders.
            Row sales = db.Query("SELECT IFNULL(SUM(payable),0) AS payable, IFNULL(SUM(total),0) AS total, IFNULL(SUM(discount),0) AS discount, COUNT(1) AS cnt FROM orders WHERE shift_no = ? AND status = 'settled'", args).First();
            double payable = sales == null ? 0 : sales.GetDouble("payable");
            result["saleTotal"] = sales == null ? 0 : Biz.R2(sales.GetDouble("total"));
            result["salePayable"] = Biz.R2(payable);
            result["discount"] = sales == null ? 0 : Biz.R2(sales.GetDouble("discount"));
            result["orderCount"] = sales == null ? 0 : sales.GetLong("cnt");
            // Payable is divided by the settled order count, or the average is 0 when there are
            // none; for example 300 over 4 orders gives 75.
            result["avgTicket"] = sales == null || sales.GetLong("cnt") == 0 ? 0 : Biz.R2(payable / sales.GetLong("cnt"));

            JArray methodAgg = Biz.Array(db.Query("SELECT p.method, IFNULL(SUM(p.amount),0) AS amount, COUNT(1) AS cnt FROM order_payments p JOIN orders o ON o.order_no = p.order_no WHERE o.shift_no = ? AND o.status = 'settled' GROUP BY p.method ORDER BY amount DESC", args));
            List<string> fixedMethods = FixedMethods(db);
            Dictionary<string, JToken> aggByName = new Dictionary<string, JToken>();
            double paySum = 0;
            // Only the first row for each non-empty method name is kept for lookup. paySum adds
            // every row's amount, including rows with an empty method name, which never appear in
            // payRows.
            foreach (JToken row in methodAgg)
            {
                string m = Biz.JStr(row, "method");
                if (m.Length > 0 && !aggByName.ContainsKey(m))
                {
                    aggByName[m] = row;
                }
                paySum += Biz.JNum(row, "amount");
            }
            // Configured methods come first, in their configured order, with a zero row when
            // nothing was paid that way. Methods that were paid but are not configured are
            // appended afterwards, in the order the dictionary yields them.
            JArray payRows = new JArray();
            foreach (string fixedName in fixedMethods)
            {
                JToken agg;
                if (aggByName.TryGetValue(fixedName, out agg))
                {
                    payRows.Add(agg);
                    // Removing matched entries leaves only unconfigured methods for the trailing
                    // loop.
                    aggByName.Remove(fixedName);
                }
                else
                {
                    payRows.Add(new JObject
                    {
                        ["method"] = fixedName,
                        ["amount"] = 0,
                        ["cnt"] = 0
                    });
                }
            }
            foreach (KeyValuePair<string, JToken> extra in aggByName)
            {
                payRows.Add(extra.Value);
            }
            result["payRows"] = payRows;
            result["paySum"] = Biz.R2(paySum);
            double cashSales = 0;
            // cashSales is the amount on the "现金" row, which FixedMethods guarantees exists; Close
            // relies on it for the expected-cash calculation.
            foreach (JToken row in payRows)
            {
                if ("现金".Equals(Biz.JStr(row, "method")))
                {
                    cashSales = Biz.JNum(row, "amount");
                }
            }
            result["cashSales"] = Biz.R2(cashSales);

            // Coupon totals count only settled orders with a positive coupon_cut.
            Row coupon = db.Query("SELECT IFNULL(SUM(coupon_cut),0) AS amt, COUNT(1) AS cnt FROM orders WHERE shift_no = ? AND status = 'settled' AND coupon_cut > 0", args).First();
            result["couponCut"] = coupon == null ? 0 : Biz.R2(coupon.GetDouble("amt"));
            result["couponCount"] = coupon == null ? 0 : coupon.GetLong("cnt");

            // Refunds and recharges are tied to the shift directly by shift_no, not through
            // orders, and no status filter is applied.
            Row refunds = db.Query("SELECT IFNULL(SUM(amount),0) AS amt, COUNT(1) AS cnt FROM refunds WHERE shift_no = ?", args).First();
            result["refundAmount"] = refunds == null ? 0 : Biz.R2(refunds.GetDouble("amt"));
            result["refundCount"] = refunds == null ? 0 : refunds.GetLong("cnt");

            Row recharges = db.Query("SELECT IFNULL(SUM(amount),0) AS amt, IFNULL(SUM(gift),0) AS gift, COUNT(1) AS cnt FROM recharges WHERE shift_no = ?", args).First();
            result["rechargeAmount"] = recharges == null ? 0 : Biz.R2(recharges.GetDouble("amt"));
            result["rechargeGift"] = recharges == null ? 0 : Biz.R2(recharges.GetDouble("gift"));
            result["rechargeCount"] = recharges == null ? 0 : recharges.GetLong("cnt");

            result["dineinCount"] = Biz.Long(db, "SELECT COUNT(1) FROM orders WHERE shift_no = ? AND status = 'settled' AND order_type = 'dinein'", shiftNo);
            // Every settled order whose type is not dinein counts here. An order with a NULL
            // order_type matches neither count, so in that case the two counts do not add up to
            // orderCount.
            result["takeoutCount"] = Biz.Long(db, "SELECT COUNT(1) FROM orders WHERE shift_no = ? AND status = 'settled' AND order_type <> 'dinein'", shiftNo);
            result["voidCount"] = Biz.Long(db, "SELECT COUNT(1) FROM orders WHERE shift_no = ? AND status = 'cancelled'", shiftNo);
            return result;
        }
    }
}
