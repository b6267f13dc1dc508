/*
 * Shows the sign-in window and the license, machine-code and upgrade status around it. The
 * constructor builds every control at fixed positions; once the handle exists, Load and Resize
 * hand placement to LayoutCore, which stacks the controls upward from the bottom edge. Slow work
 * (fingerprinting, license queries, upgrade checks) runs on Task.Run, and each result comes back
 * through Ui so controls are only touched on the UI thread. Three flags decide the login button:
 * _locked follows license usability, _loginBusy covers a running login, and _licenseBusy stops
 * license reads from overlapping. A successful login fills SessionRef, moves its token onto Api
 * and sets DialogResult to OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarnoVik.Core.App;
using GarnoVik.Core.License;
using Newtonsoft.Json.Linq;

namespace GarnoVik.App.Forms
{
    /// <summary>
    /// Modal sign-in form; callers read SessionRef and Api after it returns OK.
    /// </summary>
    public class LoginForm : BrandForm
    {
        /// <summary>
        /// Must stay a compile-time constant, so WinVersion.Name has to be a const as well; it
        /// feeds the footer label and the upgrade confirmation.
        /// </summary>
        public const string AppVersion = WinVersion.Name;

        /// <summary>
        /// Shared by every instance and never disposed, since the banner Paint handler uses it on
        /// each repaint.
        /// </summary>
        private static readonly Font FontBrandName = UiKit.F(20f, FontStyle.Bold);

        private readonly AppHost _host;
        public ApiClient Api { get; }
        private readonly HttpLicenseRepository _licenseRepo;
        /// <summary>
        /// Pill-shaped "new version" marker over the upgrade button; it starts hidden and only
        /// SetUpgradeNew changes its visibility.
        /// </summary>
        private readonly Panel _upgradeBadge = new Panel { Size = new Size(38, 18), BackColor = Color.Transparent, Visible = false, Cursor = Cursors.Hand };
        /// <summary>
        /// A Windows Forms timer, so Tick fires on the UI thread; the interval is in milliseconds,
        /// so the badge is rechecked once a minute.
        /// </summary>
        private readonly Timer _upgradeRecheckTimer = new Timer { Interval = 60000 };
        /// <summary>
        /// Stays empty until DoLogin applies the login response to it.
        /// </summary>
        public Session SessionRef { get; } = new Session();

        private readonly Panel _banner, _licCard;
        private readonly Label _lUser, _lPwd, _ver;
        private readonly Panel _divider;
        private readonly TextBox _user, _pwd;
        private readonly Label _err, _mc;
        private readonly Button _loginBtn, _registerBtn, _forgotBtn, _upgradeBtn, _netBtn, _copyBtn;
        private readonly Label _licDot, _licTitle, _licSub;

        /// <summary>
        /// True when the last license read reported an unusable license; in slave mode it is always
        /// cleared, because the master manages licensing.
        /// </summary>
        private bool _locked = false;
        private bool _licenseBusy = false;
        /// <summary>
        /// Set for the duration of DoLogin so that a license result arriving meanwhile does not
        /// re-enable the button.
        /// </summary>
        private bool _loginBusy = false;
        private LicenseInfo _license = new LicenseInfo();
        /// <summary>
        /// Empty means no machine code is known yet; it can come from the fingerprint or from the
        /// license response, whichever sets it last.
        /// </summary>
        private string _machineCode = "";
        private string _shopName = "";

        public LoginForm(AppHost host)
        {
            _host = host;
            // When the host has no base URL, a fixed loopback address is used, so Api is never
            // built without one; the host's service token goes on at once so pre-login calls are
            // authorised.
            Api = new ApiClient(host.BaseUrl ?? "http://127.0.0.1:9", host.MachineCode) { Token = host.ServiceToken };
            // Recovery returns a base URL to use from now on, or null when there is nothing to
            // switch to; which strategy is used depends on the host's mode.
            if (host.IsSlave)
            {
                Api.Recovery = delegate
                {
                    var cfg = host.LocalRun;
                    var mc = cfg.MasterMc();
                    // Looks up the master whose machine code is stored locally; it blocks, so it
                    // belongs on whatever thread Api is using, not in a Paint or Load handler.
                    var m = GarnoVik.Core.Http.MasterClient.FindBlocking(1200, mc);
                    if (m == null) return null;
                    // Saving the found master is best effort: a failed write still lets this
                    // session switch over.
                    try { cfg.SaveMasterHost(m.Ip, m.Port, m.MachineCode); } catch { }
                    string url = "http://" + m.Ip + ":" + m.Port;
                    // Rebinding the host keeps it in step with the URL handed back to Api.
                    host.RebindSlave(url);
                    return url;
                };
            }
            else
            {
                // In standalone mode recovery restarts the local server and returns whatever URL
                // that call reports.
                Api.Recovery = delegate { return host.RestartLocalServer(); };
            }
            // License status, registration and password reset all reach the server through this
            // same Api, so they share its token and recovery.
            _licenseRepo = new HttpLicenseRepository(Api);

            Text = "轻蝶餐饮";
            Font = UiKit.FontNormal;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            // These design-time sizes and the control positions below hold only until LayoutCore
            // takes over on Load.
            ClientSize = new Size(440, 520);
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            _banner = new Panel { Location = new Point(0, 0), Size = new Size(440, 112), BackColor = UiKit.SurfaceAlt };
            // The banner is drawn entirely here rather than with child controls; SetShopName
            // invalidates it so a new shop name shows up.
            _banner.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var bg = new LinearGradientBrush(new Rectangle(0, 0, _banner.Width, _banner.Height), UiKit.BrandPanelTop, UiKit.BrandPanelEnd, 18.0f))
                    e.Graphics.FillRectangle(bg, _banner.ClientRectangle);
                BrandLogo.Draw(e.Graphics, new Rectangle(UiKit.Dpi(28), (_banner.Height - UiKit.Dpi(59)) / 2, UiKit.Dpi(59), UiKit.Dpi(59)), UiKit.Dpi(15));
                TextRenderer.DrawText(e.Graphics, "轻蝶餐饮", FontBrandName, new Point(UiKit.Dpi(106), _banner.Height / 2 - UiKit.Dpi(24)), Color.White);
                // Falls back to a generic subtitle while no shop name is known or after it was
                // cleared.
                string shop = _shopName.Length > 0 ? _shopName : "餐饮收银系统";
                TextRenderer.DrawText(e.Graphics, shop, UiKit.FontSmall, new Rectangle(UiKit.Dpi(108), _banner.Height / 2 + UiKit.Dpi(8), _banner.Width - UiKit.Dpi(128), UiKit.Dpi(24)), UiKit.BrandPanelDim, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                // The mode badge is measured first so its right edge stays at a fixed inset from
                // the banner's right side, whatever its length.
                string badge = _host.ModeBadge;
                if (badge.Length > 0)
                {
                    Size bs = TextRenderer.MeasureText(badge, UiKit.FontSmall);
                    TextRenderer.DrawText(e.Graphics, badge, UiKit.FontSmall, new Point(_banner.Width - UiKit.Dpi(28) - bs.Width, UiKit.Dpi(12)), Color.FromArgb(210, 255, 255, 255));
                }
            };

            _licCard = new Panel { Location = new Point(28, 132), Size = new Size(384, 84), BackColor = UiKit.Bg };
            _licCard.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The path is one pixel smaller than the panel so the border stroke stays inside
                // the clipped paint area.
                using (GraphicsPath p = UiKit.RoundedRect(new Rectangle(0, 0, _licCard.Width - 1, _licCard.Height - 1), UiKit.Dpi(10)))
                using (var bg = new SolidBrush(UiKit.CardBg))
                using (var pen = new Pen(UiKit.Divider))
                {
                    e.Graphics.FillPath(bg, p);
                    e.Graphics.DrawPath(pen, p);
                }
            };
            _licDot = UiKit.Label("●", UiKit.F(12), UiKit.TextSub); _licDot.Location = new Point(20, 26);
            _licTitle = UiKit.Label("授权状态读取中…", UiKit.FontBold); _licTitle.Location = new Point(44, 18);
            _licSub = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _licSub.Location = new Point(44, 46); _licSub.MaximumSize = new Size(320, 0);
            _licCard.Controls.AddRange(new Control[] { _licDot, _licTitle, _licSub });

            _lUser = UiKit.Label("账号"); _lUser.Location = new Point(28, 244);
            // The account box is prefilled and focus goes to the password box on Load, so the
            // usual case needs only a password.
            _user = UiKit.Input(316, ""); _user.Location = new Point(96, 240); _user.Text = "admin";
            _lPwd = UiKit.Label("密码"); _lPwd.Location = new Point(28, 288);
            _pwd = UiKit.Input(316, ""); _pwd.Location = new Point(96, 284); _pwd.PasswordChar = '●';
            _err = UiKit.Label("", UiKit.FontSmall, UiKit.Danger); _err.Location = new Point(96, 316); _err.MaximumSize = new Size(316, 0);

            _loginBtn = UiKit.PrimaryButton("登 录", 384, 46, UiKit.FontBigBtn);
            _loginBtn.Location = new Point(28, 344);
            _loginBtn.Click += delegate { DoLogin(); };

            _registerBtn = UiKit.Button("注册申请", 124, 38);
            _registerBtn.Location = new Point(28, 406);
            _registerBtn.Click += delegate { OpenRegister(); };
            _forgotBtn = UiKit.Button("忘记密码", 124, 38);
            _forgotBtn.Location = new Point(158, 406);
            _forgotBtn.Click += delegate { OpenForgotPassword(); };
            _upgradeBtn = UiKit.Button("检测升级", 124, 38);
            _upgradeBtn.Location = new Point(288, 406);
            _upgradeBtn.Click += delegate { CheckUpdate(); };
            _netBtn = UiKit.Button("网络模式", 124, 38);
            _netBtn.Location = new Point(418, 406);
            _netBtn.Click += delegate { OpenNetworkMode(); };

            // A radius of half the height turns the rectangle into a pill; the Region clips both
            // drawing and clicks to that shape. RebuildBadgeRegion repeats this after each
            // relayout.
            using (GraphicsPath bp = UiKit.RoundedRect(new Rectangle(0, 0, _upgradeBadge.Width, _upgradeBadge.Height), _upgradeBadge.Height / 2))
                _upgradeBadge.Region = new Region(bp);
            _upgradeBadge.Paint += delegate(object s, PaintEventArgs e)
            {
                UiKit.DrawNewBadge(e.Graphics, new Rectangle(0, 0, _upgradeBadge.Width, _upgradeBadge.Height));
            };
            _upgradeBadge.Click += delegate { CheckUpdate(); };
            // Overlaps the top-right corner of the upgrade button; BringToFront below keeps it
            // drawn above that button.
            _upgradeBadge.Location = new Point(_upgradeBtn.Right - 20, _upgradeBtn.Top - 8);

            _divider = new Panel { Location = new Point(28, 458), Size = new Size(384, 1), BackColor = UiKit.Divider };
            _mc = UiKit.Label("机器码：获取中…", UiKit.FontSmall, UiKit.TextSub);
            _mc.Location = new Point(28, 472);
            _mc.MaximumSize = new Size(320, 0);
            _copyBtn = UiKit.Button("复制", 58, 26, UiKit.FontSmall);
            _copyBtn.Location = new Point(354, 468);
            _copyBtn.Click += delegate { CopyMachineCode(); };

            _ver = UiKit.Label("轻蝶餐饮 Windows v" + AppVersion, UiKit.FontSmall, UiKit.TextSub);
            _ver.Location = new Point(28, 498);

            Controls.AddRange(new Control[] { _banner, _licCard, _lUser, _user, _lPwd, _pwd, _err, _loginBtn, _registerBtn, _forgotBtn, _upgradeBtn, _netBtn, _upgradeBadge, _divider, _mc, _copyBtn, _ver });
            _upgradeBadge.BringToFront();
            // Pressing Enter in either text box runs the same DoLogin as clicking the button.
            AcceptButton = _loginBtn;

            UiKit.FitDpi(this);

            // The badge is checked once on Load and again on every tick; the timer is stopped on
            // close so no further checks start after the form is gone.
            _upgradeRecheckTimer.Tick += delegate { RefreshUpgradeBadge(); };
            _upgradeRecheckTimer.Start();
            FormClosed += delegate { _upgradeRecheckTimer.Stop(); };

            // Every resize relayouts; while the form is still hidden it is also recentred, because
            // ConstrainWindowToScreen and FitDpi can change its size before it is shown.
            Resize += delegate { ApplyAdaptiveLayout(); if (!Visible) CenterOnScreen(); };
            // Order matters: the client size is fitted to the screen first, then controls are laid
            // out against that size, then the window is centred using its final size.
            Load += delegate
            {
                UiKit.DarkTitleBar(this);
                ConstrainWindowToScreen();
                ApplyAdaptiveLayout();
                CenterOnScreen();
                _pwd.Focus();
                LoadMachineCodeAsync();
                LoadLicenseAsync();
                RefreshUpgradeBadge();
            };
            // Runs after the form appears, in case showing it moved the window.
            Shown += delegate { EnsureCentered(); };
        }

        private void CenterOnScreen()
        {
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // Centres the outer window in the working area, so the taskbar is excluded; for
            // example a 1920×1040 area and a 456×559 window give X 732 and Y 240.
            Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
        }

        private void EnsureCentered()
        {
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            var p = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
            // Moves the window only when it is more than 2 pixels off centre, so a rounding
            // difference does not cause a visible jump.
            if (Math.Abs(Location.X - p.X) > 2 || Math.Abs(Location.Y - p.Y) > 2) Location = p;
        }

        private void ConstrainWindowToScreen()
        {
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // extra is the title bar plus borders; it is taken off the available height because
            // ClientSize excludes it.
            int extra = Height - ClientSize.Height;
            int desiredW = UiKit.Dpi(440);
            int desiredH = UiKit.Dpi(520);
            // With a 1366×728 working area, extra 39 and Dpi returning its input, h = min(520,
            // 728−39−8) = 520; on a 600-pixel-high area, h would be 553 clipped to 520 and the
            // floor of Dpi(420) still applies.
            int w = Math.Min(desiredW, wa.Width - 8);
            int h = Math.Min(desiredH, wa.Height - extra - 8);
            ClientSize = new Size(Math.Max(UiKit.Dpi(340), w), Math.Max(UiKit.Dpi(420), h));
        }

        private void ApplyAdaptiveLayout()
        {
            int W = ClientSize.Width, H = ClientSize.Height;
            // Without a handle or with a zero size, which can happen during construction or
            // minimising, there is nothing sensible to lay out.
            if (W <= 0 || H <= 0 || !IsHandleCreated) return;
            int cardTail = LayoutCore(W, H);
            // A negative result means the license card runs into the account row; beyond a 4-pixel
            // tolerance the form switches to scrolling.
            if (cardTail < -UiKit.Dpi(4))
            {
                // Relayouts on a virtual canvas at least Dpi(560) tall, narrowed by the scrollbar
                // width so the vertical scrollbar does not cover the right-hand controls.
                int ch = Math.Max(H, UiKit.Dpi(560)); int cw = Math.Max(UiKit.Dpi(200), W - SystemInformation.VerticalScrollBarWidth);
                LayoutCore(cw, ch);
                // Resetting the scroll position to the top keeps the banner in view after each
                // switch into scrolling.
                AutoScroll = true; AutoScrollMinSize = new Size(0, ch); AutoScrollPosition = new Point(0, 0);
                return;
            }
            // Once everything fits again, scrolling is turned off.
            AutoScroll = false;
        }

        /// <summary>
        /// Places every control for a W×H canvas and returns the gap between the bottom of the
        /// license card and the account row. The footer is placed first from the bottom edge, and
        /// each row above is a fixed step up from the one below it.
        /// </summary>
        private int LayoutCore(int W, int H)
        {
            // PAD is half of the width left over beyond Dpi(352), clamped to [Dpi(14), Dpi(28)]: W
            // 440 gives (440−352)/2 = 44, clamped to 28; W 360 gives 4, raised to 14.
            int PAD = Math.Max(UiKit.Dpi(14), Math.Min(UiKit.Dpi(28), (W - UiKit.Dpi(352)) / 2));
            int RIGHT = W - PAD;

            // Short canvases get a shorter banner, which frees space for the license card.
            int bannerH = H < UiKit.Dpi(520) ? UiKit.Dpi(88) : UiKit.Dpi(112);
            _banner.SetBounds(0, 0, W, bannerH);

            Font f = UiKit.FontSmall;
            int verH = Math.Max(UiKit.Dpi(17), TextRenderer.MeasureText(_ver.Text, f).Height);
            // Version line sits Dpi(5) above the bottom; the machine-code label's height is
            // measured with word wrap at its real width, so a long code that wraps pushes every
            // row above it upward.
            int verTop = H - verH - UiKit.Dpi(5);
            int textW = Math.Max(UiKit.Dpi(80), RIGHT - PAD - UiKit.Dpi(66));
            int mcH = TextRenderer.MeasureText(_mc.Text, f, new Size(textW, 0), TextFormatFlags.WordBreak).Height;
            int mcTop = verTop - UiKit.Dpi(10) - mcH;
            int divTop = mcTop - UiKit.Dpi(14);
            int regY = divTop - UiKit.Dpi(52);
            int loginY = regY - UiKit.Dpi(62);
            int errY = loginY - UiKit.Dpi(30);
            // The password row sits Dpi(60) above the login button and the account row Dpi(44)
            // above that; the error label sits in between, at Dpi(30) above the button.
            int pwdY = loginY - UiKit.Dpi(60);
            int userY = pwdY - UiKit.Dpi(44);
            int fieldX = PAD + UiKit.Dpi(68);
            int fieldW = Math.Max(UiKit.Dpi(120), (RIGHT - fieldX));
            int cardW = Math.Max(UiKit.Dpi(120), W - 2 * PAD - UiKit.Dpi(60));
            _licSub.MaximumSize = new Size(cardW, 0);
            // A placeholder is measured when the subtitle is empty, so an empty card still
            // reserves one line of subtitle height.
            int subH = TextRenderer.MeasureText(_licSub.Text.Length > 0 ? _licSub.Text : "占位", f, new Size(cardW, 0), TextFormatFlags.WordBreak).Height;
            // Card height is the subtitle's top offset plus its measured height plus a bottom
            // margin, with Dpi(84) as the minimum.
            int cardH = Math.Max(UiKit.Dpi(84), UiKit.Dpi(46) + subH + UiKit.Dpi(20));
            int cardY = bannerH + UiKit.Dpi(20);
            // When less than Dpi(8) is left between the card and the account row, the card moves
            // up to Dpi(8) below the banner to win back Dpi(12).
            if (userY - (cardY + cardH) < UiKit.Dpi(8)) cardY = bannerH + UiKit.Dpi(8);
            _licCard.SetBounds(PAD, cardY, W - 2 * PAD, cardH);
            _licDot.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(26));
            _licTitle.Location = new Point(UiKit.Dpi(44), UiKit.Dpi(18));
            _licSub.Location = new Point(UiKit.Dpi(44), UiKit.Dpi(46));

            _lUser.Location = new Point(PAD, userY);
            _user.SetBounds(fieldX, userY - UiKit.Dpi(4), fieldW, _user.Height);
            _lPwd.Location = new Point(PAD, pwdY);
            _pwd.SetBounds(fieldX, pwdY - UiKit.Dpi(4), fieldW, _pwd.Height);
            _err.MaximumSize = new Size(fieldW, 0);
            _err.Location = new Point(fieldX, errY);

            _loginBtn.SetBounds(PAD, loginY, W - 2 * PAD, UiKit.Dpi(46));

            int gap = UiKit.Dpi(6);
            int n = 4;
            // Four equal buttons share the width minus three gaps: W 440 and PAD 28 give
            // (384−18)/4 = 91.
            int regW = Math.Max(UiKit.Dpi(50), (W - 2 * PAD - (n - 1) * gap) / n);
            _registerBtn.SetBounds(PAD, regY, regW, UiKit.Dpi(38));
            _forgotBtn.SetBounds(PAD + regW + gap, regY, regW, UiKit.Dpi(38));
            _upgradeBtn.SetBounds(PAD + 2 * (regW + gap), regY, regW, UiKit.Dpi(38));
            // The last button is aligned to RIGHT rather than placed by step, so integer rounding
            // in regW never leaves a ragged right edge.
            _netBtn.SetBounds(RIGHT - regW, regY, regW, UiKit.Dpi(38));

            int badgeX = _upgradeBtn.Right - UiKit.Dpi(20);
            var bSize = UiKit.NewBadgeSize();
            int bw = bSize.Width, bh = bSize.Height;
            // Keeps the badge at least Dpi(2) inside the right edge when the upgrade button sits
            // near it.
            if (badgeX + bw > W - UiKit.Dpi(2)) badgeX = W - UiKit.Dpi(2) - bw;
            _upgradeBadge.SetBounds(badgeX, _upgradeBtn.Top - UiKit.Dpi(8), bw, bh);
            // The pill Region is built for the old size, so it must be rebuilt whenever the
            // badge's bounds change.
            RebuildBadgeRegion();

            _divider.SetBounds(PAD, divTop, W - 2 * PAD, 1);
            _mc.MaximumSize = new Size(textW, 0);
            _mc.Location = new Point(PAD, mcTop);
            _copyBtn.SetBounds(RIGHT - UiKit.Dpi(58), mcTop - UiKit.Dpi(4), UiKit.Dpi(58), UiKit.Dpi(26));
            _ver.Location = new Point(PAD, verTop);
            // Same measure as used for the card test above; ApplyAdaptiveLayout reads it to decide
            // whether to scroll.
            return userY - (cardY + cardH);
        }

        private void RebuildBadgeRegion()
        {
            // A zero-sized rectangle cannot form the rounded path, so that case is skipped.
            if (_upgradeBadge.Width <= 0 || _upgradeBadge.Height <= 0) return;
            using (GraphicsPath bp = UiKit.RoundedRect(new Rectangle(0, 0, _upgradeBadge.Width, _upgradeBadge.Height), _upgradeBadge.Height / 2))
                _upgradeBadge.Region = new Region(bp);
        }

        private void LoadMachineCodeAsync()
        {
            Task.Run(delegate
            {
                string mc = "";
                // Fingerprinting runs off the UI thread; any failure leaves mc empty instead of
                // ending the task.
                try { mc = MachineCode.Of(new[] { WindowsFingerprint.Collect() }); } catch { }
                Ui(delegate
                {
                    // A failed read keeps a machine code already taken from the license response
                    // and only reports failure when no code is known at all.
                    if (mc.Length > 0) { _machineCode = mc; _mc.Text = "机器码：" + mc; }
                    else if (_machineCode.Length == 0) _mc.Text = "机器码：获取失败（可稍后重试）";
                    // The label's wrapped height can change with its text, which shifts every row
                    // above it.
                    ApplyAdaptiveLayout();
                });
            });
        }

        private void LoadLicenseAsync()
        {
            // A read already in progress is not doubled; the slave path below never sets this
            // flag, so it can run at any time.
            if (_licenseBusy) return;
            // Slave mode does not evaluate its own license: the card just shows the connection
            // state and login stays enabled.
            if (_host.IsSlave)
            {
                _licDot.ForeColor = UiKit.Success;
                _licTitle.Text = "副机模式";
                _licTitle.ForeColor = UiKit.TextMain;
                _licSub.Text = _host.BaseUrl == null
                    ? "未连接到主机：请点「网络模式」自动发现主机，或切回单机模式后重启。"
                    : "已连接主机 " + _host.BaseUrl.Replace("http://", "") + "；授权与数据由主机统一管理。";
                // Login is re-enabled unless a login request is running.
                _locked = false; _loginBtn.Enabled = !_loginBusy; ApplyAdaptiveLayout();
                // Only the shop name is taken from the master's status; errors are ignored and the
                // card keeps its connection text.
                if (_host.BaseUrl != null)
                    Task.Run(delegate
                    {
                        try
                        {
                            var si = _licenseRepo.Status();
                            string nm = si.DisplayName;
                            Ui(delegate { SetShopName(nm); });
                        }
                        catch { }
                    });
                return;
            }
            // Busy is cleared only inside the UI callbacks, so it stays set until the result has
            // been shown.
            _licenseBusy = true;
            _licDot.ForeColor = UiKit.TextSub;
            _licTitle.Text = "授权状态读取中…";
            _licTitle.ForeColor = UiKit.TextMain;
            _licSub.Text = "";
            Task.Run(delegate
            {
                try
                {
                    LicenseInfo info = _licenseRepo.Status();
                    LicenseInfo final_ = info;
                    // When SyncOnce reports a change, status is read again so the card shows the
                    // state after the sync rather than the stale first answer.
                    if (LicenseSync.SyncOnce(_licenseRepo, info)) final_ = _licenseRepo.Status();
                    Ui(delegate
                    {
                        _licenseBusy = false;
                        ApplyLicense(final_);
                    });
                }
                catch (Exception)
                {
                    // On failure the login button is left as it was, so an unreadable license does
                    // not block signing in.
                    Ui(delegate
                    {
                        _licenseBusy = false;
                        _licDot.ForeColor = UiKit.TextSub;
                        _licTitle.Text = "无法读取授权状态";
                        _licTitle.ForeColor = UiKit.TextMain;
                        _licSub.Text = "请确认本机服务正常；不影响直接登录。";
                    });
                }
            });
        }

        /// <summary>
        /// Applies a license result on the UI thread: the shop name, the machine code if present,
        /// the card text and colour chosen by status, and finally the lock on the login button.
        /// </summary>
        private void ApplyLicense(LicenseInfo info)
        {
            _license = info;
            SetShopName(info.DisplayName);
            // An empty machine code in the response does not overwrite a fingerprint already
            // shown.
            if (info.MachineCode.Length > 0)
            {
                _machineCode = info.MachineCode;
                _mc.Text = "机器码：" + info.MachineCode;
            }
            string title;
            string sub;
            Color statusColor;
            // Any status other than the five named ones falls to the default case, which shows the
            // server message as the title if there is one.
            switch (info.Status)
            {
                case "LICENSED":
                    title = info.Perpetual ? "已授权（永久）" : "已授权";
                    sub = info.Perpetual ? "感谢使用。" : "有效期至 " + info.ExpireAt + "。";
                    statusColor = UiKit.Success;
                    break;
                case "TRIAL":
                    title = "试用中";
                    sub = "试用剩余 " + info.TrialDaysLeft + " 天；到期前可点「注册申请」提交注册。";
                    statusColor = UiKit.Warning;
                    break;
                case "TRIAL_EXPIRED":
                    title = "试用已到期";
                    sub = info.Message + "点「注册申请」提交注册，服务商设定后自动开通。";
                    statusColor = UiKit.Danger;
                    break;
                case "LICENSED_EXPIRED":
                    title = "授权已到期";
                    sub = "有效期至 " + info.ExpireAt + "。点「注册申请」提交续期，服务商处理后自动开通。";
                    statusColor = UiKit.Danger;
                    break;
                case "REVOKED":
                    title = "授权已被终止";
                    sub = info.Message.Length > 0 ? info.Message : "请联系软件服务商。";
                    statusColor = UiKit.Danger;
                    break;
                default:
                    title = info.Message.Length > 0 ? info.Message : "授权状态未知";
                    sub = "点「注册申请」可提交注册。";
                    statusColor = UiKit.TextSub;
                    break;
            }
            _licDot.ForeColor = statusColor;
            _licTitle.Text = title;
            // Grey is used only for the dot; a grey status keeps the title in the main text colour
            // so it stays readable.
            _licTitle.ForeColor = statusColor == UiKit.TextSub ? UiKit.TextMain : statusColor;
            _licSub.Text = sub;
            ApplyAdaptiveLayout();
            // Usability is decided by the server's flag, not by the status string, so for example
            // a TRIAL_EXPIRED result that still reports Usable leaves login enabled.
            _locked = !info.Usable;
            _loginBtn.Enabled = !_locked && !_loginBusy;
        }

        private void SetShopName(string name)
        {
            // A null name becomes empty, and a name equal to the product title counts as no shop
            // name, so the title never repeats itself.
            string n = (name ?? "").Trim();
            if (n == "轻蝶餐饮") n = "";
            // Unchanged names return early to avoid needless repaints of the banner.
            if (n == _shopName) return;
            _shopName = n;
            Text = n.Length > 0 ? ("轻蝶餐饮 - " + n) : "轻蝶餐饮";
            _banner.Invalidate();
        }

        /// <summary>
        /// Checks input, posts the credentials to the login endpoint and, on success, stores the
        /// session on this form; every outcome ends with a message in _err or with DialogResult
        /// set.
        /// </summary>
        private void DoLogin()
        {
            _err.Text = "";
            // A slave with no master has no server to ask, so the request is not sent.
            if (_host.IsSlave && _host.BaseUrl == null)
            {
                _err.Text = "副机模式未连接到主机：请点「网络模式」自动发现主机，或切回单机模式";
                return;
            }
            string u = _user.Text.Trim();
            string p = _pwd.Text;
            // The account name is trimmed but the password is sent exactly as typed, spaces
            // included.
            if (u.Length == 0 || p.Length == 0)
            {
                _err.Text = "请输入账号和密码";
                return;
            }
            // Disabling the button here stops a second Enter or click from sending a duplicate
            // request.
            _loginBusy = true;
            _loginBtn.Enabled = false;
            // Client errors get a hint about the master when in slave mode, any other exception is
            // shown with a generic prefix, and finally always re-enables the button according to
            // the license lock.
            try
            {
                var body = new JObject();
                body["username"] = u;
                body["password"] = p;
                ApiResult r = Api.Post("/api/auth/login", body);
                if (!r.Ok)
                {
                    _err.Text = r.Message.Length > 0 ? r.Message : "登录失败";
                    return;
                }
                // The response data is assumed to be a JSON object; any other shape throws and is
                // reported by the generic catch.
                SessionRef.ApplyLogin((JObject)r.Data);
                // Later calls through Api carry the user's session token instead of the service
                // token set in the constructor.
                Api.Token = SessionRef.Token;
                // Setting DialogResult on a modal form closes it; the caller then reads SessionRef
                // and Api.
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex) { _err.Text = ex.Message + (_host.IsSlave ? "（主机可能没开：点「网络模式」可自动发现主机或切回单机模式）" : ""); }
            catch (Exception ex) { _err.Text = "登录失败：" + ex.Message; }
            finally { _loginBusy = false; _loginBtn.Enabled = !_locked; }
        }

        private void OpenRegister()
        {
            // Registration can change the license, so status is reloaded once the dialog closes.
            using (var dlg = new RegisterDialog(_licenseRepo, _license)) dlg.ShowDialog(this);
            LoadLicenseAsync();
        }

        private void OpenForgotPassword()
        {
            using (var dlg = new ForgotPasswordDialog(_licenseRepo)) dlg.ShowDialog(this);
        }

        private void OpenNetworkMode()
        {
            using (var dlg = new NetworkModeDialog(_host)) dlg.ShowDialog(this);
        }

        private void CheckUpdate()
        {
            // The button's caption is kept so it can be restored after the check, whatever its
            // result.
            string original = _upgradeBtn.Text;
            _upgradeBtn.Enabled = false; _upgradeBtn.Text = "检测中…";
            Task.Run(delegate
            {
                // Blocking check off the UI thread; the result is shown only through Ui.
                var r = UpgradeHelper.Check(Api, true);
                Ui(delegate
                {
                    _upgradeBtn.Enabled = true; _upgradeBtn.Text = original;
                    if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                    // The badge is updated only when a check really happened, so the badge state
                    // is not replaced by a result that did not check.
                    if (r.Checked) SetUpgradeNew(r.NeedUpdate);
                    // When no update is needed the result describes itself and the flow stops;
                    // otherwise the user confirms before RunUpgrade starts.
                    if (!r.NeedUpdate) { UiKit.Info(this, r.Describe(), "提示"); return; }
                    if (UiKit.ConfirmUpgrade(this, r.LatestName, AppVersion, r.Changelog, r.Force))
                        UpgradeHelper.RunUpgrade(this, r.DownloadUrl, r.LatestName);
                });
            });
        }

        private void RefreshUpgradeBadge()
        {
            Task.Run(delegate
            {
                var r = UpgradeHelper.Check(Api, true);
                // Background check for the badge only: failures and unchecked results are ignored
                // silently and never raise a dialog.
                if (!r.Ok || !r.Checked) return;
                Ui(delegate { SetUpgradeNew(r.NeedUpdate); });
            });
        }

        private bool _upgradeNew = false;
        private void SetUpgradeNew(bool on)
        {
            // Only real changes touch the badge's visibility.
            if (_upgradeNew == on) return;
            _upgradeNew = on;
            _upgradeBadge.Visible = on;
        }

        private void CopyMachineCode()
        {
            // Copying is refused until some machine code has been read.
            if (_machineCode.Length == 0) { UiKit.Error(this, "机器码尚未读取到，请稍候重试", "错误"); return; }
            // Clipboard access can throw when another process holds the clipboard; such a failure
            // is ignored and no confirmation appears.
            try { Clipboard.SetText(_machineCode); UiKit.Info(this, "机器码已复制", "提示"); } catch { }
        }

        private void Ui(Action action)
        {
            // BeginInvoke queues the action on the UI thread and returns at once; it throws when
            // the form's handle is gone, for instance after closing, and that case is swallowed so
            // late background results are dropped.
            try { BeginInvoke(action); } catch { }
        }
    }
}
