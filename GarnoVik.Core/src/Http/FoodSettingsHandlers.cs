/*
 * Serves the food-service store settings: Get builds one JSON object of current values, Save
 * validates and writes only the fields present in the body, and Preset passes a business mode to
 * DemoService to load demo data. Unset keys still yield values because every read carries a
 * hard-coded default, such as "dinein" or a hold limit of 20. Save finishes by calling Get, so its
 * reply shows the stored state after the writes.
 */
using System;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    /// <summary>门店配置 — 餐饮端（主营业态 / 抹零方式等）。
    ///   GET  /v1/food/settings        门店配置
    ///   POST /v1/food/settings        保存门店配置（需 BACK_SETTING_MODE）
    ///   POST /v1/food/preset          一键预设演示数据（需 BACK_SETTING_MODE，当前业态）
    /// </summary>
    internal static class FoodSettingsHandlers
    {
        /// <summary>
        /// Each default here matches the one Save uses for the same body key; appMode, masterIp and
        /// apiPort come from ApiServer's config store instead, and Save has no branch that writes
        /// them.
        /// </summary>
        internal static ApiResponse Get(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(new JObject
            {
                ["industry"] = "food",
                ["shopName"] = Biz.ShopName(ctx),
                ["businessMode"] = Biz.Cfg(ctx, "business_mode", "dinein"),
                ["businessModeText"] = ModeText(Biz.Cfg(ctx, "business_mode", "dinein")),
                ["roundMode"] = Biz.Cfg(ctx, "round_mode", "none"),
                ["autoPrintOrder"] = Biz.CfgSwitch(ctx, "auto_print_order", true),
                ["autoPrintCheckout"] = Biz.CfgSwitch(ctx, "auto_print_checkout", true),
                ["pointsDeductRate"] = Biz.CfgInt(ctx, "points_deduct_rate", 100),
                ["staffCommission"] = Biz.CfgDouble(ctx, "staff_commission", 0),
                // 系统配置（多店/远程控制，默认单机）
                ["appMode"] = ApiServer.ConfigGet(ctx, "app_mode", "SINGLE"),
                ["masterIp"] = ApiServer.ConfigGet(ctx, "master_ip", ""),                // 从机：主机 IP
                ["apiPort"] = ApiServer.ConfigGetInt(ctx, "api_port", FoodNetPorts.Api),
                ["kitchenWaitMinutes"] = Biz.CfgInt(ctx, "kitchen_wait_minutes", 15),    // 催菜提醒时长（分钟）
                ["holdMax"] = Biz.CfgInt(ctx, "hold_max", 20),                           // 挂单上限
                // 快餐 / 叫号：按买法加号码前缀
                ["pickupPrefixDinein"] = Biz.Cfg(ctx, "pickup_prefix_dinein", "A"),       // 堂食
                ["pickupPrefixDelivery"] = Biz.Cfg(ctx, "pickup_prefix_delivery", "B"),   // 配送
                ["pickupPrefixTakeout"] = Biz.Cfg(ctx, "pickup_prefix_takeout", "C")      // 外卖
            });
        }

        /// <summary>
        /// Only "fastfood" and "drink" have their own labels; "dinein" and any unexpected stored
        /// value fall to the default dine-in label.
        /// </summary>
        private static string ModeText(string mode)
        {
            switch (mode)
            {
                case "fastfood": return "快餐 / 外带";
                case "drink": return "奶茶 / 咖啡";
                default: return "中餐正餐";
            }
        }

        internal static ApiResponse Save(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_MODE");
            // Set by every branch that writes; a body with none of the known keys is rejected
            // below instead of returning unchanged settings.
            bool changed = false;
            if (ApiServer.HasBodyKey(req, "businessMode"))
            {
                string mode = Biz.S(req, "businessMode", "dinein");
                if (mode != "dinein" && mode != "fastfood" && mode != "drink")
                    throw ApiException.BadRequest("主营业态只能是 dinein / fastfood / drink");
                Biz.SetCfg(ctx, "business_mode", mode);
                changed = true;
            }
            if (ApiServer.HasBodyKey(req, "roundMode"))
            {
                string round = Biz.S(req, "roundMode", "none");
                if (round != "none" && round != "jiao" && round != "yuan")
                    throw ApiException.BadRequest("抹零方式只能是 none / jiao / yuan");
                Biz.SetCfg(ctx, "round_mode", round);
                changed = true;
            }
            if (ApiServer.HasBodyKey(req, "autoPrintOrder"))
            {
                // Switches are written as the strings "1" and "0".
                Biz.SetCfg(ctx, "auto_print_order", Biz.B(req, "autoPrintOrder", true) ? "1" : "0");
                changed = true;
            }
            if (ApiServer.HasBodyKey(req, "autoPrintCheckout"))
            {
                Biz.SetCfg(ctx, "auto_print_checkout", Biz.B(req, "autoPrintCheckout", true) ? "1" : "0");
                changed = true;
            }
            if (ApiServer.HasBodyKey(req, "pointsDeductRate"))
            {
                // The cast truncates toward zero, so 99.9 is stored as 99, and 0.5 becomes 0 and
                // is rejected; the value is how many points offset one yuan.
                int rate = (int)Biz.D(req, "pointsDeductRate", 100);
                if (rate <= 0 || rate > 10000) throw ApiException.BadRequest("积分抵现比例需在 1-10000 之间（多少分抵 1 元）");
                Biz.SetCfg(ctx, "points_deduct_rate", rate.ToString());
                changed = true;
            }
            if (ApiServer.HasBodyKey(req, "staffCommission"))
            {
                double rate = Biz.D(req, "staffCommission", 0);
                if (rate < 0 || rate > 100) throw ApiException.BadRequest("员工提成比例需在 0-100 之间（%）");
                // At most two decimals and no trailing zeros: 12.5 is written as "12.5" and 10 as
                // "10".
                Biz.SetCfg(ctx, "staff_commission", rate.ToString("0.##"));
                changed = true;
            }
            if (ApiServer.HasBodyKey(req, "kitchenWaitMinutes"))
            {
                // Same truncation: 0.9 minutes becomes 0 and fails the 1-240 check.
                int mins = (int)Biz.D(req, "kitchenWaitMinutes", 15);
                if (mins < 1 || mins > 240) throw ApiException.BadRequest("催菜提醒时长需在 1-240 分钟之间");
                Biz.SetCfg(ctx, "kitchen_wait_minutes", mins.ToString());
                changed = true;
            }
            if (ApiServer.HasBodyKey(req, "holdMax"))
            {
                // The 200 ceiling matches the LIMIT 200 in HangHandlers.List, so every bill up to
                // the cap can be listed.
                int max = (int)Biz.D(req, "holdMax", 20);
                if (max < 1 || max > 200) throw ApiException.BadRequest("挂单上限需在 1-200 之间（单）");
                Biz.SetCfg(ctx, "hold_max", max.ToString());
                changed = true;
            }
            if (ApiServer.HasBodyKey(req, "pickupPrefixDinein"))
            {
                // Each pickup prefix goes through PickupPrefix, which turns a blank value back
                // into that order type's default letter.
                Biz.SetCfg(ctx, "pickup_prefix_dinein", PickupPrefix(req, "pickupPrefixDinein", "A"));
                changed = true;
            }
            if (ApiServer.HasBodyKey(req, "pickupPrefixDelivery"))
            {
                Biz.SetCfg(ctx, "pickup_prefix_delivery", PickupPrefix(req, "pickupPrefixDelivery", "B"));
                changed = true;
            }
            if (ApiServer.HasBodyKey(req, "pickupPrefixTakeout"))
            {
                Biz.SetCfg(ctx, "pickup_prefix_takeout", PickupPrefix(req, "pickupPrefixTakeout", "C"));
                changed = true;
            }
            if (!changed) throw ApiException.BadRequest("没有可保存的配置项");
            // The audit note records business_mode as read after the writes, even when this
            // request changed some other field.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.food", null, "业态 " + Biz.Cfg(ctx, "business_mode", "dinein"));
            return Get(req, ctx);
        }

        /// <summary>取餐号前缀校验：空 → 默认；否则 1-2 位字母（如 A/B/C/AA）。</summary>
        private static string PickupPrefix(ApiRequest req, string key, string def)
        {
            // Trimmed and upper-cased first: " ab " becomes "AB", "A1" fails the letter check,
            // "ABC" fails the length check, and an all-space value returns the default.
            string v = Biz.S(req, key, def).Trim().ToUpperInvariant();
            if (v.Length == 0) return def;
            if (v.Length > 2) throw ApiException.BadRequest("取餐号前缀只能是 1-2 位字母（如 A）");
            for (int i = 0; i < v.Length; i++) if (!char.IsLetter(v[i])) throw ApiException.BadRequest("取餐号前缀只能是字母（号源格式：字母前缀+3位数字）");
            return v;
        }

        internal static ApiResponse Preset(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_MODE");
            // A businessMode in the body overrides the stored mode, so demo data can be preset for
            // a mode other than the current one.
            string mode = Biz.S(req, "businessMode", Biz.Cfg(ctx, "business_mode", "dinein"));
            return ApiResponse.Ok(DemoService.Preset(ctx, mode, ApiServer.OperatorOf(req, ctx)));
        }
    }
}
