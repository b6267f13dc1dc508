/*
 * Keeps reusable option groups (kind, single- or multi-select rule, priced items) in
 * option_groups/option_items and binds them to dishes through dish_option_groups. Every binding is
 * mirrored as copied price rows in dish_addons, keyed by dish id and group name. SaveGroup, Bind,
 * DeleteGroup and ApplyToDish write those rows, and RefreshBound rebuilds them after a save so
 * bound dishes follow the group's current items and name. Kinds supplies per-kind labels, order
 * and the default select rule, and Presets is the fixed data SeedDefaults inserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;

namespace GarnoVik.Core.Domain
{
    /// <summary>
    /// 做法/口味/加料 参考组（仅设置项）.
    /// 保存组会自动同步加价方案（dish_addons）.
    /// </summary>
    public static class OptionService
    {
        /// <summary>
        /// Each entry is key, display name, sort number and default multi-select flag. Only "addon"
        /// defaults to multi-select, and NormalizeKind accepts only these keys.
        /// </summary>
        public static readonly OptionKindDef[] Kinds = new[]
        {
            new OptionKindDef("spec", "规格", 10, false),
            new OptionKindDef("cook", "做法", 20, false),
            new OptionKindDef("taste", "口味", 30, false),
            new OptionKindDef("addon", "加料", 40, true),
        };

        /// <summary>
        /// Each item row is name, extra price, default flag. SeedDefaults casts the three cells to
        /// string, double and int exactly, so prices must be written as double literals (3d, not 3)
        /// or the unboxing cast fails. A negative price, as on the small size, lowers the dish
        /// price.
        /// </summary>
        public static readonly OptionGroupPreset[] Presets = new[]
        {
            new OptionGroupPreset("做法", "cook", 10, new object[][]
            {
                new object[]{ "常规", 0d, 1 },
                new object[]{ "少油", 0d, 0 },
                new object[]{ "少盐", 0d, 0 },
                new object[]{ "免辣", 0d, 0 },
                new object[]{ "加辣", 0d, 0 },
            }),
            new OptionGroupPreset("口味", "taste", 20, new object[][]
            {
                new object[]{ "咸鲜", 0d, 1 },
                new object[]{ "香辣", 0d, 0 },
                new object[]{ "蒜香", 0d, 0 },
                new object[]{ "糖醋", 0d, 0 },
                new object[]{ "微辣", 0d, 0 },
                new object[]{ "特辣", 0d, 0 },
            }),
            new OptionGroupPreset("加料", "addon", 30, new object[][]
            {
                new object[]{ "珍珠", 3d, 0 },
                new object[]{ "椰果", 3d, 0 },
                new object[]{ "芋圆", 4d, 0 },
                new object[]{ "奶盖", 5d, 0 },
            }),
            new OptionGroupPreset("糖度", "taste", 40, new object[][]
            {
                new object[]{ "全糖", 0d, 0 },
                new object[]{ "七分糖", 0d, 0 },
                new object[]{ "五分糖", 0d, 1 },
                new object[]{ "无糖", 0d, 0 },
            }),
            new OptionGroupPreset("冰度", "taste", 50, new object[][]
            {
                new object[]{ "正常冰", 0d, 1 },
                new object[]{ "少冰", 0d, 0 },
                new object[]{ "去冰", 0d, 0 },
            }),
            new OptionGroupPreset("规格", "spec", 60, new object[][]
            {
                new object[]{ "大份", 6d, 0 },
                new object[]{ "中份", 0d, 1 },
                new object[]{ "小份", -3d, 0 },
            }),
        };

        /// <summary>
        /// Trims and lower-cases before matching, so " Taste " becomes "taste". The helpers below
        /// call this first, so every kind they look up is already a known key.
        /// </summary>
        public static string NormalizeKind(string kind)
        {
            var k = (kind ?? "").Trim().ToLowerInvariant();
            foreach (var def in Kinds)
                if (def.Key == k) return k;
            // Null, empty or unknown kinds all become "cook" rather than failing, so such a group
            // is stored and shown as the cook kind.
            return "cook";
        }

        public static string KindName(string kind)
        {
            var k = NormalizeKind(kind);
            foreach (var def in Kinds)
                if (def.Key == k) return def.Name;
            return "做法";
        }

        public static int KindOrder(string kind)
        {
            var k = NormalizeKind(kind);
            foreach (var def in Kinds)
                if (def.Key == k) return def.SortNo;
            return 99;
        }

        public static bool KindDefaultMulti(string kind)
        {
            var k = NormalizeKind(kind);
            foreach (var def in Kinds)
                if (def.Key == k) return def.DefaultMulti;
            return false;
        }

        /// <summary>
        /// Maps the flag to the multi-select or single-select label shown with each group.
        /// </summary>
        public static string RuleName(bool multi) =>
            multi ? "多选" : "单选";

        /// <summary>
        /// Builds the full group list for display. Each group gets its items, every bound dish id,
        /// and the kind and rule labels derived from its stored columns. It costs two extra queries
        /// per group.
        /// </summary>
        public static JArray Groups(ISqlDatabase db)
        {
            // dish_count counts only dishes with disabled = 0, while dishIds from DishIdsOf lists
            // every bound dish. The two can differ when a bound dish is disabled.
            var rows = db.Query(
                "SELECT g.*, (SELECT COUNT(1) FROM option_items i WHERE i.group_id = g.id) AS item_count," +
                " (SELECT COUNT(1) FROM dish_option_groups b JOIN dishes d ON d.id = b.dish_id" +
                " WHERE b.group_id = g.id AND d.disabled = 0) AS dish_count" +
                " FROM option_groups g ORDER BY g.sort_no, g.id");
            var arr = new JArray();
            foreach (var r in rows)
            {
                var o = Biz.Dict(r);
                var gid = r.GetLong("id");
                o["items"] = Items(db, gid);
                o["dishIds"] = DishIdsOf(db, gid);
                o["kind_name"] = KindName(r.GetString("kind"));
                o["kind_order"] = KindOrder(r.GetString("kind"));
                o["rule_name"] = RuleName(r.GetBoolean("multi"));
                arr.Add(o);
            }
            return arr;
        }

        private static JArray DishIdsOf(ISqlDatabase db, long groupId)
        {
            var a = new JArray();
            foreach (var r in db.Query("SELECT dish_id FROM dish_option_groups WHERE group_id = ? ORDER BY dish_id", groupId))
                a.Add(r.GetLong("dish_id"));
            return a;
        }

        /// <summary>
        /// Items come back in sort_no order with id as the tie-breaker, the same order every copy
        /// into dish_addons uses.
        /// </summary>
        public static JArray Items(ISqlDatabase db, long groupId) =>
            Biz.Array(db.Query("SELECT * FROM option_items WHERE group_id = ? ORDER BY sort_no, id", groupId));

        /// <summary>菜品上绑定了哪些组.</summary>
        public static JObject DishGroups(ISqlDatabase db, long dishId)
        {
            // Returns two parallel arrays in group sort order, so groupIds[i] and groupNames[i]
            // describe the same group.
            var rows = db.Query(
                "SELECT g.id, g.name, g.kind FROM dish_option_groups b" +
                " JOIN option_groups g ON g.id = b.group_id" +
                " WHERE b.dish_id = ? ORDER BY g.sort_no, g.id", dishId);
            var ids = new JArray();
            var names = new JArray();
            foreach (var r in rows)
            {
                ids.Add(r.GetLong("id"));
                names.Add(r.GetString("name"));
            }
            return new JObject { ["groupIds"] = ids, ["groupNames"] = names };
        }

        /// <summary>
        /// Overloads without a multi flag take the kind's default rule from Kinds, so a new "addon"
        /// group is multi-select and every other kind is single-select.
        /// </summary>
        public static JObject SaveGroup(ApiContext ctx, long id, string name, string kind, int sortNo, bool disabled, JArray items) =>
            SaveGroup(ctx.Db.Db(), id, name, kind, KindDefaultMulti(kind), sortNo, disabled, items);

        public static JObject SaveGroup(ApiContext ctx, long id, string name, string kind, bool multi, int sortNo, bool disabled, JArray items) =>
            SaveGroup(ctx.Db.Db(), id, name, kind, multi, sortNo, disabled, items);

        /// <summary>保存组（新增或更新）；items 里 name 非空的行参与.</summary>
        public static JObject SaveGroup(ISqlDatabase db, long id, string name, string kind, int sortNo, bool disabled, JArray items) =>
            SaveGroup(db, id, name, kind, KindDefaultMulti(kind), sortNo, disabled, items);

        /// <summary>
        /// Inserts when id is 0 or less and updates otherwise. A non-null items array replaces all
        /// items, while null keeps the existing items. It ends by resyncing dish_addons for every
        /// dish bound to the group.
        /// </summary>
        public static JObject SaveGroup(ISqlDatabase db, long id, string name, string kind, bool multi, int sortNo, bool disabled, JArray items)
        {
            name = (name ?? "").Trim();
            kind = NormalizeKind(kind);
            if (name.Length == 0) throw ApiException.BadRequest("名称不能为空（例如：做法 / 口味 / 加料）");
            // The duplicate check excludes the group's own id, so saving a group under its current
            // name passes. For a new group the id is 0, which matches no row.
            var dup = db.Scalar("SELECT id FROM option_groups WHERE name = ? AND id <> ?", name, id);
            if (dup != null) throw ApiException.BadRequest("已经有一个叫「" + name + "」的组了");

            // Remembers the name before an update so RefreshBound can find the dish_addons rows
            // still filed under the old name.
            var oldName = "";
            if (id > 0)
            {
                var cur = db.Query("SELECT name FROM option_groups WHERE id = ?", id).First();
                if (cur == null) throw ApiException.NotFound("这个组不存在");
                oldName = cur.GetString("name");
                db.Exec(
                    "UPDATE option_groups SET name = ?, kind = ?, multi = ?, sort_no = ?, disabled = ? WHERE id = ?",
                    name, kind, multi ? 1 : 0, sortNo, disabled ? 1 : 0, id);
            }
            else
            {
                db.Exec(
                    "INSERT INTO option_groups(name, kind, multi, sort_no, disabled, create_time) VALUES(?,?,?,?,?,?)",
                    name, kind, multi ? 1 : 0, sortNo, disabled ? 1 : 0, Biz.Now());
                id = db.LastInsertId();
            }

            if (items != null)
            {
                // Items are deleted and reinserted, so item ids change on every save that passes
                // items.
                db.Exec("DELETE FROM option_items WHERE group_id = ?", id);
                var order = 0;
                var defaultUsed = false;
                foreach (var it in items)
                {
                    var itemName = Biz.JStr(it, "name", "").Trim();
                    // Rows with a blank name are dropped and take no sort slot.
                    if (itemName.Length == 0) continue;
                    var isDefault = Biz.JNum(it, "isDefault", 0) > 0;
                    // A single-select group keeps only the first item flagged default. If items A
                    // and B are both flagged, A is stored as default and B is not. Multi-select
                    // groups keep every flag.
                    if (isDefault && !multi)
                    {
                        if (defaultUsed) isDefault = false;
                        else defaultUsed = true;
                    }
                    // Sort numbers are renumbered 10, 20, 30 in the order given, ignoring any sort
                    // values sent by the caller.
                    order += 10;
                    db.Exec(
                        "INSERT INTO option_items(group_id, name, extra_price, is_default, sort_no) VALUES(?,?,?,?,?)",
                        id, itemName, Biz.R2(Biz.JNum(it, "extraPrice", 0)), isDefault ? 1 : 0, order);
                }
            }

            // On a rename from "口味" to "辣度", the old name is passed, so RefreshBound deletes rows
            // under "口味" and writes new ones under "辣度". Without a rename, the current name is
            // used for both.
            RefreshBound(db, id, oldName.Length > 0 && oldName != name ? oldName : name);
            return new JObject { ["id"] = id, ["name"] = name };
        }

        /// <summary>复制一套做法/口味/加料（新组名，待重命名）.</summary>
        public static JObject CopyGroup(ISqlDatabase db, long id, string newName)
        {
            var src = db.Query("SELECT * FROM option_groups WHERE id = ?", id).First();
            if (src == null) throw ApiException.NotFound("这个组不存在");
            var name = (newName ?? "").Trim();
            // A blank new name falls back to the source name plus " 副本", made unique by
            // UniqueName.
            if (name.Length == 0) name = UniqueName(db, src.GetString("name") + " 副本", 0);
            var items = new JArray();
            foreach (var it in db.Query("SELECT * FROM option_items WHERE group_id = ? ORDER BY sort_no, id", id))
                items.Add(new JObject
                {
                    ["name"] = it.GetString("name"),
                    ["extraPrice"] = it.GetDouble("extra_price"),
                    ["isDefault"] = it.GetBoolean("is_default") ? 1 : 0,
                });
            // Places the copy after every existing group: with a highest sort_no of 60 the copy
            // gets 70. An empty table gives 10.
            var sort = Convert.ToInt32(db.Scalar("SELECT IFNULL(MAX(sort_no), 0) + 10 FROM option_groups") ?? 0);
            // The copy goes through SaveGroup with id 0 and keeps the source kind, rule and items.
            // It starts enabled and with no dish bindings, because none are copied.
            var created = SaveGroup(db, 0, name, src.GetString("kind"), src.GetBoolean("multi"), sort, false, items);
            created["copiedFrom"] = id;
            created["itemCount"] = items.Count;
            return created;
        }

        /// <summary>
        /// Tries baseName first, then appends 2, 3 and so on. If "做法 副本" is taken, the next try is
        /// "做法 副本2".
        /// </summary>
        private static string UniqueName(ISqlDatabase db, string baseName, long excludeId)
        {
            var name = baseName;
            var n = 1;
            while (db.Scalar("SELECT id FROM option_groups WHERE name = ? AND id <> ?", name, excludeId) != null)
            {
                n++;
                name = baseName + n;
            }
            return name;
        }

        /// <summary>
        /// Lists the dishes bound to a group, in category, sort and id order, including disabled
        /// dishes. This shows which dishes a change or delete would touch.
        /// </summary>
        public static JObject Impact(ISqlDatabase db, long groupId)
        {
            var rows = db.Query(
                "SELECT d.id, d.name FROM dish_option_groups b JOIN dishes d ON d.id = b.dish_id" +
                " WHERE b.group_id = ? ORDER BY d.category_id, d.sort_no, d.id", groupId);
            var ids = new JArray();
            var names = new JArray();
            foreach (var r in rows)
            {
                ids.Add(r.GetLong("id"));
                names.Add(r.GetString("name"));
            }
            return new JObject { ["groupId"] = groupId, ["dishCount"] = ids.Count, ["dishIds"] = ids, ["dishNames"] = names };
        }

        public static void DeleteGroup(ApiContext ctx, long id) => DeleteGroup(ctx.Db.Db(), id);

        public static void DeleteGroup(ISqlDatabase db, long id)
        {
            var cur = db.Query("SELECT name FROM option_groups WHERE id = ?", id).First();
            // Deleting a group that does not exist returns quietly instead of failing.
            if (cur == null) return;
            var name = cur.GetString("name");
            // Bound dishes are read before the transaction starts, because their
            // dish_option_groups rows are removed inside it.
            var dishes = db.Query("SELECT dish_id FROM dish_option_groups WHERE group_id = ?", id);
            db.InTransaction(() =>
            {
                // dish_addons rows are matched by the group's name, not its id, so only rows under
                // the current name are removed.
                foreach (var d in dishes)
                    db.Exec("DELETE FROM dish_addons WHERE dish_id = ? AND group_name = ?", d.GetLong("dish_id"), name);
                db.Exec("DELETE FROM dish_option_groups WHERE group_id = ?", id);
                db.Exec("DELETE FROM option_items WHERE group_id = ?", id);
                db.Exec("DELETE FROM option_groups WHERE id = ?", id);
            });
        }

        public static JObject Bind(ApiContext ctx, JArray groupIds, JArray dishIds, long categoryId, bool all, bool bind) =>
            Bind(ctx.Db.Db(), groupIds, dishIds, categoryId, all, bind);

        /// <summary>
        /// Binds or unbinds each valid group on each chosen dish in one transaction. Group ids that
        /// are zero, negative or not found are skipped. The request fails only if no valid group
        /// remains.
        /// </summary>
        public static JObject Bind(ISqlDatabase db, JArray groupIds, JArray dishIds, long categoryId, bool all, bool bind)
        {
            var groups = new List<Db.Row>();
            if (groupIds != null)
                foreach (var t in groupIds)
                {
                    var gid = ToLong(t);
                    if (gid <= 0) continue;
                    var g = db.Query("SELECT * FROM option_groups WHERE id = ?", gid).First();
                    if (g != null) groups.Add(g);
                }
            if (groups.Count == 0) throw ApiException.BadRequest("请先选择要设置的做法或口味");

            var dishes = new List<long>();
            // Dish choice follows a fixed precedence: explicit ids first, then every enabled dish
            // when all is set, then the enabled dishes of categoryId. Explicit ids are not checked
            // against the dishes table.
            if (dishIds != null && dishIds.Count > 0)
            {
                foreach (var t in dishIds)
                {
                    var did = ToLong(t);
                    if (did > 0) dishes.Add(did);
                }
            }
            else if (all)
            {
                foreach (var r in db.Query("SELECT id FROM dishes WHERE disabled = 0"))
                    dishes.Add(r.GetLong("id"));
            }
            else if (categoryId > 0)
            {
                foreach (var r in db.Query("SELECT id FROM dishes WHERE category_id = ? AND disabled = 0", categoryId))
                    dishes.Add(r.GetLong("id"));
            }
            if (dishes.Count == 0) throw ApiException.BadRequest("没有可设置的菜品（请勾选菜品或先选分类）");

            // Counts group-and-dish pairs handled, so 2 groups on 3 dishes report 6 changed,
            // whether binding or unbinding.
            var changed = 0;
            db.InTransaction(() =>
            {
                foreach (var g in groups)
                {
                    var gid = g.GetLong("id");
                    var gname = g.GetString("name");
                    var items = db.Query("SELECT * FROM option_items WHERE group_id = ? ORDER BY sort_no, id", gid);
                    foreach (var did in dishes)
                    {
                        // The dish's rows for this group name are always cleared first. Binding
                        // then rewrites them from the current items, and unbinding leaves them
                        // gone along with the link.
                        db.Exec("DELETE FROM dish_addons WHERE dish_id = ? AND group_name = ?", did, gname);
                        if (!bind)
                        {
                            db.Exec("DELETE FROM dish_option_groups WHERE dish_id = ? AND group_id = ?", did, gid);
                            changed++;
                            continue;
                        }
                        // INSERT OR IGNORE skips the link row when it clashes with a table
                        // constraint, so rebinding still goes on to rewrite the price rows.
                        db.Exec("INSERT OR IGNORE INTO dish_option_groups(dish_id, group_id) VALUES(?,?)", did, gid);
                        var order = 0;
                        foreach (var it in items)
                        {
                            order += 10;
                            db.Exec(
                                "INSERT INTO dish_addons(dish_id, group_name, name, extra_price, is_default, sort_no) VALUES(?,?,?,?,?,?)",
                                did, gname, it.GetString("name"), it.GetDouble("extra_price"),
                                it.GetBoolean("is_default") ? 1 : 0, order);
                        }
                        changed++;
                    }
                }
            });
            return new JObject { ["changed"] = changed, ["dishes"] = dishes.Count, ["groups"] = groups.Count };
        }

        /// <summary>内置规格/做法/口味/加料组（按名称补上缺少的）.</summary>
        public static void SeedDefaults(ISqlDatabase db)
        {
            // Adds any preset whose name is missing and leaves existing groups untouched, even if
            // their items differ. The select rule comes from the kind's default, not from the
            // preset.
            foreach (var p in Presets)
            {
                if (db.Scalar("SELECT id FROM option_groups WHERE name = ?", p.Name) != null) continue;
                db.Exec(
                    "INSERT INTO option_groups(name, kind, multi, sort_no, disabled, create_time) VALUES(?,?,?,?,0,?)",
                    p.Name, p.Kind, KindDefaultMulti(p.Kind) ? 1 : 0, p.SortNo, Biz.Now());
                var gid = db.LastInsertId();
                var order = 0;
                foreach (var it in p.Items)
                {
                    order += 10;
                    // Default flags are copied as given, with no single-default filtering like the
                    // one SaveGroup applies.
                    db.Exec(
                        "INSERT INTO option_items(group_id, name, extra_price, is_default, sort_no) VALUES(?,?,?,?,?)",
                        gid, (string)it[0], (double)it[1], (int)it[2], order);
                }
            }
        }

        /// <summary>
        /// cleanName picks which existing dish_addons rows to delete, while the rows written use
        /// the group's stored name. That is how a rename moves each bound dish's rows to the new
        /// name. If the group has no bound dishes, nothing is read or written.
        /// </summary>
        private static void RefreshBound(ISqlDatabase db, long groupId, string cleanName)
        {
            var dishes = db.Query("SELECT dish_id FROM dish_option_groups WHERE group_id = ?", groupId);
            if (dishes.Count == 0) return;
            var items = db.Query("SELECT * FROM option_items WHERE group_id = ? ORDER BY sort_no, id", groupId);
            var cur = db.Query("SELECT name FROM option_groups WHERE id = ?", groupId).First();
            var gname = cur == null ? cleanName : cur.GetString("name");
            db.InTransaction(() =>
            {
                foreach (var d in dishes)
                {
                    var did = d.GetLong("dish_id");
                    db.Exec("DELETE FROM dish_addons WHERE dish_id = ? AND group_name = ?", did, cleanName);
                    var order = 0;
                    foreach (var it in items)
                    {
                        order += 10;
                        db.Exec(
                            "INSERT INTO dish_addons(dish_id, group_name, name, extra_price, is_default, sort_no) VALUES(?,?,?,?,?,?)",
                            did, gname, it.GetString("name"), it.GetDouble("extra_price"), it.GetBoolean("is_default") ? 1 : 0, order);
                    }
                }
            });
        }

        /// <summary>
        /// Binds one dish to the enabled group with this exact name and appends its items to
        /// dish_addons. It does nothing if the group is missing, disabled or has no items. Unlike
        /// Bind and RefreshBound, it does not delete the dish's existing rows for that name first.
        /// </summary>
        public static void ApplyToDish(ISqlDatabase db, long dishId, string groupName)
        {
            var grp = db.Query("SELECT * FROM option_groups WHERE name = ? AND disabled = 0", groupName).First();
            if (grp == null) return;
            var gid = grp.GetLong("id");
            var items = db.Query("SELECT * FROM option_items WHERE group_id = ? ORDER BY sort_no, id", gid);
            if (items.Count == 0) return;
            db.Exec("INSERT OR IGNORE INTO dish_option_groups(dish_id, group_id) VALUES(?,?)", dishId, gid);
            var order = 0;
            foreach (var it in items)
            {
                order += 10;
                db.Exec(
                    "INSERT INTO dish_addons(dish_id, group_name, name, extra_price, is_default, sort_no) VALUES(?,?,?,?,?,?)",
                    dishId, groupName, it.GetString("name"), it.GetDouble("extra_price"), it.GetBoolean("is_default") ? 1 : 0, order);
            }
        }

        /// <summary>
        /// Parses a token's text as a long. Null tokens and non-numeric text give 0, which the
        /// callers in Bind skip as invalid.
        /// </summary>
        private static long ToLong(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return 0;
            return long.TryParse(t.ToString(), out var n) ? n : 0;
        }
    }

    /// <summary>
    /// Describes one option kind. Caption builds its display label, for example "加料（多选 · 加价）" for
    /// addon or "口味（单选）" for taste.
    /// </summary>
    public sealed class OptionKindDef
    {
        public readonly string Key;
        public readonly string Name;
        public readonly int SortNo;
        public readonly bool DefaultMulti;

        public OptionKindDef(string key, string name, int sortNo, bool defaultMulti)
        {
            Key = key;
            Name = name;
            SortNo = sortNo;
            DefaultMulti = defaultMulti;
        }

        /// <summary>
        /// The price suffix is added only for the "addon" and "spec" keys, whatever their prices.
        /// </summary>
        public string Caption =>
            Name + "（" + (DefaultMulti ? "多选" : "单选") + (Key == "addon" || Key == "spec" ? " · 加价" : "") + "）";

        public override string ToString() => Caption;
    }

    public sealed class OptionGroupPreset
    {
        public readonly string Name;
        public readonly string Kind;
        public readonly int SortNo;
        public readonly object[][] Items;

        public OptionGroupPreset(string name, string kind, int sortNo, object[][] items)
        {
            Name = name;
            Kind = kind;
            SortNo = sortNo;
            // A null item list becomes an empty array, so Items.Length and SeedDefaults' loop
            // never see null.
            Items = items ?? new object[0][];
        }

        public string Caption => Name + "（" + Items.Length + " 项）";
    }
}
