/*
 * Runs the shift reconciliation page: it reads the current shift and its takings from the server,
 * shows them as summary cards and a payment breakdown, and lists past shifts from a chosen start
 * date. OnShowPage calls LoadCurrent and LoadHistory, and the toolbar actions for opening, closing
 * and reprinting post to the server and then call OnShowPage again. _current holds the last
 * current-shift payload and is shared state: CloseShift and Reprint read it instead of asking the
 * server. Both depend on LoadCurrent having run since the last change of shift.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;
using GarnoVik.Core.Domain;

namespace GarnoVik.App
{
    public sealed class ShiftPage : PageBase
    {
        /// <summary>
        /// Card captions in display order; BuildSummary creates one card per entry, and Render
        /// fills _kpi by fixed index, so this order must match the indexes used there.
        /// </summary>
        private static readonly string[] KpiTitles =
        {
            "营业额", "实收", "单数", "客单价", "现金", "退款", "充值", "长短款",
        };
        /// <summary>
        /// Value labels of the summary cards, filled by BuildSummary; index 7 is the cash
        /// difference card, which Render also recolours.
        /// </summary>
        private readonly Label[] _kpi = new Label[8];
        private readonly Label _shiftInfo = new Label();
        private readonly DataGridView _pay;
        private readonly DataGridView _history;
        /// <summary>
        /// Start date for the history query, typed as text and checked by PageKit.TryDate before
        /// each load.
        /// </summary>
        private readonly TextBox _from = PageKit.Box(50, 13, 108, "");
        private readonly Button _openBtn;
        private readonly Button _closeBtn;
        private Panel _bar;
        /// <summary>
        /// Last payload from /api/shift/current. It is left unchanged when the call fails or Check
        /// rejects the result, and becomes null when the payload is not a JSON object.
        /// </summary>
        private JObject _current;

        public ShiftPage(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            _pay = PageKit.Grid(new[] { 100, 100, 60 }, new[] { "支付方式", "金额", "笔数" });
            _history = PageKit.Grid(new[] { 96, 76, 90, 90, 74, 74, 74, 70, 66 },
                new[] { "班次号", "开班人", "开班时间", "交班时间", "备用金", "现金销售",
                    "营业额", "长短款", "单数" });
            PageKit.Right(_pay, 1, 2);
            PageKit.Right(_history, 4, 5, 6, 7, 8);
            _openBtn = UiKit.PrimaryButton("开班", UiKit.Dpi(80), UiKit.Dpi(30), null);
            _closeBtn = UiKit.DangerOutlineButton("交班", UiKit.Dpi(80), UiKit.Dpi(30), null);
            BuildBar();
            Panel summary = BuildSummary();
            Panel payBox = BuildPayBox();
            // Docked children are laid out starting from the last one added, so summary is added
            // after payBox to sit above it; any docking that PageKit sets on _bar and _history
            // follows the same rule.
            Controls.Add(_history);
            Controls.Add(payBox);
            Controls.Add(summary);
            Controls.Add(_bar);
        }

        private void BuildBar()
        {
            _bar = PageKit.Bar(56);
            Label title = new Label
            {
                Text = "交班对账", AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)),
                Size = new Size(UiKit.Dpi(96), UiKit.Dpi(26)),
                Font = UiKit.F(12f, FontStyle.Bold), ForeColor = UiKit.TextMain,
            };
            _openBtn.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(13));
            _openBtn.Click += (s, e) => OpenShift();
            _closeBtn.Location = new Point(UiKit.Dpi(200), UiKit.Dpi(13));
            _closeBtn.Click += (s, e) => CloseShift();
            Button refresh = UiKit.Button("刷新", UiKit.Dpi(70), UiKit.Dpi(30), null);
            refresh.Location = new Point(UiKit.Dpi(288), UiKit.Dpi(13));
            refresh.Click += (s, e) => OnShowPage();
            // The default start date is seven days before now, in the yyyy-MM-dd form that TryDate
            // is expected to accept.
            _from.Text = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
            _from.Location = new Point(UiKit.Dpi(428), UiKit.Dpi(13));
            Button query = UiKit.Button("查历史", UiKit.Dpi(76), UiKit.Dpi(30), null);
            query.Location = new Point(UiKit.Dpi(542), UiKit.Dpi(13));
            query.Click += (s, e) => LoadHistory();
            Button reprint = UiKit.QuickButton("补打交班单", UiKit.Dpi(104), UiKit.Dpi(30), null);
            reprint.Location = new Point(UiKit.Dpi(624), UiKit.Dpi(13));
            // Permission is checked once, when the page is built, so a later change in the
            // session's permissions does not show or hide the button.
            reprint.Visible = _session.HasPermission("POS_REPRINT");
            reprint.Click += (s, e) => Reprint();
            _shiftInfo.AutoSize = false;
            _shiftInfo.Location = new Point(UiKit.Dpi(742), UiKit.Dpi(18));
            _shiftInfo.Size = new Size(UiKit.Dpi(620), UiKit.Dpi(22));
            _shiftInfo.Font = UiKit.F(9f);
            _shiftInfo.ForeColor = UiKit.TextSub;
            _bar.Controls.Add(title);
            _bar.Controls.Add(_openBtn);
            _bar.Controls.Add(_closeBtn);
            _bar.Controls.Add(refresh);
            _bar.Controls.Add(PageKit.Cap("历史起", 376, 18, 50));
            _bar.Controls.Add(_from);
            _bar.Controls.Add(query);
            _bar.Controls.Add(reprint);
            _bar.Controls.Add(_shiftInfo);
        }

        private Panel BuildSummary()
        {
            Panel host = new Panel
            {
                Dock = DockStyle.Top, Height = UiKit.Dpi(104), BackColor = UiKit.Bg,
                Padding = new Padding(UiKit.Dpi(10), UiKit.Dpi(10), UiKit.Dpi(10), 0),
            };
            // Cards sit in one row at a step of 152 scaled units and are 144 wide, which leaves a
            // gap of 8. In unscaled units card 3 starts at x = 10 + 3*152 = 466.
            for (int i = 0; i < KpiTitles.Length; i++)
            {
                Panel card = new Panel
                {
                    BackColor = UiKit.CardBg,
                    Location = new Point(UiKit.Dpi(10) + i * UiKit.Dpi(152), UiKit.Dpi(10)),
                    Size = new Size(UiKit.Dpi(144), UiKit.Dpi(84)),
                };
                card.Paint += (s, e) =>
                {
                    using (Pen pen = new Pen(UiKit.Divider))
                    {
                        // Width - 1 and Height - 1 keep the right and bottom edges of the border
                        // inside the card's drawable area.
                        e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                    }
                };
                Label title = new Label
                {
                    Text = KpiTitles[i], AutoSize = false,
                    Location = new Point(UiKit.Dpi(12), UiKit.Dpi(10)),
                    Size = new Size(UiKit.Dpi(120), UiKit.Dpi(20)),
                    Font = UiKit.F(8.5f), ForeColor = UiKit.TextSub,
                };
                Label value = new Label
                {
                    Text = "0", AutoSize = false,
                    Location = new Point(UiKit.Dpi(12), UiKit.Dpi(34)),
                    Size = new Size(UiKit.Dpi(126), UiKit.Dpi(34)),
                    Font = UiKit.F(15f, FontStyle.Bold),
                    ForeColor = i == 7 ? UiKit.Primary : UiKit.TextMain,
                };
                card.Controls.Add(title);
                card.Controls.Add(value);
                _kpi[i] = value;
                host.Controls.Add(card);
            }
            return host;
        }

        private Panel BuildPayBox()
        {
            Panel host = new Panel
            {
                Dock = DockStyle.Top, Height = UiKit.Dpi(196), BackColor = UiKit.Bg,
                Padding = new Padding(UiKit.Dpi(10), UiKit.Dpi(4), UiKit.Dpi(10), UiKit.Dpi(6)),
            };
            Label title = new Label
            {
                Text = "本班收款构成", Dock = DockStyle.Top, Height = UiKit.Dpi(26),
                Font = UiKit.F(9.5f, FontStyle.Bold), ForeColor = UiKit.TextMain,
            };
            // The grid is added before the title, so if the grid fills the panel the docked title
            // still takes the top strip first.
            host.Controls.Add(_pay);
            host.Controls.Add(title);
            return host;
        }

        public override void OnShowPage()
        {
            LoadCurrent();
            LoadHistory();
        }

        private void LoadCurrent()
        {
            JObject data;
            try
            {
                // A failed Check returns before _current is assigned, so the buttons and cards
                // keep whatever the previous load showed.
                ApiResult result = _api.Get("/api/shift/current");
                if (!Check(result)) return;
                data = result.Data as JObject;
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误"); return;
            }
            _current = data;
            if (data == null) return;
            // The open flag drives the toolbar: opening is possible only when no shift is open,
            // and closing only when one is.
            bool open = PageKit.Flag(data, "open");
            _openBtn.Enabled = !open;
            _closeBtn.Enabled = open;
            JObject shift = data["shift"] as JObject;
            // A missing summary becomes an empty object, so Render reads absent keys and shows
            // zeros rather than failing.
            JObject summary = data["summary"] as JObject ?? new JObject();
            if (open && shift != null)
            {
                _shiftInfo.Text = "当前班次 " + PageKit.Str(shift, "shift_no")
                    + "　开班 " + PageKit.Str(shift, "operator") + "　"
                    + PageKit.ShortTime(PageKit.Str(shift, "open_time"))
                    + "　备用金 ¥" + PageKit.Money(PageKit.Num(shift["open_cash"]));
            }
            else
            {
                _shiftInfo.Text = "当前没有打开的班次（开班后才能结账入班）";
            }
            // Render still runs for a closed or missing shift; with no shift object the difference
            // card shows zero.
            Render(summary, shift);
        }

        private void Render(JObject sum, JObject shift)
        {
            // Cards 0 to 6 come straight from summary fields, and only card 2, the order count, is
            // shown as a whole number without the currency sign.
            _kpi[0].Text = "¥" + PageKit.Money(PageKit.Num(sum["saleTotal"]));
            _kpi[1].Text = "¥" + PageKit.Money(PageKit.Num(sum["salePayable"]));
            _kpi[2].Text = PageKit.Lng(sum["orderCount"]).ToString();
            _kpi[3].Text = "¥" + PageKit.Money(PageKit.Num(sum["avgTicket"]));
            _kpi[4].Text = "¥" + PageKit.Money(PageKit.Num(sum["cashSales"]));
            _kpi[5].Text = "¥" + PageKit.Money(PageKit.Num(sum["refundAmount"]));
            _kpi[6].Text = "¥" + PageKit.Money(PageKit.Num(sum["rechargeAmount"]));
            // A null shift counts as a difference of zero, which falls in the neutral band below.
            double diff = shift == null ? 0 : PageKit.Num(shift["diff_cash"]);
            _kpi[7].Text = (diff > 0 ? "+" : "") + PageKit.Money(diff);
            // Differences within Biz.Eps of zero count as balanced. For example -0.50 turns the
            // card to the danger colour, +0.50 to the warning colour, and 0.001 stays neutral when
            // Eps is larger.
            _kpi[7].ForeColor = diff < -Biz.Eps ? UiKit.Danger
                : diff > Biz.Eps ? UiKit.Warning : UiKit.Primary;

            _pay.Rows.Clear();
            JArray payRows = sum["payRows"] as JArray;
            if (payRows != null)
            {
                foreach (JToken token in payRows)
                {
                    PageKit.AddRow(_pay, token,
                        PageKit.Str(token, "method"),
                        PageKit.Money(PageKit.Num(token["amount"])),
                        PageKit.Lng(token["cnt"]).ToString());
                }
            }
            // This check runs before the coupon row is added, so the placeholder appears only when
            // the server sent no payment rows.
            if (_pay.Rows.Count == 0)
            {
                PageKit.AddRow(_pay, null, "本班还没有收款", "0.00", "0");
            }
            double couponCut = PageKit.Num(sum["couponCut"]);
            long couponCount = PageKit.Lng(sum["couponCount"]);
            // The coupon row is always appended last, so the grid is never empty; a positive
            // deduction such as 12.5 is shown with a leading minus.
            PageKit.AddRow(_pay, null, "优惠券抵扣",
                couponCut > 0 ? "-" + PageKit.Money(couponCut) : PageKit.Money(0), couponCount.ToString());
        }

        private void LoadHistory()
        {
            string from;
            // An unreadable date stops the load with an error and leaves the current history rows
            // untouched.
            if (!PageKit.TryDate(_from.Text, out from))
            {
                UiKit.Error(this, "日期格式应为 2026-10-25", "错误"); return;
            }
            string path = "/api/shift/list";
            // An empty date sends no from parameter, leaving the range to the server.
            if (from.Length > 0) path += "?from=" + from;
            try
            {
                ApiResult result = _api.Get(path);
                if (!Check(result)) return;
                JArray data = result.Data as JArray ?? new JArray();
                // Rows are cleared only after a successful fetch, so a failed call keeps the
                // previous list on screen.
                _history.Rows.Clear();
                foreach (JToken token in data)
                {
                    string closeTime = PageKit.Str(token, "close_time");
                    double diff = PageKit.Num(token["diff_cash"]);
                    // Reprint later reads the selected row's Tag as this shift's JSON token, so
                    // the token passed here must stay the row's source data.
                    DataGridViewRow row = PageKit.AddRow(_history, token,
                        PageKit.Str(token, "shift_no"),
                        PageKit.Str(token, "operator"),
                        PageKit.ShortTime(PageKit.Str(token, "open_time")),
                        closeTime.Length > 0 ? PageKit.ShortTime(closeTime) : "进行中",
                        PageKit.Money(PageKit.Num(token["open_cash"])),
                        PageKit.Money(PageKit.Num(token["cash_sales"])),
                        PageKit.Money(PageKit.Num(token["total_sales"])),
                        (diff > 0 ? "+" : "") + PageKit.Money(diff),
                        PageKit.Lng(token["order_count"]).ToString());
                    // A shift with no close time is still running and gets the primary tint. A
                    // closed shift is tinted as an error only when its cash difference is outside
                    // Biz.Eps.
                    if (closeTime.Length == 0)
                    {
                        PageKit.Tint(row, UiKit.Primary);
                    }
                    else if (Math.Abs(diff) > Biz.Eps)
                    {
                        PageKit.Tint(row, UiKit.Danger);
                    }
                }
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// Header texts of the history columns in display order, for tests.
        /// </summary>
        internal string[] HistoryColsForTest
        {
            get
            {
                System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
                foreach (DataGridViewColumn column in _history.Columns) list.Add(column.HeaderText);
                return list.ToArray();
            }
        }

        /// <summary>
        /// One string per payment row, made of its cell values joined by spaces and trimmed; a null
        /// cell adds only its space.
        /// </summary>
        internal string[] PayRowsForTest
        {
            get
            {
                System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
                foreach (DataGridViewRow row in _pay.Rows)
                {
                    string text = "";
                    foreach (DataGridViewCell cell in row.Cells) text += cell.Value + " ";
                    list.Add(text.Trim());
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Lets tests call Render directly without any server call.
        /// </summary>
        internal void RenderForTest(JObject sum, JObject shift)
        {
            Render(sum, shift);
        }

        // ---------------- 开班 ---------------------------------

        private void OpenShift()
        {
            // A null reply means the prompt was dismissed, and nothing is sent.
            string value = MainForm.PromptText("开班", "开班备用金（抽屉里的零钱）", "0", false);
            if (value == null) return;
            double open;
            // Parsing uses the current culture; negative amounts are rejected, and zero is allowed
            // as an empty drawer.
            if (!double.TryParse(value, out open) || open < 0)
            {
                UiKit.Error(this, "备用金需为不小于 0 的数字", "错误"); return;
            }
            try
            {
                JObject body = new JObject();
                // The float is rounded to two decimals before it is sent, so 100.456 is posted as
                // 100.46.
                body["openCash"] = Math.Round(open, 2);
                ApiResult result = _api.Post("/api/shift/open", body);
                if (!Check(result)) return;
                // When reused is set, the server kept an existing open shift instead of starting a
                // new one, and the message names that shift.
                bool reused = PageKit.Flag(result.Data, "reused");
                UiKit.Info(this, reused
                    ? "本班次还开着，已直接沿用 " + PageKit.Str(result.Data, "shiftNo")
                    : "已开班：" + PageKit.Str(result.Data, "shiftNo"), "提示");
                OnShowPage();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        // ---------------- 交班 ---------------------------------

        private void CloseShift()
        {
            // Relies on the state from the last LoadCurrent; if the shift was closed elsewhere
            // since then, the server decides the outcome of the post.
            if (_current == null || !PageKit.Flag(_current, "open"))
            {
                UiKit.Info(this, "当前没有打开的班次", "提示"); return;
            }
            JObject summary = _current["summary"] as JObject ?? new JObject();
            JObject shift = _current["shift"] as JObject ?? new JObject();
            // The dialog gets the summary and shift from _current, with empty objects in place of
            // missing parts.
            using (ShiftCloseDialog dialog = new ShiftCloseDialog(summary, shift))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                JObject body = dialog.BuildBody();
                // A null body from the dialog aborts the close even after OK.
                if (body == null) return;
                try
                {
                    ApiResult result = _api.Post("/api/shift/close", body);
                    if (!Check(result)) return;
                    // The difference in the confirmation is computed here from the counted cash in
                    // the posted body minus the dialog's expected cash, not read from the server
                    // reply. Counted 520 against expected 500 shows +20.
                    double diff = PageKit.Num(body["countedCash"]) - dialog.ExpectedCashForTest;
                    JObject data = result.Data as JObject;
                    // Each step is null-guarded so that a sparse reply still produces a message
                    // with zeros instead of failing.
                    JObject sum = data == null ? null : data["summary"] as JObject;
                    UiKit.Info(this, "已交班 " + PageKit.Str(data == null ? null : data["shift"], "shift_no")
                        + "\n营业额 ¥" + PageKit.Money(PageKit.Num(sum == null ? null : sum["salePayable"]))
                        + "\n现金销售 ¥" + PageKit.Money(PageKit.Num(sum == null ? null : sum["cashSales"]))
                        + "\n长短款 " + (diff > 0 ? "+" : "") + PageKit.Money(diff), "提示");
                    OnShowPage();
                }
                catch (ApiClientException ex)
                {
                    UiKit.Error(this, ex.Message, "错误");
                }
            }
        }

        private void Reprint()
        {
            // The open shift's number takes priority; the history selection is used only when
            // _current yields no shift number, so while a shift is open the selection is ignored.
            string shiftNo = _current == null ? "" : PageKit.Str(_current["shift"], "shift_no");
            if (shiftNo.Length == 0)
            {
                if (_history.CurrentRow == null)
                {
                    UiKit.Info(this, "请先选要补打的班次", "提示"); return;
                }
                shiftNo = PageKit.Str(_history.CurrentRow.Tag as JToken, "shift_no");
            }
            try
            {
                JObject body = new JObject();
                body["shiftNo"] = shiftNo;
                ApiResult result = _api.Post("/api/shift/reprint", body);
                if (!Check(result)) return;
                // A positive queued count means the print job was accepted; otherwise the server's
                // message is shown as the reason.
                int queued = PageKit.Int(result.Data["queued"]);
                UiKit.Info(this, queued > 0 ? "已投递交班单补打"
                    : PageKit.Str(result.Data, "message"), "提示");
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }
    }
}
