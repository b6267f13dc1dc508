/*
 * Checks for a newer version and, if the user agrees, runs the download-and-install dialog. Check
 * asks the local service's login or front endpoint with the current version code and maps the JSON
 * into a CheckResult. If the client throws ApiClientException, Check instead fetches the prod and
 * test manifests directly and lets UpgradeManifest choose. Both paths pass through SkipBroken,
 * which hides an update to the version named in the skip marker. CheckAndRun chains Check, a
 * confirmation prompt and RunUpgrade.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;
using GarnoVik.Core.Upgrade;

namespace GarnoVik.App
{
    /// <summary>前台经典升级流程：检测 → 有新版则弹窗 → 下载安装包 → 运行安装。</summary>
    internal static class UpgradeHelper
    {
        /// <summary>
        /// Ok means an answer was obtained, and Checked means upgrade info was found; NeedUpdate
        /// matters only when both are true. Fallback marks results from the direct manifest path.
        /// </summary>
        public sealed class CheckResult
        {
            public bool Ok, Checked, NeedUpdate, Force, Fallback;
            public string Message = "", LatestName = "", Changelog = "", DownloadUrl = "";

            /// <summary>对外可读的检测结论。</summary>
            public string Describe()
            {
                // The fallback note is appended to every message except the failure message.
                string via = Fallback ? "\r\n（本机服务未响应，已改由云端直连检测）" : "";
                if (!Ok) return Message;
                if (!Checked) return "暂时查不到升级信息（网络不通或服务商尚未发布），请稍后再试。" + via;
                if (NeedUpdate)
                    return "发现新版本：v" + LatestName + "（当前 v" + WinVersion.Name + "）"
                           + (Force ? "\u3000【强制升级】" : "")
                           + (Changelog.Length > 0 ? "\r\n更新内容：" + Changelog : "") + via;
                return "当前已是最新版本（v" + WinVersion.Name + "）。" + via;
            }
        }

        /// <summary>检测升级：先问本机服务，本机服务不通时改由云端直连检测。</summary>
        public static CheckResult Check(ApiClient api, bool loginPage)
        {
            CheckResult r = new CheckResult();
            try
            {
                ApiResult res = api.Get((loginPage ? "/api/upgrade/login-check" : "/api/upgrade/front-check")
                    + "?versionCode=" + WinVersion.Code);
                if (!res.Ok)
                {
                    // An empty server message becomes a generic failure text.
                    r.Message = res.Message.Length > 0 ? res.Message : "检测失败";
                    return r;
                }
                JObject o = (JObject)res.Data;
                r.Ok = true;
                // Missing flags count as false; a flag that is present is cast to bool.
                r.Checked = o["checked"] != null && (bool)o["checked"];
                r.NeedUpdate = o["needUpdate"] != null && (bool)o["needUpdate"];
                r.Force = o["force"] != null && (bool)o["force"];
                r.LatestName = Str(o["latestName"]);
                r.Changelog = Str(o["changelog"]);
                r.DownloadUrl = Str(o["downloadUrl"]);
                return SkipBroken(r);
            }
            catch (ApiClientException ce)
            {
                // 本机服务没起来：直接问云端 manifest
                CheckResult fb = FallbackCheck(WinVersion.Code);
                // Only ApiClientException reaches this branch. The fallback result is used only if
                // it found upgrade info; otherwise the client's error is reported together with a
                // network hint.
                if (fb.Checked) { fb.Fallback = true; return fb; }
                r.Message = ce.Message + "\r\n云端直连也未取到升级信息，请检查网络后重试。";
                return r;
            }
        }

        /// <summary>本机服务不通时的云端直连兜底。</summary>
        private static CheckResult FallbackCheck(int localCode)
        {
            CheckResult r = new CheckResult();
            string cloud = "https://updates.example";
            // Both channels are fetched, and Choose picks between them using the local version
            // code.
            JObject prod = UpgradeManifest.Fetch(cloud, "prod");
            JObject test = UpgradeManifest.Fetch(cloud, "test");
            ManifestInfo mi = UpgradeManifest.Choose(prod, test, localCode);
            // Ok is set regardless of the manifest outcome; Checked, taken from the manifest,
            // tells whether anything was found.
            r.Ok = true;
            r.Checked = mi.Checked;
            r.NeedUpdate = mi.NeedUpdate;
            r.Force = mi.Force;
            r.LatestName = mi.LatestName;
            r.Changelog = mi.Changelog;
            r.DownloadUrl = mi.DownloadUrl;
            return SkipBroken(r);
        }

        /// <summary>坏更新回滚后不能还弹同一个版本：回滚标记里的版本 ≤ 本机版本且
        /// 与候选相同时，候选在这台机器上是作废的。验证通过再发的新版本号不同，会正常弹出。
        /// </summary>
        internal static CheckResult SkipBroken(CheckResult r)
        {
            string skip = UpgradeInstaller.ReadSkipVersion();
            // The result is left untouched when there is no skip marker or the local code is above
            // the marker's code; an unparsable marker encodes to -1.
            if (skip.Length == 0 || WinVersion.Code > SafeCode(skip)) return r;
            // Only a matching candidate is suppressed: a candidate equal to the marker, ignoring
            // case, has NeedUpdate turned off, while a candidate with a different name still
            // shows.
            if (r.NeedUpdate
                && string.Equals(r.LatestName, skip, StringComparison.OrdinalIgnoreCase))
            {
                r.NeedUpdate = false;
                r.Message = "v" + skip + " 装过但启动不起来，已自动回滚并跳过这一版，等修复版发布后再升级。";
            }
            return r;
        }

        private static int SafeCode(string name)
        {
            // Any encoding failure maps to -1.
            try { return WinVersion.Encode(name); }
            catch (Exception) { return -1; }
        }

        /// <summary>发现新版：弹出升级进度窗口下载并安装。</summary>
        public static void RunUpgrade(System.Windows.Forms.Control owner, string downloadUrl, string latestName)
        {
            // A null or empty URL shows an error instead of opening the dialog.
            if (string.IsNullOrEmpty(downloadUrl))
            {
                UiKit.Error(owner, "没有可用的下载地址，请先点「检测升级」。", "错误");
                return;
            }
            using (UpgradeProgressDialog dlg = new UpgradeProgressDialog(downloadUrl, latestName))
            {
                // The dialog is owned by the owner's form when one is found; otherwise it is shown
                // without an owner.
                System.Windows.Forms.Form form = owner == null ? null : owner.FindForm();
                if (form != null) dlg.ShowDialog(form);
                else dlg.ShowDialog();
            }
        }

        /// <summary>完整前台升级动作：检测 + 有新版则弹窗 + 下载 + 安装（主界面用）。</summary>
        public static CheckResult CheckAndRun(System.Windows.Forms.Control owner, ApiClient api)
        {
            CheckResult r = Check(api, false);
            // Returns without prompting on failure, missing info or no update, and the result is
            // still returned to the caller.
            if (!r.Ok || !r.Checked || !r.NeedUpdate) return r;
            // Installation starts only if the prompt returns true; the force flag and changelog
            // are passed to it.
            if (UiKit.ConfirmUpgrade(owner, r.LatestName, WinVersion.Name, r.Changelog, r.Force))
                RunUpgrade(owner, r.DownloadUrl, r.LatestName);
            return r;
        }

        private static string Str(JToken t)
        {
            // Both a missing token and JSON null become empty strings, so CheckResult's text
            // fields stay non-null.
            return t == null || t.Type == JTokenType.Null ? "" : t.ToString();
        }
    }
}
