/*
 * Maps the checkout and shift endpoints onto CheckoutService, ShiftService and PrintService. Each
 * handler first checks access through ApiServer and then wraps the service result in
 * ApiResponse.Ok. Settling, paying, refunding, reprinting and opening or closing a shift need a
 * named permission code. Viewing the current shift, listing shifts and reading a shift report only
 * need a logged-in session. Exceptions from the checks or the services are not caught here.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    internal static class CheckoutHandlers
    {
        // 结账
        internal static ApiResponse Preview(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_SETTLE");
            return ApiResponse.Ok(CheckoutService.Preview(ctx, req));
        }

        internal static ApiResponse Pay(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_SETTLE");
            return ApiResponse.Ok(CheckoutService.Pay(ctx, req));
        }

        internal static ApiResponse Refund(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_SETTLE");
            return ApiResponse.Ok(CheckoutService.Refund(ctx, req));
        }

        internal static ApiResponse Reprint(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_REPRINT");
            return ApiResponse.Ok(CheckoutService.Reprint(ctx, req));
        }

        // 班次
        internal static ApiResponse ShiftCurrent(ApiRequest req, ApiContext ctx)
        {
            // Only a login is required here, unlike ShiftOpen and ShiftClose, which need
            // POS_SHIFT.
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(ShiftService.Current(ctx));
        }

        internal static ApiResponse ShiftOpen(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_SHIFT");
            return ApiResponse.Ok(ShiftService.Open(req, ctx));
        }

        internal static ApiResponse ShiftClose(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_SHIFT");
            return ApiResponse.Ok(ShiftService.Close(req, ctx));
        }

        internal static ApiResponse ShiftReport(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            // A missing shiftNo reaches ShiftService.Report as an empty string rather than being
            // rejected; what an empty number selects is decided there.
            string shiftNo = req.QueryParam("shiftNo") ?? "";
            return ApiResponse.Ok(ShiftService.Report(ctx, shiftNo));
        }

        internal static ApiResponse ShiftList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(ShiftService.List(ctx, req));
        }

        internal static ApiResponse ShiftReprint(ApiRequest req, ApiContext ctx)
        {
            // Two permission codes are passed to the check. An empty shiftNo is rejected before
            // anything is queued for printing, unlike ShiftReport.
            ApiServer.RequirePerm(req, ctx, "POS_REPRINT", "BACK_PRINT");
            string shiftNo = Biz.S(req, "shiftNo");
            if (shiftNo.Length == 0) throw ApiException.BadRequest("请指定班次号");
            return ApiResponse.Ok(PrintService.EnqueueShift(ctx, shiftNo));
        }
    }
}
