/*
 * Works out what a restaurant order should be charged, then settles it, refunds it or reprints it.
 * Preview and Pay both price the bill through one of two paths. Compute prices a saved order,
 * which LoadOrder first loads and checks for state. ComputeDirect prices items posted in the
 * request body. Both paths hand the item total to ApplyFavor, which stacks the member, manual,
 * coupon and points cuts and then rounds. Pay runs that calculation again, turns any overpayment
 * into change and creates an order when none was given. It then writes payments, order status and
 * member points in one transaction, and only after that frees the table and queues printing.
 * Refund records money against the settled payable; a full refund also restores stock and takes
 * back earned points.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace GarnoVik.Core.Domain
{
    /*  结账
        -- 点“结账”后，后端按规则算出“该收多少”------------------------------------
        POST /api/checkout/preview  {orderNo, memberPhone, roundMode, couponCode, pointsUsed}
             -> {total, memberCut, manualCut, couponCut, pointsCut, payable, roundOff,
                 memberBalance, memberPoints}
             orderNo 空则按 items 算（桌面 demo：没下单直接结）。预览只算不落库。
        POST /api/checkout/pay      {orderNo, payments:[{method,amount,refNo}],
                                     memberPhone, roundMode, couponCode, pointsUsed, remark}
             一笔原子成交：订单置 settled + 支付落账 + 会员余额/积分扣与加；之后结清桌位。
     */
    public static class CheckoutService
    {

        // 预览
        public static JObject Preview(ApiContext ctx, ApiRequest req)
        {
            // An empty orderNo selects the body-items path; any other value is priced from the
            // stored order, so one request shape serves both.
            var orderNo = Biz.S(req, "orderNo");
            if (orderNo.Length == 0)
                return ComputeDirect(ctx, req); // 桌面 demo：直接拿 items 算
            var order = LoadOrder(ctx, orderNo);
            return Compute(ctx, order, req);
        }

        static Row LoadOrder(ApiContext ctx, string orderNo)
        {
            var order = ctx.Db.Db().Query("SELECT * FROM orders WHERE order_no = ?", orderNo).First();
            // A missing row is treated as a missing order, which is what turns an unknown orderNo
            // into NotFound.
            if (order == null) throw ApiException.NotFound("订单不存在：" + orderNo);
            // Settled and cancelled orders are rejected before any pricing, so neither Preview nor
            // Pay can run against them.
            if ("settled".Equals(order.GetString("status"))) throw ApiException.BadRequest("该单已结账");
            if ("cancelled".Equals(order.GetString("status"))) throw ApiException.BadRequest("该单已作废");
            return order;
        }

        // 核心算法：按顺序 会员 -> 人工折扣 -> 优惠券 -> 积分 -> 去零。
        static JObject Compute(ApiContext ctx, Row order, ApiRequest req)
        {
            var db = ctx.Db.Db();
            // Cancelled lines are left out of the total, and a total of zero or less stops
            // checkout before any discount is looked up.
            var itemsTotal = Biz.R2(Biz.Dbl(db, "SELECT IFNULL(SUM(amount),0) FROM order_items WHERE order_id = ? AND status <> 'cancelled'", order.GetLong("id")));
            if (itemsTotal <= 0) throw ApiException.BadRequest("这单还没有菜品，不能结账");

            var memberPhone = Biz.S(req, "memberPhone");
            // A phone in the request overrides the one stored on the order; the ?? turns a null
            // column into an empty string so the Length checks in ApplyFavor hold.
            if (memberPhone.Length == 0) memberPhone = order.GetString("member_phone") ?? "";
            var res = ApplyFavor(ctx, req, itemsTotal, memberPhone);

            res["orderNo"] = order.GetString("order_no");
            res["tableName"] = order.GetString("table_name") ?? "";
            res["orderType"] = order.GetString("order_type");
            // Uses the same filter as the total, so the listed lines are exactly the rows summed
            // above.
            res["items"] = Biz.Array(db.Query("SELECT id, dish_name, spec_text, addon_text, price, qty, amount FROM order_items WHERE order_id = ? AND status <> 'cancelled' ORDER BY seq, id",
                                              order.GetLong("id")));
            return res;
        }

        // 桌面 demo：body.items = [{dishId, qty, specName, addonNames, unitPrice?}]
        static JObject ComputeDirect(ApiContext ctx, ApiRequest req)
        {
            var db = ctx.Db.Db();
            var arr = req.Body["items"] as JArray;
            // A missing items value, or one that is not a JSON array, is treated the same as an
            // empty list.
            if (arr == null || arr.Count == 0) throw ApiException.BadRequest("请先选择菜品");
            var lines = new JArray(); double itemsTotal = 0;
            foreach (JToken it in arr)
            {
                long dishId = Biz.JLong(it, "dishId");
                double qty = Biz.JNum(it, "qty", 1);
                // Lines with no dish or a non-positive quantity are skipped quietly instead of
                // failing the whole request; qty is 1 when absent.
                if (dishId <= 0 || qty <= 0) continue;
                var spec = Biz.JStr(it, "specName", "");
                // addonNames is read first, and addonText is used only when addonNames is absent.
                var addons = Biz.JStr(it, "addonNames", Biz.JStr(it, "addonText", ""));
                var q = MenuService.Quote(db, dishId, spec, addons, false);
                var price = Biz.JNum(it, "unitPrice");
                // A positive client unitPrice overrides the quoted menu price; e.g. unitPrice 0, a
                // quoted price of 18 and qty 2 give an amount of 36.
                var unit = price > 0 ? Biz.R2(price) : Biz.JNum(q, "price");
                var amt = Biz.R2(unit * qty);
                itemsTotal = Biz.R2(itemsTotal + amt);
                // id 0 marks a line with no stored order_items row; the keys mirror the columns
                // Compute selects, so both paths return the same item shape.
                lines.Add(new JObject
                {
                    ["id"] = 0,
                    ["dish_name"] = Biz.JStr(q, "name", ""),
                    ["spec_text"] = spec,
                    ["addon_text"] = addons,
                    ["price"] = unit,
                    ["qty"] = qty,
                    ["amount"] = amt
                });
            }
            // The first check catches every line being skipped; the second catches lines that are
            // present but add up to zero or less.
            if (lines.Count == 0) throw ApiException.BadRequest("没有可下单的菜品");
            if (itemsTotal <= 0) throw ApiException.BadRequest("这单还没有菜品，不能结账");
            var res = ApplyFavor(ctx, req, itemsTotal, Biz.S(req, "memberPhone"));
            res["orderNo"] = "";
            res["tableName"] = Biz.S(req, "tableName");
            var type = Biz.S(req, "orderType", "dinein");
            // Only takeout and delivery pass through; any other value becomes dinein.
            res["orderType"] = (type == "takeout" || type == "delivery") ? type : "dinein";
            res["items"] = lines;
            return res;
        }

        /* 按顺序一条条套优惠：会员折扣 -> 人工折扣 -> 优惠券 -> 积分抵现 -> 去零。
           返回的 payable 即应收金额；Preview / Pay 共用。 */
        static JObject ApplyFavor(ApiContext ctx, ApiRequest req, double total, string memberPhone)
        {
            var db = ctx.Db.Db();
            var res = new JObject();

            // 1) 会员折扣
            var mem = MemberService.DiscountOf(db, memberPhone);
            // rate is the percentage of the price kept, 100 meaning no discount; e.g. rate 90 on a
            // total of 200 gives memberCut 20. A rate is ignored when no phone is given.
            var rate = Biz.JNum(mem, "rate", 100);
            var memberCut = 0d;
            if (memberPhone.Length > 0 && rate > 0 && rate < 100) memberCut = Biz.R2(total * (100 - rate) / 100);

            // 2) 人工折扣（百分之几，或直接减免金额，二选一）
            var manualRate = Biz.D(req, "discountRate", 100);
            var manualCut = Biz.D(req, "discountAmount", 0);
            var discountCut = 0d;
            // discountRate takes precedence, and discountAmount is used only when the rate is not
            // between 0 and 100. The rate applies to what remains after the member cut: total 200,
            // memberCut 20 and rate 95 give 180 × 5 / 100 = 9.
            if (manualRate > 0 && manualRate < 100)
                discountCut = Biz.R2((total - memberCut) * (100 - manualRate) / 100);
            else if (manualCut > 0)
                discountCut = Biz.R2(manualCut);

            // 3) 优惠券
            var couponCode = Biz.S(req, "couponCode");
            var coupon = (JObject)null;
            var couponCut = 0d;
            if (couponCode.Length > 0)
            {
                // CheckCoupon receives the amount left after the member and manual cuts, not the
                // raw total.
                coupon = MemberService.CheckCoupon(db, couponCode, total - memberCut - discountCut);
                couponCut = Biz.JNum(coupon, "cut", 0);
            }

            // 4) 积分抵现（按积分兑换比例）
            var pointsUsed = Biz.D(req, "pointsUsed", 0);
            var pointsCut = 0d;
            var memberPoints = Biz.JNum(mem, "points", 0);
            // Requested points are clamped to the member's points; when the lookup has no points
            // the clamp reduces any request to 0.
            if (pointsUsed > memberPoints) pointsUsed = memberPoints;
            if (pointsUsed > 0)
            {
                pointsCut = MemberService.PointsToMoney(ctx, pointsUsed);
                var left = total - memberCut - discountCut - couponCut;
                // When the points are worth more than what remains, the cut is capped at the
                // remainder and pointsUsed is recomputed from it. For example, a remainder of 3.5
                // with points_deduct_rate 100 gives 350 points. Pay then deducts this recomputed
                // figure rather than the requested one.
                if (pointsCut > left)
                {
                    pointsCut = Biz.R2(left);
                    pointsUsed = Math.Floor(pointsCut * Biz.CfgInt(ctx, "points_deduct_rate", 100));
                }
            }

            var discount = Biz.R2(memberCut + discountCut + couponCut + pointsCut);
            // Caps the combined cuts so raw never goes below zero; e.g. a total of 50 with cuts of
            // 60 gives a discount of 50 and a raw of 0, which Pay then refuses.
            if (discount > total) discount = total; // 折扣最多打到 0
            var raw = Biz.R2(total - discount);
            // A roundMode in the request wins over the configured round_mode, which defaults to
            // none.
            var roundMode = Biz.S(req, "roundMode", Biz.Cfg(ctx, "round_mode", "none"));
            var payable = Round(raw, roundMode);
            // roundOff is raw minus payable, so it is negative when rounding goes up; e.g. raw
            // 37.46 in jiao mode becomes 37.5.
            var roundOff = Biz.R2(raw - payable);

            res["total"] = total;
            res["memberPhone"] = memberPhone;
            res["memberName"] = Biz.JStr(mem, "memberName", "");
            res["memberRate"] = rate;
            res["memberCut"] = memberCut;
            res["memberBalance"] = Biz.JNum(mem, "balance", 0);
            res["memberPoints"] = memberPoints;
            res["manualCut"] = discountCut;
            res["couponCut"] = couponCut;
            if (coupon != null) res["couponName"] = Biz.JStr(coupon, "name", "");
            res["pointsUsed"] = pointsUsed;
            res["pointsCut"] = pointsCut;
            res["discount"] = discount;
            res["roundMode"] = roundMode;
            res["roundOff"] = roundOff;
            res["payable"] = payable;
            // Earned points are based on the final payable, after every cut and the rounding.
            res["earnPoints"] = MemberService.EarnPoints(db, payable);
            return res;
        }

        // 去零：jiao=抹到角，yuan=抹到元，none=保留两位分
        public static double Round(double amount, string mode)
        {
            // AwayFromZero rounds halves upward for positive amounts instead of to the even digit:
            // 8.25 in jiao mode becomes 8.3, and 12.5 in yuan mode becomes 13.
            if ("jiao".Equals(mode)) return Math.Round(amount, 1, MidpointRounding.AwayFromZero);
            if ("yuan".Equals(mode)) return Math.Round(amount, 0, MidpointRounding.AwayFromZero);
            return Biz.R2(amount);
        }

        // 一笔原子成交
        public static JObject Pay(ApiContext ctx, ApiRequest req)
        {
            var db = ctx.Db.Db();
            var op = ApiServer.OperatorOf(req, ctx);
            var orderNo = Biz.S(req, "orderNo");
            Row order = null;
            JObject calc;
            // Pay recalculates the bill itself through the same path as Preview instead of taking
            // a payable from the request.
            if (orderNo.Length == 0)
                calc = ComputeDirect(ctx, req); // 桌面 demo：没下单直接收钱
            else
            {
                order = LoadOrder(ctx, orderNo);
                calc = Compute(ctx, order, req);
            }
            var payable = Biz.JNum(calc, "payable", 0);
            // A zero payable, for example when the cuts cover the whole total, is refused rather
            // than settled.
            if (payable <= 0) throw ApiException.BadRequest("应收金额为 0，请检查折扣");

            var payments = req.Body["payments"] as JArray;
            if (payments == null || payments.Count == 0)
                payments = new JArray { new JObject { ["method"] = "现金", ["amount"] = payable } };
            double paidSum = 0;
            var normalized = new List<Tuple<string, double, string>>();
            foreach (JToken p in payments)
            {
                var m = Biz.JStr(p, "method", "现金");
                var a = Biz.R2(Biz.JNum(p, "amount"));
                // Non-positive amounts are dropped; each kept entry holds method, amount and
                // reference number.
                if (a <= 0) continue;
                paidSum += a;
                normalized.Add(new Tuple<string, double, string>(m, a, Biz.JStr(p, "refNo", "")));
            }
            // Paying less than payable, allowing for the Biz.Eps margin, is rejected; overpaying
            // is accepted and becomes change.
            if (paidSum < payable - Biz.Eps)
                throw ApiException.BadRequest("支付合计 " + Biz.Fmt(paidSum) + " 元，少于应收 " + Biz.Fmt(payable) + " 元");

            var memberPhone = Biz.JStr(calc, "memberPhone", "");
            // 超出应收的部分是找零：先从现金里扣，不够再从后往前扣
            var excess = Biz.R2(paidSum - payable);
            var recorded = normalized.ConvertAll(x => x.Item2);
            for (int i = 0; i < recorded.Count && excess > 0; i++)
                if ("现金".Equals(normalized[i].Item1)) { var d = Math.Min(recorded[i], excess); recorded[i] = Biz.R2(recorded[i] - d); excess = Biz.R2(excess - d); }
            for (int i = recorded.Count - 1; i >= 0 && excess > 0; i--)
            { var d = Math.Min(recorded[i], excess); recorded[i] = Biz.R2(recorded[i] - d); excess = Biz.R2(excess - d); }
            // Sums the recorded amounts, after change is removed, of the member-balance entries,
            // so only what the order keeps is deducted from the balance.
            double balanceUse = 0;
            for (int i = 0; i < normalized.Count; i++)
                if ("会员余额".Equals(normalized[i].Item1)) balanceUse += recorded[i];
            // Checked before any write, so a balance payment without a member fails with nothing
            // changed.
            if (balanceUse > 0 && memberPhone.Length == 0)
                throw ApiException.BadRequest("会员余额支付需要先选择会员");

            if (order == null)
            {
                // On the direct path the order is created only here, after all payment checks;
                // either key name is accepted for the new order number.
                var made = OrderService.Create(ctx, req, "pos");
                orderNo = Biz.JStr(made, "orderNo", "");
                if (orderNo.Length == 0) orderNo = Biz.JStr(made, "order_no", "");
                order = db.Query("SELECT * FROM orders WHERE order_no = ?", orderNo).First();
                if (order == null) throw ApiException.BadRequest("下单失败，请重试结账");
            }

            var shiftNo = ShiftService.CurrentNo(ctx);
            long couponId = 0;
            var couponCode = Biz.S(req, "couponCode");
            if (couponCode.Length > 0)
            {
                var cid = db.Scalar("SELECT id FROM coupons WHERE code = ?", couponCode);
                // An unknown coupon code leaves couponId at 0 instead of failing the payment.
                if (cid != null) couponId = Convert.ToInt64(cid);
            }
            // Taken from calc, so this is the clamped and possibly recomputed value from
            // ApplyFavor, not the raw request.
            var pointsUsed = Biz.JNum(calc, "pointsUsed", 0);

            // The table release, the log entry and the printing after this block all run outside
            // it.
            db.InTransaction(() =>
            {
                // 事务里再确认一次未被结账：同一单并发的两次结账只有一次能过
                if ("settled".Equals(Biz.Str(db, "SELECT status FROM orders WHERE id = ?", order.GetLong("id"))))
                    throw ApiException.BadRequest("该单已结账");
                // 会员余额支付要先扣（余额不足会抛异常 -> 整单回滚）
                if (balanceUse > 0) MemberService.PayBalance(ctx, memberPhone, balanceUse, orderNo, op);
                // Entries reduced to 0 by change removal are not written, so order_payments holds
                // only the money kept.
                for (int i = 0; i < normalized.Count; i++)
                    if (recorded[i] > 0)
                        db.Exec("INSERT INTO order_payments(order_no, method, amount, ref_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                            orderNo, normalized[i].Item1, recorded[i], normalized[i].Item3, op, Biz.Now());
                // paid is set to payable rather than paidSum because change has already been
                // removed; the request remark is appended to the existing one.
                db.Exec(@"UPDATE orders SET status = 'settled', pay_status = 'paid', total = ?, discount = ?, payable = ?, paid = ?,
                          member_phone = ?, coupon_id = ?, coupon_cut = ?, operator = ?, shift_no = ?, remark = ?,
                          checkout_time = ?, update_time = ? WHERE id = ?",
                    Biz.JNum(calc, "total"), Biz.JNum(calc, "discount"), payable, payable,
                    memberPhone, couponId, Biz.JNum(calc, "couponCut"), op, shiftNo,
                    Biz.Join(" ", order.GetString("remark"), Biz.S(req, "remark")), Biz.Now(), Biz.Now(), order.GetLong("id"));
                // Every line that is not cancelled is marked served at settlement.
                db.Exec("UPDATE order_items SET status = CASE WHEN status = 'cancelled' THEN status ELSE 'served' END, update_time = ? WHERE order_id = ?",
                    Biz.Now(), order.GetLong("id"));
                PickupService.Assign(ctx, db, order); // 取餐号
                // 会员积分：抵现扣、本次挣
                if (memberPhone.Length > 0)
                {
                    // Points spent are taken off first, then the points earned on the payable are
                    // added.
                    if (pointsUsed > 0)
                        MemberService.AddPoints(ctx, memberPhone, -pointsUsed, "积分抵现", orderNo, op);
                    var earn = Biz.JNum(calc, "earnPoints", 0);
                    if (earn > 0) MemberService.AddPoints(ctx, memberPhone, earn, "消费积分", orderNo, op);
                    MemberService.AfterSettle(ctx, memberPhone, payable);
                }
            });

            // Runs after the transaction block, so a failure here leaves the order already
            // settled.
            OrderService.SettleTable(ctx, order.GetLong("id"));
            Biz.Log(ctx, op, "order.settle", orderNo, Biz.Fmt(payable) + " / " + string.Join("+", normalized.ConvertAll(p => p.Item1).ToArray()));
            var result = OrderService.Detail(ctx, orderNo);
            result["payable"] = payable;
            // change is the whole overpayment, the same amount removed from the recorded payments
            // above.
            result["change"] = Biz.R2(paidSum - payable);
            result["earnPoints"] = Biz.JNum(calc, "earnPoints", 0);
            result["calc"] = calc;

            // 结账打印：按“结账后自动打印凭证”开关入队
            try
            {
                // auto_print_checkout defaults to on; cup stickers are queued whatever that switch
                // says.
                if (Biz.CfgSwitch(ctx, "auto_print_checkout", true))
                    PrintService.EnqueueOrder(ctx, orderNo, "checkout", true);
                PrintService.EnqueueCupStickers(ctx, orderNo);
            }
            catch (Exception) { /* 打印失败不影响收钱结果 */ }
            return result;
        }

        // ---------------- 退款 ------------------------------------------------------
        // POST /api/refund {orderNo, amount?, reason?, method?}
        //   已结账订单 -> 登记退款（refunds）；amount 不填=全额退，反之=部分退
        //   全额退 => 库存回滚 / 会员积分扣回 / 订单置 unpaid；会员余额支付部分退回余额
        public static JObject Refund(ApiContext ctx, ApiRequest req)
        {
            var db = ctx.Db.Db();
            var op = ApiServer.OperatorOf(req, ctx);
            var orderNo = Biz.S(req, "orderNo");
            var order = db.Query("SELECT * FROM orders WHERE order_no = ?", orderNo).First();
            if (order == null) throw ApiException.NotFound("订单不存在");
            if (!"settled".Equals(order.GetString("status")))
                throw ApiException.BadRequest("只有已结账的订单才能退款（未结账请用退菜/作废）");
            var refunded = Biz.Dbl(db, "SELECT IFNULL(SUM(amount),0) FROM refunds WHERE order_no = ?", orderNo);
            // canRefund is what remains of the settled payable after earlier refunds; e.g. a
            // payable of 100 with 30 already refunded leaves 70.
            var canRefund = Biz.R2(order.GetDouble("payable") - refunded);
            if (canRefund <= 0) throw ApiException.BadRequest("该单已全额退款");
            // Omitting amount refunds everything that remains.
            var amount = Biz.R2(Biz.D(req, "amount", canRefund));
            if (amount <= 0 || amount > canRefund + Biz.Eps)
                throw ApiException.BadRequest("退款金额需在 0 - " + Biz.Fmt(canRefund) + " 元之间");
            var reason = Biz.S(req, "reason", "顾客退款");
            var method = Biz.S(req, "method");
            if (method.Length == 0)
            {
                // With no method given, the refund uses the first recorded payment method, or cash
                // if there is none.
                var m = Biz.Str(db, "SELECT method FROM order_payments WHERE order_no = ? ORDER BY id LIMIT 1", orderNo);
                method = string.IsNullOrEmpty(m) ? "现金" : m;
            }
            var refundNo = Biz.RefundNo();
            var shiftNo = ShiftService.CurrentNo(ctx);
            // full means this refund clears the remainder, so a final partial refund that reaches
            // it also counts as full.
            var full = Math.Abs(amount - canRefund) < Biz.Eps;

            db.InTransaction(() =>
            {
                db.Exec("INSERT INTO refunds(refund_no, order_no, amount, reason, pay_method, operator, shift_no, create_time) VALUES(?,?,?,?,?,?,?,?)",
                    refundNo, orderNo, amount, reason, method, op, shiftNo, Biz.Now());
                // 全额退：把有效餐品快照进 refund_items（对账可见）
                if (full)
                    foreach (Row it in db.Query("SELECT * FROM order_items WHERE order_id = ? AND status <> 'cancelled'", order.GetLong("id")))
                        db.Exec("INSERT INTO refund_items(refund_no, order_no, dish_id, dish_name, spec_text, qty, amount) VALUES(?,?,?,?,?,?,?)",
                            refundNo, orderNo, it.GetLong("dish_id"), it.GetString("dish_name"), it.GetString("spec_text") ?? "", it.GetDouble("qty"), it.GetDouble("amount"));
                // 余额支付退回余额（按本单会员余额支付中尚未退回的部分封顶）
                var balanceUsed = Biz.Dbl(db, "SELECT IFNULL(SUM(amount),0) FROM order_payments WHERE order_no = ? AND method = '会员余额'", orderNo);
                // Earlier refunds of any method are subtracted from the balance paid, and the
                // return is capped by this refund. For example, 60 paid by balance with 20
                // refunded earlier, and a refund of 50 now, returns min(40, 50) = 40.
                var balanceLeft = Biz.R2(balanceUsed - refunded);
                if (balanceLeft > 0 && !string.IsNullOrEmpty(order.GetString("member_phone")))
                    MemberService.RefundBalanceToMember(ctx, order.GetString("member_phone"), Math.Min(balanceLeft, amount), orderNo, op);
            });

            // Stock, points and pay_status are changed after the transaction block; a stock
            // failure is ignored so it cannot hold up the refund.
            if (full)
            {
                // 库存回滚
                try { StockService.RestoreOrder(ctx, order.GetLong("id"), "return"); } catch (Exception) { }
                // 积分扣回本单消费积分
                if (!string.IsNullOrEmpty(order.GetString("member_phone")))
                {
                    // The points taken back are recomputed by EarnPoints from the stored payable,
                    // not read from the settlement.
                    var back = MemberService.EarnPoints(db, order.GetDouble("payable"));
                    if (back > 0) MemberService.AddPoints(ctx, order.GetString("member_phone"), -back, "退款扣回积分", orderNo, op);
                }
                // status stays settled and only pay_status changes, so LoadOrder still rejects the
                // order and Refund still treats it as settled.
                db.Exec("UPDATE orders SET pay_status = 'unpaid', remark = ?, update_time = ? WHERE id = ?",
                    Biz.Join(" ", order.GetString("remark"), "已全额退款"), Biz.Now(), order.GetLong("id"));
            }
            Biz.Log(ctx, op, "order.refund", orderNo, refundNo + " " + Biz.Fmt(amount));
            return new JObject { ["refundNo"] = refundNo, ["amount"] = amount, ["method"] = method, ["full"] = full, ["orderNo"] = orderNo };
        }

        // ---------------- 重打/预打 -------------------------------------------------
        // POST /api/order/reprint {orderNo}
        //   已结账 => 重打小票；没结账 => 预打。
        //   不动订单金额/支付/会员/积分。
        public static JObject Reprint(ApiContext ctx, ApiRequest req)
        {
            var db = ctx.Db.Db();
            var orderNo = Biz.S(req, "orderNo");
            var order = db.Query("SELECT * FROM orders WHERE order_no = ?", orderNo).First();
            if (order == null) throw ApiException.NotFound("订单不存在");
            var settled = "settled".Equals(order.GetString("status"));
            // Any existing order is queued with the checkout template, whatever its status; the
            // preprint flag tells the caller whether it was settled.
            var result = PrintService.EnqueueOrder(ctx, orderNo, "checkout", true);
            result["preprint"] = !settled;
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), settled ? "order.reprint" : "order.preprint", orderNo, settled ? "" : "预打");
            return result;
        }
    }
}
