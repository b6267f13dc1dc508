/*
 * Report endpoints that each check access and delegate to ReportService, which reads its own
 * filters (from, to, page, size and others) from the request. Overview needs only a login, the
 * other report queries need BACK_REPORT, and Export needs BACK_REPORT_EXPORT. Export returns the
 * CSV as text inside a JSON object, together with a suggested file name.
 */
using System;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Http;
using GarnoVik.Core.Domain;
using GarnoVik.Core.Db;

namespace GarnoVik.Core.Http
{
    /// <summary>统计报表 + 导出（对齐 Java BackDataController 报表组）</summary>
    internal static class ReportHandlers
    {
        /// <summary>GET /api/report/overview</summary>
        internal static ApiResponse Overview(ApiRequest req, ApiContext ctx)
        {
            // Unlike the other reports, the overview needs only a login.
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(ReportService.Overview(ctx, req));
        }

        /// <summary>GET /api/report/sales?from&amp;to&amp;page&amp;size</summary>
        internal static ApiResponse Sales(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            return ApiResponse.Ok(ReportService.Sales(ctx, req));
        }

        /// <summary>GET /api/report/dishes?from&amp;to&amp;groupBy=name|category|parent</summary>
        internal static ApiResponse Dishes(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            // groupBy is not checked here; ReportService.Dishes reads it from req.
            return ApiResponse.Ok(ReportService.Dishes(ctx, req));
        }

        /// <summary>GET /api/report/hourly?from&amp;to&amp;modes</summary>
        internal static ApiResponse Hourly(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            return ApiResponse.Ok(ReportService.Hourly(ctx, req));
        }

        /// <summary>GET /api/report/pay-methods?from&amp;to&amp;page&amp;size</summary>
        internal static ApiResponse PayMethods(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            return ApiResponse.Ok(ReportService.PayMethods(ctx, req));
        }

        /// <summary>GET /api/report/member-consume?from&amp;to&amp;keyword&amp;page&amp;size</summary>
        internal static ApiResponse MemberConsume(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            return ApiResponse.Ok(ReportService.MemberConsume(ctx, req));
        }

        /// <summary>GET /api/report/refunds?from&amp;to&amp;page&amp;size —— 退菜统计</summary>
        internal static ApiResponse Refunds(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            return ApiResponse.Ok(ReportService.Refunds(ctx, req));
        }

        /// <summary>取消明细。GET /api/report/cancels?from&amp;to&amp;orderKind&amp;keyword&amp;page&amp;size</summary>
        internal static ApiResponse Cancels(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            // The cancel-detail endpoint maps to ReportService.CancelItems.
            return ApiResponse.Ok(ReportService.CancelItems(ctx, req));
        }

        /// <summary>GET /api/report/cancel-stats?from&amp;to&amp;orderKind&amp;period&amp;limit —— 取消统计</summary>
        internal static ApiResponse CancelStats(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            return ApiResponse.Ok(ReportService.CancelStats(ctx, req));
        }

        /// <summary>GET /api/report/staff?from&amp;to&amp;keyword&amp;page&amp;size</summary>
        internal static ApiResponse Staff(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            return ApiResponse.Ok(ReportService.Staff(ctx, req));
        }

        /// <summary>GET /api/report/export?type=sales|dishes|hourly|pay|staff|refunds&amp;from&amp;to</summary>
        internal static ApiResponse Export(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT_EXPORT");
            // type is used here only to build the file name; ExportCsv reads it again from req. A
            // missing type gives "sales".
            string type = (req.QueryParam("type") ?? "sales").Trim();
            string csv = ReportService.ExportCsv(ctx, req);
            JObject o = new JObject();
            // For type=dishes the name is "report_dishes_" + Biz.Today() + ".csv"; an empty type
            // leaves a double underscore.
            o["filename"] = "report_" + type + "_" + Biz.Today() + ".csv";
            // The CSV text travels as a JSON string, so the client has to save it as a file
            // itself.
            o["content"] = csv;
            return ApiResponse.Ok(o);
        }
    }
}
