/*
 * Two WinForms dialogs live here. RegisterDialog reads the local license record on a worker thread
 * when it loads, shows its state, and submits registration, renewal or phone-change requests
 * through HttpLicenseRepository. While a request waits, a UI-thread timer asks the server for the
 * result every PollMs, and each result can lead to activation, revocation or a message. Worker
 * threads hand results back through Ui, while _info and _busy coordinate the timer, the buttons
 * and the background calls. ShiftCloseDialog shows a shift's payment summary from JSON, computes
 * expected cash as opening cash plus cash sales, and only enables confirmation once a non-negative
 * counted amount parses. Its BuildBody then produces the close request.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarnoVik.Core.License;

namespace GarnoVik.App.Forms
{
    // 注册申请对话框：
    //   1. 首次使用：填写店铺、手机，点「提交申请」，机器码自动带到服务商后台；
    //      服务商设定使用期限通过后，本机自动开通（注册码由程序自动领取，无需输入）。
    //   2. 已注册未到期：可修改手机提交续期；提交后等待服务商确认，届时自动续期。
    //   3. 授权到期：等待服务商续期后自动开通。
    // 等待服务商处理期间每 5 秒自动查询一次结果，用户无需反复操作。
    public class RegisterDialog : BrandForm
    {
        private const int PollMs = 5000; // 等待期自动查询间隔
        /// <summary>
        /// At 5000 ms per tick, 1440 ticks is 7,200,000 ms, or two hours. PollTick stops on the
        /// tick after this count, and ticks skipped while busy are not counted.
        /// </summary>
        private const int PollMax = 1440; // 最多查询约2小时后停止

        /// <summary>
        /// Every call on the repository (Status, SyncOnce, SaveShopInfo, Apply, Activate,
        /// RemoteStatus, RemoteRevoke) is made from a Task.Run worker, never on the UI thread.
        /// </summary>
        private readonly HttpLicenseRepository _repo;
        private readonly Label _mc;
        private readonly TextBox _shop;
        private readonly TextBox _phone;
        private readonly Label _state;
        private readonly Button _apply;
        private readonly Button _query;
        /// <summary>
        /// Last bound local license snapshot, replaced only in Bind. Its MachineCode and ServerUrl
        /// key every remote call, and DoApply's worker also reads it.
        /// </summary>
        private LicenseInfo _info;
        /// <summary>
        /// Guard that makes StartPolling idempotent, so a repeated start does not reset _pollCount
        /// or restart the timer.
        /// </summary>
        private bool _polling;
        /// <summary>
        /// Set only through SetBusy. While true, the apply and query buttons are disabled and
        /// PollTick skips its turn, so a timer query never overlaps a manual operation.
        /// </summary>
        private bool _busy;
        private int _pollCount;
        /// <summary>
        /// With only System.Threading.Tasks imported, this resolves to the WinForms timer, so Tick
        /// runs on the UI thread and PollTick may touch controls directly.
        /// </summary>
        private readonly Timer _poll = new Timer { Interval = PollMs };

        public RegisterDialog(HttpLicenseRepository repo, LicenseInfo initial)
        {
            _repo = repo;
            // A null initial record becomes an empty LicenseInfo, so Bind and the button handlers
            // always have an object to read before the first Reload finishes.
            _info = initial ?? new LicenseInfo();
            Text = "注册申请";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(470, 434);
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            var title = UiKit.Label("注册申请 / 续期", UiKit.FontTitle);
            title.Location = new Point(24, 22);
            var intro = UiKit.Label("提交后等待服务商审核，设定使用期限后本机自动开通（无需输入注册码）", UiKit.FontSmall, UiKit.TextSub);
            intro.Location = new Point(26, 54);
            intro.MaximumSize = new Size(420, 0);

            // Placeholder text until Bind fills in the machine code from the local record.
            _mc = UiKit.Label("机器码：读取中…", UiKit.FontSmall, UiKit.TextSub);
            _mc.Location = new Point(26, 86);
            _mc.MaximumSize = new Size(330, 0);
            var copy = UiKit.Button("复制", 64, 26, UiKit.FontSmall);
            copy.Location = new Point(382, 80);
            copy.Click += (s, e) => CopyMachineCode();

            var shopLabel = UiKit.Label("店铺名称", UiKit.FontNormal);
            shopLabel.Location = new Point(26, 122);
            _shop = UiKit.Input(332, "");
            _shop.Location = new Point(112, 118);
            var phoneLabel = UiKit.Label("手机号", UiKit.FontNormal);
            phoneLabel.Location = new Point(26, 166);
            _phone = UiKit.Input(332, "");
            _phone.Location = new Point(112, 162);

            var card = new Panel { Location = new Point(24, 210), Size = new Size(422, 132), BackColor = UiKit.CardBg };
            card.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, card.ClientRectangle, UiKit.Divider, ButtonBorderStyle.Solid);
            _state = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            // AutoSize is off so long multi-line status text wraps inside the fixed card area
            // instead of resizing the label.
            _state.AutoSize = false;
            _state.Location = new Point(14, 12);
            _state.Size = new Size(394, 108);
            card.Controls.Add(_state);

            _apply = UiKit.PrimaryButton("提交申请", 150, 42);
            _apply.Location = new Point(24, 362);
            _apply.Click += (s, e) => DoApply();
            _query = UiKit.Button("查询处理结果", 130, 42);
            _query.Location = new Point(197, 362);
            _query.Click += (s, e) => ManualQuery();
            var close = UiKit.Button("关闭", 96, 42);
            close.Location = new Point(350, 362);
            close.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { title, intro, _mc, copy, shopLabel, _shop, phoneLabel, _phone, card, _apply, _query, close });
            // Enter submits the application and Escape closes the dialog.
            AcceptButton = _apply;
            CancelButton = close;

            // Load starts the first status read, and FormClosed stops the timer so no query is
            // issued after the window is gone.
            _poll.Tick += (s, e) => PollTick();
            Load += (s, e) => Reload();
            FormClosed += (s, e) => _poll.Stop();
            UiKit.FitDialog(this);
        }

        // 读取本机授权状态（后台线程），并顺带做一次状态同步（例如到期锁机）。
        private void Reload()
        {
            // Marking busy disables both action buttons and pauses timer queries until the read
            // finishes.
            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    var info = _repo.Status();
                    var after = info;
                    // SyncOnce may change the local record, for example locking an expired
                    // machine. When it reports a change, the status is read again so the dialog
                    // shows the state after the sync.
                    if (LicenseSync.SyncOnce(_repo, info))
                        after = _repo.Status();
                    // Bind touches controls, so it is marshalled to the UI thread.
                    Ui(() =>
                    {
                        SetBusy(false);
                        Bind(after);
                    });
                }
                catch (Exception e)
                {
                    // The message is computed on the worker so the closure only captures a string.
                    string msg = Friendly(e);
                    Ui(() => { SetBusy(false); _state.Text = "无法读取授权状态：" + msg; });
                }
            });
        }

        // 按当前本机授权状态刷新界面与按钮文字。
        private void Bind(LicenseInfo info)
        {
            // The previous phone digits are captured before _info is replaced, so a change applied
            // on the server side can be reported. With an old value of 13800000000 and a new one
            // of 13900000000, the note is added. On the first bind the old value is empty and no
            // note appears.
            string oldPhone = Digits(_info.Phone);
            _info = info;
            _mc.Text = "机器码：" + (info.MachineCode.Length > 0 ? info.MachineCode : "获取失败（可重新打开本窗口）");
            // Boxes are filled only when empty, so a Bind during polling or Reload never
            // overwrites what the user is typing.
            if (_shop.Text.Trim().Length == 0 && info.ShopName.Length > 0) _shop.Text = info.ShopName;
            if (_phone.Text.Trim().Length == 0 && info.Phone.Length > 0) _phone.Text = info.Phone;
            var sb = new StringBuilder();
            if (oldPhone.Length > 0 && Digits(info.Phone).Length > 0 && Digits(info.Phone) != oldPhone)
                sb.Append("手机号已更新为 ").Append(info.Phone).Append("。\r\n");
            sb.Append("当前状态：").Append(info.Message);
            // Branches are checked in order: licensed, expired, revoked, then applied. Only the
            // licensed branch stops polling and only the applied branch starts it. The expired and
            // revoked branches leave the timer as it was.
            if (info.Licensed())
            {
                StopPolling();
                sb.Append("\r\n已授权。手机号不变 = 续期；改成新号 = 换号（服务商后台确认后本机自动生效）。");
                _apply.Text = "续期 / 修改手机号";
            }
            else if ("LICENSED_EXPIRED" == info.Status)
            {
                sb.Append("\r\n等待服务商续期后本机自动开通，无需操作。");
            }
            else if ("REVOKED" == info.Status)
            {
                sb.Append("\r\n可修改信息后重新申请注册。");
                _apply.Text = "重新申请注册";
            }
            else if (info.Applied())
            {
                sb.Append("\r\n注册申请已提交，正在等待服务商设定使用期限…（本机自动开通，无需输入注册码）");
                StartPolling();
            }
            _state.Text = sb.ToString();
        }

        // 提交申请（也用于修改手机号续期）：先把店铺/手机写回本机授权记录，再向服务商登记
        private void DoApply()
        {
            // Both fields are trimmed. IsMobile then strips non-digits, so spacing in the phone
            // number is tolerated.
            string shop = _shop.Text.Trim();
            string phone = _phone.Text.Trim();
            if (shop.Length == 0) { UiKit.Error(this, "请填写店铺名称", "错误"); return; }
            if (!IsMobile(phone)) { UiKit.Error(this, "手机号格式不正确，请填写 11 位手机号", "错误"); return; }
            // The machine code keys the application. If it is not loaded yet, a fresh Reload
            // starts and the user is asked to retry instead of sending an empty code.
            if (_info.MachineCode.Length == 0)
            {
                Reload();
                UiKit.Error(this, "正在读取本机机器码，请稍候重试", "错误");
                return;
            }
            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    // 未注册状态下，以用户最新填写的信息为准（不沿用旧值）
                    LicenseInfo cur = (_info.Licensed() || "LICENSED_EXPIRED" == _info.Status)
                        ? _info : _repo.SaveShopInfo(shop, phone);
                    // Falls back to the already-loaded machine code when the saved record comes
                    // back without one.
                    string code = cur.MachineCode.Length > 0 ? cur.MachineCode : _info.MachineCode;
                    RemoteLicenseInfo r = _repo.Apply(_info.ServerUrl, shop, phone, code,
                        DeviceInfo(), "2.4.64");
                    // Busy is cleared and the server's answer interpreted on the UI thread.
                    Ui(() => { SetBusy(false); AfterApply(r); });
                }
                catch (Exception e)
                {
                    string msg = Friendly(e);
                    Ui(() => { SetBusy(false); _state.Text = msg; });
                }
            });
        }

        // 服务商操作后的即时判定
        private void AfterApply(RemoteLicenseInfo r)
        {
            // Decide compares the local record with the server answer. Its REVOKE and ACTIVATE
            // outcomes take priority over the phone and renewal messages below.
            string decision = LicenseSync.Decide(_info, r);
            if ("REVOKE" == decision) { SyncRevoke(r.Message); return; }
            // A dated license the server already lists as expired is not activated. The code falls
            // through to the messages below and keeps waiting for a renewal.
            if ("ACTIVATE" == decision && !Expired(r))
            {
                ActivateCode(r.LicenseCode);
                return;
            }
            // Cancellation is checked before PendingPhone, so a withdrawn phone change reports the
            // kept number rather than a pending one.
            if (r.ChangeCancelled)
            {
                // 撤销上一条换号申请：本机手机号保持不变
                StopPolling();
                _state.Text = "换号申请已撤销（本机手机号保持 " + _info.Phone + "）。如需续期或再次换号，修改信息后可重新提交。";
                _apply.Text = "续期 / 修改手机号";
                return;
            }
            if (r.PendingPhone.Length > 0)
            {
                _state.Text = "换号申请已提交：" + _info.Phone + " → " + r.PendingPhone + "，等待服务商确认后自动生效（本机手机号自动更新）；号码填错可修改后重新提交。";
                StartPolling();
                return;
            }
            // Chooses renewal wording for machines that were licensed; Expired picks between the
            // wait-for-extension text and the general pending text.
            if (WasLicensed())
            {
                _state.Text = Expired(r) ? "续期申请已提交，等待服务商延长使用期限后自动开通（无需操作）。" : "续期申请已提交，正在等待服务商处理…（处理完成后本机自动续期）";
                StartPolling();
            }
            else
            {
                _state.Text = "注册申请已提交，正在等待服务商设定使用期限…（本机自动开通，无需输入注册码）";
                StartPolling();
            }
        }

        // 原本就是已授权（含已到期）
        private bool WasLicensed()
        {
            return _info.Licensed() || "LICENSED_EXPIRED" == _info.Status;
        }

        // 领取并自动激活注册码（服务商通过后）
        private void ActivateCode(string code)
        {
            // Polling stops first so a timer tick cannot decide ACTIVATE again and start a second
            // activation while this one runs.
            StopPolling();
            _state.Text = "已收到服务商授权，正在自动开通…";
            Task.Run(() =>
            {
                try
                {
                    var act = _repo.Activate(code);
                    // As in Reload, the status is re-read when the sync changed anything, so Bind
                    // sees the final local state.
                    if (LicenseSync.SyncOnce(_repo, act))
                        act = _repo.Status();
                    Ui(() =>
                    {
                        // Bind stops polling when the result is licensed and restarts it when the
                        // record is back in the applied state.
                        Bind(act);
                        // The success box appears only when activation actually produced a
                        // licensed state.
                        if (act.Licensed()) UiKit.Info(this, "注册成功，" + act.Message, "提示");
                    });
                }
                catch (Exception e)
                {
                    string msg = Friendly(e);
                    Ui(() =>
                    {
                        // An error mentioning expiry is treated as waiting for renewal and does
                        // not restart polling. Any other error restarts polling, so a later server
                        // answer can lead to another activation attempt.
                        if (msg.Contains("到期"))
                            _state.Text = msg + "（等待服务商续期后本机自动开通，无需操作）";
                        else
                        {
                            _state.Text = "已收到服务商授权，正在自动开通…（" + msg + "）";
                            StartPolling();
                        }
                    });
                }
            });
        }

        // 服务商已终止授权：按服务端状态更新本机（锁机态）
        private void SyncRevoke(string reason)
        {
            StopPolling();
            Task.Run(() =>
            {
                // A failure to record the revocation locally is ignored, and the dialog still
                // shows the termination and offers a new application.
                try { _repo.RemoteRevoke(_info.MachineCode, reason); }
                catch (Exception) { }
                Ui(() =>
                {
                    _state.Text = "授权已被服务商终止：" + reason;
                    _apply.Text = "重新申请注册";
                });
            });
        }

        // 开始每 5 秒自动查询
        private void StartPolling()
        {
            // Returns early when already polling, so the two-hour budget is counted from the first
            // start, not from each resubmission.
            if (_polling) return;
            _polling = true;
            _pollCount = 0;
            _poll.Start();
        }

        private void StopPolling()
        {
            _polling = false;
            _poll.Stop();
        }

        private void PollTick()
        {
            // A skipped tick does not increment _pollCount, so busy periods do not use up the
            // polling budget.
            if (_busy) return; // 手动操作进行中，跳过本轮
            _pollCount++;
            // On tick 1441 polling stops for good until the window is reopened or something calls
            // StartPolling again.
            if (_pollCount > PollMax) { StopPolling(); _state.Text = "仍未收到服务商的处理结果，可稍后重新打开本窗口自动检查。"; return; }
            // The code and URL are read on the UI thread and captured, so the worker does not read
            // _info while Bind might replace it.
            string code = _info.MachineCode;
            string url = _info.ServerUrl;
            Task.Run(() =>
            {
                try
                {
                    // Network errors are swallowed. The next tick simply tries again.
                    var r = _repo.RemoteStatus(url, code);
                    Ui(() => HandlePolled(r, false));
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// A manual query uses the same interpretation as the timer, but reports failures and the
        /// still-waiting state to the user.
        /// </summary>
        private void ManualQuery()
        {
            // Without a machine code there is nothing to query, so only a fresh status read is
            // started.
            if (_info.MachineCode.Length == 0) { Reload(); return; }
            // Queries only when an application exists or the machine was licensed; otherwise the
            // server would have nothing for this machine.
            if (!_info.Applied() && !WasLicensed())
            {
                UiKit.Info(this, "请先提交注册申请。", "提示");
                return;
            }
            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    var r = _repo.RemoteStatus(_info.ServerUrl, _info.MachineCode);
                    Ui(() => { SetBusy(false); HandlePolled(r, true); });
                }
                catch (Exception e)
                {
                    string msg = Friendly(e);
                    Ui(() => { SetBusy(false); _state.Text = "查询失败：" + msg; });
                }
            });
        }

        /// <summary>
        /// Shared by timer and manual queries. The manual flag only decides whether the
        /// still-waiting message is shown.
        /// </summary>
        private void HandlePolled(RemoteLicenseInfo r, bool manual)
        {
            if (r == null) return;
            string decision = LicenseSync.Decide(_info, r);
            if ("REVOKE" == decision) { SyncRevoke(r.Message); return; }
            if ("ACTIVATE" == decision)
            {
                // An expired dated license only updates the message. Polling is not stopped, so
                // later ticks can still pick up the renewal.
                if (Expired(r))
                {
                    _state.Text = "当前授权期限（至 " + r.ExpireAt + "）已到期，等待服务商续期后自动开通（无需操作）。";
                    return;
                }
                ActivateCode(r.LicenseCode);
                return;
            }
            // A licensed machine whose approved server record now carries a different phone has
            // had its number change confirmed. Example: local digits 13800000000, server digits
            // 13900000000. Reload re-reads and syncs the local record, and Bind then reports the
            // new number.
            if (_info.Licensed() && r.ApprovedWithCode() && Digits(r.Phone).Length > 0 && Digits(r.Phone) != Digits(_info.Phone))
            {
                StopPolling();
                Reload(); // 换号已生效：重新读取本机授权并显示
                return;
            }
            if (r.PendingPhone.Length > 0)
            {
                _state.Text = "换号申请已提交（" + _info.Phone + " → " + r.PendingPhone + "），等待服务商确认后自动生效；号码填错可修改后重新提交。";
                return;
            }
            if (r.RenewAt.Length > 0)
            {
                _state.Text = "续期申请已提交，等待服务商延长使用期限后自动开通。";
                return;
            }
            // A settled answer with a message, such as a rejection, is shown as is.
            if (!r.Pending() && r.Message.Length > 0)
            {
                _state.Text = r.Message;
                return;
            }
            // 仍在等待：不覆盖页面（保留用户正在填写的修改），由自动轮询继续刷新
            if (manual) _state.Text = "服务商尚未处理完成，请稍候（本窗口会自动查询）。";
        }

        private void CopyMachineCode()
        {
            if (_info.MachineCode.Length == 0)
            {
                UiKit.Error(this, "机器码尚未读取到，请稍候重试", "错误");
                return;
            }
            try
            {
                // Any clipboard exception is swallowed, so the confirmation only appears when
                // SetText returns normally.
                Clipboard.SetText(_info.MachineCode);
                UiKit.Info(this, "机器码已复制", "提示");
            }
            catch (Exception) { }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _apply.Enabled = !busy;
            _query.Enabled = !busy;
            // The wait cursor gives feedback because the buttons are the only other sign of work
            // in progress.
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        private void Ui(Action action)
        {
            // BeginInvoke queues the action on the UI thread without blocking the worker.
            // Exceptions are swallowed because it throws once the window handle is gone, for
            // example after closing mid-request.
            try { BeginInvoke(action); } catch (Exception) { }
        }

        private static bool Expired(RemoteLicenseInfo r)
        {
            // Only DATED licenses can expire. Any other kind, a null answer or an unparseable
            // ExpireAt counts as not expired.
            if (r == null || "DATED" != r.Kind) return false;
            DateTime d;
            // Only date parts are compared, so a license ending today still counts as valid and
            // becomes expired from the next day.
            return DateTime.TryParse(r.ExpireAt, out d) && d.Date < DateTime.Today;
        }

        private static bool IsMobile(string text)
        {
            // The pattern runs on the extracted digits, so separators are ignored. The 11 digits
            // must start with 1 followed by 3–9, and a leading country code makes 13 digits and
            // fails.
            return System.Text.RegularExpressions.Regex.IsMatch(Digits(text), @"^1[3-9]\d{9}$");
        }

        private static string Digits(string s)
        {
            // A null input gives an empty string, so callers can compare lengths without null
            // checks.
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            // Keeps ASCII 0–9 only. Full-width digits and every other character are dropped.
            foreach (char c in s) { if (c >= '0' && c <= '9') sb.Append(c); }
            return sb.ToString();
        }

        private static string DeviceInfo()
        {
            // The OS version string is the device description sent with an application.
            return Environment.OSVersion.VersionString;
        }

        private static string Friendly(Exception e)
        {
            // Gives a generic text when an exception carries no message, so the status label never
            // ends up blank.
            return string.IsNullOrEmpty(e.Message) ? "操作失败" : e.Message;
        }

    }

    /// <summary>
    /// Shift-close reconciliation dialog: the caller passes the summary and shift JSON, checks
    /// DialogResult.OK, and takes the request from BuildBody.
    /// </summary>
    internal sealed class ShiftCloseDialog : BrandForm
    {
        private readonly Newtonsoft.Json.Linq.JObject _summary;
        private readonly Newtonsoft.Json.Linq.JObject _shift;
        /// <summary>
        /// Expected drawer cash, fixed at construction and rounded to 2 decimals.
        /// </summary>
        private readonly double _expected;
        private readonly TextBox _box = new TextBox();
        private readonly TextBox _counted = new TextBox();
        private readonly TextBox _remark = new TextBox();
        private readonly Label _diff = new Label();
        private readonly Label _warn = new Label();
        private readonly Button _ok;
        /// <summary>
        /// Last rounded difference set by UpdateDiff. BuildBody reads it to set confirmDiff.
        /// </summary>
        private double _diffValue;

        /// <summary>
        /// Test-only accessors exposing computed values and control state without showing the
        /// dialog.
        /// </summary>
        internal double ExpectedCashForTest { get { return _expected; } }
        internal string SummaryTextForTest { get { return _box.Text; } }
        internal string DiffTextForTest { get { return _diff.Text; } }
        internal Color DiffColorForTest { get { return _diff.ForeColor; } }
        internal bool ConfirmEnabledForTest { get { return _ok.Enabled; } }

        internal ShiftCloseDialog(Newtonsoft.Json.Linq.JObject summary, Newtonsoft.Json.Linq.JObject shift)
        {
            // Null arguments become empty objects, so the key lookups below can be written
            // unconditionally.
            _summary = summary ?? new Newtonsoft.Json.Linq.JObject();
            _shift = shift ?? new Newtonsoft.Json.Linq.JObject();
            double openCash = PageKit.Num(_shift["open_cash"]);
            double cashSales = PageKit.Num(_summary["cashSales"]);
            // Example: open_cash 500 and cashSales 1234.567 give 1734.567, which rounds to
            // 1734.57.
            _expected = Math.Round(openCash + cashSales, 2);
            Text = "交班对账";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(460), UiKit.Dpi(560));

            var tip = new Label { Text = "核对本班收款，点清实点现金后交班", Location = new Point(UiKit.Dpi(14), UiKit.Dpi(12)), Size = new Size(UiKit.Dpi(432), UiKit.Dpi(24)), Font = UiKit.F(11, FontStyle.Bold), ForeColor = UiKit.TextMain };
            Controls.Add(tip);
            _box.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(40));
            _box.Size = new Size(UiKit.Dpi(432), UiKit.Dpi(250));
            _box.Multiline = true;
            _box.ReadOnly = true;
            _box.ScrollBars = ScrollBars.Vertical;
            _box.BorderStyle = BorderStyle.FixedSingle;
            _box.BackColor = UiKit.CardBg;
            _box.ForeColor = UiKit.TextMain;
            _box.Font = UiKit.F(10f);
            _box.Text = BuildSummaryText(openCash, cashSales);
            Controls.Add(_box);

            var cLabel = new Label { Text = "实点现金（抽屉里实际点出的钱）", Location = new Point(UiKit.Dpi(14), UiKit.Dpi(300)), Size = new Size(UiKit.Dpi(300), UiKit.Dpi(20)), ForeColor = UiKit.TextSub };
            Controls.Add(cLabel);
            _counted.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(322));
            _counted.Size = new Size(UiKit.Dpi(200), UiKit.Dpi(28));
            _counted.BackColor = UiKit.CardBg;
            _counted.ForeColor = UiKit.TextMain;
            _counted.Font = UiKit.F(11, FontStyle.Bold);
            _counted.TextChanged += (s, e) => UpdateDiff();
            Controls.Add(_counted);
            _diff.Location = new Point(UiKit.Dpi(226), UiKit.Dpi(322));
            _diff.Size = new Size(UiKit.Dpi(220), UiKit.Dpi(28));
            _diff.Font = UiKit.F(11, FontStyle.Bold);
            _diff.TextAlign = ContentAlignment.MiddleLeft;
            _diff.Text = "差额 —";
            _diff.ForeColor = UiKit.TextSub;
            Controls.Add(_diff);
            _warn.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(356));
            _warn.Size = new Size(UiKit.Dpi(432), UiKit.Dpi(22));
            _warn.Font = UiKit.F(9.5f, FontStyle.Bold);
            _warn.ForeColor = UiKit.Danger;
            Controls.Add(_warn);

            var rLabel = new Label { Text = "交班备注（可不填）", Location = new Point(UiKit.Dpi(14), UiKit.Dpi(384)), Size = new Size(UiKit.Dpi(300), UiKit.Dpi(20)), ForeColor = UiKit.TextSub };
            Controls.Add(rLabel);
            _remark.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(406));
            _remark.Size = new Size(UiKit.Dpi(432), UiKit.Dpi(26));
            _remark.BackColor = UiKit.CardBg;
            _remark.ForeColor = UiKit.TextMain;
            Controls.Add(_remark);

            var note = new Label { Text = "交班后本班不能再结账，交班单自动打印到前台小票机", Location = new Point(UiKit.Dpi(14), UiKit.Dpi(440)), Size = new Size(UiKit.Dpi(432), UiKit.Dpi(20)), ForeColor = UiKit.TextHint };
            Controls.Add(note);

            _ok = UiKit.PrimaryButton("确认交班", UiKit.Dpi(210), UiKit.Dpi(40), UiKit.F(11, FontStyle.Bold));
            _ok.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(496));
            // Confirmation stays disabled until UpdateDiff sees a valid counted amount.
            _ok.Enabled = false;
            _ok.Click += (s, e) =>
            {
                // BuildBody repeats the validation. A null body keeps the dialog open instead of
                // returning OK.
                if (BuildBody() == null) return;
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(_ok);
            var cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(40));
            cancel.Location = new Point(UiKit.Dpi(350), UiKit.Dpi(496));
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        private string BuildSummaryText(double openCash, double cashSales)
        {
            var sb = new StringBuilder();
            sb.AppendLine("本班收款（分支付方式）");
            // A missing or non-array payRows value yields no per-method lines, but the totals
            // below still appear.
            var rows = _summary["payRows"] as Newtonsoft.Json.Linq.JArray;
            if (rows != null)
            {
                foreach (var item in rows)
                    sb.AppendLine(Line(PageKit.Str(item, "method"),
                        PageKit.Money(PageKit.Num(item["amount"])),
                        PageKit.Lng(item["cnt"]) + "笔"));
            }
            sb.AppendLine(Line("优惠券抵扣", PageKit.Money(PageKit.Num(_summary["couponCut"])),
                PageKit.Lng(_summary["couponCount"]) + "单"));
            sb.AppendLine(Line("退款", PageKit.Money(PageKit.Num(_summary["refundAmount"])),
                PageKit.Lng(_summary["refundCount"]) + "笔"));
            double salePayable = PageKit.Num(_summary["salePayable"]);
            double paySum = PageKit.Num(_summary["paySum"]);
            sb.AppendLine(Line("实收合计", PageKit.Money(salePayable), "订单 " + PageKit.Lng(_summary["orderCount"])));
            // A half-cent tolerance keeps floating-point noise, such as 0.1 + 0.2 against 0.3,
            // from being reported as unbalanced.
            bool balanced = Math.Abs(paySum - salePayable) < 0.005;
            sb.AppendLine(balanced
                ? "支付合计 " + PageKit.Money(paySum) + " = 实收（对平）"
                : "支付合计 " + PageKit.Money(paySum) + " ≠ 实收 " + PageKit.Money(salePayable) + "（不平！）");
            sb.AppendLine("应有现金 = 备用金 " + PageKit.Money(openCash) + " + 现金销售 " + PageKit.Money(cashSales) + " = " + PageKit.Money(_expected));
            return sb.ToString();
        }

        private static string Line(string name, string money, string cnt)
        {
            // Names are padded with ideographic spaces to 8 characters so CJK labels line up, and
            // amounts are right-aligned in 10 characters. Longer names are not cut.
            return name.PadRight(8, '　') + money.PadLeft(10) + "  " + cnt;
        }

        private void UpdateDiff()
        {
            string raw = _counted.Text.Trim();
            double counted = 0;
            // Empty, unparseable (current-culture parsing) or negative input is invalid and resets
            // the difference to zero.
            bool valid = raw.Length > 0 && double.TryParse(raw, out counted) && counted >= 0;
            _ok.Enabled = valid;
            if (!valid)
            {
                _diffValue = 0;
                _diff.Text = "差额 —";
                _diff.ForeColor = UiKit.TextSub;
                _warn.Text = "";
                _ok.Text = "确认交班";
                return;
            }
            // Example: with 1734.57 expected, counting 1700 gives -34.57 in the danger colour and
            // counting 1750 gives +15.43 in the warning colour. An exact match uses the primary
            // colour and shows no warning.
            _diffValue = Math.Round(counted - _expected, 2);
            bool mismatch = Math.Abs(_diffValue) > 0.005;
            _diff.Text = "差额 " + (_diffValue > 0 ? "+" : "") + _diffValue.ToString("0.00") + " 元";
            _diff.ForeColor = _diffValue < -0.005 ? UiKit.Danger : (_diffValue > 0.005 ? UiKit.Warning : UiKit.Primary);
            // A mismatch does not block closing. It shows a warning and relabels the button so the
            // close is recorded as a confirmed difference.
            _warn.Text = mismatch ? "⚠ 现金对不上：请点清差额、查清楚再交班（差额已核对才放行）" : "";
            _ok.Text = mismatch ? "确认交班（差额已核对）" : "确认交班";
        }

        internal Newtonsoft.Json.Linq.JObject BuildBodyForTest()
        {
            string raw = _counted.Text.Trim();
            double counted;
            // Same rules as UpdateDiff, so a null body matches exactly the state where the confirm
            // button is disabled.
            if (raw.Length == 0 || !double.TryParse(raw, out counted) || counted < 0) return null;
            return new Newtonsoft.Json.Linq.JObject
            {
                ["countedCash"] = Math.Round(counted, 2),
                ["remark"] = _remark.Text.Trim(),
                ["confirmDiff"] = Math.Abs(_diffValue) > 0.005
            };
        }

        /// <summary>
        /// The path used by the confirm button; it delegates to the same builder the tests call.
        /// </summary>
        internal Newtonsoft.Json.Linq.JObject BuildBody() { return BuildBodyForTest(); }

        internal void SetCountedForTest(string text)
        {
            // Assigning Text raises TextChanged when the value differs, so UpdateDiff refreshes
            // the difference, warning and button state just as typing would.
            _counted.Text = text ?? "";
        }

        internal void SetRemarkForTest(string remark)
        {
            _remark.Text = remark ?? "";
        }
    }
}
