/*
 * Shows a borderless, rounded-corner update dialog that downloads an installer on a background
 * task, checks the file, and then hands off to a finisher script that installs it and restarts the
 * app. OnShown starts Run on the thread pool. Run calls PrepareSavePath and then
 * DownloadWithRetry, which calls DownloadOnce up to twice: first through the system proxy, then
 * direct. Run then checks the file and steps the phase through Verify, Install and Done. Displayed
 * state is changed from the worker only by closures posted through Ui, and each closure rechecks
 * _cancelled, so a cancel on the UI thread freezes the display. OnPaint draws everything from
 * these fields, a 500 ms timer refreshes the download text, and DoAction routes the single button
 * to cancel, close, or launch the installer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms {
    /// <summary>
    /// Closing is refused until the phase reaches Failed or Done, or until DoAction sets
    /// _closeAllowed.
    /// </summary>
    internal sealed class UpgradeProgressDialog : BrandForm {
        /// <summary>
        /// Used with SetWindowRgn in OnHandleCreated to clip the borderless window to a rounded
        /// rectangle.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

        [DllImport("user32.dll")]
        private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);

        private readonly string _url;
        private readonly string _latestName;
        /// <summary>
        /// Captured once at construction and shown in the header as the version being replaced.
        /// </summary>
        private readonly string _curName = WinVersion.Name;
        /// <summary>
        /// Assigned by Run on the worker before any download; it stays null until then, which
        /// TryDeletePartialPackage checks.
        /// </summary>
        private string _savePath;
        private Phase _phase = Phase.Download;
        /// <summary>
        /// Written only when entering Failed; StepStateOf, TotalPercent and the failure text read
        /// it to decide which step and bar length to show.
        /// </summary>
        private Phase _failPhase = Phase.Download;   // 失败发生在哪一步，卡死的步骤变红
        /// <summary>
        /// Kept in 0..100; DownloadOnce caps it with Math.Min even if the server sends more bytes
        /// than it announced.
        /// </summary>
        private int _percent;
        private long _got;
        /// <summary>
        /// Zero means the length is unknown (no Content-Length); the size check in Run is then
        /// skipped and the download percent stays 0.
        /// </summary>
        private long _total;
        /// <summary>
        /// Stays 0 until the first 0.45 s window ends; ComposeDetail hides the speed below 1024 B/s
        /// and the time estimate below 4096 B/s.
        /// </summary>
        private double _speedBps;    // 已下载速度（字节/秒，平滑过）
        /// <summary>
        /// Reset at the start of each attempt, so the waited-seconds counter restarts for the
        /// direct retry.
        /// </summary>
        private DateTime _dlStart = DateTime.UtcNow;
        private string _retryNote = "";   // 自动重试时提示
        private string _detail = "正在连接更新服务器…";
        private string _failReason = "";
        /// <summary>
        /// Volatile because the UI thread sets it while the worker polls it inside the read loop
        /// and the retry loop.
        /// </summary>
        private volatile bool _cancelled;
        private bool _closeAllowed;
        /// <summary>
        /// Written by the worker and read by AbortRequest on the UI thread; DownloadOnce clears it
        /// on success and Run's finally clears it otherwise.
        /// </summary>
        private HttpWebRequest _req;      // 下载中时，取消可随时 Abort
        private bool _btnHover;
        /// <summary>
        /// With _dragFrom, lets the user drag the window by its body, since there is no title bar.
        /// </summary>
        private bool _dragging;
        private Point _dragFrom;

        // 下载阶段用墙钟秒数，每 500 ms 刷详情文案。
        private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer { Interval = 500 };

        /// <summary>
        /// The timer starts before Run does, and its handler acts only in Download, so the
        /// waited-seconds text advances even before the first byte arrives.
        /// </summary>
        public UpgradeProgressDialog(string downloadUrl, string latestName) {
            _url = downloadUrl;
            _latestName = latestName;
            Text = "软件更新";
            Font = UiKit.FontNormal;
            // 与「发现新版本」承接卡同一状态语言，关掉系统窗口棱角与层次。
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 310);
            BackColor = UiKit.Bg;
            ShowInTaskbar = false;
            // All drawing happens in OnPaint with double buffering; ResizeRedraw repaints the
            // whole form on a size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UiKit.FitDialog(this);   // 适配缩放 / 高 DPI
            // A Windows Forms timer fires on the UI thread, so this reads fields in the same order
            // as the closures posted by Ui.
            _tick.Tick += (s, e) => {
                if (_phase != Phase.Download) return;
                _detail = ComposeDetail();
                Invalidate();
            };
            _tick.Start();
            FormClosed += (s, e) => _tick.Stop();
            Disposed += (s, e) => _tick.Stop();
        }

        /// <summary>
        /// The region is built once from the size at handle creation and is not rebuilt later.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;   // gdi32/user32 窗口区域只有 Windows 有
            // 关键：让无边框窗口自己圆角，而不是只靠 Pen.DrawPath 在容器内侧画一圈。
            IntPtr region = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, UiKit.Dpi(18), UiKit.Dpi(18));
            // After SetWindowRgn succeeds, the system owns the region handle, so it is not deleted
            // here.
            SetWindowRgn(Handle, region, true);
        }

        /// <summary>
        /// By the time the dialog is shown its handle exists, so the worker's BeginInvoke posts
        /// have a target. The returned Task is not observed because Run catches its own exceptions.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Task.Run(Run);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Blocks Alt+F4 and owner-initiated closes while download, verify or install is in
            // progress.
            if (CloseBlocked) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// For example, Download with _closeAllowed false gives true; after CancelDownload the
        /// phase is Failed, so it gives false.
        /// </summary>
        internal bool CloseBlocked => !_closeAllowed && _phase != Phase.Failed && _phase != Phase.Done;

        internal bool CloseBlockedForTest()
        {
            return CloseBlocked;
        }

        // 仅下载阶段可取消；卡住后给个「取消」按钮，让用户能脱身关掉窗口恢复可用。
        internal void CancelDownload() {
            // Makes repeated clicks or calls harmless.
            if (_cancelled) return;
            _cancelled = true;       // 设标志后台线程就不再更新界面、不再做收尾
            // Marks the failure as a download failure so TotalPercent keeps the partial bar, which
            // FillProgress draws in the hint color.
            _failPhase = Phase.Download;
            // Setting Failed here on the UI thread unblocks closing right away, even if the worker
            // is still stuck in a blocking call.
            _phase = Phase.Failed;
            _detail = "已取消升级。可稍后在「检测升级」处重新更新。";
            // Stops the timer so the cancel message is not overwritten; the tick handler also
            // ignores any phase other than Download.
            _tick.Stop();
            AbortRequest();          // 立即打断正在阻塞的 Read（防火墙直接 RST 时也能秒断）
            Invalidate();
        }

        /// <summary>
        /// Runs on a pool thread. Phase changes are posted in order, so when the catch closure
        /// reads _phase, the UI has already applied every earlier post, and the failure is
        /// attributed to the step last shown.
        /// </summary>
        private void Run() {
            try {
                _savePath = PrepareSavePath();
                DownloadWithRetry();          // 短超时 + 代理/直连双试
                // A cancelled download returns from DownloadWithRetry without throwing, so this
                // exit leaves the cancel message in place.
                if (_cancelled) return;       // 下载期间被取消 → 静默退出，不接管界面

                Ui(() => {
                    if (_cancelled) return;
                    _phase = Phase.Verify;
                    _detail = "正在校验安装包完整性…";
                });
                // There are three checks. The file must be at least 512,000 bytes, it must match
                // Content-Length when that is known, and it must start with the DOS executable
                // bytes 'M','Z'. A 300 KB error page, for example, fails the first check.
                FileInfo fi = new FileInfo(_savePath);
                if (!fi.Exists || fi.Length < 512_000L) {
                    throw new Exception("安装包不完整（文件缺失或过小）");
                }
                if (_total > 0 && fi.Length != _total) {
                    throw new Exception("安装包大小不一致（期望 " + _total + " 字节，实际 " + fi.Length + " 字节）");
                }
                using (FileStream fs = File.OpenRead(_savePath)) {
                    int b0 = fs.ReadByte();
                    int b1 = fs.ReadByte();
                    if (b0 != 'M' || b1 != 'Z') {
                        throw new Exception("安装包格式校验失败（非可执行文件）");
                    }
                }
                // These pauses hold each phase on screen for 350 ms before the next one is posted.
                Thread.Sleep(350);

                Ui(() => {
                    if (_cancelled) return;
                    _phase = Phase.Install;
                    _detail = "正在准备安装程序…";
                });
                Thread.Sleep(350);

                Ui(() => {
                    if (_cancelled) return;
                    _phase = Phase.Done;
                    _detail = "更新包已就绪：点「确定」后将自动安装并重新打开程序，稍候进入登录界面。";
                    Invalidate();
                });
            } catch (Exception ex) {
                // Any failure in download, verify or install lands here; the closure does nothing
                // if the user already cancelled.
                Ui(() => {
                    if (_cancelled) return;
                    _failPhase = _phase;
                    _phase = Phase.Failed;
                    _failReason = ex.Message;
                    // Only download failures get the extra hint about checking for updates again
                    // later.
                    _detail = _failPhase == Phase.Download
                        ? "原因：" + ex.Message + "（稍后可在「检测升级」处重新更新）"
                        : "原因：" + ex.Message;
                    Invalidate();
                });
            } finally {
                // Only a cancel deletes the package here. Failed attempts are deleted inside
                // DownloadWithRetry, and a file that fails verification is left in place.
                _req = null;
                if (_cancelled) TryDeletePartialPackage();
            }
        }

        /// <summary>
        /// Errors such as the file still being locked are ignored, because this cleanup is best
        /// effort.
        /// </summary>
        private void TryDeletePartialPackage() {
            try {
                if (_savePath != null && File.Exists(_savePath)) File.Delete(_savePath);
            } catch (Exception swallow) { _ = swallow; }
        }

        // 第 1 次走系统代理；失败后等 600ms，第 2 次改用直连（绕开可能卡在本机代理里的情况）再取。
        private void DownloadWithRetry() {
            // Carries the shortened message from attempt 1 into the notice shown for attempt 2.
            string lastErr = "";
            for (int attempt = 1; attempt <= 2; attempt++) {
                if (_cancelled) return;
                bool direct = attempt > 1;
                string tip = direct ? ("第 1 次未完成（" + lastErr + "），正在改用直连重试…") : "正在连接更新服务器…";
                // Resets the counters and _dlStart so the bar, byte count and waited seconds
                // restart from zero for each attempt.
                Ui(() => {
                    if (_cancelled) return;
                    _phase = Phase.Download;
                    _percent = 0; _got = 0; _total = 0; _speedBps = 0;
                    _dlStart = DateTime.UtcNow;
                    _retryNote = direct ? ("第 1 次未完成（" + lastErr + "），改用直连重试") : "";
                    _detail = tip;
                    Invalidate();
                });
                try {
                    DownloadOnce(direct);
                } catch (Exception ex) {
                    // Abort makes the pending GetResponse or Read throw; breaking out here instead
                    // of rethrowing keeps Run from reporting the cancel as a failure.
                    if (_cancelled) break;
                    lastErr = Short(ex.Message);
                    // Removes the partial file before the retry, or before the rethrow on the last
                    // attempt.
                    try { if (File.Exists(_savePath)) File.Delete(_savePath); } catch (Exception ignore) { _ = ignore; }
                    // The second failure reaches Run's catch, which shows the full message rather
                    // than the shortened one.
                    if (attempt == 2) throw;
                    Thread.Sleep(600);
                    continue;
                }
                // Reached only when DownloadOnce finished without throwing.
                break;
            }
        }

        /// <summary>
        /// Timeout bounds GetResponse and ReadWriteTimeout bounds each Read; direct mode clears
        /// Proxy so the system proxy is bypassed. The request is published in _req before the
        /// blocking calls so CancelDownload can abort them.
        /// </summary>
        private void DownloadOnce(bool direct) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_url);
            req.Timeout = 15000;           // 建连 15 秒兜底；防火墙静默吞包时 GetResponse 会在此超时
            req.ReadWriteTimeout = 30000;  // 读取 30 秒兜底
            req.KeepAlive = false;
            req.UserAgent = "GarnoVik/" + WinVersion.Name;
            if (direct) req.Proxy = null;   // 直连
            _req = req;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream rs = resp.GetResponseStream())
            using (FileStream fs = new FileStream(_savePath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                // ContentLength is -1 when the server sends no length; the posted closure stores 0
                // in that case.
                long total = resp.ContentLength;
                Ui(() => { if (_cancelled) return; _total = total > 0 ? total : 0; _percent = 0; });

                byte[] buf = new byte[64 * 1024];
                long got = 0;
                long flushGot = 0;
                double ema = 0;
                DateTime flushAt = DateTime.UtcNow;
                int n;
                // Reads 64 KiB at a time until Read returns 0 at end of stream.
                while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
                    // Returns without throwing; the file stays on disk until Run's finally deletes
                    // it.
                    if (_cancelled) { AbortRequest(); return; }
                    fs.Write(buf, 0, n);
                    got += n;
                    DateTime now = DateTime.UtcNow;
                    double dt = (now - flushAt).TotalSeconds;
                    // Posts to the UI at most about every 0.45 s. The first window takes the
                    // instant rate; after that the speed is 60% old plus 40% new. For example,
                    // 1,000,000 then 2,000,000 B/s gives 1,400,000.
                    if (dt >= 0.45) {
                        double inst = (got - flushGot) / dt;
                        ema = ema <= 0 ? inst : ema * 0.6 + inst * 0.4;
                        flushGot = got;
                        flushAt = now;
                        // The lambda captures variables, not values, and got keeps changing in the
                        // loop, so copies pin what this post shows.
                        long gotSnap = got;
                        long totalSnap = total;
                        double bpsSnap = ema;
                        Ui(() => {
                            // Integer math: 3,500,000 × 100 / 10,000,000 gives 35. With an unknown
                            // total the percent stays 0.
                            ApplyDownloadTick(totalSnap > 0 ? (int)Math.Min(100, gotSnap * 100 / totalSnap) : 0, gotSnap, bpsSnap);
                        });
                    }
                }
                // Flushes before the using blocks close, so Run's size and header checks see all
                // the bytes; the final post shows 100% even when the length was unknown.
                fs.Flush();
                long fin = got;
                long finTotal = total;
                Ui(() => {
                    if (_cancelled) return;
                    _got = fin;
                    if (finTotal > 0) _total = finTotal;
                    _percent = 100;
                    _retryNote = "";
                    _detail = ComposeDetail();
                    Invalidate();
                });
            }
            // Reached only on success; on exceptions Run's finally clears _req.
            _req = null;
        }

        // 记录一帧下载进度并刷新界面；已取消时冻结，不再更新。
        internal bool ApplyDownloadTick(int percent, long got, double bps) {
            // The false result tells the caller that the frame was ignored after a cancel.
            if (_cancelled) { return false; }
            // Forces the phase back to Download, since every tick belongs to the download step.
            _phase = Phase.Download;
            _percent = percent;
            _got = got;
            _speedBps = bps;
            _detail = ComposeDetail();
            Invalidate();
            return true;
        }

        /// <summary>
        /// Reuses the current byte count and speed so only the percent changes.
        /// </summary>
        internal bool ApplyDownloadTickForTest(int percent) {
            return ApplyDownloadTick(percent, _got, _speedBps);
        }

        private void AbortRequest() {
            // Abort errors are ignored; it is called both from the UI thread on cancel and from
            // the worker inside the read loop.
            try { if (_req != null) _req.Abort(); } catch (Exception swallow) { _ = swallow; }
        }

        /// <summary>
        /// Before the first byte it shows the waited seconds, with a slow-network note from 15 s
        /// on. After that it shows done / total, speed and time left. For example, 5 MB of 20 MB at
        /// 1 MB/s gives ceil(15) = 15 s, and 150 s would read as 2 min 30 s.
        /// </summary>
        private string ComposeDetail() {
            string head = _retryNote.Length > 0 ? (_retryNote + " · ") : "";
            if (_got <= 0) {
                // 字节数/速度都靠收到首块数据后更新；还没收到数据时显示已等待秒数，免于「冻住」误判。
                double elapsed = (DateTime.UtcNow - _dlStart).TotalSeconds;
                // Clamps to zero in case the clock moves backwards between _dlStart and now.
                if (elapsed < 0) elapsed = 0;
                string line = head + "正在连接更新服务器… 已等待 " + (int)elapsed + " 秒";
                if (elapsed >= 15) {
                    line += "（网络较慢或服务器繁忙，请稍候）";
                }
                return line;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(head);
            sb.Append("已下载 ").Append(Human(_got));
            if (_total > 0) sb.Append(" / ").Append(Human(_total));
            if (_speedBps >= 1024) sb.Append(" · ").Append(Human(_speedBps)).Append("/s");
            // The estimate is shown only when the total is known, the speed is at least 4096 B/s,
            // and bytes remain.
            if (_total > 0 && _speedBps >= 4096 && _total > _got) {
                int rem = (int)Math.Ceiling((_total - _got) / _speedBps);
                sb.Append(" · 剩余约 ");
                sb.Append(rem < 60 ? rem + " 秒" : (rem / 60) + " 分 " + (rem % 60) + " 秒");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns an empty message into a fixed network-interrupted text, flattens line breaks, and
        /// cuts to 40 characters plus an ellipsis so the retry notice fits on one line.
        /// </summary>
        private static string Short(string s) {
            if (string.IsNullOrEmpty(s)) return "网络中断";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= 40 ? s : s.Substring(0, 40) + "…";
        }

        /// <summary>
        /// Always returns a path in the temp folder. When the old file cannot be deleted, the
        /// fallback name adds month, day, hour, minute and second in local time.
        /// </summary>
        private static string PrepareSavePath() {
            // 固定临时路径并删除旧文件；删除失败（文件仍被占用）时改用带时间戳的新文件名。
            string path = Path.Combine(Path.GetTempPath(), "garnovik-win-setup.exe");
            try {
                if (File.Exists(path)) File.Delete(path);
                return path;
            } catch (Exception ignore) {
                _ = ignore;
                return Path.Combine(Path.GetTempPath(), "garnovik-win-setup-" + DateTime.Now.ToString("MMddHHmmss") + ".exe");
            }
        }

        /// <summary>
        /// For example, 1,572,864 gives "1.5 MB", 2048 gives "2 KB" and 1023 gives "1023 B". The
        /// decimal separator follows the current culture.
        /// </summary>
        private static string Human(double bytes) {
            if (bytes >= 1024.0 * 1024) return (bytes / 1024.0 / 1024).ToString("0.0") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0") + " KB";
            return bytes.ToString("0") + " B";
        }

        /// <summary>
        /// Posts without waiting. Exceptions such as a destroyed handle after the dialog closes are
        /// swallowed, so late posts from the worker are dropped.
        /// </summary>
        private void Ui(Action action) { try { BeginInvoke(action); } catch (Exception ignore) { _ = ignore; } }

        #region 绘制

        /// <summary>
        /// Sets the bar length. A download failure or cancel keeps the partial percent, while a
        /// failure in a later step shows a full bar.
        /// </summary>
        private int TotalPercent() {
            switch (_phase) {
                case Phase.Download: return _percent;
                case Phase.Verify: case Phase.Install: case Phase.Done: return 100;
                case Phase.Failed: return _failPhase == Phase.Download ? _percent : 100;
                default: return _percent;
            }
        }

        /// <summary>
        /// The default branch covers Failed and tells a user cancel apart from an error.
        /// </summary>
        private string ActionText() {
            switch (_phase) {
                case Phase.Download: return "正在下载更新包…";
                case Phase.Verify: return "正在校验安装包…";
                case Phase.Install: return "正在启动安装程序…";
                case Phase.Done: return "更新成功";
                default: return _cancelled ? "已取消升级" : "更新失败";
            }
        }

        // 按钮文案：下载中可「取消」，出结果后「确定」，校验期隐藏。
        internal string ButtonCaption {
            get {
                return _phase == Phase.Download ? "取消"
                    : (_phase == Phase.Verify || _phase == Phase.Install) ? ""
                    : "确定";
            }
        }

        internal string ButtonCaptionForTest() { return ButtonCaption; }

        internal string ActionTextForTest() { return ActionText(); }

        internal int StepStateForTest(int index) { return StepStateOf(index); }

        internal int PercentForTest() { return _percent; }

        /// <summary>
        /// Maps 1 to Verify and 2 to Install; any other number gives Download. The numbers are not
        /// the enum's values.
        /// </summary>
        internal void EnterPhaseForTest(int phase) {
            switch (phase) {
                case 1: _phase = Phase.Verify; break;
                case 2: _phase = Phase.Install; break;
                default: _phase = Phase.Download; break;
            }
            Invalidate();
        }

        internal void DoActionForTest() { DoAction(); }

        /// <summary>
        /// The percent label shares this color, so it turns green on success, red on error and
        /// muted on cancel.
        /// </summary>
        private Color ActionColor() {
            if (_phase == Phase.Done) return UiKit.Success;
            if (_phase == Phase.Failed) return _cancelled ? UiKit.TextSub : UiKit.Danger;
            return UiKit.TextMain;
        }

        // 0 未开始 1 进行中 2 已完成 3 失败
        private int StepStateOf(int index) {
            if (_cancelled) return 0;   // 取消后各步骤复位为「未开始」，不残留进行中
            // cur is the index of the active step: Verify is 1, Install is 2, Done is 3. For
            // Failed it comes from _failPhase; a failure in Verify, for example, gives step 0
            // done, step 1 failed, step 2 not started.
            int cur = _phase == Phase.Done ? 3 : _phase == Phase.Verify ? 1
                      : _phase == Phase.Install ? 2
                      : _phase == Phase.Failed ? (_failPhase == Phase.Verify ? 1 : _failPhase == Phase.Install ? 2 : 0) : 0;
            // Done marks all three steps complete, whatever cur holds.
            if (_phase == Phase.Done) {
                return 2; // 三步全亮
            }
            if (index < cur) return 2;
            if (index == cur) return _phase == Phase.Failed ? 3 : 1;
            return 0;
        }

        /// <summary>
        /// Repaints the whole layout from the fields every time, scaling every size through
        /// UiKit.Dpi. The percent label is shown in Download, Failed and Done and hidden during
        /// Verify and Install.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // 背景 + 边框
            using (var b0 = new SolidBrush(UiKit.Bg)) g.FillRectangle(b0, ClientRectangle);
            using (var pen = new Pen(UiKit.BtnBorder, 1f * UiKit.DpiScale)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

            // 标题
            using (var accent = UiKit.RoundedRect(new Rectangle(UiKit.Dpi(24), UiKit.Dpi(24), UiKit.Dpi(5), UiKit.Dpi(26)), UiKit.Dpi(2)))
                using (var accentBrush = new SolidBrush(UiKit.Primary)) g.FillPath(accentBrush, accent);
            TextRenderer.DrawText(g, "软件更新", UiKit.FontTitle, new Point(UiKit.Dpi(40), UiKit.Dpi(22)), UiKit.TextMain);
            TextRenderer.DrawText(g, "v" + _curName + " → v" + _latestName, UiKit.FontSmall, new Point(UiKit.Dpi(40), UiKit.Dpi(58)), UiKit.TextSub);

            // 进度卡片
            Rectangle card = new Rectangle(UiKit.Dpi(24), UiKit.Dpi(86), ClientSize.Width - UiKit.Dpi(48), UiKit.Dpi(122));
            using (var cp = UiKit.RoundedRect(card, UiKit.Dpi(10))) {
                using (var cb = new SolidBrush(UiKit.CardBg)) g.FillPath(cb, cp);
                using (var cpen = new Pen(UiKit.Divider, 1f)) g.DrawPath(cpen, cp);
            }
            int pad = UiKit.Dpi(20);
            int rowY = card.Y + UiKit.Dpi(18);
            TextRenderer.DrawText(g, ActionText(), UiKit.FontBold, new Point(card.X + pad, rowY), ActionColor());
            string pct = (_phase == Phase.Download || _phase == Phase.Failed) ? TotalPercent() + "%"
                : _phase == Phase.Done ? "100%" : "";
            if (pct.Length > 0) {
                Size ps = TextRenderer.MeasureText(pct, UiKit.FontBold);
                TextRenderer.DrawText(g, pct, UiKit.FontBold, new Point(card.Right - pad - ps.Width, rowY), ActionColor());
            }

            Rectangle barTrack = new Rectangle(card.X + pad, rowY + UiKit.Dpi(34), card.Width - pad * 2, UiKit.Dpi(10));
            using (var tp = UiKit.RoundedRect(barTrack, UiKit.Dpi(5))) {
                using (var track = new SolidBrush(UiKit.SurfaceAlt)) g.FillPath(track, tp);
            }
            // For example, a 432 px track at 35% gives 430 × 0.35 = 150.5, which Math.Round takes
            // to the even value 150.
            int fw = (int)Math.Round((barTrack.Width - UiKit.Dpi(2)) * TotalPercent() / 100.0);
            if (fw > 0) {
                Rectangle fr = new Rectangle(barTrack.X + UiKit.Dpi(1), barTrack.Y + UiKit.Dpi(1), fw, barTrack.Height - UiKit.Dpi(2));
                // Below the scaled width of 10, the bar is filled as a plain rectangle because it
                // is too narrow for the rounded corners.
                if (fr.Width >= UiKit.Dpi(10)) {
                    using (var fp = UiKit.RoundedRect(fr, UiKit.Dpi(4))) FillProgress(g, fp, fr);
                } else {
                    FillProgressRect(g, fr);
                }
            }

            // 三步骤
            string[] steps = { "下载更新包", "校验安装包", "安装更新" };
            for (int si = 0; si < steps.Length; si++) {
                DrawStep(g, card.X + pad + si * UiKit.Dpi(148), card.Y + UiKit.Dpi(78), si, steps[si]);
            }

            // 详情（进度卡片下方）
            TextRenderer.DrawText(g, _detail, UiKit.FontSmall,
                new Rectangle(UiKit.Dpi(26), UiKit.Dpi(220), ClientSize.Width - UiKit.Dpi(52), UiKit.Dpi(20)),
                UiKit.TextSub, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            DrawButton(g);
        }

        /// <summary>
        /// Runs the normal paint code onto any Graphics, so the dialog can be drawn without showing
        /// it on screen.
        /// </summary>
        internal void RenderTo(Graphics g) {
            using (var pe = new PaintEventArgs(g, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height))) {
                OnPaint(pe);
            }
        }

        /// <summary>
        /// A failed bar is muted when cancelled and red on error; otherwise it uses the primary
        /// color.
        /// </summary>
        private void FillProgress(Graphics g, GraphicsPath path, Rectangle fr) {
            if (_phase == Phase.Failed) {
                using (var b = new SolidBrush(_cancelled ? UiKit.TextHint : UiKit.Danger)) g.FillPath(b, path);
            } else {
                using (var b = new SolidBrush(UiKit.Primary)) g.FillPath(b, path);
            }
        }

        private void FillProgressRect(Graphics g, Rectangle fr) {
            if (_phase == Phase.Failed) {
                using (var b = new SolidBrush(_cancelled ? UiKit.TextHint : UiKit.Danger)) g.FillRectangle(b, fr);
            } else {
                using (var b = new SolidBrush(UiKit.Primary)) g.FillRectangle(b, fr);
            }
        }

        /// <summary>
        /// The state selects the marker: filled with a white check when done, filled with a cross
        /// when failed, a ring with an inner dot when active, and a thin ring when pending. The
        /// label color follows the same state.
        /// </summary>
        private void DrawStep(Graphics g, int x, int y, int index, string name) {
            int s = StepStateOf(index);
            int ctr = y + UiKit.Dpi(9);
            Color dot = s == 2 ? UiKit.Success : s == 3 ? UiKit.Danger : s == 1 ? UiKit.Primary : UiKit.TextHint;
            Rectangle r = new Rectangle(x, ctr - UiKit.Dpi(6), UiKit.Dpi(12), UiKit.Dpi(12));
            if (s == 2 || s == 3) {
                using (var b = new SolidBrush(dot)) g.FillEllipse(b, r);
                using (var pen = new Pen(Color.White, 1.6f * UiKit.DpiScale)) {
                    if (s == 2) {
                        g.DrawLines(pen, new[] { new Point(r.X + UiKit.Dpi(3), ctr), new Point(r.X + UiKit.Dpi(5), ctr + UiKit.Dpi(3)), new Point(r.X + UiKit.Dpi(9), ctr - UiKit.Dpi(3)) });
                    } else {
                        g.DrawLine(pen, r.X + UiKit.Dpi(4), ctr - UiKit.Dpi(2), r.X + UiKit.Dpi(8), ctr + UiKit.Dpi(2));
                        g.DrawLine(pen, r.X + UiKit.Dpi(4), ctr + UiKit.Dpi(2), r.X + UiKit.Dpi(8), ctr - UiKit.Dpi(2));
                    }
                }
            } else if (s == 1) {
                using (var pen = new Pen(dot, 1.6f * UiKit.DpiScale)) g.DrawEllipse(pen, r);
                using (var b = new SolidBrush(dot)) g.FillEllipse(b, r.X + UiKit.Dpi(3), r.Y + UiKit.Dpi(3), UiKit.Dpi(6), UiKit.Dpi(6));
            } else {
                using (var pen = new Pen(dot, 1.2f * UiKit.DpiScale)) g.DrawEllipse(pen, r);
            }
            Color label = s == 3 ? UiKit.Danger : s == 2 ? UiKit.TextSub : s == 1 ? UiKit.TextMain : UiKit.TextHint;
            TextRenderer.DrawText(g, name, UiKit.FontSmall, new Point(x + UiKit.Dpi(18), y), label);
        }

        /// <summary>
        /// Drawing, hover, drag start and click hit-testing all use this rectangle, so changing it
        /// moves all of them together.
        /// </summary>
        private Rectangle BtnRect() {
            // 按钮 128×40，距右下角 24。
            int bw = UiKit.Dpi(128);
            int bh = UiKit.Dpi(40);
            int m = UiKit.Dpi(24);
            return new Rectangle(ClientSize.Width - m - bw, ClientSize.Height - m - bh, bw, bh);
        }

        /// <summary>
        /// Moves each channel 12% of the way toward 255. For example, R = 40 gives 40 + 215 × 12 /
        /// 100 = 65.
        /// </summary>
        private static Color Lighten(Color c) { return Color.FromArgb(Math.Min(255, c.R + (255 - c.R) * 12 / 100), Math.Min(255, c.G + (255 - c.G) * 12 / 100), Math.Min(255, c.B + (255 - c.B) * 12 / 100)); }

        /// <summary>
        /// Cancel uses a neutral outlined style; OK is filled with the primary color and has white
        /// text. Each path is one pixel smaller so its border stays inside the bounds.
        /// </summary>
        private void DrawButton(Graphics g) {
            string cap = ButtonCaption;
            if (cap.Length == 0) return; // 校验期隐藏按钮
            if (_phase == Phase.Download) {
                Rectangle btnBounds = BtnRect();
                Rectangle r = new Rectangle(btnBounds.X, btnBounds.Y, btnBounds.Width - 1, btnBounds.Height - 1);
                using (var p = UiKit.RoundedRect(r, UiKit.Dpi(7))) {
                    using (var b = new SolidBrush(_btnHover ? UiKit.Elevated : UiKit.BtnNeutral)) g.FillPath(b, p);
                    using (var pen = new Pen(UiKit.BtnBorder)) g.DrawPath(pen, p);
                }
                TextRenderer.DrawText(g, cap, UiKit.FontBold, btnBounds, UiKit.TextMain, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            Rectangle br = BtnRect();
            using (var p = UiKit.RoundedRect(new Rectangle(br.X, br.Y, br.Width - 1, br.Height - 1), UiKit.Dpi(7))) {
                using (var b = new SolidBrush(_btnHover ? Lighten(UiKit.Primary) : UiKit.Primary))
                    g.FillPath(b, p);
                using (var pen = new Pen(UiKit.Primary)) g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, cap, UiKit.FontBold, br, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        #endregion

        #region 交互

        protected override void OnMouseMove(MouseEventArgs e) {
            // Hover counts only in phases where the button is visible, and the form repaints only
            // when the hover state actually changes.
            bool over = BtnRect().Contains(e.Location) && (_phase == Phase.Download || _phase == Phase.Done || _phase == Phase.Failed);
            if (over != _btnHover) { _btnHover = over; Invalidate(); }
            Cursor = over ? Cursors.Hand : Cursors.Default;
            if (_dragging && e.Button == MouseButtons.Left) {
                // Mouse coordinates are relative to the form, which moves with the pointer, so
                // adding the offset from the press point keeps the grab point under the cursor.
                Location = new Point(Location.X + e.X - _dragFrom.X, Location.Y + e.Y - _dragFrom.Y);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            // A press on the button never starts a drag, so clicking does not nudge the window.
            if (e.Button == MouseButtons.Left && !BtnRect().Contains(e.Location)) {
                _dragging = true; _dragFrom = e.Location;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) { _dragging = false; base.OnMouseUp(e); }

        protected override void OnMouseClick(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left && BtnRect().Contains(e.Location)) DoAction();
            base.OnMouseClick(e);
        }

        /// <summary>
        /// Download cancels and Verify or Install are ignored. Done writes and launches the
        /// finisher script through a hidden cmd.exe and then closes and exits the app; Failed just
        /// closes.
        /// </summary>
        private void DoAction() {
            if (_phase == Phase.Download) { CancelDownload(); return; }
            if (_phase == Phase.Verify || _phase == Phase.Install) return;
            if (_phase == Phase.Done) {
                // Set before Close so OnFormClosing lets the close through. It stays set if the
                // launch fails, so the user can still close the dialog after the warning.
                _closeAllowed = true;
                string exe = Path.Combine(GarnoVik.Core.App.UpgradeInstaller.AppDir, "GarnoVik.exe");
                GarnoVik.Core.App.UpgradeInstaller.Log("用户点确定：安装包=" + _savePath + "，当前 v" + _curName + " → 目标 v" + _latestName);
                var user = GarnoVik.Core.App.UpgradeInstaller.DetectCurrentUserInstall();
                string script = GarnoVik.Core.App.UpgradeInstaller.WriteFinisherScript(_savePath, exe, user);
                bool finisher = false;
                if (script != null) {
                    try {
                        Process.Start(new ProcessStartInfo {
                            FileName = "cmd.exe",
                            Arguments = GarnoVik.Core.App.UpgradeInstaller.BuildScriptArgs(script),
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            UseShellExecute = false
                        });
                        finisher = true;
                        GarnoVik.Core.App.UpgradeInstaller.Log("收尾脚本已拉起：" + script);
                    } catch (Exception ex) {
                        GarnoVik.Core.App.UpgradeInstaller.Log("收尾脚本拉起失败：" + ex.Message);
                    }
                } else {
                    GarnoVik.Core.App.UpgradeInstaller.Log("收尾脚本写入 %TEMP% 失败");
                }
                // When the script could not be written or started, the app keeps running and the
                // dialog stays open.
                if (!finisher) {
                    UiMsgBox.Show(this, "自动安装未能启动。请重新打开程序后，在「系统设置 → 升级通道」中重新检测更新。", "软件更新", UiMsgBox.Kind.Warning, false);
                    return;
                }
                // The dialog closes first, then the app exits so the finisher script can replace
                // the program's files.
                Close();
                Program.ExitSafe();
                return;
            }
            // Only Failed reaches this point, and CloseBlocked is already false for it.
            _closeAllowed = true;
            Close();
        }

        #endregion

        /// <summary>
        /// The declaration order Download, Verify, Install matches step indexes 0, 1 and 2 in
        /// StepStateOf.
        /// </summary>
        private enum Phase { Download, Verify, Install, Done, Failed }
    }
}
