/*
 * A Windows Forms page for browsing a day's orders and acting on one of them through the API. A
 * filter bar builds a query string for the order list. Selecting a grid row fetches that order's
 * detail into _current. The bottom buttons (remind, cancel a dish, reprint, refund, void) all read
 * the order number from _current rather than from the grid row, so they only work once a detail
 * fetch has succeeded. Each successful action reloads either the detail or the whole list.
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
    /// <summary>
    /// 订单管理 —— 列表 + 明细 + 操作。
    ///
    /// 整单作废需 POS_VOID 权限点，补打小票需 POS_REPRINT 权限点；退款仅对已结账单开放。
    /// </summary>
    public sealed class OrderListPage : PageBase
    {
        /// <summary>
        /// Left-hand order list; each row's Tag holds that order's JSON token, which SelectedOrder
        /// reads back.
        /// </summary>
        private readonly DataGridView _grid;
        private readonly DataGridView _items;
        private readonly TextBox _date = PageKit.Box(50, 13, 92);
        private readonly ComboBox _status = PageKit.Combo(202, 13, 108);
        private readonly TextBox _kw = PageKit.Box(376, 13, 104);
        private readonly CheckBox _openOnly = new CheckBox();
        private readonly Label _detail = new Label();
        private readonly Label _stat = new Label();

        /// <summary>
        /// Detail object of the selected order from /api/order/detail. It is null while nothing is
        /// selected or when the last detail fetch failed, and NeedOrder refuses every action in
        /// that state.
        /// </summary>
        private JObject _current;
        /// <summary>
        /// Set while LoadOrders rebuilds the grid, so the SelectionChanged events raised by
        /// clearing and refilling rows do not each trigger a detail request.
        /// </summary>
        private bool _loading;
        private Panel _bar;

        public OrderListPage(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            // The two arrays pair each column width with its header, so they must stay the same
            // length and in the same order.
            _grid = PageKit.Grid(new[] { 110, 80, 60, 66, 66, 74, 90, 70 },
                new[] { "单号", "桌台/类型", "类型", "状态", "支付", "应收", "时间", "操作员" });
            _items = PageKit.Grid(new[] { 130, 120, 40, 64, 62 },
                new[] { "菜品", "规格/加料", "数", "金额", "状态" });
            PageKit.Right(_grid, 5);
            PageKit.Right(_items, 3);

            BuildBar();
            var detail = BuildDetail();
            var bottom = BuildBottom();

            // WinForms docks controls in reverse order of addition, so _bar, the bottom panel and
            // the detail panel take their edges before _grid gets the remaining space.
            Controls.Add(_grid);
            Controls.Add(detail);
            Controls.Add(bottom);
            Controls.Add(_bar);

            // Every selection change re-fetches the detail. LoadDetail ignores these events while
            // _loading is set.
            _grid.SelectionChanged += delegate { LoadDetail(); };
        }

        /// <summary>
        /// Builds the filter bar and stores it in _bar. Almost every control change here
        /// immediately re-runs LoadOrders.
        /// </summary>
        private void BuildBar()
        {
            var bar = PageKit.Bar(52);
            // Defaults the date box to today in the same yyyy-MM-dd form that the yesterday button
            // writes.
            _date.Text = DateTime.Now.ToString("yyyy-MM-dd");

            var today = UiKit.QuickButton("今天", UiKit.Dpi(48), UiKit.Dpi(28), null);
            today.Click += delegate { _date.Text = PageKit.Today(); LoadOrders(); };
            var yesterday = UiKit.QuickButton("昨天", UiKit.Dpi(48), UiKit.Dpi(28), null);
            yesterday.Click += delegate { _date.Text = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"); LoadOrders(); };

            // The empty key is the "all statuses" entry. LoadOrders adds no status parameter when
            // the key is empty.
            _status.Items.Add(new StatusItem("", "全部状态"));
            _status.Items.Add(new StatusItem("pending", "待接单"));
            _status.Items.Add(new StatusItem("making", "制作中"));
            _status.Items.Add(new StatusItem("served", "已上齐"));
            _status.Items.Add(new StatusItem("settled", "已结账"));
            _status.Items.Add(new StatusItem("cancelled", "已取消"));
            // The index is set before the handler is attached, so filling the combo does not fire
            // a load during construction.
            _status.SelectedIndex = 0;
            _status.SelectedIndexChanged += delegate { LoadOrders(); };

            // Keyword search runs only on Enter, not on every keystroke.
            _kw.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter) LoadOrders();
            };

            _openOnly.Text = "只看未结";
            _openOnly.Font = UiKit.FontNormal;
            _openOnly.AutoSize = true;
            _openOnly.CheckedChanged += delegate { LoadOrders(); };

            var search = UiKit.PrimaryButton("查询", UiKit.Dpi(70), UiKit.Dpi(30), null);
            search.Click += delegate { LoadOrders(); };
            var refresh = UiKit.Button("刷新", UiKit.Dpi(66), UiKit.Dpi(30), null);
            // Refresh goes through OnShowPage, which currently just calls LoadOrders.
            refresh.Click += delegate { OnShowPage(); };

            _stat.AutoSize = false;
            _stat.Font = UiKit.F(9);
            _stat.ForeColor = UiKit.TextSub;

            var l1 = PageKit.Cap("日期", 0, 17, 0); var l2 = PageKit.Cap("状态", 0, 17, 0); var l3 = PageKit.Cap("关键字", 0, 17, 0);
            // x is a running cursor: each control is placed at the previous control's Right plus a
            // gap. Labels sit at y 17 and inputs at y 13 so their text lines up. Inserting a
            // control means placing it in this chain.
            int x = UiKit.Dpi(14);
            l1.Location = new Point(x, UiKit.Dpi(17)); x = l1.Right + UiKit.Dpi(6);
            _date.Location = new Point(x, UiKit.Dpi(13)); x = _date.Right + UiKit.Dpi(6);
            today.Location = new Point(x, UiKit.Dpi(13)); x = today.Right + UiKit.Dpi(6);
            yesterday.Location = new Point(x, UiKit.Dpi(13)); x = yesterday.Right + UiKit.Dpi(16);
            l2.Location = new Point(x, UiKit.Dpi(17)); x = l2.Right + UiKit.Dpi(6);
            _status.Location = new Point(x, UiKit.Dpi(13)); x = _status.Right + UiKit.Dpi(16);
            l3.Location = new Point(x, UiKit.Dpi(17)); x = l3.Right + UiKit.Dpi(6);
            _kw.Location = new Point(x, UiKit.Dpi(13)); x = _kw.Right + UiKit.Dpi(12);
            _openOnly.Location = new Point(x, UiKit.Dpi(17)); x = _openOnly.Right + UiKit.Dpi(10);
            search.Location = new Point(x, UiKit.Dpi(12)); x = search.Right + UiKit.Dpi(8);
            refresh.Location = new Point(x, UiKit.Dpi(12));

            bar.Controls.Add(l1); bar.Controls.Add(_date); bar.Controls.Add(today); bar.Controls.Add(yesterday);
            bar.Controls.Add(l2); bar.Controls.Add(_status);
            bar.Controls.Add(l3); bar.Controls.Add(_kw);
            bar.Controls.Add(_openOnly); bar.Controls.Add(search); bar.Controls.Add(refresh);
            _bar = bar;
        }

        /// <summary>
        /// Action panel docked at the bottom. Reprint and void are only visible when the session
        /// holds the matching permission; refund, remind and cancel-dish are always shown.
        /// </summary>
        private Panel BuildBottom()
        {
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = UiKit.Dpi(96), BackColor = UiKit.CardBg };
            bottom.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var pen = new Pen(UiKit.Divider))
                {
                    e.Graphics.DrawLine(pen, 0, 0, bottom.Width, 0);
                }
            };
            var remind = UiKit.QuickButton("催菜", UiKit.Dpi(78), UiKit.Dpi(32), null);
            remind.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(14));
            remind.Click += delegate { Remind(); };
            var cancelDish = UiKit.Button("退这道菜", UiKit.Dpi(96), UiKit.Dpi(32), null);
            cancelDish.Location = new Point(UiKit.Dpi(100), UiKit.Dpi(14));
            cancelDish.Click += delegate { CancelItem(); };
            var reprint = UiKit.QuickButton("补打小票", UiKit.Dpi(96), UiKit.Dpi(32), null);
            reprint.Location = new Point(UiKit.Dpi(204), UiKit.Dpi(14));
            // Visibility is decided once when the page is built, from the session passed to the
            // constructor.
            reprint.Visible = _session.HasPermission("POS_REPRINT");
            reprint.Click += delegate { Reprint(); };
            var refund = UiKit.Button("退款", UiKit.Dpi(78), UiKit.Dpi(32), null);
            refund.Location = new Point(UiKit.Dpi(308), UiKit.Dpi(14));
            refund.Click += delegate { Refund(); };
            var voidOrder = UiKit.DangerOutlineButton("整单作废", UiKit.Dpi(96), UiKit.Dpi(32), null);
            voidOrder.Location = new Point(UiKit.Dpi(394), UiKit.Dpi(14));
            voidOrder.Visible = _session.HasPermission("POS_VOID");
            voidOrder.Click += delegate { VoidOrder(); };

            var hint = new Label
            {
                Text = "Shift+右键明细行可直接退菜；退款仅对已结账单开放",
                AutoSize = false,
                Location = new Point(UiKit.Dpi(14), UiKit.Dpi(56)),
                Size = new Size(UiKit.Dpi(560), UiKit.Dpi(22)),
                Font = UiKit.F(8.5f),
                ForeColor = UiKit.TextHint
            };
            bottom.Controls.Add(remind);
            bottom.Controls.Add(cancelDish);
            bottom.Controls.Add(reprint);
            bottom.Controls.Add(refund);
            bottom.Controls.Add(voidOrder);
            bottom.Controls.Add(hint);
            _stat.Size = new Size(UiKit.Dpi(320), UiKit.Dpi(22));
            _stat.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(19));
            // Keeps the summary label right-aligned 14 scaled pixels from the panel edge whenever
            // the panel is resized.
            bottom.Resize += delegate { _stat.Location = new Point(bottom.ClientSize.Width - _stat.Width - UiKit.Dpi(14), UiKit.Dpi(19)); };
            bottom.Controls.Add(_stat);
            return bottom;
        }

        /// <summary>
        /// Right-hand panel: a header label for the order summary above the item grid. The header
        /// is added after _items so that it docks first at the top.
        /// </summary>
        private Panel BuildDetail()
        {
            var right = new Panel { Dock = DockStyle.Right, Width = UiKit.Dpi(430), BackColor = UiKit.Bg, Padding = new Padding(UiKit.Dpi(8), UiKit.Dpi(8), UiKit.Dpi(10), UiKit.Dpi(8)) };
            var head = new Panel { Dock = DockStyle.Top, Height = UiKit.Dpi(46), BackColor = UiKit.CardBg };
            _detail.AutoSize = false;
            _detail.Location = new Point(UiKit.Dpi(10), UiKit.Dpi(12));
            _detail.Size = new Size(UiKit.Dpi(400), UiKit.Dpi(24));
            _detail.Font = UiKit.F(10.5f, FontStyle.Bold);
            _detail.ForeColor = UiKit.TextMain;
            _detail.Text = "未选择订单";
            head.Controls.Add(_detail);
            right.Controls.Add(_items);
            right.Controls.Add(head);
            return right;
        }

        public override void OnShowPage()
        {
            LoadOrders();
        }

        /// <summary>
        /// Builds the list query from the filters, fills the grid and the summary, then refreshes
        /// the detail once for the first row.
        /// </summary>
        private void LoadOrders()
        {
            string date;
            // An invalid date stops the load before any request is made; the message shows the
            // expected format.
            if (!PageKit.TryDate(_date.Text, out date))
            {
                UiKit.Error(this, "日期格式应为 2026-10-25");
                return;
            }
            // If TryDate yields an empty string, today is used. Example: date 2024-05-01, status
            // settled, keyword "A 1" and open-only checked give
            // /api/order/list?date=2024-05-01&status=settled&kw=A%201&open=1.
            string path = "/api/order/list?date=" + (date.Length > 0 ? date : PageKit.Today());
            string status = _status.SelectedItem is StatusItem ? ((StatusItem)_status.SelectedItem).Key : "";
            if (status.Length > 0) path += "&status=" + status;
            string kw = _kw.Text.Trim();
            if (kw.Length > 0) path += "&kw=" + Uri.EscapeDataString(kw);
            if (_openOnly.Checked) path += "&open=1";

            // _loading is cleared in finally, so an exception cannot leave detail loading
            // disabled.
            _loading = true;
            try
            {
                var r = _api.Get(path);
                // A failed Check returns from inside try. The finally block still runs, but the
                // LoadDetail call after the try is skipped.
                if (!Check(r)) return;
                // A null or non-array payload is treated as an empty list, which clears the grid
                // and shows zero totals.
                var list = r.Data as JArray ?? new JArray();
                _grid.Rows.Clear();
                double sum = 0;
                int settled = 0;
                foreach (JToken o in list)
                {
                    string price = PageKit.Money(PageKit.Num(o["payable"]));
                    // The total adds raw numbers, and only the display string is formatted. For
                    // example, payables of 12.5 and 30 give "共 2 单 … 应收合计 ¥" followed by 42.5
                    // formatted.
                    sum += PageKit.Num(o["payable"]);
                    if ("settled".Equals(PageKit.Str(o, "status"))) settled++;
                    PageKit.AddRow(_grid, o,
                        PageKit.Str(o, "order_no"), PageKit.Str(o, "table_name"),
                        PageKit.Str(o, "orderTypeText"), PageKit.Str(o, "statusText"),
                        PageKit.Str(o, "payStatusText"), price,
                        PageKit.ShortTime(PageKit.Str(o, "create_time")),
                        PageKit.Str(o, "operator"));
                }
                _stat.Text = "共 " + list.Count + " 单　已结 " + settled + "　应收合计 ¥" + PageKit.Money(sum);
                // Setting CurrentCell selects the first row; the detail for it is loaded by the
                // LoadDetail call below, after _loading is cleared.
                if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[0];
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
            finally
            {
                _loading = false;
            }
            // This also runs after an ApiClientException was caught, so the detail pane is brought
            // in line with whatever the grid now shows.
            LoadDetail();
        }

        /// <summary>
        /// Returns the Tag of the current grid row, or null when there is no current row or the Tag
        /// is not a JToken.
        /// </summary>
        private JToken SelectedOrder()
        {
            return _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as JToken;
        }

        private JToken SelectedItem()
        {
            return _items.CurrentRow == null ? null : _items.CurrentRow.Tag as JToken;
        }

        /// <summary>
        /// Fetches the detail of the selected order into _current and fills the item grid and the
        /// header. Remind calls it after a successful request.
        /// </summary>
        private void LoadDetail()
        {
            // Ignores selection events fired while LoadOrders is rebuilding the grid.
            if (_loading) return;
            JToken sel = SelectedOrder();
            _items.Rows.Clear();
            if (sel == null)
            {
                _detail.Text = "未选择订单";
                _current = null;
                return;
            }
            string no = PageKit.Str(sel, "order_no");
            // _current is cleared before the request, so any failure below leaves the actions
            // disabled rather than pointing at the previous order.
            _current = null;
            try
            {
                var r = _api.Get("/api/order/detail?orderNo=" + Uri.EscapeDataString(no));
                if (!r.Ok)
                {
                    // A server-side failure is shown in the header label instead of a dialog.
                    _detail.Text = r.Message;
                    return;
                }
                _current = r.Data as JObject;
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
                return;
            }
            // A successful response whose data is not an object leaves the header unchanged and
            // the item grid empty.
            if (_current == null) return;
            _detail.Text = no + "　" + PageKit.Str(_current, "table_name") + "　应收 ¥"
                + PageKit.Money(PageKit.Num(_current["payable"]));

            var items = _current["items"] as JArray;
            if (items != null)
            {
                foreach (JToken it in items)
                {
                    // 规格、加料和备注合并成一格。
                    string spec = PageKit.Str(it, "spec_text");
                    string addon = PageKit.Str(it, "addon_text");
                    string remark = PageKit.Str(it, "remark");
                    // Joins the non-empty parts: spec and addon with "/", then the remark after a
                    // space. For example, "large", "egg" and "no chili" give "large/egg no chili";
                    // with only a remark the cell holds just that remark.
                    string extra = spec.Length > 0 && addon.Length > 0 ? spec + "/" + addon
                        : spec.Length > 0 ? spec : addon;
                    if (remark.Length > 0) extra = extra.Length > 0 ? extra + " " + remark : remark;
                    DataGridViewRow row = PageKit.AddRow(_items, it,
                        PageKit.Str(it, "dish_name"), extra,
                        PageKit.Qty(PageKit.Num(it["qty"])), PageKit.Money(PageKit.Num(it["amount"])),
                        PageKit.Str(it, "statusText"));
                    // Cancelled dishes stay in the list but are tinted with the hint color.
                    if ("cancelled".Equals(PageKit.Str(it, "status"))) PageKit.Tint(row, UiKit.TextHint);
                }
            }

            // The refunded total is appended to the header only when at least one refund exists.
            var refunds = _current["refunds"] as JArray;
            if (refunds != null && refunds.Count > 0)
            {
                double sum = 0;
                foreach (JToken rf in refunds) sum += PageKit.Num(rf["amount"]);
                _detail.Text += "　已退 ¥" + PageKit.Money(sum);
            }
        }

        /// <summary>
        /// Shared guard for every action. It outputs the current order number and shows a prompt
        /// when no detail is loaded or the order number is empty.
        /// </summary>
        private bool NeedOrder(out string orderNo)
        {
            orderNo = _current == null ? "" : PageKit.Str(_current, "order_no");
            if (orderNo.Length == 0)
            {
                UiKit.Info(this, "请先在左边选一张单");
                return false;
            }
            return true;
        }

        /// <summary>催菜：重打该单的后厨小票。</summary>
        private void Remind()
        {
            // Success reloads only the detail, not the list. The dialog reports the "pending"
            // count returned by the server.
            string orderNo;
            if (!NeedOrder(out orderNo)) return;
            try
            {
                var r = _api.Post("/api/order/remind", new JObject { { "orderNo", orderNo } });
                if (!Check(r)) return;
                UiKit.Info(this, "已催菜，后厨单已重打（待出 " + PageKit.Int(r.Data["pending"]) + " 道）");
                LoadDetail();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }

        /// <summary>
        /// Cancels the selected dish. It fetches the reason list, shows the reason dialog, and
        /// posts the body that the dialog builds.
        /// </summary>
        private void CancelItem()
        {
            string orderNo;
            if (!NeedOrder(out orderNo)) return;
            JToken it = SelectedItem();
            if (it == null)
            {
                UiKit.Info(this, "请先在右边选要退的那道菜");
                return;
            }
            // An item already marked cancelled is rejected locally, before any request is made.
            if ("cancelled".Equals(PageKit.Str(it, "status")))
            {
                UiKit.Info(this, "这道菜已经退过了");
                return;
            }
            string dishName = PageKit.Str(it, "dish_name");
            JObject body;
            ApiResult r;
            try
            {
                // Reasons are fetched on every use; a failed fetch ends the action before the
                // dialog opens.
                r = _api.Get("/api/refund/reasons");
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
                return;
            }
            if (!Check(r)) return;
            using (var dlg = new CancelReasonDialog(r.Data as JArray ?? new JArray(), dishName))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                body = dlg.BuildBody(orderNo, PageKit.Lng(it["id"]));
            }
            // The dialog returns a null body when it was confirmed without the required input, so
            // this is reported to the user instead of posted.
            if (body == null)
            {
                UiKit.Info(this, "请选择退菜原因并输入管理员密码");
                return;
            }
            try
            {
                var res = _api.Post("/api/order/cancel-item", body);
                if (!Check(res)) return;
                // The "cancelled" flag in the response tells a new cancellation apart from one the
                // server found already done.
                bool done = PageKit.Flag(res.Data, "cancelled");
                UiKit.Info(this, done ? "已退菜，未做的已回补库存" : "该菜此前已退过");
                // The full list is reloaded because totals and statuses may change. This resets
                // the selection to the first row.
                LoadOrders();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }

        /// <summary>
        /// Voids the whole order after a confirmation dialog and a reason prompt; no permission is
        /// checked here beyond the button's visibility.
        /// </summary>
        private void VoidOrder()
        {
            string orderNo;
            if (!NeedOrder(out orderNo)) return;
            if (!UiKit.Confirm(this, "整单作废 " + orderNo + "？未结账的菜会全部取消并回补库存。", "作废确认")) return;
            string reason = MainForm.PromptText("作废原因", "整单作废原因", "顾客取消", false);
            // A null result from PromptText means the prompt was cancelled, so nothing is sent.
            if (reason == null) return;
            try
            {
                var r = _api.Post("/api/order/void", new JObject { { "orderNo", orderNo }, { "reason", reason } });
                if (!Check(r)) return;
                UiKit.Info(this, "已作废");
                LoadOrders();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }

        /// <summary>
        /// Posts a reprint job for the current order; the server queues the print, and this page
        /// shows no result beyond the confirmation.
        /// </summary>
        private void Reprint()
        {
            string orderNo;
            if (!NeedOrder(out orderNo)) return;
            try
            {
                var r = _api.Post("/api/checkout/reprint", new JObject { { "orderNo", orderNo } });
                if (!Check(r)) return;
                UiKit.Info(this, "已投递补打任务");
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }

        /// <summary>
        /// Refunds part or all of a settled order. The ceiling is estimated locally from the loaded
        /// detail, and the server response decides whether it counted as a full refund.
        /// </summary>
        private void Refund()
        {
            string orderNo;
            if (!NeedOrder(out orderNo)) return;
            if (!"settled".Equals(PageKit.Str(_current, "status")))
            {
                UiKit.Info(this, "只有已结账的订单才能退款；未结账请用退菜或整单作废");
                return;
            }
            // 本地预估可退余额
            double refunded = 0;
            // Sums earlier refunds from the cached detail, so the figure is only as fresh as the
            // last LoadDetail.
            var refunds = _current["refunds"] as JArray;
            if (refunds != null)
            {
                foreach (JToken rf in refunds) refunded += PageKit.Num(rf["amount"]);
            }
            // Example: payable 100 with refunds of 30 and 20 gives max 50. A result at or below
            // Biz.Eps counts as fully refunded.
            double max = PageKit.Num(_current["payable"]) - refunded;
            if (max <= Biz.Eps)
            {
                UiKit.Info(this, "这单已经退完了");
                return;
            }
            string amountText = MainForm.PromptText("退款金额", "最多可退 ¥" + PageKit.Money(max), PageKit.Money(max), false);
            if (amountText == null) return;
            double amount;
            // Accepts amounts in (0, max + Eps]; the Eps margin lets the prefilled, formatted
            // maximum pass despite floating-point rounding. Parsing follows the current culture.
            if (!double.TryParse(amountText, out amount) || amount <= 0 || amount > max + Biz.Eps)
            {
                UiKit.Error(this, "退款金额需在 0 - " + PageKit.Money(max) + " 之间");
                return;
            }
            string reason = MainForm.PromptText("退款原因", "写清原因便于对账", "顾客退款", false);
            if (reason == null) return;
            // The amount is rounded to two decimals before it is sent.
            var body = new JObject
            {
                { "orderNo", orderNo },
                { "amount", Math.Round(amount, 2) },
                { "reason", reason }
            };
            try
            {
                var r = _api.Post("/api/checkout/refund", body);
                if (!Check(r)) return;
                // "full" and "amount" come from the server response, so the message shows what was
                // actually refunded, not what was entered.
                bool full = PageKit.Flag(r.Data, "full");
                UiKit.Info(this, "已退款 ¥" + PageKit.Money(PageKit.Num(r.Data["amount"]))
                    + (full ? "（整单退，已回补库存与积分）" : "（部分退）"));
                LoadOrders();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }

        /// <summary>
        /// Combo box entry pairing the status key sent to the API with its display text.
        /// </summary>
        private sealed class StatusItem
        {
            public string Key, Text;

            public StatusItem(string key, string text)
            {
                Key = key;
                Text = text;
            }

            /// <summary>
            /// ComboBox displays items through ToString, so this returns the label rather than the
            /// key.
            /// </summary>
            public override string ToString() { return Text; }
        }
    }
}
