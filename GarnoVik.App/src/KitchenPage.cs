/*
 * Drives a kitchen display page that lists open orders in one grid and the dishes of the selected
 * order in a second grid. A timer or the refresh button calls LoadOrders, which filters the
 * server's open orders to recent pending or making ones and fills the order grid. It then reloads
 * the selected order's dishes, keeping the chosen order number and dish id across each refresh.
 * Buttons and double-clicks post a status change and, on success, rerun the same silent refresh. A
 * separate query counts failed print jobs into the red alert label, and the retry button resends
 * them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 后厨看板：开工 / 已上 / 制作流水 / 过时催 / 补打失败。
    ///
    /// 版式就是一个横屏的冲菜台：左边一张单一排，双击 = 整单开工；
    /// 下面一块放的是“选中那张单的明细”，每道菜一行，双击 = 这道上了。
    /// 等太久的单整行染红——厨房要的就是“看一眼就知道哪张单扛不住了”。
    /// </summary>
    public sealed class KitchenPage : PageBase
    {
        /// <summary>
        /// Assigned in BuildBar rather than directly in the constructor body, which is why it
        /// cannot be readonly like the grids.
        /// </summary>
        private Panel _bar;
        private readonly DataGridView _orders;
        private readonly DataGridView _items;
        private readonly Label _alert = new Label();
        private readonly CheckBox _auto = new CheckBox();
        private readonly Timer _timer = new Timer();
        /// <summary>
        /// Set for the whole LoadOrders call, so a second call that starts meanwhile returns at
        /// once. An example is a timer tick that arrives while a message box is pumping events.
        /// </summary>
        private bool _loading;
        private readonly EventHandler _selChanged; // 填单时要摘掉，不然每填一行都会去刷一次明细
        /// <summary>
        /// Minutes of waiting after which an order row turns red. It starts at 15 and is replaced
        /// by LoadSettings when the server gives a positive value.
        /// </summary>
        private int _waitMinutes = 15;

        /// <summary>超过这个小时数还没上齐就不再当“当前单”看了（演示数据是两天前的，不设上限就再也看不见新单）。</summary>
        private const double HistoryHours = 12;

        public KitchenPage(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            // Widths and headers pair up by index, seven of each. The same index order is used by
            // the values passed to PageKit.AddRow in FillOrders.
            _orders = PageKit.Grid(new[] { 96, 70, 56, 62, 46, 34, 62 },
                new[] { "单号", "桌台", "类型", "下单", "等分", "催", "状态" });
            _items = PageKit.Grid(new[] { 40, 130, 130, 44, 60 },
                new[] { "序", "菜品", "规格/加料", "数", "状态" });

            BuildBar();
            var left = BuildLeft();
            Controls.Add(_items);
            Controls.Add(left);
            Controls.Add(_bar);
            AddItemButtons();

            // A grid being disposed with the page clears its selection; the details are not reloaded then.
            _selChanged = (s, e) => { if (!Disposing) LoadItems(); };
            _orders.SelectionChanged += _selChanged;
            // RowIndex is -1 when the header is double-clicked, so only real rows act.
            _items.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) ServeItem(_items.Rows[e.RowIndex]); };
            _orders.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) StartOrder(); };

            _timer.Interval = 15000; // 15 秒一轮
            // Timer refreshes run silently, so an unreachable server does not raise an error box
            // every 15 seconds. A hidden page skips the work even if the timer is still running.
            _timer.Tick += (s, e) => { if (Visible) LoadOrders(true); };
        }

        private void BuildBar()
        {
            _bar = PageKit.Bar(56);
            var title = new Label
            {
                Text = "后厨看板", AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)), Size = new Size(UiKit.Dpi(110), UiKit.Dpi(26)),
                Font = UiKit.F(12, FontStyle.Bold), ForeColor = UiKit.TextMain
            };
            var refresh = UiKit.Button("刷新", UiKit.Dpi(70), UiKit.Dpi(30));
            refresh.Location = new Point(UiKit.Dpi(132), UiKit.Dpi(13));
            // Reads the wait threshold before reloading, so a changed setting already affects this
            // fill's red tint. This call is not silent, so failures are shown.
            refresh.Click += (s, e) => { LoadSettings(); LoadOrders(false); };
            _auto.Text = "每 15 秒自动刷新";
            _auto.Font = UiKit.FontNormal;
            _auto.AutoSize = true;
            _auto.ForeColor = UiKit.TextSub;
            _auto.Checked = true;
            _auto.Location = new Point(UiKit.Dpi(210), UiKit.Dpi(18));
            // Only the checkbox's own change starts or stops the timer directly. Page show and
            // visibility changes recheck the checkbox before restarting it.
            _auto.CheckedChanged += (s, e) => { if (_auto.Checked) _timer.Start(); else _timer.Stop(); };
            _alert.AutoSize = false;
            _alert.Location = new Point(UiKit.Dpi(360), UiKit.Dpi(16));
            _alert.Size = new Size(UiKit.Dpi(520), UiKit.Dpi(24));
            _alert.Font = UiKit.F(9.5f, FontStyle.Bold);
            _alert.ForeColor = UiKit.Danger;
            _alert.TextAlign = ContentAlignment.MiddleLeft;
            _bar.Controls.Add(title);
            _bar.Controls.Add(refresh);
            _bar.Controls.Add(_auto);
            _bar.Controls.Add(_alert);
        }

        private Panel BuildLeft()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Left, Width = UiKit.Dpi(500), BackColor = UiKit.Bg,
                Padding = new Padding(UiKit.Dpi(10), UiKit.Dpi(8), UiKit.Dpi(6), UiKit.Dpi(8))
            };
            var top = new Panel { Dock = DockStyle.Top, Height = UiKit.Dpi(38), BackColor = UiKit.Bg };
            var label = new Label
            {
                Text = "待接单 / 制作中（双击整单开工）", AutoSize = false,
                Location = new Point(UiKit.Dpi(2), UiKit.Dpi(10)), Size = new Size(UiKit.Dpi(340), UiKit.Dpi(22)),
                Font = UiKit.F(9), ForeColor = UiKit.TextSub
            };
            top.Controls.Add(label);
            _orders.Dock = DockStyle.Fill;
            // The fill-docked grid is added before the top label strip, so WinForms docks the
            // strip first and the grid takes only the remaining space.
            panel.Controls.Add(_orders);
            panel.Controls.Add(top);
            return panel;
        }

        private void AddItemButtons()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Bottom, Height = UiKit.Dpi(96), BackColor = UiKit.CardBg,
                // 浅底用一条上边线兜住，免得白底上像“丢了块东西”
            };
            bar.Paint += (s, e) =>
            {
                // Draws a one-pixel divider along the panel's top edge on every paint, and the pen
                // is disposed each time.
                using (var pen = new Pen(UiKit.Divider)) e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0);
            };
            var label = new Label
            {
                Text = "选中单的明细（双击一行 = 这道菜已上）", AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(8)), Size = new Size(UiKit.Dpi(400), UiKit.Dpi(20)),
                Font = UiKit.F(8.5f), ForeColor = UiKit.TextHint
            };
            var start = UiKit.PrimaryButton("整单开工", UiKit.Dpi(110), UiKit.Dpi(34));
            start.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(34));
            start.Click += (s, e) => StartOrder();
            var served = UiKit.Button("整单已上齐", UiKit.Dpi(120), UiKit.Dpi(34));
            served.Location = new Point(UiKit.Dpi(136), UiKit.Dpi(34));
            served.Click += (s, e) => ServeOrder();
            var one = UiKit.QuickButton("这道已上", UiKit.Dpi(104), UiKit.Dpi(34));
            one.Location = new Point(UiKit.Dpi(266), UiKit.Dpi(34));
            one.Click += (s, e) => { if (_items.CurrentRow != null) ServeItem(_items.CurrentRow); };
            var retry = UiKit.Button("补打失败任务", UiKit.Dpi(126), UiKit.Dpi(34));
            retry.Location = new Point(UiKit.Dpi(380), UiKit.Dpi(34));
            // The retry button appears if the session holds either of the two print permissions.
            retry.Visible = _session.HasPermission("POS_REPRINT") || _session.HasPermission("BACK_PRINT");
            retry.Click += (s, e) => RetryPrints();
            var hint = new Label
            {
                Text = "缺纸/离线补好后点「补打失败任务」，只重发今天的票；几天前的旧票会标过期不再补打",
                AutoSize = false, Location = new Point(UiKit.Dpi(16), UiKit.Dpi(70)),
                Size = new Size(UiKit.Dpi(600), UiKit.Dpi(20)), Font = UiKit.F(8.5f), ForeColor = UiKit.TextHint
            };
            bar.Controls.Add(label);
            bar.Controls.Add(start);
            bar.Controls.Add(served);
            bar.Controls.Add(one);
            bar.Controls.Add(retry);
            bar.Controls.Add(hint);
            Controls.Add(bar);
        }

        public override void OnShowPage()
        {
            // Loads settings before orders, so the first fill on showing the page is tinted with
            // the current threshold.
            if (_auto.Checked) _timer.Start();
            LoadSettings();
            LoadOrders(false);
        }

        public override void OnShownPage()
        {
            // Only restarts the timer; it reloads nothing.
            if (_auto.Checked) _timer.Start();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Hiding the page stops polling. Showing it again restarts the timer only while auto
            // refresh is ticked.
            if (!Visible) _timer.Stop();
            else if (_auto.Checked) _timer.Start();
        }

        private void LoadSettings()
        {
            try
            {
                var r = _api.Get("/api/settings/food");
                if (r.Ok)
                {
                    _waitMinutes = PageKit.Int(r.Data["kitchenWaitMinutes"]);
                    // A zero or negative setting, such as 0, falls back to 15. A non-Ok response
                    // leaves the previous value untouched.
                    if (_waitMinutes <= 0) _waitMinutes = 15;
                }
            }
            catch (ApiClientException) { /* 读不到就按 15 分钟算 */ }
        }

        private void LoadOrders(bool silent)
        {
            if (_loading) return;
            _loading = true;
            // The dish picked in the details is kept by id, so a refresh does not move the pick.
            long keepItem = _items.CurrentRow == null ? 0 : PageKit.Lng(((JToken)_items.CurrentRow.Tag)["id"]);
            try
            {
                // 只拿待接单/制作中的，完成态自动降噪
                var r = _api.Get("/api/order/list?open=1");
                // A failed response shows an error only on non-silent calls. The return also skips
                // the detail reload at the end, while finally still clears _loading.
                if (!r.Ok) { if (!silent) Check(r); return; }
                var list = r.Data as JArray ?? new JArray();
                // Captured before FillOrders clears the rows, because the clear makes the current
                // row disappear.
                var keep = _orders.CurrentRow == null ? "" : PageKit.Str(SelectedOrder(), "order_no");
                FillOrders(list, keep);
                LoadPrintAlert();
            }
            catch (ApiClientException ex)
            {
                if (!silent) UiKit.Error(this, ex.Message);
            }
            finally { _loading = false; }
            // Runs after _loading is cleared, with the same silent flag, and puts the cursor back
            // on the remembered dish id.
            LoadItems(silent, keepItem);
        }

        /// <summary>
        /// 后厨看板只该看“还在手上”的单，历史单永远留在数据库里。
        /// 几天前没收口的单留下来只会把新单挤到下面看不见。
        /// 只看「待接单/制作中」+ 最近 12 小时内下单的。
        /// 时间缺失/解析不了就当成当前单保留（宁可多看一张，不能把现役单藏起来）。
        /// </summary>
        internal static bool OnBoard(JToken t, DateTime now)
        {
            var status = PageKit.Str(t, "status");
            // Orders in any status other than pending or making are dropped, whatever their time
            // is.
            if (status != "pending" && status != "making") return false;
            if (!DateTime.TryParse(PageKit.Str(t, "create_time"), out var at)) return true;
            // With HistoryHours at 12, an order created 10 hours ago stays on the board, while one
            // created 13 hours ago is hidden.
            return (now - at).TotalHours <= HistoryHours;
        }

        /// <summary>填厨房单，返回看板上的单数。</summary>
        private int FillOrders(JArray rows, string keep)
        {
            _orders.Rows.Clear();
            _orders.SuspendLayout();
            var active = 0;
            foreach (var t in rows)
            {
                var status = PageKit.Str(t, "status");
                // DateTime.Now is read again for each row, so the 12-hour cutoff is measured at
                // the moment that row is checked.
                if (!OnBoard(t, DateTime.Now)) continue;
                // Counts only the rows that pass OnBoard, not the length of the input array.
                active++;
                var wait = WaitMinutes(PageKit.Str(t, "create_time"));
                var row = PageKit.AddRow(_orders, t,
                    PageKit.Str(t, "order_no"),
                    PageKit.Str(t, "table_name").Length > 0 ? PageKit.Str(t, "table_name") : PageKit.Str(t, "orderTypeText"),
                    PageKit.Str(t, "orderTypeText"),
                    PageKit.Hm(PageKit.Str(t, "create_time")),
                    wait.ToString(),
                    // 催单只显示标记，具体红不红由等待分钟数说了算
                    PageKit.Int(t["call_count"]) > 0 ? "催" : "",
                    PageKit.Str(t, "statusText"));
                // The red tint takes priority over the making tint. With a threshold of 15, a
                // making order waiting 20 minutes turns red. The same order at 10 minutes gets the
                // primary tint, and a pending order at 10 minutes stays untinted.
                if (wait >= _waitMinutes) PageKit.Tint(row, UiKit.Danger);
                else if (status == "making") PageKit.Tint(row, UiKit.Primary);
                // Selecting the remembered order fires SelectionChanged, which reloads its dish
                // grid right away.
                if (PageKit.Str(t, "order_no") == keep) _orders.CurrentCell = row.Cells[0];
            }
            _orders.ResumeLayout();
            return active;
        }

        /// <summary>填厨房单，期间摘掉选中变化的明细刷新（测试用）。返回“看板上的单数”。</summary>
        internal int FillOrdersForTest(JArray rows)
        {
            // The handler is reattached in finally, so it comes back even if FillOrders throws.
            _orders.SelectionChanged -= _selChanged;
            try { return FillOrders(rows, ""); }
            finally { _orders.SelectionChanged += _selChanged; }
        }

        /// <summary>看板上有没有这张单（自动化验收用）。</summary>
        internal bool HasOrderForTest(string orderNo)
        {
            foreach (DataGridViewRow row in _orders.Rows)
                if (PageKit.Str(row.Tag as JToken, "order_no") == orderNo) return true;
            return false;
        }

        private static int WaitMinutes(string iso)
        {
            // An empty or unparseable time counts as 0 minutes waited, so such rows are never
            // tinted red for waiting.
            if (string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, out var at)) return 0;
            // The cast truncates toward zero, so 14.9 minutes shows as 14. A creation time in the
            // future gives a negative value, which is then clamped to 0.
            var m = (int)(DateTime.Now - at).TotalMinutes;
            return m < 0 ? 0 : m;
        }

        private void LoadPrintAlert()
        {
            try
            {
                // 只统失败，别把进行中的也算上——看板刷新一次就会变卦，会误判成失败票
                var r = _api.Get("/api/print/jobs?state=failed");
                // A non-Ok response or a non-array payload counts as zero failures, which clears
                // the alert text.
                var arr = r.Ok ? r.Data as JArray : null;
                var n = arr == null ? 0 : arr.Count;
                _alert.Text = n > 0 ? "⚠ 打印失败 " + n + " 张（检查缺纸/离线后点「补打失败任务」）" : "";
            }
            catch (ApiClientException) { _alert.Text = ""; }
        }

        private JToken SelectedOrder()
        {
            return _orders.CurrentRow == null ? null : _orders.CurrentRow.Tag as JToken;
        }

        private void LoadItems(bool silent = false, long keepItem = 0)
        {
            // Cleared first, so when no order is selected or the detail request fails, the dish
            // grid is left empty.
            _items.Rows.Clear();
            var t = SelectedOrder();
            if (t == null) return;
            try
            {
                var detail = _api.Get("/api/order/detail?orderNo=" + Uri.EscapeDataString(PageKit.Str(t, "order_no")));
                if (!detail.Ok) return;
                var items = detail.Data["items"] as JArray;
                if (items == null) return;
                var n = 0;
                foreach (var it in items)
                {
                    // The counter advances before cancelled items are skipped. If the second dish
                    // is cancelled, the sequence column reads 1, 3, and so on, matching the dish's
                    // position in the server's list.
                    n++;
                    var status = PageKit.Str(it, "status");
                    if (status == "cancelled") continue;
                    var spec = PageKit.Str(it, "spec_text");
                    var addon = PageKit.Str(it, "addon_text");
                    var rm = PageKit.Str(it, "remark");
                    // Spec "large" with addon "egg" gives "large/egg", and a remark of "no chili"
                    // makes it "large/egg no chili". With only a remark, the result is just "no
                    // chili".
                    var extra = spec.Length > 0 && addon.Length > 0 ? spec + "/" + addon : spec.Length > 0 ? spec : addon;
                    if (rm.Length > 0) extra = extra.Length > 0 ? extra + " " + rm : rm;
                    var row = PageKit.AddRow(_items, it,
                        n.ToString(), PageKit.Str(it, "dish_name"), extra,
                        PageKit.Qty(PageKit.Num(it["qty"])), PageKit.Str(it, "statusText"));
                    // Served dishes stay in the list but are greyed out.
                    if (status == "served") PageKit.Tint(row, UiKit.TextHint);
                    if (keepItem > 0 && PageKit.Lng(it["id"]) == keepItem) _items.CurrentCell = row.Cells[0];
                }
            }
            catch (ApiClientException ex) { if (!silent) UiKit.Error(this, ex.Message); }
        }

        private void StartOrder()
        {
            var t = SelectedOrder();
            if (t == null) { UiKit.Info(this, "请先选一张单"); return; }
            // An order already in making shows a notice and sends no request.
            if ("making".Equals(PageKit.Str(t, "status"))) { UiKit.Info(this, "这单已经在做了"); return; }
            SetStatus(PageKit.Str(t, "order_no"), "making", 0, "已开工");
        }

        private void ServeOrder()
        {
            var t = SelectedOrder();
            if (t == null) { UiKit.Info(this, "请先选一张单"); return; }
            SetStatus(PageKit.Str(t, "order_no"), "served", 0, "整单已上齐");
        }

        private void ServeItem(DataGridViewRow row)
        {
            var it = row == null ? null : row.Tag as JToken;
            var t = SelectedOrder();
            if (it == null || t == null) return;
            // Uses the dish status cached from the last detail load, so the check does not reach
            // the server.
            if ("served".Equals(PageKit.Str(it, "status"))) { UiKit.Info(this, "这道已经上过了"); return; }
            SetStatus(PageKit.Str(t, "order_no"), "served", PageKit.Lng(it["id"]), PageKit.Str(it, "dish_name") + " 已上");
        }

        private void SetStatus(string orderNo, string status, long itemId, string okText)
        {
            var req = new JObject { ["orderNo"] = orderNo, ["status"] = status };
            // An item id of 0 sends a whole-order change. Only a positive id narrows the change to
            // one dish.
            if (itemId > 0) req["itemId"] = itemId;
            try
            {
                var r = _api.Post("/api/order/status", req);
                if (!Check(r)) return;
                // The silent reload restores both the selected order and the selected dish after
                // the status change.
                LoadOrders(true);
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }

        private void RetryPrints()
        {
            try
            {
                // Fetches the failed jobs again instead of reusing the alert's count, so jobs that
                // failed after the last refresh are included.
                var r = _api.Get("/api/print/jobs?state=failed");
                if (!Check(r)) return;
                var arr = r.Data as JArray ?? new JArray();
                // With nothing to retry, the alert label is still refreshed so a stale count
                // disappears.
                if (arr.Count == 0) { UiKit.Info(this, "没有失败的打印任务。"); LoadPrintAlert(); return; }
                var c = PrintRetry.RetryAll(_api, arr);
                // The three values returned by RetryAll are passed to SummaryText in the same
                // order.
                UiKit.Info(this, PrintRetry.SummaryText(c[0], c[1], c[2]));
                LoadPrintAlert();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }
    }
}
