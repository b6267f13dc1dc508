/*
 * A modal Windows Forms dialog that previews and settles one restaurant bill against the server.
 * Construction only builds the controls; on Load it fetches the scan-provider setting and the
 * payment-method list, lays out one amount box per method, then posts the member, discount,
 * coupon, points and rounding inputs to the preview endpoint and renders the reply. The latest
 * preview lives in _calc, which the amount summary, the cash-full button, scan collection and Pay
 * all read. Flags such as _payTouched, _roundTouched, _memberLoaded, _memberMiss and _syncingRound
 * decide when a new preview may overwrite what the cashier typed. The bill is either an existing
 * order number or a direct cart body, which changes how the request body is built and whether the
 * order type is saved at once. A scan payment is stored in fields before settling, so a failed
 * settle can be retried without scanning again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core;
using GarnoVik.Core.App;
using GarnoVik.Core.Domain;
using GarnoVik.Core.Pay;

namespace GarnoVik.App {
    /// <summary>
    /// Modal form built on BrandForm; the constructor is private, so instances come only from
    /// CreateForShow and the test factories.
    /// </summary>
    internal sealed class CheckoutDialog : BrandForm {
        /// <summary>
        /// Each entry pairs the order-type key sent to the server with its button caption;
        /// BuildHead makes one toggle per entry in this order, and these are the only three keys
        /// the constructor, SetOrderTypeInitial and RenderCalc store.
        /// </summary>
        private static readonly string[][] TypeOptions = {
            new[] { "dinein", "堂食" },
            new[] { "takeout", "外带" },
            new[] { "delivery", "外卖" },
        };

        /// <summary>
        /// Used when the method list cannot be read, is empty or has no enabled entries; with scan
        /// payment off, LayoutPayMethods also drops the scan-channel names from it, which leaves
        /// cash and member balance.
        /// </summary>
        private static readonly string[] FallbackPayMethods = { "现金", "微信", "支付宝", "会员余额" };

        /// <summary>
        /// Every preview, lookup, order-type save, settle and reprint goes through this client, and
        /// each call returns its result directly, so the UI waits for the reply.
        /// </summary>
        private readonly ApiClient _api;
        /// <summary>
        /// May be null; each permission check treats a null session as having no permissions.
        /// </summary>
        private readonly Session _session;
        /// <summary>
        /// Never null: a null argument becomes an empty string, which is also what direct carts
        /// pass.
        /// </summary>
        private readonly string _orderNo;
        /// <summary>
        /// Shown in the window caption and the header title; an empty name gives a title without
        /// the suffix.
        /// </summary>
        private readonly string _tableName;
        /// <summary>
        /// Rows are rebuilt from the preview's items on every RenderCalc; each row's Tag keeps the
        /// JSON token it came from.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView();

        private readonly TextBox _phone = UiKit.Input(UiKit.Dpi(150));
        /// <summary>
        /// Starts at 100, which PayBody treats as no discount and leaves out of the request.
        /// </summary>
        private readonly TextBox _rate = UiKit.Input(UiKit.Dpi(64), "100");
        private readonly TextBox _coupon = UiKit.Input(UiKit.Dpi(150));
        /// <summary>
        /// Starts at 0, which PayBody leaves out of the request.
        /// </summary>
        private readonly TextBox _points = UiKit.Input(UiKit.Dpi(90), "0");
        /// <summary>
        /// Holds RoundItem entries; the selection is sent with a request only after the cashier has
        /// changed it by hand.
        /// </summary>
        private readonly ComboBox _round = new ComboBox();
        /// <summary>
        /// Shows either an explicit lookup's result or the preview's member summary; its colour
        /// marks success, failure or a neutral summary.
        /// </summary>
        private readonly Label _memberInfo = new Label();
        /// <summary>
        /// These six labels and _payable are written only by RenderCalc from the matching preview
        /// fields, always with two decimals.
        /// </summary>
        private readonly Label _total = new Label();
        private readonly Label _memberCut = new Label();
        private readonly Label _manualCut = new Label();
        private readonly Label _couponCut = new Label();
        private readonly Label _pointsCut = new Label();
        private readonly Label _roundOff = new Label();
        private readonly Label _payable = new Label();
        /// <summary>
        /// Recomputed by UpdateSum after every box edit, scan and preview.
        /// </summary>
        private readonly Label _sumInfo = new Label();
        /// <summary>
        /// Empty until a scan payment is recorded; RefreshScanInfo fills it.
        /// </summary>
        private readonly Label _scanInfo = new Label();
        /// <summary>
        /// Kept as fields because LayoutPayMethods moves them under the method rows and FailSettle
        /// renames the scan button.
        /// </summary>
        private Button _scanBtn, _fullBtn, _clearBtn, _reprintBtn;
        /// <summary>
        /// Subtitle label; SelectOrderType appends a save error to it and restores _subBase on
        /// success.
        /// </summary>
        private Label _sub;

        // 这单的堂食/外带/外卖，可在这里改。
        private string _orderType = "dinein";
        /// <summary>
        /// Keyed by order-type key and filled in BuildHead; RenderTypeButtons colours only what is
        /// stored here.
        /// </summary>
        private readonly Dictionary<string, Button> _typeBtns = new Dictionary<string, Button>();
        /// <summary>
        /// Subtitle text without any error suffix, so a later successful type change can put it
        /// back.
        /// </summary>
        private string _subBase = "";

        // 收款方式：名字 + 金额输入框，跟着后台「支付方式」设置的那几种走
        private readonly List<PayEntry> _payEntries = new List<PayEntry>();
        // 这些控件随支付方式数量变动，重建时单独清掉（标题、输入框、扫码按钮由各自区域管）
        private readonly List<Control> _payDynamic = new List<Control>();

        // 扫码收款结果：这条单扫过码后，结账走这套收款
        private bool _scanPaid;
        /// <summary>
        /// Set once in ScanPay to the payable of that moment; later previews do not change it.
        /// </summary>
        private double _scanAmount;
        private string _scanMethod = "";
        private string _scanProvider = "";
        /// <summary>
        /// The provider's order id from the scan dialog, sent as refNo so every retry reports the
        /// same transaction.
        /// </summary>
        private string _scanRef = "";

        // 最近一次试算结果
        private JObject _calc;
        private bool _payTouched;       // 收款已经人工改过，重算时不再自动填默认
        /// <summary>
        /// Set only by a real change of the rounding selection, never by RenderCalc's sync; once
        /// set, every preview and settle sends the chosen mode.
        /// </summary>
        private bool _roundTouched;
        /// <summary>
        /// Set by OnSettled and returned by Show as the dialog's result.
        /// </summary>
        private bool _paid;
        // 上次按手机号查到的会员。查完要记住：否则 Recalc 把后端回显的手机号写回输入框，
        // 会触发 LostFocus → 再查 → 再 Recalc，点着查还没点完输入框就闪回去了
        private bool _memberLoaded;
        /// <summary>
        /// Set when the last lookup failed, found nobody or found several people; together with
        /// _memberLoaded it keeps RenderCalc from replacing the lookup text.
        /// </summary>
        private bool _memberMiss;
        // 后台配了扫码收款服务商才开方式底下的「扫码收款」；
        // 没配就自动隐藏，后台的收款方式列表照常生效，不影响手工收款
        private bool _scanReady;
        /// <summary>
        /// Cart body for direct mode; PayBody copies from it with deep clones, so it is never
        /// changed.
        /// </summary>
        private readonly JObject _directBody;
        private readonly bool _direct;
        /// <summary>
        /// True only while RenderCalc writes the rounding selection, so the change handler can tell
        /// that write from a user choice.
        /// </summary>
        private bool _syncingRound;

        // 卡片宽度：会员与优惠由折扣率+优惠券两行撑开，旧的 500 让「查」按钮压到输入框上
        private int _cardW;
        /// <summary>
        /// Docked to the bottom so its buttons stay on screen when the window is shorter; test
        /// hooks inspect it.
        /// </summary>
        private Panel _foot;
        /// <summary>
        /// Also the form's AcceptButton, so Enter runs Pay.
        /// </summary>
        private Button _okBtn;

        /// <summary>
        /// A null order number or table name becomes an empty string; no request is made here, only
        /// the control tree is built.
        /// </summary>
        private CheckoutDialog(ApiClient api, Session session, string orderNo, string tableName, JObject directBody = null) {
            _api = api;
            _session = session;
            _orderNo = orderNo ?? "";
            _tableName = tableName ?? "";
            _directBody = directBody;
            // Direct mode means a cart preview without an order number; it needs an "items"
            // property, otherwise the dialog treats the order number as an existing bill.
            _direct = directBody != null && directBody["items"] != null;
            if (_direct) {
                var t = (string)directBody["orderType"] ?? "";
                // Unknown or missing order types fall back to dine-in, so only the three known
                // keys are ever stored.
                _orderType = (t == "takeout" || t == "delivery") ? t : "dinein";
            }

            Text = "结账 · " + _tableName;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            // Asks for 900x700 logical pixels, cut down to the primary screen's working area by
            // FitToScreen.
            ClientSize = FitToScreen(900, 700, Screen.PrimaryScreen.WorkingArea.Size);
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;

            // WinForms docks the most recently added controls first, so adding the Fill panel
            // first and the header last lets the header and footer span the full width, the left
            // panel take its fixed width, and the right panel fill what remains.
            BuildRight();
            BuildLeft();
            BuildFoot();
            BuildHead();

            // 试算走网络 IO，等窗口真正显示出来再发；构造里做的话主线程会卡死。
            // 暗色标题栏也等句柄建好再套。
            Load += (s, e) => { try { UiKit.DarkTitleBar(this); } catch (Exception) { } LoadPayMethods(); Recalc(); };
        }

        /// <summary>
        /// Blocks until the dialog closes and disposes it afterwards; the return value says whether
        /// a settle succeeded.
        /// </summary>
        internal static bool Show(IWin32Window owner, ApiClient api, Session session, string orderNo, string tableName, string orderType = "dinein", JObject directBody = null) {
            // Direct mode is detected the same way as in the constructor: a body that has an items
            // property.
            var direct = directBody != null && directBody["items"] != null;
            // A direct cart may have no order number; otherwise an empty number means there is
            // nothing to settle and the dialog is not opened.
            if (string.IsNullOrEmpty(orderNo) && !direct) {
                UiKit.Info(owner, "这桌还没有可结账的账单", "提示");
                return false;
            }
            // CreateForShow applies the caller's order type before the dialog is shown.
            using (var dlg = CreateForShow(api, session, orderNo, tableName, orderType, directBody)) {
                dlg.ShowDialog(owner);
                // The result is true only when OnSettled ran; closing or cancelling gives false.
                return dlg._paid;
            }
        }

        /// <summary>建好弹窗并设好本单类型。调用方负责 Dispose。</summary>
        internal static CheckoutDialog CreateForShow(ApiClient api, Session session, string orderNo, string tableName, string orderType, JObject directBody) {
            // The order type is set separately because the constructor only knows the direct
            // body's type.
            var dlg = new CheckoutDialog(api, session, orderNo, tableName, directBody);
            // This runs after construction, so a type passed by the caller overrides the direct
            // body's orderType until the next preview replaces it.
            dlg.SetOrderTypeInitial(orderType);
            return dlg;
        }

        /// <summary>
        /// Unlike SelectOrderType it saves nothing to the server; any key other than takeout or
        /// delivery becomes dine-in.
        /// </summary>
        private void SetOrderTypeInitial(string key) {
            _orderType = (key == "takeout" || key == "delivery") ? key : "dinein";
            RenderTypeButtons();
        }

        // ---------- 左侧：菜品 ----------
        private void BuildLeft() {
            // Fixed-width left column; the card's top padding leaves room for the header label and
            // the divider drawn at 36 logical pixels.
            Panel left = new Panel { Dock = DockStyle.Left, Width = UiKit.Dpi(356), BackColor = UiKit.Bg, Padding = new Padding(UiKit.Dpi(12), UiKit.Dpi(12), UiKit.Dpi(6), UiKit.Dpi(12)) };
            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = UiKit.CardBg, Padding = new Padding(UiKit.Dpi(8), UiKit.Dpi(42), UiKit.Dpi(8), UiKit.Dpi(8)) };
            // The border is drawn one pixel inside the card so its right and bottom edges stay
            // visible.
            card.Paint += (s, e) => {
                using (Pen pen = new Pen(UiKit.Divider)) {
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                    e.Graphics.DrawLine(pen, 1, UiKit.Dpi(36), card.Width - 2, UiKit.Dpi(36));
                }
            };
            Label header = new Label { Text = "账单明细", AutoSize = false, Location = new Point(UiKit.Dpi(14), UiKit.Dpi(8)), Size = new Size(UiKit.Dpi(200), UiKit.Dpi(24)),
                Font = UiKit.F(10.5f, FontStyle.Bold), ForeColor = UiKit.TextMain, TextAlign = ContentAlignment.MiddleLeft };
            card.Controls.Add(header);

            // The grid is display-only: no editing, adding, deleting or multi-select, and whole
            // rows are selected.
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.BackgroundColor = UiKit.CardBg;
            _grid.BorderStyle = BorderStyle.None;
            UiKit.StyleGrid(_grid, true);
            // Column names serve as keys for the widths and alignment below; RenderCalc adds cells
            // in this same order.
            _grid.Columns.Add("name", "菜品");
            _grid.Columns.Add("spec", "规格 / 加料");
            _grid.Columns.Add("qty", "数量");
            _grid.Columns.Add("amount", "金额");
            // Fill weights are shares of their sum: 130 of 365 gives the dish name about 36
            // percent of the width and quantity about 12 percent.
            _grid.Columns["name"].FillWeight = 130;
            _grid.Columns["spec"].FillWeight = 120;
            _grid.Columns["qty"].FillWeight = 45;
            _grid.Columns["amount"].FillWeight = 70;
            _grid.Columns["qty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.Columns["amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            card.Controls.Add(_grid);

            left.Controls.Add(card);
            Controls.Add(left);
        }

        // ---------- 右侧：优惠 + 金额 + 收款 ----------
        private void BuildRight() {
            // AutoScroll lets the stacked cards scroll when the window is shorter than they are.
            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = UiKit.Bg, AutoScroll = true,
                Padding = new Padding(UiKit.Dpi(12), UiKit.Dpi(12), UiKit.Dpi(12), UiKit.Dpi(12)) };
            Controls.Add(right);

            // Rate, coupon and rounding are editable only with POS_DISCOUNT; points are not
            // restricted here.
            bool canDiscount = _session != null && _session.HasPermission("POS_DISCOUNT");
            int x = UiKit.Dpi(12);
            // 会员与优惠 / 金额 / 收款：三张卡同宽
            _cardW = UiKit.Dpi(496);

            // ========= 会员与优惠 =========
            Panel memberCard = CardPanel("会员与优惠", x, UiKit.Dpi(12), _cardW, UiKit.Dpi(170));
            right.Controls.Add(memberCard);
            // Cap takes logical coordinates and scales them itself, while CardPanel receives
            // values that are already scaled.
            memberCard.Controls.Add(Cap("会员手机号", 16, 40, 84));
            _phone.Location = new Point(UiKit.Dpi(104), UiKit.Dpi(36)); _phone.Width = UiKit.Dpi(150);
            _phone.Leave += (s, e) => { MemberThenCalc(); };
            memberCard.Controls.Add(_phone);
            Button lookup = UiKit.Button("查", UiKit.Dpi(52), UiKit.Dpi(28));
            lookup.Location = new Point(UiKit.Dpi(262), UiKit.Dpi(35));
            lookup.Click += (s, e) => { MemberThenCalc(); };
            memberCard.Controls.Add(lookup);
            _memberInfo.AutoSize = false;
            _memberInfo.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(66));
            _memberInfo.Size = new Size(_cardW - UiKit.Dpi(32), UiKit.Dpi(32));
            _memberInfo.ForeColor = UiKit.TextSub;
            _memberInfo.Font = UiKit.F(9f);
            memberCard.Controls.Add(_memberInfo);

            memberCard.Controls.Add(Cap("折扣率%", 16, 106, 84));
            _rate.Location = new Point(UiKit.Dpi(104), UiKit.Dpi(102)); _rate.Width = UiKit.Dpi(70);
            _rate.Enabled = canDiscount;
            // Each discount input starts a preview when it loses focus, not while typing.
            _rate.Leave += (s, e) => { Recalc(); };
            memberCard.Controls.Add(_rate);
            // 优惠券跟折扣率挤一行时输入框压上「查」按钮
            memberCard.Controls.Add(Cap("优惠券", 196, 106, 56));
            _coupon.Location = new Point(UiKit.Dpi(258), UiKit.Dpi(102)); _coupon.Width = UiKit.Dpi(160);
            _coupon.Enabled = canDiscount;
            _coupon.Leave += (s, e) => { Recalc(); };
            memberCard.Controls.Add(_coupon);

            memberCard.Controls.Add(Cap("积分抵现", 16, 140, 84));
            _points.Location = new Point(UiKit.Dpi(104), UiKit.Dpi(136)); _points.Width = UiKit.Dpi(70);
            _points.Leave += (s, e) => { Recalc(); };
            memberCard.Controls.Add(_points);
            memberCard.Controls.Add(Cap("抹零", 196, 140, 40));
            _round.Location = new Point(UiKit.Dpi(238), UiKit.Dpi(136)); _round.Width = UiKit.Dpi(120);
            _round.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(_round);
            // The keys none, jiao and yuan are what the server receives as roundMode and what
            // RenderCalc matches against.
            _round.Items.Add(new RoundItem("none", "不抹零"));
            _round.Items.Add(new RoundItem("jiao", "抹到角"));
            _round.Items.Add(new RoundItem("yuan", "抹到元"));
            // The change handler is attached only below, so this first selection does not mark
            // rounding as touched or start a preview.
            _round.SelectedIndex = 0;
            _round.Enabled = canDiscount;
            _round.SelectedIndexChanged += (s, e) => {
                if (_syncingRound) {
                    return;
                }
                _roundTouched = true;
                Recalc();
            };
            memberCard.Controls.Add(_round);

            // ========= 金额 =========
            Panel moneyCard = CardPanel("金额", x, UiKit.Dpi(190), _cardW, UiKit.Dpi(176));
            right.Controls.Add(moneyCard);
            // Holds scaled pixels; each money row sits 22 logical pixels below the previous one.
            int my = UiKit.Dpi(40);
            moneyCard.Controls.Add(MoneyRow("菜品合计", _total, my, _cardW)); my += UiKit.Dpi(22);
            moneyCard.Controls.Add(MoneyRow("会员优惠", _memberCut, my, _cardW)); my += UiKit.Dpi(22);
            moneyCard.Controls.Add(MoneyRow("手工优惠", _manualCut, my, _cardW)); my += UiKit.Dpi(22);
            moneyCard.Controls.Add(MoneyRow("优惠券", _couponCut, my, _cardW)); my += UiKit.Dpi(22);
            moneyCard.Controls.Add(MoneyRow("积分抵现", _pointsCut, my, _cardW)); my += UiKit.Dpi(22);
            moneyCard.Controls.Add(MoneyRow("抹零", _roundOff, my, _cardW));

            // ========= 收款：方式按后台「支付方式」设置排 =========
            _takeCard = CardPanel("收款", x, UiKit.Dpi(372), _cardW, UiKit.Dpi(192));
            // The card's height is set again by LayoutPayMethods once the method count is known.
            right.Controls.Add(_takeCard);
            // These positions hold until LayoutPayMethods runs on Load and moves the buttons below
            // the method rows.
            _scanBtn = UiKit.QuickButton("扫码收款", UiKit.Dpi(100), UiKit.Dpi(30));
            _scanBtn.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(102));
            _scanBtn.Click += (s, e) => { ScanPay(); };
            _takeCard.Controls.Add(_scanBtn);
            _fullBtn = UiKit.QuickButton("现金全额", UiKit.Dpi(88), UiKit.Dpi(30));
            _fullBtn.Location = new Point(UiKit.Dpi(124), UiKit.Dpi(102));
            _fullBtn.Click += (s, e) => { CashFull(); };
            _takeCard.Controls.Add(_fullBtn);
            _clearBtn = UiKit.QuickButton("清空金额", UiKit.Dpi(88), UiKit.Dpi(30));
            _clearBtn.Location = new Point(UiKit.Dpi(220), UiKit.Dpi(102));
            // Boxes already at 0 fire no TextChanged, so the touched flag is also set here; later
            // previews then keep the zeros instead of refilling cash.
            _clearBtn.Click += (s, e) => {
                foreach (PayEntry pe in _payEntries) {
                    pe.Box.Text = "0";
                }
                _payTouched = true;
                UpdateSum();
            };
            _takeCard.Controls.Add(_clearBtn);
            _reprintBtn = UiKit.QuickButton("预打小票", UiKit.Dpi(88), UiKit.Dpi(30));
            _reprintBtn.Location = new Point(UiKit.Dpi(316), UiKit.Dpi(102));
            // Reprint needs an existing order number, so it is hidden for direct carts and for
            // users without POS_REPRINT permission.
            _reprintBtn.Visible = _session != null && _session.HasPermission("POS_REPRINT") && !_direct;
            _reprintBtn.Click += (s, e) => { Reprint(); };
            _takeCard.Controls.Add(_reprintBtn);

            // 扫码收款提示 + 收款小结（方式行底下两行，布局随方式个数挪动）
            _scanInfo.AutoSize = false;
            // Scan info and summary positions are moved again by LayoutPayMethods.
            _scanInfo.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(140));
            _scanInfo.Size = new Size(_cardW - UiKit.Dpi(32), UiKit.Dpi(20));
            _scanInfo.Font = UiKit.F(9f);
            _scanInfo.ForeColor = UiKit.Success;
            _takeCard.Controls.Add(_scanInfo);
            // Bold summary line; UpdateSum sets its colour to show shortfall, change or an exact
            // amount.
            _sumInfo.AutoSize = false;
            _sumInfo.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(162));
            _sumInfo.Size = new Size(_cardW - UiKit.Dpi(32), UiKit.Dpi(24));
            _sumInfo.Font = UiKit.F(9.5f, FontStyle.Bold);
            _sumInfo.ForeColor = UiKit.TextSub;
            _takeCard.Controls.Add(_sumInfo);
        }

        /// <summary>按支付方式列表排收款卡：每行最多两种方式，底下是快捷按钮、扫码提示和收款小结。</summary>
        private void LayoutPayMethods(string[] names) {
            // Only the per-method captions and boxes are removed and disposed; the quick buttons
            // and summary labels belong to the card and are just moved.
            foreach (Control c in _payDynamic) {
                // Disposing the old captions and boxes also drops their TextChanged handlers, so
                // stale boxes cannot change the flags.
                _takeCard.Controls.Remove(c);
                c.Dispose();
            }
            _payDynamic.Clear();
            // The entries are rebuilt together with the boxes, so BoxOf, SumBoxes and FillDefault
            // only see the new set.
            _payEntries.Clear();
            // A null or empty list uses the local methods.
            if (names == null || names.Length == 0) {
                names = FallbackPayMethods;
            }
            // 没配扫码收款：列表里的微信 / 支付宝 / 银行卡一并去掉，
            // 手工收款还按这个列表来
            if (!_scanReady) {
                // Keeps the server's order for the methods that remain.
                List<string> manual = new List<string>();
                foreach (string n in names) {
                    if (!IsScanChannelMethod(n)) {
                        manual.Add(n);
                    }
                }
                // If every configured method is a scan channel, the local list minus its scan
                // channels is used, so cash and member balance remain.
                if (manual.Count == 0) {
                    foreach (string n in FallbackPayMethods) {
                        if (!IsScanChannelMethod(n)) {
                            manual.Add(n);
                        }
                    }
                }
                names = manual.ToArray();
            }
            // Two methods per row, rounded up: for example 5 methods make 3 rows, and the buttons
            // sit at 40 + 3*32 - 2 = 134 logical pixels.
            int rows = (names.Length + 1) / 2;
            // Even indexes go in the left column and odd ones in the right, each row 32 logical
            // pixels lower; index 3, for example, is the right column of the second row, caption
            // at x 236 and box at x 316, y 68.
            for (int i = 0; i < names.Length; i++) {
                int col = i % 2;
                int row = i / 2;
                int lx = col == 0 ? 16 : 236;
                int fx = col == 0 ? 96 : 316;
                int fy = 40 + row * 32;
                Label cap = Cap(names[i], lx, fy, 76);
                // Each box starts at 0, and HookPay is attached after the text is set, so creating
                // the box does not mark payment as touched.
                TextBox box = UiKit.Input(UiKit.Dpi(132), "0");
                box.Location = new Point(UiKit.Dpi(fx), UiKit.Dpi(fy - 4));
                HookPay(box);
                _takeCard.Controls.Add(cap);
                _takeCard.Controls.Add(box);
                _payDynamic.Add(cap);
                _payDynamic.Add(box);
                _payEntries.Add(new PayEntry(names[i], box));
            }
            int buttonRowY = 40 + rows * 32 - 2;
            _scanBtn.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(buttonRowY));
            _fullBtn.Location = new Point(UiKit.Dpi(124), UiKit.Dpi(buttonRowY));
            _clearBtn.Location = new Point(UiKit.Dpi(220), UiKit.Dpi(buttonRowY));
            _reprintBtn.Location = new Point(UiKit.Dpi(316), UiKit.Dpi(buttonRowY));
            // Scan info sits 38 below the button row, the summary 60 below and the card ends 90
            // below; with three rows that is 172, 194 and a height of 224.
            _scanInfo.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(buttonRowY + 38));
            _sumInfo.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(buttonRowY + 60));
            _takeCard.Height = UiKit.Dpi(buttonRowY + 90);
        }

        /// <summary>
        /// Matching is by substring, so any method name that contains one of these words counts as
        /// a scan channel.
        /// </summary>
        private static bool IsScanChannelMethod(string name) {
            return name.Contains("微信") || name.Contains("支付宝")
                || name.Contains("银行卡");
        }

        /// <summary>收款方式按后台「支付方式」设置排。读不到接口就用本机兜底列表。</summary>
        private void LoadPayMethods() {
            // Any failure or empty provider name leaves scan payment off, and method layout still
            // runs below.
            _scanReady = false;
            try {
                // Asks whether a scan provider is configured; this decides only whether
                // scan-channel names are filtered from the manual boxes.
                ApiResult rp = _api.Get("/api/pay/scan-provider");
                JObject pp = rp.Data as JObject;
                // Ready only when the request succeeds, the data is an object and its provider
                // string is non-empty.
                _scanReady = rp.Ok && pp != null
                    && ((string)pp["provider"] ?? "").Length > 0;
            } catch (Exception) {
                _scanReady = false;
            }
            string[] names = null;
            try {
                ApiResult r = _api.Get("/api/paymethod/list");
                if (r.Ok) {
                    JArray arr = r.Data as JArray;
                    if (arr != null) {
                        List<string> list = new List<string>();
                        foreach (JToken t in arr) {
                            // Names are trimmed, so captions and the method names sent in payments
                            // carry no surrounding spaces.
                            string n = ((string)t["name"] ?? "").Trim();
                            JToken en = t["enabled"];
                            // A method is shown when "enabled" is missing, null or anything other
                            // than "0", and its name is not blank after trimming.
                            if ((en == null || en.Type == JTokenType.Null || en.ToString() != "0")
                                && n.Length > 0) {
                                list.Add(n);
                            }
                        }
                        // A list whose entries are all disabled or blank counts as no list, so the
                        // local methods are used.
                        if (list.Count > 0) {
                            names = list.ToArray();
                        }
                    }
                }
            } catch (Exception) {
                // 读不到就用本机兜底列表
            }
            // LayoutPayMethods then may still filter these names depending on _scanReady.
            LayoutPayMethods(names ?? FallbackPayMethods);
        }

        /// <summary>新开的单子默认按「现金」、没有现金这一行就按第一种方式，免得一行都收不到。</summary>
        private string DefaultPayName() {
            // An exact match on the cash name wins regardless of where it appears in the list.
            foreach (PayEntry pe in _payEntries) {
                if (pe.Name == "现金") {
                    return "现金";
                }
            }
            // With no cash box the first listed method is used; with no methods at all the name
            // falls back to cash.
            return _payEntries.Count > 0 ? _payEntries[0].Name : "现金";
        }

        /// <summary>
        /// Returns the first box whose name matches exactly, or null, which every caller checks
        /// before use.
        /// </summary>
        private TextBox BoxOf(string name) {
            foreach (PayEntry pe in _payEntries) {
                if (pe.Name == name) {
                    return pe.Box;
                }
            }
            return null;
        }

        /// <summary>
        /// Unreadable text counts as 0 through Num, so a mistyped box lowers the total instead of
        /// raising an error.
        /// </summary>
        private double SumBoxes() {
            double s = 0;
            foreach (PayEntry pe in _payEntries) {
                s += Num(pe.Box.Text);
            }
            return s;
        }

        /// <summary>
        /// Uses the last preview's payable; with no preview yet the cash box gets 0.00.
        /// </summary>
        private void CashFull() {
            double payable = _calc == null ? 0 : Num(_calc["payable"]);
            FillDefault(payable);
            UpdateSum();
        }

        /// <summary>应收全额填进「现金」，其余方式清成 0。</summary>
        private void FillDefault(double payable) {
            // If there is no cash box, every method gets 0 and nothing is prefilled.
            TextBox cash = BoxOf("现金");
            // For a payable of 88.5 the cash box reads 88.50 and every other box 0.
            foreach (PayEntry pe in _payEntries) {
                pe.Box.Text = pe.Box == cash ? payable.ToString("0.00") : "0";
            }
            // Setting the text fires HookPay, which marks the boxes touched; an automatic fill is
            // not the cashier's edit, so the flag is cleared and later recalculations refill again.
            _payTouched = false;
        }

        /// <summary>提示用的收款方式名，如「现金/微信」。</summary>
        private string PayNamesText() {
            // Used in error messages that ask the cashier to clear the boxes.
            List<string> names = new List<string>();
            foreach (PayEntry pe in _payEntries) {
                names.Add(pe.Name);
            }
            return names.Count > 0 ? string.Join("/", names.ToArray()) : "现金";
        }

        // ---------- 标题 ----------
        private void BuildHead() {
            // Header strip with the title on the left and the order-type toggles docked right.
            Panel head = new Panel { Dock = DockStyle.Top, Height = UiKit.Dpi(54), BackColor = UiKit.CardBg };
            head.Paint += (s, e) => {
                using (Pen pen = new Pen(UiKit.Divider)) {
                    e.Graphics.DrawLine(pen, 0, head.Height - 1, head.Width, head.Height - 1);
                }
            };
            Label title = new Label { Text = _tableName.Length > 0 ? "结账 · " + _tableName : "结账",
                AutoSize = false, Location = new Point(UiKit.Dpi(18), UiKit.Dpi(9)), Size = new Size(UiKit.Dpi(420), UiKit.Dpi(26)),
                Font = UiKit.F(13f, FontStyle.Bold), ForeColor = UiKit.TextMain, TextAlign = ContentAlignment.MiddleLeft };
            // A direct cart has no number to show, so its subtitle says that nothing is recorded
            // until the settle succeeds.
            _subBase = _direct ? "未下单 · 结账成功才生成单据，取消不落单" : "单号 " + _orderNo + "　结账后账单不可再改";
            Label sub = new Label { Text = _subBase, AutoSize = false, Location = new Point(UiKit.Dpi(18), UiKit.Dpi(32)),
                Size = new Size(UiKit.Dpi(420), UiKit.Dpi(18)), Font = UiKit.F(9f), ForeColor = UiKit.TextSub,
                TextAlign = ContentAlignment.MiddleLeft };
            _sub = sub;
            // 堂食 / 外带 / 外卖。标题行右侧：小的「本单类型」标签 + 三个切换按钮。
            FlowLayoutPanel rightTop = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = UiKit.CardBg,
                Padding = new Padding(0, UiKit.Dpi(11), UiKit.Dpi(14), 0) };
            Label typeTag = new Label { Text = "本单类型", AutoSize = true, Font = UiKit.F(9f),
                ForeColor = UiKit.TextSub, Margin = new Padding(0, UiKit.Dpi(7), UiKit.Dpi(4), 0) };
            rightTop.Controls.Add(typeTag);
            foreach (string[] tp in TypeOptions) {
                Button b = MakeTypeButton(tp[0], tp[1]);
                _typeBtns[tp[0]] = b;
                rightTop.Controls.Add(b);
            }
            head.Controls.Add(title);
            head.Controls.Add(sub);
            head.Controls.Add(rightTop);
            Controls.Add(head);
            // Colours the toggles for the type known so far; CreateForShow colours them again
            // after setting the initial type.
            RenderTypeButtons();
        }

        // ---------- 本单类型切换 ----------
        private Button MakeTypeButton(string key, string text) {
            // Flat buttons with a one-pixel border whose colour RenderTypeButtons sets.
            Button b = new Button { Text = text, Size = new Size(UiKit.Dpi(76), UiKit.Dpi(30)),
                Margin = new Padding(UiKit.Dpi(7), 0, 0, 0), FlatStyle = FlatStyle.Flat,
                Font = UiKit.F(9.5f), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 1;
            // The key is captured per button, so each click asks SelectOrderType for its own type.
            b.Click += (s, e) => { SelectOrderType(key); };
            return b;
        }

        /// <summary>
        /// The selected toggle gets the primary fill, white text and a matching border; the others
        /// get the card background and a divider border.
        /// </summary>
        private void RenderTypeButtons() {
            foreach (KeyValuePair<string, Button> kv in _typeBtns) {
                bool sel = kv.Key == _orderType;
                kv.Value.BackColor = sel ? UiKit.Primary : UiKit.CardBg;
                kv.Value.ForeColor = sel ? Color.White : UiKit.TextMain;
                kv.Value.FlatAppearance.BorderColor = sel ? UiKit.Primary : UiKit.Divider;
            }
        }

        /// <summary>切换本单类型，立刻落库。</summary>
        private void SelectOrderType(string key) {
            // Clicking the already selected type does nothing and sends no request.
            if (key == _orderType) {
                return;
            }
            // The new type is shown before saving so the click is visible at once; a failed save
            // puts the previous type back.
            string prev = _orderType;
            _orderType = key;
            RenderTypeButtons();
            // In direct mode this returns success without a request; otherwise it waits for the
            // server.
            string err = SaveOrderType(key);
            if (err == null) {
                // A success also clears an earlier save error from the subtitle.
                _sub.Text = _subBase;
                return;
            }
            // 落库失败：标签显示「未保存」，按钮别显示成已经改过
            _orderType = prev;
            RenderTypeButtons();
            _sub.Text = _subBase + "　类型未保存：" + err;
        }

        /// <summary>保存外带/外卖标记，返回错误信息（成功时返回 null）。
        /// 待下单预览（直发购物车）没有单号，类型随 direct-pay 一起提交。</summary>
        private string SaveOrderType(string key) {
            // Direct carts have no order yet; the type is sent with the preview and the settle
            // body instead.
            if (_direct) {
                return null;
            }
            try {
                JObject body = new JObject { ["orderNo"] = _orderNo,
                    ["orderType"] = key };
                ApiResult r = _api.Post("/api/order/order-type", body);
                // An empty server message becomes a generic failure text, so the subtitle never
                // ends with a blank error.
                return r.Ok ? null : (r.Message.Length > 0 ? r.Message : "保存失败");
            } catch (ApiClientException ex) {
                // Both catch blocks return the exception's message, so any failure reaches the
                // subtitle instead of leaving the click handler.
                return ex.Message;
            } catch (Exception ex) {
                return ex.Message;
            }
        }

        // ---------- 底部 ----------
        // 弹窗尺寸不超过屏幕工作区（留出边距）。
        private static Size FitToScreen(int logicalW, int logicalH, Size screen) {
            // Assuming Dpi leaves values unchanged, a 1366x728 working area gives limits of 1334
            // and 672, so the dialog becomes 900x672.
            int w = UiKit.Dpi(logicalW);
            int h = UiKit.Dpi(logicalH);
            // The dialog keeps a minimum of 600x440 logical pixels, even if the screen's working
            // area is smaller.
            int maxW = Math.Max(UiKit.Dpi(600), screen.Width - UiKit.Dpi(32));
            int maxH = Math.Max(UiKit.Dpi(440), screen.Height - UiKit.Dpi(56));
            return new Size(Math.Min(w, maxW), Math.Min(h, maxH));
        }

        /// <summary>
        /// Bottom bar with the large payable figure on the left and the action buttons on the
        /// right.
        /// </summary>
        private void BuildFoot() {
            _foot = new Panel { Dock = DockStyle.Bottom, Height = UiKit.Dpi(78), BackColor = UiKit.CardBg };
            _foot.Paint += (s, e) => {
                using (Pen pen = new Pen(UiKit.Divider)) {
                    e.Graphics.DrawLine(pen, 0, 0, _foot.Width, 0);
                }
            };
            Label payLabel = new Label { Text = "应收 ¥", AutoSize = false, Location = new Point(UiKit.Dpi(18), UiKit.Dpi(26)),
                Size = new Size(UiKit.Dpi(70), UiKit.Dpi(26)), Font = UiKit.F(10f), ForeColor = UiKit.TextSub, TextAlign = ContentAlignment.MiddleLeft };
            _payable.AutoSize = false;
            _payable.Location = new Point(UiKit.Dpi(88), UiKit.Dpi(16));
            _payable.Size = new Size(UiKit.Dpi(280), UiKit.Dpi(46));
            _payable.Font = UiKit.F(20f, FontStyle.Bold);
            _payable.ForeColor = UiKit.Danger;
            _payable.TextAlign = ContentAlignment.MiddleLeft;
            _payable.Text = "0.00";

            // RightToLeft flow puts the first added control, the settle button, at the far right
            // with cancel to its left.
            FlowLayoutPanel right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, BackColor = UiKit.CardBg, Padding = new Padding(0, UiKit.Dpi(16), UiKit.Dpi(16), 0) };
            _okBtn = UiKit.PrimaryButton("结账完成", UiKit.Dpi(150), UiKit.Dpi(46), UiKit.F(12f, FontStyle.Bold));
            _okBtn.Margin = new Padding(UiKit.Dpi(10), 0, 0, 0);
            _okBtn.Click += (s, e) => { Pay(); };
            Button cancelBtn = UiKit.Button("取消", UiKit.Dpi(100), UiKit.Dpi(46));
            cancelBtn.Margin = new Padding(0);
            // Cancel closes the dialog through its DialogResult without any request, leaving _paid
            // false.
            cancelBtn.DialogResult = DialogResult.Cancel;
            right.Controls.Add(_okBtn);
            right.Controls.Add(cancelBtn);

            _foot.Controls.Add(payLabel);
            _foot.Controls.Add(_payable);
            _foot.Controls.Add(right);
            // Enter runs Pay through AcceptButton and Escape triggers cancel.
            AcceptButton = _okBtn;
            CancelButton = cancelBtn;
            Controls.Add(_foot);
        }

        // ---------- 工具 ----------
        private Panel _takeCard;
        /// <summary>
        /// x, y, w and h are already scaled; only the title offset and the divider height are
        /// scaled here.
        /// </summary>
        private static Panel CardPanel(string title, int x, int y, int w, int h) {
            Panel card = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = UiKit.CardBg };
            card.Paint += (s, e) => {
                using (Pen pen = new Pen(UiKit.Divider)) {
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                    e.Graphics.DrawLine(pen, 1, UiKit.Dpi(32), card.Width - 2, UiKit.Dpi(32));
                }
            };
            card.Controls.Add(new Label { Text = title, AutoSize = false, Location = new Point(UiKit.Dpi(14), UiKit.Dpi(6)),
                Size = new Size(w - UiKit.Dpi(28), UiKit.Dpi(22)), Font = UiKit.F(10.5f, FontStyle.Bold), ForeColor = UiKit.TextMain });
            return card;
        }

        /// <summary>
        /// The caption sits 3 logical pixels below y, beside inputs placed a few pixels above it,
        /// as in the member card and LayoutPayMethods.
        /// </summary>
        private Label Cap(string text, int x, int y, int w = 90) {
            return new Label { Text = text, AutoSize = false, Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y) + UiKit.Dpi(3)),
                Size = new Size(UiKit.Dpi(w), UiKit.Dpi(22)), ForeColor = UiKit.TextSub, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// y and cardW are scaled pixels; the value label shows 0.00 until the first preview fills
        /// it.
        /// </summary>
        private Panel MoneyRow(string caption, Label value, int y, int cardW) {
            Panel row = new Panel { Location = new Point(UiKit.Dpi(12), y), Size = new Size(cardW - UiKit.Dpi(24), UiKit.Dpi(22)), BackColor = Color.Transparent };
            Label cap = new Label { Text = caption, AutoSize = false, Location = new Point(0, 0),
                Size = new Size(UiKit.Dpi(120), UiKit.Dpi(22)), ForeColor = UiKit.TextSub, TextAlign = ContentAlignment.MiddleLeft };
            value.AutoSize = false;
            value.Location = new Point(UiKit.Dpi(130), 0);
            value.Size = new Size(cardW - UiKit.Dpi(24) - UiKit.Dpi(130), UiKit.Dpi(22));
            value.TextAlign = ContentAlignment.MiddleRight;
            value.ForeColor = UiKit.TextMain;
            value.Text = "0.00";
            row.Controls.Add(cap);
            row.Controls.Add(value);
            return row;
        }

        /// <summary>收款框改动：标记已收款（别被重算冲掉），并刷新小结。</summary>
        private void HookPay(TextBox box) {
            // Programmatic writes fire this too; FillDefault clears the flag after its own writes.
            box.TextChanged += (s, e) => { _payTouched = true; UpdateSum(); };
        }

        /// <summary>按手机号查会员；查完马上重算。「查」按钮和手机号输入框的失焦都走这里。
        /// 只读查找，不扣余额、不加积分。</summary>
        private void MemberThenCalc() {
            // The lookup runs first so its flags are set before RenderCalc decides whether to show
            // the preview's member summary.
            LookupMember();
            Recalc();
        }

        private void LookupMember() {
            string p = _phone.Text.Trim();
            // An empty phone clears both lookup flags so the server's member summary may be shown
            // again.
            if (p.Length == 0) {
                _memberInfo.Text = "";
                _memberLoaded = false;
                _memberMiss = false;
                return;
            }
            try {
                // The text is URL-escaped so characters such as + or spaces reach the server
                // intact as the kw parameter.
                ApiResult r = _api.Get("/api/member/search?kw=" + Uri.EscapeDataString(p));
                // The server's message is shown instead of a generic "not found", so outage or
                // auth errors are not mistaken for a customer who has no membership.
                if (!r.Ok) {
                    // 这里原本只写「没找到会员」—— 会员服务没开、鉴权失败、网络断了，看上去都一样，
                    // 老板会以为这顾客就是没会员。把错误信息带出来。
                    _memberLoaded = false;
                    _memberMiss = true;
                    _memberInfo.ForeColor = UiKit.Danger;
                    _memberInfo.Text = r.Message;
                    return;
                }
                // A missing or non-array payload counts as no matches.
                ApplyMemberRows(p, r.Data as JArray ?? new JArray());
            } catch (ApiClientException ex) {
                // A client exception is handled like a failed reply: no member loaded and the
                // message shown in red.
                _memberLoaded = false;
                _memberMiss = true;
                _memberInfo.ForeColor = UiKit.Danger;
                _memberInfo.Text = ex.Message;
            }
        }

        /// <summary>按查询结果展示会员：0 个 = 没找到；>1 个 = 手机号复用，提示继续输入，
        /// 不贸然显示第一条（可能是错的人）。</summary>
        internal void ApplyMemberSearchForTest(string kw, JArray rows) {
            ApplyMemberRows(kw, rows);
        }

        /// <summary>
        /// Several matches load no member and list up to three candidates, so the wrong person is
        /// never chosen automatically.
        /// </summary>
        private void ApplyMemberRows(string kw, JArray rows) {
            // No rows marks a miss and names the search text, so the cashier sees what was
            // searched.
            if (rows == null || rows.Count == 0) {
                _memberLoaded = false;
                _memberMiss = true;
                _memberInfo.ForeColor = UiKit.Danger;
                _memberInfo.Text = "没找到会员：" + kw;
                return;
            }
            if (rows.Count > 1) {
                _memberLoaded = false;
                _memberMiss = true;
                _memberInfo.ForeColor = UiKit.TextSub;
                _memberInfo.Text = BuildCandidates(rows);
                return;
            }
            // With exactly one match, that member's phone replaces the typed text, for example a
            // name or partial number.
            JObject m = (JObject)rows[0];
            string phone = ((string)m["phone"] ?? "").Trim();
            // The phone box is only rewritten when the text differs, which avoids needless
            // TextChanged and Leave cycles.
            if (phone.Length > 0 && _phone.Text.Trim() != phone) {
                _phone.Text = phone;
            }
            _memberLoaded = true;
            _memberMiss = false;
            _memberInfo.ForeColor = UiKit.Success;
            // Missing numeric fields show as 0 through Num.
            _memberInfo.Text = MemberInfoText((string)m["name"] ?? "", phone, (string)m["category"] ?? "",
                Num(m["discount"]), Num(m["balance"]), Num(m["points"]));
        }

        /// <summary>
        /// With five matches the text lists the first three as name and phone, writes - for a blank
        /// name, and ends with 等.
        /// </summary>
        private static string BuildCandidates(JArray rows) {
            List<string> parts = new List<string>();
            int shown = 0;
            foreach (JToken t in rows) {
                // At most three candidates are listed; "等" is added when more were found.
                if (shown == 3) {
                    break;
                }
                string n = ((string)t["name"] ?? "").Trim();
                string p = ((string)t["phone"] ?? "").Trim();
                parts.Add((n.Length > 0 ? n : "-") + " " + p);
                shown++;
            }
            return "找到 " + rows.Count + " 个：" + string.Join("、", parts.ToArray())
                + (rows.Count > shown ? " 等" : "") + "\n请多输几位手机号，或用完整姓名搜索";
        }

        /// <summary>会员信息两行展示。</summary>
        internal static string MemberInfoText(string name, string phone, string category, double rate, double balance, double points) {
            // Null parts become empty strings and are trimmed, so an absent phone or category
            // simply drops out of the first line.
            name = (name ?? "").Trim();
            phone = (phone ?? "").Trim();
            category = (category ?? "").Trim();
            string line1 = "会员 " + (name.Length > 0 ? name : "-")
                + (phone.Length > 0 ? " · " + phone : "")
                + (category.Length > 0 ? " · " + category : "");
            // The rate shows up to two decimals, so 90 prints as 90% and 88.5 as 88.5%; the
            // balance always shows two decimals.
            string line2 = "折扣率 " + rate.ToString("0.##") + "% · 余额 " + balance.ToString("0.00") + " · 积分 " + points.ToString("0.##");
            return line1 + "\n" + line2;
        }

        /// <summary>
        /// Each call is a blocking preview request; the reply is rendered only when it succeeds
        /// with an object payload.
        /// </summary>
        private void Recalc() {
            JObject body = PayBody();
            // 改过抹零以后保留用户选择，不再被后端结果回写覆盖
            if (_roundTouched) {
                body["roundMode"] = CurrentRound();
            }
            try {
                ApiResult r = _api.Post("/api/checkout/preview", body);
                if (!r.Ok) {
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "试算失败", "错误");
                    // On failure the previous preview stays in effect, so Pay still uses the last
                    // successful numbers.
                    return;
                }
                _calc = r.Data as JObject;
                // A successful reply whose data is not an object leaves _calc null, so Pay and
                // ScanPay refuse until a later preview succeeds.
                if (_calc == null) {
                    return;
                }
            } catch (ApiClientException ex) {
                UiKit.Error(this, ex.Message, "错误");
                return;
            }
            RenderCalc();
        }

        /// <summary>
        /// Runs only after _calc has been set to a preview object, and writes every preview value
        /// into the controls.
        /// </summary>
        private void RenderCalc() {
            // 后端算出来的单子类型（direct-pay 走待下单预览时由前端传入）回填界面
            string ot = (string)_calc["orderType"];
            // Only the three known keys are taken from the server; anything else keeps the current
            // selection.
            if (ot == "dinein" || ot == "takeout" || ot == "delivery") {
                _orderType = ot;
            }
            RenderTypeButtons();

            double total = Num(_calc["total"]);
            double payable = Num(_calc["payable"]);
            // The grid is cleared and rebuilt each time, so it mirrors the latest preview only.
            _grid.Rows.Clear();
            JArray items = _calc["items"] as JArray;
            if (items != null) {
                foreach (JToken t in items) {
                    string spec = (string)t["spec_text"] ?? "";
                    string add = (string)t["addon_text"] ?? "";
                    // Spec and add-on are joined with " / " when both exist, otherwise whichever
                    // is present is used; spec "large" and add-on "egg" give "large / egg".
                    string meta = (spec.Length > 0 && add.Length > 0) ? spec + " / " + add : (spec.Length > 0 ? spec : add);
                    int ri = _grid.Rows.Add((string)t["dish_name"] ?? "", meta,
                        Num(t["qty"]).ToString("0.##"), Num(t["amount"]).ToString("0.00"));
                    _grid.Rows[ri].Tag = t;
                }
            }
            _total.Text = total.ToString("0.00");
            _memberCut.Text = Num(_calc["memberCut"]).ToString("0.00");
            _manualCut.Text = Num(_calc["manualCut"]).ToString("0.00");
            _couponCut.Text = Num(_calc["couponCut"]).ToString("0.00");
            _pointsCut.Text = Num(_calc["pointsCut"]).ToString("0.00");
            _roundOff.Text = Num(_calc["roundOff"]).ToString("0.00");
            _payable.Text = payable.ToString("0.00");
            // Payment boxes are refilled with the payable only until the cashier edits any box;
            // afterwards recalculation leaves the entered amounts alone.
            if (!_payTouched) {
                FillDefault(payable);
            }
            // 会员（试算带出来的）
            string phone = (string)_calc["memberPhone"] ?? "";
            // Writing the phone back can trigger the phone box's Leave handler to look the member
            // up again; _memberLoaded and _memberMiss keep that from overwriting the lookup text.
            if (phone.Length > 0 && _phone.Text.Trim() != phone) {
                _phone.Text = phone;
            }
            // The server's member summary is shown only when no explicit lookup has succeeded or
            // failed, so it never overwrites the lookup's result or error message.
            if (phone.Length > 0 && !_memberLoaded && !_memberMiss) {
                _memberInfo.ForeColor = UiKit.TextSub;
                _memberInfo.Text = MemberInfoText((string)_calc["memberName"] ?? "", phone, "",
                    Num(_calc["memberRate"]), Num(_calc["memberBalance"]),
                    Num(_calc["memberPoints"]));
            }
            // 优惠券：命中了就把券名带上
            if (_coupon.Text.Trim().Length > 0 && _calc["couponName"] != null) {
                // The coupon name is appended only when the coupon box has text and the preview
                // named a coupon; otherwise the plain amount written above stays.
                _couponCut.Text = Num(_calc["couponCut"]).ToString("0.00") + "（" + (string)_calc["couponName"] + "）";
            }
            // 抹零
            string rm = (string)_calc["roundMode"] ?? "none";
            // Writing SelectedIndex fires SelectedIndexChanged; the flag makes that handler return
            // early so a server-driven sync is not treated as a user choice and does not trigger
            // another preview.
            if (!_roundTouched && !_syncingRound) {
                _syncingRound = true;
                try {
                    // A mode that matches no item leaves the selection as it is.
                    for (int i = 0; i < _round.Items.Count; i++) {
                        if (((RoundItem)_round.Items[i]).Key == rm) {
                            _round.SelectedIndex = i;
                            break;
                        }
                    }
                } finally {
                    _syncingRound = false;
                }
            }
            // The summary is refreshed last so it uses the new payable and any refilled boxes.
            UpdateSum();
        }

        /// <summary>
        /// A recorded scan payment counts toward the received amount together with the boxes.
        /// </summary>
        private void UpdateSum() {
            double received = SumBoxes() + (_scanPaid ? _scanAmount : 0);
            // 收款小结：按应收（含抹零）算，抹零吃掉的尾数也要收够
            double payableNow = _calc == null ? 0 : Num(_calc["payable"]);
            // Rounding to cents before comparing keeps floating-point noise from showing a change
            // or shortfall of 0.00; the half-cent margins treat anything under 0.005 as exact.
            double diff = Math.Round(received - payableNow, 2);
            // For a payable of 88.50, boxes totalling 80 give a diff of -8.50 and a shortfall
            // line, while 100 gives 11.50 change.
            if (diff < -Biz.Eps) {
                _sumInfo.ForeColor = UiKit.Danger;
                _sumInfo.Text = "已收 " + received.ToString("0.00") + "，还差 " + (-diff).ToString("0.00");
            } else if (diff > Biz.Eps) {
                _sumInfo.ForeColor = UiKit.Warning;
                _sumInfo.Text = "已收 " + received.ToString("0.00") + "，找零 " + diff.ToString("0.00");
            } else {
                _sumInfo.ForeColor = UiKit.Success;
                _sumInfo.Text = "已收 " + received.ToString("0.00") + "，刚好";
            }
        }

        /// <summary>构造试算 / 结账用的请求体：只带填了的会员和优惠项。</summary>
        private JObject PayBody() {
            // Built fresh for every preview and settle, so it always reflects the inputs at that
            // moment.
            JObject body = new JObject();
            if (_direct) {
                // 待下单预览：明细随购物车一起带上 + 无单号（走服务端 direct-pay）。
                body["orderNo"] = "";
                foreach (JProperty p in _directBody.Properties()) {
                    // A deep clone keeps request edits from changing the stored direct body that
                    // later requests copy again.
                    body[p.Name] = p.Value.DeepClone();
                }
                // Written after the copy, so the dialog's current type wins over the cart's own
                // orderType.
                body["orderType"] = _orderType;
            } else {
                body["orderNo"] = _orderNo;
            }
            // The trimmed phone is sent whether or not a lookup found a member.
            string p1 = _phone.Text.Trim();
            if (p1.Length > 0) {
                body["memberPhone"] = p1;
            }
            double r = Num(_rate.Text);
            // Rates of 100 or more, and of 0 or less, mean no discount and are left out of the
            // request.
            if (r > 0 && r < 100) {
                body["discountRate"] = r;
            }
            string c = _coupon.Text.Trim();
            if (c.Length > 0) {
                body["couponCode"] = c;
            }
            double points = Num(_points.Text);
            // Zero, negative or unreadable points are not sent.
            if (points > 0) {
                body["pointsUsed"] = points;
            }
            // roundMode is not set here; callers add it only once the cashier has changed
            // rounding.
            return body;
        }

        /// <summary>
        /// Falls back to none when nothing is selected.
        /// </summary>
        private string CurrentRound() {
            return _round.SelectedItem is RoundItem ri ? ri.Key : "none";
        }

        // ---------- 结账 ----------
        private void Pay() {
            // Nothing is settled without a preview, because the payable and member balance come
            // from it.
            if (_calc == null) {
                UiKit.Error(this, "还没试算成功，不能结账", "错误");
                return;
            }
            // Every later check, the confirmation and the amount announced all use this preview
            // value.
            double payable = Num(_calc["payable"]);
            JArray payments = new JArray();
            if (_scanPaid) {
                // 已扫码收款：只提交扫码那笔，收款框必须清成 0，钱不能重复收
                if (SumBoxes() > Biz.Eps) {
                    UiKit.Error(this, "这笔单已经扫码收了 ¥" + _scanAmount.ToString("0.00") + "，" + PayNamesText() + "请清成 0 再结账（钱不能重复收）。", "错误");
                    return;
                }
                // The scan payment is submitted with the provider reference as refNo.
                AddPay(payments, _scanMethod, _scanAmount, _scanRef);
            } else {
                // 按各收款框提交；一笔都没填就按默认方式收全额
                foreach (PayEntry pe in _payEntries) {
                    AddPay(payments, pe.Name, Num(pe.Box.Text));
                }
                // If every box is zero or empty, AddPay skips them all, so the full payable goes
                // to the default method instead of sending no payment.
                if (payments.Count == 0) {
                    AddPay(payments, DefaultPayName(), payable);
                }
                // 会员余额抵扣：没填手机号，或超出试算带出的当前余额，先在这里拦下
                TextBox balBox = BoxOf("会员余额");
                // This checks locally against the balance the last preview returned; the server
                // may still reject it if the balance changed since then.
                if (balBox != null && Num(balBox.Text) > 0) {
                    // Member balance needs a phone in the box; the available balance itself comes
                    // from the preview.
                    if (_phone.Text.Trim().Length == 0) {
                        UiKit.Error(this, "会员余额支付需要先输入会员手机号", "错误");
                        return;
                    }
                    // With 50.00 available, a balance box of 60 is rejected before any request.
                    if (Num(balBox.Text) > Num(_calc["memberBalance"]) + Biz.Eps) {
                        UiKit.Error(this, "会员余额不足（可用 " + Num(_calc["memberBalance"]).ToString("0.00") + " 元）", "错误");
                        return;
                    }
                }
            }
            // Received is summed from the rounded payment lines, so with a scan payment it equals
            // the scan amount.
            double rec = 0;
            foreach (JToken t in payments) {
                rec += Num(t["amount"]);
            }
            // Only underpayment blocks settling; overpayment is allowed and becomes change, for
            // example payable 88.50 with 100 received gives 11.50 change.
            if (rec < payable - Biz.Eps) {
                UiKit.Error(this, "收款合计 " + rec.ToString("0.00") + " 元，少于应收 " + payable.ToString("0.00") + " 元", "错误");
                return;
            }
            // Change appears in the confirmation only when the received total exceeds the payable.
            if (!UiKit.Confirm(this, "确认结账？\r\n\r\n应收 ¥" + payable.ToString("0.00")
                    + "\r\n实收 ¥" + rec.ToString("0.00") + (rec > payable ? "\r\n找零 ¥" + (rec - payable).ToString("0.00") : "")
                    + "\r\n\r\n结账后本桌自动清台，账单不可再改。", "结账确认")) {
                return;
            }
            // The settle body is rebuilt from the current inputs rather than reused from the
            // preview.
            JObject body = PayBody();
            if (_roundTouched) {
                body["roundMode"] = CurrentRound();
            }
            body["payments"] = payments;
            // Change is received minus payable; settling is blocked earlier when this would be
            // negative beyond half a cent.
            Settle(body, payable, rec - payable, PayLabel(payments));
        }

        // ---------- 扫码收款（顾客当面出示微信 / 支付宝付款码）----------
        private void ScanPay() {
            // Collects the full payable with a customer's payment code, then settles right away.
            if (_calc == null) {
                UiKit.Error(this, "还没试算成功，不能收款", "错误");
                return;
            }
            double payable = Num(_calc["payable"]);
            // An amount under one cent is not collected by scan.
            if (payable < 0.01) {
                UiKit.Error(this, "应收金额为 0，不用收款", "错误");
                return;
            }
            // 已经扫码收过款（上次落单失败）：不再扫码，直接重试落单
            if (_scanPaid) {
                SettleScanned(payable);
                return;
            }
            // Scan collection always takes the full payable, so manual amounts must be zero first,
            // otherwise the total collected would exceed what is owed.
            if (SumBoxes() > Biz.Eps) {
                UiKit.Error(this, "扫码收款按应收全额收：请先把" + PayNamesText() + "清成 0，再扫顾客付款码。", "错误");
                return;
            }
            // The scan dialog gets the payable; only its Paid flag, method, provider and order id
            // are read back.
            ScanPayDialog dlg = ScanPayDialog.Show(this, _api, payable);
            // A cancelled or failed scan sets none of the scan fields, so the cashier can scan
            // again.
            if (!dlg.Paid) {
                return;
            }
            // These fields are set before settling so a failed settle can retry with the same
            // provider reference instead of charging again.
            _scanPaid = true;
            _scanAmount = payable;
            _scanMethod = dlg.PayMethod;
            _scanProvider = dlg.PayProvider;
            _scanRef = dlg.PayOrderId;
            RefreshScanInfo();
            SettleScanned(payable);
        }

        /// <summary>
        /// Used right after a scan and for every retry; the body carries only the recorded scan
        /// payment with its reference.
        /// </summary>
        private void SettleScanned(double payable) {
            JObject body = PayBody();
            if (_roundTouched) {
                body["roundMode"] = CurrentRound();
            }
            JArray payments = new JArray();
            AddPay(payments, _scanMethod, _scanAmount, _scanRef);
            body["payments"] = payments;
            // Scan settles pass zero change because the scan amount equals the payable recorded at
            // scan time.
            Settle(body, payable, 0, _scanMethod + "（扫码）");
        }

        /// <summary>
        /// Empty text when no scan is recorded; otherwise the amount, provider text and method.
        /// </summary>
        private void RefreshScanInfo() {
            if (!_scanPaid) {
                _scanInfo.Text = "";
                return;
            }
            string line = "已扫码收款 ¥" + _scanAmount.ToString("0.00")
                + "（" + ScanPayKit.ProviderText(_scanProvider) + " · " + _scanMethod + "）";
            // The reference is appended only when the provider returned one.
            if (_scanRef.Length > 0) {
                line += " · 单号 " + _scanRef;
            }
            _scanInfo.Text = line;
            _scanInfo.ForeColor = UiKit.Success;
        }

        /// <summary>发起结账。成功返回 true；被拦或失败返回 false 且绝不关弹窗。</summary>
        private bool Settle(JObject body, double payable, double change, string payLabel) {
            try {
                // Any non-OK reply or client exception goes to FailSettle and keeps the dialog
                // open.
                ApiResult r = _api.Post("/api/checkout/pay", body);
                if (!r.Ok) {
                    FailSettle(r.Message.Length > 0 ? r.Message : "结账失败");
                    return false;
                }
                OnSettled(payable, change, payLabel);
                return true;
            } catch (ApiClientException ex) {
                FailSettle(ex.Message);
                return false;
            }
        }

        private void FailSettle(string message) {
            // 钱已经扫码收了再落单失败：弹窗不关，改成醒目提示，引导重试
            if (_scanPaid) {
                UiKit.Error(this, "已收款 ¥" + _scanAmount.ToString("0.00") + "，但落单失败：" + message
                    + "\r\n请勿重复收款！核对后点「重试结账」再提交一次。", "错误");
                // The new caption marks the retry state; on the next click ScanPay sees _scanPaid
                // and goes straight to SettleScanned.
                _scanBtn.Text = "重试结账";
                return;
            }
            UiKit.Error(this, message, "错误");
        }

        /// <summary>
        /// Announces the payment, shows the summary and closes the dialog with OK.
        /// </summary>
        private void OnSettled(double payable, double change, string payLabel) {
            // This is set before the announcement so a voice failure, which is ignored, cannot
            // hide a completed settle from the caller.
            _paid = true;
            // 收款播报
            try {
                Voice.Prepare();
                Voice.AnnouncePay(payable, payLabel);
            } catch (Exception) {
            }
            // The success message shows the payable, not the amount received; change is listed
            // separately.
            string msg = "结账成功，实收 ¥" + payable.ToString("0.00");
            if (change > Biz.Eps) {
                msg += "\r\n请找零 ¥" + change.ToString("0.00");
            }
            // Points earned come from the last preview, not from the pay reply.
            double earned = Num(_calc["earnPoints"]);
            if (earned > 0) {
                msg += "\r\n本次获得积分 " + earned.ToString("0.##");
            }
            msg += "\r\n\r\n小票已送打印队列。";
            UiKit.Info(this, msg, "结账完成");
            // Setting DialogResult and closing ends ShowDialog, after which Show returns _paid.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The joined label is what OnSettled passes to the voice announcement.
        /// </summary>
        private static string PayLabel(JArray payments) {
            string s = "";
            foreach (JToken t in payments) {
                // The methods are joined with "+" in the order submitted, such as "cash+balance".
                s = s.Length == 0 ? (string)t["method"] : s + "+" + (string)t["method"];
            }
            return s;
        }

        private static void AddPay(JArray arr, string method, double amount, string refNo = null) {
            // Zero, negative or unreadable amounts are dropped, so empty boxes add no payment
            // lines.
            if (amount <= 0) {
                return;
            }
            // Amounts are rounded to cents here, while the sums checked before are built from the
            // unrounded values.
            JObject o = new JObject { ["method"] = method, ["amount"] = Math.Round(amount, 2) };
            // refNo is attached only for a non-empty reference, such as a scan order id.
            if (!string.IsNullOrEmpty(refNo)) {
                o["refNo"] = refNo;
            }
            arr.Add(o);
        }

        /// <summary>
        /// Posts the existing order number; the button is hidden in direct mode, so the empty
        /// number of a cart is not sent from the UI.
        /// </summary>
        private void Reprint() {
            try {
                ApiResult r = _api.Post("/api/checkout/reprint", new JObject { ["orderNo"] = _orderNo });
                if (!r.Ok) {
                    UiKit.Error(this, r.Message, "错误");
                    return;
                }
                UiKit.Info(this, "已预打小票", "提示");
            } catch (ApiClientException ex) {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// Null, missing or unparsable values all count as 0, so a partial server reply shows zeros
        /// instead of failing.
        /// </summary>
        private static double Num(JToken t) {
            if (t == null || t.Type == JTokenType.Null) {
                return 0;
            }
            double v;
            // The token's string form is parsed, so JSON numbers and numeric strings both work,
            // while other text gives 0.
            return double.TryParse(t.ToString(), out v) ? v : 0;
        }

        /// <summary>
        /// The text is parsed with the current culture; blank or unparsable input counts as 0.
        /// </summary>
        private static double Num(string s) {
            if (string.IsNullOrWhiteSpace(s)) {
                return 0;
            }
            double v;
            // Surrounding spaces are trimmed before parsing, so " 12 " reads as 12.
            return double.TryParse(s.Trim(), out v) ? v : 0;
        }

        /// <summary>抹零下拉项：ToString 给界面看，Key 提交后端。</summary>
        private sealed class RoundItem {
            /// <summary>
            /// The value sent as roundMode; ToString supplies the caption the combo box displays.
            /// </summary>
            public readonly string Key;
            private readonly string _text;

            public RoundItem(string key, string text) {
                Key = key;
                _text = text;
            }

            public override string ToString() {
                return _text;
            }
        }

        /// <summary>收款方式：name 和账面/支付方式列表一样，输入框随行而定</summary>
        private sealed class PayEntry {
            /// <summary>
            /// Both the caption beside the box and the method name sent in payments.
            /// </summary>
            public readonly string Name;
            public readonly TextBox Box;

            public PayEntry(string name, TextBox box) {
                Name = name;
                Box = box;
            }
        }

        /// <summary>测试用：已开单订单的结账弹窗。</summary>
        internal static CheckoutDialog ForTest(ApiClient api, Session session) {
            // The dialog is not shown, so Load, the method fetch and the first preview run only if
            // a test calls them.
            return new CheckoutDialog(api, session, "TEST0001", "测试桌", null);
        }

        /// <summary>测试用：经 direct-pay 的未下单结账。</summary>
        internal static CheckoutDialog ForTestDirect(ApiClient api, Session session, JObject directBody) {
            // An empty order number with a body that contains items selects direct mode.
            return new CheckoutDialog(api, session, "", "测试桌", directBody);
        }

        /// <summary>
        /// Exposes the body exactly as previews and settles build it, before roundMode or payments
        /// are added.
        /// </summary>
        internal JObject PayBodyForTest() {
            return PayBody();
        }

        internal string SubTitleForTest() {
            return _sub.Text;
        }

        /// <summary>
        /// Reflects the permission and direct-mode rule applied in BuildRight.
        /// </summary>
        internal bool ReprintVisibleForTest() {
            return _reprintBtn != null && _reprintBtn.Visible;
        }

        /// <summary>按这份列表排收款卡（当作已配好扫码收款）</summary>
        internal void SetPayMethodsForTest(params string[] names) {
            SetScanPayForTest(true, names);
        }

        /// <summary>
        /// Sets the scan flag directly instead of asking the server, then lays out the boxes for
        /// the given names.
        /// </summary>
        internal void SetScanPayForTest(bool scanReady, params string[] names) {
            _scanReady = scanReady;
            LayoutPayMethods(names);
        }

        internal void CashFullForTest(double payable) {
            // This replaces the preview with one holding only "payable", so other money fields
            // read as 0.
            _calc = new JObject { ["payable"] = payable };
            CashFull();
        }

        /// <summary>
        /// Null means no box for that method exists in the current layout.
        /// </summary>
        internal string BoxTextForTest(string name) {
            TextBox box = BoxOf(name);
            return box == null ? null : box.Text;
        }

        internal string MemberInfoForTest() {
            return _memberInfo.Text;
        }

        internal bool MemberLoadedForTest() {
            return _memberLoaded;
        }

        internal string PhoneForTest() {
            return _phone.Text;
        }

        /// <summary>按按钮文字找本单类型切换钮（如「外带」）。</summary>
        internal Button TypeButtonForTest(string text) {
            // Matches the button caption, not the order-type key.
            foreach (KeyValuePair<string, Button> kv in _typeBtns) {
                if (kv.Value.Text == text) {
                    return kv.Value;
                }
            }
            return null;
        }

        /// <summary>切换钮之外不应再有订单类型下拉。</summary>
        internal int TypeComboCountForTest() {
            int n = 0;
            CountTypeCombo(this, ref n);
            return n;
        }

        /// <summary>
        /// Any combo box anywhere in the tree that lists dine-in or takeout counts once.
        /// </summary>
        private static void CountTypeCombo(Control root, ref int n) {
            foreach (Control c in root.Controls) {
                ComboBox cb = c as ComboBox;
                if (cb != null) {
                    foreach (object o in cb.Items) {
                        string t = o.ToString() ?? "";
                        if (t.IndexOf("堂食", StringComparison.Ordinal) >= 0
                            || t.IndexOf("外带", StringComparison.Ordinal) >= 0) {
                            n++;
                            break;
                        }
                    }
                }
                // Recursion goes into every child, so combo boxes nested at any depth are counted.
                CountTypeCombo(c, ref n);
            }
        }

        internal string OrderTypeForTest() {
            return _orderType;
        }

        /// <summary>
        /// Takes the same path as a click, including the save request unless the dialog is in
        /// direct mode.
        /// </summary>
        internal void SelectOrderTypeForTest(string key) {
            SelectOrderType(key);
        }

        /// <summary>按给定屏幕尺寸重排：与构造里取用的屏幕一致</summary>
        internal void LayoutForTest(int screenW, int screenH) {
            ClientSize = FitToScreen(900, 700, new Size(screenW, screenH));
            // PerformLayout applies docking at once so bounds can be checked right after resizing.
            PerformLayout();
        }

        /// <summary>底部按钮条。</summary>
        internal Panel FootForTest() {
            return _foot;
        }

        internal bool FootDockedForTest() {
            return _foot != null && _foot.Dock == DockStyle.Bottom;
        }

        /// <summary>整个按钮可见可点：落在底部按钮条里，而不只有中心点在窗内。</summary>
        internal bool ButtonInViewForTest(string text) {
            // Only the foot bar is searched, so buttons elsewhere in the form are never found.
            Button b = FindButton(_foot, text);
            if (b == null) {
                return false;
            }
            Rectangle r = BoundsIn(b, this);
            // The whole button must fit inside the client area, not just its center point.
            return r.Left >= 0 && r.Top >= 0 && r.Right <= ClientSize.Width && r.Bottom <= ClientSize.Height;
        }

        internal bool HasTextForTest(string text) {
            return HasText(this, text);
        }

        /// <summary>按卡片标题找那张卡片（如「会员与优惠」）。找不到返回 null。</summary>
        internal Panel CardForTest(string title) {
            foreach (Control c in Controls) {
                Panel p = CardIn(c, title);
                if (p != null) {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// A panel counts as the card when one of its direct child labels has the title; the search
        /// is depth-first, so an outer panel wins over the panels inside it.
        /// </summary>
        private static Panel CardIn(Control root, string title) {
            Panel p = root as Panel;
            if (p != null) {
                foreach (object o in p.Controls) {
                    Label l = o as Label;
                    if (l != null && l.Text == title) {
                        return p;
                    }
                }
            }
            foreach (object o in root.Controls) {
                Panel hit = CardIn((Control)o, title);
                if (hit != null) {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that checks the root itself first; a null root, such as a foot not
        /// yet built, gives null.
        /// </summary>
        private static Button FindButton(Control root, string text) {
            if (root == null) {
                return null;
            }
            Button b = root as Button;
            if (b != null && b.Text == text) {
                return b;
            }
            foreach (object o in root.Controls) {
                Button hit = FindButton((Control)o, text);
                if (hit != null) {
                    return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Substring match on the text of any descendant, not on the root's own text.
        /// </summary>
        private static bool HasText(Control root, string text) {
            foreach (Control c in root.Controls) {
                if ((c.Text ?? "").IndexOf(text, StringComparison.Ordinal) >= 0) {
                    return true;
                }
                if (HasText(c, text)) {
                    return true;
                }
            }
            return false;
        }

        private static Rectangle BoundsIn(Control child, Control root) {
            int x = 0, y = 0;
            // Offsets are added up the parent chain until the form is reached.
            for (Control c = child; c != null && c != root; c = c.Parent) {
                x += c.Left;
                y += c.Top;
            }
            // If the root is not an ancestor, the loop runs to the top-level control and the
            // offsets are relative to that control.
            return new Rectangle(x, y, child.Width, child.Height);
        }
    }
}
