/*
 * Edits the local run configuration (mode, master IP and port) and restarts the application when
 * any of them changed. Load fills the controls from the host's LocalRun and records the original
 * values. Discover searches the LAN on a background task, then returns to the UI thread through Ui
 * to fill IP, port and mode and to remember the chosen host. Save checks the port, writes the
 * settings, and binds the master's machine code only for a freshly chosen host when nothing is
 * bound yet. It then either closes the dialog or schedules a restart.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarnoVik.Core.App;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;

namespace GarnoVik.App.Forms
{
    /// <summary>
    /// 系统管理里切换网络模式（单机 / 主机 / 副机）：收银员开机后可自己改、保存后重启生效。
    /// 副机模式自动找主机；主机模式给出本机 IP 让副机手填。
    /// </summary>
    public class NetworkModeDialog : BrandForm
    {
        /// <summary>
        /// Indexed by the combo box selection, so this order must match the items added to _mode
        /// and the MODE_ constants.
        /// </summary>
        private static readonly string[] ModeValues = { "SINGLE", "MASTER", "SLAVE" };

        private const int MODE_SINGLE = 0;
        private const int MODE_MASTER = 1;
        private const int MODE_SLAVE = 2;

        private readonly AppHost _host;
        private readonly ComboBox _mode = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Font = UiKit.FontNormal,
        };
        private readonly TextBox _masterIp = UiKit.Input(220, "");
        private readonly TextBox _port = UiKit.Input(100, "");
        private readonly Label _target = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _binding = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Button _findBtn;
        private readonly Button _saveBtn;

        /// <summary>
        /// Blocks a second discovery while one is still running; it is cleared in the UI callback.
        /// </summary>
        private bool _busy;
        private Action _applyMode;          // 模式显隐联动（被「自动发现」复用）
        private UiKit.ModeIpBinder _ipBinder;
        private MasterClient.HostInfo _picked;   // 发现选中的主机（带机器码），用于首次绑定

        // 打开时的原始配置（用于保存时判断是否真的改过——没改就只提示，不再重启）
        private string _origMode;
        private string _origIp;
        private int _origPort;

        public NetworkModeDialog(AppHost host)
        {
            _host = host;

            Text = "网络模式";
            Font = UiKit.FontNormal;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new System.Drawing.Size(UiKit.Dpi(460), UiKit.Dpi(392));
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            var title = UiKit.Label("运行模式", UiKit.FontBold);
            title.Location = new System.Drawing.Point(UiKit.Dpi(24), UiKit.Dpi(22));

            var modeLbl = UiKit.Label("模式", UiKit.FontNormal);
            modeLbl.Location = new System.Drawing.Point(UiKit.Dpi(24), UiKit.Dpi(62));
            _mode.Items.AddRange(new object[] { "单机模式", "主机模式", "副机模式" });
            _mode.Location = new System.Drawing.Point(UiKit.Dpi(110), UiKit.Dpi(58));
            _mode.Width = UiKit.Dpi(160);

            var ipLbl = UiKit.Label("主机 IP", UiKit.FontNormal);
            ipLbl.Location = new System.Drawing.Point(UiKit.Dpi(24), UiKit.Dpi(106));
            _masterIp.Location = new System.Drawing.Point(UiKit.Dpi(110), UiKit.Dpi(102));

            _findBtn = UiKit.Button("自动发现主机", UiKit.Dpi(120), UiKit.Dpi(32), UiKit.FontSmall);
            _findBtn.Location = new System.Drawing.Point(UiKit.Dpi(316), UiKit.Dpi(100));
            _findBtn.Click += (_, __) => Discover();

            var portLbl = UiKit.Label("端口", UiKit.FontNormal);
            portLbl.Location = new System.Drawing.Point(UiKit.Dpi(24), UiKit.Dpi(150));
            _port.Location = new System.Drawing.Point(UiKit.Dpi(110), UiKit.Dpi(146));
            var portHint = UiKit.Label("主机 API 端口（默认 18090）", UiKit.FontSmall, UiKit.TextSub);
            portHint.Location = new System.Drawing.Point(UiKit.Dpi(224), UiKit.Dpi(152));

            _target.Location = new System.Drawing.Point(UiKit.Dpi(24), UiKit.Dpi(188));
            _target.MaximumSize = new System.Drawing.Size(UiKit.Dpi(412), 0);
            _binding.Location = new System.Drawing.Point(UiKit.Dpi(24), UiKit.Dpi(214));
            _binding.MaximumSize = new System.Drawing.Size(UiKit.Dpi(412), 0);

            var tip = UiKit.Label(
                "提示：主机没开机导致副机登录不进来时，切回「单机模式」保存后自动重启即可继续收银；" +
                "\r\n单机期间数据存在本机、与主机不同步，主机恢复后再切回「副机模式」。",
                UiKit.FontSmall, UiKit.TextSub);
            tip.Location = new System.Drawing.Point(UiKit.Dpi(24), UiKit.Dpi(244));
            tip.MaximumSize = new System.Drawing.Size(UiKit.Dpi(412), 0);

            _status.Location = new System.Drawing.Point(UiKit.Dpi(24), UiKit.Dpi(304));
            _status.MaximumSize = new System.Drawing.Size(UiKit.Dpi(412), 0);

            _saveBtn = UiKit.PrimaryButton("保存", UiKit.Dpi(150), UiKit.Dpi(42));
            _saveBtn.Location = new System.Drawing.Point(UiKit.Dpi(24), UiKit.Dpi(332));
            _saveBtn.Click += (_, __) => Save();
            var closeBtn = UiKit.Button("关闭", UiKit.Dpi(110), UiKit.Dpi(42));
            closeBtn.Location = new System.Drawing.Point(UiKit.Dpi(190), UiKit.Dpi(332));
            // Setting DialogResult on a modal form closes it without saving anything.
            closeBtn.Click += (_, __) => { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] {
                title, modeLbl, _mode, ipLbl, _masterIp, _findBtn, portLbl, _port, portHint,
                _target, _binding, tip, _status, _saveBtn, closeBtn,
            });
            AcceptButton = _saveBtn;

            // 模式选「副机」才允许填主机 IP / 自动发现；单机、主机模式下灰掉
            _applyMode = UiKit.BindModeEnable(_mode, MODE_SLAVE, _findBtn);
            // The binder receives the slave and master indexes and a source for the local IPv4.
            // LoadCurrent and Save read the IP through its SaveIp rather than from the text box.
            _ipBinder = new UiKit.ModeIpBinder(_mode, _masterIp, MODE_SLAVE, MODE_MASTER,
                () => NetInfo.LocalIpv4());

            // Runs on Load, after every control and binder in the constructor exists.
            Load += (_, __) => LoadCurrent();
        }

        private void LoadCurrent()
        {
            RunConfig c = _host.LocalRun;
            string mode = c.AppMode();
            // Any mode other than MASTER or SLAVE, including null, is treated as single.
            int modeIndex = "MASTER".Equals(mode) ? MODE_MASTER : "SLAVE".Equals(mode) ? MODE_SLAVE : MODE_SINGLE;
            _ipBinder.Reset(c.MasterIp(), modeIndex);
            _port.Text = c.Port().ToString();
            _origMode = mode;
            // Read back through the binder after Reset, so that Save compares it like for like
            // with SaveIp.
            _origIp = _ipBinder.SaveIp;
            _origPort = c.Port();
            RefreshTarget();
        }

        private void RefreshTarget()
        {
            string baseUrl = _host.BaseUrl;
            if (_host.IsSlave)
            {
                // A null base URL means no master has been resolved yet. Otherwise the scheme
                // prefix is stripped for display.
                _target.Text = baseUrl == null
                    ? "当前连接：未找到主机（可「自动发现主机」或手填 IP）"
                    : "当前连接：" + baseUrl.Replace("http://", "");
            }
            else
            {
                _target.Text = "当前连接：本机（" + ("MASTER".Equals(_host.Mode) ? "主机模式" : "单机模式") + "）";
            }
            string boundMc = _host.MasterMc;
            // An empty machine code means no master is bound yet.
            _binding.Text = boundMc.Length == 0
                ? "主机绑定：未绑定（首次连上主机后自动绑定，防多站点串台）"
                : "主机绑定：" + boundMc + "（换店：副机模式下清空主机 IP 保存即解绑）";
        }

        /// <summary>自动发现主机：同池所有主机都找到（多台时一次弹框选，保存后自带账号里固定的那台）。</summary>
        private void Discover()
        {
            if (_busy) return;
            _busy = true;
            _findBtn.Enabled = false;
            _status.Text = "正在搜索主机…（约 1 秒）";

            // 账号可能已绑定某台主机：只认它那台，绑过的店不会被本局域网另一家店的主机串走
            string boundMc = _host.LocalRun.MasterMc();
            // The search blocks for up to 1200 ms on a pool thread. The continuation may also run
            // off the UI thread, so every control access goes through Ui.
            Task.Run(() => MasterClient.FindAllBlocking(1200, boundMc)).ContinueWith(t => Ui(() =>
            {
                _busy = false;
                _applyMode();    // 发现过程中用户可能切过模式——重新按当前模式刷新找主机按钮
                var hosts = t.Result;
                if (hosts.Count == 0)
                {
                    _status.Text = "未发现主机：请确认主机已开机并处于「主机模式」（或手填主机 IP）";
                    return;
                }
                // A single host is taken directly; several open a picker, and cancelling leaves
                // the fields as they were.
                MasterClient.HostInfo found = hosts[0];
                if (hosts.Count > 1)
                {
                    _status.Text = "发现 " + hosts.Count + " 台主机，请选择…";
                    found = HostPickerDialog.Pick(this, hosts);
                    if (found == null) { _status.Text = "已取消选择（可重试或手填主机 IP）"; return; }
                }
                _ipBinder.ShowSlave(found.Ip);
                _port.Text = found.Port.ToString();
                _mode.SelectedIndex = MODE_SLAVE;
                // Save binds this host's machine code only if the IP being saved still equals this
                // host's IP.
                _picked = found;
                _status.Text = "已锁定主机 " + found.Ip + ":" + found.Port +
                               (found.MachineCode == null ? "" : "（机器码 " + found.MachineCode + "）") +
                               "；保存后打开软件自动直连，不再检测";
            }));
        }

        private void Save()
        {
            int port;
            // Rejects text that is not a number or falls outside 1–65535, before anything is
            // written.
            if (!int.TryParse(_port.Text.Trim(), out port) || port < 1 || port > 65535)
            {
                UiKit.Error(this, "端口必须在 1-65535 之间", "错误");
                return;
            }
            // No selection counts as single mode.
            int idx = _mode.SelectedIndex < 0 ? MODE_SINGLE : _mode.SelectedIndex;
            string mode = ModeValues[idx];
            string ip = _ipBinder.SaveIp;   // 单机/主机模式自动带本机 IP（方便直接发给副机）
            try
            {
                // Run settings are written before the binding. If either step throws, the error is
                // shown and the dialog stays open.
                _host.LocalRun.SaveRun(mode, ip, port);
                // 只在「没绑、保存的正是刚锁定的那台主机」时绑
                if ("SLAVE".Equals(mode) && _picked != null && _picked.Ip == ip
                    && _picked.MachineCode != null && _host.LocalRun.MasterMc().Length == 0)
                    _host.LocalRun.SaveMasterHost(ip, port, _picked.MachineCode);
            }
            catch (Exception ex)
            {
                UiKit.Error(this, "保存失败：" + ex.Message, "错误");
                return;
            }
            // 配置没变就不要重启（自动发现一台、用户直接点保存的常见情况）——关掉窗就行
            bool unchanged = mode.Equals(_origMode) && ip == _origIp && port == _origPort;
            // Closing with OK ends the modal dialog. A newly saved machine-code binding on its own
            // does not count as a change, because only mode, IP and port are compared.
            if (unchanged)
            {
                _status.Text = "配置未变化，无需重启";
                DialogResult = DialogResult.OK;
                return;
            }
            _status.Text = "已保存（" + ModeLabel(mode) + "），正在自动重启轻蝶餐饮 生效…";
            // Forces the label to paint now, because the restart follows on the UI thread shortly
            // after.
            _status.Refresh();
            var t = new Timer { Interval = 600 };   // 让用户看清提示再重启
            // This is a Windows Forms timer, so it ticks on the UI thread. It stops and disposes
            // itself on the first tick, so the restart runs once.
            t.Tick += (_, __) => { t.Stop(); t.Dispose(); Program.RestartNow(); };
            t.Start();
        }

        private static string ModeLabel(string mode)
        {
            if ("MASTER".Equals(mode)) return "主机模式";
            if ("SLAVE".Equals(mode)) return "副机模式";
            return "单机模式";
        }

        private void Ui(Action action)
        {
            // Skips the callback once the form is disposed. Errors from BeginInvoke, for example
            // while the form's handle is being torn down, are swallowed.
            if (IsDisposed) return;
            try { BeginInvoke(action); } catch (Exception) { }
        }
    }
}
