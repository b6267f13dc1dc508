/*
 * Exposes three data-maintenance actions: clearing business records, clearing everything, and
 * loading demo data. Each is guarded the same way: the BACK_SETTING_BACKUP permission, then
 * ApiServer.RequireSensitive, then the DemoService call on the shared database. The audit entry
 * naming the operator is written only after the DemoService call returns, so an action that throws
 * leaves no audit record.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    internal static class DataHandlers
    {

        internal static ApiResponse CleanBusiness(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
            // The list of affected tables returned by DemoService is passed back to the caller as
            // tables.
            var tables = DemoService.CleanBusiness(ctx.Db.Db());
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "data.clean_business", null,
                "清理营业数据（保留菜品/桌台/会员档案与会员余额积分；流水清空，桌台复位，沽清恢复）");
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["tables"] = tables });
        }

        internal static ApiResponse ResetAll(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
            // Nothing from the reset is returned; the reply only confirms ok.
            DemoService.ResetAll(ctx.Db.Db());
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "data.reset_all", null,
                "全部数据清空（恢复刚安装状态；账号 admin/cashier/waiter，默认密码 123456）");
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        internal static ApiResponse LoadDemo(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
            // Statistics from the demo load are returned to the caller as stats.
            JObject stats = DemoService.LoadDemo(ctx.Db.Db());
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "data.load_demo", null,
                "加载餐饮演示数据（菜品/桌台/会员/近 10 天营业流水）");
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["stats"] = stats });
        }
    }
}
