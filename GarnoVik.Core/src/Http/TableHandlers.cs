/*
 * HTTP entry points for areas, tables, table operations, QR codes, posters and service calls.
 * Every handler runs its login or permission check before it reads the request or touches the
 * database. It then delegates the work to TableService, or to Biz for sorting, and wraps the
 * result with ApiResponse.Ok.
 */
using System;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    // -------------------------------------------------------------
    // 桌台 / 区域 / 呼叫 的 REST 处理器（底层见 Domain/TableService.cs）
    //
    // 权限：
    //   区域/桌台 增改删/排序         → BACK_TABLE（后台）
    //   清台                         → POS_VOID  （收银）
    //   开台/转台/并台/拆台          → POS_OPEN  （收银）
    //   呼叫 创建 / 列表             → 任意已登录角色
    //   呼叫 处理                    → POS_CALL
    //   小票二维码 / 桌台海报        → BACK_TABLE
    //
    // 约定：鉴权、调 Domain.TableService、组 ApiResponse.Ok。
    // -------------------------------------------------------------
    internal static class TableHandlers
    {
        // ---------------- 区域 ----------------
        // 区域浏览对任意已登录角色开放；写操作仍要 BACK_TABLE。
        internal static ApiResponse AreaList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            // Only the exact string 1 turns the flag on; true, yes or a missing parameter all pass
            // false.
            bool all = "1".Equals(req.QueryParam("all"));     // 后台管理可传 all=1 含禁用
            return ApiResponse.Ok(TableService.Areas(ctx.Db.Db(), all));
        }

        internal static ApiResponse AreaSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_TABLE");
            // SaveArea receives the whole request and context; this handler reads no fields
            // itself.
            return ApiResponse.Ok(TableService.SaveArea(req, ctx));
        }

        internal static ApiResponse AreaDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_TABLE");
            long id;
            // Missing, non-numeric, zero or negative ids such as abc, 0 or -3 are rejected with a
            // bad request before the service is called.
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0) throw ApiException.BadRequest("区域 id 非法");
            TableService.DeleteArea(req, ctx, id);
            // The response only echoes the id that was passed to DeleteArea.
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        internal static ApiResponse AreaSort(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_TABLE");
            // A missing or non-array ids field becomes an empty array instead of an error.
            JArray ids = req.Body["ids"] as JArray ?? new JArray();
            // Sorting goes through Biz.ApplySort with the areas table name rather than through
            // TableService.
            int moved = Biz.ApplySort(ctx.Db.Db(), "areas", ids);
            // The count that ApplySort returns is what gets logged and returned.
            Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "area.sort", "", moved + " 个");
            return ApiResponse.Ok(new JObject { ["moved"] = moved });
        }

        // ---------------- 桌台 ----------------
        // 桌台浏览对任意已登录角色开放（点单/收银都要用桌台状态）。
        internal static ApiResponse TableList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(TableService.Tables(ctx, req));
        }

        internal static ApiResponse TableSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_TABLE");
            return ApiResponse.Ok(TableService.SaveTable(req, ctx));
        }

        internal static ApiResponse TableBatch(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_TABLE");
            // As with TableSave, all body handling happens inside TableService; this handler adds
            // only the permission check.
            return ApiResponse.Ok(TableService.BatchTables(req, ctx));
        }

        internal static ApiResponse TableDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_TABLE");
            long id;
            // Same id rule as AreaDelete: only positive whole numbers reach DeleteTable.
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0) throw ApiException.BadRequest("桌台 id 非法");
            TableService.DeleteTable(req, ctx, id);
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        // ---------------- 开台 / 转台 / 并台 / 拆台 / 清台 ----------------
        internal static ApiResponse Open(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            // The fixed source tag pos is passed along with the request.
            return ApiResponse.Ok(TableService.Open(req, ctx, "pos"));
        }

        internal static ApiResponse Transfer(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            return ApiResponse.Ok(TableService.Transfer(req, ctx));
        }

        internal static ApiResponse Merge(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            return ApiResponse.Ok(TableService.Merge(req, ctx));
        }

        internal static ApiResponse Split(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            return ApiResponse.Ok(TableService.Split(req, ctx));
        }

        internal static ApiResponse Clear(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_VOID");
            return ApiResponse.Ok(TableService.Clear(req, ctx));
        }

        // ---------------- 小票二维码 / 海报 ----------------
        internal static ApiResponse Qr(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_TABLE");
            // Returns whatever QrCode produces, wrapped unchanged in the success envelope.
            return ApiResponse.Ok(TableService.QrCode(req, ctx));
        }

        internal static ApiResponse Poster(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_TABLE");
            // The PNG bytes are returned as a data URL string inside the JSON rather than as a
            // binary body, so base64 grows their size by about a third.
            byte[] png = TableService.Poster(req, ctx);
            return ApiResponse.Ok(new JObject
            {
                ["png"] = "data:image/png;base64," + Convert.ToBase64String(png)
            });
        }

        // ---------------- 呼叫 ----------------
        // 呼叫：任意已登录角色可创建与查看；处理呼叫要 POS_CALL。
        internal static ApiResponse Call(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            // The kind value comes from Biz.S, with service passed as the fallback argument.
            return ApiResponse.Ok(TableService.Call(req, ctx, Biz.S(req, "kind", "service")));
        }

        internal static ApiResponse CallList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(TableService.Calls(ctx, req));
        }

        internal static ApiResponse CallHandle(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_CALL");
            return ApiResponse.Ok(TableService.HandleCall(req, ctx));
        }
    }
}
