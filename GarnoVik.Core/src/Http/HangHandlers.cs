/*
 * Keeps parked carts in the held_bills table: Create stores the cart JSON exactly as sent once it
 * proves to be a non-empty array and the hold_max limit is not reached, List returns newest-first
 * summaries, Take returns one bill's cart and deletes its row, and Delete removes a row without
 * returning the cart. Brief builds the shared summary for List and Take, using CartSummary to
 * derive itemCount and a dish list from the stored JSON. Every endpoint requires POS_ORDER.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    /// <summary>挂单管理（点餐挂单、挂单上限、取出继续下单）。
    ///   POST   /v1/food/hangs          挂单（cartJson 原样存；超上限拦截）
    ///   GET    /v1/food/hangs          挂单列表（简要：id/name/total/orderType/createTime/itemCount/summary）
    ///   POST   /v1/food/hangs/take     取出一单（返回 cartJson + 简要，并从挂单里删除）
    ///   DELETE /v1/food/hangs/{id}     删除挂单
    /// </summary>
    internal static class HangHandlers
    {
        internal static ApiResponse Create(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_ORDER");
            string cartJson = req.BodyString("cartJson");
            JArray cart = ParseCart(cartJson);
            // ParseCart returns null for empty text, invalid JSON or non-array JSON, so all of
            // these get the same error as an empty cart.
            if (cart == null || cart.Count == 0) throw ApiException.BadRequest("这单没有菜，先点几个菜再挂单");
            int max = Biz.CfgInt(ctx, "hold_max", 20);
            // The count is checked before inserting, so with the default 20 the 21st bill is
            // refused.
            if (Biz.Long(ctx.Db.Db(), "SELECT COUNT(1) FROM held_bills") >= max)
                throw ApiException.BadRequest("挂单已满（上限 " + max + " 单），请先取单或删掉不要的挂单");
            string name = (Biz.S(req, "name") ?? "").Trim();
            // A blank name becomes "GD" plus local time, so a bill held at 14:05:09 is named
            // "GD140509".
            if (name.Length == 0) name = "GD" + DateTime.Now.ToString("HHmmss");
            string op = ApiServer.OperatorOf(req, ctx);
            ISqlDatabase db = ctx.Db.Db();
            db.Exec("INSERT INTO held_bills(name, cart_json, total, order_type, operator, create_time) VALUES(?,?,?,?,?,?)",
                name, cartJson, Biz.R2(Biz.D(req, "total", 0)), Biz.S(req, "orderType", "dinein"), op, Biz.Now());
            long id = db.LastInsertId();
            Biz.Log(ctx, op, "hang.create", id.ToString(), name + " / " + Biz.Fmt(Biz.D(req, "total", 0)));
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        internal static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_ORDER");
            Rows rows = ctx.Db.Db().Query("SELECT * FROM held_bills ORDER BY id DESC LIMIT 200");
            JArray arr = new JArray();
            foreach (Row r in rows) arr.Add(Brief(r));
            return ApiResponse.Ok(arr);
        }

        internal static ApiResponse Take(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_ORDER");
            long id = req.BodyLong("id", 0);
            ISqlDatabase db = ctx.Db.Db();
            Row r = db.Query("SELECT * FROM held_bills WHERE id = ?", id).First();
            if (r == null) throw ApiException.NotFound("挂单不存在（可能已被取走或删掉）");
            // Deleting on take frees a slot under hold_max and makes a second take of the same id
            // hit the not-found error.
            db.Exec("DELETE FROM held_bills WHERE id = ?", id);
            JObject o = Brief(r);
            o["cartJson"] = r.GetString("cart_json") ?? "";
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "hang.take", id.ToString(), r.GetString("name") ?? "");
            return ApiResponse.Ok(o);
        }

        internal static ApiResponse Delete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_ORDER");
            long id = 0;
            // A non-numeric path id leaves id at 0, which is then looked up like any other id.
            long.TryParse(req.PathParam("id"), out id);
            ISqlDatabase db = ctx.Db.Db();
            Row r = db.Query("SELECT name FROM held_bills WHERE id = ?", id).First();
            if (r == null) throw ApiException.NotFound("挂单不存在");
            db.Exec("DELETE FROM held_bills WHERE id = ?", id);
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "hang.delete", id.ToString(), r.GetString("name") ?? "");
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        private static JObject Brief(Row r)
        {
            JObject o = new JObject { ["id"] = r.GetLong("id") };
            o["name"] = r.GetString("name") ?? "";
            o["total"] = r.GetDouble("total");
            o["orderType"] = r.GetString("order_type") ?? "";
            o["createTime"] = r.GetString("create_time") ?? "";
            int lines;
            // itemCount counts every cart entry, including nameless ones the summary skips.
            string summary = CartSummary(r.GetString("cart_json"), out lines);
            o["itemCount"] = lines;
            o["summary"] = summary;   // 菜单摘要（如「干烧大虾×1、水煮鱼片×1」）
            return o;
        }

        /// <summary>从 cart JSON 提取行数 + 菜单摘要（name×qty 用顿号连接）。</summary>
        private static string CartSummary(string json, out int lines)
        {
            lines = 0;
            List<string> items = new List<string>();
            try
            {
                // Null or empty JSON is read as an empty array; a parse or cast failure is caught
                // and keeps the count and items gathered before it.
                JArray cart = JArray.Parse(string.IsNullOrEmpty(json) ? "[]" : json);
                foreach (JToken it in cart)
                {
                    lines++;
                    string nm = ((string)it["name"] ?? "").Trim();
                    if (nm.Length == 0) continue;
                    decimal q = 1;
                    // qty defaults to 1 when absent; a present but unparseable qty makes TryParse
                    // set q to 0, shown as ×0.
                    if (it["qty"] != null) decimal.TryParse((string)it["qty"], out q);
                    // Whole quantities print without decimals: 2 and 2.0 both give "2", while 1.5
                    // gives "1.5".
                    string qs = q == Math.Truncate(q) ? ((long)q).ToString(System.Globalization.CultureInfo.InvariantCulture) : q.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    items.Add(nm + "×" + qs);
                }
            }
            catch (Exception) { /* JSON 解析失败则空摘要 */ }
            return string.Join("、", items.ToArray());
        }

        private static JArray ParseCart(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Only Create uses this, as a check; the stored value stays the original string.
            try { return JArray.Parse(json); }
            catch (Exception) { return null; }
        }
    }
}
