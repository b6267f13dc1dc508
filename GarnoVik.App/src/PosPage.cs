/*
 * A point-of-sale ordering page: a grid of dish cards filtered by category on the left, and on the
 * right a bill grid that merges items already ordered on the server with a local cart of pending
 * lines. LoadTable, LoadTakeout/StartNewOrder and OnShowPage pull the menu, the open order, the
 * print switches, print failures and the parked-cart count through ApiClient, then RenderBill
 * rebuilds the grid from _order and _cart, recomputes totals and re-measures row heights that
 * PaintNameCell later draws from. A card click passes availability checks and an optional pick
 * dialog before landing in _cart; Submit posts the cart as an order, Checkout either hands an
 * unsent body to the checkout dialog (counter mode) or submits first, and hang/take move the cart
 * to and from the server. The menu's businessMode decides the counter or dine-in button layout,
 * and a print-failure strip grows the header from 64 to 104 scaled pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Media;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;
using GarnoVik.App.Forms;

namespace GarnoVik.App
{
    /// <summary>
    /// 桌台点菜页：左边菜品格子（分类/售罄/价格）+ 右边账单（加菜/下单/结账）。
    /// </summary>
    public sealed class PosPage : Forms.PageBase
    {
        /// <summary>
        /// When true, table picking, the back button, remind and split are hidden, the back bar is
        /// not added, and the subtitle leaves out the order number.
        /// </summary>
        readonly bool _standalone;
        readonly Panel _top = new Panel();
        readonly Panel _catBarHost = new Panel();
        readonly FlowLayoutPanel _catBar = new FlowLayoutPanel();
        /// <summary>
        /// Chip buttons keyed by category id, with 0 for the "all" chip; rebuilt with the bar and
        /// walked to restyle the selected chip.
        /// </summary>
        readonly Dictionary<long, Button> _catBtns = new Dictionary<long, Button>();
        readonly FlowLayoutPanel _grid = new FlowLayoutPanel();
        readonly DataGridView _bill = new DataGridView();
        // 套餐明细/加料/备注 排在菜名下方的细节行（按行号存换好行的文字）。
        // 行高不用系统的自动增高，在 RecalcRowHeights 里按菜名列宽度现量现算，
        // 菜名和细节一起垂直居中。
        readonly Dictionary<int, List<string>> _subLines = new Dictionary<int, List<string>>();
        /// <summary>
        /// Created on first use by SubFont and then reused for every measure and paint of detail
        /// lines.
        /// </summary>
        private Font _subFont;
        /// <summary>
        /// Re-entry guard for RecalcRowHeights: changing row heights can raise grid layout or
        /// resize events that call it again while it is still looping.
        /// </summary>
        private bool _measuring;
        readonly Panel _billBar = new Panel();
        /// <summary>
        /// Only ever assigned through SelectType, so it always holds one of the three keys.
        /// </summary>
        string _orderType = "dinein"; // dinein/takeout/delivery
        readonly Label _title = new Label();
        readonly Label _sub = new Label();
        readonly Label _sum = new Label();
        readonly Label _sumNote = new Label();
        CheckBox _cupToggle;
        /// <summary>
        /// While true, CheckedChanged on the cup toggle does not post to the server; set around
        /// loads from the server and around reverts after a failed save.
        /// </summary>
        bool _cupLoading;
        CheckBox _receiptToggle;
        bool _receiptLoading;
        Button _shiftBtn;
        /// <summary>
        /// Navigation callback injected by SetShiftNav; the shift button stays hidden until one is
        /// supplied.
        /// </summary>
        Action _goShift;
        /// <summary>
        /// Created in the constructor before BuildTop/BuildBody because BuildBill wires it into the
        /// bill bar and LayoutBillBar resizes it.
        /// </summary>
        readonly Button _submit;
        Button _clearBtn;
        Button _payBtn;
        Button _hangBtn;
        Button _takeBtn;
        readonly Label _hangBadge = new Label();
        Button _reprintBtn;
        FlowLayoutPanel _printBar;
        readonly Label _printAlert = new Label();
        Button _printRetry;
        Button _printDismiss;
        Button _printDetail;

        long _tableId;       // 0 = 柜台单
        string _tableName = "";
        /// <summary>
        /// Empty means no order exists yet; remind, reprint, void, split, item status and cancel
        /// all refuse to act while it is empty.
        /// </summary>
        string _orderNo = "";
        /// <summary>
        /// Selected category filter; 0 means every category is shown.
        /// </summary>
        long _catId;
        /// <summary>
        /// Last successful /api/menu payload: a "categories" array, each with "id", "name" and
        /// "dishes", plus "businessMode". FindDish, RenderDishes and OrderedExtra all read from it.
        /// </summary>
        JObject _menu;
        /// <summary>
        /// Open order as returned by the detail call, or null; RenderBill reads its "items" and
        /// RenderTitle its status texts.
        /// </summary>
        JObject _order;
        /// <summary>
        /// Raw business mode from the menu; CounterMode normalises it before comparing.
        /// </summary>
        string _businessMode = "dinein";
        /// <summary>
        /// Guest count from the loaded order; sent with dine-in orders only when above 0.
        /// </summary>
        int _guestCount;
        /// <summary>
        /// Lines picked but not yet ordered. They live only on this page until Submit, hang, or
        /// counter checkout sends them.
        /// </summary>
        readonly List<CartLine> _cart = new List<CartLine>();

        /// <summary>回到桌台图（由外部接这个回调）。</summary>
        public Action OnBack;

        /// <summary>
        /// Build order matters: _submit must exist before BuildBody, because BuildBill places it
        /// and calls LayoutBillBar.
        /// </summary>
        public PosPage(AppHost host, ApiClient api, Session session, bool standalone = false)
            : base(host, api, session)
        {
            _standalone = standalone;
            _submit = UiKit.PrimaryButton("下单", UiKit.Dpi(130), UiKit.Dpi(42), UiKit.F(12f, FontStyle.Bold));
            BuildTop();
            BuildBody();
        }

        /// <summary>顶栏一行布局：[选桌*] 标题·单号 | 杯贴/小票开关 沽清 交班 刷新 催菜 拆桌 作废 | 返回桌台图。
        /// *选桌只在非独立模式出现。单号和人数并成这一行安静的灰字。
        /// 有打印失败时顶栏下方出红字 + 按钮条（一键重试/不再提醒/查看明细）。</summary>
        void BuildTop()
        {
            // Header is 64 scaled pixels until ApplyPrintAlert grows it to 104 while print
            // failures exist.
            _top.Dock = DockStyle.Top; _top.Height = UiKit.Dpi(64); _top.BackColor = UiKit.CardBg;
            // Draws a one-pixel divider along the bottom edge of the header.
            _top.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(UiKit.Divider))
                    e.Graphics.DrawLine(p, 0, _top.Height - 1, _top.Width, _top.Height - 1);
            };
            // 标题行左侧「选桌」——从哪儿进来都能直接换桌，不必绕回桌台图。
            if (!_standalone)
            {
                // Opens the table picker and reloads the page for the chosen table through
                // PickTableAndLoad.
                Button pickTable = UiKit.Button("选桌", UiKit.Dpi(80), UiKit.Dpi(34));
                pickTable.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(15));
                pickTable.Click += delegate { PickTableAndLoad(); };
                _top.Controls.Add(pickTable);
            }
            // 右侧「返回桌台图」钉在顶栏右边，顶栏本体不变高。
            Panel backBar = new Panel { Dock = DockStyle.Right, Width = UiKit.Dpi(136), BackColor = UiKit.CardBg };
            // Same bottom divider as the header, so the line is continuous across the right-docked
            // back panel.
            backBar.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(UiKit.Divider))
                    e.Graphics.DrawLine(p, 0, backBar.Height - 1, backBar.Width, backBar.Height - 1);
            };
            // The back bar is still built in standalone mode but is only added to the header at
            // the end when not standalone.
            if (!_standalone)
            {
                Button back = UiKit.Button("返回桌台图", UiKit.Dpi(120), UiKit.Dpi(34));
                back.Location = new Point(UiKit.Dpi(8), UiKit.Dpi(15));
                back.Click += delegate { GoBack(); };
                backBar.Controls.Add(back);
            }
            // Title starts right of the 80-wide pick-table button placed at x=14 (14+80 plus a gap
            // gives 108); with no button it starts at 18.
            int tableX = _standalone ? UiKit.Dpi(18) : UiKit.Dpi(108);
            _title.AutoSize = false;
            _title.Location = new Point(tableX, UiKit.Dpi(12));
            _title.Size = new Size(UiKit.Dpi(330), UiKit.Dpi(26));
            _title.Font = UiKit.F(14f, FontStyle.Bold); _title.ForeColor = UiKit.TextMain;
            // 单号、人数并在副行里。
            _sub.AutoSize = false;
            _sub.Location = new Point(tableX, UiKit.Dpi(38));
            _sub.Size = new Size(UiKit.Dpi(340), UiKit.Dpi(20));
            _sub.Font = UiKit.F(9f); _sub.ForeColor = UiKit.TextSub;
            // 异常警示条：只在有失败时显示，顶栏随之加高（64 → 104）。
            _printBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = UiKit.Dpi(40), AutoSize = false, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, BackColor = UiKit.SurfaceAlt, Visible = false, Padding = new Padding(UiKit.Dpi(6), 0, UiKit.Dpi(10), 0)
            };
            // Bottom divider for the print-failure strip.
            _printBar.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(UiKit.Divider))
                    e.Graphics.DrawLine(p, 0, _printBar.Height - 1, _printBar.Width, _printBar.Height - 1);
            };
            _printAlert.AutoSize = true;
            _printAlert.Font = UiKit.F(9f, FontStyle.Bold);
            _printAlert.ForeColor = UiKit.Danger;
            _printAlert.Margin = new Padding(0, UiKit.Dpi(11), UiKit.Dpi(10), 0);
            // Right-docked, auto-sized strip that holds the toggles and the action buttons; its
            // width follows whichever buttons are visible.
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = UiKit.CardBg,
                Padding = new Padding(0, UiKit.Dpi(15), UiKit.Dpi(10), 0)
            };
            actions.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(UiKit.Divider))
                    e.Graphics.DrawLine(p, 0, actions.Height - 1, actions.Width, actions.Height - 1);
            };
            // Refresh reruns the whole OnShowPage load: menu, switches, order, alerts and
            // parked-cart count.
            Button refresh = UiKit.Button("刷新", UiKit.Dpi(74), UiKit.Dpi(34));
            refresh.Margin = new Padding(0, 0, UiKit.Dpi(8), 0);
            refresh.Click += delegate { OnShowPage(); };
            // 杯贴开关——账号级配置。
            _cupToggle = new CheckBox { Text = "打印杯贴", AutoSize = false, Size = new Size(UiKit.Dpi(104), UiKit.Dpi(34)),
                TextAlign = ContentAlignment.MiddleLeft, Font = UiKit.F(10f), ForeColor = UiKit.TextMain,
                Margin = new Padding(0, 0, UiKit.Dpi(8), 0), Enabled = _session.HasPermission("BACK_PRINT") };
            // Both print toggles are enabled only with the BACK_PRINT permission; without it they
            // still show the loaded state.
            UiKit.StyleCheck(_cupToggle);
            // Saves only for user changes; programmatic sets under _cupLoading are skipped.
            _cupToggle.CheckedChanged += delegate { if (!_cupLoading) SaveCupSwitch(); };
            // Starts checked so that, if the server config cannot be read, the receipt switch
            // shows as on, matching the default in LoadReceiptSwitch.
            _receiptToggle = new CheckBox { Text = "打印小票", AutoSize = false, Size = new Size(UiKit.Dpi(104), UiKit.Dpi(34)),
                TextAlign = ContentAlignment.MiddleLeft, Font = UiKit.F(10f), ForeColor = UiKit.TextMain,
                Margin = new Padding(0, 0, UiKit.Dpi(8), 0), Enabled = _session.HasPermission("BACK_PRINT"), Checked = true };
            UiKit.StyleCheck(_receiptToggle);
            _receiptToggle.CheckedChanged += delegate { if (!_receiptLoading) SaveReceiptSwitch(); };
            // After the sold-out dialog closes the page reloads, since sold-out flags on cards and
            // in the menu may have changed.
            Button soldOut = UiKit.Button("沽清", UiKit.Dpi(74), UiKit.Dpi(34));
            soldOut.Margin = new Padding(0, 0, UiKit.Dpi(8), 0);
            soldOut.Click += delegate
            {
                using (SoldOutDialog dlg = new SoldOutDialog(_api))
                    dlg.ShowDialog(this);
                OnShowPage();
            };
            // 催菜：重打后厨单 + 催单提示
            Button remind = UiKit.Button("催菜", UiKit.Dpi(74), UiKit.Dpi(34));
            // Remind and split act on a table's order, so both are hidden in standalone mode.
            remind.Margin = new Padding(0, 0, UiKit.Dpi(8), 0);
            remind.Visible = !_standalone;
            remind.Click += delegate { Remind(); };
            // 班次入口在 POS 顶栏，由外部通过 SetShiftNav 注入。
            _shiftBtn = UiKit.Button("交班对账", UiKit.Dpi(88), UiKit.Dpi(34));
            _shiftBtn.Margin = new Padding(0, 0, UiKit.Dpi(8), 0);
            _shiftBtn.Visible = false;
            // The click does nothing until SetShiftNav has supplied a callback.
            _shiftBtn.Click += delegate { if (_goShift != null) _goShift(); };
            Button split = UiKit.Button("拆桌", UiKit.Dpi(74), UiKit.Dpi(34));
            split.Margin = new Padding(0, 0, UiKit.Dpi(8), 0);
            // Split needs both a non-standalone page and the POS_OPEN permission.
            split.Visible = !_standalone && _session.HasPermission("POS_OPEN");
            split.Click += delegate { Split(); };
            // 整单作废：作废原因记入退菜/免单报表，紧邻拆桌放一起。
            Button voidOrder = UiKit.DangerOutlineButton("整单作废", UiKit.Dpi(96), UiKit.Dpi(34));
            voidOrder.Margin = new Padding(0);
            // Void is available in standalone mode too, gated only by POS_VOID.
            voidOrder.Visible = _session.HasPermission("POS_VOID");
            voidOrder.Click += delegate { VoidOrder(); };
            // 异常警示条按钮：一键重试整批失败、不再提醒、查看明细。
            _printRetry = UiKit.Button("一键重试", UiKit.Dpi(88), UiKit.Dpi(34));
            _printRetry.Margin = new Padding(0, UiKit.Dpi(3), UiKit.Dpi(8), 0);
            // Retry, dismiss and detail each finish by reloading or collapsing the failure strip,
            // so the count shown stays in step with the server.
            _printRetry.Click += delegate { RetryPrints(); };
            _printDismiss = UiKit.Button("不再提醒", UiKit.Dpi(88), UiKit.Dpi(34));
            _printDismiss.Margin = new Padding(0, UiKit.Dpi(3), UiKit.Dpi(8), 0);
            _printDismiss.Click += delegate { DismissPrintAlerts(); };
            _printDetail = UiKit.Button("查看明细", UiKit.Dpi(88), UiKit.Dpi(34));
            _printDetail.Margin = new Padding(0, UiKit.Dpi(3), 0, 0);
            _printDetail.Click += delegate { ShowPrintFailures(); };
            // Insertion order is the left-to-right order of the buttons in the strip.
            actions.Controls.AddRange(new Control[] { _cupToggle, _receiptToggle, soldOut, _shiftBtn, refresh, remind, split, voidOrder });
            _printBar.Controls.AddRange(new Control[] { _printAlert, _printRetry, _printDismiss, _printDetail });
            // WinForms docks children from the last added to the first, so _printBar (added last)
            // takes the full-width bottom first, then the back bar and the actions strip take the
            // right side above it, and the title labels sit at fixed positions.
            _top.Controls.Add(_title);
            _top.Controls.Add(_sub);
            _top.Controls.Add(actions);
            if (!_standalone) _top.Controls.Add(backBar);
            _top.Controls.Add(_printBar);
            Controls.Add(_top);
        }

        /// <summary>
        /// Left side is the category bar over the dish grid; right side is a fixed 420-wide bill
        /// panel.
        /// </summary>
        void BuildBody()
        {
            Panel wrap = new Panel { Dock = DockStyle.Fill, BackColor = UiKit.Bg };
            Panel left = new Panel { Dock = DockStyle.Fill, BackColor = UiKit.Bg };
            _grid.Dock = DockStyle.Fill; _grid.BackColor = UiKit.Bg; _grid.AutoScroll = true;
            _grid.Padding = new Padding(UiKit.Dpi(10), UiKit.Dpi(10), UiKit.Dpi(6), UiKit.Dpi(10));
            // The grid (Fill) is added before the category bar (Top) so the bar is docked first
            // and the grid fills what remains below it.
            left.Controls.Add(_grid);
            left.Controls.Add(BuildCatBar());

            Panel bill = new Panel { Dock = DockStyle.Right, Width = UiKit.Dpi(420), BackColor = UiKit.Bg,
                Padding = new Padding(UiKit.Dpi(6), UiKit.Dpi(8), UiKit.Dpi(10), UiKit.Dpi(8)) };
            BuildBill(bill);
            // The bill panel is added after the left panel so it docks right first and the left
            // panel fills the rest.
            wrap.Controls.Add(left);
            wrap.Controls.Add(bill);
            Controls.Add(wrap);
            // Brought to the front so it is docked last and fills the space under the header
            // instead of sliding beneath it.
            wrap.BringToFront();
        }

        /// <summary>
        /// Category chips scroll horizontally in a single row; a right-docked "adjust order" button
        /// sits beside them.
        /// </summary>
        Control BuildCatBar()
        {
            _catBarHost.Dock = DockStyle.Top;
            _catBarHost.Height = UiKit.Dpi(80);
            _catBarHost.BackColor = UiKit.Bg;
            _catBarHost.Padding = new Padding(UiKit.Dpi(12), UiKit.Dpi(12), UiKit.Dpi(8), UiKit.Dpi(6));

            _catBar.Dock = DockStyle.Fill;
            _catBar.FlowDirection = FlowDirection.LeftToRight;
            _catBar.WrapContents = false;
            _catBar.AutoScroll = true;
            _catBar.BackColor = UiKit.Bg;
            _catBar.Margin = new Padding(0);
            _catBar.Padding = new Padding(0);
            _catBarHost.Controls.Add(_catBar);

            // Added after _catBar so it claims the right edge before the chip row fills the rest.
            Panel sortHost = new Panel { Dock = DockStyle.Right, Width = UiKit.Dpi(126), BackColor = UiKit.Bg };
            Button sort = UiKit.Button("调整顺序", UiKit.Dpi(114), UiKit.Dpi(44));
            sort.Location = new Point(0, UiKit.Dpi(0));
            // Menu sorting needs the BACK_DISH permission.
            sort.Visible = _session.HasPermission("BACK_DISH");
            sort.Click += delegate
            {
                using (MenuSortDialog dlg = new MenuSortDialog(_api))
                {
                    dlg.ShowDialog(this);
                    // The menu is reloaded only when the sort dialog reports a change.
                    if (dlg.Changed) LoadMenu();
                }
            };
            sortHost.Controls.Add(sort);
            _catBarHost.Controls.Add(sortHost);
            return _catBarHost;
        }

        /// <summary>
        /// Lays out the bottom bar (totals plus buttons) and the bill grid, and wires grid clicks,
        /// the context menu and custom cell painting.
        /// </summary>
        void BuildBill(Panel host)
        {
            // Divider at the top edge of the bill bar separates it from the grid.
            _billBar.Dock = DockStyle.Bottom; _billBar.Height = UiKit.Dpi(108); _billBar.BackColor = UiKit.CardBg;
            _billBar.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(UiKit.Divider)) e.Graphics.DrawLine(p, 0, 0, _billBar.Width, 0);
            };
            // 合计两行：上面那行是大号红字合计；下面给一行安静的灰字
            // 副行，讲清这个数怎么来的——含加价、待下多少，不让店员觉得算错了。
            _sum.AutoSize = false; _sum.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(4));
            // The big total and the small note under it are both rewritten on every RenderBill.
            _sum.Size = new Size(UiKit.Dpi(240), UiKit.Dpi(30));
            _sum.Font = UiKit.F(17f, FontStyle.Bold); _sum.ForeColor = UiKit.Danger; _sum.Text = "¥0.00";
            _sumNote.AutoSize = false; _sumNote.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(34));
            _sumNote.Size = new Size(UiKit.Dpi(318), UiKit.Dpi(18));
            _sumNote.Font = UiKit.F(8.5f); _sumNote.ForeColor = UiKit.TextSub; _sumNote.Text = "";
            // 底行按钮：下单/清空/挂单/取单/结账，位置在 LayoutBillBar 里按模式排。
            _submit.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(54));
            _submit.Size = new Size(UiKit.Dpi(134), UiKit.Dpi(44));
            // The submit button's text and enabled state follow the cart size in RenderBill.
            _submit.Click += delegate { Submit(); };
            _clearBtn = UiKit.Button("清空待下", UiKit.Dpi(96), UiKit.Dpi(44));
            // Clears only pending cart lines; items already ordered on the server are untouched.
            // Does nothing on an empty cart and asks first otherwise.
            _clearBtn.Click += delegate
            {
                if (_cart.Count == 0) return;
                if (UiKit.Confirm(this, "清空 " + _cart.Count + " 行还没下单的菜？", "清空确认"))
                {
                    _cart.Clear();
                    RenderBill();
                }
            };
            _payBtn = UiKit.PrimaryButton("结账", UiKit.Dpi(118), UiKit.Dpi(44), UiKit.F(13f, FontStyle.Bold));
            // Checkout needs POS_SETTLE; LayoutBillBar applies the same rule again on each layout.
            _payBtn.Visible = _session.HasPermission("POS_SETTLE");
            _payBtn.Click += delegate { Checkout(); };
            _hangBtn = UiKit.Button("挂单", UiKit.Dpi(64), UiKit.Dpi(44));
            // TryHang returns false only for an empty cart; server failures are reported inside
            // it, so this message appears only for the empty case.
            _hangBtn.Click += delegate
            {
                // 空单挂个空壳没有意义,店员一定是按错了——提示一下而不是静默吞掉。
                if (!TryHang()) UiKit.Error(this, "当前账单还没有菜，不能挂单", "错误");
            };
            _takeBtn = UiKit.Button("取单", UiKit.Dpi(64), UiKit.Dpi(44));
            // Restores a parked cart chosen from the hang list dialog.
            _takeBtn.Click += delegate { TakeHang(); };
            // 角标压在「取单」按钮右上角，盖在按钮里而不是漂在旁边；
            // 0 条时收起来，避免一个孤零零的 "0" 占着位置。
            _hangBadge.AutoSize = false;
            // Badge is sized here but placed by LayoutHangBadge relative to the take button's
            // width, which LayoutBillBar can change.
            _hangBadge.Size = new Size(UiKit.Dpi(26), UiKit.Dpi(18));
            _hangBadge.BackColor = UiKit.Danger;
            _hangBadge.ForeColor = Color.White; _hangBadge.Font = UiKit.F(8.5f, FontStyle.Bold);
            _hangBadge.TextAlign = ContentAlignment.MiddleCenter;
            _hangBadge.Visible = false;
            // Fixed in the top-right of the bill bar; UpdateReprintBtn switches its label between
            // pre-print and reprint by order status.
            _reprintBtn = UiKit.QuickButton("预打", UiKit.Dpi(66), UiKit.Dpi(26));
            _reprintBtn.Location = new Point(UiKit.Dpi(336), UiKit.Dpi(12));
            _reprintBtn.Visible = _session.HasPermission("POS_REPRINT");
            _reprintBtn.Click += delegate { Reprint(); };
            _billBar.Controls.Add(_sum);
            _billBar.Controls.Add(_sumNote);
            _billBar.Controls.Add(_submit);
            _billBar.Controls.Add(_clearBtn);
            _billBar.Controls.Add(_hangBtn);
            _billBar.Controls.Add(_takeBtn);
            // The badge is a child of the take button, so its location is in the button's
            // coordinates and it moves with the button.
            _takeBtn.Controls.Add(_hangBadge);
            _billBar.Controls.Add(_payBtn);
            _billBar.Controls.Add(_reprintBtn);

            // Read-only grid with full-row multi-select; Ctrl-selected ordered rows feed Split.
            _bill.Dock = DockStyle.Fill;
            _bill.ReadOnly = true; _bill.AllowUserToAddRows = false; _bill.AllowUserToDeleteRows = false;
            _bill.AllowUserToResizeRows = false; _bill.MultiSelect = true;
            _bill.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _bill.RowHeadersVisible = false;
            // 第二行细节要换行:横向滚动无效(滚出去谁都看不见)。列宽统一按比例撑满。
            _bill.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _bill.BackgroundColor = UiKit.CardBg; _bill.BorderStyle = BorderStyle.None;
            UiKit.StyleGrid(_bill, true); UiKit.LightHeader(_bill, true);
            _bill.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            // Only rows with detail lines are owner-drawn; the rest fall through to default
            // painting.
            _bill.CellPainting += delegate (object s, DataGridViewCellPaintingEventArgs e) { PaintNameCell(e); };
            // 菜名列可拖边线:拖完只重算行高,绝不改内容——菜名一行也不被截成「…」。
            _bill.ColumnWidthChanged += delegate { RecalcRowHeights(); };
            // Resizing the grid changes fill-mode column widths, so wrapping and row heights must
            // be measured again.
            _bill.Resize += delegate { RecalcRowHeights(); };
            // 基础行高;有细节行时在 RecalcRowHeights 里按内容加高。
            _bill.RowTemplate.Height = UiKit.Dpi(34);
            // Header height matches the base row height.
            _bill.ColumnHeadersHeight = UiKit.Dpi(34);
            // Column names "name" and "state" are used as keys throughout the page.
            _bill.Columns.Add("name", "菜品"); _bill.Columns.Add("qty", "数量");
            _bill.Columns.Add("price", "单价"); _bill.Columns.Add("amount", "金额");
            _bill.Columns.Add("state", "状态");
            // Weights sum to 430, so the name column takes 210/430, about 49% of the grid width;
            // qty about 10%, price 13%, amount 15%, state 13%.
            _bill.Columns["name"].FillWeight = 210F; _bill.Columns["qty"].FillWeight = 44F;
            _bill.Columns["price"].FillWeight = 56F; _bill.Columns["amount"].FillWeight = 64F;
            _bill.Columns["state"].FillWeight = 56F;
            _bill.Columns["name"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _bill.Columns["qty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _bill.Columns["price"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _bill.Columns["amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _bill.Columns["state"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // A left click on a pending cart row opens its editor; rows for ordered items (tagged
            // with a JToken) and header clicks are ignored.
            _bill.CellClick += delegate (object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= _bill.Rows.Count) return;
                if (_bill.Rows[e.RowIndex].Tag is CartLine) EditLine((CartLine)_bill.Rows[e.RowIndex].Tag);
            };
            // Right-click first narrows the selection to the clicked row, so any Ctrl
            // multi-selection is discarded before the context menu opens.
            _bill.CellMouseDown += delegate (object s, DataGridViewCellMouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                {
                    _bill.ClearSelection();
                    _bill.Rows[e.RowIndex].Selected = true;
                    ShowLineMenu(e.RowIndex);
                }
            };
            host.Controls.Add(_bill);
            host.Controls.Add(_billBar);
            // First layout uses the default dine-in mode; LoadMenu lays the bar out again once
            // businessMode is known.
            LayoutBillBar();
        }

        /// <summary>
        /// Any business mode that does not normalise to "dinein" counts as counter mode.
        /// </summary>
        bool CounterMode => FoodMode.Normalize(_businessMode) != "dinein";

        /// <summary>
        /// Places the bill-bar buttons for the current mode and permissions, and hides the status
        /// column in counter mode.
        /// </summary>
        void LayoutBillBar()
        {
            // The status column only makes sense for kitchen flow on dine-in orders, so counter
            // mode hides it.
            if (_bill != null && _bill.Columns["state"] != null) _bill.Columns["state"].Visible = !CounterMode;
            // Called from LoadMenu as well; the guard lets it run before BuildBill has created the
            // buttons.
            if (_clearBtn == null || _payBtn == null || _hangBtn == null || _takeBtn == null) return;
            bool counter = CounterMode;
            bool canSettle = _session != null && _session.HasPermission("POS_SETTLE");
            _payBtn.Visible = canSettle;
            // In counter mode a user who can settle checks out directly, so submit is hidden;
            // without POS_SETTLE, submit stays as the only way to send the order.
            _submit.Visible = !counter || !canSettle;
            if (counter)
            {
                // Zero size as well as hidden, so the hidden button reports no width to layout or
                // position checks.
                if (canSettle) _submit.Size = new Size(0, 0);
                else
                {
                    _submit.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(54));
                    _submit.Size = new Size(UiKit.Dpi(134), UiKit.Dpi(44));
                }
                // Counter layout, in scaled pixels: pay at 8 (150 wide, ending at 158), then hang
                // at 162, take at 230 and clear at 298 to 394, each with a 4-pixel gap.
                _payBtn.Location = new Point(UiKit.Dpi(8), UiKit.Dpi(54));
                _payBtn.Size = new Size(UiKit.Dpi(150), UiKit.Dpi(44));
                _clearBtn.Text = "清空";
                _hangBtn.Location = new Point(UiKit.Dpi(162), UiKit.Dpi(54));
                _hangBtn.Size = new Size(UiKit.Dpi(64), UiKit.Dpi(44));
                _takeBtn.Location = new Point(UiKit.Dpi(230), UiKit.Dpi(54));
                _takeBtn.Size = new Size(UiKit.Dpi(64), UiKit.Dpi(44));
                _clearBtn.Location = new Point(UiKit.Dpi(298), UiKit.Dpi(54));
                _clearBtn.Size = new Size(UiKit.Dpi(96), UiKit.Dpi(44));
            }
            else
            {
                // Dine-in layout: submit 12–112, clear 116–204, hang 208–264, take 268–324, pay
                // 328–404.
                _submit.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(54));
                _submit.Size = new Size(UiKit.Dpi(100), UiKit.Dpi(44));
                _clearBtn.Text = "清空待下"; _clearBtn.Location = new Point(UiKit.Dpi(116), UiKit.Dpi(54)); _clearBtn.Size = new Size(UiKit.Dpi(88), UiKit.Dpi(44));
                _hangBtn.Location = new Point(UiKit.Dpi(208), UiKit.Dpi(54));
                _hangBtn.Size = new Size(UiKit.Dpi(56), UiKit.Dpi(44));
                _takeBtn.Location = new Point(UiKit.Dpi(268), UiKit.Dpi(54));
                _takeBtn.Size = new Size(UiKit.Dpi(56), UiKit.Dpi(44));
                _payBtn.Location = new Point(UiKit.Dpi(328), UiKit.Dpi(54));
                _payBtn.Size = new Size(UiKit.Dpi(76), UiKit.Dpi(44));
            }
            // Without POS_SETTLE the pay button also collapses to zero size in either layout.
            if (!canSettle) _payBtn.Size = new Size(0, 0);
        }

        /// <summary>从外部直接送进一张桌子（省掉"选桌"一步）。</summary>
        public void LoadTable(long tableId, string tableName, string orderNo)
        {
            // Null names and order numbers become empty strings, since later code checks Length
            // directly.
            _tableId = tableId; _tableName = tableName ?? ""; _orderNo = orderNo ?? "";
            // A table starts as dine-in; LoadOrder switches the type if the loaded order differs.
            SelectType("dinein");
            // Switching tables drops any pending cart lines without asking.
            _cart.Clear();
            LoadMenu();
            // With no order number the bill starts empty; the open-order lookup by table id
            // happens in LoadOrder on the next OnShowPage.
            if (_orderNo.Length > 0) LoadOrder(); else { _order = null; _guestCount = 0; }
            RenderTitle();
            RenderBill();
        }

        /// <summary>从柜台入口直接建单；不要求堂食才有 tableId。</summary>
        public void LoadTakeout(string orderType)
        {
            // Counter/takeout start: no table, no order, no guests and an empty cart.
            _tableId = 0; _tableName = ""; _orderNo = ""; _guestCount = 0; _order = null;
            _cart.Clear();
            // Unknown or null order types fall back to dine-in inside SelectType.
            SelectType(orderType);
            LoadMenu();
            RenderTitle();
            RenderBill();
        }

        /// <summary>
        /// Starts a fresh counter order with the default type from FoodMode.
        /// </summary>
        public void StartNewOrder()
        {
            LoadTakeout(FoodMode.DefaultOrderType);
        }

        /// <summary>
        /// Normalises to "takeout", "delivery" or "dinein"; for example "delivery" stays, while
        /// "counter", "" or null become "dinein".
        /// </summary>
        void SelectType(string key)
        {
            _orderType = key == "takeout" || key == "delivery" ? key : "dinein";
        }

        /// <summary>
        /// Does nothing when no back handler has been attached.
        /// </summary>
        void GoBack()
        {
            if (OnBack != null) OnBack();
        }

        /// <summary>
        /// The menu loads first so that RenderBill's FindDish and OrderedExtra see current prices;
        /// the order loads whenever there is an order number or a table.
        /// </summary>
        public override void OnShowPage()
        {
            LoadMenu(); LoadCupSwitch(); LoadReceiptSwitch();
            if (_orderNo.Length > 0 || _tableId > 0) LoadOrder();
            RenderTitle(); RenderBill(); LoadPrintAlert();
            // 进 POS 和每次切回来都捞，角标才和服务端对得上。
            LoadHangCount();
        }

        /// <summary>
        /// Loads the whole menu, including dishes not currently sellable, then updates the layout,
        /// the category chips and the dish grid.
        /// </summary>
        void LoadMenu()
        {
            try
            {
                ApiResult r = _api.Get("/api/menu?sellable=0"); // 要下架/停售的也得能打
                if (!r.Ok)
                {
                    // Shows the server message when there is one, otherwise a generic load
                    // failure, and keeps the previous menu.
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "菜单加载失败", "错误");
                    return;
                }
                _menu = r.Data as JObject;
                // A non-object payload returns quietly, leaving the chips and grid as they were.
                if (_menu == null) return;
                // Missing businessMode counts as dine-in.
                _businessMode = (string)_menu["businessMode"] ?? "dinein";
                // Business mode may have changed, so the bill-bar layout is rebuilt before the
                // dishes.
                LayoutBillBar();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return; }

            BuildCategories();
            RenderDishes();
        }

        /// <summary>
        /// Rebuilds all chips while keeping the selected category if it still exists in the new
        /// menu.
        /// </summary>
        void BuildCategories()
        {
            long keep = _catId;
            _catBar.SuspendLayout();
            // Old chips are disposed as well as removed, so their handles are released on every
            // reload.
            UiKit.DisposeChildren(_catBar);
            _catBar.Controls.Clear();
            _catBtns.Clear();
            // AddCatChip styles each chip against _catId, so it must hold the kept id while the
            // chips are added.
            _catId = keep;
            AddCatChip(0, "全部"); // 跨类别点菜，留条捷径
            JArray cats = _menu == null ? null : _menu["categories"] as JArray;
            // "All" (0) always exists; any other id must be found among the loaded categories.
            bool exists = keep == 0;
            if (cats != null)
                foreach (JToken c in cats)
                {
                    long id = (long)c["id"];
                    AddCatChip(id, (string)c["name"] ?? "");
                    if (id == keep) exists = true;
                }
            // 该类已不在（被停售/改类）就回"全部"：别让格子一直空。
            if (!exists)
            {
                // The selection falls back to "all" and every chip is restyled to match.
                _catId = 0;
                foreach (KeyValuePair<long, Button> kv in _catBtns)
                    StyleCatChip(kv.Value, kv.Key == 0);
            }
            _catBar.ResumeLayout();
        }

        /// <summary>分类 chip：圆角，选中态高亮；分类多时横向滚动。</summary>
        void AddCatChip(long id, string name)
        {
            // Chip width is the bold text width plus 40, clamped to 96–220 scaled pixels; text 50
            // wide gives 90, raised to 96, and text 300 wide gives 340, cut to 220.
            int w = TextRenderer.MeasureText(name, UiKit.F(11f, FontStyle.Bold)).Width;
            int cw = Math.Max(UiKit.Dpi(96), Math.Min(UiKit.Dpi(220), w + UiKit.Dpi(40)));
            Button b = UiKit.Button(name, cw, UiKit.Dpi(44));
            b.Margin = new Padding(0, 0, UiKit.Dpi(8), 0);
            b.Tag = id;
            // The corner radius is set only when UiKit.Button returned a RoundButton.
            RoundButton rb = b as RoundButton;
            if (rb != null) rb.CornerRadius = 10;
            // The category id travels in the button's Tag and is read back on click.
            b.Click += delegate (object s, EventArgs e) { SelectCat((long)((Control)s).Tag); };
            _catBtns[id] = b;
            _catBar.Controls.Add(b);
            StyleCatChip(b, id == _catId);
        }

        /// <summary>
        /// Selected chips are filled with the primary colour and bold text; others use neutral
        /// colours and regular text.
        /// </summary>
        static void StyleCatChip(Button b, bool on)
        {
            b.BackColor = on ? UiKit.Primary : UiKit.BtnNeutral;
            b.ForeColor = on ? Color.White : UiKit.TextMain;
            b.FlatAppearance.BorderColor = on ? UiKit.Primary : UiKit.BtnBorder;
            b.Font = UiKit.F(11f, on ? FontStyle.Bold : FontStyle.Regular);
            // Forces a repaint, since the buttons may draw themselves from these colours.
            b.Invalidate();
        }

        /// <summary>
        /// Clicking the chip that is already selected does nothing; otherwise chips are restyled
        /// and the grid is rebuilt for the new filter.
        /// </summary>
        void SelectCat(long id)
        {
            if (_catId == id) return;
            _catId = id;
            foreach (KeyValuePair<long, Button> kv in _catBtns)
                StyleCatChip(kv.Value, kv.Key == id);
            RenderDishes();
        }

        /// <summary>
        /// Resolves the order number if needed (via the table's open-order list), then loads the
        /// order detail into _order, guest count, table name and order type.
        /// </summary>
        void LoadOrder()
        {
            if (_orderNo.Length == 0)
            {
                // No order number and no table: nothing to look up, and _order is left as it was.
                if (_tableId <= 0)
                {
                    return;
                }
                try
                {
                    // When the table has several open orders, the first one listed is used.
                    ApiResult listRes = _api.Get("/api/order/list?open=1&tableId=" + _tableId);
                    JArray orders = listRes.Ok ? listRes.Data as JArray : null;
                    if (orders != null && orders.Count > 0)
                    {
                        _orderNo = (string)orders[0]["order_no"] ?? "";
                        _order = orders[0] as JObject; // 先用列表里的账单摘要当底
                    }
                }
                catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return; }
            }
            // Still no order number means the table has no open order, so the bill shows only the
            // cart.
            if (_orderNo.Length == 0)
            {
                _order = null;
                return;
            }
            try
            {
                // The order number is URL-escaped because it goes into the query string.
                ApiResult r = _api.Get("/api/order/detail?orderNo=" + Uri.EscapeDataString(_orderNo));
                // A failed detail call clears _order without showing an error.
                if (!r.Ok)
                {
                    _order = null;
                    return;
                }
                _order = r.Data as JObject;
                if (_order != null)
                {
                    // Num tolerates a missing or non-numeric guest_count and yields 0.
                    _guestCount = (int)Num(_order["guest_count"]);
                    // The server's table name only fills an empty local name; a name passed in by
                    // LoadTable wins.
                    if (((string)_order["table_name"] ?? "").Length > 0 && _tableName.Length == 0)
                        _tableName = (string)_order["table_name"];
                    // Order type follows the loaded order, normalised through SelectType.
                    SelectType((string)_order["order_type"] ?? "dinein");
                }
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Title is the table name for dine-in with a table, "counter order" for dine-in without
        /// one, otherwise delivery or takeout; the subtitle joins order number, guest count and
        /// status texts.
        /// </summary>
        void RenderTitle()
        {
            string type = CurrentType();
            if (type == "dinein" && _tableName.Length > 0) _title.Text = _tableName;
            else _title.Text = type == "dinein"
                ? "柜台单"
                : (type == "delivery" ? "外卖单" : "外带单");
            string sub = _standalone ? "" : ("单号：" + (_orderNo.Length > 0 ? _orderNo : "（未建单）"));
            if (_guestCount > 0) sub += (sub.Length > 0 ? "　" : "") + "人数：" + _guestCount;
            if (_order != null)
            {
                string st = ((string)_order["statusText"] ?? "") + "　" + ((string)_order["sourceText"] ?? "");
                sub += (sub.Length > 0 ? "　" : "") + st;
            }
            _sub.Text = sub;
            // With no order the status is empty, so the reprint button reads as pre-print.
            string ost = _order != null ? (string)_order["status"] ?? "" : "";
            UpdateReprintBtn(ost);
        }

        /// <summary>
        /// Rebuilds all cards for the selected category (or every category for 0), skipping
        /// categories without dishes.
        /// </summary>
        void RenderDishes()
        {
            _grid.SuspendLayout();
            // Cards are disposed and removed on each rebuild, so handlers that hold a card must
            // not run after it.
            UiKit.DisposeChildren(_grid);
            _grid.Controls.Clear();
            JArray cats = _menu == null ? null : _menu["categories"] as JArray;
            if (cats == null) { _grid.ResumeLayout(); return; }
            foreach (JToken cat in cats)
            {
                long id = (long)cat["id"];
                if (_catId > 0 && id != _catId) continue;
                JArray dishes = cat["dishes"] as JArray;
                if (dishes == null || dishes.Count == 0) continue;
                foreach (JToken d in dishes)
                {
                    // The card keeps the dish token in Tag so the click handler can pass it to
                    // AddDish.
                    DishCard card = new DishCard(d);
                    card.Tag = d;
                    card.Click += delegate (object s, EventArgs e) { AddDish((JToken)((Control)s).Tag); };
                    _grid.Controls.Add(card);
                }
            }
            // Placeholder also appears when the menu has no dishes at all, not only for an empty
            // category.
            if (_grid.Controls.Count == 0)
                _grid.Controls.Add(new Label { Text = "这个分类还没有菜品", AutoSize = false,
                    Size = new Size(UiKit.Dpi(300), UiKit.Dpi(40)), ForeColor = UiKit.TextHint, TextAlign = ContentAlignment.MiddleCenter });
            _grid.ResumeLayout();
        }

        /// <summary>
        /// Rebuilds every bill row: ordered items first (excluding cancelled), then pending cart
        /// lines, then totals, the submit label, row heights and the title.
        /// </summary>
        void RenderBill()
        {
            // Current row is kept by index, so after a rebuild it may point at a different line if
            // rows were added or removed above it.
            int keepRow = _bill.CurrentRow == null ? -1 : _bill.CurrentRow.Index;
            _bill.SuspendLayout();
            _bill.Rows.Clear();
            double orderedTotal = 0, sentOut = 0;
            List<string> summaryOrdered = new List<string>();
            double orderedExtraSum = 0;
            if (_order != null)
            {
                JArray items = _order["items"] as JArray;
                if (items != null)
                {
                    // 先把「套餐里吃了哪些菜」按父项汇总，渲染套餐行的细节时就读得到它。
                    Dictionary<long, List<string>> comboChildren = new Dictionary<long, List<string>>();
                    // First pass: group the names of non-cancelled child items under their combo
                    // parent's item id, so the parent row can list its contents.
                    foreach (JToken it in items)
                    {
                        // Cancelled items count neither in the rows nor in the totals.
                        if ("cancelled".Equals((string)it["status"] ?? "")) continue;
                        long pid = (long)Num(it["combo_parent_id"]);
                        if (pid <= 0) continue;   // 没有该列就恒 0:按普通菜渲染
                        List<string> kids;
                        if (!comboChildren.TryGetValue(pid, out kids)) { kids = new List<string>(); comboChildren[pid] = kids; }
                        kids.Add((string)it["dish_name"] ?? "");
                    }
                    // Second pass renders each item; combo children appear as indented rows
                    // directly under the item list order the server sent.
                    foreach (JToken it in items)
                    {
                        if ("cancelled".Equals((string)it["status"] ?? "")) continue;
                        double amount = Num(it["amount"]), qty = Num(it["qty"]), price = Num(it["price"]);
                        double extra = OrderedExtra(it);   // 下过单的口味/加料那部分差价
                        orderedTotal += amount;
                        // The surcharge is per unit, so it is scaled by quantity; a 3.00 extra on
                        // qty 2 adds 6.00.
                        orderedExtraSum += extra * qty;
                        long rowId = (long)Num(it["id"]);
                        long parent = (long)Num(it["combo_parent_id"]);
                        // Child items are indented with a full-width space and a corner mark.
                        string name = (parent > 0 ? "\u3000└ " : "") + ((string)it["dish_name"] ?? "");
                        int r = _bill.Rows.Add(name, qty.ToString("0.##"), price.ToString("0.00"),
                            amount.ToString("0.00"), (string)it["statusText"] ?? "待接单");
                        // A JToken tag marks an ordered row; click handling, the context menu and
                        // Split branch on the tag type.
                        _bill.Rows[r].Tag = it;
                        string detail = SecondText(SpecText(it), AddonText(it));
                        List<string> comboKids;
                        // Parent rows append the list of their children; child rows append the
                        // in-combo label instead.
                        if (comboChildren.TryGetValue(rowId, out comboKids))
                        {
                            string inside = "套餐含 " + string.Join("、", comboKids.ToArray());
                            detail = detail.Length > 0 ? detail + "\u3000" + inside : inside;
                        }
                        else if (parent > 0)
                        {
                            string lbl = "套餐内";   // 套餐子项
                            detail = detail.Length > 0 ? detail + "\u3000" + lbl : lbl;
                        }
                        SetSecondLine(r, detail);
                        _bill.Rows[r].Cells["state"].Style.ForeColor = UiKit.TextSub;
                    }
                }
            }
            // 待下单的在下面，显示成「待下 x.xx」
            double pending = 0, pendingExtraSum = 0;
            // Pending lines are tagged with their CartLine so clicks open the editor.
            foreach (CartLine ln in _cart)
            {
                pending += ln.Amount;
                pendingExtraSum += ln.Extra * ln.Qty;
                int r = _bill.Rows.Add(ln.Name, ln.Qty.ToString("0.##"), ln.PriceText,
                    ln.Amount.ToString("0.00"), "待下单");
                _bill.Rows[r].Tag = ln;
                _bill.Rows[r].Cells["state"].Style.ForeColor = UiKit.Primary;
                SetSecondLine(r, ln.SecondText);
            }
            // Total is ordered plus pending; for example ordered 58.00 plus pending lines of 12.00
            // and 8.00 shows ¥78.00 with the note "待下 20.00".
            _sum.Text = "¥" + (orderedTotal + pending).ToString("0.00");
            // Surcharges are rounded to cents and only shown above 0.004, so floating-point
            // leftovers never appear as "含加价 0.00".
            double extraTotal = Math.Round(orderedExtraSum + pendingExtraSum, 2);
            List<string> parts = new List<string>();
            if (extraTotal > 0.004) parts.Add("含加价 " + extraTotal.ToString("0.00"));
            if (pending > 0) parts.Add("待下 " + pending.ToString("0.00"));
            _sumNote.Text = string.Join("\u3000", parts.ToArray());
            _submit.Text = _cart.Count > 0 ? "下单 (" + _cart.Count + ")" : "下单";
            // Submit is disabled while the cart is empty.
            _submit.Enabled = _cart.Count > 0;
            // Restored only if the old index still exists after the rebuild.
            if (keepRow >= 0 && keepRow < _bill.Rows.Count) _bill.CurrentCell = _bill.Rows[keepRow].Cells[0];
            _bill.ResumeLayout();
            // Heights are measured after the rows exist and layout resumes, since they depend on
            // the name column's current width.
            RecalcRowHeights();
            RenderTitle();
        }

        /// <summary>已下单菜的口味/加料差价：下单单价减去当前菜单价，只取正的部分。</summary>
        double OrderedExtra(JToken it)
        {
            JToken dish = FindDish((long)Num(it["dish_id"]));
            if (dish == null) return 0;
            double menu = Num(dish["effectivePrice"]);
            if (menu <= 0) menu = Num(dish["price"]);
            double diff = Math.Round(Num(it["price"]) - menu, 2);
            return menu > 0 && diff > 0.004 ? diff : 0;
        }

        // ===== 账单列：菜名列下方写成小字的细节行(套餐明细 / 规格 / 加料 / 备注) =====

        /// <summary>细节行内容存在该行菜名格的 Tag 里。</summary>
        void SetSecondLine(int rowIndex, string text)
        {
            if (rowIndex < 0 || rowIndex >= _bill.Rows.Count) return;
            _bill.Rows[rowIndex].Cells["name"].Tag = (text ?? "").Trim();
        }

        /// <summary>细节行的字体,拖列宽时也要现用它量换行。</summary>
        Font SubFont
        {
            get { if (_subFont == null) _subFont = UiKit.F(8.5f); return _subFont; }
        }

        /// <summary>写进细节行的内容:「规格 · 其余细节」,任一为空就只写另一个。</summary>
        static string SecondText(string spec, string detail)
        {
            spec = (spec ?? "").Trim();
            detail = (detail ?? "").Trim();
            return spec.Length > 0 && detail.Length > 0 ? spec + " · " + detail : (spec.Length > 0 ? spec : detail);
        }

        /// <summary>按菜名列当前宽度把细节换行并重算每行高度;拖边线、改大小都触发它。</summary>
        void RecalcRowHeights()
        {
            // Skips re-entry, an empty grid, and any call before the name column exists.
            if (_measuring || _bill.Rows.Count == 0 || _bill.Columns["name"] == null) return;
            _measuring = true;
            try
            {
                // Text width leaves 6 pixels of padding per side; a 200-wide column wraps at 188.
                // Columns 80 or narrower use a fixed 220 instead.
                int nameW = _bill.Columns["name"].Width, textW = nameW > UiKit.Dpi(80) ? nameW - UiKit.Dpi(12) : UiKit.Dpi(220);
                Font sub = SubFont;
                // Cleared and rebuilt for all rows, because row indexes shift whenever RenderBill
                // rebuilds.
                _subLines.Clear();
                for (int i = 0; i < _bill.Rows.Count; i++)
                {
                    DataGridViewRow r = _bill.Rows[i];
                    string detail = r.Cells["name"].Tag as string ?? "";
                    List<string> lines = detail.Length == 0 ? new List<string>() : WrapText(detail, textW, sub);
                    _subLines[i] = lines;
                    int want = Math.Max(UiKit.Dpi(34), NameBlockHeight(System.Convert.ToString(r.Cells["name"].Value), lines) + UiKit.Dpi(10));
                    // Only changed rows are touched, to avoid extra layout passes.
                    if (r.Height != want) r.Height = want;
                }
            }
            finally { _measuring = false; }
        }

        /// <summary>把一行细节按给定宽度换行。优先在 · 或全角空格处断开(往回最多找 10 个字),
        /// 最多 6 行,剩下的截掉并在末行加省略号。</summary>
        static List<string> WrapText(string text, int width, Font font)
        {
            List<string> lines = new List<string>();
            string rest = text ?? "";
            const int maxLines = 6;
            while (rest.Length > 0 && lines.Count < maxLines)
            {
                int cut = rest.Length;
                while (cut > 1 && MeasureLine(rest.Substring(0, cut), font) > width) cut--;
                if (cut < rest.Length)
                {
                    // Looks back at most 10 characters and never to index 0, so a break always
                    // leaves something on the current line.
                    for (int i = cut - 1; i >= Math.Max(1, cut - 10); i--)
                    {
                        if (rest[i] == '\u00b7' || rest[i] == '\u3000')
                        {
                            // The separator starts the next line and any spaces before it are
                            // dropped; "大份 · 加蛋" split at the dot gives "大份" then "· 加蛋".
                            int breakAt = i;   // 分隔符整个交给下一行当行首(前面的空格一并去掉)
                            while (breakAt > 1 && rest[breakAt - 1] == ' ') breakAt--;
                            if (breakAt <= 1) break;   // 断不开就当硬裁
                            cut = breakAt;
                            break;
                        }
                    }
                }
                lines.Add(rest.Substring(0, cut));
                rest = rest.Substring(cut);
            }
            // If text remains after six lines, the last line gets an ellipsis and the rest is
            // dropped.
            if (rest.Length > 0 && lines.Count > 0) lines[lines.Count - 1] = lines[lines.Count - 1] + "…";
            return lines;
        }

        /// <summary>单行文字的像素宽度。</summary>
        static int MeasureLine(string text, Font font)
        {
            // NoPadding measures the bare glyphs, which is what the wrap loop compares against the
            // column width.
            return TextRenderer.MeasureText(text, font, Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        static int GlyphH(string text, Font font)
        {
            // Height of a single line with no padding; heights and painting both use this, so they
            // stay consistent.
            return TextRenderer.MeasureText(text ?? "", font, Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
        }

        int NameBlockHeight(string name, List<string> lines)
        {
            // A placeholder character stands in for an empty name so the block always includes one
            // name line; PaintNameCell does the same.
            int h = GlyphH(name != null && name.Length > 0 ? name : "菜", _bill.Font);
            if (lines != null)
            {
                foreach (string ln in lines) h += GlyphH(ln, SubFont);
            }
            return h;
        }

        /// <summary>已下单菜的加料 + 菜品备注(单行显示)。</summary>
        static string AddonText(JToken it)
        {
            List<string> parts = new List<string>();
            // Splits addon_text on commas and drops blank pieces; "加蛋, 加辣,," becomes "加蛋 · 加辣".
            foreach (string a in ((string)it["addon_text"] ?? "").Split(new char[] { ',' }))
            {
                string t = a.Trim();
                if (t.Length > 0) parts.Add(t);
            }
            string text = string.Join(" · ", parts.ToArray());
            string remark = (string)it["remark"] ?? "";
            // The remark follows after a full-width space, or stands alone when there are no
            // addons.
            if (remark.Length > 0) text = text.Length > 0 ? text + "\u3000" + remark : remark;
            return text;
        }

        /// <summary>已下单菜的规格（不带加料也不带备注）。</summary>
        static string SpecText(JToken it)
        {
            // A missing spec_text yields an empty string.
            return (string)it["spec_text"] ?? "";
        }

        /// <summary>菜名列整格自己画：菜名 + 细节行，整体在行高里垂直居中。</summary>
        void PaintNameCell(DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            DataGridViewColumn col = _bill.Columns[e.ColumnIndex];
            if (col == null || col.Name != "name") return;
            // Uses the lines cached by RecalcRowHeights, so painting never wraps text again.
            List<string> lines; if (!_subLines.TryGetValue(e.RowIndex, out lines) || lines == null || lines.Count == 0) return;   // 没内容的行交 WinForms 自己画
            // Background is painted with selection, so selected rows keep their highlight under
            // custom text.
            e.PaintBackground(e.ClipBounds, true);
            bool sel = (e.State & DataGridViewElementStates.Selected) != 0;
            DataGridViewCellStyle rowStyle = e.CellStyle;
            Color nameCol = sel ? rowStyle.SelectionForeColor : rowStyle.ForeColor;
            // Detail text is muted normally but takes the selection colour on selected rows so it
            // stays readable.
            Color subCol = sel ? rowStyle.SelectionForeColor : UiKit.TextSub;
            Rectangle b = e.CellBounds;
            int px = UiKit.Dpi(6);

            string name = System.Convert.ToString(e.FormattedValue);
            Font nameFont = _bill.Font;
            // Block height is computed the same way as NameBlockHeight, so the text fills the
            // height the row was given.
            int nameH = GlyphH(name.Length > 0 ? name : "菜", nameFont);
            int blockH = nameH;
            foreach (string ln in lines) blockH += GlyphH(ln, SubFont);
            // Offset is half the spare height: a 56-high cell with a 46-high block starts 5 pixels
            // down; a block taller than the cell starts at 0.
            int y = b.Y + NameBlockTop(b.Height, blockH);
            // Only the name line is ellipsised; detail lines were already wrapped to the column.
            TextRenderer.DrawText(e.Graphics, name, nameFont, new Rectangle(b.X + px, y, b.Width - px * 2, nameH), nameCol,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            y += nameH;
            Font subFont = SubFont;
            foreach (string ln in lines)
            {
                int subH = GlyphH(ln, subFont);
                TextRenderer.DrawText(e.Graphics, ln, subFont, new Rectangle(b.X + px, y, b.Width - px * 2, subH),
                    subCol, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                y += subH;
            }
            e.Paint(e.ClipBounds, DataGridViewPaintParts.Border);
            // Marks the cell as handled so the grid does not draw the default content over the
            // custom text.
            e.Handled = true;
        }

        /// <summary>
        /// Checks availability against the local menu, then against a fresh server copy, then
        /// builds a line (by dialog or directly) and merges it into the cart.
        /// </summary>
        void AddDish(JToken dish)
        {
            if (dish == null) return;
            JObject dishObj = dish as JObject;
            // 下架/停售/沽清/时段外：按同一个规矩拦掉
            string blocked = DishAvailability.BlockedReason(dishObj, DateTime.Today);
            if (blocked.Length > 0)
            {
                UiKit.Info(this, blocked, "提示");
                return;
            }
            // Fresh state may be null (network or server failure); the local copy is then used
            // unchanged.
            JObject fresh = FetchDishState(dish);
            if (fresh != null && DishAvailability.MergeFresh(dishObj, fresh, DateTime.Today))
                BeginInvoke((Action)RenderDishes);
            // Checked again because the merged fresh data may now block the dish.
            blocked = DishAvailability.BlockedReason(dishObj, DateTime.Today);
            if (blocked.Length > 0)
            {
                UiKit.Info(this, blocked, "提示");
                return;
            }
            CartLine line;
            if (NeedsPickDialog(dish))
            {
                // The dialog is seeded with the most recent cart line for the same dish so its
                // choices carry over.
                line = AddDishDialog.Show(this, dish, FindSeedLine((long)Num(dish["id"])));
                if (line == null) return;   // 取消
            }
            else
            {
                // Simple dishes use effectivePrice, falling back to the list price when that is 0
                // or missing.
                double p = Num(dish["effectivePrice"]);
                if (p <= 0) p = Num(dish["price"]);
                line = new CartLine { DishId = (long)Num(dish["id"]), Name = (string)dish["name"] ?? "",
                    BasePrice = p, Price = p, Qty = 1 };
            }
            // Lines with the same MergeKey combine; tapping a plain dish twice gives one line with
            // qty 2.
            foreach (CartLine ln in _cart)
                if (ln.MergeKey == line.MergeKey) { ln.Qty += line.Qty; RenderBill(); return; }
            _cart.Add(line);
            RenderBill();
        }

        /// <summary>规格 / 加料 / 套餐组任一非空都弹窗。</summary>
        internal static bool NeedsPickDialog(JToken dish)
        {
            JArray specs = dish["specs"] as JArray, addons = dish["addons"] as JArray;
            if ((specs != null && specs.Count > 0) || (addons != null && addons.Count > 0)) return true;
            JArray groups = dish["comboGroups"] as JArray;
            return groups != null && groups.Count > 0;
        }

        internal Newtonsoft.Json.Linq.JObject OrderBodyForTest() { return BuildOrderBody(); }

        /// <summary>点菜前拉服务端实时状态：本地菜单可能还停在上一次载入，
        /// 这期间可能被改价/改规格/到了时段外/沽清/停售。
        /// 失败就沿用本地这份——宁可拿一份稍旧的，也不能因为网络抖一下就点不了菜。</summary>
        JObject FetchDishState(JToken dish)
        {
            long id = (long)Num(dish["id"]);
            if (id <= 0 || _api == null) return null;
            try
            {
                ApiResult r = _api.Get("/api/menu/dish/" + id);
                return r.Ok ? r.Data as JObject : null;
            }
            catch (ApiClientException)
            {
                return null;
            }
        }

        /// <summary>全店选项组(口味加料)，编辑点开时现拉；失败给 null，弹窗按空目录处理。</summary>
        JToken FetchOptionGroups()
        {
            if (_api == null) return null;
            try
            {
                ApiResult r = _api.Get("/api/menu/option-groups");
                return r.Ok ? r.Data as JArray : null;
            }
            catch (ApiClientException)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a fresh context menu for the clicked row: editing actions for pending cart lines,
        /// kitchen status and item cancel for ordered items.
        /// </summary>
        void ShowLineMenu(int rowIndex)
        {
            DataGridViewRow row = _bill.Rows[rowIndex];
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Font = UiKit.F(10f);
            if (row.Tag is CartLine)
            {
                CartLine line = (CartLine)row.Tag;
                ToolStripMenuItem edit = new ToolStripMenuItem("编辑（数量 / 做法口味 / 价格）…");
                edit.Font = new Font(cm.Font, FontStyle.Bold);
                edit.Click += delegate { EditLine(line); };
                cm.Items.Add(edit);
                cm.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem plus = new ToolStripMenuItem("数量 +1");
                // Each change re-renders the bill so the amount and totals follow.
                plus.Click += delegate { line.Qty += 1; RenderBill(); };
                cm.Items.Add(plus);
                ToolStripMenuItem minus = new ToolStripMenuItem("数量 -1");
                // Dropping to zero or below removes the line.
                minus.Click += delegate { line.Qty -= 1; if (line.Qty <= 0) _cart.Remove(line); RenderBill(); };
                cm.Items.Add(minus);
                // 改数量 / 改备注：一行菜当场改，不必删了重点
                ToolStripMenuItem setQty = new ToolStripMenuItem("改数量…");
                setQty.Click += delegate
                {
                    // A null result means the prompt was cancelled.
                    string v = MainForm.PromptText("改数量", line.Name, line.Qty.ToString("0.##"), false);
                    if (v == null) return;
                    double q;
                    // Text that does not parse or is 0 or below is rejected; fractions such as 0.5
                    // are accepted.
                    if (!double.TryParse(v, out q) || q <= 0) { UiKit.Error(this, "数量需大于 0", "错误"); return; }
                    line.Qty = q;
                    RenderBill();
                };
                cm.Items.Add(setQty);
                ToolStripMenuItem setRemark = new ToolStripMenuItem("改备注…");
                setRemark.Click += delegate
                {
                    // An empty remark is accepted and clears the old one.
                    string v = MainForm.PromptText("菜品备注", line.Name + "（如：不要葱、少辣）", line.Remark, false);
                    if (v == null) return;
                    line.Remark = v;
                    RenderBill();
                };
                cm.Items.Add(setRemark);
                cm.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem del = new ToolStripMenuItem("删除这行");
                del.ForeColor = UiKit.Danger;
                del.Click += delegate { RemoveCartLine(line); };
                cm.Items.Add(del);
            }
            else if (row.Tag is JToken)
            {
                JToken it = (JToken)row.Tag;
                // Items without a positive id get 0, which SetItemStatus ignores.
                long itemId = Num(it["id"]) > 0 ? (long)Num(it["id"]) : 0;
                string name = (string)it["dish_name"] ?? "";
                // 已下单的菜支持轻量流转(后厨改完菜状态,收银点一下同步)
                ToolStripMenuItem served = new ToolStripMenuItem("标记已上菜");
                served.Click += delegate { SetItemStatus(itemId, "served", name); };
                cm.Items.Add(served);
                ToolStripMenuItem making = new ToolStripMenuItem("标记制作中");
                making.Click += delegate { SetItemStatus(itemId, "making", name); };
                cm.Items.Add(making);
                cm.Items.Add(new ToolStripSeparator());
                ToolStripMenuItem cancelItem = new ToolStripMenuItem("退菜");
                cancelItem.ForeColor = UiKit.Danger;
                cancelItem.Click += delegate { CancelItem(it); };
                cm.Items.Add(cancelItem);
            }
            cm.Show(_bill, _bill.PointToClient(Cursor.Position));
        }

        /// <summary>
        /// Posts the new status for one item, then reloads the order so the status column shows the
        /// server's view.
        /// </summary>
        void SetItemStatus(long itemId, string status, string name)
        {
            // Needs both an item id and an order number; otherwise nothing happens.
            if (itemId <= 0 || _orderNo.Length == 0) return;
            try
            {
                JObject body = new JObject { ["orderNo"] = _orderNo, ["status"] = status, ["itemId"] = itemId };
                ApiResult res = _api.Post("/api/order/status", body);
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return; }
            LoadOrder();
            RenderBill();
        }

        /// <summary>退菜：确认后选退菜原因并输入管理员密码，由服务端校验。</summary>
        void CancelItem(JToken it)
        {
            if (_orderNo.Length == 0) return;
            long itemId = (long)Num(it["id"]);
            string name = (string)it["dish_name"] ?? "";
            // Items with no status are treated as not started.
            string status = (string)it["status"] ?? "pending";
            // 已下单但厨师没开始做：退菜通常是顾客改主意/单打错，确认一下即可
            string warn = "pending".Equals(status)
                ? "「" + name + "」还没开始做，可以直接撤掉（不计金额）。"
                : "「" + name + "」已经在下厨/上过桌，退菜需主管确认，库存会按实际回补。";
            if (!UiKit.Confirm(this, warn + "\r\n\r\n确定退菜？", "退菜确认")) return;
            // 退菜需要两项：原因 + 管理员密码。原因走选项，方便店长翻账时看清。
            JArray reasons = FetchRefundReasons();
            // A null list means the error has already been shown.
            if (reasons == null) return;
            JObject body;
            using (CancelReasonDialog dlg = new CancelReasonDialog(reasons, name))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                body = dlg.BuildBody(_orderNo, itemId);
            }
            // The dialog returns null when its input is incomplete, so the request is never sent
            // half-filled.
            if (body == null) { UiKit.Error(this, "请选择退菜原因并输入管理员密码", "错误"); return; }
            try
            {
                ApiResult res = _api.Post("/api/order/cancel-item", body);
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return; }
            LoadOrder();
            RenderBill();
        }

        /// <summary>退菜原因表：从服务端拉取；失败给 null。</summary>
        JArray FetchRefundReasons()
        {
            try
            {
                ApiResult r = _api.Get("/api/refund/reasons");
                if (!r.Ok)
                {
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "退菜原因加载失败", "错误");
                    return null;
                }
                return r.Data as JArray ?? new JArray();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
                return null;
            }
        }

        /// <summary>编辑一行已加菜：复用点菜弹窗——规格/加料/备注/数量回填，
        /// 菜单里没这道菜就只能右键「改数量」或删掉重点（右键菜单始终可用）。</summary>
        void EditLine(CartLine line)
        {
            if (line == null) return;
            JToken dish = FindDish(line.DishId);
            if (dish == null)
            {
                UiKit.Info(this, "「" + line.Name + "」已不在菜单里，只能右键改数量或删掉这一行", "提示");
                return;
            }
            bool removed;
            // Option groups are fetched fresh on each edit; a null result opens the dialog with an
            // empty catalogue.
            CartLine edited = AddDishDialog.ShowForEdit(this, dish, line, FetchOptionGroups(), out removed);
            if (removed)
            {
                RemoveCartLine(line);
                return;
            }
            // Cancel leaves the line unchanged.
            if (edited == null) return;   // 取消：不动这一行
            line.Spec = edited.Spec;
            line.Addons = edited.Addons;
            line.Remark = edited.Remark;
            line.BasePrice = edited.BasePrice;
            line.Price = edited.Price;
            line.Qty = edited.Qty;
            line.Picks = edited.Picks;
            line.Temps = edited.Temps;
            line.ComboPicks = edited.ComboPicks;
            RenderBill();
        }

        /// <summary>新开弹窗的底:购物车里最后一条同菜的行,带回它的做法。</summary>
        CartLine FindSeedLine(long dishId)
        {
            for (int i = _cart.Count - 1; i >= 0; i--) if (_cart[i].DishId == dishId) return _cart[i];
            return null;
        }

        /// <summary>
        /// Linear search over all categories; returns the first dish with a matching id, or null
        /// when the menu or dish is missing.
        /// </summary>
        JToken FindDish(long dishId)
        {
            JArray cats = _menu == null ? null : _menu["categories"] as JArray;
            if (cats == null) return null;
            foreach (JToken c in cats)
            {
                JArray arr = c["dishes"] as JArray;
                if (arr == null) continue;
                foreach (JToken d in arr)
                    if ((long)Num(d["id"]) == dishId) return d;
            }
            return null;
        }

        /// <summary>杯贴开关由客户端登记到账户配置。
        /// 失败当场回弹，绝不留一个"看起来开了实际没生效"的假象。</summary>
        void SaveCupSwitch()
        {
            if (_cupToggle == null) return;
            bool on = _cupToggle.Checked;
            try
            {
                ApiResult r = _api.Post("/api/print/cup-config",
                    new JObject { ["enabled"] = on });
                if (!r.Ok)
                {
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "杯贴开关保存失败", "错误");
                    RevertCupToggle(!on);
                    return;
                }
                // Checked state is also shown by text colour, since the styled checkbox may not
                // show it clearly.
                _cupToggle.ForeColor = on ? UiKit.Primary : UiKit.TextMain;
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
                RevertCupToggle(!on);
            }
        }

        /// <summary>
        /// The loading flag stops the revert from triggering another save.
        /// </summary>
        void RevertCupToggle(bool value)
        {
            _cupLoading = true;   // 回弹不回写配置
            _cupToggle.Checked = value;
            _cupLoading = false;
        }

        /// <summary>
        /// Reads the switch from the server; a missing "enabled" counts as off, and any failure
        /// leaves the box as it is.
        /// </summary>
        void LoadCupSwitch()
        {
            if (_cupToggle == null || _api == null) return;
            try
            {
                ApiResult r = _api.Get("/api/print/cup-config");
                if (!r.Ok || r.Data == null) return;
                _cupLoading = true;
                _cupToggle.Checked = (bool?)r.Data["enabled"] == true;
                _cupToggle.ForeColor = _cupToggle.Checked ? UiKit.Primary : UiKit.TextMain;
                _cupLoading = false;
            }
            catch (ApiClientException)
            {
            }
        }

        /// <summary>小票开关由客户端登记到账户配置。
        /// 失败当场回弹，绝不留一个"看起来开了实际没生效"的假象。</summary>
        void SaveReceiptSwitch()
        {
            // Same save-or-revert flow as the cup switch, for the receipt switch.
            if (_receiptToggle == null) return;
            bool on = _receiptToggle.Checked;
            try
            {
                ApiResult r = _api.Post("/api/print/receipt-config",
                    new JObject { ["enabled"] = on });
                if (!r.Ok)
                {
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "小票开关保存失败", "错误");
                    RevertReceiptToggle(!on);
                    return;
                }
                _receiptToggle.ForeColor = on ? UiKit.Primary : UiKit.TextMain;
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
                RevertReceiptToggle(!on);
            }
        }

        void RevertReceiptToggle(bool value)
        {
            _receiptLoading = true;   // 回弹不回写配置
            _receiptToggle.Checked = value;
            _receiptLoading = false;
        }

        /// <summary>
        /// Unlike the cup switch, a missing "enabled" counts as on here.
        /// </summary>
        void LoadReceiptSwitch()
        {
            if (_receiptToggle == null || _api == null) return;
            try
            {
                ApiResult r = _api.Get("/api/print/receipt-config");
                if (!r.Ok || r.Data == null) return;
                _receiptLoading = true;
                _receiptToggle.Checked = (bool?)r.Data["enabled"] ?? true;
                _receiptToggle.ForeColor = _receiptToggle.Checked ? UiKit.Primary : UiKit.TextMain;
                _receiptLoading = false;
            }
            catch (ApiClientException)
            {
            }
        }

        /// <summary>
        /// Parks the cart on the server. Returns false only for an empty cart; after any attempt it
        /// returns true, having reported failures itself.
        /// </summary>
        bool TryHang()
        {
            if (_cart.Count == 0) return false;
            JObject body = BuildHangBody();
            ApiResult res;
            try { res = _api.Post("/api/hang", body); }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return true; }
            if (!res.Ok)
            {
                UiKit.Error(this, res.Message.Length > 0 ? res.Message : "挂单失败", "错误");
                return true;
            }
            // Cart is cleared only after the server accepted the park, and the badge count is
            // refreshed.
            _cart.Clear();
            RenderBill();
            LoadHangCount();
            return true;
        }

        /// <summary>
        /// cartJson is a JSON string built by CartSnapshot, not a nested array; total is rounded to
        /// cents.
        /// </summary>
        JObject BuildHangBody()
        {
            return new JObject
            {
                ["cartJson"] = CartSnapshot(),
                ["total"] = CartTotal(),
                ["orderType"] = _orderType
            };
        }

        /// <summary>
        /// Every exit path refreshes the badge, since the list dialog can change the parked entries
        /// even when cancelled.
        /// </summary>
        void TakeHang()
        {
            using (HangListDialog dlg = new HangListDialog(_api))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.CartJson == null)
                {
                    LoadHangCount();
                    return;
                }
                // Taking a parked cart replaces the current one, so a non-empty cart needs
                // confirmation.
                if (_cart.Count > 0 && !UiKit.Confirm(this,
                    "当前账单还有 " + _cart.Count + " 行菜，取单会替换掉它们，继续？", "取单确认"))
                {
                    LoadHangCount();
                    return;
                }
                RestoreCart(dlg.CartJson);
                LoadHangCount();
            }
        }

        /// <summary>
        /// The badge shows the length of the parked-cart list; non-OK replies and exceptions leave
        /// it unchanged.
        /// </summary>
        void LoadHangCount()
        {
            try
            {
                ApiResult r = _api.Get("/api/hang/list");
                if (!r.Ok) return;
                JArray rows = r.Data as JArray;
                ApplyHangCount(rows == null ? 0 : rows.Count);
            }
            catch (ApiClientException)
            {
            }
        }

        /// <summary>
        /// A count of 0 or below hides the badge so no lone "0" shows.
        /// </summary>
        void ApplyHangCount(int count)
        {
            if (_hangBadge == null) return;
            if (count <= 0)
            {
                _hangBadge.Text = "";
                _hangBadge.Visible = false;
                return;
            }
            _hangBadge.Text = count.ToString();
            _hangBadge.Visible = true;
            LayoutHangBadge();
        }

        void LayoutHangBadge()
        {
            if (_hangBadge == null || _takeBtn == null) return;
            // Pinned 2 pixels from the top-right of the take button; a 64-wide button with a
            // 26-wide badge puts it at x=36 (scaled).
            _hangBadge.Location = new Point(_takeBtn.Width - _hangBadge.Width - UiKit.Dpi(2), UiKit.Dpi(2));
        }

        /// <summary>
        /// Sum of line amounts rounded to cents.
        /// </summary>
        double CartTotal()
        {
            double total = 0;
            foreach (CartLine ln in _cart) total += ln.Amount;
            return Math.Round(total, 2);
        }

        /// <summary>
        /// Serialises each cart line with picks, temps and combo picks; nulls become empty strings.
        /// LineFrom reads exactly these keys back.
        /// </summary>
        string CartSnapshot()
        {
            JArray arr = new JArray();
            foreach (CartLine ln in _cart)
            {
                JObject o = new JObject
                {
                    ["dishId"] = ln.DishId,
                    ["name"] = ln.Name ?? "",
                    ["spec"] = ln.Spec ?? "",
                    ["addons"] = ln.Addons ?? "",
                    ["remark"] = ln.Remark ?? "",
                    ["basePrice"] = ln.BasePrice,
                    ["price"] = ln.Price,
                    ["qty"] = ln.Qty
                };
                JArray picks = new JArray();
                foreach (CartLine.Pick p in ln.Picks)
                    picks.Add(new JObject { ["group"] = p.Group ?? "", ["name"] = p.Name ?? "" });
                o["picks"] = picks;
                JArray temps = new JArray();
                foreach (CartLine.TempItem t in ln.Temps)
                    temps.Add(new JObject { ["name"] = t.Name ?? "", ["extra"] = t.Extra });
                o["temps"] = temps;
                JArray combo = new JArray();
                foreach (CartLine.ComboPick c in ln.ComboPicks)
                    combo.Add(new JObject { ["groupId"] = c.GroupId, ["dishId"] = c.DishId, ["name"] = c.Name ?? "" });
                o["comboPicks"] = combo;
                arr.Add(o);
            }
            // Compact JSON without indentation.
            return arr.ToString(Formatting.None);
        }

        /// <summary>
        /// Replaces the cart with lines parsed from JSON; unparseable JSON gives an empty cart, and
        /// lines that fail to convert are skipped.
        /// </summary>
        void RestoreCart(string json)
        {
            _cart.Clear();
            JArray arr = null;
            try { arr = JArray.Parse(json ?? ""); }
            catch (Exception) { arr = null; }
            if (arr != null)
            {
                foreach (JToken t in arr)
                {
                    CartLine ln = LineFrom(t);
                    if (ln != null) _cart.Add(ln);
                }
            }
            RenderBill();
        }

        /// <summary>
        /// Missing prices default to 0 and missing qty to 1; any conversion error drops the whole
        /// line.
        /// </summary>
        static CartLine LineFrom(JToken t)
        {
            try
            {
                CartLine ln = new CartLine
                {
                    DishId = (long)(t["dishId"] ?? 0),
                    Name = (string)t["name"] ?? "",
                    Spec = (string)t["spec"] ?? "",
                    Addons = (string)t["addons"] ?? "",
                    Remark = (string)t["remark"] ?? "",
                    BasePrice = (double)(t["basePrice"] ?? 0),
                    Price = (double)(t["price"] ?? 0),
                    Qty = (double)(t["qty"] ?? 1)
                };
                JArray picks = t["picks"] as JArray;
                if (picks != null)
                    foreach (JToken p in picks)
                        ln.Picks.Add(new CartLine.Pick((string)p["group"] ?? "", (string)p["name"] ?? ""));
                JArray temps = t["temps"] as JArray;
                if (temps != null)
                    foreach (JToken x in temps)
                        ln.Temps.Add(new CartLine.TempItem((string)x["name"] ?? "", (double)(x["extra"] ?? 0)));
                JArray combo = t["comboPicks"] as JArray;
                if (combo != null)
                    foreach (JToken c in combo)
                        ln.ComboPicks.Add(new CartLine.ComboPick((long)(c["groupId"] ?? 0), (long)(c["dishId"] ?? 0), (string)c["name"] ?? ""));
                return ln;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The shift button shows only when a callback is supplied and the user has POS_SHIFT.
        /// </summary>
        public void SetShiftNav(Action go)
        {
            _goShift = go;
            if (_shiftBtn != null) _shiftBtn.Visible = go != null && _session.HasPermission("POS_SHIFT");
        }
        /// <summary>
        /// Internal hooks below expose state and private steps for tests without going through
        /// dialogs or the network.
        /// </summary>
        internal void ClickShiftForTest() { if (_goShift != null) _goShift(); }
        internal DataGridView BillForTest { get { return _bill; } }
        internal string SumForTest { get { return _sum.Text; } }
        internal string SumNoteForTest { get { return _sumNote.Text; } }
        /// <summary>
        /// Returns the stored detail text for a row, or "" for an out-of-range row or empty tag.
        /// </summary>
        internal string SecondLineForTest(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _bill.Rows.Count) return "";
            object tag = _bill.Rows[rowIndex].Cells["name"].Tag;
            return tag == null ? "" : System.Convert.ToString(tag);
        }
        /// <summary>行高真值(改列宽即时重量的回归测试用)。</summary>
        internal int BillRowHeightForTest(int rowIndex)
        {
            return rowIndex < 0 || rowIndex >= _bill.Rows.Count ? 0 : _bill.Rows[rowIndex].Height;
        }
        /// <summary>菜名 + 细节行整块的真实高度。</summary>
        internal int NameBlockHeightForTest(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _bill.Rows.Count) return 0;
            List<string> lines;
            _subLines.TryGetValue(rowIndex, out lines);
            return NameBlockHeight(System.Convert.ToString(_bill.Rows[rowIndex].Cells["name"].Value), lines);
        }
        /// <summary>菜名块顶坐标:多出来的高度对半分,上下留白一样。</summary>
        internal static int NameBlockTop(int cellH, int blockH) { int d = cellH - blockH; return d > 0 ? d / 2 : 0; }
        internal Color HeaderBackForTest() { return _bill.ColumnHeadersDefaultCellStyle.BackColor; }
        internal Color BillRowForeColorForTest(int rowIndex)
        {
            return rowIndex < 0 || rowIndex >= _bill.Rows.Count ? Color.Empty : _bill.Rows[rowIndex].InheritedStyle.ForeColor;
        }
        internal Color BillStateColorForTest(int rowIndex)
        {
            return rowIndex < 0 || rowIndex >= _bill.Rows.Count ? Color.Empty : _bill.Rows[rowIndex].Cells["state"].InheritedStyle.ForeColor;
        }
        internal string CupToggleTextForTest() { return _cupToggle == null ? "" : _cupToggle.Text; }
        internal string ReceiptToggleTextForTest() { return _receiptToggle == null ? "" : _receiptToggle.Text; }
        internal bool ReceiptToggleCheckedForTest() { return _receiptToggle != null && _receiptToggle.Checked; }
        internal bool CupToggleCheckedForTest() { return _cupToggle != null && _cupToggle.Checked; }
        /// <summary>顶部右侧动作条右缘距顶栏右边的距离(px)。</summary>
        internal int TopActionsRightGapForTest()
        {
            // The actions strip is the first FlowLayoutPanel in the header, because it is added
            // before the print strip; -1 if none is found.
            FlowLayoutPanel bar = null;
            foreach (Control c in _top.Controls) if (c is FlowLayoutPanel) { bar = (FlowLayoutPanel)c; break; }
            return bar == null ? -1 : _top.ClientSize.Width - bar.Right;
        }
        internal void SetCupToggleForTest(bool on)
        {
            if (_cupToggle == null) return;
            _cupLoading = true;
            _cupToggle.Checked = on;
            _cupLoading = false;
        }
        internal void PutLineForTest(CartLine line) { _cart.Add(line); RenderBill(); }
        internal string CartSnapshotForTest() { return CartSnapshot(); }
        internal int CartCountForTest { get { return _cart.Count; } }
        internal void ClearCartForTest() { _cart.Clear(); RenderBill(); }
        internal void RestoreCartForTest(string json) { RestoreCart(json); }
        internal CartLine CartLineAtForTest(int index)
        {
            return index < 0 || index >= _cart.Count ? null : _cart[index];
        }
        internal bool TryHangForTest() { return TryHang(); }
        internal JObject HangBodyForTest() { return BuildHangBody(); }
        internal void ApplyHangCountForTest(int count) { ApplyHangCount(count); }
        internal void SetMenuForTest(JObject menu) { _menu = menu; }
        internal void PutOrderForTest(JObject order) { _order = order; RenderBill(); }
        internal AddDishDialog EditorForTest(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _bill.Rows.Count) return null;
            CartLine line = _bill.Rows[rowIndex].Tag as CartLine;
            if (line == null) return null;
            JToken dish = FindDish(line.DishId);
            return dish == null ? null : AddDishDialog.ForEditTest(dish, line, null);
        }
        internal void SetBusinessModeForTest(string mode)
        {
            _businessMode = string.IsNullOrEmpty(mode) ? "dinein" : mode;
            LayoutBillBar();
        }
        internal AddDishDialog SeedEditorForTest(long dishId)
        {
            JToken dish = FindDish(dishId);
            CartLine seed = FindSeedLine(dishId);
            return dish != null && seed != null ? AddDishDialog.ForSeedTest(dish, seed) : null;
        }
        /// <summary>
        /// Removes the most recent cart line for the dish.
        /// </summary>
        internal void DeleteCartLineForTest(long dishId) { RemoveCartLine(FindSeedLine(dishId)); }
        /// <summary>
        /// A null line is ignored, which covers FindSeedLine finding nothing.
        /// </summary>
        void RemoveCartLine(CartLine line)
        {
            if (line == null) return;
            _cart.Remove(line);
            RenderBill();
        }
        internal bool SubmitVisibleForTest() { return _submit.Visible; }
        /// <summary>
        /// Counter mode means checkout goes directly without asking to submit first.
        /// </summary>
        internal bool DirectCheckoutForTest() { return CounterMode; }
        internal JObject CheckoutBodyForTest() { return BuildOrderBody(); }
        internal bool PromptOrderBeforeCheckoutForTest() { return !CounterMode; }
        internal int PayButtonLeftForTest() { return _payBtn == null ? -1 : _payBtn.Left; }
        internal int PayButtonWidthForTest() { return _payBtn == null ? 0 : _payBtn.Width; }
        internal int SubmitRightForTest() { return _submit.Right; }
        internal int SubmitWidthForTest() { return _submit.Width; }
        internal bool TopHasTextForTest(string text) { return HasCtrlText(_top, text); }
        internal bool TopHasVisibleTextForTest(string text) { return HasVisibleCtrlText(_top, text); }
        /// <summary>
        /// Depth-first text search that skips hidden controls and everything under them.
        /// </summary>
        static bool HasVisibleCtrlText(Control root, string text)
        {
            foreach (Control child in root.Controls)
            {
                if (!child.Visible) continue;
                if ((child.Text ?? "").IndexOf(text, StringComparison.Ordinal) >= 0) return true;
                if (HasVisibleCtrlText(child, text)) return true;
            }
            return false;
        }
        /// <summary>
        /// Same search including hidden controls.
        /// </summary>
        static bool HasCtrlText(Control root, string text)
        {
            foreach (Control child in root.Controls)
            {
                if ((child.Text ?? "").IndexOf(text, StringComparison.Ordinal) >= 0) return true;
                if (HasCtrlText(child, text)) return true;
            }
            return false;
        }
        internal Rectangle[] PrintAlertGroupForTest()
        {   // 异常警示组件（文字+按钮）在顶栏里的坐标
            return new Rectangle[] { RectInTopForTest(_printAlert), RectInTopForTest(_printRetry),
                RectInTopForTest(_printDismiss), RectInTopForTest(_printDetail) };
        }
        internal Rectangle SubRectInTopForTest() { return RectInTopForTest(_sub); }
        /// <summary>顶栏当前高度。</summary>
        internal int TopHeightForTest() { return _top.Height; }
        /// <summary>
        /// Position relative to the header, found by summing offsets up the parent chain; Empty
        /// when the control or an ancestor is hidden.
        /// </summary>
        Rectangle RectInTopForTest(Control c)
        {
            if (c == null || !VisibleInTop(c)) return Rectangle.Empty;
            int x = 0, y = 0;
            for (Control p = c; p != null && p != _top; p = p.Parent)
            {
                x += p.Left; y += p.Top;
            }
            return new Rectangle(x, y, c.Width, c.Height);
        }
        /// <summary>
        /// True only if the control and every ancestor up to the header are visible.
        /// </summary>
        bool VisibleInTop(Control c)
        {
            for (Control p = c; p != null; p = p.Parent)
            {
                if (!p.Visible) return false;
                if (p == _top) return true;
            }
            return false;
        }
        internal bool TopHasTypeComboForTest()
        {
            return HasTypeCombo(_top);
        }
        /// <summary>
        /// Looks for any combo box whose items mention dine-in or takeout, at any depth.
        /// </summary>
        static bool HasTypeCombo(Control root)
        {
            foreach (Control child in root.Controls)
            {
                ComboBox c = child as ComboBox;
                if (c != null)
                    foreach (object item in c.Items)
                    {
                        string t = item.ToString() ?? "";
                        if (t.IndexOf("堂食", StringComparison.Ordinal) >= 0 ||
                            t.IndexOf("外带", StringComparison.Ordinal) >= 0)
                            return true;
                    }
                if (HasTypeCombo(child)) return true;
            }
            return false;
        }
        internal string OrderTypeForTest() { return _orderType; }
        internal void SelectTypeForTest(string key) { SelectType(key); }
        internal string ReprintTextForTest() { return _reprintBtn == null ? "" : _reprintBtn.Text; }
        internal void SetReprintStateForTest(string status) { UpdateReprintBtn(status); }
        internal void ApplyPrintAlertForTest(int failed) { ApplyPrintAlert(failed); }
        internal void DismissPrintAlertForTest() { DismissPrintAlerts(); }
        internal void RenderTitleForTest() { RenderTitle(); }

        /// <summary>有失败才露警示条(红字 + 按钮条)，顶栏随之加高；0 则收起回到原 64px。</summary>
        void ApplyPrintAlert(int failed)
        {
            if (failed <= 0)
            {
                _printAlert.Text = "";
                _printBar.Visible = false;
                _top.Height = UiKit.Dpi(64);
                return;
            }
            _printAlert.Text = "⚠ 打印失败 " + failed + " 张票（没打出来：查缺纸/离线）";
            _printBar.Visible = true;
            _top.Height = UiKit.Dpi(104);
        }

        /// <summary>
        /// Reloads the count after the detail dialog closes, since jobs may have been retried or
        /// cleared there.
        /// </summary>
        void ShowPrintFailures()
        {
            using (PrintFailuresDialog dlg = new PrintFailuresDialog(_api))
                dlg.ShowDialog(this);
            LoadPrintAlert();
        }

        /// <summary>人工确认"知道了"：通知服务端丢弃当前失败记录，收起警示条。</summary>
        void DismissPrintAlerts()
        {
            try
            {
                _api.Post("/api/print/failures/dismiss", new JObject());
            }
            catch (ApiClientException)
            {
            }
            ApplyPrintAlert(0);
        }

        /// <summary>拉打印失败数：有失败就常驻警示条，消掉才收起。</summary>
        void LoadPrintAlert()
        {
            try
            {
                ApiResult r = _api.Get("/api/print/failures");
                if (!r.Ok) return;
                JObject d = r.Data as JObject;
                ApplyPrintAlert(d == null ? 0 : (int)PageKit.Lng(d["count"]));
            }
            catch (ApiClientException)
            {
            }
        }

        /// <summary>一键重试：拉全部失败任务逐个重试，顶部警示条随之刷新。</summary>
        void RetryPrints()
        {
            try
            {
                ApiResult r = _api.Get("/api/print/jobs?state=failed");
                if (!Check(r)) return;
                JArray jobs = r.Data as JArray ?? new JArray();
                // With no failed jobs the count is reloaded anyway, so a stale strip clears.
                if (jobs.Count == 0) { UiKit.Info(this, "没有失败的打印任务。", "提示"); LoadPrintAlert(); return; }
                // The three counts RetryAll returns are passed straight to SummaryText.
                int[] t = PrintRetry.RetryAll(_api, jobs);
                UiKit.Info(this, PrintRetry.SummaryText(t[0], t[1], t[2]), "提示");
                LoadPrintAlert();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Posts the cart as an order (a new one, or added to the current one per the server), then
        /// clears the cart and reloads menu and order.
        /// </summary>
        void Submit()
        {
            if (_cart.Count == 0) { UiKit.Info(this, "还没有选菜", "提示"); return; }
            // Dine-in outside counter mode needs a table.
            if (CurrentType() == "dinein" && _tableId <= 0 && !CounterMode) { UiKit.Info(this, "堂食请先「选桌」，或把类型改成外带", "提示"); return; }
            JObject body = BuildOrderBody();
            try
            {
                ApiResult r = _api.Post("/api/order", body);
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "下单失败", "错误"); return; }
                // When the reply has no order_no the existing number is kept.
                _orderNo = (string)r.Data["order_no"] ?? _orderNo;
                _cart.Clear();
                LoadMenu();   // 售罄变化要刷新
                LoadOrder();
                RenderBill();
                // Success sound is skipped in the dark theme.
                if (!UiKit.IsDark) SystemSounds.Asterisk.Play();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Each cart line becomes an item with dish, qty, spec, addons, remark and unit price;
        /// combo picks send only group and dish ids.
        /// </summary>
        JObject BuildOrderBody()
        {
            string type = CurrentType();
            JArray items = new JArray();
            foreach (CartLine ln in _cart)
            {
                JObject it = new JObject
                {
                    ["dishId"] = ln.DishId, ["qty"] = ln.Qty, ["specName"] = ln.Spec,
                    ["addonNames"] = ln.Addons, ["remark"] = ln.Remark, ["unitPrice"] = ln.Price
                };
                if (ln.ComboPicks != null && ln.ComboPicks.Count > 0)
                {
                    JArray picks = new JArray();
                    foreach (CartLine.ComboPick cp in ln.ComboPicks)
                        picks.Add(new JObject { ["groupId"] = cp.GroupId, ["dishId"] = cp.DishId });
                    it["comboPicks"] = picks;
                }
                items.Add(it);
            }
            // Dine-in carries the table id, name and guest count; takeout and delivery send a
            // fixed label as the table name.
            JObject body = new JObject { ["orderType"] = type, ["items"] = items };
            if (type == "dinein")
            {
                body["tableId"] = _tableId;
                body["tableName"] = _tableName;
                if (_guestCount > 0) body["guestCount"] = _guestCount;   // 报表的人均消费靠这个
            }
            else
                body["tableName"] = type == "delivery" ? "外卖" : "外带";
            return body;
        }

        /// <summary>
        /// Three paths: counter mode with no order passes the unsent body to the dialog; otherwise
        /// pending lines are submitted first; then the existing order is opened for payment.
        /// </summary>
        void Checkout()
        {
            // 柜台模式还没建单：把下单请求体直接交给结账弹窗；其余情况先下单再结账。
            if (_cart.Count > 0 && CounterMode && _orderNo.Length == 0)
            {
                // An empty order number with a body lets the checkout dialog create and settle the
                // order in one step.
                if (CheckoutDialog.Show(this, _api, _session, "", CheckoutName(), CurrentType(), BuildOrderBody()))
                    AfterCheckoutDone();
                return;
            }
            if (_cart.Count > 0)
            {
                if (!CounterMode && !UiKit.Confirm(this, "还有 " + _cart.Count + " 行没下单，先下单再结账？", "提示"))
                    return;
                Submit();
                // A failed submit leaves the cart non-empty, so checkout stops there.
                if (_cart.Count > 0) return;
            }
            if (_orderNo.Length == 0) { UiKit.Info(this, CounterMode ? "还没点菜，先选商品" : "这桌还没有账单，先点菜下单", "提示"); return; }
            if (CheckoutDialog.Show(this, _api, _session, _orderNo, CheckoutName(), CurrentType(), null))
                AfterCheckoutDone();
        }

        /// <summary>
        /// Table name if known, otherwise counter for dine-in, otherwise delivery or takeout.
        /// </summary>
        string CheckoutName()
        {
            if (_tableName.Length > 0) return _tableName;
            if (CurrentType() == "dinein") return "柜台";
            return CurrentType() == "delivery" ? "外卖" : "外带";
        }

        /// <summary>
        /// After payment the page forgets the order and table, refreshes menu and print state, then
        /// returns to the table map.
        /// </summary>
        void AfterCheckoutDone()
        {
            _cart.Clear();
            _orderNo = "";   // 账单结完就不再是"这桌单"
            _order = null;
            _tableId = 0; _tableName = "";
            RenderBill();
            LoadMenu();
            // 结账后打印失败状态可能已变化，重拉一次警示条。
            LoadPrintAlert();
            GoBack();
        }

        /// <summary>
        /// Needs an order number; the reply reports how many items are still pending.
        /// </summary>
        void Remind()
        {
            if (_orderNo.Length == 0) { UiKit.Info(this, "还没有已下单的菜", "提示"); return; }
            try
            {
                ApiResult r = _api.Post("/api/order/remind", new JObject { ["orderNo"] = _orderNo });
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                UiKit.Info(this, "已重打后厨单并通知后厨：" + (int)Num(r.Data["pending"]) + " 项待出", "提示");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Posts the same reprint call either way; only the message differs by whether the order is
        /// settled.
        /// </summary>
        void Reprint()
        {
            if (_orderNo.Length == 0) return;
            try
            {
                ApiResult r = _api.Post("/api/checkout/reprint", new JObject { ["orderNo"] = _orderNo });
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                bool settled = _order != null && "settled".Equals((string)_order["status"]);
                UiKit.Info(this, settled ? "已补打小票" : "已预打小票", "提示");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>整单作废：账单作废、桌台清空，作废原因记入退菜/免单报表。</summary>
        void VoidOrder()
        {
            if (_orderNo.Length == 0) { UiKit.Info(this, "这桌没有未结账的账单", "提示"); return; }
            if (!UiKit.Confirm(this, "整单作废后这张账单作废、桌台清空，库存按实际回补。\r\n\r\n确定作废？", "作废确认")) return;
            // The reason prompt is prefilled; null means cancel.
            string reason = MainForm.PromptText("作废原因", "请填写作废原因（会记入退菜/免单报表）", "顾客取消", false);
            if (reason == null) return;   // 取消：什么都不做
            try
            {
                JObject body = new JObject { ["orderNo"] = _orderNo, ["reason"] = reason };
                ApiResult r = _api.Post("/api/order/void", body);
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return; }
            // Local state is cleared only after the server accepted the void.
            _orderNo = ""; _order = null;
            _tableId = 0; _tableName = "";
            _cart.Clear();
            RenderBill();
            UiKit.Info(this, "已作废", "提示");
            GoBack();
        }

        /// <summary>拆桌：把账单里选中的菜拆到另一张桌（新建账单）。多选 = 按住 Ctrl 点多行。</summary>
        void Split()
        {
            if (_orderNo.Length == 0) { UiKit.Info(this, "这桌还没有已下单的菜", "提示"); return; }
            JArray ids = new JArray();
            foreach (DataGridViewRow row in _bill.SelectedRows)
            {
                JToken t = row.Tag as JToken;
                if (t == null) continue;
                long id = (long)Num(t["id"]);
                // Rows whose id is missing or 0 are not sent.
                if (id > 0) ids.Add(id);
            }
            if (ids.Count == 0) { UiKit.Info(this, "请先在右侧账单里选中要拆走的菜品（按住 Ctrl 多选）", "提示"); return; }

            JToken target = TablePicker.Pick(this, _api, "拆到哪张桌", _tableId, true);
            // A null pick means the user cancelled.
            if (target == null) return;
            try
            {
                JObject body = new JObject { ["toTableId"] = (long)num(target["id"]), ["itemIds"] = ids };
                ApiResult r = _api.Post("/api/table/split", body);
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                UiKit.Info(this, "已拆 " + ids.Count + " 项到「" + (string)target["name"] + "」，新单号 " + (string)r.Data["orderNo"], "提示");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return; }
            LoadOrder();
            RenderBill();
        }

        /// <summary>
        /// The picker's token supplies id, name and any open order number, which LoadTable then
        /// loads.
        /// </summary>
        void PickTableAndLoad()
        {
            JToken t = TablePicker.Pick(this, _api, "选择桌台", 0, false);
            if (t == null) return;
            long id = (long)num(t["id"]);
            string name = (string)t["name"] ?? "";
            string no = (string)t["order_no"] ?? "";
            SelectType("dinein");
            LoadTable(id, name, no);
        }

        string CurrentType() { return _orderType; }

        /// <summary>小票按钮文字随订单状态走：未结账=预打，已结账=补打。
        /// 背后同一条 /api/checkout/reprint 路径，文案切换让店员清楚当前动作的语义。</summary>
        void UpdateReprintBtn(string status)
        {
            if (_reprintBtn == null) return;
            _reprintBtn.Text = "settled".Equals(status) ? "补打" : "预打";
        }

        static double num(JToken t) { return Num(t); }
        /// <summary>
        /// Parses the token's text; null, JSON null or unparseable values give 0. A number 12.5 or
        /// a string "12.5" both give 12.5, "abc" gives 0.
        /// </summary>
        static double Num(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return 0;
            double v; return double.TryParse(t.ToString(), out v) ? v : 0;
        }

        /// <summary>
        /// Paints a card straight into a bitmap without putting it on screen.
        /// </summary>
        internal static Bitmap RenderDishCardForTest(JToken dish)
        {
            DishCard card = new DishCard(dish);
            Bitmap bmp = new Bitmap(card.Width, card.Height);
            card.PaintForTest(bmp);
            return bmp;
        }
        internal static int DishCardNameMaxForTest()
        {
            return DishCard.NameMaxWidth(UiKit.Dpi(DishCard.CardWidth));
        }

        /// <summary>
        /// Owner-drawn dish tile: rounded box, name, optional special tag, a divider, price, and a
        /// corner hint for sold out, combo or specs.
        /// </summary>
        sealed class DishCard : Panel
        {
            readonly JToken _dish;
            bool _hover;
            // 与 Size/NameMaxWidth 共用同一个宽度。
            internal const int CardWidth = 168;
            /// <summary>菜名像素上限：卡宽减去左右内边距。</summary>
            internal static int NameMaxWidth(int cardWidth) { return cardWidth - UiKit.Dpi(12) * 2; }
            public DishCard(JToken dish)
            {
                _dish = dish;
                // Double buffering keeps the hover repaint from flickering.
                DoubleBuffered = true; Cursor = Cursors.Hand;
                BackColor = UiKit.Bg;
                Size = new Size(UiKit.Dpi(CardWidth), UiKit.Dpi(112));
                Margin = new Padding(UiKit.Dpi(5));
            }
            /// <summary>
            /// Hover only changes colours, so a repaint is enough.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

            /// <summary>
            /// Calls OnPaint directly on a bitmap's graphics, which draws the card the same way it
            /// appears on screen.
            /// </summary>
            internal void PaintForTest(Bitmap bmp)
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, Width, Height)));
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Sold-out state is judged for today's date, which DishAvailability uses.
                bool soldOut = DishAvailability.IsSoldOut(_dish as JObject, DateTime.Today);
                // A missing is_combo counts as not a combo.
                bool combo = _dish["is_combo"] != null && (bool)_dish["is_combo"];
                Color bg = soldOut ? UiKit.SurfaceAlt : (_hover ? UiKit.Elevated : UiKit.CardBg);
                Color border = soldOut ? UiKit.Divider : (_hover ? UiKit.Primary : UiKit.BtnBorder);
                using (GraphicsPath path = UiKit.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), UiKit.Dpi(10)))
                using (SolidBrush bgB = new SolidBrush(bg))
                using (Pen pen = new Pen(border))
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(bgB, path);
                    e.Graphics.DrawPath(pen, path);
                }
                int pad = UiKit.Dpi(12);
                using (Font nameF = UiKit.F(12f, FontStyle.Bold), priceF = UiKit.F(15f, FontStyle.Bold), tagF = UiKit.F(9f))
                using (SolidBrush nameB = new SolidBrush(soldOut ? UiKit.TextHint : UiKit.TextMain),
                    priceB = new SolidBrush(soldOut ? UiKit.TextHint : UiKit.Danger),
                    accentB = new SolidBrush(UiKit.Primary), soldB = new SolidBrush(UiKit.Danger))
                {
                    string name = (string)_dish["name"] ?? "";
                    // 菜名过长按宽度截断并加省略号。
                    int maxW = NameMaxWidth(Width);
                    // Chops characters until the name plus an ellipsis fits; at least one
                    // character always remains.
                    if (e.Graphics.MeasureString(name, nameF).Width > maxW)
                    {
                        while (name.Length > 1 && e.Graphics.MeasureString(name + "…", nameF).Width > maxW)
                            name = name.Substring(0, name.Length - 1);
                        name += "…";
                    }
                    e.Graphics.DrawString(name, nameF, nameB, pad, pad);
                    // Divider sits 46 pixels above the bottom, with the price drawn 38 above it.
                    int priceY = Height - UiKit.Dpi(46);
                    using (Pen sep = new Pen(UiKit.Divider)) e.Graphics.DrawLine(sep, pad, priceY, Width - pad, priceY);
                    // Any non-empty periodName shows the special-price tag under the name.
                    if (((string)_dish["periodName"] ?? "").Length > 0)
                        e.Graphics.DrawString("特价", tagF, accentB, pad, pad + UiKit.Dpi(20));
                    // The price shown is effectivePrice alone; a missing value draws as ¥0.00.
                    double price = PosPage.Num(_dish["effectivePrice"]);
                    e.Graphics.DrawString("¥" + price.ToString("0.00"), priceF, priceB, pad, Height - UiKit.Dpi(38));
                    JArray specs = _dish["specs"] as JArray, addons = _dish["addons"] as JArray;
                    // Hint order: sold out first, then combo, then specs or addons; plain dishes
                    // show none.
                    string hint = soldOut ? "沽清" : (combo ? "套餐" : ((specs != null && specs.Count > 0) || (addons != null && addons.Count > 0) ? "规格" : ""));
                    if (hint.Length > 0)
                    {
                        SizeF sz = e.Graphics.MeasureString(hint, tagF);
                        e.Graphics.DrawString(hint, tagF, soldOut ? soldB : accentB, Width - pad - sz.Width, Height - UiKit.Dpi(32));
                    }
                }
            }
        }

    }
}
