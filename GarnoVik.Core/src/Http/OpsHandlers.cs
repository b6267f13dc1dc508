/*
 * Serves the maintenance endpoints that the API server routes here: whole-database backup and
 * restore as JSON or as files under the data directory, the daily auto-backup time, printer and
 * cash-drawer settings, licence and shop-info actions, a password reset by code, and upgrade
 * checks. Almost every handler first checks permissions or login, then validates the request body
 * or query and throws ApiException.BadRequest on bad input. It then reads or writes config keys or
 * the database through ctx and answers with a JObject. The upgrade handlers share one pipeline:
 * local `upgrade_<channel>_*` config, else the hosted version.json, then patch fields copied into
 * the response.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.Domain;
using GarnoVik.Core.Print;
using GarnoVik.Core.Upgrade;
using LicenseEx = GarnoVik.Core.License.LicenseException;
using MachineCodeUtil = GarnoVik.Core.License.MachineCode;

namespace GarnoVik.Core.Http
{
    /// <summary>
    /// 运维接口处理器：备份导出导入、设备/打印设置、授权/服务商、升级检查。
    /// 由 ApiServer 路由分发到本类的 internal static 方法。
    /// </summary>
    internal static class OpsHandlers
    {
        // ===============================================================
        //  backup/export  —— 下载全表 JSON（必须带 sensitive 授权码）
        //  backup/import  —— body {data: {...}} 整体覆盖恢复
        // ===============================================================
        internal static ApiResponse BackupExport(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] {"BACK_SETTING_BACKUP"});
            ApiServer.RequireSensitive(req, ctx);
            // The whole exported table set goes inline under "data", so the client receives the
            // full backup in this single response.
            var j = new JObject { ["ok"] = true, ["data"] = DbBackup.Export(ctx.Db.Db()) };
            return ApiResponse.Ok(j);
        }

        internal static ApiResponse BackupImport(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] {"BACK_SETTING_BACKUP"});
            ApiServer.RequireSensitive(req, ctx);
            // Only a JSON object under "data" is accepted. A missing key, JSON null, or any other
            // token type such as an array or string makes `as JObject` yield null, which gives the
            // 400 below.
            JToken dataToken = req.Body["data"];
            JObject data = dataToken == null || dataToken.Type == JTokenType.Null
                ? null : dataToken as JObject;
            if (data == null) throw ApiException.BadRequest("缺少 data");
            try
            {
                // Only ArgumentException is turned into a 400. Any other exception from Restore
                // propagates unchanged, and then no audit entry is written.
                DbBackup.Restore(ctx.Db.Db(), data);
            }
            catch (ArgumentException ex)
            {
                throw ApiException.BadRequest(ex.Message);
            }
            var j = new JObject { ["ok"] = true };
            // The audit entry is written only after a successful restore, so a failed import
            // leaves no "backup.import" record.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx),
                    "backup.import", null, "从备份文件恢复全部业务数据");
            return ApiResponse.Ok(j);
        }

        // ---- 文件级备份 / 恢复（auto_backup 目录）--------------------

        /// <summary>立即把当前数据库导出到数据目录 auto_backup/manual_YYYYMMDD_HHmmss.json，只保留最近 10 次手动备份。</summary>
        internal static ApiResponse BackupExportFile(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] {"BACK_SETTING_BACKUP"});
            ApiServer.RequireSensitive(req, ctx);
            string dir = Path.Combine(ctx.DataDir, "auto_backup");
            Directory.CreateDirectory(dir);
            // The name uses local time to the second, such as manual_20240102_030405.json. That
            // fixed-width pattern is what lets PruneManual sort names as times.
            string name = "manual_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json";
            string path = Path.Combine(dir, name);
            try
            {
                // Export and read-back verification are done as one unit. Any exception, including
                // the verification failure thrown here, deletes the partial file and is rethrown
                // to the caller.
                DbBackup.ExportToFile(ctx.Db.Db(), path);
                // 写完立刻回读校验：返回「成功」前先证明文件确实可用。
                if (!DbBackup.VerifyFile(path))
                    throw new InvalidOperationException("备份写入后回读校验失败");
            }
            catch (Exception)
            {
                // 失败时清理不完整文件。
                try { File.Delete(path); } catch (Exception) { /* best effort */ }
                throw;
            }
            // Pruning runs only after the new file has been verified, so the new file is one of
            // the 10 that are kept.
            PruneManual(dir, 10);
            // The size comes from the file on disk after pruning. This works because pruning
            // deletes only the oldest names, never the file just written.
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["path"] = path, ["size"] = new FileInfo(path).Length });
        }

        /// <summary>从数据目录内的备份文件恢复（全库覆盖）。path 必须落在 DataDir 内。</summary>
        internal static ApiResponse BackupRestoreFile(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] {"BACK_SETTING_BACKUP"});
            ApiServer.RequireSensitive(req, ctx);
            string path = req.BodyString("path");
            if (string.IsNullOrEmpty(path)) throw ApiException.BadRequest("缺少 path");
            // The path is resolved to an absolute path and must lie under DataDir before the
            // existence check. Because of this, the error message below only ever shows a path
            // inside the data directory.
            string full = ResolveInsideDataDir(ctx, path);
            if (!File.Exists(full)) throw ApiException.BadRequest("备份文件不存在：" + full);
            try
            {
                DbBackup.RestoreFromFile(ctx.Db.Db(), full);
            }
            catch (ArgumentException ex)
            {
                throw ApiException.BadRequest(ex.Message);
            }
            var j = new JObject { ["ok"] = true };
            // This uses the same "backup.import" action as BackupImport, and only the file name,
            // not the full path, goes into the audit detail.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx),
                    "backup.import", null, "从备份文件恢复全部业务数据：" + Path.GetFileName(full));
            return ApiResponse.Ok(j);
        }

        /// <summary>按 kind 在 auto_backup 目录写一份自动快照；kind 只允许小写字母、数字和连字符（1~32 位）。</summary>
        internal static ApiResponse BackupSnapshot(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] {"BACK_SETTING_BACKUP"});
            ApiServer.RequireSensitive(req, ctx);
            string kind = (req.BodyString("kind") ?? "").Trim();
            // The pattern allows only lowercase letters, digits and hyphens, 1 to 32 of them. So
            // kind can never hold a dot or a path separator when it is passed to the snapshot
            // writer.
            if (kind.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(kind, @"^[a-z0-9-]{1,32}$"))
                throw ApiException.BadRequest("kind 非法");
            string dir = Path.Combine(ctx.DataDir, "auto_backup");
            // The file name and its format are decided by DbBackup.WriteAutoSnapshotFile, which
            // receives the target directory, the kind and the current local time.
            string path = DbBackup.WriteAutoSnapshotFile(ctx.Db.Db(), dir, kind, DateTime.Now);
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["path"] = path });
        }

        /// <summary>只保留最近 keep 个手动备份（文件名含时间戳，按字典序即时间序）。</summary>
        private static void PruneManual(string dir, int keep)
        {
            try
            {
                // Only files matching manual_*.json are counted, so automatic snapshots in the
                // same directory are never pruned here.
                string[] files = Directory.GetFiles(dir, "manual_*.json");
                if (files.Length <= keep) return;
                // Ordinal sorting puts the oldest timestamps first. With 12 files and keep = 10,
                // the loop deletes indexes 0 and 1.
                Array.Sort(files, StringComparer.Ordinal);
                for (int i = 0; i < files.Length - keep; i++)
                {
                    // A file that cannot be deleted is skipped, and any directory error is
                    // swallowed by the outer catch. Pruning therefore never fails the backup
                    // request.
                    try { File.Delete(files[i]); } catch (Exception) { /* best effort */ }
                }
            }
            catch (Exception) { /* best effort */ }
        }

        /// <summary>把请求里的 path 解析为绝对路径，并校验它位于数据目录内（防止任意文件读取）。</summary>
        private static string ResolveInsideDataDir(ApiContext ctx, string path)
        {
            string baseDir = Path.GetFullPath(ctx.DataDir);
            // Path.GetFullPath resolves a relative path against the process's current directory
            // and collapses segments such as "..". So "a/../../x" is checked by where it really
            // points.
            string candidate = Path.GetFullPath(path);
            // The trailing separator stops a sibling directory from passing. With DataDir C:\data
            // the prefix is C:\data\, so C:\data2\x.json does not match, and DataDir itself is
            // rejected as well.
            string prefix = baseDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case, so a path differing from DataDir only in letter case is
            // treated as inside it.
            if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw ApiException.BadRequest("备份文件必须位于数据目录内");
            return candidate;
        }

        internal static ApiResponse BackupConfigGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] {"BACK_SETTING_BACKUP"});
            // If auto_backup_time is empty or does not parse, the response shows AutoBackup's
            // default hour and minute instead of an error.
            TimeSpan? t = AutoBackup.ParseTime(ApiServer.ConfigGet(ctx, "auto_backup_time", ""));
            var j = new JObject
            {
                ["ok"] = true,
                ["time"] = t.HasValue
                    ? AutoBackup.FormatTime(t.Value.Hours, t.Value.Minutes)
                    : AutoBackup.FormatTime(AutoBackup.DefaultHour, AutoBackup.DefaultMinute)
            };
            return ApiResponse.Ok(j);
        }

        internal static ApiResponse BackupConfigSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] {"BACK_SETTING_BACKUP"});
            JToken timeToken = req.Body["time"];
            // A missing or null "time" becomes an empty string, which ParseTime must reject.
            // Non-string tokens are turned into text with ToString before parsing.
            string time = timeToken == null || timeToken.Type == JTokenType.Null
                ? "" : timeToken.ToString().Trim();
            var parsed = AutoBackup.ParseTime(time);
            if (!parsed.HasValue)
                throw ApiException.BadRequest("自动备份时间格式应为 HH:mm（00:00 ~ 23:59）");
            // Only the FormatTime form of the parsed hours and minutes is stored, so
            // BackupConfigGet always reads back a normalized value.
            string norm = AutoBackup.FormatTime(parsed.Value.Hours, parsed.Value.Minutes);
            ApiServer.ConfigSet(ctx, "auto_backup_time", norm);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx),
                    "backup.config", null, "每日自动备份时间设为 " + norm);
            var j = new JObject { ["ok"] = true, ["time"] = norm };
            return ApiResponse.Ok(j);
        }

        // ===============================================================
        //  设备接口
        //    POST /api/device/test-print ；POST /api/device/open-drawer
        //    GET  /api/device/print-config（回填，含枚举出的已装打印机与端口）
        //    POST /api/device/print-config ｛ printer_charset, auto_print_order,
        //         auto_print_checkout, label_protocol, label_charset ｝
        //    GET  /api/device/online ｛ 仅本机回环可调；
        //         返回 ｛ siteDevices, online, devices: [{id, lastActiveAt}] ｝
        // ===============================================================
        internal static ApiResponse DeviceTestPrint(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_SETTING_DEVICE", "BACK_PRINT" });
            return ApiResponse.Ok(PrintService.TestPrint(ctx, req));
        }

        internal static ApiResponse DeviceOpenDrawer(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_SETTING_DEVICE", "POS_SETTLE" });
            return ApiResponse.Ok(PrintService.OpenDrawer(ctx));
        }

        internal static ApiResponse DevicePrintConfigGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_SETTING_DEVICE", "BACK_PRINT" });
            var data = new JObject
            {
                ["printer_charset"] = ApiServer.ConfigGet(ctx, "printer_charset", "GBK"),
                ["auto_print_order"] = ApiServer.ConfigGet(ctx, "auto_print_order", "1"),
                ["auto_print_checkout"] = ApiServer.ConfigGet(ctx, "auto_print_checkout", "1"),
                ["label_protocol"] = ApiServer.ConfigGet(ctx, "label_protocol", "TSPL"),
                ["label_charset"] = ApiServer.ConfigGet(ctx, "label_charset", "GBK"),
                ["cup_sticker"] = ApiServer.ConfigGet(ctx, "cup_sticker", "")
            };
            var printers = new JArray();
            // Printer and port discovery runs on every call, so the lists reflect the machine at
            // the time of the request.
            foreach (var p in PrinterDiscovery.InstalledPrinters()) printers.Add(p);
            data["installed_printers"] = printers;
            var ports = new JArray();
            foreach (var p in PrinterDiscovery.AvailablePorts()) ports.Add(p);
            data["available_ports"] = ports;
            data["printers"] = PrintService.Printers(ctx);
            return ApiResponse.Ok(data);
        }

        internal static ApiResponse DevicePrintConfigSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, new[] { "BACK_SETTING_DEVICE", "BACK_PRINT" });
            // 只有「显式携带的键」才覆盖，未携带的键保持原值。
            string[] keys = { "printer_charset", "auto_print_order", "auto_print_checkout",
                              "label_protocol", "label_charset" };
            bool changed = false;
            foreach (string key in keys)
            {
                // A key sent with a null value still counts as present. It is then stored as an
                // empty string through the `?? ""` guard.
                if (!ApiServer.HasBodyKey(req, key)) continue;
                ApiServer.ConfigSet(ctx, key, (req.BodyString(key, "") ?? "").Trim());
                changed = true;
            }
            // A body with none of the five keys is rejected, so a save always writes at least one
            // value.
            if (!changed) throw ApiException.BadRequest("没有可保存的打印设置");
            // 新设置立即同步到设备配置
            DeviceConfigBridge.Sync(ctx);
            var data = new JObject { ["ok"] = true };
            return ApiResponse.Ok(data);
        }

        internal static ApiResponse DeviceOnline(ApiRequest req, ApiContext ctx)
        {
            // This endpoint uses no permission or login check. Only the caller's IP decides
            // access: any non-loopback address gets 403.
            if (!ApiServer.IsLoopback(req.RemoteIp))
                throw new ApiException(403, "NO_PERMISSION", "无权从远程访问管理接口");
            var data = new JObject();
            data["siteDevices"] = ApiServer.LicenseServiceOf(ctx).SiteDevicesNow();
            data["online"] = ctx.DeviceSlots.OnlineCount();
            var devices = new JArray();
            // Each entry of the device-slot snapshot becomes one {id, lastActiveAt} object, in the
            // order the snapshot enumerates them.
            foreach (var kv in ctx.DeviceSlots.Snapshot())
            {
                var d = new JObject();
                d["id"] = kv.Key;
                d["lastActiveAt"] = kv.Value;
                devices.Add(d);
            }
            data["devices"] = devices;
            return ApiResponse.Ok(data);
        }

        // ===============================================================
        //  授权：激活 / 试用起点对齐 / 店名电话信息 / 注册机地址 / 远程吊销 / 刷新 / 强制重置密码
        // ===============================================================
        internal static ApiResponse LicenseActivate(ApiRequest req, ApiContext ctx)
        {
            string code = (req.BodyString("code", "") ?? "").Trim();
            if (code.Length == 0) throw ApiException.BadRequest("请输入授权码");
            try
            {
                // Activation errors raised as LicenseException become a 400 with the licence
                // message. The success body is the licence JSON built from the activation result.
                return ApiResponse.Ok(LicenseHandlers.LicenseJson(ctx, ApiServer.LicenseServiceOf(ctx).Activate(code)));
            }
            catch (LicenseEx ex)
            {
                throw ApiException.BadRequest(ex.Message);
            }
        }

        internal static ApiResponse LicenseAlignTrial(ApiRequest req, ApiContext ctx)
        {
            // A missing field gives 0, and the fractional part of any number sent is dropped by
            // the cast to long.
            long alignTo = (long)req.BodyDouble("serverFirstSeenMs", 0);
            var svc = ApiServer.LicenseServiceOf(ctx);
            svc.AlignTrialStart(alignTo);
            return ApiResponse.Ok(LicenseHandlers.LicenseJson(ctx, svc.Status()));
        }

        internal static ApiResponse LicenseShopInfo(ApiRequest req, ApiContext ctx)
        {
            string shopName = (req.BodyString("shopName", "") ?? "").Trim();
            string phone = req.BodyString("phone", "");
            if (shopName.Length == 0) throw ApiException.BadRequest("店铺名称不能为空");
            // The limit applies to the trimmed name and counts UTF-16 code units, so 40 Chinese
            // characters pass.
            if (shopName.Length > 40) throw ApiException.BadRequest("店铺名称不能超过 40 个字");
            if (!LicenseHandlers.IsMobile(phone)) throw ApiException.BadRequest("手机号格式不正确，请填写 11 位手机号");
            var svc = ApiServer.LicenseServiceOf(ctx);
            // The phone is checked in its raw form by IsMobile, but it is saved in the form
            // returned by NormalizePhone.
            svc.SaveShopInfo(shopName, LicenseHandlers.NormalizePhone(phone));
            svc.MarkApplied();   // 资料保存即「已申请：未激活」
            return ApiResponse.Ok(LicenseHandlers.LicenseJson(ctx, svc.Status()));
        }

        internal static ApiResponse LicenseServerUrl(ApiRequest req, ApiContext ctx)
        {
            string url = (req.BodyString("serverUrl", "") ?? "").Trim();
            // An empty URL is allowed and clears license_server, so FetchHostedUpgrade then uses
            // its built-in default entry. The scheme check is case-sensitive.
            if (url.Length != 0 && !url.StartsWith("http://")
                                && !url.StartsWith("https://"))
                throw ApiException.BadRequest("注册机地址必须以 http:// 或 https:// 开头");
            while (url.EndsWith("/")) url = url.Substring(0, url.Length - 1);
            // Trailing slashes are stripped before storing, so "x//" is saved as "x". This keeps
            // the "/upgrade/..." paths built later from having a double slash.
            ApiServer.ConfigSet(ctx, "license_server", url);
            return ApiResponse.Ok(LicenseHandlers.LicenseJson(ctx, ApiServer.LicenseServiceOf(ctx).Status()));
        }

        internal static ApiResponse LicenseRemoteRevoke(ApiRequest req, ApiContext ctx)
        {
            var svc = ApiServer.LicenseServiceOf(ctx);
            string machineCode = (req.BodyString("machineCode", "") ?? "").Trim();
            // The revoke runs only when the supplied machine code matches this machine's according
            // to MachineCode.Same. An empty code is rejected before that comparison.
            if (machineCode.Length == 0
                    || !MachineCodeUtil.Same(machineCode, svc.MachineCode()))
                throw ApiException.BadRequest("机器码与本机不匹配，拒绝执行");
            svc.MarkRevoked(req.BodyString("reason", "服务商终止"));
            return ApiResponse.Ok(LicenseHandlers.LicenseJson(ctx, svc.Status()));
        }

        internal static ApiResponse LicenseRefresh(ApiRequest req, ApiContext ctx)
        {
            // If no refresh trigger is registered the call does nothing, yet it still answers ok.
            ApiServer.LicenseRefreshTrigger?.Invoke();
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        /// <summary>凭重置码强制重置指定用户（默认 admin）的密码，并清除失败计数与锁定。</summary>
        internal static ApiResponse ForceResetPassword(ApiRequest req, ApiContext ctx)
        {
            string code = (req.BodyString("code", "") ?? "").Trim();
            string newPwd = req.BodyString("newPassword", "");
            // The target user defaults to admin when the body has no username. The new password is
            // not trimmed, and its length is checked as sent.
            string username = (req.BodyString("username", "admin") ?? "admin").Trim();
            if (code.Length == 0) throw ApiException.BadRequest("请输入重置码");
            if (newPwd == null || newPwd.Length < 6) throw ApiException.BadRequest("密码至少 6 位");
            try
            {
                // The reset code is verified before any database access. An invalid code therefore
                // ends the request with a 400 and no user lookup.
                ApiServer.LicenseServiceOf(ctx).VerifyResetCode(code);
            }
            catch (LicenseEx ex)
            {
                throw ApiException.BadRequest(ex.Message);
            }
            var cnt = ctx.Db.Db().Query("SELECT username FROM users WHERE username = ?", username);
            if (cnt.IsEmpty()) throw ApiException.NotFound("用户不存在");
            // Besides the new hashed password, the update sets fail_count to 0 and lock_until to
            // NULL, so a locked-out account can log in at once.
            ctx.Db.Db().Exec("UPDATE users SET password = ?, fail_count = 0, lock_until = NULL WHERE username = ?",
                    Seeder.HashPassword(newPwd), username);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.forceResetPassword", username, null);
            return ApiResponse.Ok(new JObject());
        }

        // ===============================================================
        //  升级检查
        //    GET /api/upgrade/check?channel=prod|test&versionCode=N[&password=...]
        //    需要登录；test 通道另需口令。
        // ===============================================================
        internal static ApiResponse UpgradeCheck(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            string channel = req.QueryParam("channel");
            // Only the exact lowercase values "test" and "prod" are accepted. A missing channel
            // gives a 400 whose message ends in an empty name.
            if (!"test".Equals(channel) && !"prod".Equals(channel))
                throw ApiException.BadRequest("非法通道: " + channel);
            if ("test".Equals(channel))
            {
                string pass = req.QueryParam("password");
                string need = ApiServer.ConfigGet(ctx, "upgrade_test_password", "");
                // The test channel needs upgrade_test_password to be configured and to match
                // exactly. An unset password refuses every caller.
                if (pass == null || need.Length == 0 || !need.Equals(pass)) throw ApiException.NoPermission();
            }
            int versionCode = ParseVersionCode(req);
            string prefix = "upgrade_" + channel + "_";
            int latest = ApiServer.ConfigGetInt(ctx, prefix + "latest", 0);
            int force = ApiServer.ConfigGetInt(ctx, prefix + "force", 0);
            string url = ApiServer.ConfigGet(ctx, prefix + "url", "");
            string nm = ApiServer.ConfigGet(ctx, prefix + "name", "");
            string changelog = ApiServer.ConfigGet(ctx, prefix + "changelog", "");
            bool checkedOk = url.Length != 0;
            JObject hosted = null;
            // The hosted version.json is fetched only when no local download URL is configured.
            // Local values then serve as fallbacks for any field the hosted file lacks.
            if (url.Length == 0)
            {
                hosted = FetchHostedUpgrade(channel, ctx);
                if (hosted != null)
                {
                    latest = HostedInt(hosted, "versionCode", latest);
                    force = HostedInt(hosted, "force", force);
                    url = HostedUrl(hosted, channel);
                    nm = HostedString(hosted, "versionName", nm);
                    changelog = HostedString(hosted, "changelog", changelog);
                    checkedOk = true;
                }
            }

            // needUpdate here depends only on the version comparison, while BuildFrontCheck also
            // requires a non-empty URL.
            bool needUpdate = versionCode < latest;
            var data = new JObject
            {
                ["needUpdate"] = needUpdate,
                ["checked"] = checkedOk,
                ["force"] = needUpdate && force > 0 && versionCode <= force,
                ["latest"] = latest,
                ["latestName"] = nm
            };
            data["changelog"] = changelog ?? "";
            data["downloadUrl"] = url;
            AttachPatch(data, hosted);
            return ApiResponse.Ok(data);
        }

        /// <summary>需要登录的前端升级预检。
        /// 返回 {channel, checked, needUpdate, force, latest, latestName, changelog, current, downloadUrl}。</summary>
        internal static ApiResponse UpgradeFrontCheck(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(BuildFrontCheck(ctx, ParseVersionCode(req)));
        }

        /// <summary>登录页升级预检（无需登录态），响应与 UpgradeFrontCheck 一致。</summary>
        internal static ApiResponse UpgradeLoginCheck(ApiRequest req, ApiContext ctx)
        {
            return ApiResponse.Ok(BuildFrontCheck(ctx, ParseVersionCode(req)));
        }

        /// <summary>前端预检的共用构建。
        /// 按 upgrade_channel 选通道（非 test / 未设置 → prod）：本地配置有下载地址则直接用；
        /// 否则拉所选通道的托管发布信息，读不到再尝试另一通道。
        /// checked=false 表示两个通道都没有可用的发布信息。</summary>
        private static JObject BuildFrontCheck(ApiContext ctx, int versionCode)
        {
            string requested = ApiServer.ConfigGet(ctx, "upgrade_channel", "prod");
            // Any value other than "test", including an unset one, selects prod.
            string channel = "test".Equals(requested) ? "test" : "prod";
            string prefix = "upgrade_" + channel + "_";
            int latest = ApiServer.ConfigGetInt(ctx, prefix + "latest", 0);
            int force = ApiServer.ConfigGetInt(ctx, prefix + "force", 0);
            string url = ApiServer.ConfigGet(ctx, prefix + "url", "");
            string nm = ApiServer.ConfigGet(ctx, prefix + "name", "");
            string changelog = ApiServer.ConfigGet(ctx, prefix + "changelog", "");
            JObject hosted = null;      // 托管发布信息（含 patch/patches/baseUrl）——附到响应
            bool checkedOk;
            // A locally configured URL wins outright, and no hosted fetch happens. hosted stays
            // null, so AttachPatch adds no patch fields in that case.
            if (url.Length != 0)
            {
                checkedOk = true;   // 本地配置已有下载地址
            }
            else
            {
                // 本地无下载地址 → 拉所选通道的托管发布信息；读不到再跨通道兜底。
                hosted = FetchHostedUpgrade(channel, ctx);
                if (hosted != null)
                {
                    latest = HostedInt(hosted, "versionCode", latest);
                    force = HostedInt(hosted, "force", force);
                    url = HostedUrl(hosted, channel);
                    nm = HostedString(hosted, "versionName", nm);
                    changelog = HostedString(hosted, "changelog", changelog);
                    checkedOk = true;
                }
                else
                {
                    checkedOk = false;
                    // The other channel is tried only when the selected channel's hosted fetch
                    // fails. Its values replace the local ones, and the response reports the
                    // channel that actually answered.
                    string other = "test".Equals(channel) ? "prod" : "test";
                    JObject otherHosted = FetchHostedUpgrade(other, ctx);
                    if (otherHosted != null)
                    {
                        channel = other;
                        hosted = otherHosted;
                        // The local config values of the originally requested channel still act as
                        // fallbacks for fields that the other channel's file lacks.
                        latest = HostedInt(otherHosted, "versionCode", latest);
                        force = HostedInt(otherHosted, "force", force);
                        url = HostedUrl(otherHosted, other);
                        nm = HostedString(otherHosted, "versionName", nm);
                        changelog = HostedString(otherHosted, "changelog", changelog);
                        checkedOk = true;
                    }
                }
            }
            // 需要更新：当前版本低于通道最新版本且有下载地址
            bool needUpdate = versionCode < latest && (url != null && url.Length != 0);
            // 需要更新 + 声明了强制 + 版本在门限内 → 禁止跳过
            bool forceFlag = needUpdate && force > 0 && versionCode <= force;
            var output = new JObject
            {
                ["channel"] = channel,
                ["checked"] = checkedOk,
                ["needUpdate"] = needUpdate,
                ["force"] = forceFlag,
                ["latest"] = latest,
                ["latestName"] = nm
            };
            output["changelog"] = changelog ?? "";
            output["current"] = versionCode;
            output["downloadUrl"] = url;
            AttachPatch(output, hosted);
            return output;
        }

        /// <summary>读 ?versionCode=N（缺失/非数字则 400）。</summary>
        private static int ParseVersionCode(ApiRequest req)
        {
            string raw = req.QueryParam("versionCode");
            int v;
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "-3" is
            // accepted. Decimals and values beyond the int range give the 400.
            if (raw == null || !int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                throw ApiException.BadRequest("versionCode 必须是整数");
            return v;
        }

        /// <summary>从服务端拉取所选通道的托管发布信息（version.json），最多尝试 2 次。</summary>
        private static JObject FetchHostedUpgrade(string channel, ApiContext ctx)
        {
            string server = ApiServer.ConfigGet(ctx, "license_server", "");
            if (server == null)
            {
                server = "";
            }
            server = server.Trim();
            if (server.Length == 0)
            {
                // An empty or blank license_server falls back to the built-in entry point, so the
                // upgrade check can still reach a server without configuration.
                server = "http://updates.example"; // 默认入口
            }
            while (server.EndsWith("/"))
            {
                server = server.Substring(0, server.Length - 1);
            }
            // This can still be empty when the configured value was only slashes, such as "///".
            // Then no request is made.
            if (server.Length == 0)
            {
                return null;
            }
            // The hosted path is server + "/upgrade/" + UpgradeManifest.HostedDir(channel) +
            // "/version.json". The same layout is used by HostedUrl's default setup.exe path.
            string url = server + "/upgrade/" + UpgradeManifest.HostedDir(channel) + "/version.json";
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try
                {
                    // Timeout 覆盖 connect+read。
                    var http = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    // Timeout and ReadWriteTimeout are both 8000 ms. So one attempt can take about
                    // that long to connect and again while reading, and two attempts can take
                    // twice as long.
                    http.Timeout = 8000;
                    http.ReadWriteTimeout = 8000;
                    using (var resp = (System.Net.HttpWebResponse)http.GetResponse())
                    using (var reader = new StreamReader(resp.GetResponseStream()))
                    {
                        // A parse error is caught like a network error, so a malformed
                        // version.json also triggers the retry and finally null.
                        JObject hosted = JObject.Parse(reader.ReadToEnd());
                        // baseUrl 附回：用于把相对下载地址拼成绝对地址
                        hosted["baseUrl"] = server;
                        return hosted;
                    }
                }
                catch (Exception)
                {
                    // 失败重试 1 次（总共最多 2 次尝试）
                    if (attempt == 2) return null;
                }
            }
            return null;
        }

        private static int HostedInt(JObject hosted, string field, int fallback)
        {
            // A missing field or JSON null keeps the fallback. A value Newtonsoft cannot convert
            // to int, such as "abc", also falls back instead of failing the check.
            JToken v = hosted[field];
            if (v == null || v.Type == JTokenType.Null) return fallback;
            try
            {
                return v.Value<int>();
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        private static string HostedString(JObject hosted, string field, string fallback)
        {
            JToken v = hosted[field];
            if (v == null || v.Type == JTokenType.Null) return fallback;
            try
            {
                // Blank or whitespace-only strings count as absent, so an empty versionName in
                // version.json does not clear a locally configured name.
                string s = v.Value<string>();
                s = s == null ? "" : s.Trim();
                return s.Length == 0 ? fallback : s;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        private static string HostedUrl(JObject hosted, string channel)
        {
            JToken urlToken = hosted["exeUrl"];
            // Without exeUrl the default is the channel's setup.exe under the same hosted
            // directory as version.json.
            string url = urlToken == null || urlToken.Type == JTokenType.Null
                    ? "/upgrade/" + UpgradeManifest.HostedDir(channel) + "/setup.exe" : (urlToken.Value<string>() ?? "").Trim();
            // Absolute http or https URLs, in any letter case, are used unchanged. Everything else
            // is treated as relative to the server root.
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            // 相对 URL 拼上 baseUrl
            return hosted["baseUrl"].Value<string>() + url;
        }

        /// <summary>把托管发布信息里的增量补丁字段透传到响应。
        /// patch ⇒ 单个对象；patches ⇒ 数组，只保留其中的对象。
        /// 其中以 / 开头的 patchUrl 拼上 baseUrl。字段缺失就不输出。</summary>
        private static void AttachPatch(JObject output, JObject hosted)
        {
            // Only objects that came from FetchHostedUpgrade carry baseUrl, so locally configured
            // upgrades never get patch fields.
            if (hosted == null || hosted["baseUrl"] == null) return;   // 无托管发布信息
            JToken patchToken = hosted["patch"];
            if (patchToken != null && patchToken.Type == JTokenType.Object)
                output["patch"] = AbsolutePatchUrl((JObject) patchToken, hosted);
            JToken patchesToken = hosted["patches"];
            if (patchesToken != null && patchesToken.Type == JTokenType.Array)
            {
                JArray arr = new JArray();
                foreach (JToken t in (JArray) patchesToken)
                    if (t.Type == JTokenType.Object) arr.Add(AbsolutePatchUrl((JObject) t, hosted));
                if (arr.Count > 0) output["patches"] = arr;
            }
        }

        private static JObject AbsolutePatchUrl(JObject src, JObject hosted)
        {
            // The patch is deep-cloned, so rewriting patchUrl never changes the hosted object that
            // other code may still read.
            JObject p = (JObject) src.DeepClone();
            JToken u = p["patchUrl"];
            // Object and array values of patchUrl are left alone. Only scalar values are read as
            // strings and may be rewritten.
            if (u != null && u.Type != JTokenType.Object && u.Type != JTokenType.Array)
            {
                string us = (u.Value<string>() ?? "").Trim();
                // Only URLs starting with "/" get the base prepended. Absolute URLs and relative
                // ones without a leading slash are passed through unchanged.
                if (us.StartsWith("/"))
                {
                    p["patchUrl"] = hosted["baseUrl"].Value<string>() + us;
                }
            }
            return p;
        }
    }
}
