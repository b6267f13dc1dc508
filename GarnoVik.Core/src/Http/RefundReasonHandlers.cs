/*
 * Maintains the refund_reasons table, the list of reasons offered when refunding or cancelling
 * dishes. Every handler calls EnsureSeed first, which fills an empty table with preset reasons
 * once and then records a config flag so seeding never runs again. List needs only a login and
 * returns rows with disabled = 0. Save and Delete need BACK_SETTING_MODE, reject duplicate names
 * or bad ids, and write a log entry through Biz.Log.
 */
using System;
using System.Collections.Generic;
using GarnoVik.Core.Http;
using GarnoVik.Core.Domain;
using GarnoVik.Core.Db;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Http
{
    /// <summary>退菜/取消原因库（对齐 Java RefundReasonController）—— 收银退菜原因下拉来源 + 后台
    /// 「退菜原因」Tab 的维护入口；首次访问自动写入常用预设（与 Java seedIfNeeded 同款）。</summary>
    internal static class RefundReasonHandlers
    {
        /// <summary>
        /// Once this config key is set, EnsureSeed returns at once, even if the table is emptied
        /// later.
        /// </summary>
        private const string SeedFlag = "refund_reasons_seeded";

        /// <summary>
        /// The array order gives sort_no 1 through 7 when seeding.
        /// </summary>
        private static readonly string[] Preset = { "上错菜", "菜凉了", "口味不好吃", "上菜太慢", "顾客点错了", "食材不新鲜", "其他" };

        /// <summary>GET /api/refund-reason/list —— 登录即可查（收银/后台都用）</summary>
        internal static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            EnsureSeed(ctx);
            // Rows with disabled = 1 are hidden; Delete removes rows outright rather than setting
            // this flag.
            return ApiResponse.Ok(Biz.Array(ctx.Db.Db().Query("SELECT id, name, sort_no FROM refund_reasons WHERE disabled = 0 ORDER BY sort_no, id")));
        }

        /// <summary>POST /api/refund-reason/save —— 后台「退菜原因」Tab；id 空=新增；重名报错。</summary>
        internal static ApiResponse Save(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_MODE");
            EnsureSeed(ctx);
            // An id of 0 (missing) means insert; a positive id means rename that row.
            long id = Biz.L(req, "id", 0);
            string name = Biz.S(req, "name");
            if (name.Length == 0) throw ApiException.BadRequest("原因名称不能为空");
            ISqlDatabase db = ctx.Db.Db();
            // The own id is excluded so an unchanged name can be saved again; on insert id is 0.
            if (Biz.Long(db, "SELECT COUNT(1) FROM refund_reasons WHERE name = ? AND id <> ?", name, id) > 0)
                throw ApiException.BadRequest("已有同名原因「" + name + "」");
            if (id > 0)
            {
                // Renaming leaves sort_no unchanged.
                db.Exec("UPDATE refund_reasons SET name = ? WHERE id = ?", name, id);
            }
            else
            {
                // New reasons go after the current maximum: with sort_no values up to 7 the new
                // row gets 8, and an empty table gives IFNULL(NULL, 0) + 1 = 1. Disabled rows
                // count toward the maximum.
                long sort = Biz.Long(db, "SELECT IFNULL(MAX(sort_no),0) + 1 FROM refund_reasons");
                db.Exec("INSERT INTO refund_reasons(name, sort_no, disabled, create_time) VALUES(?, ?, 0, ?)", name, sort, Biz.Now());
                id = db.LastInsertId();
            }
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "refundReason.save", id.ToString(), name);
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        /// <summary>POST /api/refund-reason/delete/{id} —— 删除（历史退菜单存的是文字）。</summary>
        internal static ApiResponse Delete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_MODE");
            EnsureSeed(ctx);
            long id;
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0) throw ApiException.BadRequest("原因 id 非法");
            ISqlDatabase db = ctx.Db.Db();
            // A null result is treated as the id not existing.
            string name = Biz.Str(db, "SELECT name FROM refund_reasons WHERE id = ?", id);
            if (name == null) throw ApiException.NotFound("原因不存在");
            db.Exec("DELETE FROM refund_reasons WHERE id = ?", id);
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "refundReason.delete", id.ToString(), name);
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        /// <summary>首次访问写入常用预设（与 Java RefundReasonController.seedIfNeeded 同款）。</summary>
        private static void EnsureSeed(ApiContext ctx)
        {
            // The flag is checked first, so once seeding is done no COUNT query runs on later
            // calls.
            if (Biz.CfgSwitch(ctx, SeedFlag, false)) return;
            ISqlDatabase db = ctx.Db.Db();
            // Presets are inserted only into an empty table; any existing row skips insertion.
            if (Biz.Long(db, "SELECT COUNT(1) FROM refund_reasons") == 0)
            {
                // INSERT OR IGNORE：name 上有唯一索引时，重复预设不会因唯一约束失败
                for (int i = 0; i < Preset.Length; i++) db.Exec("INSERT OR IGNORE INTO refund_reasons(name, sort_no, disabled, create_time) VALUES(?, ?, 0, ?)", Preset[i], i + 1, Biz.Now());
            }
            // The flag is set even when nothing was inserted, so a table that already had rows is
            // never seeded later.
            Biz.SetCfg(ctx, SeedFlag, "1");
        }
    }
}
