/*
 * Shows a pickup board: checked-out orders waiting to be served, the dishes of the picked order,
 * and recently finished orders, all read from one state request. LoadState fetches
 * "/api/pickup/state", caches the waiting array in _cacheWaiting and refills both order grids; the
 * dish grid is then rebuilt from that cache by order number, with no request of its own. The four
 * actions post the chosen order number, plus a dish id for a single dish, and most reload state
 * silently on success. Selections survive a refresh because the order is kept by its number and
 * the dish by its id. A timer repeats the load while auto refresh is checked and the page is
 * visible.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 取餐叫号管理：
    /// 左侧"待出餐"是【已结账 且 尚未叫号】的单据。
    /// 中间明细是选中单里的菜品，双击某道 = 这道先出餐并单独叫号，其余菜继续做。
    /// "做好了，叫号"= 整单出餐并叫号；"重叫"= 大屏与语音再播一遍。
    /// </summary>
    public sealed class PickupBoardPage : PageBase
    {
        private readonly DataGridView _waiting;   // 待出餐
        private readonly DataGridView _items;     // 选中单的菜品明细
        private readonly DataGridView _done;      // 已完成
        private Button _btnReady, _btnItem, _btnRecall, _btnBack;
        private readonly Label _alert = new Label();
        private readonly CheckBox _auto = new CheckBox();
        private readonly Timer _timer = new Timer();
        private bool _loading;
        /// <summary>
        /// Last "waiting" array from the server; LoadItems, FindTask and ItemIdOfRow all read from
        /// it.
        /// </summary>
        private JArray _cacheWaiting = new JArray();
        private Panel _bar;

        public PickupBoardPage(AppHost host, ApiClient api, Session session) : base(host, api, session)
        {
            // Column 0 holds the pickup number and column 1 the order number; SelectedOrderNo and
            // the test helpers read cells by these indexes.
            _waiting = PageKit.Grid(new[] { 90, 120, 110, 260, 70 },
                new[] { "取餐号", "单号", "下单时间", "菜品明细", "进度" });
            // Column 0 is the 1-based sequence that ItemIdOfRow maps back to a dish id.
            _items = PageKit.Grid(new[] { 46, 200, 60, 90 }, new[] { "序", "菜品", "数量", "已出" });
            _done = PageKit.Grid(new[] { 90, 120, 110 }, new[] { "取餐号", "单号", "完成时间" });

            BuildBar();
            Panel left = BuildLeft();
            Panel right = BuildRight();
            // WinForms docks the last-added control first, so the bar and the left panel claim
            // their space before the Fill panel takes what is left.
            Controls.Add(right);
            Controls.Add(left);
            Controls.Add(_bar);
            BuildActions();

            // A grid being disposed with the page clears its selection; the details are not reloaded then.
            _waiting.SelectionChanged += (s, e) => { if (!Disposing) LoadItems(); };
            // 8000 ms matches the "every 8 seconds" checkbox text; the timer only starts in
            // OnShowPage or when the box is checked.
            _timer.Interval = 8000;
            // Ticks load silently, so a failing server does not pop a dialog every 8 seconds.
            _timer.Tick += (s, e) => { if (Visible) LoadState(true); };
        }

        // ---------- 构建 ----------

        private void BuildBar()
        {
            _bar = PageKit.Bar(56);
            var t = new Label
            {
                Text = "取餐叫号",
                AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)),
                Size = new Size(UiKit.Dpi(110), UiKit.Dpi(26)),
                Font = UiKit.F(12f, FontStyle.Bold),
                ForeColor = UiKit.TextMain
            };
            var btnRefresh = UiKit.Button("刷新", UiKit.Dpi(70), UiKit.Dpi(30), null);
            btnRefresh.Location = new Point(UiKit.Dpi(132), UiKit.Dpi(13));
            btnRefresh.Click += (s, e) => LoadState(false);

            _auto.Text = "每 8 秒自动刷新";
            _auto.Font = UiKit.FontNormal;
            _auto.AutoSize = true;
            _auto.ForeColor = UiKit.TextSub;
            // Set before CheckedChanged is hooked, so construction does not start the timer.
            _auto.Checked = true;
            _auto.Location = new Point(UiKit.Dpi(210), UiKit.Dpi(18));
            _auto.CheckedChanged += (s, e) => { if (_auto.Checked) _timer.Start(); else _timer.Stop(); };

            _alert.AutoSize = false;
            _alert.Location = new Point(UiKit.Dpi(360), UiKit.Dpi(16));
            _alert.Size = new Size(UiKit.Dpi(560), UiKit.Dpi(24));
            _alert.Font = UiKit.F(9.5f, FontStyle.Bold);
            _alert.ForeColor = UiKit.Primary;
            _alert.TextAlign = ContentAlignment.MiddleLeft;

            _bar.Controls.Add(t);
            _bar.Controls.Add(btnRefresh);
            _bar.Controls.Add(_auto);
            _bar.Controls.Add(_alert);
        }

        private Panel BuildLeft()
        {
            var p = new Panel
            {
                Dock = DockStyle.Left,
                Width = UiKit.Dpi(680),
                Padding = new Padding(UiKit.Dpi(16), UiKit.Dpi(8), UiKit.Dpi(8), UiKit.Dpi(96)),
                BackColor = UiKit.Bg
            };
            var title = new Label
            {
                Text = "待出餐（结账后等叫号）",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = UiKit.Dpi(26),
                Font = UiKit.F(10f, FontStyle.Bold),
                ForeColor = UiKit.TextMain
            };
            _waiting.Dock = DockStyle.Fill;
            p.Controls.Add(_waiting);
            p.Controls.Add(title);
            return p;
        }

        private Panel BuildRight()
        {
            var p = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(UiKit.Dpi(8), UiKit.Dpi(8), UiKit.Dpi(16), UiKit.Dpi(96)),
                BackColor = UiKit.Bg
            };
            var t1 = new Label
            {
                Text = "选中单明细（双击某道 = 这道先出餐单独叫号）",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = UiKit.Dpi(26),
                Font = UiKit.F(10f, FontStyle.Bold),
                ForeColor = UiKit.TextMain
            };
            var t2 = new Label
            {
                Text = "已完成（最近 50 单）",
                Dock = DockStyle.Bottom,
                AutoSize = false,
                Height = UiKit.Dpi(26),
                Font = UiKit.F(10f, FontStyle.Bold),
                ForeColor = UiKit.TextSub
            };
            // Docked controls are added bottom-up: t1 docks top first, t2 bottom, the fixed-height
            // dish grid below t1, and the done grid fills the rest.
            _items.Dock = DockStyle.Top;
            _items.Height = UiKit.Dpi(240);
            _done.Dock = DockStyle.Fill;
            // Header double-clicks report RowIndex -1 and are ignored.
            _items.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) ServeItem(); };
            // A click on a done order clears the waiting list's current row, so Back moves that order.
            _done.CellClick += (s, e) => { if (e.RowIndex >= 0) { _waiting.CurrentCell = null; _waiting.ClearSelection(); } };
            p.Controls.Add(_done);
            p.Controls.Add(_items);
            p.Controls.Add(t2);
            p.Controls.Add(t1);
            return p;
        }

        private void BuildActions()
        {
            _btnReady = UiKit.PrimaryButton("做好了，叫号", UiKit.Dpi(190), UiKit.Dpi(42), null);
            _btnReady.Font = UiKit.F(12f, FontStyle.Bold);
            // The action buttons are placed from ClientSize at construction time, into the
            // 96-pixel bottom padding left by both panels, and anchored to the bottom so they stay
            // there. They are added after the panels and brought to the front, above them.
            _btnReady.Location = new Point(UiKit.Dpi(16), ClientSize.Height - UiKit.Dpi(80));
            _btnReady.Click += (s, e) => ReadyWhole();

            _btnItem = UiKit.Button("这道做好了", UiKit.Dpi(130), UiKit.Dpi(42), null);
            _btnItem.Location = new Point(UiKit.Dpi(216), ClientSize.Height - UiKit.Dpi(80));
            _btnItem.Click += (s, e) => ServeItem();

            _btnRecall = UiKit.Button("重叫一遍", UiKit.Dpi(120), UiKit.Dpi(42), null);
            _btnRecall.Location = new Point(UiKit.Dpi(356), ClientSize.Height - UiKit.Dpi(80));
            _btnRecall.Click += (s, e) => Recall();

            _btnBack = UiKit.DangerOutlineButton("移回待出餐", UiKit.Dpi(130), UiKit.Dpi(42), null);
            _btnBack.Location = new Point(UiKit.Dpi(486), ClientSize.Height - UiKit.Dpi(80));
            _btnBack.Click += (s, e) => Back();

            // Anchoring to bottom-left keeps the buttons in the padding strip when the page is
            // resized.
            foreach (Button b in new[] { _btnReady, _btnItem, _btnRecall, _btnBack })
            {
                b.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
                Controls.Add(b);
                b.BringToFront();
            }
        }

        public override void OnShowPage()
        {
            // The first load is not silent, so an error on opening the page is shown.
            LoadState(false);
            if (_auto.Checked) _timer.Start();
        }

        // ---------- 数据 ----------

        private void LoadState(bool silent)
        {
            // Re-entry guard: a tick or Refresh while a load is running returns without touching
            // the grids.
            if (_loading) return;
            _loading = true;
            // The dish picked in the details is kept by id, so a refresh does not move the pick.
            long keepItem = _items.CurrentRow == null ? 0 : PageKit.Lng(((JToken)_items.CurrentRow.Tag)["id"]);
            try
            {
                ApiResult r = _api.Get("/api/pickup/state");
                // A failed response returns through finally without reaching LoadItems, so the
                // grids keep their old contents.
                if (!r.Ok) { if (!silent) Check(r); return; }
                // Missing data is treated as an empty object, which empties both lists.
                JObject data = r.Data as JObject ?? new JObject();
                _cacheWaiting = data["waiting"] as JArray ?? new JArray();
                // Taken before FillWaiting clears the rows, since clearing drops the current row.
                string keep = SelectedOrderNo();
                FillWaiting(_cacheWaiting, keep);
                FillDone(data["done"] as JArray);
            }
            catch (ApiClientException ex)
            {
                if (!silent) UiKit.Error(this, ex.Message, "错误");
            }
            finally { _loading = false; }
            // Runs after a successful load or a caught exception, rebuilding the details from the
            // cache and restoring the dish by id.
            LoadItems(keepItem);
        }

        private string SelectedOrderNo()
        {
            DataGridViewRow r = _waiting.CurrentRow;
            // An empty string means no order is picked; every action checks for length 0.
            return r != null && r.Cells.Count > 0 ? Convert.ToString(r.Cells[1].Value) : "";
        }

        /// <summary>待出餐：每单一行，列出全部菜品；进度 = 已出 / 总数。</summary>
        private int FillWaiting(JArray rows, string keep)
        {
            _waiting.Rows.Clear();
            _waiting.SuspendLayout();
            int n = 0;
            foreach (JToken t in rows ?? new JArray())
            {
                string orderNo = PageKit.Str(t, "orderNo");
                JArray items = t["items"] as JArray ?? new JArray();
                int done = 0;
                StringBuilder sb = new StringBuilder();
                foreach (JToken it in items)
                {
                    if (PageKit.Flag(it, "ready")) done++;
                    if (sb.Length > 0) sb.Append('、');
                    sb.Append(PageKit.Str(it, "dishName")).Append('×')
                      .Append(PageKit.Qty(PageKit.Num(it["qty"])));
                }
                DataGridViewRow dr = PageKit.AddRow(_waiting, t,
                    PageKit.Str(t, "pickupNo"), orderNo,
                    PageKit.ShortTime(PageKit.Str(t, "createTime")),
                    sb.ToString(),
                    done + "/" + items.Count);
                if (done > 0 && done < items.Count) PageKit.Tint(dr, UiKit.Warning);
                n++;
            }
            _waiting.ResumeLayout();
            // Restores the first row whose order number matches; setting CurrentCell fires
            // SelectionChanged, which reloads the details.
            if (!string.IsNullOrEmpty(keep))
                foreach (DataGridViewRow r in _waiting.Rows)
                    if (Convert.ToString(r.Cells[1].Value) == keep) { _waiting.CurrentCell = r.Cells[0]; r.Selected = true; break; }
            return n;
        }

        private void FillDone(JArray rows)
        {
            // Column 1 holds the order number that Back reads when the waiting list has no current
            // row.
            _done.Rows.Clear();
            foreach (JToken t in rows ?? new JArray())
                PageKit.AddRow(_done, t,
                    PageKit.Str(t, "pickupNo"), PageKit.Str(t, "orderNo"),
                    PageKit.ShortTime(PageKit.Str(t, "readyTime")));
        }

        /// <summary>选中单的菜品明细：从缓存的待出餐里按单号取，不再单独请求。</summary>
        private void LoadItems(long keepItem = 0)
        {
            // If the picked order is no longer in the cache, for example after it was served
            // whole, the details stay empty.
            _items.Rows.Clear();
            string orderNo = SelectedOrderNo();
            if (orderNo.Length == 0) return;
            JToken t = FindTask(orderNo);
            if (t == null) return;
            // Numbering starts at 1, the same count ItemIdOfRow uses to find the dish.
            int seq = 1;
            foreach (JToken it in t["items"] as JArray ?? new JArray())
            {
                DataGridViewRow r = PageKit.AddRow(_items, it,
                    seq.ToString(), PageKit.Str(it, "dishName"),
                    PageKit.Qty(PageKit.Num(it["qty"])),
                    PageKit.Flag(it, "ready") ? "已出" : "未出");
                if (PageKit.Flag(it, "ready")) PageKit.Tint(r, UiKit.Primary);
                // Matching by dish id, not position, keeps the pick on the same dish after a
                // refresh.
                if (keepItem > 0 && PageKit.Lng(it["id"]) == keepItem) _items.CurrentCell = r.Cells[0];
                seq++;
            }
        }

        private JToken FindTask(string orderNo)
        {
            // Linear scan; the first order with that number wins, and null is returned when none
            // matches.
            foreach (JToken t in _cacheWaiting)
                if (PageKit.Str(t, "orderNo") == orderNo) return t;
            return null;
        }

        // ---------- 动作 ----------

        private void ReadyWhole()
        {
            string orderNo = SelectedOrderNo();
            if (orderNo.Length == 0) { UiKit.Info(this, "先选中一单（左边待出餐列表）", "提示"); return; }
            // Only the order number is sent, which marks the whole order ready; ServeItem posts to
            // the same endpoint with an item id added.
            JObject body = new JObject { ["orderNo"] = orderNo };
            ApiResult r = _api.Post("/api/pickup/ready", body);
            if (Check(r))
            {
                // The pickup number is read from the current row before LoadState refills the
                // grid.
                _alert.Text = "已叫号：" + Convert.ToString(_waiting.CurrentRow.Cells[0].Value)
                              + "\u3000大屏与语音同步";
                LoadState(true);
            }
        }

        private void ServeItem()
        {
            string orderNo = SelectedOrderNo();
            DataGridViewRow r = _items.CurrentRow;
            if (orderNo.Length == 0 || r == null) { UiKit.Info(this, "先选单、再选中要出的一道菜", "提示"); return; }
            // The dish is identified through its sequence cell; for row "2" the second dish of the
            // cached order supplies the id.
            long itemId = ItemIdOfRow(orderNo, Convert.ToString(r.Cells[0].Value));
            // An id of 0 means the row could not be mapped, and the action stops without a
            // message.
            if (itemId <= 0) return;
            JObject body = new JObject { ["orderNo"] = orderNo, ["itemId"] = itemId };
            ApiResult res = _api.Post("/api/pickup/ready", body);
            if (Check(res)) { _alert.Text = "这道已出餐并单独叫号"; LoadState(true); }
        }

        private long ItemIdOfRow(string orderNo, string seqText)
        {
            int seq;
            // Returns 0 for an unparsable sequence, an order missing from the cache, or a sequence
            // beyond the dish count.
            if (!int.TryParse(seqText, out seq)) return 0;
            JToken t = FindTask(orderNo);
            if (t == null) return 0;
            int i = 1;
            foreach (JToken it in t["items"] as JArray ?? new JArray())
            {
                if (i == seq) return PageKit.Lng(it["id"]);
                i++;
            }
            return 0;
        }

        private void Recall()
        {
            string orderNo = SelectedOrderNo();
            if (orderNo.Length == 0) { UiKit.Info(this, "先选中要重叫的单", "提示"); return; }
            var body = new JObject { ["orderNo"] = orderNo };
            ApiResult r = _api.Post("/api/pickup/recall", body);
            // Unlike the other actions, no reload follows.
            if (Check(r)) _alert.Text = "已重叫，大屏再播一遍";
        }

        private void Back()
        {
            string orderNo = SelectedOrderNo();
            // With no waiting order picked, the done list's current row supplies the order; its
            // CellClick handler clears the waiting selection so this branch is reached.
            if (orderNo.Length == 0)
            {
                DataGridViewRow r = _done.CurrentRow;
                if (r == null) { UiKit.Info(this, "先选中要移回的单（待出餐或已完成列表）", "提示"); return; }
                orderNo = Convert.ToString(r.Cells[1].Value);
            }
            var body = new JObject { ["orderNo"] = orderNo };
            ApiResult res = _api.Post("/api/pickup/back", body);
            if (Check(res)) { _alert.Text = "已移回待出餐（重新做好再叫号）"; LoadState(true); }
        }

        /// <summary>
        /// Fills both grids from given arrays without a request or selection restore and returns
        /// the waiting row count.
        /// </summary>
        internal int FillForTest(JArray waiting, JArray done)
        {
            int n = FillWaiting(waiting, "");
            FillDone(done);
            return n;
        }

        /// <summary>
        /// Matches on column 0, the pickup number.
        /// </summary>
        internal bool HasPickupForTest(string pickupNo)
        {
            foreach (DataGridViewRow r in _waiting.Rows)
                if (Convert.ToString(r.Cells[0].Value) == pickupNo) return true;
            return false;
        }

        /// <summary>取某个取餐号那一行里所有列的文本，用来核对菜品明细、单号、下单时间。</summary>
        internal string RowTextForTest(string pickupNo)
        {
            foreach (DataGridViewRow r in _waiting.Rows)
            {
                if (Convert.ToString(r.Cells[0].Value) == pickupNo)
                {
                    StringBuilder sb = new StringBuilder();
                    // Every cell value is joined with a trailing space, null cells as empty; "" is
                    // returned when no row matches.
                    foreach (DataGridViewCell c in r.Cells) sb.Append(c.Value == null ? "" : Convert.ToString(c.Value)).Append(' ');
                    return sb.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Same check as HasPickupForTest, against the done grid.
        /// </summary>
        internal bool HasDoneForTest(string pickupNo)
        {
            foreach (DataGridViewRow r in _done.Rows)
                if (Convert.ToString(r.Cells[0].Value) == pickupNo) return true;
            return false;
        }

        internal string ReadyButtonTextForTest() => _btnReady.Text;

        internal bool HasButtonForTest(string text)
        {
            // True when any of the four action buttons carries the given text.
            return _btnReady.Text == text || _btnItem.Text == text
                || _btnRecall.Text == text || _btnBack.Text == text;
        }
    }
}
