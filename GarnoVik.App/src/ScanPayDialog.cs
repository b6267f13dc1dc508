/*
 * Runs a modal scan-to-pay dialog. The cashier scans or types a customer payment code; Submit
 * locks the inputs and passes a JSON request to RunFlow on a background thread. RunFlow either
 * finishes at once, reports a failure, or hands off to PollUntilDecided. All control updates from
 * that thread go through Ui, which queues them with BeginInvoke. Done alone sets Paid and the
 * payment fields, then closes the form with OK, and the caller reads those properties from the
 * dialog that Show returns.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;
using GarnoVik.Core.Pay;

namespace GarnoVik.App
{
    /// <summary>
    /// 扫码枪兼容的扫码收款弹窗（结算小票"扫码收款"方式）。焦点默认停在付款码框：
    /// 扫码枪扫顾客付款码 → 自动回车 → POST /api/pay/scan → 若通道立刻成功就直接当收款成立；
    /// 若仍在进行中，客户端按 /api/pay/scan/query 轮询（2 秒一次、最多 30 次）直到终态。
    /// Paid=true 才算收到钱；PayMethod/PayProvider 分别写收款方式和通道，PayOrderId 带平台收款单号。
    /// </summary>
    internal sealed class ScanPayDialog : BrandForm
    {
        /// <summary>
        /// With MaxPolls this gives a polling budget of 30 × 2000 ms = 60 seconds, the same figure
        /// the timeout message reports.
        /// </summary>
        private const int PollMs = 2000;
        private const int MaxPolls = 30;

        private readonly ApiClient _api;
        private readonly double _amount;

        private readonly TextBox _code;
        private readonly Button _go;
        private readonly Button _cancel;
        private readonly Label _state = new Label();
        /// <summary>
        /// Set from a submitted code until a failure is handed back to the UI. While it is set,
        /// Submit ignores repeats and FormClosing blocks a user close. Done never clears it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set only when polling runs out. After that failure it keeps the code box and pay button
        /// disabled, so only the close button stays usable.
        /// </summary>
        private bool _undecided;

        internal bool Paid { get; private set; }
        internal string PayMethod { get; private set; }
        internal string PayProvider { get; private set; }
        internal string PayOrderId { get; private set; }

        private ScanPayDialog(ApiClient api, double amount)
        {
            _api = api;
            _amount = amount;
            // These start empty so a caller reading them after a cancel or failure gets "" rather
            // than null.
            PayMethod = "";
            PayProvider = "";
            PayOrderId = "";

            Text = "扫码收款";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 306);
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;

            // The amount uses the invariant culture with two decimals, so 12.5 shows as 12.50 on
            // any locale.
            Label title = new Label
            {
                Text = "扫码收款 · 应收 ¥" + amount.ToString("0.00", CultureInfo.InvariantCulture),
                AutoSize = false,
                Location = new Point(20, 18),
                Size = new Size(400, 30),
                Font = UiKit.F(12.5f, FontStyle.Bold),
                ForeColor = UiKit.TextMain,
            };
            Label tips = new Label
            {
                Text = "用扫码枪扫顾客的微信/支付宝付款码，或手输付款码后按回车。\r\n"
                     + "金额按本单应收全额收；要拆开付就先收现金再扫码，不能扫两次。",
                AutoSize = false,
                Location = new Point(20, 52),
                Size = new Size(400, 44),
                Font = UiKit.F(9f),
                ForeColor = UiKit.TextSub,
            };
            _code = UiKit.Input(400, "");
            _code.Location = new Point(20, 104);
            _code.Height = 38;
            _code.Font = UiKit.F(15f, FontStyle.Bold);
            _code.ForeColor = UiKit.TextMain;
            _go = UiKit.PrimaryButton("收款", 140, 40, UiKit.F(11f, FontStyle.Bold));
            _go.Location = new Point(20, 156);
            _go.Click += (s, e) => Submit();
            _cancel = UiKit.Button("取消", 100, 40);
            _cancel.Location = new Point(172, 156);
            _cancel.DialogResult = DialogResult.Cancel;
            _state.AutoSize = false;
            _state.Location = new Point(20, 206);
            _state.Size = new Size(400, 84);
            _state.Font = UiKit.F(9.5f);
            _state.ForeColor = UiKit.TextSub;
            _state.Text = "等待扫顾客付款码…";

            Controls.AddRange(new Control[] { title, tips, _code, _go, _cancel, _state });
            // Enter in the code box clicks _go, so a scanner's trailing Enter reaches Submit.
            AcceptButton = _go;
            CancelButton = _cancel;
            FormClosing += (s, e) =>
            {
                // Only user closes are blocked while busy. Done sets OK before calling Close, so
                // that close goes through even with _busy still true.
                if (_busy && DialogResult != DialogResult.OK && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            };
            Load += (s, e) =>
            {
                try { UiKit.DarkTitleBar(this); } catch (Exception) { }
                _code.Focus();
            };
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Blocks until the dialog closes, then returns it so the caller can read Paid and the Pay*
        /// properties.
        /// </summary>
        internal static ScanPayDialog Show(IWin32Window owner, ApiClient api, double amount)
        {
            var dlg = new ScanPayDialog(api, amount);
            dlg.ShowDialog(owner);
            return dlg;
        }

        private void Submit()
        {
            if (_busy) return;
            string code = _code.Text.Trim();
            // A code shorter than 8 characters after trimming is rejected before any request, and
            // the inputs stay enabled.
            if (code.Length < 8)
            {
                SetState("请先扫顾客的付款码（或手输付款码）", true);
                _code.Focus();
                return;
            }
            _busy = true;
            _code.Enabled = false;
            _go.Enabled = false;
            _cancel.Text = "关闭";
            _cancel.Enabled = false;
            SetState("支付中，请让顾客在付款码页面确认…", false);
            var body = new JObject
            {
                { "amount", _amount },
                { "authCode", code },
                { "goodsName", "餐饮收银" },
            };
            // The network calls run on a thread-pool thread so the form stays responsive. From
            // here on, changes reach the UI only through Ui.
            Task.Run(() => RunFlow(body));
        }

        // ---- 后台执行：先付 → 直接终态则完成 → 轮询查单 → 完成/回填 ----
        private void RunFlow(JObject body)
        {
            string failText = null;
            try
            {
                ApiResult r = _api.Post("/api/pay/scan", body);
                if (!r.Ok)
                {
                    failText = r.Message.Length > 0 ? r.Message : "扫码收款失败";
                }
                else
                {
                    JObject data = r.Data as JObject;
                    string orderId = Str(data, "orderId");
                    string status = Str(data, "status");
                    string provider = Str(data, "provider");
                    string channel = Str(data, "channel");
                    // If the response has no channel, accountType is used instead. Either value
                    // feeds MethodName in Done.
                    if (channel.Length == 0) channel = Str(data, "accountType");
                    switch (ScanPayKit.Verdict(status))
                    {
                        case ScanVerdict.Paid:
                            Done(provider, channel, orderId);
                            return;
                        case ScanVerdict.Failed:
                            failText = ScanPayKit.FailText(status, Str(data, "message"));
                            break;
                        default:
                            // 进行中：继续按平台收款单号轮询
                            if (orderId.Length == 0)
                            {
                                // With no order id there is nothing to query, so this counts as a
                                // failure. _undecided stays false, which leaves the code box
                                // usable.
                                failText = "扫码收款没有返回单号，请到商户后台核对这笔交易后再结账";
                            }
                            else
                            {
                                failText = PollUntilDecided(orderId, provider, channel);
                                // A null return means PollUntilDecided already called Done, so the
                                // failure handling below must not run.
                                if (failText == null) return; // 已 Done
                            }
                            break;
                    }
                }
            }
            catch (ApiClientException ex)
            {
                failText = ex.Message;
            }
            catch (Exception ex)
            {
                failText = "扫码收款异常：" + ex.Message;
            }
            string msg = failText ?? "扫码收款失败";
            Ui(() =>
            {
                _busy = false;
                _cancel.Enabled = true;
                // After a polling timeout both inputs stay disabled. Otherwise the previous code
                // is selected so a rescan overwrites it.
                _code.Enabled = !_undecided;
                _go.Enabled = !_undecided;
                _code.Focus();
                _code.SelectAll();
                SetState(msg, true);
            });
        }

        private string PollUntilDecided(string orderId, string provider, string channel)
        {
            for (int i = 0; i < MaxPolls; i++)
            {
                // This is the elapsed time shown before each wait: i = 0 gives 2 seconds and i =
                // 29 gives 60.
                int secs = (i + 1) * PollMs / 1000;
                Ui(() => SetState("等待顾客完成付款…（已 " + secs + " 秒）", false));
                try
                {
                    System.Threading.Thread.Sleep(PollMs);
                    ApiResult q = _api.Post("/api/pay/scan/query", new JObject { { "orderId", orderId } });
                    // A failed query, or a reply without an object body, is treated as still
                    // pending and uses up one attempt.
                    if (!q.Ok || !(q.Data is JObject qd)) continue;
                    string status = Str(qd, "status");
                    ScanVerdict v = ScanPayKit.Verdict(status);
                    if (v == ScanVerdict.Paid)
                    {
                        Done(provider, channel, orderId);
                        return null;
                    }
                    if (v == ScanVerdict.Failed)
                    {
                        return ScanPayKit.FailText(status, Str(qd, "message"));
                    }
                }
                catch (ApiClientException) { /* 单次网络抖动，下一轮再查 */ }
            }
            // Reached only when every attempt stayed pending or got no usable answer, so the
            // outcome of the charge is unknown.
            _undecided = true;
            return ScanPayKit.FailText("TIME_OUT", "查单 60 秒仍未返回结果，单号 " + orderId);
        }

        private void Done(string provider, string channel, string orderId)
        {
            // This runs on the worker thread. The properties are set before the UI callback so
            // they are already in place when ShowDialog returns.
            PayProvider = provider ?? "";
            PayMethod = ScanPayKit.MethodName(provider, channel);
            PayOrderId = orderId ?? "";
            Paid = true;
            Ui(() =>
            {
                SetState("支付成功 ¥" + _amount.ToString("0.00", CultureInfo.InvariantCulture)
                    + "（" + ScanPayKit.ProviderText(PayProvider) + " · " + PayMethod + "）",
                    false);
                DialogResult = DialogResult.OK;
                Close();
            });
        }

        private void SetState(string text, bool bad)
        {
            // This is also reached through Ui after the window may have closed, so a disposed form
            // is left untouched.
            if (IsDisposed) return;
            _state.Text = text;
            _state.ForeColor = bad ? UiKit.Danger : UiKit.TextSub;
        }

        private void Ui(Action action)
        {
            try
            {
                // Without a handle BeginInvoke cannot post, so the update is dropped. Exceptions
                // from the window closing in between are swallowed as well.
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(action);
            }
            catch (Exception) { /* window closed */ }
        }

        private static string Str(JObject o, string key)
        {
            // A missing key or a JSON null gives an empty string, never null, so callers can test
            // Length directly.
            if (o == null || o[key] == null || o[key].Type == JTokenType.Null) return "";
            return (o[key].ToString() ?? "").Trim();
        }
    }
}
