/*
 * Shows the restaurant's tables as a board of clickable cards grouped by area, with a per-area
 * status tally in the top bar and a right-hand list of call and reminder requests that can be
 * marked handled. Refreshing replaces the cached `_areas` and `_rows` from the API and rebuilds
 * the cards and the call list from scratch. Clicking a free card opens the table and goes straight
 * to ordering. Clicking a seated card offers order, checkout or more actions: transfer, merge,
 * split, remind and clear. Ordering happens in a lazily created overlay that covers this page over
 * a dimmed snapshot of it. Closing the overlay hides it, frees that snapshot and reloads the data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// Relies on PageBase for `Host`, `_api` and `_session`. Every server call goes through `_api`,
    /// and every visible action is gated by `_session` permissions.
    /// </summary>
    public sealed class TablePage : PageBase
    {
        /// <summary>
        /// Used only for page navigation, to the "settings" page from the empty hint and to the
        /// "shift" page from the order overlay.
        /// </summary>
        private readonly MainForm _owner;

        // 开单浮层 = 这张卡片自己，用完「收回去」（保留桌台状态，手机点过的新单立刻能看到）
        private Panel _posLayer, _posCard;
        /// <summary>
        /// Created once by EnsurePosLayer and then reused for every table and takeout order. It
        /// stays null until the first order is opened.
        /// </summary>
        private PosPage _pos;

        /// <summary>
        /// Top bar holding the area filter, the buttons and the status tally.
        /// </summary>
        private readonly Panel _bar = new Panel();
        /// <summary>
        /// Scrollable area holding the section headings and table cards. It is rebuilt wholesale by
        /// DrawBoard.
        /// </summary>
        private readonly Panel _board = new Panel();
        /// <summary>
        /// Right-hand column of pending calls. It is rebuilt wholesale by DrawCalls.
        /// </summary>
        private readonly Panel _calls = new Panel();

        /// <summary>
        /// Item 0 is always the "all areas" entry with `Id` 0. Each later item mirrors one entry of
        /// `_areas`.
        /// </summary>
        private readonly ComboBox _area = new ComboBox();
        private readonly Label _stat = new Label();

        /// <summary>
        /// Last successful `/api/table/areas` result. A failed or non-Ok request leaves the
        /// previous list in place.
        /// </summary>
        private JArray _areas = new JArray();
        /// <summary>
        /// Last successful `/api/table/list` result. Counting, drawing and PickTable all read this
        /// cache rather than refetching.
        /// </summary>
        private JArray _rows = new JArray();

        /// <summary>
        /// Builds the bar, board and call column before any data exists. The first fetch happens
        /// only when OnShowPage runs.
        /// </summary>
        public TablePage(AppHost host, ApiClient api, Session session, MainForm owner) : base(host, api, session)
        {
            _owner = owner;
            BuildBar();
            BuildBoard();
            BuildCalls();
            // Stopping inside Tick makes the timer one-shot, so each burst of resizes yields
            // exactly one relayout.
            _layerRedraw.Tick += delegate
            {
                _layerRedraw.Stop();
                LayoutPosLayer();
            };
            // Every resize restarts the 160 ms countdown, so dragging the window edge rebuilds the
            // full-page backdrop bitmap only once the resizing pauses. The countdown is skipped
            // entirely while the overlay is hidden.
            Resize += delegate
            {
                if (_posLayer == null || !_posLayer.Visible) return;
                _layerRedraw.Stop();
                _layerRedraw.Start();
            };
        }

        // ========== 顶栏 ==========
        private readonly Timer _reflow = new Timer { Interval = 120 };
        /// <summary>
        /// Both timers debounce resize work: `_reflow` (120 ms) redraws the board, and
        /// `_layerRedraw` (160 ms) relays out the order overlay. As field initialisers they exist
        /// before the constructor body wires their Tick handlers.
        /// </summary>
        private readonly Timer _layerRedraw = new Timer { Interval = 160 };

        /// <summary>
        /// Controls are placed left to right by chaining each one's `Right` edge, except the manage
        /// button, which is pinned to the bar's right edge.
        /// </summary>
        private void BuildBar()
        {
            _bar.Dock = DockStyle.Top;
            _bar.Height = UiKit.Dpi(52);
            _bar.BackColor = UiKit.CardBg;
            _bar.Paint += delegate(object s, PaintEventArgs e)
            {
                // The divider is drawn at `Height - 1` so it stays within the painted area.
                using (Pen p = new Pen(UiKit.Divider)) e.Graphics.DrawLine(p, 0, _bar.Height - 1, _bar.Width, _bar.Height - 1);
            };

            Label l1 = new Label { Text = "区域", AutoSize = false, Location = new Point(UiKit.Dpi(16), UiKit.Dpi(18)), Size = new Size(PageKit.CapTextWidth("区域"), UiKit.Dpi(22)), ForeColor = UiKit.TextSub, Font = UiKit.F(9F) };
            _area.Location = new Point(l1.Right + UiKit.Dpi(8), UiKit.Dpi(14));
            _area.Width = UiKit.Dpi(150);
            _area.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(_area);
            // Changing the filter redraws from the cached rows without contacting the server.
            _area.SelectedIndexChanged += delegate { DrawBoard(); };

            Button refresh = UiKit.Button("刷新", UiKit.Dpi(76), UiKit.Dpi(30), null);
            refresh.Location = new Point(_area.Right + UiKit.Dpi(10), UiKit.Dpi(12));
            // Runs the full reload: areas, tables, calls, and the overlay layout if it is open.
            refresh.Click += delegate { OnShowPage(); };

            Button takeout = UiKit.Button("外带开单", UiKit.Dpi(92), UiKit.Dpi(30), null);
            takeout.Location = new Point(refresh.Right + UiKit.Dpi(8), UiKit.Dpi(12));
            // Hiding the button is only cosmetic; OpenTakeout checks the same permission again.
            takeout.Visible = _session.HasPermission("POS_ORDER");
            takeout.Click += delegate { OpenTakeout(); };

            Button manage = UiKit.Button("桌台管理", UiKit.Dpi(96), UiKit.Dpi(30), null);
            manage.Visible = _session.HasPermission("BACK_TABLE");
            manage.Click += delegate { OpenSetup(); };
            // 紧贴右侧
            manage.Location = new Point(_bar.Width - manage.Width - UiKit.Dpi(16), UiKit.Dpi(12));
            _bar.Resize += delegate { manage.Location = new Point(_bar.Width - manage.Width - UiKit.Dpi(16), UiKit.Dpi(12)); };

            _stat.AutoSize = false;
            // Positioned from takeout's slot even when takeout is hidden, so the tally sits in the
            // same place for every account.
            _stat.Location = new Point(takeout.Right + UiKit.Dpi(14), UiKit.Dpi(17));
            _stat.Size = new Size(UiKit.Dpi(400), UiKit.Dpi(22));
            _stat.ForeColor = UiKit.TextSub;
            _stat.Font = UiKit.F(9F);

            _bar.Controls.Add(l1);
            _bar.Controls.Add(_area);
            _bar.Controls.Add(refresh);
            _bar.Controls.Add(takeout);
            _bar.Controls.Add(manage);
            _bar.Controls.Add(_stat);
            Controls.Add(_bar);
        }

        /// <summary>
        /// The board fills whatever the bar and call column leave over.
        /// </summary>
        private void BuildBoard()
        {
            _board.Dock = DockStyle.Fill;
            _board.BackColor = UiKit.Bg;
            _board.AutoScroll = true;
            _board.Padding = new Padding(UiKit.Dpi(10), UiKit.Dpi(4), UiKit.Dpi(10), UiKit.Dpi(10));
            Controls.Add(_board);
            // Bringing the board to the front of the z-order makes it the last docked control.
            // Fill then takes only the space remaining after the top bar and the right column.
            _board.BringToFront();
            _reflow.Tick += delegate
            {
                _reflow.Stop();
                DrawBoard();
            };
            // With no rows there are no cards to re-wrap, so resizes are ignored. Otherwise the
            // redraw is deferred 120 ms after the last resize.
            _board.Resize += delegate
            {
                if (_rows.Count == 0) return;
                _reflow.Stop();
                _reflow.Start();
            };
        }

        private void BuildCalls()
        {
            _calls.Dock = DockStyle.Right;
            _calls.Width = UiKit.Dpi(228);
            _calls.BackColor = UiKit.Bg;
            // The large top padding pushes the "呼叫 / 催菜" title down to roughly the level of the
            // board's first section heading.
            _calls.Padding = new Padding(UiKit.Dpi(6), UiKit.Dpi(58), UiKit.Dpi(12), UiKit.Dpi(10));
            Controls.Add(_calls);
        }

        // ========== 加载 ==========
        public override void OnShowPage()
        {
            // Areas are loaded first so the filter selection is restored before tables are drawn.
            // Re-selecting fires SelectedIndexChanged, so the board is drawn once with the old
            // rows and again inside RefreshData. The last step re-snapshots the backdrop if the
            // overlay is open.
            LoadAreas();
            RefreshData();
            if (_posLayer != null && _posLayer.Visible) LayoutPosLayer();
        }

        private void LoadAreas()
        {
            try
            {
                // 顶部区域筛选框叫「区域」，数据库叫 table_area
                ApiResult areaRes = _api.Get("/api/table/areas");
                // A non-Ok answer returns quietly, leaving both `_areas` and the combo untouched.
                if (!areaRes.Ok) return;
                // Anything other than a JSON array is treated as no areas.
                _areas = areaRes.Data as JArray ?? new JArray();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
                return;
            }

            // Captures the chosen area id before the items are rebuilt. Index 0 ("all") and no
            // selection both map to 0.
            long selectedId = (_area.SelectedIndex > 0 && _area.SelectedItem is AreaItem)
                ? ((AreaItem)_area.SelectedItem).Id : 0L;
            _area.Items.Clear();
            _area.Items.Add(new AreaItem { Id = 0L, Name = "全部区域" });
            foreach (JToken a in _areas)
            {
                _area.Items.Add(new AreaItem { Id = (long)a["id"], Name = (string)a["name"] ?? "" });
            }
            // Restores the previous selection by id. If that area no longer exists, `idx` stays 0
            // and the filter falls back to "all areas".
            int idx = 0;
            for (int i = 0; i < _area.Items.Count; i++)
                if (((AreaItem)_area.Items[i]).Id == selectedId) idx = i;
            _area.SelectedIndex = idx;
        }

        /// <summary>
        /// Refetches the table list, then redraws both the board and the call column. DrawCalls
        /// issues its own GET, so one refresh costs two requests.
        /// </summary>
        public void RefreshData()
        {
            try
            {
                ApiResult res = _api.Get("/api/table/list");
                // On a non-Ok result neither panel is redrawn, so the call column also keeps its
                // old contents.
                if (!res.Ok) return;
                _rows = res.Data as JArray ?? new JArray();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
                return;
            }
            DrawBoard();
            DrawCalls();
        }

        /// <summary>
        /// Returns 0 for "all areas" and also when nothing is selected.
        /// </summary>
        private long SelectedAreaId()
        {
            return _area.SelectedItem is AreaItem ? ((AreaItem)_area.SelectedItem).Id : 0L;
        }

        /// <summary>
        /// Recounts, relabels and recreates every card on each call. Nothing is updated in place,
        /// which is why any data change goes through here.
        /// </summary>
        private void DrawBoard()
        {
            long areaId = SelectedAreaId();

            // 为避免画一半时闪烁，先把子控件收好
            _board.SuspendLayout();
            // The old headings, cards and hint are released before the collection is emptied, so
            // nothing from the previous draw lingers.
            UiKit.DisposeChildren(_board);
            _board.Controls.Clear();

            // Counts only rows in the filtered area. Status "free" counts as free, "serving" as
            // awaiting checkout, and any other value (such as "cooking") as seated. A missing
            // status counts as free, and a missing area_id counts as area 0.
            int total = 0, free = 0, seated = 0, awaitingCheckout = 0;
            foreach (JToken t in _rows)
            {
                long aid = t["area_id"] != null ? (long)t["area_id"] : 0L;
                if (areaId > 0 && aid != areaId) continue;
                total++;
                string st = (string)t["status"] ?? "free";
                if (st == "free") free++;
                else if (st == "serving") awaitingCheckout++;
                else seated++;
            }
            _stat.Text = "共 " + total + " 张桌　空闲 " + free + "　在座 " + seated + "　待结账 " + awaitingCheckout;

            // Running top offset. It grows by heading height, card rows and section gaps as
            // sections are laid out.
            int y = UiKit.Dpi(6);
            // 分区显示：每桌按它自己的区分组（区名做小标题）
            // 筛到某一区就只画那一区；筛「全部」则把所有有桌的区都画出来。
            List<AreaItem> secs = new List<AreaItem>();
            // A filtered view has a single section. AreaName supplies "区域" if the id is no longer
            // in `_areas`.
            if (areaId > 0)
            {
                secs.Add(new AreaItem { Id = areaId, Name = AreaName(areaId) });
            }
            else
            {
                // In the "all" view sections follow the server's area order. A trailing "未分区"
                // section is added only if some row has no area_id or area_id 0.
                foreach (JToken a in _areas) secs.Add(new AreaItem { Id = (long)a["id"], Name = (string)a["name"] ?? "" });
                bool hasLoose = false;
                foreach (JToken t in _rows) { if ((t["area_id"] == null ? 0L : (long)t["area_id"]) == 0L) { hasLoose = true; break; } }
                if (hasLoose) secs.Add(new AreaItem { Id = 0L, Name = "未分区" });
            }

            foreach (AreaItem sec in secs)
            {
                List<JToken> sub = new List<JToken>();
                foreach (JToken t in _rows) { if ((t["area_id"] == null ? 0L : (long)t["area_id"]) == sec.Id) sub.Add(t); }
                // Empty sections are dropped only when more than one area exists. With one area
                // and no tables, its heading still appears with "（0 桌）" above the empty hint.
                if (sub.Count == 0 && _areas.Count > 1) continue;
                Label lab = new Label { Text = sec.Name + "（" + sub.Count + " 桌）", Font = UiKit.F(10F, FontStyle.Bold), ForeColor = UiKit.TextMain, AutoSize = false, Location = new Point(UiKit.Dpi(12), y), Size = new Size(UiKit.Dpi(400), UiKit.Dpi(24)) };
                _board.Controls.Add(lab);
                y += UiKit.Dpi(28);
                int x = UiKit.Dpi(12);
                int cw = UiKit.Dpi(156), ch = UiKit.Dpi(100), gap = UiKit.Dpi(10);
                // Usable width leaves 28 units for margins and the scrollbar. If the board is
                // narrower than two cards (for example before first layout), a width of four card
                // widths is assumed instead.
                int usable = _board.ClientSize.Width - UiKit.Dpi(28);
                if (usable < cw * 2) usable = cw * 4;
                foreach (JToken t in sub)
                {
                    // Wraps before placing a card that would cross the usable width. In unscaled
                    // units, cards start at x 12, 178, 344 and 510; with usable 700 the fifth card
                    // (676 + 156 > 700) moves to a new row.
                    if (x + cw > usable) { x = UiKit.Dpi(12); y += ch + gap; }
                    TableCard card = new TableCard(t, _session);
                    card.Location = new Point(x, y);
                    card.Size = new Size(cw, ch);
                    card.Tag = t;
                    // The handler reads the row back from `Tag`, so one delegate body serves every
                    // card.
                    card.Click += delegate(object s, EventArgs e) { ShowActions((JToken)((Control)s).Tag); };
                    _board.Controls.Add(card);
                    x += cw + gap;
                }
                // After a section's last card row, y skips that row's height plus an 18-unit gap
                // before the next heading.
                y += ch + UiKit.Dpi(18);
            }
            // The hint appears only when the filtered tally is zero, placed below any headings
            // already drawn.
            if (total == 0) AddEmptyHint(y);
            _board.ResumeLayout();
        }

        private void OpenSetup()
        {
            // Modal. The board reloads only when the dialog reports a change.
            using (GarnoVik.App.Forms.TableSetupDialog dlg = new GarnoVik.App.Forms.TableSetupDialog(_api))
            {
                dlg.ShowDialog(this);
                if (dlg.Changed) OnShowPage();
            }
        }

        /// <summary>
        /// Explains how to set up tables. Only accounts with BACK_TABLE get the action buttons;
        /// others get a line telling them whom to ask.
        /// </summary>
        private void AddEmptyHint(int top)
        {
            // 一块卡片：标题 + 说明 + 操作按钮
            Panel card = new Panel();
            card.Location = new Point(UiKit.Dpi(12), top + UiKit.Dpi(4));
            card.Size = new Size(UiKit.Dpi(640), UiKit.Dpi(204));
            card.BackColor = UiKit.CardBg;

            Label title = new Label();
            title.Text = "还没有桌台";
            title.Font = UiKit.F(13F, FontStyle.Bold);
            title.ForeColor = UiKit.TextMain;
            title.AutoSize = false;
            title.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(20));
            title.Size = new Size(UiKit.Dpi(500), UiKit.Dpi(26));
            card.Controls.Add(title);

            Label desc = new Label();
            desc.Text = "每家店的桌台都不一样，按自己的情况建：先建区域（大厅 / 包间 / 露台 / 外带），\r\n再往里加桌台；桌号多的用「批量生成」，例如 A01 起 10 张，每桌座位数也能单独定。";
            desc.ForeColor = UiKit.TextSub;
            desc.AutoSize = false;
            desc.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(52));
            desc.Size = new Size(UiKit.Dpi(600), UiKit.Dpi(48));
            card.Controls.Add(desc);

            if (_session.HasPermission("BACK_TABLE"))
            {
                Button go = UiKit.PrimaryButton("建区域 / 加桌台", UiKit.Dpi(140), UiKit.Dpi(34), null);
                go.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(112));
                go.Click += delegate { OpenSetup(); };
                card.Controls.Add(go);

                Button sys = UiKit.Button("去系统设置", UiKit.Dpi(110), UiKit.Dpi(34), null);
                sys.Location = new Point(UiKit.Dpi(172), UiKit.Dpi(112));
                // Leaves this page through the owner form's page switcher.
                sys.Click += delegate { _owner.ShowPage("settings"); };
                card.Controls.Add(sys);

                Label tip = new Label();
                tip.Text = "小提示：桌台建好回看板就能直接开单；以后改桌号、加桌随时来这里。";
                tip.ForeColor = UiKit.TextHint;
                tip.AutoSize = false;
                tip.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(158));
                tip.Size = new Size(UiKit.Dpi(600), UiKit.Dpi(20));
                card.Controls.Add(tip);
            }
            else
            {
                Label tip = new Label();
                tip.Text = "请联系店长（有「桌台维护」权限的账号）建区域和桌台。";
                tip.ForeColor = UiKit.TextSub;
                tip.AutoSize = false;
                tip.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(114));
                tip.Size = new Size(UiKit.Dpi(600), UiKit.Dpi(24));
                card.Controls.Add(tip);
            }
            _board.Controls.Add(card);
        }

        /// <summary>
        /// Linear lookup in `_areas`. An unknown id yields the generic label "区域" rather than an
        /// empty heading.
        /// </summary>
        private string AreaName(long id)
        {
            foreach (JToken a in _areas)
                if ((long)a["id"] == id) return (string)a["name"] ?? "";
            return "区域";
        }

        // ========== 呼叫 / 催菜 ==========
        private void DrawCalls()
        {
            // Rebuilt on every RefreshData, with its own request to `/api/table/calls`.
            _calls.SuspendLayout();
            UiKit.DisposeChildren(_calls);
            _calls.Controls.Clear();
            Label title = new Label { Text = "呼叫 / 催菜", Font = UiKit.F(10F, FontStyle.Bold), ForeColor = UiKit.TextMain, AutoSize = false, Dock = DockStyle.Top, Height = UiKit.Dpi(26), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            Panel listHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiKit.Bg };
            // The Fill host is added before the title, so the title (later in the collection)
            // docks first at the top and the list takes the rest.
            _calls.Controls.Add(listHost);
            _calls.Controls.Add(title);

            try
            {
                ApiResult res = _api.Get("/api/table/calls");
                // A non-Ok answer, a non-array payload and an empty list all show the same "暂无呼叫"
                // placeholder.
                JArray list = res.Ok ? res.Data as JArray : null;
                if (list == null || list.Count == 0)
                {
                    listHost.Controls.Add(new Label { Text = "暂无呼叫", ForeColor = UiKit.TextHint, AutoSize = false, Dock = DockStyle.Top, Height = UiKit.Dpi(40), TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
                    // The early return skips the ResumeLayout at the end of the method, so layout
                    // is resumed here.
                    _calls.ResumeLayout();
                    return;
                }
                int y = 0;
                foreach (JToken c in list)
                {
                    Panel it = new Panel();
                    it.Location = new Point(0, y);
                    // Each entry is the column width minus 20 and anchored left and right, so it
                    // stretches if the column is resized. Entries are stacked manually 66 units
                    // apart.
                    it.Size = new Size(_calls.Width - UiKit.Dpi(20), UiKit.Dpi(62));
                    it.BackColor = UiKit.CardBg;
                    it.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                    Label lab = new Label { Text = (string)c["table_name"] + " · " + (string)c["kindText"], Font = UiKit.F(9.5F, FontStyle.Bold), ForeColor = UiKit.TextMain, Location = new Point(UiKit.Dpi(10), UiKit.Dpi(8)), AutoSize = true };
                    string when = (string)c["create_time"] ?? "";
                    // A timestamp of at least 16 characters is shortened to characters 5–15. For
                    // "yyyy-MM-dd HH:mm…" that keeps "MM-dd HH:mm" and drops the year; shorter
                    // strings are shown unchanged.
                    Label t = new Label { Text = when.Length >= 16 ? when.Substring(5, 11) : when, Font = UiKit.F(8.5F), ForeColor = UiKit.TextSub, Location = new Point(UiKit.Dpi(10), UiKit.Dpi(30)), AutoSize = true };
                    Button done = UiKit.QuickButton("处理", UiKit.Dpi(60), UiKit.Dpi(26), null);
                    done.Location = new Point(it.Width - UiKit.Dpi(72), UiKit.Dpi(18));
                    done.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                    // Each button posts the call it was built for.
                    JToken call = c;
                    done.Click += delegate { HandleCall(call); };
                    it.Controls.Add(lab);
                    it.Controls.Add(t);
                    it.Controls.Add(done);
                    listHost.Controls.Add(it);
                    y += UiKit.Dpi(66);
                }
            }
            catch (ApiClientException ex)
            {
                listHost.Controls.Add(new Label { Text = ex.Message, ForeColor = UiKit.Danger, AutoSize = false, Dock = DockStyle.Top, Height = UiKit.Dpi(60) });
            }
            _calls.ResumeLayout();
        }

        /// <summary>
        /// Marks one call as handled by id. A non-Ok reply shows the message and skips the reload.
        /// An ApiClientException shows the message but still falls through to RefreshData.
        /// </summary>
        private void HandleCall(JToken call)
        {
            try
            {
                JObject p = new JObject();
                p["id"] = (long)call["id"];
                ApiResult r = _api.Post("/api/table/call/handle", p);
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
            RefreshData();
        }

        // ========== 卡片操作 ==========
        private void ShowActions(JToken t)
        {
            // Cards without a true `seated` flag skip the action dialog and go straight to opening
            // the table.
            long tableId = (long)t["id"];
            string name = (string)t["name"] ?? "";
            string orderNo = (string)t["order_no"] ?? "";
            bool seated = t["seated"] != null && (bool)t["seated"];

            if (!seated)
            {
                OpenTable(tableId, name);
                return;
            }

            // The dialog receives the order and settle permissions to decide which choices it
            // offers. Any result other than the three handled cases, such as dismissing it, does
            // nothing.
            TableActionDialog.Result pick = TableActionDialog.Ask(this, t, name,
                _session.HasPermission("POS_ORDER"),
                _session.HasPermission("POS_SETTLE"));

            switch (pick)
            {
                case TableActionDialog.Result.Order:
                    OpenPos(tableId, name, orderNo);
                    break;

                case TableActionDialog.Result.Checkout:
                    Checkout(tableId, name, orderNo);
                    break;

                case TableActionDialog.Result.More:
                    ShowMoreMenu(t);
                    break;
            }
        }

        /// <summary>
        /// Builds a throwaway context menu at the cursor. Id, name and order number are read once
        /// here and captured by every item.
        /// </summary>
        private void ShowMoreMenu(JToken t)
        {
            long tableId = (long)t["id"];
            string tableName = (string)t["name"] ?? "";
            string orderNo = (string)t["order_no"] ?? "";

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Font = UiKit.F(10F);
            ToolStripMenuItem mi;

            mi = new ToolStripMenuItem("转台");
            mi.Click += delegate { Transfer(tableId, tableName, orderNo); };
            menu.Items.Add(mi);

            mi = new ToolStripMenuItem("并桌（并入别的桌）");
            mi.Click += delegate { Merge(tableId, tableName); };
            menu.Items.Add(mi);

            mi = new ToolStripMenuItem("拆桌（挑菜品分出去）");
            // Splitting has no separate flow here; it opens the order page on this table's order,
            // the same as ordering.
            mi.Click += delegate { OpenPos(tableId, tableName, orderNo); };
            menu.Items.Add(mi);

            menu.Items.Add(new ToolStripSeparator());

            mi = new ToolStripMenuItem("催菜 / 重打后厨单");
            mi.Click += delegate { Remind(orderNo); };
            menu.Items.Add(mi);

            menu.Items.Add(new ToolStripSeparator());

            mi = new ToolStripMenuItem("清台（未结账按作废处理）");
            mi.ForeColor = UiKit.Danger;
            // ** 清台：有单就作废，没单只复位桌台 **
            mi.Click += delegate { ClearTable(tableId, tableName); };
            menu.Items.Add(mi);

            // The cursor's screen position is converted to board coordinates because the menu is
            // shown relative to `_board`.
            menu.Show(_board, _board.PointToClient(Cursor.Position));
        }

        private void OpenTable(long tableId, string tableName)
        {
            // A null reply means the prompt was cancelled and nothing is sent. The default answer
            // is "2".
            string resp = MainForm.PromptText("开台", "「" + tableName + "」用餐人数", "2", false);
            if (resp == null) return;
            int guests;
            // Anything unparsable or negative becomes 0 guests, so "abc" and "-3" both open the
            // table for 0.
            if (!int.TryParse(resp, out guests) || guests < 0) guests = 0;
            try
            {
                JObject p = new JObject();
                p["tableId"] = tableId;
                p["guestCount"] = guests;
                ApiResult res = _api.Post("/api/table/open", p);
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                // The server's new order number is passed on so the order page loads the
                // just-created order.
                string orderNo = (string)res.Data["orderNo"] ?? "";
                // ** 点完跳转 **：开台后直接进点单
                OpenPos(tableId, tableName, orderNo);
                RefreshData();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// The permission is checked again here because both the action dialog and the "more" menu
        /// reach this method regardless of how the bar is set up.
        /// </summary>
        private void OpenPos(long tableId, string tableName, string orderNo)
        {
            if (!_session.HasPermission("POS_ORDER"))
            {
                UiKit.Info(this, "当前账号没有点菜权限", "提示");
                return;
            }
            // The overlay must exist before loading, and the table is loaded before the overlay
            // becomes visible.
            EnsurePos().LoadTable(tableId, tableName, orderNo);
            ShowPos();
        }

        private void OpenTakeout()
        {
            if (!_session.HasPermission("POS_ORDER"))
            {
                UiKit.Info(this, "当前账号没有点菜权限", "提示");
                return;
            }
            // Same overlay and order page as dine-in, loaded in takeout mode instead of for a
            // table.
            EnsurePos().LoadTakeout("takeout");
            ShowPos();
        }

        private PosPage EnsurePos()
        {
            EnsurePosLayer();
            return _pos;
        }

        /// <summary>
        /// Runs its body once; later calls return at the null check. Nesting is layer → rounded
        /// card → PosPage. The layer is not docked, so LayoutPosLayer must size it after every
        /// resize.
        /// </summary>
        private void EnsurePosLayer()
        {
            if (_posLayer != null) return;

            _posLayer = new Panel();
            _posLayer.Dock = DockStyle.None;
            _posLayer.Bounds = ClientRectangle;
            _posLayer.Visible = false;
            _posLayer.BackColor = UiKit.Bg;
            // The backdrop is composed at exactly the client size, so it is drawn unscaled from
            // the top-left to line up with the controls it depicts.
            _posLayer.BackgroundImageLayout = ImageLayout.None;
            // Double buffering keeps the full-page background image from flickering as the overlay
            // repaints.
            UiKit.EnableDoubleBuffer(_posLayer);

            _posCard = new Panel();
            _posCard.BackColor = UiKit.CardBg;

            _pos = new PosPage(Host, _api, _session, false);
            _pos.Visible = true;
            // The back action and the shift shortcut both go through ClosePos, so the overlay is
            // hidden and data reloaded before any page switch.
            _pos.OnBack = delegate { ClosePos(); };
            _pos.SetShiftNav(delegate { ClosePos(); _owner.ShowPage("shift"); });

            _posCard.Controls.Add(_pos);
            _posLayer.Controls.Add(_posCard);
            // 开在当前这张桌的卡片里面：不占窗口，收回去后桌台还是原来的样子
            Controls.Add(_posLayer);
            // Sits above the bar, board and call column, so those stay intact underneath and
            // reappear unchanged when the overlay is hidden.
            _posLayer.BringToFront();
        }

        private void ShowPos()
        {
            EnsurePosLayer();
            // Layout builds the backdrop while the overlay is still hidden, so the first visible
            // paint already has its final size and background.
            LayoutPosLayer();
            _posLayer.Visible = true;
            _posLayer.BringToFront();
        }

        /// <summary>
        /// Hides the overlay and drops its backdrop bitmap. The reload runs even if the overlay was
        /// never created.
        /// </summary>
        private void ClosePos()
        {
            if (_posLayer != null)
            {
                _posLayer.Visible = false;
                ReleaseBackdrop();
            }
            // 收回后刷新：手机点过的新单、催菜都会体现在卡片上
            // （RefreshData 内部会重画桌台卡，不需要单独 Redraw）
            RefreshData();
        }

        /// <summary>开单浮层就在桌台卡片里面等比例铺开。占地比例由桌台卡片拍板，上下左右留边。</summary>
        private void LayoutPosLayer()
        {
            // Does nothing until EnsurePosLayer has created the overlay.
            if (_posLayer == null) return;
            Rectangle cr = ClientRectangle;
            _posLayer.Bounds = cr;
            int m = UiKit.Dpi(28);
            // The card is the client area inset 28 units on every side, but never smaller than
            // 320×240. A 1000×700 client gives a 944×644 card at (28,28); a 300×200 client still
            // gets 320×240, which extends past the client edge.
            Rectangle r = new Rectangle(m, m, Math.Max(UiKit.Dpi(320), cr.Width - m * 2), Math.Max(UiKit.Dpi(240), cr.Height - m * 2));
            _posCard.Bounds = r;
            using (GraphicsPath gp = UiKit.RoundedRect(new Rectangle(0, 0, r.Width, r.Height), UiKit.Dpi(12)))
            {
                // A new rounded region clips the card and the order page to rounded corners. The
                // previous region is disposed only after it has been replaced.
                Region old = _posCard.Region;
                _posCard.Region = new Region(gp);
                if (old != null) old.Dispose();
            }
            // Each relayout composes a fresh backdrop matching the new client size and card
            // rectangle.
            SetBackdrop(ComposeBackdrop(cr.Size, r));
        }

        /// <summary>把这张卡片自己的界面合成一张底图（压暗，再给开单卡片画一圈阴影）。
        /// 底图本身不会自己重画，合成一次就行。</summary>
        private Bitmap ComposeBackdrop(Size size, Rectangle card)
        {
            // The bitmap is at least 1×1 so a collapsed page still yields a valid image. Steps run
            // in order: clear, paste the three panels, darken everything, then draw the card's
            // shadow and outline on top.
            Bitmap bmp = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(UiKit.Bg);
                Snapshot(g, _bar);
                Snapshot(g, _board);
                Snapshot(g, _calls);
                // A single translucent dark fill (alpha 108 of 255) dims the pasted panels
                // uniformly.
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(108, 14, 19, 28)))
                    g.FillRectangle(dim, 0, 0, bmp.Width, bmp.Height);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Nine stacked rounded rectangles at alpha 9, from widest to narrowest, give a
                // soft shadow that is darkest where all nine overlap near the card. For k = 9 the
                // outermost reaches 18 units past each side, 27 units minus Dpi(4) above and 9
                // units plus Dpi(4) below; for k = 1 it is 2 units past each side.
                for (int k = 9; k >= 1; k--)
                {
                    Rectangle rr = new Rectangle(card.X - k * 2, card.Y - k * 3 + UiKit.Dpi(4), card.Width + k * 4, card.Height + k * 4);
                    int radK = UiKit.Dpi(12) + k * 2;
                    using (GraphicsPath gp = UiKit.RoundedRect(rr, radK))
                    using (SolidBrush sh = new SolidBrush(Color.FromArgb(9, 0, 0, 0))) g.FillPath(sh, gp);
                }
                // A faint one-pixel outline drawn 2 pixels outside the card rectangle.
                using (GraphicsPath gp = UiKit.RoundedRect(new Rectangle(card.X - 2, card.Y - 2, card.Width + 4, card.Height + 4), UiKit.Dpi(12) + 4))
                using (Pen mp = new Pen(Color.FromArgb(46, 0, 0, 0), 1F)) g.DrawPath(mp, gp);
            }
            return bmp;
        }

        /// <summary>
        /// Pastes one control's rendering at its own Left/Top, which are page client coordinates
        /// matching the backdrop bitmap. Hidden or zero-sized controls, and any rendering
        /// exception, leave that area as the cleared background.
        /// </summary>
        private static void Snapshot(Graphics g, Control c)
        {
            if (c == null || !c.Visible || c.Width <= 0 || c.Height <= 0) return;
            using (Bitmap bmp = new Bitmap(c.Width, c.Height))
            {
                try { c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height)); }
                catch (Exception) { return; }
                g.DrawImageUnscaled(bmp, c.Left, c.Top);
            }
        }

        /// <summary>
        /// The new image is assigned before the old one is disposed, so the panel never holds a
        /// disposed image.
        /// </summary>
        private void SetBackdrop(Bitmap bmp)
        {
            Image old = _posLayer.BackgroundImage;
            _posLayer.BackgroundImage = bmp;
            if (old != null) old.Dispose();
        }

        private void ReleaseBackdrop()
        {
            // Returns early when the overlay was never created, since there is no image to
            // release.
            if (_posLayer == null) return;
            Image old = _posLayer.BackgroundImage;
            _posLayer.BackgroundImage = null;
            if (old != null) old.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopping first keeps a pending tick from relaying out a page that is being torn
                // down.
                _layerRedraw.Stop();
                _layerRedraw.Dispose();
                ReleaseBackdrop();
            }
            base.Dispose(disposing);
        }

        // ========== 结账 / 操作 ==========
        private void Checkout(long tableId, string tableName, string orderNo)
        {
            // Without an open order there is nothing to settle. The board reloads only when
            // CheckoutDialog reports success.
            if (string.IsNullOrEmpty(orderNo)) { UiKit.Info(this, "这桌还没有未结账的账单", "提示"); return; }
            if (CheckoutDialog.Show(this, _api, _session, orderNo, tableName, "dinein", null)) RefreshData();
        }

        private void Transfer(long tableId, string tableName, string orderNo)
        {
            // The picker lists every other cached table; occupied ones are dimmed but still
            // selectable.
            JToken target = PickTable("转台到", tableId);
            if (target == null) return;
            try
            {
                JObject p = new JObject();
                p["orderNo"] = orderNo;
                p["fromTableId"] = tableId;
                p["toTableId"] = (long)target["id"];
                ApiResult res = _api.Post("/api/table/transfer", p);
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                RefreshData();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Sends only the two table ids. The confirmation text tells the user the source table is
        /// emptied into the target's bill.
        /// </summary>
        private void Merge(long tableId, string tableName)
        {
            JToken target = PickTable("并桌到", tableId);
            if (target == null) return;
            string name = (string)target["name"] ?? "";
            if (!UiKit.Confirm(this, "把「" + tableName + "」的菜品全部并入「" + name + "」？\r\n\r\n并桌后本桌清空，账单只留目标桌一张。", "并桌确认")) return;
            try
            {
                JObject p = new JObject();
                p["fromTableId"] = tableId;
                p["toTableId"] = (long)target["id"];
                ApiResult res = _api.Post("/api/table/merge", p);
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                RefreshData();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        private void ClearTable(long tableId, string tableName)
        {
            // The confirmation warns that an unpaid bill is voided along with the reset.
            if (!UiKit.Confirm(this, "清台会把「" + tableName + "」复位；若有未结账账单将一并作废。\r\n\r\n确定清台？", "清台确认")) return;
            try
            {
                JObject p = new JObject();
                p["tableId"] = tableId;
                ApiResult res = _api.Post("/api/table/clear", p);
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                RefreshData();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        private void Remind(string orderNo)
        {
            // A table without an order number makes this a silent no-op.
            if (string.IsNullOrEmpty(orderNo)) return;
            try
            {
                JObject p = new JObject();
                p["orderNo"] = orderNo;
                ApiResult res = _api.Post("/api/order/remind", p);
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                UiKit.Info(this, "已重打后厨单并通知后厨催菜", "提示");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>选一桌：显示当前桌台列表供挑选</summary>
        private JToken PickTable(string title, long excludeId)
        {
            // Built from the cached `_rows`, so the list reflects the last refresh rather than
            // live server state.
            JArray list = new JArray();
            foreach (JToken t in _rows)
                if ((long)t["id"] != excludeId) list.Add(t);

            using (BrandForm dlg = new BrandForm())
            {
                dlg.Text = title;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ClientSize = new Size(UiKit.Dpi(380), UiKit.Dpi(420));
                dlg.BackColor = UiKit.Bg;
                dlg.Font = UiKit.FontNormal;

                DataGridView grid = new DataGridView();
                grid.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(14));
                grid.Size = new Size(UiKit.Dpi(352), UiKit.Dpi(330));
                grid.ReadOnly = true;
                grid.AllowUserToAddRows = false;
                grid.AllowUserToDeleteRows = false;
                grid.AllowUserToResizeRows = false;
                grid.MultiSelect = false;
                grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                grid.RowHeadersVisible = false;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                grid.BackgroundColor = UiKit.CardBg;
                grid.BorderStyle = BorderStyle.None;
                UiKit.StyleGrid(grid, true);
                grid.Columns.Add("name", "桌台");
                grid.Columns.Add("area", "区域");
                grid.Columns.Add("status", "状态");
                foreach (JToken t in list)
                {
                    bool free = ((string)t["status"] ?? "") == "free";
                    // Each grid row keeps its JToken in `Tag`, which is what the method returns.
                    // Non-free rows show their status text, or "占用" if missing.
                    int ridx = grid.Rows.Add(new object[] { (string)t["name"], (string)t["area_name"], free ? "空闲" : ((string)t["statusText"] ?? "占用") });
                    grid.Rows[ridx].Tag = t;
                    if (!free) grid.Rows[ridx].DefaultCellStyle.ForeColor = UiKit.TextHint;
                }
                // Preselects the first row so pressing OK immediately picks something.
                if (grid.Rows.Count > 0) grid.Rows[0].Selected = true;

                Button ok = UiKit.PrimaryButton("确定", UiKit.Dpi(96), UiKit.Dpi(32), null);
                ok.Location = new Point(UiKit.Dpi(162), UiKit.Dpi(360));
                // Setting DialogResult closes the modal dialog. Cancel achieves the same through
                // the button's own DialogResult property.
                ok.Click += delegate { dlg.DialogResult = DialogResult.OK; };
                Button cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(32), null);
                cancel.Location = new Point(UiKit.Dpi(270), UiKit.Dpi(360));
                cancel.DialogResult = DialogResult.Cancel;

                dlg.Controls.Add(grid);
                dlg.Controls.Add(ok);
                dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                // Returns null on cancel or when no row is current, for example when no other
                // tables exist.
                if (dlg.ShowDialog(this) != DialogResult.OK || grid.CurrentRow == null) return null;
                return grid.CurrentRow.Tag as JToken;
            }
        }

        // ========== 辅助类型 ==========
        private sealed class AreaItem
        {
            /// <summary>
            /// Id 0 stands for "all areas" in the filter combo and for unassigned tables in board
            /// sections.
            /// </summary>
            public long Id;
            public string Name;
            /// <summary>
            /// The combo displays items through ToString, so this supplies the visible text.
            /// </summary>
            public override string ToString() { return Name; }
        }

        /// <summary>一张桌子的卡片</summary>
        private sealed class TableCard : Panel
        {
            /// <summary>
            /// The card draws entirely from this row at paint time, so updated data requires a new
            /// card, as DrawBoard does.
            /// </summary>
            private readonly JToken _row;
            private readonly Session _session;

            public TableCard(JToken row, Session session)
            {
                _row = row;
                _session = session;
                DoubleBuffered = true;
                Cursor = Cursors.Hand;
                // The page background shows outside the rounded shape, so the corners blend into
                // the board.
                BackColor = UiKit.Bg;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Status picks the colours, while the separate `seated` flag below picks the text.
                // A missing status paints as free.
                string st = (string)_row["status"] ?? "free";

                Color bg, border;
                // Each status has its own border colour. In the dark theme every card shares
                // `CardBg` as its fill, and the status shows only in the border.
                switch (st)
                {
                    // 深色主题下卡片铺纯色，避免「白底里打一块灰」的脏感
                    case "free":    bg = UiKit.IsDark ? UiKit.CardBg : Color.FromArgb(247, 251, 248); border = Color.FromArgb(215, 236, 223); break;
                    case "serving": bg = UiKit.IsDark ? UiKit.CardBg : Color.FromArgb(250, 245, 255); border = Color.FromArgb(226, 208, 251); break;
                    case "cooking": bg = UiKit.IsDark ? UiKit.CardBg : Color.FromArgb(245, 248, 255); border = Color.FromArgb(205, 219, 251); break;
                    default:        bg = UiKit.IsDark ? UiKit.CardBg : Color.FromArgb(255, 250, 240); border = Color.FromArgb(244, 223, 184); break;
                }

                Color fg = UiKit.TextMain;

                // The path is one pixel smaller than the control so the border's right and bottom
                // edges stay inside the painted area.
                using (GraphicsPath gp = UiKit.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), UiKit.Dpi(10)))
                using (SolidBrush b = new SolidBrush(bg))
                using (Pen p = new Pen(border))
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(b, gp);
                    e.Graphics.DrawPath(p, gp);
                }

                bool seated = _row["seated"] != null && (bool)_row["seated"];
                int pad = UiKit.Dpi(12);
                using (Font fName = UiKit.F(12.5F, FontStyle.Bold))
                using (Font fSub = UiKit.F(8.5F))
                using (Font fAmt = UiKit.F(12F, FontStyle.Bold))
                using (SolidBrush tb = new SolidBrush(fg))
                using (SolidBrush ts = new SolidBrush(UiKit.TextSub))
                using (SolidBrush ta = new SolidBrush(st == "free" ? UiKit.TextHint : UiKit.Danger))
                {
                    e.Graphics.DrawString((string)_row["name"] ?? "", fName, tb, pad, pad - UiKit.Dpi(2));

                    // Seated cards show the order status text (falling back to "在座") and the guest
                    // count; free cards show "空闲" and the seat count.
                    string sub = seated
                        ? ((string)_row["order_statusText"] ?? "在座") + " · " + ((int)_row["guest_count"]) + " 人"
                        : "空闲 · " + ((int)_row["seats"]) + " 座";
                    e.Graphics.DrawString(sub, fSub, ts, pad, Height - UiKit.Dpi(48));

                    // The bill is formatted with two decimals and drawn in the danger colour
                    // unless the status is free.
                    string amt = seated ? "¥" + ((double)_row["bill_amount"]).ToString("0.00") : "";
                    if (amt.Length > 0) e.Graphics.DrawString(amt, fAmt, ta, pad, Height - UiKit.Dpi(32));

                    if (seated)
                    {
                        int mins = (int)_row["openMinutes"];
                        // Durations of an hour or more become hours and minutes, so 135 gives
                        // "2h15m" and 45 gives "45 分钟". The text is right-aligned using its
                        // measured width.
                        string time = mins >= 60 ? (mins / 60) + "h" + (mins % 60) + "m" : mins + " 分钟";
                        SizeF sz = e.Graphics.MeasureString(time, fSub);
                        e.Graphics.DrawString(time, fSub, ts, Width - pad - sz.Width, Height - UiKit.Dpi(32));
                    }

                    // The dish count appears only for seated tables that supply `bill_items`. It
                    // is right-aligned on the same line as the subtitle.
                    int items = seated && _row["bill_items"] != null ? (int)_row["bill_items"] : 0;
                    if (items > 0)
                    {
                        string itemsTxt = items + " 个菜";
                        SizeF sz = e.Graphics.MeasureString(itemsTxt, fSub);
                        e.Graphics.DrawString(itemsTxt, fSub, ts, Width - pad - sz.Width, Height - UiKit.Dpi(48));
                    }
                }
            }
        }
    }
}
