/*
 * HTTP handlers for listing, saving and deleting payment methods stored in the pay_methods table.
 * List needs only a login. Before reading, it makes sure a row named 现金 exists, then returns every
 * row ordered by sort and id through PayMethodJson. Save and Delete need BACK_SETTING_PAY and both
 * refuse to rename or remove the 现金 row. Save also keeps 拉卡拉 and 易宝 from being enabled at the same
 * time, and Delete refuses to remove the only enabled method. Each change to the table made by
 * Save or Delete is written to the audit log.
 */
using System;
using System.Globalization;
using GarnoVik.Core.Http;
using GarnoVik.Core.Db;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Http
{
    /// <summary>支付方式管理（对齐 Java PayMethodController + ApiServer 装配）</summary>
    internal static class PayMethodHandlers
    {
        /// <summary>
        /// The query has no enabled filter, so disabled methods are returned too, each shaped by
        /// PayMethodJson.
        /// </summary>
        internal static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);   // 收银端结账弹窗要拉最新方式
            // 兜底：保证默认现金在
            object c = ctx.Db.Db().Scalar("SELECT COUNT(1) FROM pay_methods WHERE name = '现金'");
            // A null scalar is treated as a count of zero, which leads to inserting the cash row.
            int cnt = c == null ? 0 : Convert.ToInt32(c, CultureInfo.InvariantCulture);
            if (cnt == 0)
            {
                // The recreated cash row is enabled, built_in = 1 and sort 0, so it lands at the
                // top unless other rows also use sort 0 and have smaller ids.
                ctx.Db.Db().Exec("INSERT INTO pay_methods(name, sort, enabled, built_in) VALUES('现金',0,1,1)");
            }
            JArray arr = new JArray();
            // Sorting by id after sort gives rows that share a sort value a stable order.
            foreach (Row r in ctx.Db.Db().Query("SELECT * FROM pay_methods ORDER BY sort, id"))
            {
                arr.Add(PayMethodJson(r));
            }
            return ApiResponse.Ok(arr);
        }

        /// <summary>
        /// Acts as an upsert: a body id greater than zero updates that row, and a missing id (0)
        /// inserts a new row.
        /// </summary>
        internal static ApiResponse Save(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");

            string name = req.BodyString("name");
            // Null and whitespace-only names are rejected before trimming.
            if (name == null || name.Trim().Length == 0) throw ApiException.BadRequest("支付方式名称不能为空");
            name = name.Trim();
            // The length is checked after trimming, so "  微信  " is stored as "微信" with length 2;
            // the limit counts characters, not bytes.
            if (name.Length > 20) throw ApiException.BadRequest("支付方式名称长度需在1~20个字符之间");

            long id = ApiServer.HasBodyKey(req, "id") ? req.Body["id"].Value<long>() : 0L;
            // 编辑态：现金不允许改名
            if (id > 0)
            {
                // The null check below treats an empty result as a missing row.
                Row existing = ctx.Db.Db().Query("SELECT * FROM pay_methods WHERE id = ?", id).First();
                if (existing == null) throw ApiException.NotFound("支付方式不存在: " + id);
                // Only renaming away from 现金 is blocked; saving 现金 under its own name can still
                // change enabled and sort.
                if ("现金".Equals(existing.GetString("name"), StringComparison.Ordinal)
                    && !"现金".Equals(name, StringComparison.Ordinal))
                    throw ApiException.BadRequest("现金是系统默认支付方式，不允许改名或删除");
            }
            // The id <> ? condition excludes the row being edited, so saving an unchanged name is
            // not treated as a duplicate.
            Row dup = ctx.Db.Db().Query("SELECT * FROM pay_methods WHERE name = ? AND id <> ?", name, id).First();
            if (dup != null) throw ApiException.Conflict("支付方式已存在: " + name);

            // When the body has no usable enabled value, the method defaults to enabled (1).
            int enabled = BodyEnabled(req, 1);
            int sort = ApiServer.HasBodyKey(req, "sort") ? req.Body["sort"].Value<int>() : 0;

            // 拉卡拉 / 易宝 ⇄ 二选一（与 Java 策略一致）：互斥启用时停用另一个
            if (enabled == 1 && ("拉卡拉".Equals(name) || "易宝".Equals(name)))
            {
                // Picks the partner channel: saving 拉卡拉 checks 易宝, and saving 易宝 checks 拉卡拉.
                string otherName = "拉卡拉".Equals(name) ? "易宝" : "拉卡拉";
                object cntObj = ctx.Db.Db().Scalar("SELECT COUNT(*) FROM pay_methods WHERE name = ? AND enabled = 1", otherName);
                long overlap = cntObj == null ? 0L : Convert.ToInt64(cntObj, CultureInfo.InvariantCulture);
                // The mutex audit entry is written only when the partner was actually enabled.
                if (overlap > 0)
                {
                    // Disables every row carrying the partner name, not a single id.
                    ctx.Db.Db().Exec("UPDATE pay_methods SET enabled = 0 WHERE name = ?", otherName);
                    ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.paymethod.mutex", name,
                        "启用「" + name + "」自动停用「" + otherName + "」（扫码通道二选一）");
                }
            }

            long savedId;
            if (id > 0)
            {
                // built_in is left untouched on update, so a built-in row keeps that flag.
                ctx.Db.Db().Exec("UPDATE pay_methods SET name = ?, enabled = ?, sort = ? WHERE id = ?",
                    new object[] { name, enabled, sort, id });
                savedId = id;
            }
            else
            {
                // Rows created through this endpoint are always marked built_in = 0.
                ctx.Db.Db().Exec("INSERT INTO pay_methods(name, sort, enabled, built_in) VALUES(?,?,?,0)",
                    new object[] { name, sort, enabled });
                // LastInsertId is read right after the INSERT so the new row's id can be returned.
                savedId = ctx.Db.Db().LastInsertId();
            }
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.paymethod.save", name,
                (id > 0 ? "修改" : "新增") + "支付方式（排序 " + sort.ToString() + "，" + (enabled == 1 ? "启用" : "停用") + "）");
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["id"] = savedId });
        }

        internal static ApiResponse Delete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");
            long id;
            // A missing path id becomes "" and fails parsing, which reports NotFound, not
            // BadRequest.
            if (!long.TryParse((req.PathParam("id") ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                throw ApiException.NotFound("支付方式不存在");

            Row existing = ctx.Db.Db().Query("SELECT * FROM pay_methods WHERE id = ?", id).First();
            if (existing == null) throw ApiException.NotFound("支付方式不存在: " + id);
            // The cash row is protected by its name, not by its built_in flag.
            if ("现金".Equals(existing.GetString("name"), StringComparison.Ordinal))
                throw ApiException.BadRequest("现金是系统默认支付方式，不允许删除");

            // 禁止删除最后一个启用中的支付方式：
            if (existing.GetBoolean("enabled"))
            {
                // The count includes the row being deleted. With two enabled rows the count is 2
                // and deletion goes ahead; with one it is 1 and the request is refused.
                object counted = ctx.Db.Db().Scalar("SELECT COUNT(*) FROM pay_methods WHERE enabled = 1");
                long enabledCount = counted == null ? 0L : Convert.ToInt64(counted, CultureInfo.InvariantCulture);
                if (enabledCount <= 1L) throw ApiException.BadRequest("至少保留一个启用的支付方式");
            }

            ctx.Db.Db().Exec("DELETE FROM pay_methods WHERE id = ?", id);
            // The audit text uses the row read before the DELETE, since the row no longer exists
            // by then.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.paymethod.delete", existing.GetString("name"),
                "删除支付方式（排序 " + existing.GetInt("sort").ToString() + "，" +
                (existing.GetBoolean("enabled") ? "启用" : "停用") + "）");
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>
        /// built_in is not included in the JSON, and enabled is sent as 0/1, not as a boolean.
        /// </summary>
        private static JObject PayMethodJson(Row r)
        {
            return new JObject
            {
                ["id"] = r.GetLong("id"),
                ["name"] = r.GetString("name"),
                ["sort"] = r.GetInt("sort"),
                ["enabled"] = r.GetInt("enabled")
            };
        }

        /// <summary>
        /// Normalises body.enabled to 0/1. Numbers map as nonzero → 1, so 5 → 1 and 0 → 0, and
        /// booleans map directly. A string such as "0" falls back to def, so with def 1 it counts
        /// as enabled.
        /// </summary>
        private static int BodyEnabled(ApiRequest req, int def)
        {
            JToken t = req.Body["enabled"];
            if (t == null || t.Type == JTokenType.Null) return def;
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return t.Value<int>() != 0 ? 1 : 0;
            if (t.Type == JTokenType.Boolean) return t.Value<bool>() ? 1 : 0;
            return def;
        }
    }
}
