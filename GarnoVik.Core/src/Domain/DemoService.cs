/*
 * Empties or fills a restaurant point-of-sale database through ISqlDatabase. CleanBusiness and
 * ResetAll delete rows from fixed table lists, ResetAll then re-runs Seeder, and LoadDemo chains
 * ResetAll with Generate to build a complete demo: areas, tables, categories, dishes with options,
 * a combo, materials and recipes, member levels and members, coupons, ten days of orders with
 * payments, shifts and refunds, recharges, printers and print rules. Preset builds tables and a
 * menu filtered by business mode, and refuses to run once any dish exists. Each insert helper
 * returns LastInsertId, so later steps can link rows by id. Order history is driven by a seeded
 * Lcg, so the random picks for past days repeat from run to run, while all dates follow the
 * current day.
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
    /// <summary>示例数据：清空业务数据，或生成一套足够真实的示例（桌台 / 菜单 / 配方 / 会员 / 历史订单）。</summary>
    public static class DemoService
    {
        /// <summary>
        /// Tables emptied by CleanBusiness, in list order; menu, table, member and material rows
        /// are not in this list and survive.
        /// </summary>
        public static readonly IList<string> BusinessTables = new List<string>
        {
            "orders", "order_items", "order_payments", "refunds", "refund_items", "calls",
            "print_jobs", "material_flow", "points_flow", "balance_flow", "recharges", "shifts",
        };

        /// <summary>
        /// Every table ResetAll deletes from; the SQLite id counters are cleared separately after
        /// this list.
        /// </summary>
        public static readonly IList<string> AllTables = new List<string>
        {
            "users", "roles", "role_permissions", "operation_log",
            "pay_methods", "areas", "dining_tables", "categories", "dishes", "dish_specs", "dish_addons",
            "dish_option_groups", "combo_items", "price_periods",
            "materials", "dish_bom", "material_flow",
            "orders", "order_items", "order_payments", "refunds", "refund_items",
            "printers", "print_rules", "print_jobs", "calls",
            "member_categories", "members", "points_flow", "balance_flow", "recharges",
            "rules", "coupons", "shifts",
        };

        /// <summary>清空业务数据（菜单 / 桌台 / 会员保留）。</summary>
        public static JObject CleanBusiness(ISqlDatabase db)
        {
            // Maps each table name to the number of rows it held just before deletion; this map is
            // the method's result.
            var counts = new JObject();
            // All deletes and the state resets below run inside one db.InTransaction call.
            db.InTransaction(() =>
            {
                foreach (var t in BusinessTables)
                {
                    // The count is read before the delete so the result reports rows removed;
                    // table names come only from the fixed list, never from input.
                    var c = db.Scalar("SELECT COUNT(*) FROM " + t);
                    db.Exec("DELETE FROM " + t);
                    // A null scalar is reported as 0; otherwise the value is converted with the
                    // invariant culture, e.g. a count of 12 becomes 12L.
                    counts[t] = c == null ? 0L : Convert.ToInt64(c, CultureInfo.InvariantCulture);
                }
                // With every order gone, each dining table is put back to a free, empty bill
                // state, so no table points at a deleted order.
                db.Exec("UPDATE dining_tables SET status = 'free', current_order_id = NULL, bill_amount = 0, bill_items = 0, guest_count = 0, open_time = NULL, update_time = ?", Biz.Now());
                db.Exec("UPDATE dishes SET sold_out = 0"); // 不留下「已沽清」标记
            });
            return counts;
        }

        /// <summary>清空全部数据并恢复初始化默认数据。</summary>
        public static void ResetAll(ISqlDatabase db)
        {
            // Only the row deletes share this transaction; the counter reset and the re-seed run
            // after it has finished.
            db.InTransaction(() =>
            {
                foreach (var t in AllTables) db.Exec("DELETE FROM " + t);
            });
            // sqlite_sequence holds SQLite's AUTOINCREMENT counters, so clearing it makes new ids
            // start again from 1; any error from this statement is swallowed.
            try { db.Exec("DELETE FROM sqlite_sequence"); } catch (Exception) { /* ignore */ }
            Seeder.Seed(db);
        }

        /// <summary>装载完整示例数据。</summary>
        public static JObject LoadDemo(ISqlDatabase db)
        {
            // Generate runs its own transaction only after ResetAll has finished, so the demo is
            // built on top of freshly seeded defaults.
            ResetAll(db);
            return Generate(db);
        }

        /// <summary>
        /// Builds the whole demo inside one transaction and returns counts of dishes, orders, order
        /// items and members.
        /// </summary>
        private static JObject Generate(ISqlDatabase db)
        {
            var r = new JObject();
            // The counters live outside the lambda because InTransaction takes an Action; they are
            // copied into the result after the transaction ends.
            int dishCount = 0, orderCount = 0, itemCount = 0, memberCount = 0;
            db.InTransaction(() =>
            {
                // One timestamp string reused as create_time for most rows created in this run.
                var now = Biz.Now();
                // -- 桌台区域 --
                db.Exec("DELETE FROM areas");
                // Together with the areas delete above, this leaves the demo's own areas,
                // categories and member levels as the only rows in those tables.
                db.Exec("DELETE FROM categories");
                db.Exec("DELETE FROM member_categories");
                var areaHall = AddArea(db, "大堂", 10);
                var areaRoom = AddArea(db, "包间", 20);
                var areaTakeout = AddArea(db, "外带区", 30);
                var tableIds = new List<long>();
                // tableIds order matters: indexes 0–5 are A01–A06 (ToString("00") turns 1 into
                // "01"), 6 is B01, 7 is B02 and 8 is W01; today's two open orders later use
                // indexes 0 and 1.
                for (int i = 1; i <= 6; i++) tableIds.Add(AddTable(db, areaHall, "A" + i.ToString("00"), 4, i * 10, now));
                tableIds.Add(AddTable(db, areaRoom, "B01", 8, 10, now));
                tableIds.Add(AddTable(db, areaRoom, "B02", 10, 20, now));
                tableIds.Add(AddTable(db, areaTakeout, "W01", 1, 10, now));

                // -- 分类与菜品 --
                var catIds = new Dictionary<string, long>();
                // catIds is keyed by the category name in DishSeed's third column; print_target
                // "kitchen" or "bar" later decides which printer a category's rule uses.
                catIds["热菜"] = AddCategory(db, "热菜", "kitchen", 10, now);
                catIds["凉菜"] = AddCategory(db, "凉菜", "kitchen", 20, now);
                catIds["主食"] = AddCategory(db, "主食", "kitchen", 30, now);
                catIds["饮品"] = AddCategory(db, "饮品", "bar", 40, now);
                catIds["小食"] = AddCategory(db, "小食", "bar", 50, now);
                catIds["套餐"] = AddCategory(db, "套餐", "kitchen", 60, now);

                // AddOptionsFor binds the built-in option groups by name, so they must exist first.
                OptionService.SeedDefaults(db);
                var dishIds = new Dictionary<string, long>();
                // Each DishSeed row holds code, name, category, unit, cost, price, member price
                // and drink flag; AddDish takes cost, price and member price in that order.
                foreach (var d in DishSeed)
                {
                    var id = AddDish(db, (string)d[0], (string)d[1], catIds[(string)d[2]], (string)d[3],
                        Num(d[4]), Num(d[5]), Num(d[6]), now);
                    // dishIds is keyed by dish code and feeds the combo, the recipes and the order
                    // picks below.
                    dishIds[(string)d[0]] = id;
                    dishCount++;
                    // (int)d[7] unboxes the int literal stored in the seed; a value of any other
                    // numeric type there would throw InvalidCastException.
                    AddOptionsFor(db, id, (string)d[2], (int)d[7] == 1);
                }

                // 套餐：一荤一饭一饮
                var comboId = AddDish(db, "9001", "招牌套餐（一荤一饭一饮）", catIds["套餐"], "份", 13d, 42d, 39d, now);
                // AddDish inserts the combo as an ordinary dish, and this update then marks it;
                // its parts are dishes 1001, 1031 and 2002 with quantity 1 each, at sort 10, 20
                // and 30.
                db.Exec("UPDATE dishes SET is_combo = 1 WHERE id = ?", comboId);
                db.Exec("INSERT INTO combo_items(combo_dish_id, dish_id, qty, sort_no) VALUES(?,?,?,?)", comboId, dishIds["1001"], 1d, 10);
                db.Exec("INSERT INTO combo_items(combo_dish_id, dish_id, qty, sort_no) VALUES(?,?,?,?)", comboId, dishIds["1031"], 1d, 20);
                db.Exec("INSERT INTO combo_items(combo_dish_id, dish_id, qty, sort_no) VALUES(?,?,?,?)", comboId, dishIds["2002"], 1d, 30);
                // Counted on its own because it is not in DishSeed, so dishes reaches 21 + 1 = 22.
                dishCount++;

                // -- 配料库 + 配方 --
                var matIds = new Dictionary<string, long>();
                // MaterialSeed columns are code, name, unit, stock, warning level and unit cost;
                // matIds is keyed by code.
                foreach (var m in MaterialSeed)
                    matIds[(string)m[0]] = AddMaterial(db, (string)m[0], (string)m[1], (string)m[2], Num(m[3]), Num(m[4]), Num(m[5]), now);
                // Recipe quantities are per unit of the dish in the material's own unit, e.g. one
                // 2001 uses 50 ml of M01, 100 ml of M02, 20 g of M03 and 30 g of M04.
                AddBom(db, dishIds["2001"], matIds["M01"], 50d);
                AddBom(db, dishIds["2001"], matIds["M02"], 100d);
                AddBom(db, dishIds["2001"], matIds["M03"], 20d);
                AddBom(db, dishIds["2001"], matIds["M04"], 30d);
                AddBom(db, dishIds["2002"], matIds["M01"], 80d);
                AddBom(db, dishIds["2002"], matIds["M03"], 25d);
                AddBom(db, dishIds["2003"], matIds["M06"], 18d);
                AddBom(db, dishIds["1032"], matIds["M07"], 150d);
                // AddDish sets stock_mode 'none' on every dish; only these four dishes, the ones
                // that have recipes, switch to 'bom'.
                db.Exec("UPDATE dishes SET stock_mode = 'bom' WHERE code IN ('2001','2002','2003','1032')");

                // -- 会员等级 + 会员 --
                AddMemberCategory(db, "普通会员", 100d, 0, now);
                // Levels carry discounts of 100, 95 and 90 and only the third uses member price;
                // members store their level by name, so the names in MemberSeed's third column
                // must match these.
                AddMemberCategory(db, "银卡会员", 95d, 0, now);
                AddMemberCategory(db, "金卡会员", 90d, 1, now);
                foreach (var m in MemberSeed)
                {
                    // MemberSeed columns are phone, name, level, balance, points, lifetime amount
                    // and visit count; last_visit and create_time both get the current timestamp.
                    AddMember(db, (string)m[0], (string)m[1], (string)m[2], Num(m[3]), Num(m[4]), Num(m[5]), (int)m[6], now);
                    memberCount++;
                }

                // -- 优惠券 --
                db.Exec("INSERT INTO coupons(code, name, type, value, min_amount, valid_from, valid_to, enabled, create_time) VALUES(?,?,?,?,?,?,?,1,?)",
                    "WELCOME10", "新客立减 10 元", "amount", 10d, 50d, DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd"), DateTime.Now.AddDays(60).ToString("yyyy-MM-dd"), now);
                // Both coupons are valid from 30 days before to 60 days after the time of loading,
                // computed from DateTime.Now; "amount" takes 10 off orders from 50, "discount"
                // carries the value 88 with a 100 minimum.
                db.Exec("INSERT INTO coupons(code, name, type, value, min_amount, valid_from, valid_to, enabled, create_time) VALUES(?,?,?,?,?,?,?,1,?)",
                    "VIP88", "会员 88 折", "discount", 88d, 100d, DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd"), DateTime.Now.AddDays(60).ToString("yyyy-MM-dd"), now);

                // -- 历史班次 + 最近 10 天的订单 --
                var rnd = new Lcg(20261025);
                // rnd above starts from a fixed seed, so every draw for past days repeats across
                // runs.
                var dayRevenue = new Dictionary<string, double>();
                var dayCash = new Dictionary<string, double>();
                var dayOrder = new Dictionary<string, int>();

                // Chosen uniformly per order; only the first entry (cash) feeds the day's cash
                // tally.
                var payMethods = new[] { "现金", "微信", "支付宝", "会员余额" };
                // Days run from nine days ago up to today, so order ids grow in date order and
                // today's orders come last.
                for (int d = 9; d >= 0; d--)
                {
                    var day = DateTime.Today.AddDays(-d);
                    var dayStr = day.ToString("yyyy-MM-dd");
                    double cash = 0, total = 0;
                    int orders = 0;
                    // Today gets 6 orders, other days 8 + d % 5: nine days ago 12, five days ago
                    // 8, three days ago 11, yesterday 9, for 98 orders in total.
                    int nOrders = d == 0 ? 6 : 8 + (d % 5);
                    for (int i = 0; i < nOrders; i++)
                    {
                        // The first nOrders / 2 + 1 orders fall in hours 11–13 and the rest in
                        // 17–19; with 6 orders, i = 0..3 are lunch and i = 4..5 dinner.
                        int hour = i < nOrders / 2 + 1 ? 11 + rnd.Next(3) : 17 + rnd.Next(3);
                        int minute = rnd.Next(60);
                        var openAt = new DateTime(day.Year, day.Month, day.Day, hour, minute, rnd.Next(60));
                        // Only today can produce a future time; such an order is moved to 5–34
                        // minutes before now, and this extra draw happens only then, so today's
                        // later picks depend on the clock.
                        if (openAt > DateTime.Now) openAt = DateTime.Now.AddMinutes(-(rnd.Next(30) + 5));
                        // Stored text format with a literal T and milliseconds, shared by
                        // create_time, update_time and checkout_time.
                        var ts = Text(openAt);
                        // 今天的那几桌仍在用餐
                        bool openNow = d == 0 && i < 2;
                        // Today's first two orders stay open on A01 and A02, the first "pending"
                        // and the second "making"; every other order takes a random table, and
                        // tables may repeat.
                        var tableId = openNow ? tableIds[i] : tableIds[rnd.Next(tableIds.Count)];
                        // The table name is copied into the order row, so it is read back from
                        // dining_tables by id.
                        var tableName = TableNameOf(db, tableId);
                        var status = openNow ? (i == 0 ? "pending" : "making") : "settled";
                        var payMethod = payMethods[rnd.Next(payMethods.Length)];
                        // About one order in three gets a random member's phone; the second draw
                        // happens only when the first returns 0.
                        var memberPhone = rnd.Next(3) == 0 ? (string)MemberSeed[rnd.Next(MemberSeed.Length)][0] : null;

                        // 挑 1~3 道菜
                        var picked = new List<object[]>();
                        // One to three picks; the same dish can be picked twice, each with
                        // quantity 1 or 2.
                        int wanted = 1 + rnd.Next(3);
                        for (int w = 0; w < wanted; w++)
                        {
                            var seedDish = DishSeed[rnd.Next(DishSeed.Length)];
                            // Each pick holds dish id, name, category id, list price, quantity and
                            // cost, in that order; member price is not used and the combo is never
                            // picked.
                            picked.Add(new object[] { dishIds[(string)seedDish[0]], seedDish[1], catIds[(string)seedDish[2]], Num(seedDish[5]), (double)(1 + rnd.Next(2)), Num(seedDish[4]) });
                        }
                        double orderTotal = 0, orderCost = 0;
                        foreach (var p in picked)
                        {
                            // E.g. dish 1001 (price 32, cost 9) with quantity 2 adds 64 to the
                            // total and 18 to the cost.
                            orderTotal += Num(p[3]) * Num(p[4]);
                            orderCost += Num(p[5]) * Num(p[4]);
                        }
                        // There is no discount, so payable equals the rounded total; open orders
                        // record paid as 0.
                        orderTotal = Biz.R2(orderTotal);
                        var payable = orderTotal;
                        var paid = openNow ? 0d : payable;

                        // Order numbers are "XS" + the day as yyyyMMdd + the 1-based position
                        // padded to four digits, e.g. the third order of a day ends in 0003, so
                        // numbers are unique within a day.
                        var orderNo = "XS" + openAt.ToString("yyyyMMdd") + (i + 1).ToString("0000");
                        // Source is "h5" one time in four, otherwise "mp" one time in three,
                        // otherwise "pos"; guests are 2–6; open orders stay unpaid and unprinted
                        // with null update and checkout times; shift_no matches the shift row
                        // inserted for the day.
                        db.Exec("INSERT INTO orders(order_no, order_type, source, table_id, table_name, guest_count, status, pay_status, total, discount, payable, paid, cost, member_phone, operator, shift_no, remark, print_state, call_count, create_time, update_time, checkout_time) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                            orderNo, "dinein", rnd.Next(4) == 0 ? "h5" : rnd.Next(3) == 0 ? "mp" : "pos", tableId, tableName,
                            2 + rnd.Next(5), status, openNow ? "unpaid" : "paid",
                            orderTotal, 0d, payable, paid, Biz.R2(orderCost), memberPhone, "cashier", "BC" + day.ToString("yyyyMMdd") + "01", null, openNow ? "none" : "done", 0,
                            ts, openNow ? null : ts, openNow ? null : ts);
                        orderCount++;
                        // Id of the order just inserted, used as order_id for its items.
                        var oid = db.LastInsertId();
                        int seq = 0;
                        foreach (var p in picked)
                        {
                            var amt = Biz.R2(Num(p[3]) * Num(p[4]));
                            var cost = Biz.R2(Num(p[5]) * Num(p[4]));
                            // Settled orders have every item "served"; in the "making" order only
                            // the first item (seq still 0) is "making" and the rest are "pending",
                            // as are all items of the "pending" order.
                            var itemStatus = !openNow ? "served" : ("making".Equals(status) && seq == 0) ? "making" : "pending";
                            // Items are numbered from 1 through ++seq; printed is 1 only for
                            // settled orders.
                            db.Exec("INSERT INTO order_items(order_id, dish_id, dish_name, category_id, spec_text, addon_text, remark, price, qty, amount, cost, status, printed, seq, create_time) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                                oid, p[0], p[1], p[2], null, null, null, Num(p[3]), Num(p[4]), amt, cost, itemStatus, openNow ? 0 : 1, ++seq, ts);
                            itemCount++;
                        }
                        // Only settled orders get a payment row and count toward the day's cash,
                        // total and order count.
                        if (!openNow)
                        {
                            db.Exec("INSERT INTO order_payments(order_no, method, amount, ref_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                                orderNo, payMethod, paid, null, "cashier", ts);
                            if ("现金".Equals(payMethod)) cash += paid;
                            total += paid;
                            orders++;
                        }
                    }
                    // Nine, six and three days ago the day's last order is refunded in full.
                    if (d > 0 && d % 3 == 0)
                    {
                        // 整单退款
                        var refundNo = "TH" + day.ToString("yyyyMMdd") + "0001";
                        // nOrders equals the last order's position, e.g. three days ago 11 orders
                        // gives an origin ending in 0011.
                        var origin = "XS" + day.ToString("yyyyMMdd") + nOrders.ToString("0000");
                        // Past days have no open orders, so the order found here is settled and
                        // its payable is the amount refunded.
                        var row = db.Query("SELECT * FROM orders WHERE order_no = ?", origin).First();
                        if (row != null)
                        {
                            var payable = row.GetDouble("payable");
                            // Refunds are stamped 20:40 on that day, after the latest dinner hour
                            // of 19.
                            var ts = Text(new DateTime(day.Year, day.Month, day.Day, 20, 40, 0));
                            db.Exec("INSERT INTO refunds(refund_no, order_no, amount, reason, pay_method, operator, shift_no, create_time) VALUES(?,?,?,?,?,?,?,?)",
                                refundNo, origin, payable, "口味不满意", "现金", "cashier", "BC" + day.ToString("yyyyMMdd") + "01", ts);
                            // The order row becomes cancelled and unpaid.
                            db.Exec("UPDATE orders SET status = 'cancelled', pay_status = 'unpaid' WHERE order_no = ?", origin);
                        }
                    }
                    dayCash[dayStr] = cash; // 现金销售
                    dayRevenue[dayStr] = total;
                    dayOrder[dayStr] = orders;

                    // One shift per day, numbered like the shift_no on that day's orders; it opens
                    // at 09:00 with 500 in cash.
                    var shiftNo = "BC" + day.ToString("yyyyMMdd") + "01";
                    var shiftOpenAt = Text(new DateTime(day.Year, day.Month, day.Day, 9, 0, 0));
                    // Today's shift stays open with a null close time; past shifts close at 22:00.
                    var closeAt = d == 0 ? null : Text(new DateTime(day.Year, day.Month, day.Day, 22, 0, 0));
                    db.Exec("INSERT INTO shifts(shift_no, operator, open_time, close_time, open_cash, cash_sales, total_sales, refund_amount, recharge_amount, order_count, diff_cash, remark) VALUES(?,?,?,?,?,?,?,?,?,?,?,?)",
                        shiftNo, "cashier", shiftOpenAt, closeAt, 500d, Biz.R2(cash), Biz.R2(total), 0d, 0d, orders, 0d, null);
                }

                // 今天在场的几桌单子挂到桌台上
                foreach (var row in db.Query("SELECT * FROM orders WHERE status IN ('pending','making') ORDER BY id"))
                {
                    // Only today's two open orders match; each is attached to its table, pending
                    // giving "occupied" and making giving "cooking", with the bill, item count,
                    // guests and open time copied from the order.
                    db.Exec("UPDATE dining_tables SET status = ?, current_order_id = ?, bill_amount = ?, bill_items = ?, guest_count = ?, open_time = ?, update_time = ? WHERE id = ?",
                        "pending".Equals(row.GetString("status")) ? "occupied" : "cooking",
                        row.GetLong("id"), row.GetDouble("payable"),
                        Biz.Long(db, "SELECT COUNT(*) FROM order_items WHERE order_id = ?", row.GetLong("id")),
                        row.GetInt("guest_count"), row.GetString("create_time"), now, row.GetLong("table_id"));
                }

                // 充值流水
                db.Exec("INSERT INTO recharges(phone, amount, gift, pay_method, operator, shift_no, create_time) VALUES(?,?,?,?,?,?,?)",
                    "13800000001", 500d, 100d, "微信", "cashier", "BC" + DateTime.Today.AddDays(-2).ToString("yyyyMMdd") + "01", now);
                // The two recharge rows point at the shifts of two days ago and yesterday.
                db.Exec("INSERT INTO recharges(phone, amount, gift, pay_method, operator, shift_no, create_time) VALUES(?,?,?,?,?,?,?)",
                    "13900000004", 1000d, 200d, "现金", "cashier", "BC" + DateTime.Today.AddDays(-1).ToString("yyyyMMdd") + "01", now);
                // Three printers, front, kitchen and bar, all on the winspool channel at paper
                // width 80 with an empty target.
                db.Exec("INSERT INTO printers(name, kind, channel, target, paper_width, copies, enabled, create_time) VALUES(?,?,?,?,?,?,1,?)",
                    "前台小票机", "front", "winspool", "", 80, 1, now);
                db.Exec("INSERT INTO printers(name, kind, channel, target, paper_width, copies, enabled, create_time) VALUES(?,?,?,?,?,?,1,?)",
                    "后厨打印机", "kitchen", "winspool", "", 80, 1, now);
                db.Exec("INSERT INTO printers(name, kind, channel, target, paper_width, copies, enabled, create_time) VALUES(?,?,?,?,?,?,1,?)",
                    "吧台打印机", "bar", "winspool", "", 80, 1, now);
                // Printer ids are read back by kind, taking the lowest id when several share a
                // kind.
                var frontPrinterId = Biz.Long(db, "SELECT id FROM printers WHERE kind = 'front' ORDER BY id LIMIT 1");
                var kitchenPrinterId = Biz.Long(db, "SELECT id FROM printers WHERE kind = 'kitchen' ORDER BY id LIMIT 1");
                var barPrinterId = Biz.Long(db, "SELECT id FROM printers WHERE kind = 'bar' ORDER BY id LIMIT 1");
                // Each category gets one rule, to the bar printer if its print_target is "bar" and
                // to the kitchen printer otherwise; OR IGNORE skips any row a table constraint
                // rejects.
                foreach (var kv in catIds)
                {
                    var p = "bar".Equals(CategoryTargetOf(db, kv.Value)) ? barPrinterId : kitchenPrinterId;
                    db.Exec("INSERT OR IGNORE INTO print_rules(category_id, printer_id, enabled) VALUES(?,?,1)", kv.Value, p);
                }
                // Drinks also print at the front printer, so that category ends up with both a bar
                // rule and a front rule.
                db.Exec("INSERT OR IGNORE INTO print_rules(category_id, printer_id, enabled) VALUES(?,?,1)", catIds["饮品"], frontPrinterId);
            });
            // For a fresh demo this gives 22 dishes, 98 orders and 5 members; the item count
            // depends on the random picks.
            r["dishes"] = dishCount;
            r["orders"] = orderCount;
            r["items"] = itemCount;
            r["members"] = memberCount;
            return r;
        }

        /// <summary>
        /// Stamps its own Biz.Now() rather than a caller's timestamp, and returns the new area id.
        /// </summary>
        private static long AddArea(ISqlDatabase db, string name, int sort)
        {
            db.Exec("INSERT INTO areas(name, sort_no, disabled, create_time) VALUES(?,?,0,?)", name, sort, Biz.Now());
            return db.LastInsertId();
        }
        /// <summary>
        /// A new table starts free with an empty bill; its qr_token is set to the table name.
        /// </summary>
        private static long AddTable(ISqlDatabase db, long areaId, string name, int seats, int sort, string now)
        {
            db.Exec("INSERT INTO dining_tables(area_id, name, seats, status, bill_amount, bill_items, guest_count, qr_token, sort_no, disabled, create_time) VALUES(?,?,?,'free',0,0,0,?,?,0,?)",
                areaId, name, seats, name, sort, now);
            return db.LastInsertId();
        }
        /// <summary>
        /// Returns the new category id; target becomes print_target.
        /// </summary>
        private static long AddCategory(ISqlDatabase db, string name, string target, int sort, string now)
        {
            db.Exec("INSERT INTO categories(name, print_target, sort_no, disabled, create_time) VALUES(?,?,?,0,?)",
                name, target, sort, now);
            return db.LastInsertId();
        }
        /// <summary>
        /// Takes cost, price and member price in that order and writes them to cost_price, price
        /// and member_price; stock_mode starts as 'none'.
        /// </summary>
        private static long AddDish(ISqlDatabase db, string code, string name, long categoryId, string unit,
            double cost, double price, double memberPrice, string now)
        {
            db.Exec("INSERT INTO dishes(code, name, category_id, unit, price, member_price, cost_price, stock_mode, sort_no, disabled, create_time) VALUES(?,?,?,?,?,?,?,'none',0,0,?)",
                code, name, categoryId, unit, price, memberPrice, cost, now);
            return db.LastInsertId();
        }
        /// <summary>
        /// extra_price is added to the dish price and may be negative, as the small cup's -2 shows.
        /// </summary>
        private static void AddSpec(ISqlDatabase db, long dishId, string name, double extra, int isDefault, int sort)
        {
            db.Exec("INSERT INTO dish_specs(dish_id, name, extra_price, is_default, sort_no) VALUES(?,?,?,?,?)", dishId, name, extra, isDefault, sort);
        }
        private static void AddAddon(ISqlDatabase db, long dishId, string group, string name, double extra, int isDefault, int sort)
        {
            db.Exec("INSERT INTO dish_addons(dish_id, group_name, name, extra_price, is_default, sort_no) VALUES(?,?,?,?,?,?)",
                dishId, group, name, extra, isDefault, sort);
        }
        /// <summary>
        /// Returns the new material id; qty is the opening stock and warn the warning level.
        /// </summary>
        private static long AddMaterial(ISqlDatabase db, string code, string name, string unit, double qty, double warn, double cost, string now)
        {
            db.Exec("INSERT INTO materials(code, name, unit, stock_qty, warn_qty, cost_price, disabled, create_time) VALUES(?,?,?,?,?,?,0,?)",
                code, name, unit, qty, warn, cost, now);
            return db.LastInsertId();
        }
        /// <summary>
        /// OR IGNORE skips a recipe row that a table constraint rejects, such as a repeated
        /// dish/material pair if one is enforced.
        /// </summary>
        private static void AddBom(ISqlDatabase db, long dishId, long materialId, double qty)
        {
            db.Exec("INSERT OR IGNORE INTO dish_bom(dish_id, material_id, qty) VALUES(?,?,?)", dishId, materialId, qty);
        }
        private static void AddMemberCategory(ISqlDatabase db, string name, double discount, int useMemberPrice, string now)
        {
            db.Exec("INSERT INTO member_categories(name, discount, use_member_price, create_time) VALUES(?,?,?,?)",
                name, discount, useMemberPrice, now);
        }
        /// <summary>
        /// Parameters take balance before points, while the SQL lists points first; the arguments
        /// are passed in SQL order.
        /// </summary>
        private static void AddMember(ISqlDatabase db, string phone, string name, string category, double balance, double points, double total, int visits, string now)
        {
            db.Exec("INSERT INTO members(phone, name, category, points, balance, total_amount, visit_count, last_visit, reg_source, reg_operator, create_time) VALUES(?,?,?,?,?,?,?,?,'pos','cashier',?)",
                phone, name, category, points, balance, total, visits, now, now);
        }
        /// <summary>
        /// Returns whatever Biz.Str yields for the lookup.
        /// </summary>
        private static string TableNameOf(ISqlDatabase db, long tableId)
        {
            return Biz.Str(db, "SELECT name FROM dining_tables WHERE id = ?", tableId);
        }
        private static string CategoryTargetOf(ISqlDatabase db, long categoryId)
        {
            return Biz.Str(db, "SELECT print_target FROM categories WHERE id = ?", categoryId);
        }
        /// <summary>
        /// Formats a time as year-month-day, a literal T, then hours, minutes, seconds and
        /// milliseconds.
        /// </summary>
        private static string Text(DateTime t)
        {
            return t.ToString("yyyy-MM-ddTHH:mm:ss.fff");
        }

        /// <summary>按业态补桌台 + 菜单。库里已有菜品则拒绝，避免把已配好的菜单压掉。</summary>
        public static JObject Preset(ApiContext ctx, string mode, string op)
        {
            // Any mode other than "fastfood" or "drink", null included, is treated as "dinein".
            var db = ctx.Db.Db();
            if (mode != "fastfood" && mode != "drink") mode = "dinein";
            // Checked before any write, so a refused call changes nothing.
            if (Biz.Long(db, "SELECT COUNT(1) FROM dishes") > 0)
                throw ApiException.BadRequest("库里已有菜品，不能按业态重建；如需重来请先「清空全部数据」");
            var r = new JObject();
            int dishCount = 0, tableCount = 0;
            db.InTransaction(() =>
            {
                var now = Biz.Now();
                // Returns 0 when tables already exist, which leaves them untouched.
                tableCount = PresetTables(db, mode, now);

                OptionService.SeedDefaults(db);
                var dishIds = new Dictionary<string, long>();
                foreach (var d in DishSeed)
                {
                    var catName = (string)d[2];
                    var code = (string)d[0];
                    // DishInMode filters DishSeed by mode, so categories are created only for the
                    // dishes that remain.
                    if (!DishInMode(mode, code, catName)) continue;
                    // Reuses a category with the same name or creates it with its target and the
                    // next sort number.
                    var catId = EnsureCategory(db, catName, now);
                    var id = AddDish(db, code, (string)d[1], catId, (string)d[3],
                                     Num(d[4]), Num(d[5]), Num(d[6]), now);
                    dishIds[code] = id;
                    dishCount++;
                    AddOptionsFor(db, id, catName, (int)d[7] == 1);
                }
                // Drink mode gets no combo; in the other modes all combo parts are on the menu, so
                // the combo is added and counted.
                if (!"drink".Equals(mode))
                {
                    AddPresetCombo(db, mode, dishIds, now);
                    dishCount++;
                }

                var matIds = new Dictionary<string, long>();
                // All eight materials are inserted in every mode; recipes follow only for dishes
                // that made it onto the menu.
                foreach (var m in MaterialSeed)
                    matIds[(string)m[0]] = AddMaterial(db, (string)m[0], (string)m[1], (string)m[2],
                        Num(m[3]), Num(m[4]), Num(m[5]), now);
                // AddBomIf skips a pair whose dish was filtered out, e.g. 1032 in drink mode.
                AddBomIf(db, dishIds, "2001", matIds, "M01", 50d);
                AddBomIf(db, dishIds, "2001", matIds, "M02", 100d);
                AddBomIf(db, dishIds, "2001", matIds, "M03", 20d);
                AddBomIf(db, dishIds, "2001", matIds, "M04", 30d);
                AddBomIf(db, dishIds, "2002", matIds, "M01", 80d);
                AddBomIf(db, dishIds, "2002", matIds, "M03", 25d);
                AddBomIf(db, dishIds, "2003", matIds, "M06", 18d);
                AddBomIf(db, dishIds, "1032", matIds, "M07", 150d);
                // Matches dishes by code, so codes absent from the menu are simply not updated.
                db.Exec("UPDATE dishes SET stock_mode = 'bom' " +
                        "WHERE code IN ('2001','2002','2003','1032')");
            });
            // The operation log is written after the transaction ends, with the mode and the
            // counts of dishes and tables.
            Biz.Log(ctx, op, "data.preset", mode, $"{dishCount} 道菜 / {tableCount} 桌");
            r["businessMode"] = mode;
            r["dishes"] = dishCount;
            r["tables"] = tableCount;
            return r;
        }

        /// <summary>没桌台才建（手动建过的店不动）。</summary>
        private static int PresetTables(ISqlDatabase db, string mode, string now)
        {
            // Any existing table makes this a no-op returning 0, so not even areas are created.
            if (Biz.Long(db, "SELECT COUNT(1) FROM dining_tables") > 0) return 0;
            int n = 0;
            // Areas are looked up by name first, so an existing area with the same name is reused.
            var hall = EnsureArea(db, "堂食区", 10, now);
            var take = EnsureArea(db, "外带区", 20, now);
            // Dine-in builds 9 tables (A01–A06, B01, B02, W01), fast food 7 (T01–T04, W01–W03) and
            // drink 7 (W01–W03 at the pickup bar, A01–A04 in the hall).
            if ("dinein".Equals(mode))
            {
                var roomArea = EnsureArea(db, "包间", 30, now);
                for (int i = 1; i <= 6; i++) { AddTable(db, hall, "A" + i.ToString("00"), 4, i * 10, now); n++; }
                AddTable(db, roomArea, "B01", 8, 10, now); AddTable(db, roomArea, "B02", 10, 20, now); n += 2;
                // This loop runs once, adding only W01.
                for (int i = 1; i <= 1; i++) { AddTable(db, take, "W" + i.ToString("00"), 1, i * 10, now); n++; }
            }
            else if ("fastfood".Equals(mode))
            {
                for (int i = 1; i <= 4; i++) { AddTable(db, hall, "T" + i.ToString("00"), 2, i * 10, now); n++; }
                for (int i = 1; i <= 3; i++) { AddTable(db, take, "W" + i.ToString("00"), 1, i * 10, now); n++; }
            }
            else
            {
                var bar = EnsureArea(db, "吧台取餐", 40, now);
                for (int i = 1; i <= 3; i++) { AddTable(db, bar, "W" + i.ToString("00"), 1, i * 10, now); n++; }
                for (int i = 1; i <= 4; i++) { AddTable(db, hall, "A" + i.ToString("00"), 2, i * 10, now); n++; }
            }
            return n;
        }

        /// <summary>
        /// Drink mode keeps only drinks and snacks (7 dishes); fast food drops cold dishes and
        /// every hot dish except 1001 and 1002 (12 dishes); any other mode keeps all 21.
        /// </summary>
        private static bool DishInMode(string mode, string code, string categoryName)
        {
            if ("drink".Equals(mode))
                return "饮品".Equals(categoryName) || "小食".Equals(categoryName);
            if ("fastfood".Equals(mode))
            {
                if ("凉菜".Equals(categoryName)) return false;
                if ("热菜".Equals(categoryName)) return "1001".Equals(code) || "1002".Equals(code);
            }
            return true;
        }

        /// <summary>
        /// The drink flag takes priority over the category; hot dishes get cooking style then
        /// flavour, cold dishes flavour then cooking style, staples cooking style only, and other
        /// categories get no options.
        /// </summary>
        private static void AddOptionsFor(ISqlDatabase db, long dishId, string category, bool drink)
        {
            if (drink) { AddDrinkOptions(db, dishId); return; }
            switch (category)
            {
                case "热菜": OptionService.ApplyToDish(db, dishId, "做法"); OptionService.ApplyToDish(db, dishId, "口味"); break;
                case "凉菜": OptionService.ApplyToDish(db, dishId, "口味"); OptionService.ApplyToDish(db, dishId, "做法"); break;
                case "主食": OptionService.ApplyToDish(db, dishId, "做法"); break;
            }
        }

        /// <summary>
        /// Three cup sizes with the medium as default at no extra charge, large +3 and small -2,
        /// then sugar, ice and topping groups by name.
        /// </summary>
        private static void AddDrinkOptions(ISqlDatabase db, long dishId)
        {
            AddSpec(db, dishId, "大杯", 3.0d, 0, 10);
            AddSpec(db, dishId, "中杯", 0d, 1, 20);
            AddSpec(db, dishId, "小杯", -2.0d, 0, 30);
            OptionService.ApplyToDish(db, dishId, "糖度");
            OptionService.ApplyToDish(db, dishId, "冰度");
            OptionService.ApplyToDish(db, dishId, "加料");
        }

        /// <summary>
        /// Fast food combines 1032, 3001 and 2002 under code 9002; other modes combine 1001, 1031
        /// and 2002 under 9001; both cost 13 and sell at 42, or 39 for members.
        /// </summary>
        private static void AddPresetCombo(ISqlDatabase db, string mode, Dictionary<string, long> dishIds, string now)
        {
            var catId = EnsureCategory(db, "套餐", now);
            var parts = "fastfood".Equals(mode)
                ? new[] { "1032", "3001", "2002" }
                : new[] { "1001", "1031", "2002" };
            // If any part is missing the combo is skipped, though the combo category has already
            // been ensured.
            foreach (var p in parts) if (!dishIds.ContainsKey(p)) return;
            var comboId = AddDish(db, "fastfood".Equals(mode) ? "9002" : "9001", "招牌套餐（主食+小食+饮品的组合价）",
                                  catId, "份", 13d, 42d, 39d, now);
            db.Exec("UPDATE dishes SET is_combo = 1 WHERE id = ?", comboId);
            int sort = 10;
            // Parts are added with quantity 1 at sort 10, 20, 30.
            foreach (var p in parts)
            {
                db.Exec("INSERT INTO combo_items(combo_dish_id, dish_id, qty, sort_no) VALUES(?,?,?,?)",
                        comboId, dishIds[p], 1d, sort);
                sort += 10;
            }
        }

        /// <summary>
        /// Adds the recipe row only when both the dish code and the material code were created in
        /// this run.
        /// </summary>
        private static void AddBomIf(ISqlDatabase db, Dictionary<string, long> dishIds, string dishCode,
                                     Dictionary<string, long> matIds, string matCode, double qty)
        {
            if (dishIds.ContainsKey(dishCode) && matIds.ContainsKey(matCode))
                AddBom(db, dishIds[dishCode], matIds[matCode], qty);
        }

        /// <summary>区域 / 分类：已存在则复用，否则新建。</summary>
        private static long EnsureArea(ISqlDatabase db, string name, int sort, string now)
        {
            // An id that is not positive means no area has that name, so a new one is created with
            // the given sort.
            var id = Biz.Long(db, "SELECT id FROM areas WHERE name = ?", name);
            return id > 0 ? id : AddArea(db, name, sort);
        }

        private static long EnsureCategory(ISqlDatabase db, string name, string now)
        {
            var id = Biz.Long(db, "SELECT id FROM categories WHERE name = ?", name);
            if (id > 0) return id;
            // Drinks and snacks print at the bar, everything else in the kitchen.
            var target = "饮品".Equals(name) || "小食".Equals(name) ? "bar" : "kitchen";
            // New categories go after the current last one, e.g. 10 into an empty table, then 20,
            // 30.
            var sort = (int)Biz.Long(db, "SELECT IFNULL(MAX(sort_no),0) + 10 FROM categories");
            return AddCategory(db, name, target, sort, now);
        }

        /// <summary>
        /// Null becomes 0; the boxed decimals of the seed arrays are converted with the invariant
        /// culture.
        /// </summary>
        private static double Num(object v)
        {
            if (v == null) return 0;
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        /// <summary>21 道示例菜品。</summary>
        private static readonly object[][] DishSeed = new object[][] {
            // code, name, cat, unit, cost, price, memberPrice, isDrink
            new object[]{"1001","宫保鸡丁","热菜","份",9m,32m,30m,0},
            new object[]{"1002","鱼香肉丝","热菜","份",8.5m,28m,26m,0},
            new object[]{"1003","水煮鱼","热菜","份",26m,68m,64m,0},
            new object[]{"1004","糖醋里脊","热菜","份",14m,42m,40m,0},
            new object[]{"1005","红烧肉","热菜","份",16m,48m,45m,0},
            new object[]{"1006","干煸四季豆","热菜","份",6m,22m,20m,0},
            new object[]{"1007","麻婆豆腐","热菜","份",4.5m,18m,16m,0},
            new object[]{"1008","蒜蓉西兰花","热菜","份",5m,20m,18m,0},
            new object[]{"1021","拍黄瓜","凉菜","份",2m,12m,10m,0},
            new object[]{"1022","口水鸡","凉菜","份",9m,32m,29m,0},
            new object[]{"1023","酱牛肉","凉菜","份",15m,42m,39m,0},
            new object[]{"1031","米饭","主食","碗",0.5m,2m,2m,0},
            new object[]{"1032","蛋炒饭","主食","份",3.5m,12m,11m,0},
            new object[]{"1033","手工水饺（12只）","主食","份",6m,20m,18m,0},
            new object[]{"2001","招牌奶茶","饮品","杯",2.2m,15m,13m,1},
            new object[]{"2002","冰柠檬茶","饮品","杯",1.8m,14m,12m,1},
            new object[]{"2003","美式咖啡","饮品","杯",2.5m,16m,14m,1},
            new object[]{"2004","杨枝甘露","饮品","杯",4m,22m,20m,1},
            new object[]{"3001","薯条","小食","份",2m,12m,11m,0},
            new object[]{"3002","鸡米花","小食","份",4m,18m,16m,0},
            new object[]{"3003","蛋挞","小食","个",1.5m,6m,5.5m,0},
        };

        /// <summary>8 种配料。</summary>
        private static readonly object[][] MaterialSeed = new object[][] {
            new object[]{"M01","红茶茶底","ml",20000m,2000m,0.01m},
            new object[]{"M02","纯牛奶","ml",15000m,1500m,0.012m},
            new object[]{"M03","果糖","g",8000m,800m,0.008m},
            new object[]{"M04","珍珠","g",6000m,600m,0.015m},
            new object[]{"M05","椰果","g",5000m,500m,0.018m},
            new object[]{"M06","咖啡豆","g",4000m,400m,0.09m},
            new object[]{"M07","大米","g",30000m,3000m,0.006m},
            new object[]{"M08","鸡腿肉","g",12000m,1200m,0.022m},
        };

        /// <summary>5 个会员。</summary>
        private static readonly object[][] MemberSeed = new object[][] {
            new object[]{"13800000001","张伟","金卡会员",560m,820m,3280m,26},
            new object[]{"13800000002","李娜","银卡会员",210m,360m,1420m,12},
            new object[]{"13800000003","王强","普通会员",100m,90m,380m,4},
            new object[]{"13900000004","刘敏","金卡会员",800m,1250m,4980m,41},
            new object[]{"13700000005","陈杰","普通会员",0m,30m,120m,2},
        };

        /// <summary>
        /// Small deterministic generator so demo history is reproducible from a fixed seed.
        /// </summary>
        private sealed class Lcg
        {
            /// <summary>
            /// The state stays within 0..2^31-1 after each step, so the next multiplication fits in
            /// a long.
            /// </summary>
            private long _state;
            internal Lcg(int seed) { _state = seed; }
            /// <summary>
            /// Returns a value in 0..max-1, or 0 when max is zero or negative; the state advances
            /// on every call either way.
            /// </summary>
            internal int Next(int max)
            {
                // Linear congruential step with the result masked to its low 31 bits.
                _state = (_state * 1103515245L + 12345L) & 0x7fffffff;
                return max <= 0 ? 0 : (int)(_state % max);
            }
        }
    }
}
