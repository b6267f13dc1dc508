/*
 * Files a remote password-reset request for this machine and, once the provider answers with a
 * reset code, resets the admin login to DefaultPassword. On Load, Reload fetches the local license
 * status in the background and Bind shows it. DoSubmit sends shop, phone and machine code, then
 * StartPolling runs a UI timer whose ticks call QueryStatus until a ready status arrives or
 * PollMax ticks pass. ApplyReset then forces the password and sends a confirmation. Background
 * results return through Ui, and the _busy, _submitted, _polling and _resetting flags keep these
 * steps from overlapping.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarnoVik.Core.License;

namespace GarnoVik.App.Forms
{
    /// <summary>登录页「忘记密码」：向服务商申请远程重置（两步：提交 → 服务商处理 → 查询重置码）。</summary>
    public class ForgotPasswordDialog : BrandForm
    {
        public const string DefaultPassword = "123456";
        private readonly HttpLicenseRepository _repo;
        private LicenseInfo _info = new LicenseInfo();
        private readonly Label _mc = UiKit.Label("机器码：读取中…", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _shopRow = UiKit.Label("店铺名称：—", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _phoneRow = UiKit.Label("手机号：—", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _state = UiKit.Label("读取本机登记信息中…", UiKit.FontSmall, UiKit.TextSub);
        private readonly Button _submit;
        private readonly Button _queryBtn;
        private string _serverUrl = "";
        private string _machineCode = "";
        private bool _submitted;     // 已提交过申请（决定按钮文案「提交」/「重新提交」）
        private bool _resetting;     // 已命中重置码，正在恢复密码/回报确认，避免重复
        private bool _polling;        // 轮询已启动
        private bool _busy;           // 阻塞请求中（读状态 / 提交 / 查询）
        private int _pollCount;      // 已轮询次数
        /// <summary>
        /// This is a WinForms timer, so Tick runs on the UI thread and can read the state flags
        /// directly. It is started only by StartPolling and stopped by StopPolling or the
        /// FormClosed handler.
        /// </summary>
        private readonly Timer _poll = new Timer { Interval = PollMs };
        private const int PollMs = 5000;   // 每 5 秒查一次
        /// <summary>
        /// 1440 ticks × 5000 ms = 7200 s. Ticks skipped while busy do not count toward this limit.
        /// </summary>
        private const int PollMax = 1440;  // 最多 1440 次 ≈ 2 小时，超时停止避免无限轮询

        public ForgotPasswordDialog(HttpLicenseRepository repo)
        {
            _repo = repo;
            Text = "忘记密码";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(470, 434);
            BackColor = UiKit.Bg;

            var title = UiKit.Label("忘记密码 / 重置登录密码", UiKit.FontTitle);
            title.Location = new Point(24, 22);
            var intro = UiKit.Label("提交申请后由服务商处理；处理完成后本机登录密码自动恢复为 123456（无需输入重置码）", UiKit.FontSmall, UiKit.TextSub);
            intro.Location = new Point(26, 54);
            intro.MaximumSize = new Size(420, 0);

            var infoCard = new Panel { Location = new Point(24, 92), Size = new Size(422, 112), BackColor = UiKit.CardBg };
            infoCard.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, infoCard.ClientRectangle, UiKit.Divider, ButtonBorderStyle.Solid);
            _mc.Location = new Point(14, 12);
            _mc.MaximumSize = new Size(394, 0);
            _shopRow.Location = new Point(14, 44);
            _phoneRow.Location = new Point(14, 74);
            infoCard.Controls.AddRange(new Control[] { _mc, _shopRow, _phoneRow });

            var card = new Panel { Location = new Point(24, 216), Size = new Size(422, 120), BackColor = UiKit.CardBg };
            card.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, card.ClientRectangle, UiKit.Divider, ButtonBorderStyle.Solid);
            _state.AutoSize = false;
            _state.Location = new Point(14, 12);
            _state.Size = new Size(394, 96);
            card.Controls.Add(_state);

            _submit = UiKit.PrimaryButton("提交重置申请", 150, 42);
            _submit.Location = new Point(24, 356);
            _submit.Click += (s, e) => DoSubmit();
            _queryBtn = UiKit.Button("查询处理结果", 130, 42);
            _queryBtn.Location = new Point(197, 356);
            _queryBtn.Click += (s, e) => ManualQuery();
            var closeBtn = UiKit.Button("关闭", 96, 42);
            closeBtn.Location = new Point(350, 356);
            closeBtn.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { title, intro, infoCard, card, _submit, _queryBtn, closeBtn });
            // Enter triggers submit and Esc closes the dialog.
            AcceptButton = _submit;
            CancelButton = closeBtn;

            _poll.Tick += (s, e) => PollTick();
            // Reload runs on Load rather than in the constructor, so the window handle exists
            // before Ui's BeginInvoke posts results back.
            Load += (s, e) => Reload();
            // Stops polling when the dialog closes, so no further status queries start for a
            // closed window.
            FormClosed += (s, e) => _poll.Stop();
            UiKit.FitDialog(this);
        }

        /// <summary>后台读取本机机器码 + 登记信息。</summary>
        private void Reload()
        {
            // Disables both buttons and makes poll ticks skip until Bind or the error path clears
            // the flag.
            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    LicenseInfo info = _repo.Status();
                    // Status runs on a pool thread; Bind touches controls, so it is posted back
                    // through Ui.
                    Ui(() => Bind(info));
                }
                catch (Exception ex)
                {
                    string msg = Friendly(ex);
                    Ui(() => { SetBusy(false); _state.Text = "无法读取本机信息：" + msg; });
                }
            });
        }

        private void Bind(LicenseInfo info)
        {
            _info = info;
            _machineCode = info.MachineCode;
            _serverUrl = info.ServerUrl;
            SetBusy(false);
            _mc.Text = "机器码：" + (info.MachineCode.Length > 0 ? info.MachineCode : "读取失败");
            _shopRow.Text = "店铺名称：" + (info.ShopName.Length > 0 ? info.ShopName : "未登记");
            _phoneRow.Text = "手机号：" + (info.Phone.Length > 0 ? info.Phone : "未登记");
            // Before any submission only the explanatory text changes. After one, a fresh load
            // resumes polling unless a reset is already being applied.
            if (!_submitted)
                _state.Text = "本窗会把重置申请提交给服务商；服务商处理后，本机登录密码自动恢复为 123456。";
            else if (!_resetting)
                StartPolling();
        }

        private void DoSubmit()
        {
            string shop = _info.ShopName;
            string phone = _info.Phone;
            // Shop and phone come from the last loaded status; without both, the request is not
            // sent.
            if (shop.Length == 0 || phone.Length == 0)
            {
                UiKit.Error(this, "未读取到门店登记信息，请先在登录页「注册申请」填写门店名称与手机号");
                return;
            }
            if (_machineCode.Length == 0)
            {
                // An empty machine code means the status has not loaded yet or failed to load. A
                // reload is started and the user is asked to retry.
                Reload();
                UiKit.Error(this, "正在读取本机机器码，请稍候重试");
                return;
            }
            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    // Runs on a pool thread with the shop and phone read above. An empty request
                    // id only omits the number from the messages.
                    string requestId = _repo.ResetRequest(_serverUrl, shop, phone, _machineCode);
                    Ui(() =>
                    {
                        SetBusy(false);
                        // Marks the dialog as submitted, which allows ManualQuery and turns the
                        // button into resubmit. A resubmit calls StartPolling again, which does
                        // nothing while polling is already running.
                        _submitted = true;
                        _submit.Text = "重新提交申请";
                        _state.Text = "重置申请已提交" + (requestId.Length > 0 ? "（申请编号 " + requestId + "）" : "") +
                                      "。服务商处理后，本窗会自动把登录密码恢复为 123456，请稍候…";
                        UiKit.Info(this, "重置申请已提交" + (requestId.Length > 0 ? "（申请编号 " + requestId + "）" : "") +
                            "。\r\n请告知软件供应商您的门店名称与手机号，供应商处理完成后，本机登录密码会自动恢复为 123456，届时用该密码登录即可。",
                            "请联系软件供应商重置密码");
                        StartPolling();
                    });
                }
                catch (Exception ex)
                {
                    string msg = Friendly(ex);
                    Ui(() => { SetBusy(false); _state.Text = msg; });
                }
            });
        }

        private void ManualQuery()
        {
            // Querying before any submission has nothing to look up.
            if (!_submitted) { UiKit.Info(this, "请先提交重置申请。"); return; }
            QueryStatus(true);
        }

        // ---- 轮询：每 5 秒查一次重置码，命中立即重置 ----

        private void StartPolling()
        {
            // Keeps a second submission from resetting the counter of a poll that is already
            // running.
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
            // A tick that arrives during a blocking request is dropped without counting toward
            // PollMax.
            if (_busy) return; // 阻塞请求中，跳过本次
            _pollCount++;
            // With PollMs at 5000, this trips on tick 1441, after about two hours of polling.
            if (_pollCount > PollMax)
            {
                StopPolling();
                _state.Text = "仍未处理完成，可稍后重新打开本窗口查询。";
                return;
            }
            QueryStatus(false);
        }

        /// <summary>查询处理状态；一旦出码立刻触发重置。manual=true 表示用户点按钮（失败要提示）。</summary>
        private void QueryStatus(bool manual)
        {
            // Polling ticks return silently here; only a manual query shows the error.
            if (_machineCode.Length == 0)
            {
                if (manual) UiKit.Error(this, "正在读取本机机器码，请稍候重试");
                return;
            }
            if (manual) _state.Text = "正在查询处理结果…";
            // Copied before Task.Run so the background call uses the values as they were when the
            // query started.
            string serverUrl = _serverUrl;
            string machineCode = _machineCode;
            Task.Run(() =>
            {
                try
                {
                    RemoteResetStatus st = _repo.QueryResetStatus(serverUrl, machineCode);
                    Ui(() =>
                    {
                        // _resetting is rechecked on the UI thread before the code is applied,
                        // because a manual query and a poll can both return a ready answer. A
                        // manual query that is not ready shows the server's message or a default
                        // text.
                        if (st.Ready() && !_resetting)
                            ApplyReset(st.ResetCode);
                        else if (manual)
                            _state.Text = st.Message.Length == 0 ? "服务商尚未处理，请稍候再试（本窗会自动查询）。" : st.Message;
                    });
                }
                catch (Exception ex)
                {
                    // Failures of automatic polls are swallowed, and the timer tries again on the
                    // next tick.
                    if (manual)
                    {
                        string msg = Friendly(ex);
                        Ui(() => _state.Text = "查询失败：" + msg);
                    }
                }
            });
        }

        /// <summary>命中重置码：恢复 admin 密码（无需知道原密码）并停止轮询。</summary>
        private void ApplyReset(string resetCode)
        {
            // Guards against a second ready answer; _resetting stays true until the background
            // work reports back.
            if (_resetting) return;
            _resetting = true;
            // Polling stops before the reset and is not restarted if the reset fails, so a retry
            // comes from the manual query button.
            StopPolling();
            _state.Text = "服务商已处理，正在恢复密码…";
            string serverUrl = _serverUrl;
            string machineCode = _machineCode;
            Task.Run(() =>
            {
                try
                {
                    // Forces the admin password without the old one. If this throws, the
                    // confirmation below is skipped and the outer catch reports the failure.
                    _repo.ForceResetPassword("admin", resetCode, DefaultPassword);
                    // 回报确认（best-effort），失败不影响结果
                    try { _repo.ResetConfirm(serverUrl, machineCode, resetCode); } catch (Exception) { }
                    Ui(() =>
                    {
                        _resetting = false;
                        _state.Text = "登录密码已恢复为 123456，请返回登录页用该密码登录，并在登录后尽快修改密码。";
                        UiKit.Info(this, "登录密码已恢复为 123456。\r\n请返回登录页用该密码登录，并在登录后尽快修改密码。", "密码已恢复");
                    });
                }
                catch (Exception ex)
                {
                    string msg = Friendly(ex);
                    Ui(() =>
                    {
                        _resetting = false; // 允许再次重试
                        _state.Text = "恢复密码失败：" + msg + "\r\n可点「查询处理结果」重试。";
                    });
                }
            });
        }

        private void SetBusy(bool busy)
        {
            // _busy also makes PollTick skip, so no timed query starts while a status read or
            // submission is running.
            _busy = busy;
            _submit.Enabled = !busy;
            _queryBtn.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        /// <summary>切回 UI 线程更新控件；窗口已关闭/句柄失效时静默跳过。</summary>
        private void Ui(Action action)
        {
            // BeginInvoke queues the action and returns without waiting, so the pool thread does
            // not block on the UI.
            try { BeginInvoke(action); }
            catch (Exception) { /* 窗口已关闭 */ }
        }

        private static string Friendly(Exception e)
        {
            // Uses the exception message as is, and falls back to a generic text when the message
            // is empty.
            return !string.IsNullOrEmpty(e.Message) ? e.Message : "操作失败";
        }
    }
}
