/*
 * Builds the system-settings page shell: a top bar with save, refresh and a status line, a left
 * column of section buttons, and a right area that stacks one scrolling panel per section. AddPage
 * fills three parallel lists in step, and SelectTab uses a shared index into them to show one
 * panel and restyle the buttons. The hardware section places its four cards in one or two columns
 * depending on the page width, and re-runs that layout on resize and whenever its tab is selected.
 * The fields hold the controls and flags that the other parts of this partial class load, save and
 * read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 系统设置：营业业态与收银参数、硬件打印接入、小票版式、支付对接、
    /// 员工权限、数据运维与关于升级。
    /// </summary>
    public sealed partial class SettingsPage : PageBase
    {
        /// <summary>
        /// _body holds the navigation column and the page area; _pages stacks every section panel
        /// in the same place and shows only the selected one.
        /// </summary>
        private readonly Panel _body = new Panel();
        private readonly Panel _nav = new Panel();
        private readonly Panel _pages = new Panel();
        /// <summary>
        /// These three lists run in parallel: entry i in _tabPages, _tabNames and _tabBtns is the
        /// same section. AddPage appends to all three together, in the order BuildBody calls it.
        /// </summary>
        private readonly List<Panel> _tabPages = new List<Panel>();
        private readonly List<string> _tabNames = new List<string>();
        private readonly List<Button> _tabBtns = new List<Button>();
        /// <summary>
        /// -1 means no section is selected yet. SelectTab sets it, and the hover handlers compare
        /// against it so the selected button keeps its highlight colour.
        /// </summary>
        private int _tabIndex = -1;
        private Panel _bar;
        /// <summary>
        /// These combo boxes are created at the origin and moved into place by the card builders
        /// below.
        /// </summary>
        private readonly ComboBox _mode = PageKit.Combo(0, 0, 180);
        private readonly ComboBox _round = PageKit.Combo(0, 0, 180);
        private readonly ComboBox _channel = PageKit.Combo(0, 0, 168);
        private readonly Label _channelHint = new Label();
        /// <summary>
        /// While this flag is true, the upgrade-channel SelectedIndexChanged handler skips
        /// SwitchChannel, so changing the selection from code does not start a switch.
        /// </summary>
        private bool _channelLoading;
        private readonly CheckBox _autoOrder = new CheckBox();
        private readonly CheckBox _autoCheckout = new CheckBox();
        private readonly TextBox _pointsRate = UiKit.Input(UiKit.Dpi(90), "");
        private readonly TextBox _commission = UiKit.Input(UiKit.Dpi(90), "");
        private readonly TextBox _wait = UiKit.Input(UiKit.Dpi(90), "");
        private readonly Button _save = UiKit.PrimaryButton("保存设置", UiKit.Dpi(96), UiKit.Dpi(30), null);
        private readonly Label _termInfo = new Label();
        private Panel _terminalCard;
        private readonly Label _aboutInfo = new Label();
        private readonly Label _upgradeInfo = new Label();
        private readonly Button _checkUpgrade = UiKit.PrimaryButton("检测升级", UiKit.Dpi(104), UiKit.Dpi(32), null);
        private readonly Label _status = new Label();

        // 打印机：接单规则分单 / 对接检测
        private Panel _kpCard;
        private DataGridView _kpCatGrid;
        private DataGridView _kpDishGrid;
        private DataGridViewComboBoxColumn _kpCatPrinterCol;
        private DataGridViewComboBoxColumn _kpDishPrinterCol;
        private ComboBox _kpFilter;
        private JArray _kpCatRows = new JArray();
        private JArray _kpKitchenPrinters = new JArray();
        private readonly Dictionary<long, long> _kpCatPrinter = new Dictionary<long, long>();
        private bool _kpFilling;
        private const string KpDefaultPrinter = "默认（按分单规则）";
        private const string KpMissingPrinter = "打印机已删除（请重选）";
        /// <summary>
        /// Unscaled minimum page width for the two-column hardware layout. The left column starts
        /// at 12 and the right at 764, and each is 740 wide, so 764 + 740 + a 12 margin gives 1516.
        /// </summary>
        private const int HardwareTwoColMinWidth = 1516;

        // 支付对接
        private readonly ComboBox _payChannel = PageKit.Combo(130, 42, 300);
        private readonly TextBox _lkMch = UiKit.Input(UiKit.Dpi(300), "");
        private readonly TextBox _lkTerm = UiKit.Input(UiKit.Dpi(300), "");
        private readonly TextBox _ybMch = UiKit.Input(UiKit.Dpi(300), "");
        private readonly Label _payState = new Label();
        private readonly TextBox _newPayName = UiKit.Input(UiKit.Dpi(220), "");
        private Panel _payListHost;
        private Panel _payMethodCard;

        // 员工权限
        private ListView _staffList;
        private ListView _roleList;
        private readonly List<CheckBox> _permChecks = new List<CheckBox>();
        private Panel _permPanel;
        private Panel _staffOps;
        private JArray _roles = new JArray();
        private ComboBox _rolePick;
        private JArray _staffRows = new JArray();

        // 小票版式
        private Panel _printCard;
        private readonly ComboBox _receiptChannel = PageKit.Combo(120, 64, 300);
        private readonly TextBox _receiptTarget = UiKit.Input(UiKit.Dpi(300), "");
        private Label _receiptTargetLabel;
        private readonly ComboBox _receiptPaper = PageKit.Combo(120, 124, 140);
        private readonly TextBox _receiptCopies = UiKit.Input(UiKit.Dpi(90), "");
        private readonly Label _receiptState = new Label();
        private long _receiptId;

        // 标签打印（杯贴机）
        private readonly ComboBox _labelChannel = PageKit.Combo(120, 212, 300);
        private readonly TextBox _labelTarget = UiKit.Input(UiKit.Dpi(300), "");
        private Label _labelTargetLabel;
        private readonly ComboBox _labelProto = PageKit.Combo(120, 272, 190);
        private readonly CheckBox _cupSticker = new CheckBox();
        private readonly Label _labelState = new Label();
        private long _labelId;

        // 杯贴版式设计
        private CupDesignerPanel _cupDesigner;
        private bool _cupPosDirty;
        private TrackBar _cupSizeBar;
        private Label _cupSizeCap;
        private Label _cupSizeVal;
        private bool _cupSizeSyncing;
        private Label _cupMmNote;
        private TextBox _cupCustomText;
        private bool _cupCustomSyncing;
        private readonly TextBox _cupW = UiKit.Input(UiKit.Dpi(64), "");
        private readonly TextBox _cupH = UiKit.Input(UiKit.Dpi(64), "");
        private readonly TextBox _cupGap = UiKit.Input(UiKit.Dpi(64), "");
        private readonly CheckBox _cupShowPickup = new CheckBox();
        private readonly CheckBox _cupShowName = new CheckBox();
        private readonly CheckBox _cupShowRemark = new CheckBox();
        private readonly CheckBox _cupShowPrice = new CheckBox();
        private readonly CheckBox _cupShowTime = new CheckBox();
        private readonly CheckBox _cupShowBarcode = new CheckBox();
        private readonly List<CupDesignerPanel.Block> _cupBlocks = new List<CupDesignerPanel.Block>();

        // 后厨打印
        private Panel _kitchenCard;
        private string _kitchenName = "后厨打印机";
        private Panel _kitchenListHost;
        private JArray _kitchenRows = new JArray();
        private readonly List<Panel> _kitchenRowPanels = new List<Panel>();
        private readonly List<Label> _kitchenRowStatus = new List<Label>();
        private long _kitchenId;

        // 热敏厨打通用版式
        private readonly Dictionary<string, CheckBox> _rcChecks = new Dictionary<string, CheckBox>();
        private readonly TextBox _rcShopName = UiKit.Input(UiKit.Dpi(260), "");
        private readonly TextBox _rcAddress = UiKit.Input(UiKit.Dpi(260), "");
        private readonly TextBox _rcPhone = UiKit.Input(UiKit.Dpi(260), "");
        private readonly TextBox _rcFooter = UiKit.Input(UiKit.Dpi(260), "");
        private readonly TextBox _rcColName = UiKit.Input(UiKit.Dpi(56), "");
        private readonly TextBox _rcColQty = UiKit.Input(UiKit.Dpi(56), "");
        private readonly TextBox _rcColPrice = UiKit.Input(UiKit.Dpi(56), "");
        private readonly TextBox _rcColAmount = UiKit.Input(UiKit.Dpi(56), "");
        private readonly Label _rcStatus = new Label();
        private readonly TextBox _rcPreview = new TextBox();
        private string _rcWidth = "80";

        /// <summary>
        /// Declared here with a string payload. Nothing in this part raises it.
        /// </summary>
        public event Action<string> BusinessModeSaved;

        /// <summary>
        /// The filled _body is added before _bar. WinForms docks controls from the back of the
        /// z-order, so the bar's edge is laid out first and the body fills what is left.
        /// </summary>
        public SettingsPage(AppHost host, ApiClient api, Session session) : base(host, api, session)
        {
            BuildBar();
            BuildBody();
            Controls.Add(_body);
            Controls.Add(_bar);
        }

        /// <summary>
        /// Builds the top strip. Its title, save, refresh and status controls sit at fixed
        /// DPI-scaled x offsets, with the status label pushed out to 548.
        /// </summary>
        private void BuildBar()
        {
            _bar = PageKit.Bar(56);
            var title = new Label { Text = "系统设置", AutoSize = false, Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)), Size = new Size(UiKit.Dpi(96), UiKit.Dpi(26)), Font = UiKit.F(12f, FontStyle.Bold), ForeColor = UiKit.TextMain };
            _save.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(13));
            _save.Click += (s, e) => Save();
            // The save button's enabled state is set once, here at construction, from
            // CanSaveAnySection. Nothing in this part updates it afterwards.
            _save.Enabled = CanSaveAnySection();
            var refresh = UiKit.Button("刷新", UiKit.Dpi(70), UiKit.Dpi(30), null);
            refresh.Location = new Point(UiKit.Dpi(218), UiKit.Dpi(13));
            // Refresh reloads the settings and the upgrade-channel state together, so both cards
            // show server values again.
            refresh.Click += (s, e) => { LoadSettings(); LoadUpgradeChannel(); };
            _status.AutoSize = false;
            _status.Location = new Point(UiKit.Dpi(548), UiKit.Dpi(18));
            _status.Size = new Size(UiKit.Dpi(620), UiKit.Dpi(22));
            _status.Font = UiKit.F(9f);
            _status.ForeColor = UiKit.TextSub;
            _bar.Controls.Add(title);
            _bar.Controls.Add(_save);
            _bar.Controls.Add(refresh);
            _bar.Controls.Add(_status);
        }

        // ==================== 页面壳：左侧树状目录 + 右侧分区页 ====================

        private void BuildBody()
        {
            _body.Dock = DockStyle.Fill;
            _body.BackColor = UiKit.Bg;

            _nav.Dock = DockStyle.Left;
            _nav.Width = UiKit.Dpi(176);
            _nav.BackColor = UiKit.CardBg;
            // Draws a one-pixel divider at Width - 1. That keeps the line inside the navigation
            // panel's client area on its right edge.
            _nav.Paint += (s, e) => { using (Pen p = new Pen(UiKit.Divider)) e.Graphics.DrawLine(p, _nav.Width - 1, 0, _nav.Width - 1, _nav.Height); };

            _pages.Dock = DockStyle.Fill;
            _pages.BackColor = UiKit.Bg;

            // As in the constructor, the Fill panel goes in before the Left-docked column so the
            // column claims its width first.
            _body.Controls.Add(_pages);
            _body.Controls.Add(_nav);

            // The order of these calls sets each section's tab index, so index 0 here is the
            // business section that SelectTab(0) opens first. SelectTab also matches the hardware
            // title by text, so that string must stay the same in both places.
            AddPage("营业设置", BuildBusinessPage());
            AddPage("硬件与打印", BuildHardwarePage());
            AddPage("小票版式", BuildReceiptPage());
            AddPage("支付对接", BuildPayPage());
            AddPage("员工权限", BuildStaffPage());
            AddPage("数据与运维", BuildOpsPage());
            AddPage("关于与升级", BuildAboutPage());
            SelectTab(0);
        }

        private Panel BuildBusinessPage()
        {
            Panel p = NewPage();
            p.Controls.Add(BuildModeCard());
            p.Controls.Add(BuildParamCard());
            return p;
        }

        /// <summary>
        /// The hardware cards are positioned by LayoutHardware rather than their initial Card
        /// coordinates. The page is not yet inside _pages here, so the first call sees a new
        /// Panel's small default width and picks one column until a SizeChanged arrives.
        /// </summary>
        private Panel BuildHardwarePage()
        {
            Panel p = NewPage();
            p.Controls.Add(BuildPrintCard());
            p.Controls.Add(BuildKitchenCard());
            p.Controls.Add(BuildKpCard());
            p.Controls.Add(BuildTerminalCard());
            p.SizeChanged += (s, e) => LayoutHardware();
            LayoutHardware();
            return p;
        }

        // 宽屏两列 / 窄窗口一列（打印机 + 对接检测与后厨打印一列，接单规则分单与终端一列）
        private void LayoutHardware()
        {
            // Returns without doing anything if any of the four cards is not built yet, so a
            // resize during construction cannot dereference a null card.
            if (_printCard == null || _kitchenCard == null || _kpCard == null || _terminalCard == null)
            {
                return;
            }
            // The width comes from the page that holds the print card. If it is missing or still
            // zero, a one-column width of 764 scaled is assumed.
            Panel host = _printCard.Parent as Panel;
            int w = host == null ? 0 : host.Width;
            if (w <= 0)
            {
                w = UiKit.Dpi(764);
            }
            int colW = UiKit.Dpi(740);
            int lc = UiKit.Dpi(12);
            int rc = UiKit.Dpi(764);
            // Wide when the host is at least Dpi(1516) pixels. In that case the rule-routing and
            // terminal cards move to the right column at the top.
            bool wide = w >= UiKit.Dpi(HardwareTwoColMinWidth);
            SetCard(_printCard, lc, UiKit.Dpi(12), colW, UiKit.Dpi(700));
            // 对接检测（后厨打印）固定在打印机设置下方，与打印机同列
            SetCard(_kitchenCard, lc, UiKit.Dpi(724), colW, UiKit.Dpi(340));
            if (wide)
            {
                SetCard(_kpCard, rc, UiKit.Dpi(12), colW, UiKit.Dpi(860));
                SetCard(_terminalCard, rc, UiKit.Dpi(884), colW, UiKit.Dpi(190));
            }
            else
            {
                // In one column the cards keep stacking with 12 gaps. The rule card goes at 724 +
                // 340 + 12 = 1076 and the terminal card at 1076 + 860 + 12 = 1948; in two columns
                // the terminal card is at 12 + 860 + 12 = 884.
                SetCard(_kpCard, lc, UiKit.Dpi(1076), colW, UiKit.Dpi(860));
                SetCard(_terminalCard, lc, UiKit.Dpi(1948), colW, UiKit.Dpi(190));
            }
        }

        /// <summary>
        /// Assigns Location and Size only when some bound differs. Repeated layouts from
        /// SizeChanged then leave cards that are already in place untouched.
        /// </summary>
        private static void SetCard(Panel card, int x, int y, int w, int h)
        {
            if (card.Left != x || card.Top != y || card.Width != w || card.Height != h)
            {
                card.Location = new Point(x, y);
                card.Size = new Size(w, h);
            }
        }

        private Panel BuildPayPage()
        {
            Panel p = NewPage();
            p.Controls.Add(BuildPayCard());
            p.Controls.Add(BuildPayMethodCard());
            return p;
        }

        private Panel BuildOpsPage()
        {
            Panel p = NewPage();
            p.Controls.Add(BuildOpsCard());
            return p;
        }

        private Panel BuildAboutPage()
        {
            Panel p = NewPage();
            p.Controls.Add(BuildAboutCard());
            p.Controls.Add(BuildUpgradeCard());
            return p;
        }

        /// <summary>
        /// Each section page starts hidden and fills _pages. AutoScroll lets tall stacks, such as
        /// the one-column hardware layout reaching about 2138 scaled, scroll instead of clipping.
        /// </summary>
        private static Panel NewPage()
        {
            return new Panel { Dock = DockStyle.Fill, BackColor = UiKit.Bg, AutoScroll = true, Visible = false, Padding = new Padding(0) };
        }

        /// <summary>
        /// Adds one navigation button and its page. The button's y is 12 + index * 48 unscaled, so
        /// the fourth section (index 3) sits at 156, and its 40 height leaves an 8 gap before the
        /// next button.
        /// </summary>
        private void AddPage(string title, Panel page)
        {
            int index = _tabNames.Count;
            Button btn = new Button
            {
                Text = title,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(8), UiKit.Dpi(12 + index * 48)),
                Size = new Size(UiKit.Dpi(160), UiKit.Dpi(40)),
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(UiKit.Dpi(12), 0, 0, 0),
                Font = UiKit.F(10.5f),
                BackColor = UiKit.CardBg,
                ForeColor = UiKit.TextMain,
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            // Each tab's lambdas use their own copy of the index, so clicks and hover checks refer
            // to this button's section.
            int captured = index;
            btn.Click += (s, e) => SelectTab(captured);
            // Hover colouring only applies to buttons that are not selected, so moving over or off
            // the active tab never overwrites its Primary colour.
            btn.MouseEnter += (s, e) => { if (_tabIndex != captured) btn.BackColor = UiKit.PrimaryLight; };
            btn.MouseLeave += (s, e) => { if (_tabIndex != captured) btn.BackColor = UiKit.CardBg; };
            _nav.Controls.Add(btn);
            _pages.Controls.Add(page);
            _tabBtns.Add(btn);
            _tabNames.Add(title);
            _tabPages.Add(page);
        }

        /// <summary>
        /// Indexes outside the list are ignored. Otherwise every page is hidden except the chosen
        /// one, and every button is restyled, so exactly one button shows as active.
        /// </summary>
        private void SelectTab(int index)
        {
            if (index < 0 || index >= _tabPages.Count)
            {
                return;
            }
            _tabIndex = index;
            for (int i = 0; i < _tabPages.Count; i++)
            {
                bool on = i == index;
                _tabPages[i].Visible = on;
                _tabBtns[i].BackColor = on ? UiKit.Primary : UiKit.CardBg;
                _tabBtns[i].ForeColor = on ? Color.White : UiKit.TextMain;
                _tabBtns[i].Font = on ? UiKit.F(10.5f, FontStyle.Bold) : UiKit.F(10.5f);
            }
            _tabPages[index].BringToFront();
            // The hardware page is relaid out whenever it is shown, because the width may have
            // changed while it was hidden.
            if (_tabNames[index] == "硬件与打印")
            {
                LayoutHardware();
            }
        }

        // ==================== 营业设置 ====================

        private Panel BuildModeCard()
        {
            Panel card = Card(12, 12, 740, 104, "主营业态");
            card.Controls.Add(FieldLabel("主营业态", 16, 46, 100));
            // Items are appended in ModeTexts order, so the combo's selected index is the position
            // in that sequence.
            foreach (string t in ModeTexts)
            {
                _mode.Items.Add(t);
            }
            _mode.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(42));
            card.Controls.Add(_mode);
            return card;
        }

        private Panel BuildParamCard()
        {
            Panel card = Card(12, 128, 740, 308, "收银与出餐参数");
            card.Controls.Add(FieldLabel("抹零方式", 16, 46, 100));
            // Items follow RoundTexts order in the same way, so a selected index maps to that
            // list's position.
            foreach (string t in RoundTexts)
            {
                _round.Items.Add(t);
            }
            _round.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(42));
            card.Controls.Add(_round);
            _autoOrder.Text = "下单后自动打后厨单（关掉改为手动去后厨看板补打）";
            _autoOrder.AutoSize = true;
            _autoOrder.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(84));
            UiKit.StyleCheck(_autoOrder);
            card.Controls.Add(_autoOrder);
            _autoCheckout.Text = "结账后自动打小票";
            _autoCheckout.AutoSize = true;
            _autoCheckout.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(114));
            UiKit.StyleCheck(_autoCheckout);
            card.Controls.Add(_autoCheckout);
            card.Controls.Add(FieldLabel("积分抵现", 16, 152, 100));
            _pointsRate.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(148));
            card.Controls.Add(_pointsRate);
            card.Controls.Add(FieldLabel("员工提成 %", 16, 192, 100));
            _commission.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(188));
            card.Controls.Add(_commission);
            card.Controls.Add(FieldLabel("催菜提醒", 16, 232, 100));
            _wait.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(228));
            card.Controls.Add(_wait);
            return card;
        }

        // ==================== 数据运维 ====================

        private Panel BuildOpsCard()
        {
            Panel c = Card(12, 12, 740, 184, "数据运维（高风险）");
            // One permission enables the four data buttons (backup, demo data, clean, reset). The
            // preset and table-code buttons each check their own permission, and all these states
            // are read once when the card is built.
            bool canBackup = _session.HasPermission("BACK_SETTING_BACKUP");
            Button snap = UiKit.QuickButton("立即备份", UiKit.Dpi(110), UiKit.Dpi(32), null);
            snap.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(100));
            snap.Enabled = canBackup;
            snap.Click += (s, e) => Snapshot();
            c.Controls.Add(snap);
            Button demo = UiKit.Button("加载演示数据", UiKit.Dpi(120), UiKit.Dpi(32), null);
            demo.Location = new Point(UiKit.Dpi(136), UiKit.Dpi(100));
            demo.Enabled = canBackup;
            // Each risky operation goes through RunDataOp with its endpoint, a per-operation tag,
            // a title, a confirmation text and a result callback. The reset button passes null as
            // the callback, so no statistics handler is supplied for it.
            demo.Click += (s, e) => RunDataOp("/api/data/load-demo", "before-demo", "加载演示数据", "将清空现有业务数据并生成近 10 天演示流水，确定继续？", ShowDemoStats);
            c.Controls.Add(demo);
            Button clean = UiKit.DangerOutlineButton("清理营业数据", UiKit.Dpi(120), UiKit.Dpi(32), null);
            clean.Location = new Point(UiKit.Dpi(266), UiKit.Dpi(100));
            clean.Enabled = canBackup;
            clean.Click += (s, e) => RunDataOp("/api/data/clean-business", "before-clean", "清理营业数据", "将清空订单/支付/班次等营业流水（档案保留），确定继续？", ShowCleanStats);
            c.Controls.Add(clean);
            Button reset = UiKit.DangerButton("全部清空", UiKit.Dpi(110), UiKit.Dpi(32), null);
            reset.Location = new Point(UiKit.Dpi(396), UiKit.Dpi(100));
            reset.Enabled = canBackup;
            reset.Click += (s, e) => RunDataOp("/api/data/reset-all", "before-reset", "全部清空", "将删除全部业务数据恢复刚安装状态（账号恢复默认密码），确定继续？", null);
            c.Controls.Add(reset);
            Button preset = UiKit.Button("按业态铺基础档案（试用）", UiKit.Dpi(196), UiKit.Dpi(28), null);
            preset.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(146));
            preset.Enabled = _session.HasPermission("BACK_SETTING_MODE");
            preset.Click += (s, e) => Preset();
            c.Controls.Add(preset);
            Button qr = UiKit.Button("桌码出图", UiKit.Dpi(110), UiKit.Dpi(28), null);
            qr.Location = new Point(UiKit.Dpi(222), UiKit.Dpi(146));
            qr.Enabled = _session.HasPermission("BACK_TABLE");
            qr.Click += (s, e) => PrintTableQr();
            c.Controls.Add(qr);
            return c;
        }

        private Panel BuildTerminalCard()
        {
            // The initial Card position is only a placeholder. Keeping the reference in
            // _terminalCard lets LayoutHardware move the card between columns.
            Panel card = Card(12, 1096, 740, 190, "终端与联机");
            _terminalCard = card;
            _termInfo.AutoSize = false;
            _termInfo.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(44));
            _termInfo.Size = new Size(UiKit.Dpi(700), UiKit.Dpi(132));
            _termInfo.Font = UiKit.F(9f);
            _termInfo.ForeColor = UiKit.TextSub;
            card.Controls.Add(_termInfo);
            return card;
        }

        // ==================== 关于与升级 ====================

        private Panel BuildAboutCard()
        {
            Panel c = Card(12, 12, 740, 310, "关于本机");
            _aboutInfo.AutoSize = false;
            _aboutInfo.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(44));
            _aboutInfo.Size = new Size(UiKit.Dpi(700), UiKit.Dpi(130));
            _aboutInfo.Font = UiKit.F(9f);
            _aboutInfo.ForeColor = UiKit.TextSub;
            c.Controls.Add(_aboutInfo);
            Button dir = UiKit.Button("打开数据目录", UiKit.Dpi(120), UiKit.Dpi(32), null);
            dir.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(182));
            dir.Click += (s, e) => OpenDir();
            c.Controls.Add(dir);
            Button code = UiKit.Button("复制机器码", UiKit.Dpi(110), UiKit.Dpi(32), null);
            code.Location = new Point(UiKit.Dpi(146), UiKit.Dpi(182));
            code.Click += (s, e) => CopyMachineCode();
            c.Controls.Add(code);
            return c;
        }

        private Panel BuildUpgradeCard()
        {
            Panel card = Card(12, 342, 740, 214, "软件升级");
            _upgradeInfo.AutoSize = false;
            _upgradeInfo.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(40));
            _upgradeInfo.Size = new Size(UiKit.Dpi(700), UiKit.Dpi(44));
            _upgradeInfo.Font = UiKit.F(9f);
            _upgradeInfo.ForeColor = UiKit.TextSub;
            // Combines the version text written here with the code from WinVersion.Code.
            _upgradeInfo.Text = "当前版本 v2.4.64（版本号 " + WinVersion.Code + "）";
            card.Controls.Add(_upgradeInfo);
            card.Controls.Add(FieldLabel("升级通道", 16, 92, 84));
            foreach (string t in ChannelTexts)
            {
                _channel.Items.Add(t);
            }
            _channel.Location = new Point(UiKit.Dpi(104), UiKit.Dpi(88));
            // Without BACK_SETTING_CHANNEL the combo is disabled, so the user cannot start a
            // channel switch from this card.
            _channel.Enabled = _session.HasPermission("BACK_SETTING_CHANNEL");
            // A user change calls SwitchChannel immediately. Loading code must set _channelLoading
            // around its own selection changes, or each load would also trigger a switch.
            _channel.SelectedIndexChanged += (s, e) => { if (!_channelLoading) SwitchChannel(); };
            card.Controls.Add(_channel);
            _channelHint.AutoSize = false;
            _channelHint.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(120));
            _channelHint.Size = new Size(UiKit.Dpi(700), UiKit.Dpi(20));
            _channelHint.Font = UiKit.F(9f);
            _channelHint.ForeColor = UiKit.Danger;
            // The hint starts hidden, and nothing in this part shows it.
            _channelHint.Visible = false;
            card.Controls.Add(_channelHint);
            _checkUpgrade.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(150));
            _checkUpgrade.Click += (s, e) => CheckUpgrade();
            card.Controls.Add(_checkUpgrade);
            return card;
        }
    }
}
