/*
 * Backend settings endpoints that read and write flat key/value configuration through
 * ApiServer.ConfigGet and ConfigSet. They cover run mode and port, cloud relay, Yeepay and Lakala
 * payment parameters, payment channel, electronic scale, upgrade channel and receipt layout. Each
 * handler first checks login or a permission, then validates body fields, throwing
 * ApiException.BadRequest before storing. Every saver except Cloud records an ApiServer.Audit
 * entry. Getters fill defaults for unset keys and report stored secrets only as "***" or "". Many
 * savers treat an absent field as "keep the current value", so clients can send partial updates,
 * and private helpers share the per-field parse-and-store logic.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Domain;

namespace GarnoVik.Core.Http
{
    /// <summary>设置 handlers：设备配置 / 模式 / 收款参数 / 通道。</summary>
    internal static class SettingsHandlers
    {
        /// <summary>
        /// Returns one JSON object merging mode, upgrade, payment and cloud settings for the
        /// settings pages. Unset keys come back as the defaults given here, e.g. app_mode "SINGLE",
        /// upgrade_channel "prod" and api_port FoodNetPorts.Api.
        /// </summary>
        public static ApiResponse ConfigGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE", "BACK_SETTING_MODE", "BACK_SETTING_PAY", "BACK_SETTING_CHANNEL", "BACK_SETTING_BACKUP");
            var cfg = new JObject
            {
                ["app_mode"] = ApiServer.ConfigGet(ctx, "app_mode", "SINGLE"),
                ["master_ip"] = ApiServer.ConfigGet(ctx, "master_ip", ""),
                ["api_port"] = ApiServer.ConfigGetInt(ctx, "api_port", FoodNetPorts.Api),
                ["upgrade_channel"] = ApiServer.ConfigGet(ctx, "upgrade_channel", "prod"),
                ["upgrade_test_latest"] = ApiServer.ConfigGet(ctx, "upgrade_test_latest", "0"),
                ["upgrade_prod_latest"] = ApiServer.ConfigGet(ctx, "upgrade_prod_latest", "0"),
                ["upgrade_test_force"] = ApiServer.ConfigGet(ctx, "upgrade_test_force", "0"),
                ["upgrade_prod_force"] = ApiServer.ConfigGet(ctx, "upgrade_prod_force", "0"),
                ["upgrade_test_url"] = ApiServer.ConfigGet(ctx, "upgrade_test_url", ""),
                ["upgrade_prod_url"] = ApiServer.ConfigGet(ctx, "upgrade_prod_url", ""),
                ["yb_mch_no"] = ApiServer.ConfigGet(ctx, "yb_mch_no", ""),
                ["pay_channel"] = ApiServer.ConfigGet(ctx, "pay_channel", ""),
                ["yb_url"] = ApiServer.ConfigGet(ctx, "yb_url", ""),
                ["yb_app_key"] = ApiServer.ConfigGet(ctx, "yb_app_key", "")
            };
            // 下面两条按值是否为空返回 "" / "***"，单独赋值
            string ybKey = ApiServer.ConfigGet(ctx, "yb_key", "");
            // The real key text is never put into the response. Pay stores yb_key only when a
            // non-blank key is sent, so leaving that field empty keeps this reading "***".
            cfg["yb_key"] = ybKey.Length == 0 ? "" : "***";
            string ybPK = ApiServer.ConfigGet(ctx, "yb_private_key", "");
            // Unlike yb_key, Pay writes yb_private_key whenever the field is present, even blank.
            // A blank write clears it, and it then reads back here as "".
            cfg["yb_private_key"] = ybPK.Length == 0 ? "" : "***";
            cfg["lk_mch_no"] = ApiServer.ConfigGet(ctx, "lk_mch_no", "");
            cfg["lk_term_no"] = ApiServer.ConfigGet(ctx, "lk_term_no", "");
            cfg["lk_url"] = ApiServer.ConfigGet(ctx, "lk_url", "");
            string lkPK = ApiServer.ConfigGet(ctx, "lk_private_key", "");
            // Lakala writes lk_private_key whenever privateKey is present in the body. An empty
            // stored value reads back as "" and anything else as "***".
            cfg["lk_private_key"] = lkPK.Length == 0 ? "" : "***";
            // 云中转配置（SaaS 地址/中转域名·端口/启用开关）。
            var cloud = GarnoVik.Core.Cloud.CloudSettings.Load(new GarnoVik.Core.Db.DbKvStore(ctx.Db));
            // Cloud values come from CloudSettings.Load over a DbKvStore on ctx.Db, not from
            // ApiServer.ConfigGet. cloud_enabled is flattened to the "1"/"0" string form the other
            // flags in this response use.
            cfg["cloud_saas_url"]   = cloud.SaasBaseUrl;
            cfg["cloud_relay_host"] = cloud.RelayHost;
            cfg["cloud_relay_port"] = cloud.RelayPort;
            cfg["cloud_enabled"]    = cloud.Enabled ? "1" : "0";
            return ApiResponse.Ok(cfg);
        }
        /// <summary>setCloudAuth：保存云中转配置（SAAS 地址/中转域名/中转端口）。</summary>
        public static ApiResponse Cloud(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_MODE");
            // The SAAS URL and relay host must both be non-blank after trimming. The port must
            // parse as an invariant-culture integer in 1–65535, so " 8443 " is stored as "8443"
            // while "84a3" or "70000" is rejected.
            string saas   = req.BodyString("saasUrl");
            string host   = req.BodyString("relayHost");
            string port   = req.BodyString("relayPort");
            if (saas == null || saas.Trim().Length == 0) throw ApiException.BadRequest("请填写 SAAS 地址");
            if (host == null || host.Trim().Length == 0) throw ApiException.BadRequest("请填写中转地址");
            int portInt;
            if (!int.TryParse(port == null ? "" : port.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out portInt)) throw ApiException.BadRequest("中转端口必须是数字");
            if (portInt < 1 || portInt > 65535) throw ApiException.BadRequest("中转端口不合法");
            ApiServer.ConfigSet(ctx, "cloud_saas_url",   saas.Trim());
            ApiServer.ConfigSet(ctx, "cloud_relay_host", host.Trim());
            ApiServer.ConfigSet(ctx, "cloud_relay_port", portInt.ToString(CultureInfo.InvariantCulture));
            // Saving always turns the relay on, and no path in this handler stores "0". Unlike the
            // other savers, no audit entry is written.
            ApiServer.ConfigSet(ctx, "cloud_enabled",    "1");
            return ApiResponse.Ok();
        }
        /// <summary>保存运行模式 — SINGLE / MASTER / SLAVE。</summary>
        public static ApiResponse Mode(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_MODE");
            string appMode = req.BodyString("appMode");
            // The mode is matched case-insensitively but stored exactly as sent, so "master" is
            // saved in lowercase. A null or unknown mode is rejected before any write.
            if (appMode == null || (!"SINGLE".Equals(appMode, StringComparison.OrdinalIgnoreCase) && !"MASTER".Equals(appMode, StringComparison.OrdinalIgnoreCase) && !"SLAVE".Equals(appMode, StringComparison.OrdinalIgnoreCase)))
                throw ApiException.BadRequest("非法模式: " + appMode);
            // The port arrives as a JSON number and the cast truncates, e.g. 8080.7 becomes 8080.
            // A missing port falls back to FoodNetPorts.Api before the 1–65535 check.
            int port = (int)req.BodyDouble("port", FoodNetPorts.Api);
            if (port < 1 || port > 65535) throw ApiException.BadRequest("端口必须在 1-65535 之间");
            // masterIp has no format check. It is saved trimmed for every mode, including SINGLE,
            // and an absent field stores "".
            string masterIp = req.BodyString("masterIp", "");
            ApiServer.ConfigSet(ctx, "app_mode", appMode);
            ApiServer.ConfigSet(ctx, "master_ip", masterIp.Trim());
            ApiServer.ConfigSet(ctx, "api_port", port.ToString(CultureInfo.InvariantCulture));
            var resp = new JObject(); resp["ok"] = true;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.mode", appMode, "端口 " + port.ToString());
            return ApiResponse.Ok(resp);
        }
        /// <summary>保存易宝收款参数（若提供 KEY 则同时保存）。</summary>
        public static ApiResponse Pay(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");
            string mchNo = req.BodyString("mchNo");
            // Only the merchant number is mandatory. The remaining fields update their keys only
            // when present in the body, so omitted ones keep their stored values.
            if (mchNo == null || mchNo.Trim().Length == 0) throw ApiException.BadRequest("商户号不能为空");
            ApiServer.ConfigSet(ctx, "yb_mch_no", mchNo.Trim());
            string url = req.BodyString("url"); if (url != null) ApiServer.ConfigSet(ctx, "yb_url", url.Trim());
            string appKey = req.BodyString("appKey"); if (appKey != null) ApiServer.ConfigSet(ctx, "yb_app_key", appKey.Trim());
            string priKey = req.BodyString("privateKey"); if (priKey != null) ApiServer.ConfigSet(ctx, "yb_private_key", priKey.Trim());
            // The key is skipped when blank as well as when absent, so submitting the form without
            // retyping the key keeps the existing yb_key.
            string key = req.BodyString("key"); if (key != null && key.Trim().Length > 0) ApiServer.ConfigSet(ctx, "yb_key", key.Trim());
            var resp = new JObject(); resp["ok"] = true;
            // The audit entry carries only the trimmed merchant number, with no key values.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.pay", mchNo.Trim(), null);
            return ApiResponse.Ok(resp);
        }
        /// <summary>保存拉卡拉收款参数。</summary>
        public static ApiResponse Lakala(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");
            string mchNo = req.BodyString("mchNo");
            if (mchNo == null || mchNo.Trim().Length == 0) throw ApiException.BadRequest("商户号不能为空");
            string termNo = req.BodyString("termNo");
            // The merchant and terminal numbers are both required and are written before the
            // optional fields. lk_app_id and lk_serial_no are stored here but are not part of the
            // ConfigGet response.
            if (termNo == null || termNo.Trim().Length == 0) throw ApiException.BadRequest("终端号不能为空");
            ApiServer.ConfigSet(ctx, "lk_mch_no", mchNo.Trim());
            ApiServer.ConfigSet(ctx, "lk_term_no", termNo.Trim());
            string url = req.BodyString("url"); if (url != null) ApiServer.ConfigSet(ctx, "lk_url", url.Trim());
            string appId = req.BodyString("appId"); if (appId != null) ApiServer.ConfigSet(ctx, "lk_app_id", appId.Trim());
            string serial = req.BodyString("serialNo"); if (serial != null) ApiServer.ConfigSet(ctx, "lk_serial_no", serial.Trim());
            string priKey = req.BodyString("privateKey"); if (priKey != null) ApiServer.ConfigSet(ctx, "lk_private_key", priKey.Trim());
            var resp = new JObject(); resp["ok"] = true;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.lakala", mchNo.Trim(), "终端号 " + termNo.Trim());
            return ApiResponse.Ok(resp);
        }
        /// <summary>保存实际收款通道：lakala / yeepay / 空=自动。</summary>
        public static ApiResponse PayChannel(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");
            string channel = req.BodyString("channel", "");
            // Normalizes the channel to trimmed lowercase, so " Lakala " is accepted as "lakala".
            // An empty string is valid, means automatic selection, and is stored as "" rather than
            // removing the key.
            channel = channel == null ? "" : channel.Trim().ToLowerInvariant();
            if (channel.Length > 0 && channel != "lakala" && channel != "yeepay") throw ApiException.BadRequest("收款通道只能选「拉卡拉」或「易宝」（传 lakala / yeepay，空表示自动）");
            ApiServer.ConfigSet(ctx, "pay_channel", channel);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.pay-channel", channel.Length == 0 ? "自动" : channel, null);
            // Echoes the normalized channel so the client sees exactly what was stored.
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["channel"] = channel });
        }
        // ========== 电子秤 ==========
        /// <summary>读取电子秤配置：enabled / port / baud。</summary>
        public static ApiResponse ScaleGet(ApiRequest req, ApiContext ctx)
        {
            // Only login is required here, while ScaleSave needs BACK_SETTING_DEVICE. Unset values
            // read as disabled "0", an empty port and 9600 baud.
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(new JObject
            {
                ["enabled"] = ApiServer.ConfigGet(ctx, "scale_enabled", "0"),
                ["port"] = ApiServer.ConfigGet(ctx, "scale_port", ""),
                ["baud"] = ApiServer.ConfigGetInt(ctx, "scale_baud", 9600)
            });
        }
        /// <summary>保存电子秤配置：启用开关 / 串口 / 波特率。</summary>
        public static ApiResponse ScaleSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            bool enabled = req.BodyBool("enabled", false);
            // The port is upper-cased before matching, so "com3" is stored as "COM3".
            string port = req.BodyString("port", "").Trim().ToUpperInvariant();
            // The COM1–COM999 pattern is enforced only when enabling, so a disabled scale may
            // store any port text, including empty.
            if (enabled && !Regex.IsMatch(port, @"^COM\d{1,3}$"))
                throw ApiException.BadRequest("请选择有效串口（如 COM3）");
            string baudRaw = req.BodyString("baud", "9600").Trim();
            int baud;
            // The baud rate is read as text (default "9600") and must be a rate IsValidBaud
            // accepts, e.g. "14400" fails even though it parses.
            if (!int.TryParse(baudRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out baud) || !IsValidBaud(baud))
                throw ApiException.BadRequest("波特率不合法：" + baudRaw);
            // All three scale keys are written only after both checks pass.
            ApiServer.ConfigSet(ctx, "scale_enabled", enabled ? "1" : "0");
            ApiServer.ConfigSet(ctx, "scale_port", port);
            ApiServer.ConfigSet(ctx, "scale_baud", baud.ToString(CultureInfo.InvariantCulture));
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.scale", port, (enabled ? "启用" : "停用") + " · 波特率 " + baud.ToString());
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }
        /// <summary>
        /// Whitelist of eight standard serial rates from 1200 to 115200. Any other integer,
        /// including 0 and negatives, returns false.
        /// </summary>
        private static bool IsValidBaud(int baud)
        {
            switch (baud)
            {
                case 1200: case 2400: case 4800: case 9600:
                case 19200: case 38400: case 57600: case 115200:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>保存通道配置 — 升级通道测试密码 + 各通道最新版本 + 强制升级开关。</summary>
        public static ApiResponse Upgrade(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_CHANNEL");
            string testPassword = req.BodyString("testPassword");
            // testPassword is optional. When present it must be non-blank, and it is stored
            // trimmed under upgrade_test_password.
            if (testPassword != null)
            {
                if (testPassword.Trim().Length == 0) throw ApiException.BadRequest("测试口令不能为空");
                ApiServer.ConfigSet(ctx, "upgrade_test_password", testPassword.Trim());
            }
            // Each version and force field is independent, and absent fields keep their stored
            // value. The first invalid field throws, so the SaveVersion and SaveUrl calls after it
            // do not run.
            SaveVersion(req, ctx, "testLatest", "upgrade_test_latest");
            SaveVersion(req, ctx, "prodLatest", "upgrade_prod_latest");
            SaveVersion(req, ctx, "testForce", "upgrade_test_force");
            SaveVersion(req, ctx, "prodForce", "upgrade_prod_force");
            // URLs are stored trimmed with no format check, and an empty string clears them.
            SaveUrl(req, ctx, "testUrl", "upgrade_test_url");
            SaveUrl(req, ctx, "prodUrl", "upgrade_prod_url");
            var resp = new JObject(); resp["ok"] = true;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.upgrade", null, null);
            return ApiResponse.Ok(resp);
        }
        /// <summary>
        /// Handles an optional non-negative integer field and stores its invariant-culture text.
        /// For example, " 42 " saves "42", "-1" is rejected and "1.5" fails parsing. The force
        /// flags reuse this helper, so any non-negative integer is accepted for them, not just 0/1.
        /// </summary>
        private static void SaveVersion(ApiRequest req, ApiContext ctx, string field, string key)
        {
            string raw = req.BodyString(field);
            if (raw == null) return;
            int v; 
            if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) throw ApiException.BadRequest(field + " 必须是整数");
            if (v < 0) throw ApiException.BadRequest(field + " 不能为负数");
            ApiServer.ConfigSet(ctx, key, v.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Stores the trimmed value whenever the field is present, including a blank one that
        /// clears the key.
        /// </summary>
        private static void SaveUrl(ApiRequest req, ApiContext ctx, string field, string key)
        {
            string raw = req.BodyString(field);
            if (raw != null) ApiServer.ConfigSet(ctx, key, raw.Trim());
        }
        /// <summary>切换升级通道 — test 需 yyyyMMdd 口令，prod 直接可用。</summary>
        public static ApiResponse UpgradeChannel(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_CHANNEL");
            string channel = req.BodyString("channel");
            // The channel must be exactly "test" or "prod", compared case-sensitively, so "Test"
            // is rejected. A missing channel also fails here.
            if (!"test".Equals(channel) && !"prod".Equals(channel)) throw ApiException.BadRequest("非法通道: " + channel);
            if ("test".Equals(channel))
            {
                // The expected password is today's date on the local clock in yyyyMMdd form (eight
                // digits). It changes at local midnight, so a value typed just before midnight
                // fails just after.
                string expected = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                string pwd = req.BodyString("password");
                if (pwd == null || !expected.Equals(pwd.Trim())) throw ApiException.BadRequest("密码不对");
            }
            // prod needs no password. The stored channel is what ConfigGet later returns as
            // upgrade_channel.
            ApiServer.ConfigSet(ctx, "upgrade_channel", channel);
            var resp = new JObject(); resp["ok"] = true;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.upgradeChannel", channel, null);
            return ApiResponse.Ok(resp);
        }
        // ========== 小票设置 ==========
        /// <summary>读取小票设置（店名/地址/电话/页脚/纸宽/打印机VID·PID/编码/自动打印/展示开关/自定义列宽）。</summary>
        public static ApiResponse ReceiptGet(ApiRequest req, ApiContext ctx)
        {
            // Values are normalized on read. Width is "80" only for a stored "80", otherwise "58".
            // Charset is "UTF-8" only for a stored UTF-8 in any case, otherwise "GBK". printAuto
            // is true unless the stored value is exactly "0". Column widths default to 0, meaning
            // the default layout.
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            return ApiResponse.Ok(new JObject
            {
                ["shopName"] = ApiServer.ConfigGet(ctx, "shop_name", ""),
                ["shopAddress"] = ApiServer.ConfigGet(ctx, "shop_address", ""),
                ["shopPhone"] = ApiServer.ConfigGet(ctx, "shop_phone", ""),
                ["footerText"] = ApiServer.ConfigGet(ctx, "footer_text", ""),
                ["width"] = "80".Equals(ApiServer.ConfigGet(ctx, "receipt_width", "58").Trim()) ? "80" : "58",
                ["printerVid"] = ApiServer.ConfigGet(ctx, "printer_vid", ""),
                ["printerPid"] = ApiServer.ConfigGet(ctx, "printer_pid", ""),
                ["printerCharset"] = "UTF-8".Equals(ApiServer.ConfigGet(ctx, "printer_charset", "GBK").Trim(), StringComparison.OrdinalIgnoreCase) ? "UTF-8" : "GBK",
                ["printAuto"] = !"0".Equals(ApiServer.ConfigGet(ctx, "print_auto", "1").Trim()),
                ["showTime"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_time"),
                ["showOperator"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_operator"),
                ["showMember"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_member"),
                ["showDiscount"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_discount"),
                ["showPayMethod"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_paymethod"),
                ["showShopName"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_shopname"),
                ["showNo"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_no"),
                ["showTable"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_table"),
                ["showType"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_type"),
                ["showItems"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_items"),
                ["showTotal"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_total"),
                ["showRound"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_round"),
                ["showRemark"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_remark"),
                ["showFooter"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_footer"),
                ["showAddress"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_address"),
                ["showPhone"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_phone"),
                ["colName"] = ApiServer.ConfigGetInt(ctx, "receipt_col_name", 0),
                ["colQty"] = ApiServer.ConfigGetInt(ctx, "receipt_col_qty", 0),
                ["colPrice"] = ApiServer.ConfigGetInt(ctx, "receipt_col_price", 0),
                ["colAmount"] = ApiServer.ConfigGetInt(ctx, "receipt_col_amount", 0)
            });
        }
        /// <summary>保存小票设置 — 纸宽 58/80（占位 32/48 列），打印机标识/编码、自动打印开关，
        /// 各展示区块开关，自定义列宽（0=默认；每列≥2；全部非0时之和+1（列间空格）必须 ≤ 占位宽度 32/48，否则菜名/金额会丢）。</summary>
        public static ApiResponse ReceiptSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            string width = req.BodyString("width", "58");
            // Width is validated before anything is written. The same value later selects the 32-
            // or 48-column limit in SaveReceiptCols.
            if (!"58".Equals(width) && !"80".Equals(width)) throw ApiException.BadRequest("纸宽仅支持 58/80: " + width);
            string shopName = req.BodyString("shopName", "");
            // Shop name, address, phone and footer are always overwritten, so omitting one from
            // the body clears it to "".
            ApiServer.ConfigSet(ctx, "shop_name", shopName.Trim());
            ApiServer.ConfigSet(ctx, "shop_address", req.BodyString("shopAddress", "").Trim());
            ApiServer.ConfigSet(ctx, "shop_phone", req.BodyString("shopPhone", "").Trim());
            ApiServer.ConfigSet(ctx, "footer_text", req.BodyString("footerText", "").Trim());
            ApiServer.ConfigSet(ctx, "receipt_width", width);
            // Printer fields follow a presence rule: only keys present in the body are validated
            // and saved. An empty string is allowed and clears the stored value.
            if (req.Body["printerVid"] != null)
            {
                string printerVid = req.BodyString("printerVid", "").Trim();
                // VID and PID must be 1–5 decimal digits, e.g. "1155" passes and "0x0483" is
                // rejected.
                if (printerVid.Length > 0 && !Regex.IsMatch(printerVid, @"^\d{1,5}$")) throw ApiException.BadRequest("打印机 VID 不合法: " + printerVid);
                ApiServer.ConfigSet(ctx, "printer_vid", printerVid);
            }
            if (req.Body["printerPid"] != null)
            {
                string printerPid = req.BodyString("printerPid", "").Trim();
                if (printerPid.Length > 0 && !Regex.IsMatch(printerPid, @"^\d{1,5}$")) throw ApiException.BadRequest("打印机 PID 不合法: " + printerPid);
                ApiServer.ConfigSet(ctx, "printer_pid", printerPid);
            }
            if (req.Body["printerCharset"] != null)
            {
                string printerCharset = req.BodyString("printerCharset", "GBK").Trim();
                // The charset is checked case-insensitively but stored as sent. ReceiptGet maps
                // anything other than UTF-8 back to "GBK".
                if (!"GBK".Equals(printerCharset, StringComparison.OrdinalIgnoreCase) && !"UTF-8".Equals(printerCharset, StringComparison.OrdinalIgnoreCase)) throw ApiException.BadRequest("打印编码仅支持 GBK / UTF-8: " + printerCharset);
                ApiServer.ConfigSet(ctx, "printer_charset", printerCharset);
            }
            if (req.Body["printAuto"] != null) ApiServer.ConfigSet(ctx, "print_auto", req.BodyBool("printAuto", true) ? "1" : "0");
            SaveReceiptSwitch(req, ctx, "showTime", "receipt_show_time");
            SaveReceiptSwitch(req, ctx, "showOperator", "receipt_show_operator");
            SaveReceiptSwitch(req, ctx, "showMember", "receipt_show_member");
            SaveReceiptSwitch(req, ctx, "showDiscount", "receipt_show_discount");
            SaveReceiptSwitch(req, ctx, "showPayMethod", "receipt_show_paymethod");
            SaveReceiptSwitch(req, ctx, "showShopName", "receipt_show_shopname");
            SaveReceiptSwitch(req, ctx, "showNo", "receipt_show_no");
            SaveReceiptSwitch(req, ctx, "showTable", "receipt_show_table");
            SaveReceiptSwitch(req, ctx, "showType", "receipt_show_type");
            SaveReceiptSwitch(req, ctx, "showItems", "receipt_show_items");
            SaveReceiptSwitch(req, ctx, "showTotal", "receipt_show_total");
            SaveReceiptSwitch(req, ctx, "showRound", "receipt_show_round");
            SaveReceiptSwitch(req, ctx, "showRemark", "receipt_show_remark");
            SaveReceiptSwitch(req, ctx, "showFooter", "receipt_show_footer");
            SaveReceiptSwitch(req, ctx, "showAddress", "receipt_show_address");
            SaveReceiptSwitch(req, ctx, "showPhone", "receipt_show_phone");
            // Columns are checked against the width sent in this request, not the previously
            // stored one.
            SaveReceiptCols(req, ctx, width);
            // 立刻同步设备配置，避免打印机改动后仍走旧配置
            DeviceConfigBridge.Sync(ctx);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.receipt", null, shopName.Trim().Length == 0 ? "店名未设置" : "店名 " + shopName.Trim());
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }
        /// <summary>
        /// Writes "1" or "0" only when the field is in the body, so a partial request leaves the
        /// other switches untouched.
        /// </summary>
        private static void SaveReceiptSwitch(ApiRequest req, ApiContext ctx, string field, string key)
        {
            if (req.Body[field] != null) ApiServer.ConfigSet(ctx, key, req.BodyBool(field, true) ? "1" : "0");
        }
        private static void SaveReceiptCols(ApiRequest req, ApiContext ctx, string width)
        {
            // If none of the four column fields is present, the stored widths stay as they are. If
            // any one is present, all four are rewritten, and missing ones become 0.
            if (req.Body["colName"] == null && req.Body["colQty"] == null && req.Body["colPrice"] == null && req.Body["colAmount"] == null) return;
            int colName = (int)req.BodyLong("colName", 0L);
            int colQty = (int)req.BodyLong("colQty", 0L);
            int colPrice = (int)req.BodyLong("colPrice", 0L);
            int colAmount = (int)req.BodyLong("colAmount", 0L);
            int sum = colName + colQty + colPrice + colAmount;
            int max = "80".Equals(width) ? 48 : 32;
            // A sum of 0 means all defaults and skips validation. Otherwise each column needs at
            // least 2, and the sum plus one separator must fit the paper. On 58 mm (32 columns),
            // 16+4+5+6 = 31, plus 1 is 32, which passes, while 16+4+5+7 fails.
            if (sum > 0)
            {
                // A partly custom layout such as 20,0,5,6 fails here because its 0 is below 2.
                if (colName < 2 || colQty < 2 || colPrice < 2 || colAmount < 2) throw ApiException.BadRequest("明细列宽每列至少 2 列（占位宽度太窄菜名/金额会被切）");
                if (sum + 1 > max) throw ApiException.BadRequest("明细列宽之和 " + sum.ToString() + " + 1 列空格超过纸宽 " + max.ToString() + " 列（占位宽度）");
            }
            ApiServer.ConfigSet(ctx, "receipt_col_name", colName.ToString());
            ApiServer.ConfigSet(ctx, "receipt_col_qty", colQty.ToString());
            ApiServer.ConfigSet(ctx, "receipt_col_price", colPrice.ToString());
            ApiServer.ConfigSet(ctx, "receipt_col_amount", colAmount.ToString());
        }
    }
}
