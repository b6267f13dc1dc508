/*
 * Reports licensing state and merchant details, and lets the shop name and phone be saved. Status
 * and LicenseJson copy the LicenseService snapshot into JSON, adding a display name and the
 * license server address from system config. MerchantInfo and StoreProfile share MerchantJson,
 * which reads the stored shop name and phone back through the service. Phone input is reduced to
 * digits by NormalizePhone before IsMobile checks it and before it is saved.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.License;

namespace GarnoVik.Core.Http
{
    /// <summary>授权 — 授权状态 / 商家信息。
    ///   GET  /v1/food/license/status     授权状态（试用期剩余 / 正式授权）
    ///   GET  /v1/food/merchant           商家信息
    ///   POST /v1/food/merchant           快捷保存店铺名称 / 手机号
    /// </summary>
    internal static class LicenseHandlers
    {
        // ---------------------------------------------------------------
        // 授权
        // ---------------------------------------------------------------

        public static ApiResponse Status(ApiRequest req, ApiContext ctx)
        {
            return ApiResponse.Ok(LicenseJson(ctx, ApiServer.LicenseServiceOf(ctx).Status()));
        }

        internal static JObject LicenseJson(ApiContext ctx, LicenseSnapshot s)
        {
            return new JObject
            {
                ["status"] = s.Status.ToString(),
                ["usable"] = s.Usable(),
                ["machineCode"] = s.MachineCode,
                ["shopName"] = s.ShopName,
                ["displayName"] = ApiServer.ConfigGet(ctx, "shop_name", "").Trim(), // 门店显示名（系统配置）
                ["phone"] = s.Phone,
                ["appliedAt"] = s.AppliedAt,
                ["trialDaysLeft"] = s.TrialDaysLeft,
                ["usedDays"] = s.UsedDays,
                ["perpetual"] = s.Perpetual,                          // true=永久授权
                ["expireAt"] = s.ExpireAt,
                ["maxDevices"] = s.MaxDevices,                        // 本商户所购站点数
                ["siteDevices"] = s.SiteDevices,                      // 本门店授权设备数
                ["message"] = s.Message,
                ["serverUrl"] = ApiServer.ConfigGet(ctx, "license_server", "http://license.example")
            };
        }

        // ---------------------------------------------------------------
        // 商家信息（商家ID + 店铺名称 + 商家手机号）
        // ---------------------------------------------------------------

        public static ApiResponse MerchantInfo(ApiRequest req, ApiContext ctx)
        {
            return ApiResponse.Ok(MerchantJson(ctx));
        }

        public static ApiResponse StoreProfile(ApiRequest req, ApiContext ctx)
        {
            string name = req.BodyString("storeName");
            string phone = req.BodyString("phone");
            // A field counts as given only if it has non-space text; a blank field is passed to
            // SaveShopInfo as an empty string.
            bool hasName = name != null && name.Trim().Length > 0;
            bool hasPhone = phone != null && phone.Trim().Length > 0;
            if (!hasName && !hasPhone) throw ApiException.BadRequest("请填写店铺名称或手机号");
            // Validation runs on the digit-only form, so "138-1234-5678" passes and is saved as
            // "13812345678".
            if (hasPhone && !IsMobile(phone)) throw ApiException.BadRequest("手机号格式不正确");
            ApiServer.LicenseServiceOf(ctx).SaveShopInfo(hasName ? name.Trim() : "", hasPhone ? NormalizePhone(phone) : "");
            return ApiResponse.Ok(MerchantJson(ctx));
        }

        private static JObject MerchantJson(ApiContext ctx)
        {
            LicenseService svc = ApiServer.LicenseServiceOf(ctx);
            string shop = svc.Get("license_shop_name");
            string phone = svc.Get("license_phone");
            return new JObject
            {
                ["customerId"] = svc.MachineCode(),   // 商家ID = 机器码
                ["storeName"] = shop ?? "",
                ["phone"] = phone ?? ""
            };
        }

        internal static string NormalizePhone(string text)
        {
            if (text == null) return "";
            StringBuilder sb = new StringBuilder();
            // Drops every non-digit, including a leading plus sign, so "+86 138 1234 5678" becomes
            // "8613812345678".
            foreach (char c in text) if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        internal static bool IsMobile(string text)
        {
            // Requires exactly 11 digits, a 1 followed by 3-9; the 13-digit form with country code
            // 86 therefore fails.
            return Regex.IsMatch(NormalizePhone(text), @"^1[3-9]\d{9}$");
        }
    }
}
