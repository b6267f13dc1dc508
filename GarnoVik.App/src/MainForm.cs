/*
 * Runs the restaurant workstation shell: a borderless window filling the primary screen's working
 * area, with a top status bar, a left navigation panel and a content area. The content area holds
 * one page per navigation key, built when first needed. The constructor builds the side panel, top
 * bar, body and permission-filtered nav in that order. On Load it reads shop, business mode and
 * license from the API, then shows the first permitted page. Timers refresh the clock and pending
 * table calls, run a background upgrade check, and slide the side panel when the mouse reaches the
 * left edge. ShowPage asks the outgoing page to save before hiding it. Theme and business-mode
 * changes dispose pages so they are rebuilt the next time they are shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 主工作台shell。左侧滑出窄导航（按角色权限自动显示）<br/>
    /// + 右内容区内嵌页面。每个页面保留一份，<br/>
    /// 切换时只隐藏/显示（切走前 OnHidePage 先存）。
    /// </summary>
    public sealed class MainForm : BrandForm
    {
        /// <summary>
        /// Supplies the data directory, mode badge, service address and machine code used by pages,
        /// the call screen and the about box.
        /// </summary>
        private readonly AppHost _host;
        private readonly ApiClient _api;
        private readonly Session _session;
        /// <summary>
        /// Unscaled panel width; OpenSide passes it through UiKit.Dpi for both the slide target and
        /// the content offset.
        /// </summary>
        private const int SideWidth = 208;
        private bool _sideOpen;                              // 逻辑打开（鼠标靠近即真）
        private bool _sidePinned;                            // 点 ≡ 主动固定时为真
        private int _sideGap;                                // 主区左偏移
        /// <summary>
        /// Width the slide animation moves _side toward: the scaled SideWidth while opening, 0
        /// while closing.
        /// </summary>
        private int _sideTarget;

        private readonly Panel _side = new Panel();
        private readonly Panel _sideList = new Panel();
        private readonly Panel _main = new Panel();
        private readonly Panel _top = new Panel();
        private readonly Panel _content = new Panel();
        private readonly Timer _sideWatch = new Timer { Interval = 120 };  // 鼠标靠近左缘滑出
        private readonly Timer _sideSlide = new Timer { Interval = 15 };   // 侧栏滑动动画
        /// <summary>
        /// Counts consecutive 120 ms watcher ticks with the cursor away from an open, unpinned
        /// panel; the fifth tick reaches the 600 ms close threshold.
        /// </summary>
        private int _sideLeaveTicks;
        // 顶栏
        private readonly Button _menuBtn = new Button();
        private readonly Label _bizTag = new Label();
        private readonly Label _brand = new Label();
        private readonly Label _brandSub = new Label();
        private readonly Label _brandVer = new Label();
        private readonly Label _pageTitle = new Label();
        private readonly Label _shopTag = new Label();
        private readonly Label _modeTag = new Label();
        private readonly Label _licenseTag = new Label();
        private readonly Label _clock = new Label();
        private readonly Label _verTag = new Label();
        private readonly Label _callTag = new Label();
        private readonly ThemeIconButton _themeBtn = new ThemeIconButton(ThemeIconButton.Kind.Theme);
        private readonly ThemeIconButton _gearBtn = new ThemeIconButton(ThemeIconButton.Kind.Gear);
        /// <summary>
        /// One minute between background upgrade rechecks.
        /// </summary>
        internal const int UpgradeRecheckMs = 60_000;
        internal const string UpgradeBadgeText = "NEW";
        /// <summary>
        /// Overlay drawn at the gear's upper-right corner while an update is known; clicking it
        /// runs the interactive upgrade check.
        /// </summary>
        private readonly NewBadgeControl _gearBadge = new NewBadgeControl();
        private readonly WindowCapButton _capMin = new WindowCapButton(false);
        private readonly WindowCapButton _capClose = new WindowCapButton(true);
        private readonly Timer _timer = new Timer { Interval = 20000 };    // 状态栏 + 呼叫轮询
        private readonly Timer _upgradeTimer = new Timer { Interval = UpgradeRecheckMs };
        /// <summary>
        /// Last known upgrade result, reused when a background check throws so the badge does not
        /// flicker off on a network failure.
        /// </summary>
        private bool _hasUpdate;
        private string _upgradeLatest = "";
        /// <summary>
        /// Set while a background check is in flight so timer ticks do not overlap; only
        /// ApplyUpgradeBadge clears it, on the UI thread.
        /// </summary>
        private bool _upgradeBusy;

        /// <summary>
        /// Pages built so far, keyed by nav key. Each key has one live instance whose state
        /// survives switching until DropPage or ToggleTheme disposes it.
        /// </summary>
        private readonly Dictionary<string, PageBase> _pages = new Dictionary<string, PageBase>();
        /// <summary>
        /// Nav buttons by key, refilled by BuildNav and used to repaint the active highlight.
        /// </summary>
        private readonly Dictionary<string, Button> _navBtns = new Dictionary<string, Button>();
        /// <summary>
        /// Key of the visible page; empty before the first page is shown and after the current page
        /// has been dropped.
        /// </summary>
        private string _current = "";
        private string _shopName = "";
        private CallScreenForm _callScreen;   // 外接/副屏叫号大屏（仅显示，可独立于主窗口）
        private int _lastCallId = -1;  // 上次看到的最大呼叫 id，用于检测新呼叫提示（-1 表示尚无基线）

        /// <summary>
        /// With no border, the top bar's own minimize and close buttons act as the caption
        /// controls.
        /// </summary>
        public MainForm(AppHost host, ApiClient api, Session session)
        {
            _host = host; _api = api; _session = session;
            Text = "云帆餐饮管理系统";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.WorkingArea;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            DoubleBuffered = true;
            // BuildBody adds _top and _side to the form, so it needs both built first. BuildNav
            // fills _sideList, which BuildSide has already docked into the panel.
            BuildSide();
            BuildTop();
            BuildBody();
            BuildNav();
            InitSideAuto();
            // API work waits for Load. LoadShop runs before ShowPage so the business mode is
            // settled when FirstPageKey chooses between the tables and pos entry pages.
            Load += (s, e) => {
                // A failure to theme the native title bar is ignored.
                try { UiKit.DarkTitleBar(this); } catch (Exception) { }
                LoadShop();
                LoadLicense();
                RefreshClock();
                ShowPage(FirstPageKey());
                RefreshCalls();
                // Queued with BeginInvoke so the first upgrade check starts after this Load
                // handler returns.
                BeginInvoke(new Action(CheckUpgradeSilently));
            };
            FormClosing += OnClosing;
            // Every 20 s the clock text and the pending-call badge are refreshed; both also run
            // once in Load.
            _timer.Tick += (s, e) => { RefreshClock(); RefreshCalls(); };
            _timer.Start();
            // Runs a background upgrade check every minute; CheckUpgradeSilently returns at once
            // if the previous check has not finished.
            _upgradeTimer.Tick += (s, e) => CheckUpgradeSilently();
            _upgradeTimer.Start();
        }

        // ---------------------------------------------------------------- 侧栏
        private void BuildSide()
        {
            // The panel starts hidden at zero width. OpenSide makes it visible and the slide timer
            // grows it.
            _side.Visible = false;
            _side.Width = 0;
            _side.BackColor = UiKit.SideBg;
            // 右边一条竖线与浅底分隔，界面比"缝死"的桌面菜单高一个层次
            _side.Paint += (s, e) =>
            {
                using (var pen = new Pen(UiKit.Divider))
                    e.Graphics.DrawLine(pen, _side.Width - 1, 0, _side.Width - 1, _side.Height);
            };

            // Brand block at the top of the panel: shop name, edition line and version.
            var brandBox = new Panel { Dock = DockStyle.Top, Height = UiKit.Dpi(104), BackColor = UiKit.SideBg };
            _brand.Text = "云帆餐饮";
            _brand.Font = UiKit.F(14, FontStyle.Bold);
            _brand.ForeColor = UiKit.SideBrandText;
            _brand.AutoSize = false;
            _brand.Location = new Point(UiKit.Dpi(18), UiKit.Dpi(20));
            _brand.Size = new Size(UiKit.Dpi(176), UiKit.Dpi(24));
            _brandSub.Text = "本地部署 · 餐饮版";
            _brandSub.Font = UiKit.F(8.5f);
            _brandSub.ForeColor = UiKit.SideBrandDim;
            _brandSub.AutoSize = false;
            _brandSub.Location = new Point(UiKit.Dpi(18), UiKit.Dpi(46));
            _brandSub.Size = new Size(UiKit.Dpi(176), UiKit.Dpi(20));
            _brandVer.Text = "v" + AppVersion();
            _brandVer.Font = UiKit.F(8f);
            _brandVer.ForeColor = UiKit.SideBrandDim;
            _brandVer.AutoSize = false;
            _brandVer.Location = new Point(UiKit.Dpi(18), UiKit.Dpi(68));
            _brandVer.Size = new Size(UiKit.Dpi(176), UiKit.Dpi(18));
            brandBox.Controls.Add(_brand);
            brandBox.Controls.Add(_brandSub);
            brandBox.Controls.Add(_brandVer);

            _sideList.Dock = DockStyle.Fill;
            _sideList.BackColor = UiKit.SideBg;
            _sideList.AutoScroll = true;

            // User line at the bottom of the panel, showing account and role from the session.
            var userBox = new Panel { Dock = DockStyle.Bottom, Height = UiKit.Dpi(54), BackColor = UiKit.SideBg };
            var me = new Label
            {
                Text = _session.Username + " · " + _session.Role,
                Font = UiKit.F(8.5f),
                ForeColor = UiKit.SideBrandDim,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(UiKit.Dpi(18), 0, 0, 0)
            };
            userBox.Controls.Add(me);

            // Docked controls are laid out from the last added to the first. brandBox (Top) and
            // userBox (Bottom) therefore claim their edges before _sideList fills what remains.
            _side.Controls.Add(_sideList);
            _side.Controls.Add(userBox);
            _side.Controls.Add(brandBox);
        }

        // ---------------------------------------------------------------- 顶栏
        private void BuildTop()
        {
            _top.Dock = DockStyle.Top;
            _top.Height = UiKit.Dpi(56);
            _top.BackColor = UiKit.CardBg;
            _top.Paint += (s, e) =>
            {
                using (var pen = new Pen(UiKit.Divider))
                    e.Graphics.DrawLine(pen, 0, _top.Height - 1, _top.Width, _top.Height - 1);
            };
            _pageTitle.Text = "";
            _pageTitle.Font = UiKit.FontPageTitle;
            _pageTitle.ForeColor = UiKit.TextMain;
            _pageTitle.AutoSize = false;
            // Starts at x 56 to clear the ≡ button, which sits at x 10 and is 36 wide.
            _pageTitle.Location = new Point(UiKit.Dpi(56), UiKit.Dpi(16));
            _pageTitle.Size = new Size(UiKit.Dpi(220), UiKit.Dpi(26));

            _menuBtn.Text = "≡";
            _menuBtn.Font = UiKit.F(15, FontStyle.Bold);
            _menuBtn.FlatStyle = FlatStyle.Flat;
            _menuBtn.FlatAppearance.BorderSize = 0;
            _menuBtn.BackColor = UiKit.CardBg;
            _menuBtn.ForeColor = UiKit.TextMain;
            _menuBtn.Cursor = Cursors.Hand;
            _menuBtn.TabStop = false;
            _menuBtn.Size = new Size(UiKit.Dpi(36), UiKit.Dpi(36));
            _menuBtn.Location = new Point(UiKit.Dpi(10), UiKit.Dpi(10));
            // The ≡ button pins the panel open, unlike the edge hover, which opens it unpinned.
            _menuBtn.Click += (s, e) => ToggleSide();
            _top.Controls.Add(_menuBtn);

            _bizTag.Text = "";
            _bizTag.Font = UiKit.F(9.5f, FontStyle.Bold);
            _bizTag.ForeColor = UiKit.Primary;
            _bizTag.AutoSize = true;
            _bizTag.Visible = false;   // 未定运营模式前不显示，避免"正餐"误导
            _callTag.Text = "";
            _callTag.Font = UiKit.F(9, FontStyle.Bold);
            _callTag.ForeColor = Color.White;
            _callTag.BackColor = UiKit.Danger;
            _callTag.AutoSize = false;
            _callTag.TextAlign = ContentAlignment.MiddleCenter;
            _callTag.Size = new Size(UiKit.Dpi(96), UiKit.Dpi(24));
            _callTag.Visible = false;
            _callTag.Cursor = Cursors.Hand;
            // Jumps to the table map. EnsurePage builds a "tables" page on request even in counter
            // mode, where that key has no nav button.
            _callTag.Click += (s, e) => ShowPage("tables");
            _shopTag.Text = "";
            _shopTag.Font = UiKit.F(9);
            _shopTag.ForeColor = UiKit.TextSub;
            _shopTag.AutoSize = true;
            _modeTag.Text = "";
            _modeTag.Font = UiKit.F(9);
            _modeTag.ForeColor = UiKit.TextSub;
            _modeTag.AutoSize = true;
            _licenseTag.Text = "";
            _licenseTag.Font = UiKit.F(9);
            _licenseTag.ForeColor = UiKit.TextSub;
            _licenseTag.AutoSize = true;
            _licenseTag.Cursor = Cursors.Hand;
            _clock.Text = "";
            _clock.Font = UiKit.F(9.5f);
            _clock.ForeColor = UiKit.TextSub;
            _clock.AutoSize = true;
            _verTag.Text = "v" + AppVersion();
            _verTag.Font = UiKit.F(8.5f);
            _verTag.ForeColor = UiKit.TextHint;
            _verTag.AutoSize = true;
            _themeBtn.Cursor = Cursors.Hand;
            _themeBtn.Click += (s, e) => ToggleTheme();
            _gearBtn.Cursor = Cursors.Hand;
            _gearBtn.Click += (s, e) => ShowGearMenu();
            _gearBadge.Click += (s, e) => CheckUpgradeFromMenu();
            // Close goes through Close(), so OnClosing's confirmation still applies.
            _capMin.Click += (s, e) => WindowState = FormWindowState.Minimized;
            _capClose.Click += (s, e) => Close();

            _top.Controls.Add(_pageTitle);
            _top.Controls.Add(_callTag);
            _top.Controls.Add(_shopTag);
            _top.Controls.Add(_modeTag);
            _top.Controls.Add(_bizTag);
            _top.Controls.Add(_licenseTag);
            _top.Controls.Add(_clock);
            _top.Controls.Add(_verTag);
            _top.Controls.Add(_themeBtn);
            _top.Controls.Add(_gearBtn);
            _top.Controls.Add(_gearBadge);     // 齿轮右上角「NEW」徽章
            _top.Controls.Add(_capMin);
            _top.Controls.Add(_capClose);
            // Positions depend on the bar width, so every resize re-runs the right-to-left layout.
            _top.Resize += (s, e) => LayoutTop();
        }

        /// <summary>
        /// Lays out the right side of the top bar from right to left. Close and minimize sit flush
        /// right at full bar height, then the gear, the theme button, and each visible text tag.
        /// `right` tracks the left edge of the last placed control, so hidden tags take no space,
        /// and the call badge lands leftmost.
        /// </summary>
        private void LayoutTop()
        {
            // cy centres a 24-unit line in the bar; the text tags add 1 or 3 units so their text
            // sits on that line.
            int cy = (_top.Height - UiKit.Dpi(24)) / 2;
            _capClose.Size = new Size(UiKit.Dpi(46), _top.Height);
            _capClose.Location = new Point(_top.Width - _capClose.Width, 0);
            _capMin.Size = new Size(UiKit.Dpi(46), _top.Height);
            _capMin.Location = new Point(_capClose.Left - _capMin.Width, 0);
            int right = _capMin.Left - UiKit.Dpi(10);
            _gearBtn.Size = new Size(UiKit.Dpi(38), UiKit.Dpi(38));
            _gearBtn.Location = new Point(right - _gearBtn.Width, (_top.Height - _gearBtn.Height) / 2);
            // The badge is anchored to the gear, so it is repositioned right after the gear moves.
            ApplyGearBadgeBounds();
            right = _gearBtn.Left - UiKit.Dpi(6);
            _themeBtn.Size = new Size(UiKit.Dpi(38), UiKit.Dpi(38));
            _themeBtn.Location = new Point(right - _themeBtn.Width, (_top.Height - _themeBtn.Height) / 2);
            right = _themeBtn.Left - UiKit.Dpi(14);
            // Tags are AutoSize, so their widths follow their text. That is why each text update
            // elsewhere calls LayoutTop again.
            if (_clock.Visible) { _clock.Location = new Point(right - _clock.Width, cy + UiKit.Dpi(1)); right = _clock.Left - UiKit.Dpi(10); }
            if (_verTag.Visible) { _verTag.Location = new Point(right - _verTag.Width, cy + UiKit.Dpi(3)); right = _verTag.Left - UiKit.Dpi(10); }
            if (_licenseTag.Visible) { _licenseTag.Location = new Point(right - _licenseTag.Width, cy + UiKit.Dpi(1)); right = _licenseTag.Left - UiKit.Dpi(14); }
            if (_modeTag.Visible) { _modeTag.Location = new Point(right - _modeTag.Width, cy + UiKit.Dpi(1)); right = _modeTag.Left - UiKit.Dpi(14); }
            if (_bizTag.Visible) { _bizTag.Location = new Point(right - _bizTag.Width, cy + UiKit.Dpi(1)); right = _bizTag.Left - UiKit.Dpi(14); }
            if (_shopTag.Visible) { _shopTag.Location = new Point(right - _shopTag.Width, cy + UiKit.Dpi(1)); right = _shopTag.Left - UiKit.Dpi(14); }
            // The call badge is positioned even while hidden, so it appears in the right slot when
            // RefreshCalls shows it.
            _callTag.Location = new Point(right - _callTag.Width, cy);
        }

        private void BuildBody()
        {
            // _content is not docked; LayoutContent sets its bounds by hand so it can be shifted
            // right by _sideGap.
            _content.Dock = DockStyle.None;
            _content.BackColor = UiKit.Bg;
            _content.Padding = new Padding(0);
            _main.Dock = DockStyle.Fill;
            _main.Controls.Add(_content);
            _main.Controls.Add(_top);
            Controls.Add(_main);
            // _side is a child of the form, not of _main, so it can overlay _main; BringToFront
            // keeps it above.
            Controls.Add(_side);
            _side.BringToFront();
            // Two handlers: content tracks _main's size, and the side panel tracks the form's
            // height.
            _main.Resize += (s, e) => LayoutContent();
            Resize += (s, e) => LayoutSide();
            LayoutContent();
            // Keeps the top bar above _content inside _main.
            _top.BringToFront();
        }

        /// <summary>主区随侧栏让位：侧栏滑出时主区同步推右，列表区加宽、不被遮挡。</summary>
        private void LayoutContent()
        {
            int top = _top.Height;
            int cw = _main.ClientSize.Width, ch = _main.ClientSize.Height;
            // The gap is capped so at least 320 scaled units of content width remain. If Dpi(320)
            // is 320 and cw is 1000, maxGap is 680 and a 208 gap passes unchanged; with cw 400 the
            // gap shrinks to 80.
            int maxGap = Math.Max(0, cw - UiKit.Dpi(320));
            int gap = Math.Max(0, Math.Min(_sideGap, maxGap));
            // Content starts below the top bar; widths and heights are clamped to zero on very
            // small windows.
            _content.Bounds = new Rectangle(gap, top, Math.Max(0, cw - gap), Math.Max(0, ch - top));
        }

        private void LayoutSide()
        {
            int top = _top.Height;
            // Starts below the top bar so the panel never covers it. The width is whatever the
            // slide animation last set.
            _side.Bounds = new Rectangle(0, top, _side.Width, Math.Max(0, ClientSize.Height - top));
            if (_side.Visible) _side.BringToFront();
        }

        // ---------------------------------------------------------------- 侧栏自动出没
        private void InitSideAuto()
        {
            _sideWatch.Tick += (s, e) =>
            {
                // Ticks can still arrive while the form is being torn down, so a disposed form is
                // left alone.
                if (IsDisposed) return;
                var p = PointToClient(Cursor.Position);
                // Bounds are inclusive on the client area, so a cursor outside the window never
                // opens the panel or holds it open.
                bool inside = p.X >= 0 && p.X <= ClientSize.Width && p.Y >= 0 && p.Y <= ClientSize.Height;
                // Opening needs the cursor within 8 scaled units of the left edge.
                bool nearEdge = inside && p.X <= UiKit.Dpi(8);
                // Keeps the panel open while the cursor is over it or up to 14 units past its
                // current width, so a small overshoot does not start the close countdown.
                bool overSide = _side.Visible && inside && p.X <= _side.Width + UiKit.Dpi(14);
                if (!_sideOpen)
                {
                    if (nearEdge) OpenSide();   // 鼠标贴左缘即刻滑出，不做悬停等待延迟
                    return;
                }
                if (overSide) { _sideLeaveTicks = 0; return; }
                // 点 ≡ 主动固定的侧栏，不因鼠标移开而自动收回，避免误操作后反复闪现
                if (_sidePinned) { _sideLeaveTicks = 0; return; }
                // Counts ticks instead of measuring time; at a 120 ms interval the fifth tick
                // reaches 600 and closes the panel.
                _sideLeaveTicks++;
                if (_sideLeaveTicks * _sideWatch.Interval >= 600) CloseSide();  // 鼠标离开约 0.6 秒后收回
            };
            _sideSlide.Tick += (s, e) =>
            {
                // The step is a sixth of the target or 28 units, whichever is larger. With Dpi
                // identity and target 208, the step is 34 and the panel opens in seven ticks (six
                // ticks reach 204, then it is clamped to 208). At target 0 the step is the 28-unit
                // minimum.
                int step = Math.Max(UiKit.Dpi(28), _sideTarget / 6);   // 开/收同一速度
                if (_side.Width < _sideTarget) _side.Width = Math.Min(_sideTarget, _side.Width + step);
                else if (_side.Width > _sideTarget) _side.Width = Math.Max(_sideTarget, _side.Width - step);
                // Relayout on each tick so the panel's top and height follow the form while its
                // width changes.
                LayoutSide();
                if (_side.Width == _sideTarget)
                {
                    _sideSlide.Stop();
                    // The panel is hidden only when a close slide reaches zero. If OpenSide ran
                    // during the close, _sideOpen is true again and the panel stays visible.
                    if (!_sideOpen) _side.Visible = false;
                }
            };
            _sideWatch.Start();
        }

        private void OpenSide()
        {
            _sideOpen = true;
            _sideLeaveTicks = 0;
            // The gap is set to the full width at once, so content jumps right while the panel
            // slides in beside it.
            _sideTarget = UiKit.Dpi(SideWidth);
            // 主区与侧栏同步右移，不被侧栏遮盖
            _sideGap = UiKit.Dpi(SideWidth);
            _side.Visible = true;
            LayoutContent();
            LayoutSide();
            _side.BringToFront();   // 在主区之上，从左缘滑出
            // Starting an already running timer just keeps it running; the new target takes effect
            // on the next tick.
            _sideSlide.Start();
            // Forces an immediate repaint instead of waiting for the first slide tick.
            _side.Refresh();
        }

        private void CloseSide()
        {
            // The guard stops a second close from restarting the slide.
            if (!_sideOpen) return;
            _sideOpen = false;
            // Any close also clears the pin, so the next edge hover opens the panel unpinned.
            _sidePinned = false;
            _sideTarget = 0;
            // Content returns to the left edge immediately while the panel slides out over it.
            _sideGap = 0;
            LayoutContent();
            _sideSlide.Start();
        }

        /// <summary>点 ≡ 主动切换固定态，侧栏不再贴鼠标自动收回。</summary>
        private void ToggleSide()
        {
            // An open panel, whether opened by hover or by the button, is closed. Otherwise the
            // pin is set before opening so the watcher will not auto-close it.
            if (_sideOpen) { CloseSide(); return; }
            _sidePinned = true;
            OpenSide();
        }

        /// <summary>
        /// Only a pinned panel closes after a nav click. A hover-opened panel is left to the
        /// watcher's leave countdown.
        /// </summary>
        private void CollapseSideAfterNav()
        {
            if (_sidePinned) CloseSide();
        }

        // ---------------------------------------------------------------- 导航（依角色权限隐藏）
        private sealed class NavItem
        {
            /// <summary>
            /// A null Perm means every session sees the item. A non-empty Group draws a heading
            /// above that item.
            /// </summary>
            public string Key, Text, Perm, Group;
        }

        /// <summary>
        /// Order here is both the nav order and the priority FirstPageKey uses. FoodMode.Counter
        /// picks the first entry, pos or tables, so the two never appear together.
        /// </summary>
        private static List<NavItem> NavItems()
        {
            var list = new List<NavItem>();
            if (FoodMode.Counter)
                list.Add(new NavItem { Key = "pos", Text = "点菜收银", Perm = null, Group = "点餐收银" });
            else
                list.Add(new NavItem { Key = "tables", Text = "桌台图", Perm = null, Group = "点餐收银" });
            list.Add(new NavItem { Key = "orders", Text = "订单查询", Perm = null });
            list.Add(new NavItem { Key = "dish", Text = "菜品管理", Perm = "BACK_DISH", Group = "菜品 / 口味" });
            list.Add(new NavItem { Key = "option", Text = "做法口味", Perm = "BACK_DISH" });
            list.Add(new NavItem { Key = "kitchen", Text = "后厨看板", Perm = "BACK_KITCHEN", Group = "后厨 / 出品" });
            list.Add(new NavItem { Key = "pickup", Text = "取餐叫号", Perm = "BACK_KITCHEN" });
            // This entry opens a separate window through ShowPage rather than a page in the
            // content area.
            list.Add(new NavItem { Key = "callscreen", Text = "叫号大屏", Perm = "BACK_KITCHEN" });
            list.Add(new NavItem { Key = "soldout", Text = "沽清管理", Perm = "POS_SOLDOUT" });
            list.Add(new NavItem { Key = "member", Text = "会员管理", Perm = "POS_MEMBER_QUERY", Group = "门店运营" });
            list.Add(new NavItem { Key = "stock", Text = "库存管理", Perm = "BACK_STOCK" });
            list.Add(new NavItem { Key = "material", Text = "原料管理", Perm = "BACK_STOCK" });
            list.Add(new NavItem { Key = "report", Text = "报表中心", Perm = "BACK_REPORT" });
            list.Add(new NavItem { Key = "settings", Text = "系统设置", Perm = "BACK_SETTING_DEVICE", Group = "维护" });
            return list;
        }

        /// <summary>
        /// Clears the list and the button map first, so it can run again after a mode change. y is
        /// a running offset: a heading adds 26 and each button 40 scaled units.
        /// </summary>
        private void BuildNav()
        {
            _sideList.Controls.Clear();
            _navBtns.Clear();
            int y = UiKit.Dpi(6);
            foreach (var it in NavItems())
            {
                // A skipped item takes its Group heading with it, so a heading appears only if the
                // item carrying it is permitted.
                if (it.Perm != null && !_session.HasPermission(it.Perm)) continue;
                if (!string.IsNullOrEmpty(it.Group))
                {
                    var gl = new Label
                    {
                        Text = it.Group,
                        Font = UiKit.F(8f),
                        ForeColor = UiKit.SideBrandDim,
                        AutoSize = false,
                        Location = new Point(UiKit.Dpi(18), y + UiKit.Dpi(6)),
                        Size = new Size(UiKit.Dpi(176), UiKit.Dpi(18))
                    };
                    _sideList.Controls.Add(gl);
                    y += UiKit.Dpi(26);
                }
                var b = new Button
                {
                    Text = "  " + it.Text,
                    Font = UiKit.F(10.5f),
                    FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = UiKit.SideBg,
                    ForeColor = UiKit.SideText,
                    Location = new Point(UiKit.Dpi(8), y),
                    Size = new Size(UiKit.Dpi(192), UiKit.Dpi(38)),
                    Cursor = Cursors.Hand,
                    TabStop = false
                };
                b.FlatAppearance.BorderSize = 0;
                string key = it.Key;
                // After the page switch, a pinned panel closes.
                b.Click += (s, e) => { ShowPage(key); CollapseSideAfterNav(); };
                _sideList.Controls.Add(b);
                _navBtns[key] = b;
                y += UiKit.Dpi(40);
            }
        }

        /// <summary>
        /// Returns the first item the session may open, in NavItems order. The first item always
        /// has no permission, so this is pos or tables, and the "tables" fallback is reached only
        /// if the list were empty.
        /// </summary>
        private string FirstPageKey()
        {
            foreach (var it in NavItems())
            {
                if (it.Perm == null || _session.HasPermission(it.Perm)) return it.Key;
            }
            return "tables";
        }

        /// <summary>切换工作台页面（容器架构：常驻、切换时先存后隐藏）。</summary>
        public void ShowPage(string key)
        {
            // callscreen never becomes the current page. It opens the separate window and leaves
            // the highlight and title unchanged.
            if (key == "callscreen") { OpenCallScreen(); return; }
            var page = EnsurePage(key);
            // Unknown keys are ignored.
            if (page == null) return;
            // The save hook runs only when leaving a different, already built page; re-showing the
            // current key skips it.
            if (_current.Length > 0 && _current != key && _pages.ContainsKey(_current))
            {
                // A false return cancels the whole switch, before any highlight, title or
                // visibility changes.
                if (!_pages[_current].OnHidePage()) return;   // 切走前先校验 + 保存
                _pages[_current].Visible = false;
            }
            foreach (var kv in _navBtns)
            {
                bool active = kv.Key == key;
                kv.Value.BackColor = active ? UiKit.Primary : UiKit.SideBg;
                kv.Value.ForeColor = active ? Color.White : UiKit.SideText;
            }
            _current = key;
            // Title comes from NavText, which also covers "shift", a page with no nav button.
            _pageTitle.Text = NavText(key);
            page.Visible = true;
            page.BringToFront();
            // OnShowPage runs on every show, not just the first build. An API error there is shown
            // as a message, but the page stays shown.
            try { page.OnShowPage(); } catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>点餐业态与收银方式设置保存后通知工作台，导航与主页立刻切到对应的页，不必重开程序或重新登录。</summary>
        private void OnBusinessModeSaved(string code)
        {
            // Nothing happens if the normalized code equals the current mode.
            string next = FoodMode.Normalize(code);
            if (next == FoodMode.Code) return;
            FoodMode.Set(next);
            _bizTag.Text = FoodMode.Badge;
            _bizTag.Visible = true;
            // Nav is rebuilt for the new mode, and both entry pages are disposed. If either was
            // current, _current becomes empty and the new mode's entry page is shown below.
            BuildNav();
            DropPage("tables");
            DropPage("pos");
            // BuildNav created fresh, unhighlighted buttons, so the current page's highlight is
            // applied again.
            foreach (var kv in _navBtns)
            {
                bool active = kv.Key == _current;
                kv.Value.BackColor = active ? UiKit.Primary : UiKit.SideBg;
                kv.Value.ForeColor = active ? Color.White : UiKit.SideText;
            }
            // The mode badge text and visibility changed, which shifts the tags to its left.
            LayoutTop();
            if (_current.Length == 0) ShowPage(FirstPageKey());
        }

        /// <summary>打开独立的叫号大屏窗口，可拖到副屏显示。</summary>
        private void OpenCallScreen()
        {
            // One window is reused while it lives; after it has been closed and disposed, a new
            // one is created.
            if (_callScreen == null || _callScreen.IsDisposed)
                _callScreen = new CallScreenForm(_api, _session, _host.DataDir);
            // Shown with this form as owner, then activated so a repeat click brings it forward.
            if (!_callScreen.Visible) _callScreen.Show(this);
            _callScreen.Activate();
        }

        /// <summary>拆掉某个页面，重切回来时重建。</summary>
        private void DropPage(string key)
        {
            PageBase p;
            // Unknown or never-built keys are a no-op.
            if (!_pages.TryGetValue(key, out p)) return;
            _pages.Remove(key);
            _content.Controls.Remove(p);
            p.Dispose();
            // Clearing _current stops ShowPage from calling OnHidePage on the disposed page.
            if (_current == key) _current = "";
        }

        private static string NavText(string key)
        {
            foreach (var it in NavItems()) if (it.Key == key) return it.Text;
            // "shift" has no nav item; it is reached through the pos page's shift link. Other
            // unknown keys give an empty title.
            if (key == "shift") return "交班对账";
            return "";
        }

        /// <summary>
        /// Exposes the nav keys in order for tests; the first key depends on FoodMode at call time.
        /// </summary>
        internal static string[] NavKeysForTest()
        {
            var keys = new List<string>();
            foreach (var it in NavItems()) keys.Add(it.Key);
            return keys.ToArray();
        }

        internal static string NavTextForTest(string key) => NavText(key);

        /// <summary>
        /// Builds each page on first request and caches it. Unknown keys return null, which
        /// ShowPage treats as a no-op.
        /// </summary>
        private PageBase EnsurePage(string key)
        {
            PageBase page;
            if (_pages.TryGetValue(key, out page)) return page;
            switch (key)
            {
                case "tables": page = new TablePage(_host, _api, _session, this); break;
                case "pos":
                    var posHost = new PosHostPage(_host, _api, _session);
                    // The pos page opens shift through ShowPage, so that switch gets the same
                    // save-and-hide handling as the nav.
                    posHost.SetShiftNav(() => ShowPage("shift"));
                    page = posHost;
                    break;
                case "orders": page = new OrderListPage(_host, _api, _session); break;
                case "dish": page = new DishManagePage(_host, _api, _session); break;
                case "option": page = new OptionGroupPage(_host, _api, _session); break;
                case "kitchen": page = new KitchenPage(_host, _api, _session); break;
                case "pickup": page = new PickupBoardPage(_host, _api, _session); break;
                case "soldout": page = new SoldOutPage(_host, _api, _session); break;
                case "shift": page = new ShiftPage(_host, _api, _session); break;
                case "member": page = new MemberPage(_host, _api, _session); break;
                case "stock": page = new StockPage(_host, _api, _session); break;
                case "material": page = new MaterialPage(_host, _api, _session); break;
                case "report": page = new ReportPage(_host, _api, _session); break;
                case "settings":
                {
                    var settings = new SettingsPage(_host, _api, _session);
                    // Only the settings page reports business-mode changes back to the shell.
                    settings.BusinessModeSaved += OnBusinessModeSaved;
                    page = settings;
                    break;
                }
                default: return null;
            }
            // Each page fills _content, and only the current page is visible; the others are
            // hidden, not removed.
            page.Dock = DockStyle.Fill;
            _content.Controls.Add(page);
            _pages[key] = page;
            return page;
        }

        // ---------------------------------------------------------------- 顶部状态
        private void LoadShop()
        {
            try
            {
                // Reads shop name and business mode. On an API exception, the method returns
                // before the fallback name and tags are set.
                var r = _api.Get("/api/settings/food");
                if (r.Ok && r.Data is JObject s)
                {
                    _shopName = (string)s["shopName"] ?? "";
                    string nextMode = FoodMode.Normalize((string)s["businessMode"]);
                    // Nav is rebuilt only when the stored mode differs from the current one; Set
                    // runs in both branches.
                    if (nextMode != FoodMode.Code)
                    {
                        FoodMode.Set(nextMode);
                        BuildNav();
                    }
                    else FoodMode.Set(nextMode);
                    _bizTag.Text = FoodMode.Badge;
                    _bizTag.Visible = true;
                }
            }
            catch (ApiClientException) { return; }
            // A non-OK or non-object response falls through to here, and the default shop name is
            // used.
            if (_shopName.Length == 0) _shopName = "本店";
            // The brand label shows at most the first 8 characters; a 10-character name is cut to
            // 8.
            _brand.Text = _shopName.Length > 8 ? _shopName.Substring(0, 8) : _shopName;
            _shopTag.Text = "店铺：" + _shopName;
            _shopTag.Visible = true;
            _modeTag.Text = _host.ModeBadge;
            // Hidden when the host reports no mode badge.
            _modeTag.Visible = _modeTag.Text.Length > 0;
            LayoutTop();
        }

        private void LoadLicense()
        {
            try
            {
                var r = _api.Get("/api/license/status");
                // A failed or malformed response leaves the license tag empty.
                if (!r.Ok || !(r.Data is JObject j)) return;
                // Missing fields read as false or 0.
                bool perp = j["perpetual"] != null && (bool)j["perpetual"];
                string exp = (string)j["expireAt"] ?? "";
                int days = j["trialDaysLeft"] != null ? (int)j["trialDaysLeft"] : 0;
                bool usable = j["usable"] != null && (bool)j["usable"];
                // usable is checked first, so an unusable license shows the error label even when
                // perpetual or in trial.
                if (!usable)
                {
                    _licenseTag.Text = "授权异常";
                    _licenseTag.ForeColor = UiKit.Danger;
                }
                else if (perp)
                {
                    _licenseTag.Text = "永久授权";
                    _licenseTag.ForeColor = UiKit.Success;
                }
                else if (days > 0)
                {
                    _licenseTag.Text = "试用剩 " + days + " 天";
                    // 1–7 remaining trial days use the danger colour, 8 or more the warning
                    // colour; 7 shows in danger, 8 in warning.
                    _licenseTag.ForeColor = days <= 7 ? UiKit.Danger : UiKit.Warning;
                }
                else
                {
                    // Shows the first 10 characters of expireAt; a shorter or missing value shows
                    // a generic authorised label.
                    _licenseTag.Text = exp.Length >= 10 ? "授权至 " + exp.Substring(0, 10) : "已授权";
                    _licenseTag.ForeColor = UiKit.Success;
                }
                _licenseTag.Visible = true;
                LayoutTop();
            }
            catch (ApiClientException) { }
        }

        private void RefreshClock()
        {
            // Month-day and 24-hour time; LayoutTop follows because the clock is AutoSize.
            _clock.Text = DateTime.Now.ToString("MM-dd HH:mm:ss");
            _clock.Visible = true;
            LayoutTop();
        }

        /// <summary>桌台呼叫轮询；出现新呼叫就在顶栏标记「呼叫 N 桌」并响提示音。</summary>
        private void RefreshCalls()
        {
            try
            {
                var r = _api.Get("/api/table/calls?pending=1");
                // A failed or malformed response leaves the badge and the baseline untouched.
                if (!r.Ok || !(r.Data is JArray arr))
                {
                    return;
                }
                if (arr.Count == 0)
                {
                    _callTag.Visible = false;
                    // An empty list still sets a baseline, keeping the highest id seen so far,
                    // so the next new call after a quiet spell plays the sound.
                    if (_lastCallId < 0) _lastCallId = 0;
                    return;
                }
                int maxId = 0;
                foreach (var x in arr)
                {
                    // An entry without an id counts as 0.
                    int id = x["id"] != null ? (int)x["id"] : 0;
                    if (id > maxId) maxId = id;
                }
                // The count is the number of pending entries returned, not the number of distinct
                // tables.
                _callTag.Text = "呼叫 " + arr.Count + " 桌";
                _callTag.Visible = true;
                // The sound plays only when a higher call id appears after a baseline is known; on
                // the first poll _lastCallId is -1, so pending calls found at startup show the tag
                // silently.
                if (maxId > _lastCallId && _lastCallId >= 0) SystemSounds.Exclamation.Play();
                // The baseline follows the current maximum even when it falls. If pending ids go
                // from {5, 10} to {5}, the baseline drops to 5, and a new call 9 then plays the
                // sound.
                _lastCallId = maxId;
                LayoutTop();
            }
            catch (ApiClientException) { }
        }

        // ---------------------------------------------------------------- 齿轮菜单
        private void ShowGearMenu()
        {
            // A new menu is built on each click, so the upgrade item reflects the current
            // _hasUpdate.
            var menu = new ContextMenuStrip { Font = UiKit.F(10), Renderer = new QdMenuRenderer() };
            var pwd = new ToolStripMenuItem("修改我的密码");
            pwd.Click += (s, e) => ChangePassword();
            menu.Items.Add(pwd);
            var upgrade = new ToolStripMenuItem("检测升级");
            // The tag is "new" only while an update is known. The right padding then reserves the
            // badge width plus 16 units.
            upgrade.Tag = UpgradeMenuTag(_hasUpdate);
            if (upgrade.Tag != null)
            {
                // 给徽章让位以免与文字重叠
                upgrade.Padding = new Padding(0, 0, UiKit.NewBadgeSize().Width + UiKit.Dpi(16), 0);
            }
            upgrade.Click += (s, e) => CheckUpgradeFromMenu();
            menu.Items.Add(upgrade);
            menu.Items.Add(new ToolStripSeparator());
            var about = new ToolStripMenuItem("关于云帆餐饮");
            about.Click += (s, e) => ShowAbout();
            menu.Items.Add(about);
            menu.Items.Add(new ToolStripSeparator());
            var quit = new ToolStripMenuItem("退出登录");
            quit.Click += (s, e) => Logout();
            menu.Items.Add(quit);
            // Drops the menu just below the gear button.
            menu.Show(_gearBtn, new Point(0, _gearBtn.Height + 2));
        }

        private static string AppVersion() => WinVersion.Name;

        /// <summary>
        /// Runs the network check on a pool thread and marshals the result back with BeginInvoke.
        /// _upgradeBusy stops further timer ticks from starting a check until ApplyUpgradeBadge
        /// clears it.
        /// </summary>
        private void CheckUpgradeSilently()
        {
            if (_upgradeBusy || IsDisposed) return;
            _upgradeBusy = true;
            Task.Run(() =>
            {
                bool has = false;
                string latest = "";
                try
                {
                    var r = UpgradeHelper.Check(_api, false);
                    // An update counts only when Ok, Checked and NeedUpdate are all true;
                    // otherwise the badge is cleared.
                    has = r.Ok && r.Checked && r.NeedUpdate;
                    latest = has ? r.LatestName : "";
                }
                catch (Exception)
                {
                    // 网络失败时保持上一次已知状态
                    has = _hasUpdate;
                    latest = _upgradeLatest;
                }
                // If the form was disposed meanwhile, nothing is posted back.
                if (IsDisposed) return;
                // BeginInvoke can throw if the window handle is gone between the check and the
                // call; that is swallowed.
                try { BeginInvoke(new Action(() => ApplyUpgradeBadge(has, latest))); }
                catch (Exception) { }
            });
        }

        private void ApplyUpgradeBadge(bool has, string latest)
        {
            // Runs on the UI thread; clearing the flag first lets the next timer tick check again.
            _upgradeBusy = false;
            if (IsDisposed) return;
            _hasUpdate = has;
            // A null latest name is stored as empty.
            _upgradeLatest = has && latest != null ? latest : "";
            _gearBadge.Visible = has;
            if (has)
            {
                ApplyGearBadgeBounds();
                // Keeps the badge above the gear button it overlaps.
                _gearBadge.BringToFront();
            }
        }

        private void ApplyGearBadgeBounds()
        {
            // Skipped before the first layout, while the gear has no width or the bar no height.
            if (_gearBtn.Width <= 0 || _top.Height <= 0) return;
            var rect = NewBadgeBounds(_gearBtn.Bounds, _top.Height);
            _gearBadge.SetBounds(rect.X, rect.Y, rect.Width, rect.Height);
            // 背景要跟顶栏实底同色，不然露出来的矩形像没切干净的贴纸
            _gearBadge.BackColor = _top.BackColor;
        }

        /// <summary>
        /// For a 20×12 badge, Dpi identity and a 38×38 gear at x 900, y 9 in a 56-high bar: x = 938
        /// − 20 + 2 = 920, y = 9 − 6 = 3. Since 3 + 12 ≤ 56, y stays 3.
        /// </summary>
        internal static Rectangle NewBadgeBounds(Rectangle button, int topBarHeight)
        {
            var size = UiKit.NewBadgeSize();
            int w = size.Width, h = size.Height;
            // 贴在齿轮图标右上角，略探出按钮
            int x = button.Right - w + UiKit.Dpi(2);
            int y = button.Top - UiKit.Dpi(6);
            // The badge may stick out past the gear, but never above the bar.
            if (y < 0) y = 0;
            // 徽章必须落在顶栏实底里，不能探出到内容区域去、也不能被裁掉
            if (topBarHeight > 0 && y + h > topBarHeight)
                y = Math.Max(0, topBarHeight - h);
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// null means the menu item gets no badge and no extra padding.
        /// </summary>
        internal static string UpgradeMenuTag(bool hasUpdate) => hasUpdate ? "new" : null;

        private void CheckUpgradeFromMenu()
        {
            // Runs the interactive check on the UI thread. A checked result updates the badge
            // either way. A failure shows Describe() as an error, and "no update" shows it as
            // info. When an update is found, no message is shown here.
            var r = UpgradeHelper.CheckAndRun(this, _api);
            if (r.Ok && r.Checked) ApplyUpgradeBadge(r.NeedUpdate, r.NeedUpdate ? r.LatestName : "");
            if (!r.Ok) { UiKit.Error(this, r.Describe(), "错误"); return; }
            if (!r.NeedUpdate) UiKit.Info(this, r.Describe(), "提示");
        }

        private void ShowAbout()
        {
            // Gathers the details a support contact would ask for: version, shop, run mode,
            // service address, data directory and machine code.
            string msg = "云帆餐饮管理系统  " + AppVersion()
                + "\r\n\r\n店铺：" + (_shopName.Length > 0 ? _shopName : "-")
                + "\r\n运行模式：" + _host.ModeBadge
                + "\r\n服务地址：" + _host.BaseUrl
                + "\r\n数据目录：" + _host.DataDir
                + "\r\n机器码：" + _host.MachineCode;
            UiMsgBox.Show(this, msg, "关于", UiMsgBox.Kind.Info, false);
        }

        private void ChangePassword()
        {
            string oldPwd = PromptText("修改密码", "请输入原密码（账号 " + _session.Username + "）", "", true);
            // Cancelling either prompt returns null and aborts before any request is sent.
            if (oldPwd == null) return;
            string newPwd = PromptText("修改密码", "请输入新密码（至少 6 位）", "", true);
            if (newPwd == null) return;
            var body = new JObject { ["oldPassword"] = oldPwd, ["newPassword"] = newPwd };
            try
            {
                var r = _api.Post("/api/auth/change-password", body);
                // On a non-OK reply the server's message is shown; on a network exception, its
                // message.
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                UiKit.Info(this, "密码已修改，下次登录请用新密码", "提示");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Returns the trimmed text on OK and null on cancel or close, so callers can tell a cancel
        /// from an empty entry.
        /// </summary>
        internal static string PromptText(string title, string tip, string def = "", bool password = false)
        {
            using (var dlg = new BrandForm())
            {
                dlg.Text = title;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ClientSize = new Size(UiKit.Dpi(360), UiKit.Dpi(140));
                dlg.BackColor = UiKit.Bg;
                dlg.Font = UiKit.FontNormal;
                var lb = new Label { Text = tip, AutoSize = false, Location = new Point(UiKit.Dpi(18), UiKit.Dpi(18)), Size = new Size(UiKit.Dpi(320), UiKit.Dpi(22)), ForeColor = UiKit.TextSub };
                var tb = new TextBox { Location = new Point(UiKit.Dpi(18), UiKit.Dpi(46)), Width = UiKit.Dpi(320), Text = def, UseSystemPasswordChar = password };
                var ok = UiKit.PrimaryButton("确定", UiKit.Dpi(96), UiKit.Dpi(32)); ok.Location = new Point(UiKit.Dpi(146), UiKit.Dpi(92));
                var no = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(32));
                no.Location = new Point(UiKit.Dpi(250), UiKit.Dpi(92));
                no.DialogResult = DialogResult.Cancel;
                // OK sets DialogResult by hand, which ends the modal loop; Cancel relies on the
                // button's own DialogResult.
                ok.Click += (s, e) => { dlg.DialogResult = DialogResult.OK; };
                dlg.Controls.Add(lb); dlg.Controls.Add(tb); dlg.Controls.Add(ok); dlg.Controls.Add(no);
                dlg.AcceptButton = ok;
                dlg.CancelButton = no;
                // The owner is whichever form is active; without one, the dialog is shown unowned.
                var owner = Form.ActiveForm;
                var result = owner == null ? dlg.ShowDialog() : dlg.ShowDialog(owner);
                // The text is read before the using block disposes the dialog.
                return result == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }

        /// <summary>
        /// 切换主题后把壳的固定色（背景/侧栏/顶栏/左右图标/导航/标题）重刷一遍，
        /// 页面全部拆掉后按新主题重建。
        /// </summary>
        private void ToggleTheme()
        {
            bool wantDark = !UiKit.IsDark;
            // The theme is applied first, so every UiKit colour read below is the new one.
            UiKit.ApplyTheme(wantDark);
            // Saving the preference is best effort; if it fails, only the current session changes.
            try
            {
                var prefs = new UiPrefs(_host.DataDir);
                prefs.Load();
                prefs.Theme = wantDark ? "dark" : "light";
                prefs.Save();
            }
            catch (Exception) { }
            BackColor = UiKit.Bg;
            _side.BackColor = UiKit.SideBg;
            _top.BackColor = UiKit.CardBg;
            _menuBtn.BackColor = UiKit.CardBg; _menuBtn.ForeColor = UiKit.TextMain;
            _bizTag.ForeColor = UiKit.Primary;
            _side.Invalidate(); // 重画右侧分隔竖线
            _capMin.Invalidate();
            _capClose.Invalidate();
            // CardBg is now the top bar's colour, so the badge background still matches the bar.
            _gearBadge.BackColor = UiKit.CardBg;
            _gearBadge.Invalidate();
            foreach (var kv in _navBtns)
            {
                bool active = kv.Key == _current;
                kv.Value.BackColor = active ? UiKit.Primary : UiKit.SideBg;
                kv.Value.ForeColor = active ? Color.White : UiKit.SideText;
            }
            _pageTitle.ForeColor = UiKit.TextMain;
            _shopTag.ForeColor = UiKit.TextSub;
            _modeTag.ForeColor = UiKit.TextSub;
            _clock.ForeColor = UiKit.TextSub;
            try { UiKit.DarkTitleBar(this); } catch (Exception) { }
            _themeBtn.Invalidate();
            // ThemeTree recolours the nav tree; the loop above has already set each button's
            // active or idle colours.
            UiKit.ThemeTree(_sideList);
            _sideList.Refresh();
            // Pages are disposed rather than recoloured. The current key is then shown again,
            // which rebuilds that page in the new colours.
            foreach (var page in _pages.Values)
            {
                _content.Controls.Remove(page);
                page.Dispose();
            }
            _pages.Clear();
            string cur = _current;
            _current = "";
            ShowPage(cur.Length > 0 ? cur : FirstPageKey());
        }

        private void Logout()
        {
            // The token revoke is best effort; a failure does not stop the logout.
            try { _api.Post("/api/auth/revoke", new JObject()); } catch (Exception) { }
            _session.Logout();
            // QuietExit makes OnClosing skip the exit confirmation. Restart is queued so it runs
            // after the menu click handler returns.
            QuietExit = true;
            BeginInvoke(new Action(Application.Restart));
        }

        /// <summary>
        /// Static and internal, so the setting holds across the restart path and other code in the
        /// assembly can set it.
        /// </summary>
        internal static bool QuietExit;

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // The confirmation is skipped during a logout restart or a Windows shutdown. If the
            // user declines, the close is cancelled and the app keeps running.
            if (!QuietExit && e.CloseReason != CloseReason.WindowsShutDown
                && !UiKit.Confirm(this, "确定退出云帆餐饮吗？\r\n\r\n退出后本机将停止提供服务（副机无法连接）。", "退出确认")) { e.Cancel = true; return; }
            // After a logout, this revoke and Logout run a second time as the restart closes the
            // form.
            try { _api.Post("/api/auth/revoke", new JObject()); } catch (Exception) { }
            _session.Logout();
        }
    }
}
