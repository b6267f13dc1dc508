/*
 * Handles the member side of a point-of-sale backend: member lookup, card opening, categories with
 * a discount percentage, points and recharge rules, stored-value balance, points and coupons. Each
 * method gets its database from ctx.Db.Db() or is handed an ISqlDatabase, and members are keyed by
 * phone throughout. Members point at their category by name rather than id, so category renames
 * and deletes also have to touch the members table. Each balance or points change is paired with a
 * row in balance_flow or points_flow. Register, Update, Recharge, RefundBalance and AdjustPoints
 * end by calling Get, so the caller receives the refreshed member.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;

namespace GarnoVik.Core.Domain
{
    // =====================================================================
    // 会员域 MemberService
    // 会员：开卡 / 等级 / 规则(积分倍率、充值赠送) / 储值 / 积分 / 优惠券
    // =====================================================================
    public static class MemberService
    {
        public static JArray List(ApiContext ctx, ApiRequest req)
        {
            // The query is built one filter at a time, and args collects the values for the ?
            // placeholders in the same order the placeholders are appended.
            var db = ctx.Db.Db();
            var args = new List<object>();
            // The LEFT JOIN keeps members whose category name matches no category row; for them
            // IFNULL supplies discount 100 and use_member_price 0.
            var sql = new StringBuilder(
                "SELECT m.*, IFNULL(c.discount,100) AS discount, IFNULL(c.use_member_price,0) AS use_member_price " +
                "FROM members m LEFT JOIN member_categories c ON c.name = m.category WHERE 1 = 1");
            // The keyword is wrapped in % on both sides, so it matches any substring of phone or
            // name. For example, "138" finds every phone that contains 138. The same value is
            // added twice because there are two placeholders.
            var kw = (req.QueryParam("kw") ?? "").Trim();
            if (kw.Length > 0)
            {
                sql.Append(" AND (m.phone LIKE ? OR m.name LIKE ?)");
                args.Add("%" + kw + "%"); args.Add("%" + kw + "%");
            }
            var cat = req.QueryParam("category");
            // An empty category or the literal "all" means no category filter.
            if (!string.IsNullOrEmpty(cat) && cat != "all")
            {
                sql.Append(" AND m.category = ?"); args.Add(cat);
            }
            // The row limit is also a bound parameter, so it is added to args last, matching the
            // final placeholder.
            sql.Append(" ORDER BY m.create_time DESC LIMIT ?");
            args.Add(Biz.PageSize(req, 200));
            return Biz.Array(db.Query(sql.ToString(), args.ToArray()));
        }

        public static JObject Get(ApiContext ctx, string phone)
        {
            var db = ctx.Db.Db();
            // Get is the common return path for most member writes, and it throws NotFound when
            // the phone is unknown.
            var mb = db.Query("SELECT * FROM members WHERE phone = ?", phone).First();
            if (mb == null) throw ApiException.NotFound("会员不存在：" + phone);
            var d = Biz.Dict(mb);
            var cat = db.Query("SELECT * FROM member_categories WHERE name = ?", mb.GetString("category")).First();
            // With no matching category the member is treated as paying full price: discount 100
            // and no member price.
            d["discount"] = cat == null ? 100.0 : cat.GetDouble("discount");
            d["useMemberPrice"] = cat != null && cat.GetBoolean("use_member_price");
            // The "0.##" format drops trailing zeros, so 12.50 points gives "12.5" and 12 gives
            // "12".
            d["pointsText"] = mb.GetDouble("points").ToString("0.##");
            var orders = db.Query(
                "SELECT * FROM orders WHERE member_phone = ? AND status = 'settled' ORDER BY id DESC LIMIT 20", phone);
            d["orders"] = Biz.Array(orders);
            return d;
        }

        public static JArray Search(ApiContext ctx, ApiRequest req)
        {
            var db = ctx.Db.Db();
            var kw = (req.QueryParam("kw") ?? "").Trim();
            // With an empty keyword the 10 newest members are returned. With a keyword, matches
            // are ranked by visit_count, so frequent visitors come first.
            if (kw.Length == 0)
                return Biz.Array(db.Query(
                    "SELECT m.phone, m.name, m.points, m.balance, m.category, m.visit_count, COALESCE(c.discount, 100) AS discount " +
                    "FROM members m LEFT JOIN member_categories c ON c.name = m.category ORDER BY m.create_time DESC LIMIT 10"));
            return Biz.Array(db.Query(
                "SELECT m.phone, m.name, m.points, m.balance, m.category, m.visit_count, COALESCE(c.discount, 100) AS discount " +
                "FROM members m LEFT JOIN member_categories c ON c.name = m.category " +
                "WHERE m.phone LIKE ? OR m.name LIKE ? ORDER BY m.visit_count DESC LIMIT 10",
                "%" + kw + "%", "%" + kw + "%"));
        }

        /// <summary>新增会员（开卡），开卡礼按规则赠送积分</summary>
        public static JObject Register(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            var phone = Biz.S(req, "phone");
            // The only phone check is a length of at least 6. The duplicate test that follows
            // rejects an existing phone before the insert.
            if (phone.Length < 6) throw ApiException.BadRequest("请输入正确的手机号");
            if (db.Scalar("SELECT phone FROM members WHERE phone = ?", phone) != null)
                throw ApiException.BadRequest("该手机号已是会员：" + phone);
            var name = Biz.S(req, "name");
            // When no category is sent, the member gets the category with the lowest id, or an
            // empty string if there are no categories.
            var cat = Biz.S(req, "category", DefaultCategory(db));
            var remark = Biz.S(req, "remark");
            var op = ApiServer.OperatorOf(req, ctx);
            // Points, balance, total amount and visit count all start at zero. The card-opening
            // gift below is then added through AddPoints.
            db.Exec(
                "INSERT INTO members(phone, name, category, points, balance, total_amount, visit_count, reg_source, reg_operator, remark, create_time) " +
                "VALUES(?,?,?,?,?,?,?,?,?,?,?)",
                phone, name, cat, 0.0, 0.0, 0.0, 0,
                "pos", op, remark, Biz.Now());
            // 开卡礼
            var gift = db.Query("SELECT * FROM rules WHERE rule_type = 'open_gift' AND enabled = 1 LIMIT 1").First();
            // The card-opening gift only applies when an enabled open_gift rule has param1 equal
            // to "points". Its param2 holds the number of points.
            if (gift != null && "points".Equals(gift.GetString("param1")))
            {
                var pts = Biz.ParseDouble(gift.GetString("param2"), 0);
                // This has to run after the INSERT, because AddPoints silently returns when it
                // cannot find the member row.
                if (pts > 0) AddPoints(ctx, phone, pts, "开卡礼", "", op);
            }
            Biz.Log(ctx, op, "member.add", phone, name);
            return Get(ctx, phone);
        }

        public static JObject Update(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            var phone = Biz.S(req, "phone");
            // Loading the existing row here lets the update fall back to the stored name, category
            // and remark, with nulls turned into empty strings, for keys the request leaves out.
            var mb = db.Query("SELECT * FROM members WHERE phone = ?", phone).First();
            if (mb == null) throw ApiException.NotFound("会员不存在");
            db.Exec("UPDATE members SET name = ?, category = ?, remark = ? WHERE phone = ?",
                Biz.S(req, "name", mb.GetString("name") ?? ""),
                Biz.S(req, "category", mb.GetString("category") ?? ""),
                Biz.S(req, "remark", mb.GetString("remark") ?? ""), phone);
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "member.update", phone, "");
            return Get(ctx, phone);
        }

        private static string DefaultCategory(ISqlDatabase db)
        {
            return Biz.Str(db, "SELECT name FROM member_categories ORDER BY id LIMIT 1") ?? "";
        }

        // ----------------------------- 会员等级 -----------------------------

        public static JArray Categories(ApiContext ctx)
        {
            return Biz.Array(ctx.Db.Db().Query("SELECT * FROM member_categories ORDER BY id"));
        }

        public static JObject SaveCategory(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            var id = Biz.L(req, "id", 0L);
            var name = Biz.S(req, "name");
            if (name.Length == 0) throw ApiException.BadRequest("等级名称不能为空");
            var discount = Biz.D(req, "discount", 100);
            // A zero or negative discount is stored as 100, meaning no discount.
            if (discount <= 0) discount = 100;
            var useMemberPrice = Biz.B(req, "useMemberPrice", false);
            // Excluding the row's own id lets an edit keep its current name while still blocking a
            // clash with another category.
            var exists = db.Scalar("SELECT id FROM member_categories WHERE name = ? AND id <> ?", name, id);
            if (exists != null) throw ApiException.BadRequest("等级名称已存在：" + name);
            if (id > 0)
            {
                // The old name is read before the UPDATE, because members reference the category
                // by name.
                var oldName = Biz.Str(db, "SELECT name FROM member_categories WHERE id = ?", id);
                db.Exec("UPDATE member_categories SET name = ?, discount = ?, use_member_price = ? WHERE id = ?",
                    name, discount, useMemberPrice ? 1 : 0, id);
                // On a rename every member carrying the old name is moved to the new one. Without
                // this, those members would lose their discount in Get and List.
                if (!string.IsNullOrEmpty(oldName) && oldName != name)
                    db.Exec("UPDATE members SET category = ? WHERE category = ?", name, oldName);
            }
            else
            {
                db.Exec("INSERT INTO member_categories(name, discount, use_member_price, create_time) VALUES(?,?,?,?)",
                    name, discount, useMemberPrice ? 1 : 0, Biz.Now());
                // For a new row the returned id comes from LastInsertId, so the caller can tell
                // which category was created.
                id = db.LastInsertId();
            }
            return new JObject { ["id"] = id };
        }

        public static void DeleteCategory(ApiContext ctx, long id)
        {
            var db = ctx.Db.Db();
            var name = Biz.Str(db, "SELECT name FROM member_categories WHERE id = ?", id);
            // If the id does not exist, name is empty, the usage count is skipped, and the DELETE
            // simply matches nothing.
            var used = string.IsNullOrEmpty(name) ? 0 : Biz.Long(db, "SELECT COUNT(1) FROM members WHERE category = ?", name);
            if (used > 0) throw ApiException.BadRequest("该等级下还有 " + used + " 位会员，不能删除");
            db.Exec("DELETE FROM member_categories WHERE id = ?", id);
        }

        // ----------------------------- 会员规则 -----------------------------

        public static JObject Rules(ApiContext ctx)
        {
            var db = ctx.Db.Db();
            var rows = db.Query("SELECT * FROM rules ORDER BY id");
            var res = new JObject
            {
                ["rows"] = Biz.Array(rows),
                ["pointsRate"] = RuleValue(ctx, "points_rate", "1"),
                ["rechargeBonus"] = RuleValue(ctx, "recharge_bonus", "")
            };
            // This reads the recharge_bonus rule without the enabled filter, while BonusFor
            // requires enabled = 1. SetRule always enables the rule on save, though.
            var rb = db.Query("SELECT * FROM rules WHERE rule_type = 'recharge_bonus' LIMIT 1").First();
            res["recharge"] = new JObject
            {
                ["threshold"] = rb == null ? 100 : Biz.ParseDouble(rb.GetString("param1"), 100),
                ["gift"] = rb == null ? 0 : Biz.ParseDouble(rb.GetString("param2"), 0)
            };
            // The points-to-money rate lives in configuration rather than the rules table, with a
            // default of 100.
            res["pointsDeductRate"] = Biz.CfgInt(ctx, "points_deduct_rate", 100);
            return res;
        }

        private static string RuleValue(ApiContext ctx, string type, string def)
        {
            var r = ctx.Db.Db().Query("SELECT * FROM rules WHERE rule_type = ? LIMIT 1", type).First();
            return r == null ? def : (r.GetString("param2") ?? def);
        }

        /// <summary>保存规则：积分倍率、充值赠送阈值、积分折现比例</summary>
        public static JObject SaveRules(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            double pointsRate = Biz.D(req, "pointsRate", 1);
            double threshold = Biz.D(req, "rechargeThreshold", 100);
            double gift = Biz.D(req, "rechargeGift", 0);
            // The points rate is kept in param2, with param1 fixed at "1". EarnPoints reads param2
            // as the multiplier.
            SetRule(db, "points_rate", "1", pointsRate.ToString("0.####"));
            // For recharge_bonus, param1 is the threshold and param2 the gift per threshold, which
            // is the layout BonusFor parses.
            SetRule(db, "recharge_bonus", threshold.ToString("0.##"), gift.ToString("0.##"));
            // The deduct rate is only written when the body actually contains the key, so omitting
            // it leaves the current configuration as it is.
            if (ApiServer.HasBodyKey(req, "pointsDeductRate"))
                Biz.SetCfg(ctx, "points_deduct_rate", Biz.D(req, "pointsDeductRate", 100).ToString("0.##"));
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "member.rules", "", "积分×" + pointsRate);
            return Rules(ctx);
        }

        /// <summary>
        /// Upserts the first rule of the given type and always sets enabled to 1.
        /// </summary>
        private static void SetRule(ISqlDatabase db, string type, string p1, string p2)
        {
            var r = db.Query("SELECT id FROM rules WHERE rule_type = ? LIMIT 1", type).First();
            if (r == null)
                db.Exec("INSERT INTO rules(rule_type, param1, param2, enabled) VALUES(?,?,?,1)", type, p1, p2);
            else
                db.Exec("UPDATE rules SET param1 = ?, param2 = ?, enabled = 1 WHERE id = ?", p1, p2, r.GetLong("id"));
        }

        /// <summary>会员当前折扣 / 储值 / 积分（开单前端用）</summary>
        public static JObject DiscountOf(ISqlDatabase db, string phone)
        {
            // The defaults describe a non-member at full price. balance, points and memberName are
            // only added when a member row is found.
            var res = new JObject { ["rate"] = 100.0, ["useMemberPrice"] = false, ["name"] = "" };
            if (string.IsNullOrEmpty(phone)) return res;
            var mb = db.Query("SELECT * FROM members WHERE phone = ?", phone).First();
            if (mb == null) return res;
            var cat = db.Query("SELECT * FROM member_categories WHERE name = ?", mb.GetString("category")).First();
            // If the member's category is missing, rate stays 100 and name stays empty, but
            // balance and points are still filled in.
            if (cat != null)
            {
                res["rate"] = cat.GetDouble("discount");
                res["useMemberPrice"] = cat.GetBoolean("use_member_price");
                res["name"] = cat.GetString("name") ?? "";
            }
            res["balance"] = mb.GetDouble("balance");
            res["points"] = mb.GetDouble("points");
            res["memberName"] = mb.GetString("name") ?? "";
            return res;
        }

        // ----------------------------- 储值 -----------------------------

        /// <summary>会员储值充值；充值赠送按规则</summary>
        public static JObject Recharge(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            var phone = Biz.S(req, "phone");
            var mb = db.Query("SELECT * FROM members WHERE phone = ?", phone).First();
            if (mb == null) throw ApiException.NotFound("会员不存在，请先开卡");
            var amount = Biz.R2(Biz.D(req, "amount", 0));
            if (amount <= 0) throw ApiException.BadRequest("充值金额必须大于 0");
            // A gift of -1, the default when the key is absent, triggers the rule-based bonus. An
            // explicit 0 means no gift at all.
            var gift = Biz.R2(Biz.D(req, "gift", -1));
            if (gift < 0) gift = BonusFor(db, amount);
            var payMethod = Biz.S(req, "payMethod", "现金");
            var op = ApiServer.OperatorOf(req, ctx);
            // The current shift number is fetched before the transaction and stored on the
            // recharges row.
            var shiftNo = ShiftService.CurrentNo(ctx);

            // The transaction groups the balance update, the flow rows and the recharge record.
            db.InTransaction(delegate
            {
                // The new balance is written as balance + ?, so the amount and the gift are added
                // to the stored value at update time.
                db.Exec("UPDATE members SET balance = balance + ?, update_time = ? WHERE phone = ?",
                    Biz.R2(amount + gift), Biz.Now(), phone);
                // The paid amount and the bonus go into separate balance_flow rows, so the flow
                // separates cash paid in from gifted value. Their sum equals the balance increase.
                db.Exec("INSERT INTO balance_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                    phone, amount, "充值" + (gift > 0 ? "（送 " + Biz.Fmt(gift) + "）" : ""), "", op, Biz.Now());
                if (gift > 0)
                    db.Exec("INSERT INTO balance_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                        phone, gift, "充值赠送", "", op, Biz.Now());
                db.Exec("INSERT INTO recharges(phone, amount, gift, pay_method, operator, shift_no, create_time) VALUES(?,?,?,?,?,?,?)",
                    phone, amount, gift, payMethod, op, shiftNo, Biz.Now());
            });
            Biz.Log(ctx, op, "member.recharge", phone, Biz.Fmt(amount) + "+" + Biz.Fmt(gift));
            var res = Get(ctx, phone);
            // gift and rechargeAmount are added on top of the member snapshot, so the caller can
            // show the bonus that was actually applied.
            res["gift"] = gift;
            res["rechargeAmount"] = amount;
            return res;
        }

        /// <summary>按充值金额算赠送：每满 threshold 送 gift</summary>
        public static double BonusFor(ISqlDatabase db, double amount)
        {
            var r = db.Query("SELECT * FROM rules WHERE rule_type = 'recharge_bonus' AND enabled = 1 LIMIT 1").First();
            if (r == null) return 0;
            var threshold = Biz.ParseDouble(r.GetString("param1"), 0);
            var gift = Biz.ParseDouble(r.GetString("param2"), 0);
            if (threshold <= 0 || gift <= 0) return 0;
            // Worked example: with threshold 100, gift 10 and amount 250, Math.Floor(2.5) is 2,
            // which gives a bonus of 20. Any amount below 100 gives 0.
            return Biz.R2((Math.Floor(amount / threshold)) * gift);
        }

        /// <summary>余额退款：退回储值余额</summary>
        public static JObject RefundBalance(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            var phone = Biz.S(req, "phone");
            var mb = db.Query("SELECT * FROM members WHERE phone = ?", phone).First();
            if (mb == null) throw ApiException.NotFound("会员不存在");
            var amount = Biz.R2(Biz.D(req, "amount", 0));
            // The request is rejected when the amount is not positive or exceeds the current
            // balance, with Biz.Eps taken off the amount before comparing.
            if (amount <= 0 || mb.GetDouble("balance") < amount - Biz.Eps)
                throw ApiException.BadRequest("退款金额超出会员余额");
            var op = ApiServer.OperatorOf(req, ctx);
            db.Exec("UPDATE members SET balance = balance - ?, update_time = ? WHERE phone = ?",
                amount, Biz.Now(), phone);
            // The flow row stores the negative amount. The reason defaults to the balance-refund
            // text when the request gives none.
            db.Exec("INSERT INTO balance_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                phone, -amount, Biz.S(req, "reason", "余额退款"), "", op, Biz.Now());
            Biz.Log(ctx, op, "member.refund", phone, Biz.Fmt(amount));
            return Get(ctx, phone);
        }

        // ----------------------------- 积分 -----------------------------

        /// <summary>加/减积分（points>0 增加，points<0 扣减，最低为 0）</summary>
        public static void AddPoints(ApiContext ctx, string phone, double points, string reason, string bizNo, string op)
        {
            // Empty phones and near-zero changes are ignored. An unknown phone also returns
            // without writing anything.
            if (string.IsNullOrEmpty(phone) || Math.Abs(points) < 0.0001) return;
            var db = ctx.Db.Db();
            var mb = db.Query("SELECT points FROM members WHERE phone = ?", phone).First();
            if (mb == null) return;
            // The result is clamped at zero. For example, 5 points plus -8 gives 0, yet the flow
            // row below still records the requested -8.
            var newPoints = Biz.R2(mb.GetDouble("points") + points);
            if (newPoints < 0) newPoints = 0;
            db.Exec("UPDATE members SET points = ?, update_time = ? WHERE phone = ?", newPoints, Biz.Now(), phone);
            db.Exec(
                "INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                phone, points, reason ?? "", bizNo ?? "", op ?? "", Biz.Now());
        }

        /// <summary>实付金额 × 积分倍率（向下取整）</summary>
        public static double EarnPoints(ISqlDatabase db, double payable)
        {
            var rateRule = db.Query("SELECT * FROM rules WHERE rule_type = 'points_rate' AND enabled = 1 LIMIT 1").First();
            var rateVal = rateRule == null ? 1.0 : Biz.ParseDouble(rateRule.GetString("param2"), 1.0);
            // Only whole money units earn points. For example, a payable of 99.8 at rate 1.5
            // becomes Math.Floor(99.8) = 99, times 1.5, which is 148.5.
            return Biz.R2(Math.Floor(payable) * rateVal);
        }

        /// <summary>积分 → 可抵现金</summary>
        public static double PointsToMoney(ApiContext ctx, double points)
        {
            // The rate is points per money unit. At 100, 250 points is worth 2.5. A zero or
            // negative rate turns the deduction off.
            var rate = Biz.CfgInt(ctx, "points_deduct_rate", 100);
            if (rate <= 0) return 0;
            return Biz.R2(points / rate);
        }

        /// <summary>余额支付：扣会员储值余额</summary>
        public static void PayBalance(ApiContext ctx, string phone, double amount, string orderNo, string op)
        {
            // Callers can pass an empty phone or a zero amount for non-balance payments; that is a
            // no-op rather than an error.
            if (string.IsNullOrEmpty(phone) || amount <= 0) return;
            var db = ctx.Db.Db();
            var mb = db.Query("SELECT balance FROM members WHERE phone = ?", phone).First();
            if (mb == null) throw ApiException.BadRequest("会员不存在，不能用余额支付");
            // A shortfall throws before any write and reports the current balance in the message.
            if (mb.GetDouble("balance") < amount - Biz.Eps)
                throw ApiException.BadRequest("会员余额不足（余额 " + Biz.Fmt(mb.GetDouble("balance")) + " 元）");
            // The new balance is computed here from the value just read and written as an absolute
            // figure. This differs from Recharge, which adds inside SQL.
            db.Exec("UPDATE members SET balance = ?, update_time = ? WHERE phone = ?",
                Biz.R2(mb.GetDouble("balance") - amount), Biz.Now(), phone);
            db.Exec("INSERT INTO balance_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                phone, -amount, "消费", orderNo, op, Biz.Now());
        }

        /// <summary>退单把余额支付退回会员</summary>
        public static void RefundBalanceToMember(ApiContext ctx, string phone, double amount, string orderNo, string op)
        {
            if (string.IsNullOrEmpty(phone) || amount <= 0) return;
            var db = ctx.Db.Db();
            // The credit is added inside SQL, and a positive flow row tagged with the order number
            // mirrors the "消费" row written by PayBalance.
            db.Exec("UPDATE members SET balance = balance + ?, update_time = ? WHERE phone = ?", amount, Biz.Now(), phone);
            db.Exec("INSERT INTO balance_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                phone, amount, "退款退回余额", orderNo, op, Biz.Now());
        }

        /// <summary>结账后累加会员消费总额/来店次数（按实付）</summary>
        public static void AfterSettle(ApiContext ctx, string phone, double payable)
        {
            // Only settlements with a positive payable count toward total_amount and visit_count,
            // and each call adds exactly one visit.
            if (string.IsNullOrEmpty(phone) || payable <= 0) return;
            ctx.Db.Db().Exec(
                "UPDATE members SET total_amount = total_amount + ?, visit_count = visit_count + 1, " +
                "last_visit = ?, update_time = ? WHERE phone = ?", payable, Biz.Now(), Biz.Now(), phone);
        }

        /// <summary>会员储值&积分流水</summary>
        public static JObject Flow(ApiContext ctx, string phone)
        {
            var db = ctx.Db.Db();
            var mb = db.Query("SELECT * FROM members WHERE phone = ?", phone).First();
            if (mb == null) throw ApiException.NotFound("会员不存在");
            var res = new JObject();
            res["points"] = mb.GetDouble("points");
            res["balance"] = mb.GetDouble("balance");
            // Each history list holds the latest 100 rows, newest first by id.
            res["pointsFlow"] = Biz.Array(db.Query("SELECT * FROM points_flow WHERE phone = ? ORDER BY id DESC LIMIT 100", phone));
            res["balanceFlow"] = Biz.Array(db.Query("SELECT * FROM balance_flow WHERE phone = ? ORDER BY id DESC LIMIT 100", phone));
            res["recharges"] = Biz.Array(db.Query("SELECT * FROM recharges WHERE phone = ? ORDER BY id DESC LIMIT 100", phone));
            return res;
        }

        /// <summary>手工调整积分（后台）</summary>
        public static JObject AdjustPoints(ApiRequest req, ApiContext ctx)
        {
            var phone = Biz.S(req, "phone");
            var points = Biz.D(req, "points", 0);
            // A near-zero value is rejected here, because AddPoints would otherwise skip it
            // silently. An unknown phone gets past AddPoints and then fails in Get with NotFound.
            if (Math.Abs(points) < 0.0001) throw ApiException.BadRequest("请填写要增减的积分");
            var reason = Biz.S(req, "reason", "手工调整");
            AddPoints(ctx, phone, points, reason, "", ApiServer.OperatorOf(req, ctx));
            return Get(ctx, phone);
        }

        // ----------------------------- 优惠券 -----------------------------

        public static JArray Coupons(ApiContext ctx, ApiRequest req)
        {
            // Returns the 200 newest coupons by id, including disabled ones.
            return Biz.Array(ctx.Db.Db().Query("SELECT * FROM coupons ORDER BY id DESC LIMIT 200"));
        }

        public static JObject SaveCoupon(ApiRequest req, ApiContext ctx)
        {
            var db = ctx.Db.Db();
            var id = Biz.L(req, "id", 0L);
            var code = Biz.S(req, "code");
            var name = Biz.S(req, "name");
            // A blank code is replaced with the first 8 hex characters of a new GUID, in upper
            // case. The code is returned so the caller learns the generated value.
            if (code.Length == 0) code = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            if (name.Length == 0) throw ApiException.BadRequest("优惠券名称不能为空");
            // Codes must be unique across coupons; excluding the row's own id lets an edit keep
            // its code.
            var exists = db.Scalar("SELECT id FROM coupons WHERE code = ? AND id <> ?", code, id);
            if (exists != null) throw ApiException.BadRequest("券码已存在：" + code);
            // "discount" makes CheckCoupon treat value as a percentage to pay; any other type is
            // treated as a fixed amount off.
            var type = Biz.S(req, "type", "amount");   // amount / discount
            var value = Biz.D(req, "value", 0);
            var minAmount = Biz.D(req, "minAmount", 0);
            var validFrom = Biz.S(req, "validFrom", Biz.Today());
            // By default a coupon is valid from today until one month ahead, written as
            // yyyy-MM-dd.
            var validTo = Biz.S(req, "validTo", DateTime.Now.AddMonths(1).ToString("yyyy-MM-dd"));
            var enabled = Biz.B(req, "enabled", true);
            if (id > 0)
                db.Exec("UPDATE coupons SET code = ?, name = ?, type = ?, value = ?, min_amount = ?, valid_from = ?, valid_to = ?, enabled = ? WHERE id = ?",
                    code, name, type, value, minAmount, validFrom, validTo, enabled ? 1 : 0, id);
            else
            {
                db.Exec("INSERT INTO coupons(code, name, type, value, min_amount, valid_from, valid_to, enabled, create_time) VALUES(?,?,?,?,?,?,?,?,?)",
                    code, name, type, value, minAmount, validFrom, validTo, enabled ? 1 : 0, Biz.Now());
                id = db.LastInsertId();
            }
            return new JObject { ["id"] = id, ["code"] = code };
        }

        public static void DeleteCoupon(ApiContext ctx, long id)
        {
            ctx.Db.Db().Exec("DELETE FROM coupons WHERE id = ?", id);
        }

        /// <summary>券校验：返回可抵金额（cut）</summary>
        public static JObject CheckCoupon(ISqlDatabase db, string code, double amount)
        {
            // Only enabled coupons are found, so a disabled code gets the same "invalid" error as
            // an unknown one.
            var c = db.Query("SELECT * FROM coupons WHERE code = ? AND enabled = 1", code).First();
            if (c == null) throw ApiException.BadRequest("券码无效或已停用");
            var today = Biz.Today();
            // The dates are compared as ordinal strings, which orders yyyy-MM-dd values correctly.
            // The check is skipped when the stored date is null or shorter than 10 characters.
            if (c.GetString("valid_from")?.Length >= 10 && String.CompareOrdinal(today, c.GetString("valid_from")) < 0)
                throw ApiException.BadRequest("该券还未到使用日期");
            if (c.GetString("valid_to")?.Length >= 10 && String.CompareOrdinal(today, c.GetString("valid_to")) > 0)
                throw ApiException.BadRequest("该券已过期");
            // The order amount must reach min_amount, with Biz.Eps taken off the minimum before
            // comparing.
            if (amount < c.GetDouble("min_amount") - Biz.Eps)
                throw ApiException.BadRequest("未满 " + Biz.Fmt(c.GetDouble("min_amount")) + " 元，不能使用该券");
            double cut;
            if ("discount".Equals(c.GetString("type")))
            {
                // 折扣券：value=折扣，如 88 表示 88 折，省 12%
                var payRate = c.GetDouble("value");
                // Worked example: an amount of 200 with value 88 gives 200 × 12 / 100, which is a
                // cut of 24.
                cut = Biz.R2(amount * (100 - payRate) / 100);
            }
            else
            {
                cut = Biz.R2(c.GetDouble("value"));
            }
            // The cut is capped at the amount, so a 50 coupon on a 30 order cuts 30 and never
            // produces a negative total.
            if (cut > amount) cut = amount;
            return new JObject { ["id"] = c.GetLong("id"), ["code"] = c.GetString("code"), ["name"] = c.GetString("name"), ["cut"] = cut };
        }
    }
}
