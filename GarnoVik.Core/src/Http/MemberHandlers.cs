/*
 * Thin HTTP layer for members, member categories, member rules and coupon definitions: each
 * handler checks access, pulls any path parameter, and passes the request to a MemberService
 * method whose result becomes the response body. Member reads use POS_MEMBER_QUERY, registration
 * POS_MEMBER_ADD, and recharge and balance refund POS_MEMBER_RECHARGE. Profile edits, category
 * changes and point adjustments use BACK_MEMBER, and rule and coupon changes BACK_MEMBER_RULES,
 * while the category, rule and coupon lists need only a login. The delete handlers are the only
 * ones here that validate input themselves.
 */
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    /// <summary>会员管理 — 餐饮端。
    ///   GET  /v1/food/members?keyword=…&level=…&all=1   会员列表
    ///   GET  /v1/food/members/search?key=…              精确搜索
    ///   GET  /v1/food/members/{phone}                   会员详情（按手机号）
    ///   POST /v1/food/members                           快捷注册（POS_MEMBER_ADD）
    ///   POST /v1/food/members/{phone}                   编辑资料
    ///   GET  /v1/food/member-categories                  会员类型列表
    ///   POST /v1/food/member-categories                  新增/修改类型
    ///   POST /v1/food/member-categories/{id}             修改类型
    ///   DELETE /v1/food/member-categories/{id}           删除类型
    ///   GET  /v1/food/member-rules                       规则配置
    ///   POST /v1/food/member-rules                       保存规则
    ///   POST /v1/food/members/{phone}/recharge           充值
    ///   POST /v1/food/members/{phone}/refund             余额退款
    ///   POST /v1/food/members/{phone}/adjust-points      调整积分
    ///   GET  /v1/food/members/{phone}/flow               充值/消费流水
    ///   GET  /v1/food/coupons                             优惠券定义列表
    ///   POST /v1/food/coupons                             新增/修改优惠券定义
    ///   POST /v1/food/coupons/{id}                        修改优惠券定义
    ///   DELETE /v1/food/coupons/{id}                      删除优惠券定义
    /// </summary>
    internal static class MemberHandlers
    {
        internal static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_MEMBER_QUERY");
            // The whole request is passed on so MemberService.List can read its own query
            // parameters.
            return ApiResponse.Ok(MemberService.List(ctx, req));
        }

        internal static ApiResponse Search(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_MEMBER_QUERY");
            return ApiResponse.Ok(MemberService.Search(ctx, req));
        }

        internal static ApiResponse Get(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_MEMBER_QUERY");
            // The path phone is passed unchanged to MemberService.Get.
            string phone = req.PathParam("phone");
            return ApiResponse.Ok(MemberService.Get(ctx, phone));
        }

        internal static ApiResponse Register(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_MEMBER_ADD");
            // Save-style MemberService methods take (req, ctx), while reads and deletes take ctx
            // first, so keep each call's argument order.
            return ApiResponse.Ok(MemberService.Register(req, ctx));
        }

        internal static ApiResponse Update(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER");
            return ApiResponse.Ok(MemberService.Update(req, ctx));
        }

        internal static ApiResponse CategoryList(ApiRequest req, ApiContext ctx)
        {
            // Only a login is required, so POS users without member permissions can still load the
            // category list.
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(MemberService.Categories(ctx));
        }

        internal static ApiResponse CategorySave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER");
            return ApiResponse.Ok(MemberService.SaveCategory(req, ctx));
        }

        internal static ApiResponse CategoryDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER");
            long id;
            // A non-numeric, zero or negative id is rejected before MemberService is called; the
            // reply echoes the id that was deleted.
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0) throw ApiException.BadRequest("等级 id 非法");
            MemberService.DeleteCategory(ctx, id);
            return ApiResponse.Ok(new Newtonsoft.Json.Linq.JObject { ["id"] = id });
        }

        internal static ApiResponse Rules(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(MemberService.Rules(ctx));
        }

        internal static ApiResponse RulesSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER_RULES");
            return ApiResponse.Ok(MemberService.SaveRules(req, ctx));
        }

        internal static ApiResponse Recharge(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_MEMBER_RECHARGE");
            return ApiResponse.Ok(MemberService.Recharge(req, ctx));
        }

        internal static ApiResponse Refund(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_MEMBER_RECHARGE");
            // Balance refunds share the recharge permission rather than having their own.
            return ApiResponse.Ok(MemberService.RefundBalance(req, ctx));
        }

        internal static ApiResponse AdjustPoints(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER");
            return ApiResponse.Ok(MemberService.AdjustPoints(req, ctx));
        }

        internal static ApiResponse Flow(ApiRequest req, ApiContext ctx)
        {
            // The only handler here that passes RequirePerm more than one code: POS_FLOW_QUERY and
            // BACK_MEMBER.
            ApiServer.RequirePerm(req, ctx, "POS_FLOW_QUERY", "BACK_MEMBER");
            return ApiResponse.Ok(MemberService.Flow(ctx, req.PathParam("phone")));
        }

        internal static ApiResponse CouponList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            // Coupon definitions need only a login and receive the whole request, unlike
            // CategoryList and Rules, which pass only ctx.
            return ApiResponse.Ok(MemberService.Coupons(ctx, req));
        }

        internal static ApiResponse CouponSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER_RULES");
            return ApiResponse.Ok(MemberService.SaveCoupon(req, ctx));
        }

        internal static ApiResponse CouponDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER_RULES");
            long id;
            // Same id check as CategoryDelete, with its own error text.
            if (!long.TryParse(req.PathParam("id"), out id) || id <= 0) throw ApiException.BadRequest("优惠券 id 非法");
            MemberService.DeleteCoupon(ctx, id);
            return ApiResponse.Ok(new Newtonsoft.Json.Linq.JObject { ["id"] = id });
        }
    }
}
