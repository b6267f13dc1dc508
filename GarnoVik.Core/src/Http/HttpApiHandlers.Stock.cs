/*
 * Thin HTTP handlers for stock management that check access, delegate all work to StockService and
 * wrap its result in ApiResponse.Ok. The read endpoints (material list, flow, warning) require
 * only a login. Every change, stock movement and cost recalculation requires the BACK_STOCK
 * permission.
 */
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    /// <summary>stock.* handlers：原料 / 出入库 / 盘点 / 流水 / 预警 / 配方成本。</summary>
    internal static class StockHandlers
    {
        internal static ApiResponse MaterialList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            // Read calls pass (ctx, req) while the write calls pass (req, ctx), so check the
            // argument order when editing these.
            return ApiResponse.Ok(StockService.Materials(ctx, req));
        }

        internal static ApiResponse MaterialSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK");
            return ApiResponse.Ok(StockService.SaveMaterial(req, ctx));
        }

        internal static ApiResponse MaterialDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK");
            long id;
            // The id comes from the URL path and must parse as a positive long. "abc", "0" and
            // "-5" are all rejected before StockService is called, and the response echoes the id.
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0) throw ApiException.BadRequest("原料 id 非法");
            StockService.DeleteMaterial(ctx, id);
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        internal static ApiResponse StockIn(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK");
            return ApiResponse.Ok(StockService.StockIn(req, ctx));
        }

        internal static ApiResponse StockOut(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK");
            return ApiResponse.Ok(StockService.StockOut(req, ctx));
        }

        internal static ApiResponse StockCheck(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK");
            return ApiResponse.Ok(StockService.StockCheck(req, ctx));
        }

        internal static ApiResponse Flow(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(StockService.Flow(ctx, req));
        }

        internal static ApiResponse Warning(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(StockService.Warning(ctx));
        }

        /// <summary>POST recalc-cost + body dishId — 按配方算指定菜品成本。</summary>
        internal static ApiResponse RecalcCost(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK");
            // dishId is read from the body with a default of 0L and passed as is to
            // StockService.RecalcCost. This handler does not range-check it.
            long dishId = Biz.L(req, "dishId", 0L);
            return ApiResponse.Ok(StockService.RecalcCost(ctx, dishId));
        }

        internal static ApiResponse RecalcAllCost(ApiRequest req, ApiContext ctx)
        {
            // Recalculates every dish's cost in one call, under the same BACK_STOCK permission as
            // the single-dish version.
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK");
            return ApiResponse.Ok(StockService.RecalcAllCost(ctx));
        }
    }
}
