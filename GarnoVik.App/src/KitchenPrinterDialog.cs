/*
 * A dialog for adding or editing one kitchen receipt printer entry, with fields for name, IP,
 * paper width and copies. Fill loads an existing JSON record, or a default name for a new one.
 * Collect validates the form and turns it into a request body through BuildBody. Save posts that
 * body to /api/print/printer and closes only after the post succeeds. Test may post first to
 * obtain an id, then asks /api/print/test to print. The methods share _id, _payload, _error and
 * the status label _state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 后厨小票打印机新增 / 编辑对话框。
    ///
    /// 一家餐厅经常有两台后厨机（主厨一台、凉菜档口一台），所以做成弹窗、按条目管理。
    /// 和 <see cref="PrinterDialog"/> 是同一种弹窗，分开来是因为这里没有渠道选择、
    /// 没有目标名称，IP 就是一切。
    ///
    /// 报错/提示显示在框内状态行；保存<b>先发送、响应后才关</b>。
    ///
    /// 端口 9100 是热敏小票机的标准端口，<b>不是一个可见、可选的概念</b>——
    /// 界面上写「网络口（IP）直连，端口固定 9100 不用填」。
    /// </summary>
    public sealed class KitchenPrinterDialog : BrandForm
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Stays 0 for a new entry until a successful Post replaces it. Fill sets it for an
        /// existing record, and Collect uses it both in the fallback name and as the body's id.
        /// </summary>
        private long _id;

        private readonly Button _save;

        /// <summary>
        /// After the dialog closes with OK, this holds the id the server returned. It stays 0 for a
        /// new entry when no ApiClient was supplied.
        /// </summary>
        public long ResultId => _id;

        private readonly TextBox _name = UiKit.Input(UiKit.Dpi(334));
        private readonly TextBox _ip = UiKit.Input(UiKit.Dpi(220));

        /// <summary>
        /// PaperSizes and PaperNames are parallel arrays: the combo index selects the width, so
        /// both arrays must keep the same order and length.
        /// </summary>
        private static readonly int[] PaperSizes = { 80, 58 };
        private static readonly string[] PaperNames = { "80mm（48 字）", "58mm（32 字）" };
        private readonly ComboBox _paper = PageKit.Combo(0, 0, 140);

        /// <summary>
        /// 份数：<b>这台机每单打几遍后厨单</b>——主厨那台两张、凉菜档口一张之类。
        /// 1 份到 5 份。
        /// </summary>
        private static readonly string[] CopyNames = { "1 份", "2 份", "3 份", "4 份", "5 份" };
        private readonly ComboBox _copies = PageKit.Combo(0, 0, 96);

        private readonly Label _state = new Label();
        /// <summary>
        /// The last failure message shown in the status line. Collect clears it on success.
        /// </summary>
        private string _error = "";
        /// <summary>
        /// The last body that passed Collect. Only the test accessor reads it back.
        /// </summary>
        private JObject _payload = new JObject();

        /// <summary>
        /// A null existing means a new entry. With a null api, Save closes with OK without sending
        /// anything and Test does nothing. defaultName is used only when existing is not a JObject.
        /// </summary>
        public KitchenPrinterDialog(JToken existing, ApiClient api = null, string defaultName = "")
        {
            _api = api;
            Text = existing == null ? "新增后厨打印机" : "修改后厨打印机";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(460), UiKit.Dpi(272));

            var tag = new Label { Text = "后厨打印机　网络口（IP）直连，端口固定 9100 不用填",
                AutoSize = false, Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)),
                Size = new Size(UiKit.Dpi(428), UiKit.Dpi(24)),
                Font = UiKit.F(10f, FontStyle.Bold), ForeColor = UiKit.Cyan };
            Controls.Add(tag);

            AddLabel("机名", 16, 52);
            _name.Location = new Point(UiKit.Dpi(110), UiKit.Dpi(48));
            Controls.Add(_name);

            AddLabel("IP 地址", 16, 90);
            _ip.Location = new Point(UiKit.Dpi(110), UiKit.Dpi(86));
            Controls.Add(_ip);

            AddLabel("纸宽", 16, 128);
            foreach (var name in PaperNames) _paper.Items.Add(name);
            _paper.Location = new Point(UiKit.Dpi(110), UiKit.Dpi(124));
            Controls.Add(_paper);

            AddLabel("份数", 262, 128, 56);
            foreach (var name in CopyNames) _copies.Items.Add(name);
            _copies.Location = new Point(UiKit.Dpi(322), UiKit.Dpi(124));
            Controls.Add(_copies);

            // 校验 / 报错就留在本框里
            _state.AutoSize = false;
            _state.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(162));
            _state.Size = new Size(UiKit.Dpi(428), UiKit.Dpi(40));
            _state.Font = UiKit.F(9f);
            _state.ForeColor = UiKit.TextSub;
            _state.Text = "机名用来在列表里认这台机（如：1号厨房机、海鲜档口）；"
                + "IP 地址看打印机背面标签，如 192.168.1.50；"
                + "份数 = 一张后厨单打几遍。";
            Controls.Add(_state);

            _save = UiKit.PrimaryButton("保存", UiKit.Dpi(110), UiKit.Dpi(38), UiKit.F(11f, FontStyle.Bold));
            _save.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(216));
            _save.Click += (s, e) => Save();
            Controls.Add(_save);

            var testButton = UiKit.QuickButton("测试打印", UiKit.Dpi(110), UiKit.Dpi(38));
            testButton.Location = new Point(UiKit.Dpi(136), UiKit.Dpi(216));
            testButton.Click += (s, e) => Test();
            Controls.Add(testButton);

            var cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(38));
            cancel.Location = new Point(UiKit.Dpi(256), UiKit.Dpi(216));
            // Cancel closes the dialog through its DialogResult without calling Save. Setting
            // CancelButton below makes Esc do the same.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            CancelButton = cancel;
            // Runs last because it sets SelectedIndex on combos that must already hold their
            // items.
            Fill(existing, defaultName);
        }

        private void AddLabel(string text, int x, int y) { AddLabel(text, x, y, 88); }

        private void AddLabel(string text, int x, int y, int w)
        {
            Controls.Add(new Label { Text = text, AutoSize = false,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(w), UiKit.Dpi(24)),
                Font = UiKit.F(10f), ForeColor = UiKit.TextMain });
        }

        /// <summary>
        /// Reads id, name, target, paper_width and copies from the record. A width not in
        /// PaperSizes, e.g. 76, falls back to index 0 (80mm). Missing or zero copies count as 1,
        /// and 7 clamps to index 4 ("5 份").
        /// </summary>
        private void Fill(JToken t, string defaultName)
        {
            var o = t as JObject;
            // Defaults go in first so a new entry starts at 80mm and 1 copy.
            _paper.SelectedIndex = 0;
            _copies.SelectedIndex = 0;
            if (o == null) { _name.Text = (defaultName ?? "").Trim(); return; }
            _id = PageKit.Lng(o["id"]);
            _name.Text = PageKit.Str(o, "name");
            _ip.Text = PageKit.Str(o, "target");
            int w = PageKit.Int(o["paper_width"]);
            int i = Array.IndexOf(PaperSizes, w);
            _paper.SelectedIndex = i >= 0 ? i : 0;
            int copies = PageKit.Int(o["copies"]);
            _copies.SelectedIndex = CopyIndex(copies < 1 ? 1 : copies);
        }

        /// <summary>
        /// 校验并取出表单：通过返回 true 并写好 <see cref="_payload"/>，
        /// 不通过返回 false 并把原因显示在框内状态行。
        /// 机名为空时就用「厨房机N」（N = 编辑时本条的 id，新增时记录还没落库就按 1 号）。
        /// </summary>
        private bool Collect(out JObject body)
        {
            string name = (_name.Text ?? "").Trim();
            // The generated name is written back into the textbox, so it stays visible even if the
            // IP check below fails. Editing id 7 with a blank name gives 厨房机7.
            if (name.Length == 0) { name = "厨房机" + (_id > 0 ? _id : 1).ToString(System.Globalization.CultureInfo.InvariantCulture); _name.Text = name; }
            string ip = IpOnly(_ip.Text);
            if (ip.Length == 0)
            {
                body = new JObject();
                Fail("IP 地址没填——后厨机就是网络打印机，填 192.168.1.50 这种地址（端口 9100 不用写）。");
                return false;
            }
            if (ip.IndexOf('.') < 0)
            {
                body = new JObject();
                Fail("「" + ip + "」不像 IP 地址，检查一下打印机背面标签（如 192.168.1.50）。");
                return false;
            }
            int paper = PaperSize();
            body = BuildBody(_id, name, ip, paper, Copies());
            _error = "";
            _payload = body;
            // Only the colour is reset here; the status text stays as it was until Post or Test
            // writes a new one.
            _state.ForeColor = UiKit.TextSub;
            return true;
        }

        private void Fail(string msg)
        {
            _error = msg;
            _state.ForeColor = UiKit.Danger;
            _state.Text = msg;
        }

        private int PaperSize()
        {
            int i = _paper.SelectedIndex;
            // With no selection (index -1), the width defaults to 80.
            if (i < 0 || i >= PaperSizes.Length) return 80;
            return PaperSizes[i];
        }

        /// <summary>份数对应的下拉项序号（不足 1 份按 1 份，超出按最多份数）。</summary>
        private static int CopyIndex(int copies)
        {
            if (copies < 1) return 0;
            if (copies <= CopyNames.Length) return copies - 1;
            return CopyNames.Length - 1;
        }

        private int Copies()
        {
            // Index 2 gives 3 copies, and the result is clamped to the range 1 to 5.
            if (_copies.SelectedIndex >= 0) return Math.Min(CopyNames.Length, Math.Max(1, _copies.SelectedIndex + 1));
            return 1;
        }

        /// <summary>
        /// 从粘进来的「地址:端口」里只取 IP——端口永远按 9100。
        /// </summary>
        internal static string IpOnly(string raw)
        {
            var v = (raw ?? "").Trim();
            int i = v.IndexOf(':');
            if (i > 0) v = v.Substring(0, i).Trim();
            return v;
        }

        /// <summary>
        /// 配置形状：
        /// <c>{ id, name, kind:"kitchen", channel:"tcp", target, paperWidth, copies, enabled }</c>
        /// ——端口写死 9100；份数就是「这台机每单打几遍」。
        /// </summary>
        internal static JObject BuildBody(long id, string name, string rawTarget, int paperWidth, int copies)
        {
            // Name and target are trimmed again here, so callers may pass raw text. The "enabled"
            // flag is always true.
            return new JObject
            {
                ["id"] = id,
                ["name"] = (name ?? "").Trim(),
                ["kind"] = "kitchen",
                ["channel"] = "tcp",
                ["target"] = IpOnly(rawTarget),
                ["paperWidth"] = paperWidth,
                ["copies"] = copies,
                ["enabled"] = true,
            };
        }

        private void Save()
        {
            if (!Collect(out JObject body)) return;
            // Without an ApiClient the dialog just closes with OK.
            if (_api == null) { DialogResult = DialogResult.OK; Close(); return; }
            // If the post fails, the dialog stays open with the reason shown in red.
            if (!Post(body, out long id)) return;
            _id = id;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Test()
        {
            if (!Collect(out JObject body)) return;
            if (_api == null) return;
            long id = _id;
            // A new entry is saved first to get an id. Storing it in _id means a later Save sends
            // that id rather than creating a second record. For an entry that already has an id,
            // only the id is sent, and edits in the form are not posted first.
            if (id <= 0 && !Post(body, out id)) return;
            _id = id;
            try
            {
                var r = _api.Post("/api/print/test", new JObject { ["id"] = id });
                // r.Ok only means the request was accepted. Whether the printer actually printed
                // comes from the "ok" flag in the data checked below.
                if (!r.Ok)
                {
                    Fail("试打没发出去：" + (r.Message ?? "服务端拒绝") + "（" + r.Code + "）");
                    return;
                }
                var d = r.Data as JObject;
                if (d != null && PageKit.Flag(d, "ok"))
                {
                    _state.ForeColor = UiKit.Success;
                    _state.Text = "测试单已发出，看后厨有没有出纸。";
                    return;
                }
                // The printer-side error text is taken from the data's "error" field when present;
                // otherwise a generic "no response" message is shown.
                string err = d == null ? "" : PageKit.Str(d, "error");
                Fail("测试失败：" + (err.Length > 0 ? err : "打印机没响应") + "——检查 IP 对不对、打印机开没开机、和收银机是不是同一个网段。");
            }
            catch (ApiClientException ex)
            {
                Fail("试打请求发不出去：" + ex.Message);
            }
        }

        private bool Post(JObject body, out long id)
        {
            id = 0;
            try
            {
                var r = _api.Post("/api/print/printer", body);
                if (!r.Ok)
                {
                    Fail("没保存上：" + (r.Message ?? "服务端拒绝") + "（" + r.Code + "）");
                    return false;
                }
                var o = r.Data as JObject;
                // Takes the id from the response data. If it is missing or ≤ 0, it falls back to
                // the body's id, so an edit of id 7 keeps 7, while a new entry whose response
                // carries no id ends up with 0.
                id = o == null ? 0 : PageKit.Lng(o["id"]);
                if (id <= 0) id = PageKit.Lng(body["id"]);
                _state.ForeColor = UiKit.Success;
                _state.Text = "已保存。";
                return true;
            }
            catch (ApiClientException ex)
            {
                Fail("没保存上：" + ex.Message);
                return false;
            }
        }

        // ——以下供单元测试用：不弹窗、不建连接——
        internal void SetFieldForTest(string label, string value)
        {
            // Fields are picked by their on-screen label text. Paper width must match a PaperNames
            // entry exactly, and copies text that does not parse as an integer is ignored.
            if (label == "机名") _name.Text = value;
            else if (label == "IP 地址") _ip.Text = value;
            else if (label == "纸宽")
            {
                int i = Array.IndexOf(PaperNames, value);
                if (i >= 0) _paper.SelectedIndex = i;
            }
            else if (label == "份数" && int.TryParse(value, out int copies)) _copies.SelectedIndex = CopyIndex(copies);
        }

        /// <summary>
        /// Runs only validation and body building; nothing is posted.
        /// </summary>
        internal bool TrySaveForTest() => Collect(out _);
        internal string CopiesTextForTest() => _copies.Text;
        internal string ErrorForTest() => _error;
        internal JObject PayloadForTest() => _payload;
        internal long IdForTest() => _id;
    }
}
