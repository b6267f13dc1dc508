/*
 * HTTP endpoints for printers, print rules, print jobs, test prints, cup-sticker and receipt
 * settings, and the cash drawer. Most handlers check a login or a permission code and then
 * delegate to PrintService. The cup-sticker handlers keep a JSON object under the config key
 * cup_sticker: each save merges only the body keys present into the stored object and writes it
 * back. The receipt switch is kept under auto_print_checkout as "1" or "0", and any value other
 * than "0" reads as on.
 */
using System;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Http;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    /// <summary>打印 / 小票 / 打印机 / 规则 / 失败标记（对齐 Java Print* Controller）</summary>
    internal static class PrintHandlers
    {
        /// <summary>POST/GET /api/print/printers</summary>
        internal static ApiResponse PrinterList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);               // 工作台配置下拉需拉，登录即可
            return ApiResponse.Ok(PrintService.Printers(ctx));
        }

        /// <summary>POST /api/print/printer/save</summary>
        internal static ApiResponse PrinterSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_PRINT");
            return ApiResponse.Ok(PrintService.SavePrinter(req, ctx));
        }

        /// <summary>POST /api/print/printer/delete/{id}</summary>
        internal static ApiResponse PrinterDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_PRINT");
            long id;
            // A missing or non-numeric id fails TryParse; zero and negative ids are also rejected
            // before DeletePrinter runs.
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0)
                throw ApiException.BadRequest("打印机 id 非法");
            PrintService.DeletePrinter(ctx, id);
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        /// <summary>POST/GET /api/print/rules</summary>
        internal static ApiResponse RuleList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(PrintService.Rules(ctx));
        }

        /// <summary>POST /api/print/rule/save</summary>
        internal static ApiResponse RuleSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_PRINT");
            return ApiResponse.Ok(PrintService.SaveRule(req, ctx));
        }

        /// <summary>POST /api/print/enqueue（收银重打单 / 后台统一补打）</summary>
        internal static ApiResponse Enqueue(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_REPRINT", "BACK_PRINT");
            string no = Biz.S(req, "orderNo");
            // kind defaults to "order" when the body omits it.
            string kind = Biz.S(req, "kind", "order");
            // The comparison is ordinal and case-sensitive, so "Checkout" does not add cup
            // stickers.
            bool attachCup = "checkout".Equals(kind);   // 收银重打：重打结账单自动补出杯贴
            return ApiResponse.Ok(PrintService.EnqueueOrder(ctx, no, kind, attachCup));
        }

        /// <summary>打印任务列表。GET/POST /api/print/jobs?from&amp;to&amp;status&amp;type&amp;page&amp;size</summary>
        internal static ApiResponse JobList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);               // 报表查询：登录即可
            return ApiResponse.Ok(PrintService.Jobs(ctx, req));
        }

        /// <summary>打印任务出错列表。GET /api/print/failures?limit=30</summary>
        internal static ApiResponse Failures(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(PrintService.Failures(ctx, req));
        }

        /// <summary>收起打印报错横幅。POST /api/print/failures/dismiss</summary>
        internal static ApiResponse DismissFailures(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(PrintService.DismissFailures(ctx, req));
        }

        /// <summary>GET /api/print/job/{id}/content（内容只读预览）</summary>
        internal static ApiResponse JobContent(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            long id;
            // Same id rule as PrinterDelete: the value must parse and be greater than zero.
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0) throw ApiException.BadRequest("任务 id 非法");
            return ApiResponse.Ok(PrintService.JobContent(ctx, id));
        }

        /// <summary>POST /api/print/retry/{id}</summary>
        internal static ApiResponse Retry(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_REPRINT", "BACK_PRINT");
            return ApiResponse.Ok(PrintService.Retry(ctx, req));
        }

        /// <summary>POST /api/print/flush（补打全部失败任务）</summary>
        internal static ApiResponse Flush(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_REPRINT", "BACK_PRINT");
            return ApiResponse.Ok(PrintService.Flush(ctx));
        }
        /// <summary>清理历史打印任务</summary>
        internal static ApiResponse CleanJobs(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(PrintService.CleanJobs(ctx, req));
        }

        /// <summary>POST /api/print/test（打印测试页）</summary>
        internal static ApiResponse Test(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE", "BACK_PRINT");
            return ApiResponse.Ok(PrintService.TestPrint(ctx, req));
        }

        /// <summary>POST /api/print/test-label（标签机自检）</summary>
        internal static ApiResponse TestLabel(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE", "BACK_PRINT");
            return ApiResponse.Ok(PrintService.TestPrintLabel(ctx, req));
        }

        /// <summary>POST /api/print/cup（杯贴标签补打）</summary>
        internal static ApiResponse Cup(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_REPRINT", "BACK_PRINT");
            string no = Biz.S(req, "orderNo");
            // An empty order number is rejected here, before any sticker job is queued.
            if (no.Length == 0) throw ApiException.BadRequest("请提供订单号");
            return ApiResponse.Ok(PrintService.EnqueueCupStickers(ctx, no));
        }

        /// <summary>杯贴开关/模板自定义 —— POST /api/print/cup-config</summary>
        internal static ApiResponse CupConfig(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE", "BACK_PRINT");
            // When enabled is missing or null, saving turns cup stickers on.
            bool enabled = BodyOn(req, "enabled", true);
            JObject cfg = new JObject();
            // The stored config is loaded first so keys that the body omits keep their old values.
            string old = ApiServer.ConfigGet(ctx, "cup_sticker", "");
            if (!string.IsNullOrEmpty(old))
            {
                // Unparsable stored JSON is dropped and replaced by an empty object, losing every
                // old key.
                try { cfg = JObject.Parse(old); } catch (Exception) { cfg = new JObject(); }
            }
            // The switch is stored as the string "1" or "0", not as a JSON boolean.
            cfg["enabled"] = enabled ? "1" : "0";
            // A missing or blank mode becomes "item"; an existing non-blank mode is kept.
            if ((cfg["mode"] == null ? "" : (cfg["mode"].ToString() ?? "").Trim()).Length == 0) cfg["mode"] = "item";
            // body 只回带的键（前端卡片只发 enabled；模板编辑器保存时带 elems）
            CopyNum(req, cfg, "paperW");
            // Values are cut to whole numbers by the long cast, so paperW 40.7 is stored as 40.
            CopyNum(req, cfg, "paperH");
            CopyNum(req, cfg, "gap");
            // Each flag is written as "1" or "0" only when the body carries that key.
            CopyFlag(req, cfg, "showPickup");
            CopyFlag(req, cfg, "showName");
            CopyFlag(req, cfg, "showRemark");
            CopyFlag(req, cfg, "showPrice");
            CopyFlag(req, cfg, "showTime");
            CopyFlag(req, cfg, "showBarcode");
            // elems replaces the stored array as a whole, and only when it is a JSON array; any
            // other type leaves the old elems in place.
            JToken elems = req.Body == null ? null : req.Body["elems"];
            if (elems is JArray) cfg["elems"] = elems;
            // The merged object is written back compactly as a single config string.
            ApiServer.ConfigSet(ctx, "cup_sticker", cfg.ToString(Newtonsoft.Json.Formatting.None));
            // The audit text records only the on/off state, not any template changes.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "print.cup-sticker", "", (enabled ? "开启" : "关闭") + "结账自动出杯贴");
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["enabled"] = enabled });
        }

        /// <summary>
        /// An absent or null key leaves the stored value alone; otherwise the number from
        /// BodyDouble is truncated toward zero.
        /// </summary>
        private static void CopyNum(ApiRequest req, JObject cfg, string key)
        {
            JToken t = req.Body[key];
            if (t == null || t.Type == JTokenType.Null) return;
            cfg[key] = (long)req.BodyDouble(key, 0);
        }

        /// <summary>
        /// Same skip rule as CopyNum; the value is read through Biz.JOn and stored as "1" or "0".
        /// </summary>
        private static void CopyFlag(ApiRequest req, JObject cfg, string key)
        {
            JToken t = req.Body[key];
            if (t == null || t.Type == JTokenType.Null) return;
            cfg[key] = Biz.JOn(req.Body, key) ? "1" : "0";
        }

        /// <summary>
        /// Unlike CopyNum and CopyFlag, this tolerates a null body by returning def.
        /// </summary>
        private static bool BodyOn(ApiRequest req, string key, bool def)
        {
            JToken t = req.Body == null ? null : req.Body[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            return Biz.JOn(req.Body, key);
        }

        /// <summary>GET /api/print/cup-config（杯贴开关读取，登录即可）</summary>
        internal static ApiResponse CupConfigGet(ApiRequest req, ApiContext ctx)
        {
            // Only a login is needed to read the config, so the checkout flow can look up the
            // switch.
            ApiServer.RequireLogin(req, ctx);
            JObject cfg = new JObject();
            string raw = ApiServer.ConfigGet(ctx, "cup_sticker", "");
            if (!string.IsNullOrEmpty(raw))
            {
                // Empty or unparsable stored JSON yields an empty config, which Biz.JOn reads for
                // "enabled".
                try { cfg = JObject.Parse(raw); } catch (Exception) { cfg = new JObject(); }
            }
            return ApiResponse.Ok(new JObject
            {
                ["enabled"] = Biz.JOn(cfg, "enabled"),
                ["config"] = cfg
            });
        }

        /// <summary>POST /api/print/receipt-config —— 「自动打小票」开关</summary>
        internal static ApiResponse ReceiptConfig(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE", "BACK_PRINT");
            // A GET to this endpoint only reads the switch, but the permission check above applies
            // to it as well.
            if ("GET".Equals(req.Method, StringComparison.OrdinalIgnoreCase))
                return ApiResponse.Ok(new JObject { ["enabled"] = ReceiptSwitchOn(ctx) });
            // A POST without enabled turns automatic receipts on.
            bool enabled = req.BodyBool("enabled", true);
            ApiServer.ConfigSet(ctx, "auto_print_checkout", enabled ? "1" : "0");
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "print.receipt-config", "", (enabled ? "开启" : "关闭") + "结账自动打小票");
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["enabled"] = enabled });
        }

        private static bool ReceiptSwitchOn(ApiContext ctx)
        {
            // A missing key defaults to "1". After trimming, only an exact "0" turns the switch
            // off, so " 0 " is off and "false" is on.
            return !"0".Equals((ApiServer.ConfigGet(ctx, "auto_print_checkout", "1") ?? "").Trim());
        }

        /// <summary>POST /api/print/receipt-preview —— 小票模板预览</summary>
        internal static ApiResponse ReceiptPreview(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            return ApiResponse.Ok(PrintService.PreviewReceipt(ctx, req));
        }

        /// <summary>POST /api/print/cup-preview —— 杯贴模板预览</summary>
        internal static ApiResponse CupPreview(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE", "BACK_PRINT");
            return ApiResponse.Ok(PrintService.PreviewCup(ctx, req));
        }

        /// <summary>POST /api/print/drawer —— 手动开钱箱（收银/后台设置页通用）</summary>
        internal static ApiResponse Drawer(ApiRequest req, ApiContext ctx)
        {
            // Opening the drawer is not tied to an order; PrintService.OpenDrawer receives only
            // the context.
            ApiServer.RequirePerm(req, ctx, "POS_SETTLE", "BACK_SETTING_DEVICE");
            return ApiResponse.Ok(PrintService.OpenDrawer(ctx));
        }
    }
}
