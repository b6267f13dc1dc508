/*
 * Exposes the order endpoints as static handlers that each run an ApiServer access check on the
 * request and context first, then hand the request to the matching OrderService method and wrap
 * its result in ApiResponse.Ok. Handlers that change orders also pass the operator resolved by
 * ApiServer.OperatorOf.
 */
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    /// <summary>订单 + 作废相关 HTTP 接口</summary>
    internal static class OrderHandlers
    {
        /// <summary>
        /// Passes the fixed string "pos" to OrderService.Create and, unlike the other
        /// order-changing handlers, no operator.
        /// </summary>
        internal static ApiResponse Create(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_ORDER");
            return ApiResponse.Ok(OrderService.Create(ctx, req, "pos"));
        }

        internal static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            // Read-only handlers require only a login, not a permission code.
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(OrderService.List(ctx, req));
        }

        internal static ApiResponse Detail(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            string orderNo = Biz.S(req, "orderNo");
            // The body field wins and the query string is the fallback, so a body orderNo of ""
            // with ?orderNo=A1 yields "A1". If neither is present, an empty string is passed on
            // rather than null.
            if (string.IsNullOrEmpty(orderNo)) orderNo = req.QueryParam("orderNo") ?? "";
            return ApiResponse.Ok(OrderService.Detail(ctx, orderNo));
        }

        internal static ApiResponse SetStatus(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_ORDER");
            return ApiResponse.Ok(OrderService.SetStatus(ctx, req, ApiServer.OperatorOf(req, ctx)));
        }

        internal static ApiResponse CancelItem(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_ORDER");
            return ApiResponse.Ok(OrderService.CancelItem(ctx, req, ApiServer.OperatorOf(req, ctx)));
        }

        internal static ApiResponse Void(ApiRequest req, ApiContext ctx)
        {
            // The only handler gated by "POS_VOID" instead of "POS_ORDER".
            ApiServer.RequirePerm(req, ctx, "POS_VOID");
            return ApiResponse.Ok(OrderService.Void(ctx, req, ApiServer.OperatorOf(req, ctx)));
        }

        internal static ApiResponse SetOrderType(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_ORDER");
            return ApiResponse.Ok(OrderService.SetOrderType(ctx, req, ApiServer.OperatorOf(req, ctx)));
        }

        internal static ApiResponse Remind(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_ORDER");
            return ApiResponse.Ok(OrderService.Remind(ctx, req, ApiServer.OperatorOf(req, ctx)));
        }
    }
}
