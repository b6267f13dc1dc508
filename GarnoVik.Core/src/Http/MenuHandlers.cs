/*
 * Backs the HTTP endpoints for menu administration: categories and their order, dishes, sold-out
 * flags, cup-label and kitchen-ticket print settings, time periods, option groups and the rendered
 * menu. Every handler first calls ApiServer.RequireLogin for reads or ApiServer.RequirePerm for
 * writes, before it reads the request or touches data. It then pulls ids and flags from the path,
 * query or JSON body and passes them to MenuService, OptionService or Biz. The service result is
 * wrapped in ApiResponse.Ok. Several write handlers also record an audit entry through Biz.Log,
 * with the operator taken from ApiServer.OperatorOf.
 */
using System;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    internal static class MenuHandlers
    {
        // ===================== 分类 =====================

        internal static ApiResponse CategoryList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            // Either query key turns on disabled categories, and only the exact value "1" counts.
            // So "all=1" or "includeDisabled=1" gives true, while "all=true" or a missing key
            // gives false.
            bool includeDisabled = req.QueryParam("all") == "1" || req.QueryParam("includeDisabled") == "1";
            return ApiResponse.Ok(MenuService.Categories(ctx.Db.Db(), includeDisabled));
        }

        internal static ApiResponse CategorySave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            return ApiResponse.Ok(MenuService.SaveCategory(req, ctx));
        }

        internal static ApiResponse CategoryDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });

            long id;
            // A non-numeric, zero or negative path id is rejected with BadRequest before
            // DeleteCategory runs. For example, "abc" fails TryParse and "0" fails the id <= 0
            // check.
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0) throw ApiException.BadRequest("分类 id 非法");
            MenuService.DeleteCategory(req, ctx, id);
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        // ===================== 排序 =====================

        /// <summary>按 body.ids 给出的顺序重排分类。</summary>
        internal static ApiResponse CategorySort(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            // A missing "ids" or one that is not a JSON array becomes an empty array, so ApplySort
            // always gets a non-null list. The count it returns is both logged (for example "3 个")
            // and returned as "moved".
            JArray ids = req.Body["ids"] as JArray ?? new JArray();
            int moved = GarnoVik.Core.Domain.Biz.ApplySort(ctx.Db.Db(), "categories", ids);
            GarnoVik.Core.Domain.Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "category.sort", "", moved + " 个");
            return ApiResponse.Ok(new JObject { ["moved"] = moved });
        }

        internal static ApiResponse DishSort(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            JArray ids = req.Body["ids"] as JArray ?? new JArray();
            // Same flow as CategorySort, but against the "dishes" table and logged as "dish.sort".
            int moved = GarnoVik.Core.Domain.Biz.ApplySort(ctx.Db.Db(), "dishes", ids);
            GarnoVik.Core.Domain.Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "dish.sort", "", moved + " 个");
            return ApiResponse.Ok(new JObject { ["moved"] = moved });
        }

        // ===================== 菜品 =====================

        internal static ApiResponse DishList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(MenuService.Dishes(ctx, req));
        }

        internal static ApiResponse DishGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            long id;
            // The id may come from the path or, failing that, from the "id" query key. If both
            // fail to parse, TryParse leaves id at 0 and DishDetail is called with 0. A null
            // result is turned into NotFound.
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0) long.TryParse(req.QueryParam("id"), out id);

            JObject d = MenuService.DishDetail(ctx.Db.Db(), id);
            if (d == null) throw ApiException.NotFound("菜品不存在");
            return ApiResponse.Ok(d);
        }

        internal static ApiResponse DishSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            return ApiResponse.Ok(MenuService.SaveDish(req, ctx));
        }

        internal static ApiResponse DishDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });

            long id;
            // The parse result is not checked here. A failed parse leaves id at 0, which is passed
            // to DeleteDish as is and echoed in the response.
            long.TryParse(req.PathParam("id"), out id);
            MenuService.DeleteDish(req, ctx, id);
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        /// <summary>菜品估清标记。</summary>
        internal static ApiResponse SoldOut(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "POS_SOLDOUT" });
            return ApiResponse.Ok(MenuService.SoldOut(req, ctx));
        }

        // ===================== 出杯贴 / 单道出票 =====================

        /// <summary>出杯贴设置保存：dishIds 为空=整分类（categoryId）。</summary>
        internal static ApiResponse DishPrintLabel(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            // An empty or missing "dishIds" means the setting applies to the whole category given
            // by categoryId.
            JArray ids = req.Body["dishIds"] as JArray ?? new JArray();
            long categoryId = GarnoVik.Core.Domain.Biz.L(req, "categoryId", 0);
            // Omitting "print" defaults to true, so a request without it switches labels on.
            bool on = GarnoVik.Core.Domain.Biz.B(req, "print", true);
            JObject r = MenuService.SetPrintLabel(ctx.Db.Db(), ids, categoryId, on);
            // The log target is "N 道" when dish ids were sent and "分类 {categoryId}" otherwise. The
            // detail reads 出杯贴 or 不出杯贴 from the flag.
            GarnoVik.Core.Domain.Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "dish.print-label", ids.Count > 0 ? ids.Count + " 道" : "分类 " + categoryId, on ? "出杯贴" : "不出杯贴");
            return ApiResponse.Ok(r);
        }

        /// <summary>单道出票设置保存：dishIds 为空=整分类（categoryId）。printMode 空=跟随分类。</summary>
        internal static ApiResponse DishKitchenPrint(ApiRequest req, ApiContext ctx)
        {
            // Kitchen-ticket settings need BACK_PRINT rather than the BACK_DISH permission used by
            // the other dish writes.
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_PRINT" });
            JArray ids = req.Body["dishIds"] as JArray ?? new JArray();
            long categoryId = GarnoVik.Core.Domain.Biz.L(req, "categoryId", 0);
            // An empty printMode means the dish follows its category. printPrinter defaults to 0
            // when it is not sent.
            string mode = GarnoVik.Core.Domain.Biz.S(req, "printMode", "");
            long printer = GarnoVik.Core.Domain.Biz.L(req, "printPrinter", 0);
            JObject r = MenuService.SetKitchenPrint(ctx.Db.Db(), ids, categoryId, mode, printer);
            // When mode is empty, the log detail shows "跟分类" in place of the mode.
            GarnoVik.Core.Domain.Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "dish.kitchen-print", ids.Count > 0 ? ids.Count + " 道" : "分类 " + categoryId, "出票 " + (mode.Length > 0 ? mode : "跟分类"));
            return ApiResponse.Ok(r);
        }

        // ===================== 时段分类 =====================

        internal static ApiResponse PeriodList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(MenuService.Periods(ctx.Db.Db()));
        }

        internal static ApiResponse PeriodSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            return ApiResponse.Ok(MenuService.SavePeriod(req, ctx));
        }

        internal static ApiResponse PeriodDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            long id;
            // As in DishDelete, a failed parse leaves id at 0, and that value goes to DeletePeriod
            // and into the response.
            long.TryParse(req.PathParam("id"), out id);
            MenuService.DeletePeriod(ctx, id);
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        // ===================== 选项组 =====================

        internal static ApiResponse OptionGroupList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(OptionService.Groups(ctx.Db.Db()));
        }

        /// <summary>保存组。body { id?:0, name, kind, multi?, sortNo?, disabled?, items?:[{...}] }。</summary>
        internal static ApiResponse OptionGroupSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            long id = GarnoVik.Core.Domain.Biz.L(req, "id", 0);
            string name = GarnoVik.Core.Domain.Biz.S(req, "name").Trim();
            // kind defaults to "cook" and is normalized before anything else uses it. The default
            // for multi, the saved row and the log text all see the normalized value.
            string kind = OptionService.NormalizeKind(GarnoVik.Core.Domain.Biz.S(req, "kind", "cook"));
            // 传了 multi 就按传的；没传=按该类型默认
            bool multi = req.Body["multi"] != null
                ? GarnoVik.Core.Domain.Biz.B(req, "multi", false)
                : OptionService.KindDefaultMulti(kind);
            int sortNo = (int)GarnoVik.Core.Domain.Biz.L(req, "sortNo", 0);
            bool disabled = GarnoVik.Core.Domain.Biz.B(req, "disabled", false);
            // Unlike the ids arrays elsewhere, items stays null when it is absent or not an array.
            // SaveGroup receives that null, not an empty list.
            JArray items = req.Body["items"] as JArray;

            JObject r = OptionService.SaveGroup(ctx, id, name, kind, multi, sortNo, disabled, items);
            // id > 0 is logged as "option.save" and id 0 as "option.add". The detail joins the
            // kind's display name and the single/multi rule name with "·".
            GarnoVik.Core.Domain.Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), id > 0 ? "option.save" : "option.add", name,
                OptionService.KindName(kind) + "·" + OptionService.RuleName(multi));
            return ApiResponse.Ok(r);
        }

        /// <summary>复制一份选项组。body { id, name? }。</summary>
        internal static ApiResponse OptionGroupCopy(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            long id = GarnoVik.Core.Domain.Biz.L(req, "id", 0);
            if (id <= 0) throw ApiException.BadRequest("组 id 非法");
            // The new name is optional and defaults to "". The log then takes the name from the
            // returned copy, so it records whatever name CopyGroup set.
            JObject r = OptionService.CopyGroup(ctx.Db.Db(), id, GarnoVik.Core.Domain.Biz.S(req, "name", ""));
            GarnoVik.Core.Domain.Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "option.copy", id.ToString(), GarnoVik.Core.Domain.Biz.JStr(r, "name", ""));
            return ApiResponse.Ok(r);
        }

        /// <summary>删除前的影响快照，删除确认弹框用。</summary>
        internal static ApiResponse OptionGroupImpact(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            // This read only needs a login, and the id is passed on without a positivity check.
            long id = GarnoVik.Core.Domain.Biz.L(req, "id", 0);
            return ApiResponse.Ok(OptionService.Impact(ctx.Db.Db(), id));
        }

        internal static ApiResponse OptionGroupDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            long id;
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0) throw ApiException.BadRequest("组 id 非法");
            OptionService.DeleteGroup(ctx, id);
            GarnoVik.Core.Domain.Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "option.delete", id.ToString(), "");
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        /// <summary>把组绑到菜品上，bind=false 解绑。body { groupIds:[], dishIds?:[], categoryId?, all?, bind? }。</summary>
        internal static ApiResponse OptionBind(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_DISH" });
            // groupIds and dishIds are null when they are missing or not arrays. Which dishes are
            // affected is then decided by OptionService.Bind from dishIds, categoryId and all.
            JArray groupIds = req.Body["groupIds"] as JArray;
            JArray dishIds = req.Body["dishIds"] as JArray;
            long categoryId = GarnoVik.Core.Domain.Biz.L(req, "categoryId", 0);
            bool all = GarnoVik.Core.Domain.Biz.B(req, "all", false);
            // bind defaults to true, so only an explicit false unbinds.
            bool bind = GarnoVik.Core.Domain.Biz.B(req, "bind", true);
            JObject r = OptionService.Bind(ctx, groupIds, dishIds, categoryId, all, bind);
            // If the result has no "changed" key, the null-conditional yields null. The
            // concatenation then logs just " 道".
            GarnoVik.Core.Domain.Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), bind ? "option.bind" : "option.unbind", "批量", r["changed"]?.ToString() + " 道");
            return ApiResponse.Ok(r);
        }

        /// <summary>某菜绑的选项组（dishId）。</summary>
        internal static ApiResponse DishOptionGroups(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            long dishId = GarnoVik.Core.Domain.Biz.L(req, "dishId", 0);
            // dishId is read through Biz.L first. When that gives 0 or less, it falls back to the
            // "dishId" query parameter through QLong.
            if (dishId <= 0) dishId = GarnoVik.Core.Domain.Biz.QLong(req, "dishId");
            return ApiResponse.Ok(OptionService.DishGroups(ctx.Db.Db(), dishId));
        }

        // ===================== 前端渲染菜单 =====================

        /// <summary>渲染用菜单：member=1 按会员，sellable=0 含不可售。</summary>
        internal static ApiResponse Menu(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            // member is on only for the exact value "1".
            bool member = req.QueryParam("member") == "1";
            // sellable is off only for the exact value "0". A missing parameter therefore renders
            // sellable items only.
            bool sellable = req.QueryParam("sellable") != "0";
            return ApiResponse.Ok(MenuService.Menu(ctx, member, sellable));
        }
    }
}
