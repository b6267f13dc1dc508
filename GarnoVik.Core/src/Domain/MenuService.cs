/*
 * Maintains the menu catalog in the database and prices dishes for customer ordering. Admin
 * methods read request fields, normalize or reject them, and write categories and dishes. SaveDish
 * writes the dish row first so a new id exists, then rebuilds the child rows (specs, addons, combo
 * groups and items, BOM) by deleting them and reinserting them. Time-of-day price periods are
 * stored separately. ActivePeriod picks the first matching enabled period, and PriceFor applies it
 * to the member or regular price; both Menu and Quote go through this path. Sold-out state
 * combines a manual flag with a dated daily limit that SoldOutRule checks and ConsumeLimit
 * decrements.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Domain
{
    /// 菜谱维护与点菜报价
    /// 分类 categories／菜品 dishes／规格 dish_specs／加料 dish_addons／套餐档次 combo_groups／套餐组合 combo_items
    public static class MenuService
    {
        // ---------------------------------------------------------------- 分类

        public static JArray Categories(ISqlDatabase db, bool includeDisabled)
        {
            // When includeDisabled is true, every category is listed. The dish_count subquery
            // still counts only enabled dishes either way.
            string where = includeDisabled ? "" : " WHERE disabled = 0";
            return Biz.Array(db.Query("SELECT c.*,"
                + " (SELECT COUNT(1) FROM dishes d WHERE d.category_id = c.id AND d.disabled = 0) AS dish_count"
                + " FROM categories c" + where + " ORDER BY c.sort_no, c.id"));
        }

        /// <summary>
        /// An id above 0 updates that row; otherwise a new row is inserted and its generated id is
        /// returned. For a new category id is 0, so the name check compares against every row whose
        /// id is not 0.
        /// </summary>
        public static JObject SaveCategory(ApiRequest req, ApiContext ctx)
        {
            long id = Biz.L(req, "id"); string name = Biz.S(req, "name");
            if (name.Length == 0) throw ApiException.BadRequest("分类名称不能为空");
            string printTarget = Biz.S(req, "printTarget", "kitchen");
            // An unknown target falls back to kitchen rather than being rejected. For example,
            // "printer1" is stored as "kitchen".
            if (printTarget != "kitchen" && printTarget != "bar" && printTarget != "front") printTarget = "kitchen"; // 打印归属：厨房/吧台/收银台
            // Unlike SetKitchenPrint, invalid modes here are quietly turned into the empty "follow
            // default" value instead of raising an error.
            string printMode = PrintMode(req); // 打印模式（category/item/none）
            int sortNo = (int)Biz.L(req, "sortNo"); bool disabled = Biz.B(req, "disabled");
            ISqlDatabase db = ctx.Db.Db();
            // The duplicate-name check runs before any write. A non-null Scalar result means
            // another category already uses this name.
            if (db.Scalar("SELECT id FROM categories WHERE name = ? AND id <> ?", name, id) != null)
                throw ApiException.BadRequest("分类名称已存在：" + name);
            if (id > 0) db.Exec("UPDATE categories SET name = ?, print_target = ?, print_mode = ?, sort_no = ?, disabled = ? WHERE id = ?", name, printTarget, printMode, sortNo, disabled ? 1 : 0, id);
            else { db.Exec("INSERT INTO categories(name, print_target, print_mode, sort_no, disabled, create_time) VALUES(?,?,?,?,?,?)", name, printTarget, printMode, sortNo, disabled ? 1 : 0, Biz.Now()); id = db.LastInsertId(); }
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "category.save", name, printTarget);
            return new JObject { ["id"] = id };
        }

        // 分类/菜品上的「出票方式」：品类打印(category)／品项打印(item)／不打印(none)；传空串代表「跟随分类」
        // 菜品：允许传空（跟随分类默认） 与 显式 none（本菜品不出票，例如内部试吃菜）
        static string PrintMode(ApiRequest req)
        {
            // The value is trimmed and lower-cased before validation, so " Item " becomes "item".
            string mode = Biz.S(req, "printMode", "").Trim().ToLowerInvariant();
            if (mode != "category" && mode != "item" && mode != "none") mode = ""; // 传空或未知 → 空串
            return mode;
        }

        /// <summary>
        /// The dish count has no disabled filter, so disabled dishes also block deletion. The
        /// category row and its print_rules rows are removed only when no dish references the
        /// category.
        /// </summary>
        public static void DeleteCategory(ApiRequest req, ApiContext ctx, long id)
        {
            ISqlDatabase db = ctx.Db.Db();
            long cnt = Biz.Long(db, "SELECT COUNT(1) FROM dishes WHERE category_id = ?", id);
            if (cnt > 0) throw ApiException.BadRequest("该分类下还有 " + cnt + " 道菜，请先移走或删除菜品");
            db.Exec("DELETE FROM categories WHERE id = ?", id);
            // Without this delete, print_rules rows keyed by the removed category_id would remain
            // in the table.
            db.Exec("DELETE FROM print_rules WHERE category_id = ?", id);
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "category.delete", id.ToString(), "");
        }

        // ---------------------------------------------------------------- 菜品

        public static JArray Dishes(ApiContext ctx, ApiRequest req)
        {
            // Each optional filter appends its SQL fragment and pushes its arguments in the same
            // order, so the "?" placeholders and the args list stay aligned. Reordering one
            // without the other would bind values to the wrong parameters.
            List<object> args = new List<object>();
            // The base query ends in WHERE 1 = 1, so every optional filter below can be appended
            // as a plain " AND ..." clause.
            StringBuilder sql = new StringBuilder("SELECT d.*,"
                + " IFNULL(c.name, '') AS category_name, IFNULL(c.print_target, 'kitchen') AS print_target,"
                + " (SELECT COUNT(1) FROM dish_specs s WHERE s.dish_id = d.id) AS spec_count,"
                + " (SELECT COUNT(1) FROM dish_option_groups b WHERE b.dish_id = d.id) AS option_group_count,"
                + " IFNULL((SELECT GROUP_CONCAT(g.name, '/') FROM dish_option_groups b"
                + "   JOIN option_groups g ON g.id = b.group_id WHERE b.dish_id = d.id), '') AS option_group_names"
                + " FROM dishes d LEFT JOIN categories c ON c.id = d.category_id WHERE 1 = 1");
            string kw = Biz.S(req, "kw");
            // The keyword is read from the body first; the query string "kw" is used only when the
            // body value is empty.
            if (kw.Length == 0) { kw = (req.QueryParam("kw") ?? "").Trim(); }
            // The same %kw% pattern is matched against both name and code, which is why two
            // arguments are added.
            if (kw.Length > 0) { sql.Append(" AND (d.name LIKE ? OR d.code LIKE ?)"); args.Add("%" + kw + "%"); args.Add("%" + kw + "%"); }
            long categoryId = Biz.QLong(req, "categoryId");
            if (categoryId > 0) { sql.Append(" AND d.category_id = ?"); args.Add(categoryId); }
            // Disabled dishes are hidden unless the query string has exactly includeDisabled=1.
            if (!"1".Equals(req.QueryParam("includeDisabled"))) sql.Append(" AND d.disabled = 0");
            // When soldOut=1, the list narrows to the SoldOutRule SQL fragment. No arguments are
            // added for this fragment.
            if ("1".Equals(req.QueryParam("soldOut"))) sql.Append(" AND " + SoldOutRule.SoldOutActiveSql());
            sql.Append(" ORDER BY d.sort_no, d.id");
            return Biz.Array(ctx.Db.Db().Query(sql.ToString(), args.ToArray()));
        }

        /// <summary>
        /// Throws NotFound when the dish is missing. "combo" holds every combo_items row of the
        /// dish, both fixed and grouped, while "comboGroups" nests only the grouped items under
        /// each group.
        /// </summary>
        public static JObject DishDetail(ISqlDatabase db, long id)
        {
            Row row = db.Query("SELECT * FROM dishes WHERE id = ?", id).First();
            if (row == null) throw ApiException.NotFound("菜品不存在");
            JObject j = Biz.Dict(row);
            j["specs"] = Specs(db, id);
            j["addons"] = Addons(db, id);
            j["combo"] = ComboItems(db, id);
            j["comboGroups"] = ComboGroups(db, id);
            j["bom"] = Bom(db, id);
            return j;
        }

        public static JObject SaveDish(ApiRequest req, ApiContext ctx)
        {
            long id = Biz.L(req, "id"); string name = Biz.S(req, "name");
            // adding is captured before the insert replaces id, so the log entry reflects whether
            // the request created a new dish.
            bool adding = id <= 0;
            if (name.Length == 0) throw ApiException.BadRequest("菜品名称不能为空");
            long categoryId = Biz.L(req, "categoryId");
            ISqlDatabase db = ctx.Db.Db();
            // A categoryId of 0 or below is stored as is. Only positive ids are checked against
            // existing categories.
            if (categoryId > 0 && db.Query("SELECT id FROM categories WHERE id = ?", categoryId).IsEmpty()) throw ApiException.BadRequest("分类不存在");
            // A blank code is replaced by the first free generated code. That code then goes
            // through the same uniqueness check as a code the caller supplied.
            string code = Biz.S(req, "code"); if (code.Length == 0) code = NextCode(db);
            if (db.Scalar("SELECT id FROM dishes WHERE code = ? AND id <> ?", code, id) != null) throw ApiException.BadRequest("菜品编码已存在：" + code);
            string unit = Biz.S(req, "unit", "份");
            // Prices are rounded with R2 before storage. Member price and cost come from
            // memberPrice and costPrice.
            double price = Biz.R2(Biz.D(req, "price")), memberPrice = Biz.R2(Biz.D(req, "memberPrice")), cost = Biz.R2(Biz.D(req, "costPrice"));
            string image = Biz.S(req, "image"), desc = Biz.S(req, "description");
            bool isCombo = Biz.B(req, "isCombo");
            string stockMode = Biz.S(req, "stockMode", "none"); // 库存核算方式：不出库/按菜品/按配方
            // Any stockMode other than dish or bom is stored as none.
            if (stockMode != "dish" && stockMode != "bom") stockMode = "none";
            double stockQty = Biz.D(req, "stockQty"), warnQty = Biz.D(req, "warnQty"); // 库存/预警数量
            int sortNo = (int)Biz.L(req, "sortNo"); bool disabled = Biz.B(req, "disabled");
            bool soldOut = Biz.B(req, "soldOut"); // 沽清
            string printMode = PrintMode(req); long printerId = Biz.L(req, "printPrinter");
            // A negative printer id is stored as 0.
            if (printerId < 0) printerId = 0;
            if (id > 0)
                db.Exec("UPDATE dishes SET code = ?, name = ?, category_id = ?, unit = ?, price = ?, member_price = ?, cost_price = ?,"
                    + " image = ?, description = ?, is_combo = ?, stock_mode = ?, stock_qty = ?, warn_qty = ?, sold_out = ?,"
                    + " print_mode = ?, print_printer = ?,"
                    + " sort_no = ?, disabled = ?, update_time = ? WHERE id = ?",
                    code, name, categoryId, unit, price, memberPrice, cost, image, desc,
                    isCombo ? 1 : 0, stockMode, stockQty, warnQty, soldOut ? 1 : 0, printMode, printerId, sortNo, disabled ? 1 : 0, Biz.Now(), id);
            else
            {
                db.Exec("INSERT INTO dishes(code, name, category_id, unit, price, member_price, cost_price, image, description,"
                    + " is_combo, stock_mode, stock_qty, warn_qty, sold_out, print_mode, print_printer, sort_no, disabled, create_time)"
                    + " VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                    code, name, categoryId, unit, price, memberPrice, cost, image, desc,
                    isCombo ? 1 : 0, stockMode, stockQty, warnQty, soldOut ? 1 : 0, printMode, printerId, sortNo, disabled ? 1 : 0, Biz.Now());
                // The new id must be read here, right after the insert, because the child rebuilds
                // below are keyed by it.
                id = db.LastInsertId();
            }
            // Each child collection is rebuilt only when its key is present as an array. An
            // omitted key leaves the existing rows untouched, while an empty array clears them.
            if (req.Body["specs"] != null && req.Body["specs"].Type == JTokenType.Array) ReplaceSpecs(db, id, (JArray)req.Body["specs"]);
            if (req.Body["addons"] != null && req.Body["addons"].Type == JTokenType.Array) ReplaceAddons(db, id, (JArray)req.Body["addons"]);
            // comboGroups takes precedence. In that case "combo" is passed along as the fixed
            // items (group_id 0). With only "combo", ReplaceCombo rebuilds a flat combo and
            // removes any groups.
            if (req.Body["comboGroups"] != null && req.Body["comboGroups"].Type == JTokenType.Array) ReplaceComboGroups(db, id, (JArray)req.Body["comboGroups"], req.Body["combo"] as JArray);
            else if (req.Body["combo"] != null && req.Body["combo"].Type == JTokenType.Array) ReplaceCombo(db, id, (JArray)req.Body["combo"]);
            if (req.Body["bom"] != null && req.Body["bom"].Type == JTokenType.Array) ReplaceBom(db, id, (JArray)req.Body["bom"]);
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), adding ? "dish.add" : "dish.save", name, code);
            return new JObject { ["id"] = id, ["code"] = code };
        }

        /// <summary>
        /// Either explicit dish ids or a whole category is updated. When both are supplied, the ids
        /// win and categoryId is ignored.
        /// </summary>
        public static JObject SetPrintLabel(ISqlDatabase db, JArray dishIds, long categoryId, bool print)
        {
            List<long> ids = new List<long>();
            if (dishIds != null)
                foreach (JToken token in dishIds)
                {
                    long id = 0L;
                    // Tokens that fail to parse leave id at 0 and are skipped, and duplicates are
                    // dropped. For example, [3,"3",null,"x"] becomes [3].
                    if (token != null && token.Type != JTokenType.Null) long.TryParse(token.ToString(), out id);
                    if (id > 0 && !ids.Contains(id)) ids.Add(id);
                }
            if (ids.Count == 0 && categoryId <= 0) throw ApiException.BadRequest("请先勾选菜品，或按分类筛选后再设置");
            int changed = 0;
            // The updates run inside db.InTransaction. The delegate accumulates changed, which is
            // returned afterward.
            db.InTransaction(delegate
            {
                if (ids.Count > 0)
                {
                    foreach (long id in ids)
                        changed += db.Exec("UPDATE dishes SET print_label = ?, update_time = ? WHERE id = ?", print ? 1 : 0, Biz.Now(), id);
                }
                else
                {
                    // The category path issues a single UPDATE and takes its Exec result as the
                    // changed count.
                    changed = db.Exec("UPDATE dishes SET print_label = ?, update_time = ? WHERE category_id = ?", print ? 1 : 0, Biz.Now(), categoryId);
                }
            });
            return new JObject { ["changed"] = changed, ["print_label"] = print };
        }

        /// 后台菜品列表批量改出票方式（传品类 或 品类下的菜品），未在菜品上单独设置出票方式时跟随 分类。
        /// printMode：空串=跟随分类／category／item／none；同时设置出票打印机。
        public static JObject SetKitchenPrint(ISqlDatabase db, JArray dishIds, long categoryId, string printMode, long printerId)
        {
            // A null mode is treated as empty, meaning "follow category". Values are not
            // lower-cased, so "Item" is rejected here, whereas PrintMode would accept it.
            string mode = (printMode ?? "").Trim();
            if (mode != "" && mode != "item" && mode != "category" && mode != "none")
                throw ApiException.BadRequest("出票方式不合法：" + printMode);
            List<long> ids = new List<long>();
            if (dishIds != null)
                foreach (JToken token in dishIds)
                {
                    long id = 0L;
                    if (token != null && token.Type != JTokenType.Null) long.TryParse(token.ToString(), out id);
                    if (id > 0 && !ids.Contains(id)) ids.Add(id);
                }
            // At least one valid dish id or a positive category is required; otherwise nothing
            // would be targeted.
            if (ids.Count == 0 && categoryId <= 0) throw ApiException.BadRequest("请先勾选菜品，或按分类筛选后再设置");
            int changed = 0;
            db.InTransaction(delegate
            {
                if (ids.Count > 0)
                {
                    foreach (long id in ids)
                        changed += db.Exec("UPDATE dishes SET print_mode = ?, print_printer = ?, update_time = ? WHERE id = ?",
                            mode, printerId, Biz.Now(), id);
                }
                else
                {
                    // The printer id is written as given, together with the mode, for every dish
                    // in the category.
                    changed = db.Exec("UPDATE dishes SET print_mode = ?, print_printer = ?, update_time = ? WHERE category_id = ?",
                        mode, printerId, Biz.Now(), categoryId);
                }
            });
            return new JObject { ["changed"] = changed, ["printMode"] = mode, ["printPrinter"] = printerId };
        }

        /// <summary>
        /// Scans D0001, D0002, … and returns the first code not in use. This issues one query per
        /// candidate, so the cost grows with the number of codes already taken. The four-digit
        /// padding is a minimum, so the 10000th candidate is D10000.
        /// </summary>
        static string NextCode(ISqlDatabase db)
        {
            for (int i = 1; i < 100000; i++)
            {
                string code = "D" + i.ToString("0000", System.Globalization.CultureInfo.InvariantCulture);
                if (db.Scalar("SELECT id FROM dishes WHERE code = ?", code) == null) return code;
            }
            // Reached only after 99999 taken candidates. It uses the clock time with milliseconds,
            // so 14:03:07.125 gives "D140307125". SaveDish's duplicate check still applies to this
            // code.
            return "D" + DateTime.Now.ToString("HHmmssfff");
        }

        /// <summary>
        /// Removes the dish together with the specs, addons, combo rows and BOM it owns.
        /// combo_items rows in other combos that name this dish as dish_id are not touched here;
        /// ComboItems shows them with an empty dish_name and price 0.
        /// </summary>
        public static void DeleteDish(ApiRequest req, ApiContext ctx, long id)
        {
            ISqlDatabase db = ctx.Db.Db();
            db.Exec("DELETE FROM dishes WHERE id = ?", id);
            db.Exec("DELETE FROM dish_specs WHERE dish_id = ?", id);
            db.Exec("DELETE FROM dish_addons WHERE dish_id = ?", id);
            db.Exec("DELETE FROM combo_items WHERE combo_dish_id = ?", id);
            db.Exec("DELETE FROM combo_groups WHERE combo_dish_id = ?", id);
            db.Exec("DELETE FROM dish_bom WHERE dish_id = ?", id);
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "dish.delete", id.ToString(), "");
        }

        public static JObject SoldOut(ApiRequest req, ApiContext ctx)
        {
            ISqlDatabase db = ctx.Db.Db();
            long id = Biz.L(req, "id"); long categoryId = Biz.L(req, "categoryId"); bool soldOut = Biz.B(req, "soldOut", true);
            // A limitQty of -1 means no quota was supplied. A value of 0 or more sets a daily
            // quota.
            double limitQty = Biz.D(req, "limitQty", -1d); // -1=清除；≥0=当日限量
            string limitDate = Biz.S(req, "limitDate", "");
            // Either a quota or a date switches to limit mode. For example, limitQty 20 with no
            // date stores 20 with an empty date, and a date alone stores limit -1 with that date.
            bool limitMode = limitQty >= 0 || limitDate.Length > 0;
            int changed;
            if (limitMode)
            {
                if (id <= 0) throw ApiException.BadRequest("限量沽清请指定菜品");
                // Limit mode clears the manual sold_out flag, so the dish stays orderable until
                // the quota runs out.
                changed = db.Exec("UPDATE dishes SET sold_out = 0, limit_qty = ?, limit_date = ?, update_time = ? WHERE id = ?",
                    limitQty, limitDate, Biz.Now(), id);
            }
            else if (id > 0) changed = db.Exec("UPDATE dishes SET sold_out = ?, limit_qty = ?, limit_date = ?, update_time = ? WHERE id = ?",
                soldOut ? 1 : 0, SoldOutRule.Unlimited, soldOut ? Biz.Today() : "", Biz.Now(), id);
            else if (categoryId > 0) changed = db.Exec("UPDATE dishes SET sold_out = ?, limit_qty = ?, limit_date = ?, update_time = ? WHERE category_id = ?",
                soldOut ? 1 : 0, SoldOutRule.Unlimited, soldOut ? Biz.Today() : "", Biz.Now(), categoryId);
            else changed = db.Exec("UPDATE dishes SET sold_out = ?, limit_qty = ?, limit_date = ?, update_time = ? WHERE IFNULL(sold_out,0) = 1",
                soldOut ? 1 : 0, SoldOutRule.Unlimited, soldOut ? Biz.Today() : "", Biz.Now());
            // The detail uses the "0.##" format, so 12.5 logs as "12.5" and 20 as "20". Bulk
            // operations log the count of changed rows instead.
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), limitMode ? "dish.limit" : soldOut ? "dish.soldout" : "dish.restore", id > 0 ? id.ToString() : "批量", limitMode ? limitQty.ToString("0.##") + " 份 / " + limitDate : changed + " 道");
            return new JObject { ["changed"] = changed };
        }

        /// 限量销售成交扣减：卖掉 qty 份，当日剩余为零则自动沽清（供点菜流程调用）
        public static void ConsumeLimit(ISqlDatabase db, long dishId, double qty)
        {
            Row row = db.Query("SELECT limit_qty, limit_date FROM dishes WHERE id = ?", dishId).First();
            // An unknown dish is ignored silently rather than failing the order.
            if (row == null) return;
            double limit = row.GetDouble("limit_qty");
            // Any limit at or below SoldOutRule.Unlimited means the dish has no quota, so nothing
            // is deducted.
            if (limit <= SoldOutRule.Unlimited) return; // 不限量
            // When the quota's date has expired, the quota is reset to unlimited and this sale is
            // not deducted.
            if (SoldOutRule.Expired(row.GetString("limit_date"), DateTime.Now))
            {
                db.Exec("UPDATE dishes SET limit_qty = ?, update_time = ? WHERE id = ?", SoldOutRule.Unlimited, Biz.Now(), dishId);
                return;
            }
            double remain = SoldOutRule.AfterSale(limit, qty);
            // The remaining quantity is written back, and sold_out becomes 1 once it reaches 0 or
            // below. The read and the write are separate statements.
            db.Exec("UPDATE dishes SET limit_qty = ?, sold_out = ?, update_time = ? WHERE id = ?", remain, remain <= 0 ? 1 : 0, Biz.Now(), dishId);
        }

        // ---- 规格/加料/套餐组合（随菜品一并维护）----

        public static JArray Specs(ISqlDatabase db, long dishId)
        {
            return Biz.Array(db.Query("SELECT * FROM dish_specs WHERE dish_id = ? ORDER BY sort_no, id", dishId));
        }
        /// <summary>
        /// All specs of the dish are deleted and the array is reinserted in order. Unnamed entries
        /// are skipped. sort_no is reassigned as 10, 20, 30, …, and skipped entries use no number,
        /// so [A, "", B] gives 10 and 20.
        /// </summary>
        static void ReplaceSpecs(ISqlDatabase db, long dishId, JArray items)
        {
            db.Exec("DELETE FROM dish_specs WHERE dish_id = ?", dishId);
            int no = 0;
            foreach (JToken t in items)
            {
                string name = Biz.JStr(t, "name", ""); if (name.Length == 0) continue;
                no += 10;
                // A spec is marked default only when the isDefault value is a positive number.
                // extraPrice is rounded with R2.
                db.Exec("INSERT INTO dish_specs(dish_id, name, extra_price, is_default, sort_no) VALUES(?,?,?,?,?)",
                    dishId, name, Biz.R2(Biz.JNum(t, "extraPrice")), Biz.JNum(t, "isDefault") > 0 ? 1 : 0, no);
            }
        }

        public static JArray Addons(ISqlDatabase db, long dishId)
        {
            // option_groups is matched by group name, not by id. An addon whose group name has no
            // matching option group gets group_kind '' and group_multi 0.
            return Biz.Array(db.Query("SELECT a.*,"
                + " IFNULL((SELECT g.kind FROM option_groups g WHERE g.name = a.group_name), '') AS group_kind,"
                + " IFNULL((SELECT g.multi FROM option_groups g WHERE g.name = a.group_name), 0) AS group_multi"
                + " FROM dish_addons a WHERE a.dish_id = ? ORDER BY a.group_name, a.sort_no, a.id", dishId));
        }
        // 保存菜品时整体替换加料行
        static void ReplaceAddons(ISqlDatabase db, long dishId, JArray items)
        {
            // Same delete-and-reinsert pattern as ReplaceSpecs. A missing groupName falls back to
            // the literal default group name.
            db.Exec("DELETE FROM dish_addons WHERE dish_id = ?", dishId);
            int no = 0;
            foreach (JToken t in items)
            {
                string name = Biz.JStr(t, "name", ""); if (name.Length == 0) continue;
                no += 10;
                db.Exec("INSERT INTO dish_addons(dish_id, group_name, name, extra_price, is_default, sort_no) VALUES(?,?,?,?,?,?)",
                    dishId, Biz.JStr(t, "groupName", "加料"), name, Biz.R2(Biz.JNum(t, "extraPrice")), Biz.JNum(t, "isDefault") > 0 ? 1 : 0, no);
            }
        }

        /// <summary>
        /// Returns every combo_items row of the combo, whether fixed (group_id 0) or grouped. The
        /// LEFT JOIN keeps rows whose component dish no longer exists.
        /// </summary>
        public static JArray ComboItems(ISqlDatabase db, long comboId)
        {
            return Biz.Array(db.Query("SELECT ci.*, IFNULL(d.name, '') AS dish_name, IFNULL(d.price, 0) AS dish_price"
                + " FROM combo_items ci LEFT JOIN dishes d ON d.id = ci.dish_id WHERE ci.combo_dish_id = ? ORDER BY ci.sort_no, ci.id", comboId));
        }

        /// <summary>
        /// Runs one item query per group and nests the results under that group. Fixed items with
        /// group_id 0 never match a real group id, so they appear only in ComboItems.
        /// </summary>
        public static JArray ComboGroups(ISqlDatabase db, long comboId)
        {
            JArray result = new JArray();
            foreach (Row group in db.Query("SELECT * FROM combo_groups WHERE combo_dish_id = ? ORDER BY sort_no, id", comboId))
            {
                long gid = group.GetLong("id");
                JObject jo = new JObject();
                jo["id"] = gid; jo["name"] = group.GetString("name"); jo["pickCount"] = group.GetLong("pick_count");
                JArray items = new JArray();
                foreach (Row row in db.Query("SELECT ci.*, IFNULL(d.name, '') AS dish_name, IFNULL(d.price, 0) AS dish_price FROM combo_items ci LEFT JOIN dishes d ON d.id = ci.dish_id WHERE ci.combo_dish_id = ? AND ci.group_id = ? ORDER BY ci.sort_no, ci.id", comboId, gid))
                    items.Add(Biz.Dict(row));
                jo["items"] = items;
                result.Add(jo);
            }
            return result;
        }

        /// <summary>
        /// combo_groups is also cleared, so saving a flat combo removes any earlier groups. Every
        /// item is stored with group_id 0, and a missing qty defaults to 1.
        /// </summary>
        static void ReplaceCombo(ISqlDatabase db, long comboId, JArray items)
        {
            db.Exec("DELETE FROM combo_items WHERE combo_dish_id = ?", comboId);
            db.Exec("DELETE FROM combo_groups WHERE combo_dish_id = ?", comboId);
            int no = 0;
            foreach (JToken t in items)
            {
                long dishId = Biz.JLong(t, "dishId"); if (dishId <= 0) continue;
                no += 10;
                db.Exec("INSERT INTO combo_items(combo_dish_id, dish_id, qty, sort_no, group_id) VALUES(?,?,?,?,?)",
                    comboId, dishId, Biz.JNum(t, "qty", 1), no, 0L);
            }
        }

        /// <summary>
        /// Existing items and groups are cleared first. Fixed items are stored with group_id 0 and
        /// their own 10-step numbering, then each group is inserted followed by its items.
        /// </summary>
        static void ReplaceComboGroups(ISqlDatabase db, long comboId, JArray groups, JArray fixedItems)
        {
            db.Exec("DELETE FROM combo_items WHERE combo_dish_id = ?", comboId);
            db.Exec("DELETE FROM combo_groups WHERE combo_dish_id = ?", comboId);
            if (fixedItems != null)
            {
                int fixedNo = 0;
                foreach (JToken t in fixedItems)
                {
                    long dishId = Biz.JLong(t, "dishId"); if (dishId <= 0) continue;
                    fixedNo += 10;
                    db.Exec("INSERT INTO combo_items(combo_dish_id, dish_id, qty, sort_no, group_id) VALUES(?,?,?,?,?)",
                        comboId, dishId, Biz.JNum(t, "qty", 1), fixedNo, 0L);
                }
            }
            int no = 0;
            foreach (JToken g in groups)
            {
                no += 10;
                // pickCount values below 1 are raised to 1. Groups are never skipped, even with an
                // empty name, so each array entry creates a group row.
                long pick = Biz.JLong(g, "pickCount", 1); if (pick < 1) pick = 1;
                db.Exec("INSERT INTO combo_groups(combo_dish_id, name, pick_count, sort_no) VALUES(?,?,?,?)",
                    comboId, Biz.JStr(g, "name", ""), pick, no);
                // The group id must be read right after the group insert, before any item inserts,
                // so the items link to this group.
                long gid = db.LastInsertId();
                JArray items = g["items"] as JArray;
                if (items != null)
                {
                    // Item sort numbers restart at 10 inside each group.
                    int gno = 0;
                    foreach (JToken t in items)
                    {
                        long dishId = Biz.JLong(t, "dishId"); if (dishId <= 0) continue;
                        gno += 10;
                        db.Exec("INSERT INTO combo_items(combo_dish_id, dish_id, qty, sort_no, group_id) VALUES(?,?,?,?,?)",
                            comboId, dishId, Biz.JNum(t, "qty", 1), gno, gid);
                    }
                }
            }
        }

        // 菜品耗材用量 dish_bom(dish_id, material_id, qty)
        public static JArray Bom(ISqlDatabase db, long dishId)
        {
            // Material name, unit and cost are joined in. They fall back to '' or 0 when the
            // material is missing.
            return Biz.Array(db.Query("SELECT b.*, IFNULL(m.name, '') AS material_name, IFNULL(m.unit, '') AS unit, IFNULL(m.cost_price, 0) AS cost_price FROM dish_bom b LEFT JOIN materials m ON m.id = b.material_id WHERE b.dish_id = ? ORDER BY b.id", dishId));
        }
        static void ReplaceBom(ISqlDatabase db, long dishId, JArray items)
        {
            // Entries with no material or a quantity of 0 or less are skipped. INSERT OR REPLACE
            // resolves a key conflict by replacing the earlier row instead of failing.
            db.Exec("DELETE FROM dish_bom WHERE dish_id = ?", dishId);
            foreach (JToken t in items)
            {
                long matId = Biz.JLong(t, "materialId"); double qty = Biz.JNum(t, "qty");
                if (matId <= 0 || qty <= 0) continue;
                db.Exec("INSERT OR REPLACE INTO dish_bom(dish_id, material_id, qty) VALUES(?,?,?)", dishId, matId, qty);
            }
        }

        // ---------------------------------------------------------------- 时段定价

        public static JArray Periods(ISqlDatabase db)
        {
            // Ordered by start_time as stored text.
            return Biz.Array(db.Query("SELECT * FROM price_periods ORDER BY start_time"));
        }

        public static JObject SavePeriod(ApiRequest req, ApiContext ctx)
        {
            ISqlDatabase db = ctx.Db.Db();
            long id = Biz.L(req, "id");
            string name = Biz.S(req, "name", "时段折扣");
            string start = Biz.S(req, "startTime", "14:00");
            string end = Biz.S(req, "endTime", "17:00");
            // The rate is a percentage of the price, so 88 charges 88% of it. Accepted values lie
            // in (0, 100], and 100 is stored but ActivePeriod skips it.
            double rate = Biz.D(req, "discountRate", 100);
            if (rate <= 0 || rate > 100) throw ApiException.BadRequest("折扣率取值 1-100（88 表示 88 折）");
            // Neither the scope nor the time strings are validated here. InWindow later ignores
            // times shorter than four characters, and any scope other than "category" behaves as
            // all.
            string scope = Biz.S(req, "applyScope", "all");
            long catId = Biz.L(req, "categoryId");
            bool enabled = Biz.B(req, "enabled", true);
            if (id > 0)
                db.Exec("UPDATE price_periods SET name = ?, start_time = ?, end_time = ?, discount_rate = ?, apply_scope = ?, category_id = ?, enabled = ? WHERE id = ?",
                    name, start, end, rate, scope, catId, enabled ? 1 : 0, id);
            else
            {
                db.Exec("INSERT INTO price_periods(name, start_time, end_time, discount_rate, apply_scope, category_id, enabled, create_time) VALUES(?,?,?,?,?,?,?,?)",
                    name, start, end, rate, scope, catId, enabled ? 1 : 0, Biz.Now());
                id = db.LastInsertId();
            }
            return new JObject { ["id"] = id };
        }

        public static void DeletePeriod(ApiContext ctx, long id)
        {
            // Deletes by id with no existence check.
            ctx.Db.Db().Exec("DELETE FROM price_periods WHERE id = ?", id);
        }

        /// 当前生效的时段规则（第一个命中的；跨零点时段起点晚于终点时按「今天起点 或 次日 00:00 … 终点」命中）
        public static JObject ActivePeriod(ISqlDatabase db, long categoryId, DateTime now)
        {
            // Periods are read in id order, so the lowest id wins when enabled periods overlap.
            Rows rs = db.Query("SELECT * FROM price_periods WHERE enabled = 1 ORDER BY id");
            // Times are compared as "HH:mm" text, so stored times must be zero-padded. "9:00"
            // would compare after "14:00".
            string clock = now.ToString("HH:mm");
            foreach (Row r in rs)
            {
                string start = r.GetString("start_time") ?? "", end = r.GetString("end_time") ?? "";
                if (!InWindow(clock, start, end)) continue;
                string scope = r.GetString("apply_scope") ?? "all";
                long catId = r.GetLong("category_id");
                // The category filter applies only when the caller passes a positive categoryId.
                // With categoryId 0, category-scoped periods match as well.
                if ("category".Equals(scope) && categoryId > 0 && catId != categoryId) continue;
                double rate = r.GetDouble("discount_rate");
                // A period with no real discount is skipped and the loop moves on, so a later
                // period can still apply.
                if (rate <= 0 || rate >= 100) continue; // 100 视为不打折
                JObject jo = Biz.Dict(r);
                // effectiveRate is the field PriceFor reads.
                jo["effectiveRate"] = rate;
                return jo;
            }
            return null;
        }

        /// <summary>
        /// The window is half-open [start, end). For 22:00 to 02:00, start is after end, so 23:30
        /// and 01:59 match and 02:00 does not. When start equals end, the first branch can never be
        /// true, so the period never matches.
        /// </summary>
        static bool InWindow(string clock, string start, string end)
        {
            if (start.Length < 4 || end.Length < 4) return false;
            if (string.CompareOrdinal(start, end) <= 0) return string.CompareOrdinal(clock, start) >= 0 && string.CompareOrdinal(clock, end) < 0;
            return string.CompareOrdinal(clock, start) >= 0 || string.CompareOrdinal(clock, end) < 0;
        }

        /// 算菜品在给定会员/时段下的单价（菜单与报价都走这里）
        public static double PriceFor(Row dish, bool member, JObject period)
        {
            // The member price is used only when it is positive. For example, price 38 with
            // member_price 0 charges a member 38.
            double price = (member && dish.GetDouble("member_price") > 0) ? dish.GetDouble("member_price") : dish.GetDouble("price");
            if (period != null)
            {
                double rate = Biz.JNum(period, "effectiveRate", 100d);
                // The member price and the period discount stack. Price 38 at rate 88 gives 33.44,
                // and member price 30 gives 26.4, both rounded by R2.
                if (rate > 0 && rate < 100) price = Biz.R2(price * rate / 100d);
            }
            return price;
        }

        // ---------------------------------------------------------------- 客户点菜用

        public static JObject Menu(ApiContext ctx, bool member, bool onlySellable)
        {
            ISqlDatabase db = ctx.Db.Db();
            // All enabled dishes and categories are loaded once. Dishes are then bucketed by
            // category_id in the dictionary.
            Rows dishRows = db.Query("SELECT * FROM dishes WHERE disabled = 0 ORDER BY sort_no, id");
            Rows catRows = db.Query("SELECT * FROM categories WHERE disabled = 0 ORDER BY sort_no, id");
            DateTime now = DateTime.Now;
            Dictionary<long, JArray> dishesByCategory = new Dictionary<long, JArray>();
            foreach (Row d in dishRows)
            {
                long catId = d.GetLong("category_id");
                JArray arr;
                // The bucket is created before the sellable filter, so a category whose dishes are
                // all filtered out keeps an empty array. The Count check below handles that case.
                if (!dishesByCategory.TryGetValue(catId, out arr)) { arr = new JArray(); dishesByCategory[catId] = arr; }
                bool manual = d.GetBoolean("sold_out"); double limit = d.GetDouble("limit_qty"); string ld = d.GetString("limit_date");
                bool sellable = SoldOutRule.Sellable(false, manual, limit, ld, now);
                if (onlySellable && !sellable) continue;
                JObject jo = Biz.Dict(d);
                jo["soldOut"] = !sellable;
                jo["limitText"] = SoldOutRule.Text(limit, ld);
                // The period, specs, addons and combo data are queried separately for every dish,
                // so the number of queries grows with the size of the menu.
                JObject period = ActivePeriod(db, catId, now);
                jo["effectivePrice"] = PriceFor(d, member, period);
                // The label joins the period name, its discount_rate and a suffix. For example,
                // rate 88 renders the number as "88".
                jo["periodName"] = period == null ? "" : Biz.JStr(period, "name", "") + " " + Biz.JNum(period, "discount_rate", 100) + "折";
                jo["specs"] = Specs(db, d.GetLong("id"));
                jo["addons"] = Addons(db, d.GetLong("id"));
                if (d.GetBoolean("is_combo")) { jo["combo"] = ComboItems(db, d.GetLong("id")); jo["comboGroups"] = ComboGroups(db, d.GetLong("id")); }
                arr.Add(jo);
            }
            JArray categories = new JArray();
            foreach (Row c in catRows)
            {
                JArray arr;
                // Categories without dishes appear with an empty list unless onlySellable is set,
                // in which case they are dropped. Dishes in disabled or missing categories never
                // appear, because only enabled category rows are walked.
                if (!dishesByCategory.TryGetValue(c.GetLong("id"), out arr) || arr.Count == 0)
                {
                    if (onlySellable) continue;
                    arr = new JArray();
                }
                JObject jo = Biz.Dict(c);
                jo["dishes"] = arr;
                categories.Add(jo);
            }
            // businessMode falls back to "dinein" when the setting is absent. serverTime lets
            // clients show time-dependent state.
            return new JObject { ["shopName"] = Biz.ShopName(ctx), ["industry"] = "food",
                ["businessMode"] = Biz.Cfg(ctx, "business_mode", "dinein"),
                ["categories"] = categories, ["serverTime"] = Biz.Now() };
        }

        public static JObject Quote(ISqlDatabase db, long dishId, string specName, string addonNames, bool member)
        {
            // Each precondition below is checked in order: the dish must exist, must not be
            // disabled, and must be sellable.
            Row dish = db.Query("SELECT * FROM dishes WHERE id = ?", dishId).First();
            if (dish == null) throw ApiException.BadRequest("菜品不存在（可能已被删除）");
            if (dish.GetBoolean("disabled")) throw ApiException.BadRequest("「" + dish.GetString("name") + "」已停用");
            if (!SoldOutRule.Sellable(false, dish.GetBoolean("sold_out"), dish.GetDouble("limit_qty"), dish.GetString("limit_date"), DateTime.Now))
                throw ApiException.BadRequest("「" + dish.GetString("name") + "」已沽清");
            DateTime now = DateTime.Now;
            JObject period = ActivePeriod(db, dish.GetLong("category_id"), now);
            double price = PriceFor(dish, member, period), extra = 0;
            // The spec is matched by trimmed name. An unknown spec adds nothing rather than
            // raising an error.
            if (!string.IsNullOrWhiteSpace(specName))
            {
                Row spec = db.Query("SELECT * FROM dish_specs WHERE dish_id = ? AND name = ?", dishId, specName.Trim()).First();
                if (spec != null) extra += spec.GetDouble("extra_price");
            }
            if (!string.IsNullOrWhiteSpace(addonNames))
            {
                // Names are split on ASCII commas, full-width commas, plus signs and enumeration
                // commas, so "egg,cheese+bacon" yields three names.
                string[] names = addonNames.Split(new char[] { ',', '，', '+', '、' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string n in names)
                {
                    string nm = n.Trim();
                    if (nm.Length == 0) continue;
                    Row addon = db.Query("SELECT * FROM dish_addons WHERE dish_id = ? AND name = ?", dishId, nm).First();
                    // A dish-specific addon takes precedence. Otherwise the first option_items row
                    // with that name (lowest id) is used, and unknown names add nothing. A
                    // repeated name is counted every time it appears.
                    if (addon != null) { extra += addon.GetDouble("extra_price"); continue; }
                    Row option = db.Query("SELECT extra_price FROM option_items WHERE name = ? ORDER BY id LIMIT 1", nm).First();
                    if (option != null) extra += option.GetDouble("extra_price");
                }
            }
            // price is the base price plus the extras, rounded: 33.44 + spec 5 + addon 2 = 40.44.
            // basePrice is the member- and period-adjusted price without extras.
            return new JObject { ["dishId"] = dishId, ["code"] = dish.GetString("code"), ["name"] = dish.GetString("name"),
                ["categoryId"] = dish.GetLong("category_id"), ["unit"] = dish.GetString("unit"),
                ["price"] = Biz.R2(price + extra), ["basePrice"] = price, ["costPrice"] = dish.GetDouble("cost_price"),
                ["isCombo"] = dish.GetBoolean("is_combo"), ["stockMode"] = dish.GetString("stock_mode"),
                ["periodName"] = period == null ? "" : Biz.JStr(period, "name", "") };
        }
    }
}
