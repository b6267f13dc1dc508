/*
 * Thin pickup-calling endpoints: each handler passes the whole request and context to the matching
 * PickupService method and wraps the result in ApiResponse.Ok. This file applies no login or
 * permission check itself.
 */
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Http;
using GarnoVik.Core.Domain;
using GarnoVik.Core.Db;

namespace GarnoVik.Core.Http
{
    /// <summary>叫号（取餐）业务端点（对齐 Java PickupDispatcher）</summary>
    internal static class PickupHandlers
    {
        /// <summary>GET /api/pickup/state —— 当前取餐号盘面</summary>
        internal static ApiResponse State(ApiRequest req, ApiContext ctx)
        {
            // The full request is passed on, so PickupService reads any query or body fields
            // itself.
            return ApiResponse.Ok(PickupService.State(ctx, req));
        }

        /// <summary>POST /api/pickup/ready —— 出餐出号</summary>
        internal static ApiResponse Ready(ApiRequest req, ApiContext ctx)
        {
            return ApiResponse.Ok(PickupService.Ready(ctx, req));
        }

        /// <summary>POST /api/pickup/back —— 退餐归位</summary>
        internal static ApiResponse Back(ApiRequest req, ApiContext ctx)
        {
            return ApiResponse.Ok(PickupService.Back(ctx, req));
        }

        /// <summary>POST /api/pickup/recall —— 号屏「催叫」：重新呼出已出号</summary>
        internal static ApiResponse Recall(ApiRequest req, ApiContext ctx)
        {
            return ApiResponse.Ok(PickupService.Recall(ctx, req));
        }

        /// <summary>GET /api/pickup/call-state?since=N —— 顾客号屏叫号推送</summary>
        internal static ApiResponse CallState(ApiRequest req, ApiContext ctx)
        {
            // The since query value is not read here; PickupService takes it from req.
            return ApiResponse.Ok(PickupService.CallState(ctx, req));
        }
    }
}
