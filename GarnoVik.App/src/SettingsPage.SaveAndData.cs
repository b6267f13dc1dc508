/*
 * Loads, shows and saves the food-store settings page, and runs its data and upgrade actions
 * against the local API. Save reads the chosen business mode first and hands a freshly built list
 * of permission-tagged sections to SettingsSaveSweep. It reloads the displays only when at least
 * one section saved, and raises BusinessModeSaved only when the business section saved.
 * Destructive operations go through RunDataOp, which asks for the login password, a confirmation
 * and a backup snapshot before posting. LoadSettings is re-run after most successful server
 * writes, and LoadUpgradeChannel sets _channelLoading while it reselects the channel combo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    public sealed partial class SettingsPage : PageBase
    {
        /// <summary>
        /// Switches the upgrade channel to the entry picked in _channel: asks for a password only
        /// for the test code, then asks for confirmation, then posts to the server. Every abort
        /// path calls LoadUpgradeChannel, so the combo returns to the saved channel instead of
        /// showing an unsaved choice. The abort paths are a cancelled prompt, a wrong password, a
        /// declined confirm, a rejected response and any exception.
        /// </summary>
        private void SwitchChannel()
        {
            // SelectedIndex is -1 when nothing is selected; Math.Max turns that into 0, so
            // ChannelCodes and ChannelTexts are read at their first entry instead of at -1.
            int idx = Math.Max(0, _channel.SelectedIndex);
            string code = ChannelCodes[idx];
            string text = ChannelTexts[idx];

            // 切到测试版要先输入密码：当天日期（yyyyMMdd），输错就不切换。
            // 切回正式版不设密码。
            string pwd = null;
            if (code == "test")
            {
                // The expected value is built with the invariant culture, so its digits do not
                // depend on the machine's regional settings. The comparison below is exact, so
                // extra spaces around the input make it fail.
                string expect = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                pwd = MainForm.PromptText("测试通道密码", "请输入密码", "", true);
                // PromptText gives null on cancel, which restores the combo with no error box; an
                // empty string is not null and falls through to the mismatch branch.
                if (pwd == null)
                {
                    LoadUpgradeChannel();
                    return;
                }
                if (!expect.Equals(pwd))
                {
                    UiKit.Error(this, "密码不对，请重新输入。", "错误");
                    LoadUpgradeChannel();
                    return;
                }
            }

            // Any code other than "test" gets the production wording.
            string msg = code == "test"
                ? "切到「测试版」？\r\n\r\n测试版是最新改动，可能不稳定（闪退/记账异常都算正常），只用于自查或配合我们验证问题，确认没问题后再切回正式版。"
                : "切回「正式版」？\r\n\r\n门店日常使用请保持正式版。";
            // Declining here posts nothing and puts the combo back on the saved channel.
            if (!UiKit.Confirm(this, msg + "\r\n\r\n切换后点「检测升级」按新通道找包。", "升级通道"))
            {
                LoadUpgradeChannel();
                return;
            }
            try
            {
                JObject body = new JObject();
                body["channel"] = code;
                // pwd stays null when switching to production, so the password field is only sent
                // for the test channel.
                if (pwd != null)
                {
                    body["password"] = pwd;
                }
                ApiResult resp = _api.Post("/api/settings/upgrade-channel", body);
                // A rejected response also restores the combo, so the UI never shows a channel the
                // server did not accept.
                if (!Check(resp))
                {
                    LoadUpgradeChannel();
                    return;
                }

                // 切了通道立刻回显当前通道，客户一眼就看得到升级会走哪条线。
                RefreshChannelHint();
                // These labels change only after the server accepted the switch; the hint is
                // refreshed from the combo's current position.
                _upgradeInfo.ForeColor = UiKit.TextSub;
                _upgradeInfo.Text = "当前版本 v2.4.64，通道已切到「" + text + "」。"
                                    + "\r\n点「检测升级」看这个通道有没有新包。";
                _status.Text = "升级通道已切换：" + text;
            }
            catch (Exception ex)
            {
                // Exceptions of any type land here and the combo is reloaded from the server.
                UiKit.Error(this, "切换通道失败：" + ex.Message, "错误");
                LoadUpgradeChannel();
            }
        }

        /// <summary>通道框右边的小提示文字：设成测试版会提醒一下，正式版时隐藏。</summary>
        private void RefreshChannelHint()
        {
            // Visibility keys on the combo position: index 1 shows the hint, and any other index
            // hides it and clears its text.
            bool test = _channel.SelectedIndex == 1;
            _channelHint.Visible = test;
            _channelHint.Text = test ? "当前是测试通道 win-test-food，版本可能不稳定，门店日常请用正式版" : "";
        }

        /// <summary>读保存过的通道回显。没保存（或读取失败）用正式版。</summary>
        private void LoadUpgradeChannel()
        {
            // The flag stays true for the whole reselect. The finally block clears it even when
            // the request or SelectByCode throws, so it cannot stay stuck at true.
            _channelLoading = true;
            try
            {
                ApiResult resp = _api.Get("/api/settings/config");
                // A failed response or non-object Data falls back to "prod". Otherwise the stored
                // upgrade_channel value is passed through, and SelectByCode picks index 0 when it
                // matches no code.
                JObject cfg = resp.Ok ? resp.Data as JObject : null;
                SelectByCode(_channel, ChannelCodes, cfg == null ? "prod" : PageKit.Str(cfg, "upgrade_channel"));
            }
            catch
            {
                // Any exception, not only API errors, selects "prod".
                SelectByCode(_channel, ChannelCodes, "prod");
            }
            finally
            {
                _channelLoading = false;
            }
            // Runs after the try, so the hint follows the combo after both the loaded and the
            // fallback selection.
            RefreshChannelHint();
        }

        /// <summary>检测升级、回显结果、必要时提示更新。用 WaitCursor + 按钮禁用，比进度条干净。</summary>
        private void CheckUpgrade()
        {
            // Disabling the button before the blocking check stops a second click from starting
            // another check. The finally block re-enables it on every exit, including the early
            // return.
            _checkUpgrade.Enabled = false;
            _upgradeInfo.ForeColor = UiKit.TextSub;
            _upgradeInfo.Text = "正在检测新版本…";
            Cursor = Cursors.WaitCursor;
            // DoEvents lets the form paint the "checking" text and wait cursor before
            // UpgradeHelper.Check holds the UI thread.
            Application.DoEvents();
            try
            {
                UpgradeHelper.CheckResult res = UpgradeHelper.Check(_api, false);
                // The text turns to the danger colour only when an update is needed. Describe() is
                // shown even when the check itself failed.
                _upgradeInfo.ForeColor = res.NeedUpdate ? UiKit.Danger : UiKit.TextSub;
                _upgradeInfo.Text = res.Describe();

                // Stops when the check failed or nothing newer exists; the cursor and button are
                // still restored by finally.
                if (!res.Ok || !res.NeedUpdate)
                {
                    return;
                }
                // The prompt gets the latest name, the running version name, the changelog and the
                // force flag. RunUpgrade starts only if the user accepts.
                if (UiKit.ConfirmUpgrade(this, res.LatestName, WinVersion.Name, res.Changelog, res.Force))
                {
                    UpgradeHelper.RunUpgrade(this, res.DownloadUrl, res.LatestName);
                }
            }
            finally
            {
                Cursor = Cursors.Default;
                _checkUpgrade.Enabled = true;
            }
        }

        /// <summary>
        /// Builds a card panel with a bold title in its top strip; every coordinate is a logical
        /// value passed through UiKit.Dpi. The Paint handler draws the border at Width-1 and
        /// Height-1, so the right and bottom edges fall inside the panel. It also draws a divider
        /// 36 logical units down, under the title.
        /// </summary>
        private static Panel Card(int x, int y, int w, int h, string title)
        {
            Panel card = new Panel { Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)), Size = new Size(UiKit.Dpi(w), UiKit.Dpi(h)), BackColor = UiKit.CardBg };
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen border = new Pen(UiKit.Divider))
                {
                    e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
                    e.Graphics.DrawLine(border, 1, UiKit.Dpi(36), card.Width - 2, UiKit.Dpi(36));
                }
            };
            // The title is w-28 wide, leaving 14 logical units on each side to match its x offset.
            card.Controls.Add(new Label
            {
                Text = title,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(14), UiKit.Dpi(10)),
                Size = new Size(UiKit.Dpi(w - 28), UiKit.Dpi(22)),
                Font = UiKit.F(10.5f, FontStyle.Bold),
                ForeColor = UiKit.TextMain
            });
            return card;
        }

        /// <summary>
        /// Returns a fixed-size label 22 logical units high. AutoSize is off, so labels keep the
        /// given width whatever their text length.
        /// </summary>
        private static Label FieldLabel(string text, int x, int y, int w)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(w), UiKit.Dpi(22)),
                Font = UiKit.FontNormal,
                ForeColor = UiKit.TextMain
            };
        }

        /// <summary>
        /// Every time the page is shown, it re-reads the settings first and the upgrade channel
        /// second; both are server calls.
        /// </summary>
        public override void OnShowPage()
        {
            LoadSettings();
            LoadUpgradeChannel();
        }

        /// <summary>
        /// Fills the form from /api/settings/food, then chains the loads for the other sections. If
        /// Check rejects the response or Data is not an object, it returns before touching any
        /// field, so the form keeps its previous values. Only ApiClientException is caught; other
        /// exceptions reach the caller.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                ApiResult resp = _api.Get("/api/settings/food");
                if (!Check(resp))
                {
                    return;
                }

                JObject s = resp.Data as JObject;
                if (s == null)
                {
                    return;
                }

                // SelectByCode falls back to index 0 for a mode or rounding code the combos do not
                // list.
                SelectByCode(_mode, ModeCodes, PageKit.Str(s, "businessMode"));
                SelectByCode(_round, RoundCodes, PageKit.Str(s, "roundMode"));
                _autoOrder.Checked = PageKit.Flag(s, "autoPrintOrder");
                _autoCheckout.Checked = PageKit.Flag(s, "autoPrintCheckout");
                _pointsRate.Text = PageKit.Int(s["pointsDeductRate"]).ToString(CultureInfo.InvariantCulture);
                // The "0.##" format shows at most two decimals: 12.5 shows as "12.5" and 10 as
                // "10".
                _commission.Text = PageKit.Num(s["staffCommission"]).ToString("0.##", CultureInfo.InvariantCulture);
                _wait.Text = PageKit.Int(s["kitchenWaitMinutes"]).ToString(CultureInfo.InvariantCulture);
                string bizMode = PageKit.Str(s, "businessMode");
                string bizText = PageKit.Str(s, "businessModeText");
                // The host line shows "本机" when masterIp is empty. The business line falls back to
                // the mode code when no display text is sent, and shows "-" when Host.BaseUrl is
                // null.
                _termInfo.Text = "门店：" + PageKit.Str(s, "shopName")
                                  + "\r\n运行模式：" + PageKit.Str(s, "appMode") + "（" + Host.ModeBadge + "）"
                                  + "\r\n主机地址：" + (PageKit.Str(s, "masterIp").Length > 0 ? PageKit.Str(s, "masterIp") : "本机")
                                  + "\u3000API 端口：" + PageKit.Int(s["apiPort"]).ToString(CultureInfo.InvariantCulture)
                                  + "\r\n服务地址：" + (Host.BaseUrl ?? "-")
                                  + "\r\n当前业态：" + (bizText.Length > 0 ? bizText : bizMode) + "（" + bizMode + "）";

                // The other section loads run only after the main settings loaded, so a failed
                // fetch leaves them untouched too.
                RefreshAbout();
                LoadPayPrint();
                LoadReceipt();
                LoadStaff();
                LoadKitchenPrint();
                // The time stamp marks the last successful load, not the last attempt.
                _status.Text = "已加载\u3000" + DateTime.Now.ToString("HH:mm:ss");
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// Shows the version, machine code and database path with its size. A missing file or any
        /// error reading it shows 0. Size uses integer division by 1024: 5000 bytes shows as 4 KB,
        /// and any file under 1024 bytes shows 0 KB.
        /// </summary>
        private void RefreshAbout()
        {
            long dbBytes = 0;
            try
            {
                if (File.Exists(Host.DbPath))
                {
                    dbBytes = new FileInfo(Host.DbPath).Length;
                }
            }
            catch (Exception)
            {
                dbBytes = 0;
            }
            _aboutInfo.Text = "版本：2.4.64"
                               + "\r\n机器码：" + (Host.MachineCode ?? "-")
                               + "\r\n数据库：" + Host.DbPath + "（" + (dbBytes / 1024).ToString(CultureInfo.InvariantCulture) + " KB）";
        }

        /// <summary>
        /// Returns true at the first section whose permission is empty or held by the session,
        /// false if none qualifies. With the list below, every section names a permission, so the
        /// answer depends on the session alone.
        /// </summary>
        private bool CanSaveAnySection()
        {
            foreach (SettingsSaveSweep.Section s in BuildSaveSections())
            {
                if (s.Permission.Length == 0 || _session.HasPermission(s.Permission))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>把设置页按权限分成的各段保存串成一条链。权限常量和具体调用集中在这一处。</summary>
        internal List<SettingsSaveSweep.Section> BuildSaveSections()
        {
            // Three printer sections share BACK_PRINT, so one permission enables all three. The
            // name "营业参数" is also the key Save looks for in the tally, so renaming it here needs
            // the same change there.
            return new List<SettingsSaveSweep.Section>
            {
                new SettingsSaveSweep.Section("营业参数", "BACK_SETTING_MODE", delegate { return SaveBusinessSection(); }),
                new SettingsSaveSweep.Section("支付对接", "BACK_SETTING_PAY", delegate { return SavePaySection(); }),
                new SettingsSaveSweep.Section("小票打印机", "BACK_PRINT", delegate { return SaveReceiptPrinterSection(); }),
                new SettingsSaveSweep.Section("条码打印机", "BACK_PRINT", delegate { return SaveLabelPrinterSection(); }),
                new SettingsSaveSweep.Section("杯贴格式", "BACK_PRINT", delegate { return SaveCupFormatSection(); }),
                new SettingsSaveSweep.Section("小票版式", "BACK_SETTING_DEVICE", delegate { return SaveReceiptFormatSection(); }),
                new SettingsSaveSweep.Section("角色权限", "BACK_ROLE", delegate { return SaveRoleSection(); }),
            };
        }

        /// <summary>按权限跳过没有权限的分段、不让一段的异常挡住后面。</summary>
        internal SettingsSaveSweep.Tally RunSaveAll()
        {
            // Builds a fresh section list on each call. Permission checks go in as a delegate, so
            // they are asked of _session while the sweep runs.
            return SettingsSaveSweep.RunAll(BuildSaveSections(), delegate(string p) { return _session.HasPermission(p); });
        }

        /// <summary>供测试访问的「全部保存」按钮。</summary>
        internal Button SaveButtonForTest
        {
            get { return _save; }
        }

        /// <summary>当前的状态文字，供测试断言用。</summary>
        internal string StatusForTest
        {
            // Gives an empty string instead of throwing when the status label does not exist yet.
            get { return _status == null ? "" : _status.Text; }
        }

        // 一段保存的终态。保存没成功就返回 Fail("...")（原因 = 服务端 message），"没填"就返回
        // Skip，保存成功在函数末尾 return Saved(r)。

        private static SettingsSaveSweep.Outcome Saved(ApiResult r)
        {
            // A null response or a non-Ok result becomes a failure carrying the server message, or
            // "保存失败" when there is no message. For example, Ok false with an empty message gives
            // Fail("保存失败").
            if (r == null || !r.Ok)
            {
                return Fail(r == null || r.Message == null || r.Message.Length == 0 ? "保存失败" : r.Message);
            }
            return new SettingsSaveSweep.Outcome(SettingsSaveSweep.Code.Saved, "");
        }

        private static SettingsSaveSweep.Outcome Fail(string reason)
        {
            // A null reason becomes an empty string, so outcomes never carry null.
            return new SettingsSaveSweep.Outcome(SettingsSaveSweep.Code.Failed, reason ?? "");
        }

        private static SettingsSaveSweep.Outcome Skip(string reason)
        {
            return new SettingsSaveSweep.Outcome(SettingsSaveSweep.Code.Skipped, reason ?? "");
        }

        /// <summary>统一的"没填"理由，语义上是"没填×××"的跳过而不是失败。</summary>
        private static SettingsSaveSweep.Outcome NotFilled(string what)
        {
            // The reason is "没填" followed by the given text, and the outcome is Skipped, not
            // Failed.
            return Skip("没填" + what);
        }

        /// <summary>营业参数、催菜提醒时长在这一段统一保存。经营模式变动由外面 Save() 触发
        /// BusinessModeSaved，不算在段内。</summary>
        private SettingsSaveSweep.Outcome SaveBusinessSection()
        {
            int rate;
            // All three fields are checked before any request, and the first bad one returns, so
            // nothing is written on invalid input. Input is trimmed, so " 30 " counts as 30.
            // Bounds are inclusive: rate 1 to 10000, commission 0 to 100 with decimals allowed,
            // wait 1 to 240 minutes.
            if (!int.TryParse(_pointsRate.Text.Trim(), out rate) || rate <= 0 || rate > 10000)
            {
                return Fail("积分抵现比例需在 1-10000 之间（多少分抵 1 元）");
            }
            double comm;
            if (!double.TryParse(_commission.Text.Trim(), out comm) || comm < 0 || comm > 100)
            {
                return Fail("员工提成比例需在 0-100 之间（%）");
            }
            int wait;
            if (!int.TryParse(_wait.Text.Trim(), out wait) || wait < 1 || wait > 240)
            {
                return Fail("催菜提醒时长需在 1-240 分钟之间");
            }

            JObject body = new JObject();
            // SelectedCode gives the first code when a combo has no selection, so the body always
            // carries a mode and a rounding code.
            body["businessMode"] = SelectedCode(_mode, ModeCodes);
            body["roundMode"] = SelectedCode(_round, RoundCodes);
            body["autoPrintOrder"] = _autoOrder.Checked;
            body["autoPrintCheckout"] = _autoCheckout.Checked;
            body["pointsDeductRate"] = rate;
            body["staffCommission"] = comm;
            body["kitchenWaitMinutes"] = wait;
            try
            {
                // An ApiClientException becomes a failed outcome instead of escaping the section;
                // other exception types are not caught here.
                return Saved(_api.Post("/api/settings/food", body));
            }
            catch (ApiClientException ex)
            {
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// Saves every section the session may save, refreshes what changed, notifies the main
        /// window of a saved business mode and always ends with a summary box.
        /// </summary>
        private void Save()
        {
            // Read before the reload below, so BusinessModeSaved receives the mode chosen in the
            // combo, which the main window then switches to.
            string chosenMode = SelectedCode(_mode, ModeCodes);

            // 按段保存：没权限的段计入"跳过"并在汇总里提示，就不会让一个
            // 收银员以为全部保存都成功了。
            SettingsSaveSweep.Tally t = RunSaveAll();

            // When nothing saved, nothing is reloaded, so values the user typed stay on screen to
            // be corrected.
            if (t.Saved.Count > 0)
            {
                // 保存成功的段可能改过自己显示的值
                try
                {
                    // The empty catch keeps the refresh chain from stopping the summary box;
                    // LoadSettings reports its own API errors, so this mainly covers the three
                    // calls after it.
                    LoadSettings();

                    // 支付/杯贴等不在 LoadSettings 里的区块保存后也要刷新回显
                    ReloadPrinterSettings();
                    RefreshPayState();
                    RefreshCupPreview();
                }
                catch (ApiClientException)
                {
                }

                // 营业参数是这一批里唯一一段会动「经营模式」的，所以只认这一段保存成功。
                if (t.Saved.IndexOf("营业参数") >= 0 && BusinessModeSaved != null)
                {
                    // Fires only when the business section is in the Saved list. A failed or
                    // skipped business section does not switch the main window, even if other
                    // sections saved.
                    BusinessModeSaved(chosenMode);
                }
            }

            // The summary is shown in every case, including when all sections were skipped or
            // failed.
            UiKit.Info(this, SettingsSaveSweep.SummaryText(t), "提示");
        }

        /// <summary>
        /// Seeds base records for the selected business mode after a confirmation, shows the
        /// server's counts and reloads the settings on success.
        /// </summary>
        private void Preset()
        {
            string mode = SelectedCode(_mode, ModeCodes);
            // Math.Max keeps a -1 index from failing, and SelectedCode also falls back to the
            // first code, so text and code agree when nothing is selected.
            string text = ModeTexts[Math.Max(0, _mode.SelectedIndex)];
            if (!UiKit.Confirm(this, "按「" + text + "」铺一套基础档案（区域桌台 + 分类 + 菜牌 + 原料配方）？\r\n仅当库里还没有菜品和桌台时才会执行，不会覆盖已有数据。", "按业态铺档案"))
            {
                return;
            }
            try
            {
                JObject body = new JObject();
                body["businessMode"] = mode;
                ApiResult resp = _api.Post("/api/settings/food/preset", body);
                if (!Check(resp))
                {
                    return;
                }
                // DescribeCounts returns an empty string when Data is not an object, leaving just
                // "已铺好。".
                UiKit.Info(this, "已铺好。" + DescribeCounts(resp.Data as JObject), "提示");
                LoadSettings();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>破坏性的数据操作：先验登录密码、二次确认、自动快照，再执行。</summary>
        private void RunDataOp(string path, string snapshotKind, string title, string confirm, Action<JObject> after)
        {
            // 失败和取消都直接回，不落任何操作。
            string pwd = MainForm.PromptText(title, "请输入登录密码确认", "", true);
            // A null return is a cancel; an empty return gets an error. Only non-empty text
            // reaches the confirm step. The same password goes to both the snapshot and the
            // operation, so one prompt covers both requests.
            if (pwd == null)
            {
                return;
            }
            if (pwd.Length == 0)
            {
                UiKit.Error(this, "密码不能为空", "错误");
                return;
            }
            // The confirm text and title come from the caller; declining here sends nothing.
            if (!UiKit.Confirm(this, confirm, title))
            {
                return;
            }
            try
            {
                // 先做一份兜底备份，再执行破坏性操作
                JObject snap = new JObject();
                snap["kind"] = snapshotKind;
                snap["currentPassword"] = pwd;
                // A snapshot failure, thrown or returned, does not abort on its own. The user must
                // confirm again to continue without a backup.
                bool snapOk;
                try
                {
                    // Only ApiClientException is caught around the snapshot; other exception types
                    // leave RunDataOp, because the outer handler catches the same type only.
                    snapOk = _api.Post("/api/backup/snapshot", snap).Ok;
                }
                catch (ApiClientException)
                {
                    snapOk = false;
                }
                if (!snapOk)
                {
                    if (!UiKit.Confirm(this, "执行前的自动快照失败，继续执行会有数据丢失风险。仍要继续？", title))
                    {
                        return;
                    }
                }

                JObject body = new JObject();
                body["currentPassword"] = pwd;
                // The body holds only currentPassword; the caller's path decides which operation
                // runs.
                ApiResult resp = _api.Post(path, body);
                if (!Check(resp))
                {
                    return;
                }
                // A caller-supplied callback replaces the generic "已完成" message, for example
                // ShowDemoStats or ShowCleanStats.
                if (after != null)
                {
                    // The callback gets null when Data is not an object. ShowDemoStats and
                    // ShowCleanStats both accept null and then show no counts.
                    after(resp.Data as JObject);
                }
                else
                {
                    UiKit.Info(this, "已完成。", "提示");
                }
                // Reloads after either message, so the page reflects the data the operation
                // changed.
                LoadSettings();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// Takes a manual backup with kind "manual" and shows the returned path. Unlike RunDataOp
        /// there is no second confirmation: a non-empty password alone triggers the request.
        /// </summary>
        private void Snapshot()
        {
            // 取消或没输入就回车时直接回，不落任何操作
            string pwd = MainForm.PromptText("立即备份", "请输入登录密码确认", "", true);
            if (pwd == null)
            {
                return;
            }
            if (pwd.Length == 0)
            {
                UiKit.Error(this, "密码不能为空", "错误");
                return;
            }
            try
            {
                JObject body = new JObject();
                body["kind"] = "manual";
                body["currentPassword"] = pwd;
                ApiResult resp = _api.Post("/api/backup/snapshot", body);
                if (!Check(resp))
                {
                    return;
                }
                JObject data = resp.Data as JObject;
                UiKit.Info(this, "已备份到：\r\n" + PageKit.Str(data, "path"), "提示");
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// Fetches the table list, shows guidance when it is empty, otherwise opens a modal picker
        /// and passes the chosen table's id and name to QrDialog.ShowForTable.
        /// </summary>
        private void PrintTableQr()
        {
            // 选一张桌出码。门店自己建桌台，建好就有码可出。
            JArray tables;
            try
            {
                ApiResult resp = _api.Get("/api/table/list");
                if (!Check(resp))
                {
                    return;
                }
                // Data that is not an array becomes an empty list and leads to the no-tables
                // message.
                tables = resp.Data as JArray ?? new JArray();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
                return;
            }

            if (tables.Count == 0)
            {
                UiKit.Info(this, "还没有桌台。去「桌台图 → 桌台管理」建区域和桌台，自己的店自己建。", "提示");
                return;
            }

            // The using block disposes the dialog and its controls once ShowDialog returns, so the
            // choice is read before it ends.
            using (BrandForm dlg = new BrandForm())
            {
                dlg.Text = "桌码出图";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ClientSize = new Size(UiKit.Dpi(330), UiKit.Dpi(150));
                dlg.BackColor = UiKit.Bg;
                dlg.Font = UiKit.FontNormal;

                Label tip = new Label
                {
                    Text = "选一张桌，出它的顾客扫码点餐码（可另存 PNG 去打印）：",
                    AutoSize = false,
                    Location = new Point(UiKit.Dpi(14), UiKit.Dpi(14)),
                    Size = new Size(UiKit.Dpi(302), UiKit.Dpi(22)),
                    Font = UiKit.F(9f),
                    ForeColor = UiKit.TextSub
                };
                dlg.Controls.Add(tip);

                ComboBox tableBox = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(UiKit.Dpi(14), UiKit.Dpi(42)),
                    Size = new Size(UiKit.Dpi(302), UiKit.Dpi(26)),
                    Font = UiKit.FontNormal
                };
                foreach (JToken t in tables)
                {
                    tableBox.Items.Add(new QrTableChoice(
                        PageKit.Lng(t["id"]),
                        PageKit.Str(t, "name"),
                        PageKit.Str(t, "area_name")));
                }
                // Index 0 always exists here because the empty case returned earlier, so a table
                // is always preselected.
                tableBox.SelectedIndex = 0;
                dlg.Controls.Add(tableBox);

                Button okBtn = UiKit.PrimaryButton("出码", UiKit.Dpi(96), UiKit.Dpi(30), null);
                okBtn.Location = new Point(UiKit.Dpi(122), UiKit.Dpi(98));
                okBtn.Click += delegate
                {
                    // Setting DialogResult on a modal form closes it. AcceptButton and
                    // CancelButton below let Enter and Esc act like these two buttons.
                    dlg.DialogResult = DialogResult.OK;
                };
                dlg.Controls.Add(okBtn);

                Button cancelBtn = UiKit.Button("取消", UiKit.Dpi(90), UiKit.Dpi(30), null);
                cancelBtn.Location = new Point(UiKit.Dpi(226), UiKit.Dpi(98));
                cancelBtn.Click += delegate
                {
                    dlg.DialogResult = DialogResult.Cancel;
                };
                dlg.Controls.Add(cancelBtn);

                dlg.AcceptButton = okBtn;
                dlg.CancelButton = cancelBtn;

                // Closing the window any other way returns a result other than OK and shows
                // nothing.
                if (dlg.ShowDialog(this) != DialogResult.OK || tableBox.SelectedItem == null)
                {
                    return;
                }
                QrTableChoice choice = (QrTableChoice)tableBox.SelectedItem;
                QrDialog.ShowForTable(this, _api, choice.Id, choice.Name);
            }
        }

        /// <summary>
        /// Creates the data folder first when it is missing, so Explorer opens an existing folder.
        /// Any error is shown with its message.
        /// </summary>
        private void OpenDir()
        {
            try
            {
                if (!Directory.Exists(Host.DataDir))
                {
                    Directory.CreateDirectory(Host.DataDir);
                }
                Process.Start("explorer.exe", Host.DataDir);
            }
            catch (Exception ex)
            {
                UiKit.Error(this, "打开失败：" + ex.Message, "错误");
            }
        }

        private void CopyMachineCode()
        {
            try
            {
                // A null machine code copies an empty string. On failure, the error text includes
                // the code so it can be copied by hand.
                Clipboard.SetText(Host.MachineCode ?? "");
                _status.Text = "机器码已复制";
            }
            catch (Exception)
            {
                UiKit.Error(this, "复制失败，请手工抄写：" + Host.MachineCode, "错误");
            }
        }

        /// <summary>测试用的入口。把页面 Size 设成指定的逻辑宽 × 高（经 UiKit.Dpi 换算），
        /// 再走一次 PerformLayout。</summary>
        internal void LayoutForTest(int logicalW, int logicalH)
        {
            // PerformLayout makes layout run now, so sizes can be checked right after this call.
            Size = new Size(UiKit.Dpi(logicalW), UiKit.Dpi(logicalH));
            PerformLayout();
        }

        // ---------- 按钮条的分组切换 ----------

        /// <summary>所有分组的名字，按按钮条上的顺序。</summary>
        internal string[] TabTextsForTest()
        {
            return _tabNames.ToArray();
        }

        /// <summary>当前选中的分组名；没有选中时为空串。</summary>
        internal string CurrentTabForTest()
        {
            // Any index outside the list, including -1, gives an empty string.
            if (_tabIndex < 0 || _tabIndex >= _tabNames.Count)
            {
                return "";
            }
            return _tabNames[_tabIndex];
        }

        /// <summary>切到指定的那一组，供测试与快捷命令复用。</summary>
        internal void SelectTabForTest(string name)
        {
            int i = _tabNames.IndexOf(name);
            if (i < 0)
            {
                // An unknown name throws instead of doing nothing, so a misspelled name fails
                // loudly.
                throw new InvalidOperationException("设置里没有这一页：" + name);
            }
            SelectTab(i);
        }

        /// <summary>某一组里放着的那块内容区。</summary>
        internal Panel TabPageForTest(string name)
        {
            int i = _tabNames.IndexOf(name);
            // _tabPages and _tabBtns are read at the same position as _tabNames, so the three must
            // stay in the same order.
            return i >= 0 ? _tabPages[i] : null;
        }

        /// <summary>那块内容区现在是不是可见且排在内容区 Z 序最前。</summary>
        internal bool TabPageOnTopForTest(string name)
        {
            Panel p = TabPageForTest(name);
            // In a WinForms control collection, child index 0 is the front of the Z order, so this
            // means visible and on top.
            return p != null && p.Visible && _pages.Controls.GetChildIndex(p) == 0;
        }

        /// <summary>某一组按钮现在的底色，供测试断言「现在点的是哪一个」。</summary>
        internal Color TabBackForTest(string name)
        {
            int i = _tabNames.IndexOf(name);
            // An unknown name gives Color.Empty instead of throwing.
            return i >= 0 ? _tabBtns[i].BackColor : Color.Empty;
        }

        /// <summary>某一组按钮现在的字色，供测试断言「现在点的是哪一个」。</summary>
        internal Color TabForeForTest(string name)
        {
            int i = _tabNames.IndexOf(name);
            return i >= 0 ? _tabBtns[i].ForeColor : Color.Empty;
        }

        /// <summary>按钮条自己的底色。</summary>
        internal Color NavBackForTest()
        {
            return _nav.BackColor;
        }

        /// <summary>内容区自己的底色。</summary>
        internal Color PageBackForTest()
        {
            return _pages.BackColor;
        }

        /// <summary>
        /// Linear search with exact string matching. A code that matches nothing selects index 0; a
        /// match past the combo's item count leaves the selection unchanged. Example: codes
        /// {"a","b"} with code "b" selects index 1, and code "c" selects index 0.
        /// </summary>
        private static void SelectByCode(ComboBox box, string[] codes, string code)
        {
            int idx = 0;
            for (int i = 0; i < codes.Length; i++)
            {
                if (codes[i] == code)
                {
                    idx = i;
                    break;
                }
            }
            if (box.Items.Count > idx)
            {
                box.SelectedIndex = idx;
            }
        }

        private static string SelectedCode(ComboBox box, string[] codes)
        {
            int i = box.SelectedIndex;
            // A selection of -1, or one beyond the codes array, gives the first code.
            return i < 0 || i >= codes.Length ? codes[0] : codes[i];
        }

        private static void ShowDemoStats(JObject data)
        {
            // Being static, these helpers use Form.ActiveForm as the message box owner. Demo stats
            // read the "stats" object, clean stats the "tables" object, and a missing object adds
            // no counts.
            UiKit.Info(Form.ActiveForm, "演示数据已生成。" + DescribeCounts(data == null ? null : data["stats"] as JObject), "提示");
        }

        private static void ShowCleanStats(JObject data)
        {
            UiKit.Info(Form.ActiveForm, "营业数据已清理。" + DescribeCounts(data == null ? null : data["tables"] as JObject), "提示");
        }

        /// <summary>
        /// Joins each scalar property as "name value" with " · " between them and a line break in
        /// front. For example, {"a":3,"b":5} gives "\r\na 3 · b 5". A null object or one with only
        /// nested values gives an empty string.
        /// </summary>
        private static string DescribeCounts(JObject o)
        {
            if (o == null)
            {
                return "";
            }
            StringBuilder sbw = new StringBuilder();
            foreach (JProperty p in o.Properties())
            {
                // 值是对象或数组时 ToString 会得到整段 JSON 把提示条撑爆，跳过
                if (p.Value == null
                    || p.Value.Type == JTokenType.Object
                    || p.Value.Type == JTokenType.Array)
                {
                    continue;
                }
                if (sbw.Length > 0)
                {
                    sbw.Append(" · ");
                }
                sbw.Append(p.Name).Append(' ').Append(p.Value.ToString());
            }
            return sbw.Length == 0 ? "" : "\r\n" + sbw;
        }

        // ---------- 厨打设置 ----------

        private Panel BuildKpCard()
        {
            // Builds the kitchen-print card: a category grid at the top and a dish grid below it,
            // filtered by category. It stores the card, grids, filter and printer columns in
            // fields, locks each grid by permission and refits both grids when the card resizes.
            _kpCard = Card(12, 12, 740, 860, "厨打设置");
            Panel card = _kpCard;

            card.Controls.Add(SectionTitle("按分类设置（整类一起生效）", 16, 44));
            _kpCatGrid = NewKpGrid(new Point(UiKit.Dpi(16), UiKit.Dpi(70)), UiKit.Dpi(708), UiKit.Dpi(338));
            _kpCatGrid.Columns.Add(KpTextCol("分类", 140));
            _kpCatGrid.Columns.Add(KpComboCol("出单口", KpTargetTexts));
            _kpCatGrid.Columns.Add(KpComboCol("出票", KpCatModeTexts));
            // The printer column starts with KpDefaultPrinter as its only choice and is held in
            // _kpCatPrinterCol, unlike the other columns.
            _kpCatPrinterCol = KpComboCol("打印机", new[] { KpDefaultPrinter });
            _kpCatGrid.Columns.Add(_kpCatPrinterCol);
            _kpCatGrid.Columns.Add(KpTextCol("菜品数", 64));
            // WireKpGrid links the grid to SaveCategoryRow; the dish grid below is linked to
            // SaveDishRow the same way.
            WireKpGrid(_kpCatGrid, SaveCategoryRow);
            card.Controls.Add(_kpCatGrid);
            // Columns are fitted once here and again on every card resize.
            KpFitColumns(_kpCatGrid);
            // 菜品或厨打权限缺一项就锁成只读，没权限就明示锁掉
            if (!_session.HasPermission("BACK_DISH") || !_session.HasPermission("BACK_PRINT"))
            {
                // The category grid needs both BACK_DISH and BACK_PRINT, while the dish grid below
                // needs only BACK_PRINT.
                _kpCatGrid.ReadOnly = true;
            }

            card.Controls.Add(SectionTitle("按菜品设置（个别例外）", 16, 462));
            card.Controls.Add(FieldLabel("筛选分类", 16, 494, 78));
            _kpFilter = PageKit.Combo(102, 490, 220);
            // Each change of the filter selection reloads the dish list.
            _kpFilter.SelectedIndexChanged += delegate { LoadDishList(); };
            card.Controls.Add(_kpFilter);
            _kpDishGrid = NewKpGrid(new Point(UiKit.Dpi(16), UiKit.Dpi(526)), UiKit.Dpi(708), UiKit.Dpi(280));
            _kpDishGrid.Columns.Add(KpTextCol("菜品", 180));
            _kpDishGrid.Columns.Add(KpComboCol("出票", KpDishModeTexts));
            _kpDishPrinterCol = KpComboCol("指定机", new[] { KpDefaultPrinter });
            _kpDishGrid.Columns.Add(_kpDishPrinterCol);
            WireKpGrid(_kpDishGrid, SaveDishRow);
            card.Controls.Add(_kpDishGrid);
            KpFitColumns(_kpDishGrid);
            if (!_session.HasPermission("BACK_PRINT"))
            {
                _kpDishGrid.ReadOnly = true;
            }

            // 卡片尺寸变了，两张表的列一起补满
            card.Resize += delegate
            {
                // Both grids are refit on each resize, so their columns follow the card width.
                KpFitColumns(_kpCatGrid);
                KpFitColumns(_kpDishGrid);
            };
            return card;
        }

        /// <summary>
        /// Creates an editable grid with its own location and size instead of docking. Column
        /// auto-sizing is off, so widths come from KpFitColumns. EditOnEnter opens a cell for
        /// editing as soon as it gets focus, only vertical scrolling is shown and rows are 28
        /// logical units high. ReadOnly starts false and may be set to true by BuildKpCard
        /// afterwards.
        /// </summary>
        private DataGridView NewKpGrid(Point loc, int w, int h)
        {
            DataGridView g = new DataGridView();
            UiKit.StyleGrid(g, true);
            g.BorderStyle = BorderStyle.FixedSingle;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            g.Dock = DockStyle.None;
            g.Location = loc;
            g.Size = new Size(w, h);
            g.ReadOnly = false;
            g.ScrollBars = ScrollBars.Vertical;
            g.EditMode = DataGridViewEditMode.EditOnEnter;
            g.RowTemplate.Height = UiKit.Dpi(28);
            return g;
        }
    }
}
