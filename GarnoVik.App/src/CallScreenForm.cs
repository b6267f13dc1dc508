/*
 * Shows the current pickup number and recent numbers on a black display, refreshed by polling the
 * call state every two seconds while the form is visible. Poll compares the server's sequence
 * number with the last one seen. Only a change redraws through ApplyState, and each change except
 * the first after opening is announced by voice. ApplyState also stores the current pickup and
 * order numbers, which Recall uses to ask the server to call again and to repeat the announcement.
 * The voice switch and volume slider write straight to the shared Voice settings, and the switch
 * is also saved to preferences in the data directory.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Media;
using Newtonsoft.Json.Linq;
using GarnoVik.Core;
using GarnoVik.Core.App;
using GarnoVik.App.Forms;

namespace GarnoVik.App
{
    /// <summary>
    /// 叫号大屏——门口那块盯着看的大牌子。
    ///
    /// 中间是当前号，底下一行是最近几号；每 2 秒拉一次叫号状态，序号变了就刷新并语音播报
    /// （打开后的第一次只显示，不播）。顶栏能重叫一遍、开关语音、调音量、切全屏，Esc 退出全屏。
    /// </summary>
    public sealed class CallScreenForm : BrandForm
    {
        private readonly ApiClient _api; private readonly Session _session;
        private readonly Label _current;
        private readonly Label _recent;
        private readonly Button _btnRecall;
        private readonly Button _btnFull;
        private readonly Font _bigFont;
        private readonly Font _waitFont;
        private bool _full;
        private readonly CheckBox _chkVoice = new CheckBox();
        private readonly TrackBar _vol = new TrackBar();
        private readonly Timer _timer = new Timer();
        /// <summary>
        /// -1 marks that no state has been applied yet; Poll uses this to skip the announcement on
        /// the first result.
        /// </summary>
        private long _seq = -1L;
        private string _currentNo = "";
        private string _currentOrderNo = "";

        public CallScreenForm(ApiClient api, Session session, string dataDir)
        {
            _api = api; _session = session;
            Text = "叫号大屏";
            BackColor = Color.Black; ForeColor = Color.White;
            ClientSize = new Size(UiKit.Dpi(1100), UiKit.Dpi(620));
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            // KeyPreview lets the form see Esc before the focused control does; Esc only leaves
            // full screen and does nothing in a normal window.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && _full) ToggleFull(); };

            // Both fonts are swapped on the same label: the very large one for a number, the
            // smaller one for the waiting text.
            _bigFont = new Font("Microsoft YaHei", 150f, FontStyle.Bold, GraphicsUnit.Point);
            _waitFont = new Font("Microsoft YaHei", 28f, FontStyle.Regular, GraphicsUnit.Point);
            _current = new Label { Text = "等待叫号", Font = _waitFont, ForeColor = Color.Gold, AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill };
            _recent = new Label { Text = "", Font = new Font("Microsoft YaHei", 30f, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = Color.FromArgb(210, 210, 210), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Bottom, Height = UiKit.Dpi(90) };
            var body = new Panel { Dock = DockStyle.Fill };
            body.Controls.Add(_current);
            body.Controls.Add(_recent);

            var bar = new Panel { Dock = DockStyle.Top, Height = UiKit.Dpi(56), BackColor = Color.FromArgb(18, 18, 18) };
            _btnRecall = UiKit.PrimaryButton("重叫一遍", UiKit.Dpi(140), UiKit.Dpi(36), null);
            _btnRecall.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(10));
            _btnRecall.Click += (s, e) => Recall();

            _chkVoice.Text = "语音播报"; _chkVoice.Font = UiKit.F(10.5f); _chkVoice.ForeColor = Color.White;
            _chkVoice.AutoSize = true; _chkVoice.Checked = Voice.Enabled;
            _chkVoice.Location = new Point(UiKit.Dpi(176), UiKit.Dpi(16));
            _chkVoice.CheckedChanged += (s, e) =>
            {
                Voice.Enabled = _chkVoice.Checked;
                // Existing preferences are loaded before saving so only the voice flag changes; a
                // failure to read or write them is ignored, and the in-memory setting still
                // applies.
                try
                {
                    var prefs = new UiPrefs(dataDir);
                    prefs.Load();
                    prefs.VoiceAnnounce = _chkVoice.Checked;
                    prefs.Save();
                }
                catch (System.Exception) { }
            };

            _vol.Minimum = 0; _vol.Maximum = 100; _vol.Value = Voice.Volume;
            _vol.Width = UiKit.Dpi(160);
            _vol.Location = new Point(UiKit.Dpi(280), UiKit.Dpi(12));
            // Volume follows the slider in the range 0 to 100; this handler writes nothing to the
            // preferences file.
            _vol.ValueChanged += (s, e) => Voice.Volume = _vol.Value;
            var volLabel = new Label { Text = "音量", Font = UiKit.F(9.5f), ForeColor = Color.FromArgb(170, 170, 170),
                AutoSize = true, Location = new Point(UiKit.Dpi(282), UiKit.Dpi(38)) };

            _btnFull = UiKit.Button("全屏", UiKit.Dpi(90), UiKit.Dpi(36), null);
            _btnFull.Location = new Point(UiKit.Dpi(460), UiKit.Dpi(10));
            _btnFull.Click += (s, e) => ToggleFull();

            bar.Controls.Add(_btnRecall);
            bar.Controls.Add(_chkVoice);
            bar.Controls.Add(_vol);
            bar.Controls.Add(volLabel);
            bar.Controls.Add(_btnFull);
            // The fill panel is added before the top bar so the bar docks to its edge first and
            // the body takes the remaining space.
            Controls.Add(body);
            Controls.Add(bar);

            _timer.Interval = 2000;
            // Ticks are skipped while the form is hidden.
            _timer.Tick += (s, e) => { if (Visible) Poll(); };
            // Polls once right away on load instead of waiting two seconds for the first tick.
            Load += (s, e) => { _timer.Start(); Poll(); };
        }

        private void Poll()
        {
            try
            {
                ApiResult r = _api.Get("/api/call/state");
                if (!r.Ok) return;
                JObject state = r.Data as JObject;
                if (state == null) return;
                long seq = PageKit.Lng(state["seq"]);
                // An unchanged sequence returns before touching the labels, so a number is
                // announced once however many polls repeat it.
                if (seq == _seq) return;
                // Example: on opening, _seq is -1 and the server says 7, so the state is shown
                // silently; when it later says 8, the new number is announced.
                bool first = _seq < 0L;
                _seq = seq;
                ApplyState(state);
                if (!first)
                {
                    string no = _currentNo;
                    // A change that clears the current number updates the screen without speaking.
                    if (no.Length > 0) Voice.AnnounceCall(no);
                }
            }
            catch (ApiClientException) { }
        }

        private void ApplyState(JObject state)
        {
            JObject current = state["current"] as JObject;
            // A missing current object clears both numbers, which makes Recall do nothing and
            // shows the waiting text.
            _currentNo = current == null ? "" : PageKit.Str(current, "pickupNo");
            _currentOrderNo = current == null ? "" : PageKit.Str(current, "orderNo");
            if (_currentNo.Length == 0) { _current.Text = "等待叫号"; _current.Font = _waitFont; }
            else { _current.Text = _currentNo; _current.Font = _bigFont; }

            var sb = new StringBuilder();
            // Missing or non-array recent data gives an empty line.
            foreach (JToken t in state["recent"] as JArray ?? new JArray())
            {
                // Entries are separated by six spaces, so ["A01","A02"] shows as A01, six spaces,
                // then A02.
                if (sb.Length > 0) sb.Append("      ");
                sb.Append(t == null ? "" : t.ToString());
            }
            _recent.Text = sb.ToString();
        }

        private void Recall()
        {
            // Without a current order there is nothing to recall.
            if (_currentOrderNo.Length == 0) return;
            try
            {
                // The voice repeats only after the server accepts the recall. A refused result
                // stays silent with no message, while a client exception is shown in an error box.
                if (Check(_api.Post("/api/pickup/recall", new JObject { ["orderNo"] = _currentOrderNo })) && _currentNo.Length > 0)
                    Voice.AnnounceCall(_currentNo);
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        private static bool Check(ApiResult r)
        {
            return r != null && r.Ok;
        }

        private void ToggleFull()
        {
            // Full screen removes the border before maximising so the window covers the whole
            // screen; leaving it restores a sizable normal window.
            _full = !_full;
            if (_full)
            {
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;
                _btnFull.Text = "退出全屏";
                return;
            }
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = FormWindowState.Normal;
            _btnFull.Text = "全屏";
        }

        internal void ApplyStateForTest(JObject state)
        {
            // Setting _seq as Poll would means a later poll with the same sequence counts as
            // unchanged and is not announced.
            _seq = PageKit.Lng(state["seq"]);
            ApplyState(state);
        }

        internal string CurrentTextForTest() { return _current.Text; }

        internal string RecentTextForTest() { return _recent.Text; }

        internal bool HasButtonForTest(string text)
        {
            foreach (Control c in Controls)
            {
                if (HasButtonInTree(c, text)) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks only the descendants of parent, depth-first, and returns on the first button
        /// whose text matches exactly.
        /// </summary>
        private static bool HasButtonInTree(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                var button = child as Button;
                if (button != null && button.Text == text) return true;
                if (HasButtonInTree(child, text)) return true;
            }
            return false;
        }

        internal void SetVoiceOnForTest(bool on) { _chkVoice.Checked = on; }

        internal void SetVolumeForTest(int v) { _vol.Value = v; }

        /// <summary>
        /// Reads the shared Voice value, which reflects what the slider's change handler passed
        /// through.
        /// </summary>
        internal int VolumeForTest() { return Voice.Volume; }
    }
}
