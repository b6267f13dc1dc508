/*
 * Three modal dialogs for maintaining tables through an ApiClient. TableEditDialog creates or
 * edits one table: a null row means create, otherwise the row's fields prefill the controls, and
 * Save posts the form to /api/table. TableBatchDialog sends a prefix, start number, count, seat
 * count and area to /api/table/batch in one request and exposes the created count the server
 * reports through CreatedCount. NamePromptDialog can only be opened through its static Ask helper,
 * which returns the trimmed text or null. Each dialog checks its input locally, shows problems
 * through UiKit.Error while staying open, and sets DialogResult.OK only after its checks (and, for
 * the two table dialogs, the API call) succeed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms {
    /// <summary>桌台维护：新增 / 编辑单桌。</summary>
    internal sealed class TableEditDialog : BrandForm {
        private readonly ApiClient _api;
        /// <summary>
        /// The JSON row being edited, or null when creating; Save checks it to decide whether to
        /// send id and sortNo.
        /// </summary>
        private readonly JToken _row;
        private readonly TextBox _name = UiKit.Input(UiKit.Dpi(200), "");
        private readonly TextBox _seats = UiKit.Input(UiKit.Dpi(80), "");
        private readonly ComboBox _area = new ComboBox();
        private readonly CheckBox _off = new CheckBox { Text = "停用（此桌不显示在桌台图）" };

        /// <summary>
        /// When row is given, its area_id overrides defaultAreaId, so defaultAreaId only preselects
        /// the area for a new table.
        /// </summary>
        public TableEditDialog(ApiClient api, JArray areas, JToken row, long defaultAreaId) {
            _api = api;
            _row = row;
            Text = row == null ? "新增桌台" : "编辑桌台";
            Font = UiKit.FontNormal;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(UiKit.Dpi(440), UiKit.Dpi(320));
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            Label nameCap = new Label { Text = "桌台名（桌号，如 A01 / 包间1 / 外带1）", ForeColor = UiKit.TextSub, AutoSize = false, Location = new Point(UiKit.Dpi(24), UiKit.Dpi(20)), Size = new Size(UiKit.Dpi(390), UiKit.Dpi(20)) };
            _name.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(44));

            Label seatsCap = new Label { Text = "座位数", ForeColor = UiKit.TextSub, AutoSize = false, Location = new Point(UiKit.Dpi(24), UiKit.Dpi(84)), Size = new Size(UiKit.Dpi(80), UiKit.Dpi(20)) };
            _seats.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(106));

            Label areaCap = new Label { Text = "所属区域", ForeColor = UiKit.TextSub, AutoSize = false, Location = new Point(UiKit.Dpi(160), UiKit.Dpi(84)), Size = new Size(UiKit.Dpi(120), UiKit.Dpi(20)) };
            _area.Location = new Point(UiKit.Dpi(160), UiKit.Dpi(104));
            _area.Width = UiKit.Dpi(200);
            _area.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(_area);
            // Entry with Id 0 is the "unassigned" choice and the fallback selection; Save sends
            // areaId 0 when it is chosen.
            _area.Items.Add(new TableSetupDialog.AreaRow { Id = 0, Name = "未分区" });
            foreach (JToken a in areas) {
                // Each area object is read for a numeric id and a name; a missing name shows as an
                // empty entry.
                _area.Items.Add(new TableSetupDialog.AreaRow {
                    Id = (long)a["id"],
                    Name = (string)a["name"] ?? ""
                });
            }

            _off.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(158));
            _off.AutoSize = true;
            _off.ForeColor = UiKit.TextSub;
            UiKit.StyleCheck(_off);

            Button save = UiKit.PrimaryButton("保存", UiKit.Dpi(96), UiKit.Dpi(32), null);
            save.Location = new Point(UiKit.Dpi(222), UiKit.Dpi(262));
            save.Click += (s, e) => Save();
            Button cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(32), null);
            cancel.Location = new Point(UiKit.Dpi(320), UiKit.Dpi(262));
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(nameCap);
            Controls.Add(_name);
            Controls.Add(seatsCap);
            Controls.Add(_seats);
            Controls.Add(areaCap);
            Controls.Add(_area);
            Controls.Add(_off);
            Controls.Add(save);
            Controls.Add(cancel);
            // AcceptButton and CancelButton route Enter to the same Save path as clicking and Esc
            // to the cancel handler.
            AcceptButton = save;
            CancelButton = cancel;

            long selArea = defaultAreaId;
            if (row != null) {
                _name.Text = (string)row["name"] ?? "";
                // Seats is read as an integer and shown as text; a new table starts at 4 seats
                // instead.
                _seats.Text = ((int)row["seats"]).ToString();
                // A row without area_id maps to 0, the unassigned entry.
                selArea = row["area_id"] == null ? 0 : (long)row["area_id"];
                // Only a real JSON boolean true checks the box; a string "true" or the number 1
                // leaves it unchecked.
                _off.Checked = row["disabled"] != null && row["disabled"].Type == JTokenType.Boolean && (bool)row["disabled"];
            } else {
                _seats.Text = "4";
            }
            // The loop does not break, so if two entries shared an id the last one would be
            // selected.
            for (int i = 0; i < _area.Items.Count; i++) {
                if (((TableSetupDialog.AreaRow)_area.Items[i]).Id == selArea) {
                    _area.SelectedIndex = i;
                }
            }
            // If the area id matched nothing, for example an area no longer in the list, the
            // DropDownList keeps index -1 and this falls back to unassigned.
            if (_area.SelectedIndex < 0) {
                _area.SelectedIndex = 0;
            }
        }

        private void Save() {
            // Trimming first means a name of only spaces is rejected as empty.
            string name = (_name.Text ?? "").Trim();
            if (name.Length == 0) {
                UiKit.Error(this, "桌台名不能为空", "错误");
                return;
            }
            int seats;
            // Seats must parse and lie in 1-200 inclusive; "0", "201" or "abc" all fail here
            // before any request is made.
            if (!int.TryParse((_seats.Text ?? "").Trim(), out seats) || seats < 1 || seats > 200) {
                UiKit.Error(this, "座位数需在 1-200 之间", "错误");
                return;
            }
            // The type pattern yields 0 if nothing is selected, though the constructor always
            // selects an entry.
            long areaId = _area.SelectedItem is TableSetupDialog.AreaRow ar ? ar.Id : 0;
            JObject body = new JObject {
                ["name"] = name,
                ["seats"] = seats,
                ["areaId"] = areaId,
                ["disabled"] = _off.Checked
            };
            // An edit sends the record's id plus its existing sort_no so ordering is kept; a new
            // table omits both keys.
            if (_row != null) {
                body["id"] = (long)_row["id"];
                body["sortNo"] = _row["sort_no"] == null ? 0 : (long)_row["sort_no"];
            }
            try {
                ApiResult r = _api.Post("/api/table", body);
                if (!r.Ok) {
                    // A failed result with an empty message falls back to the generic "save
                    // failed" text.
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "保存失败", "错误");
                    return;
                }
            } catch (ApiClientException ex) {
                UiKit.Error(this, ex.Message, "错误");
                return;
            }
            // OK is set only after a successful post, letting the caller know data changed.
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>批量生成桌台。</summary>
    internal sealed class TableBatchDialog : BrandForm {
        private readonly ApiClient _api;
        /// <summary>
        /// Set from data.created in a successful response, or 0 if that field is absent; it stays 0
        /// when the dialog is cancelled or the call fails.
        /// </summary>
        public int CreatedCount { get; private set; }
        private readonly TextBox _prefix = UiKit.Input(UiKit.Dpi(120), "A");
        private readonly TextBox _from = UiKit.Input(UiKit.Dpi(80), "1");
        private readonly TextBox _count = UiKit.Input(UiKit.Dpi(80), "10");
        private readonly TextBox _seats = UiKit.Input(UiKit.Dpi(80), "4");
        private readonly ComboBox _area = new ComboBox();
        private readonly Label _preview = new Label();

        public TableBatchDialog(ApiClient api, JArray areas, long defaultAreaId) {
            _api = api;
            Text = "批量生成桌台";
            Font = UiKit.FontNormal;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(UiKit.Dpi(440), UiKit.Dpi(300));
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            // Padding and skipping of existing names are described here; the request itself only
            // carries prefix, from and count.
            Label tip = new Label { Text = "序号补两位（A01、A02…），已存在的桌号自动跳过。", ForeColor = UiKit.TextSub, AutoSize = false, Location = new Point(UiKit.Dpi(24), UiKit.Dpi(20)), Size = new Size(UiKit.Dpi(392), UiKit.Dpi(20)) };

            // Cap takes unscaled coordinates and scales them itself, so callers pass design
            // values.
            Label areaCap = Cap("区域", 24, 62);
            _area.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(84));
            _area.Width = UiKit.Dpi(200);
            _area.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(_area);
            _area.Items.Add(new TableSetupDialog.AreaRow { Id = 0, Name = "未分区" });
            foreach (JToken a in areas) {
                _area.Items.Add(new TableSetupDialog.AreaRow {
                    Id = (long)a["id"],
                    Name = (string)a["name"] ?? ""
                });
            }
            for (int i = 0; i < _area.Items.Count; i++) {
                if (((TableSetupDialog.AreaRow)_area.Items[i]).Id == defaultAreaId) {
                    _area.SelectedIndex = i;
                }
            }
            if (_area.SelectedIndex < 0) {
                _area.SelectedIndex = 0;
            }

            Label preCap = Cap("前缀", 24, 122);
            _prefix.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(144));
            Label fromCap = Cap("起始号", 160, 122);
            _from.Location = new Point(UiKit.Dpi(160), UiKit.Dpi(144));
            Label cntCap = Cap("数量", 256, 122);
            _count.Location = new Point(UiKit.Dpi(256), UiKit.Dpi(144));
            Label seatsCap = Cap("座位数", 352, 122);
            _seats.Location = new Point(UiKit.Dpi(352), UiKit.Dpi(144));

            _preview.AutoSize = false;
            _preview.ForeColor = UiKit.TextMain;
            _preview.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(190));
            _preview.Size = new Size(UiKit.Dpi(392), UiKit.Dpi(20));
            // Only prefix, start and count affect the preview text, so seats and area have no
            // handler; the direct call below fills the label before the form first shows.
            _prefix.TextChanged += (s, e) => UpdatePreview();
            _from.TextChanged += (s, e) => UpdatePreview();
            _count.TextChanged += (s, e) => UpdatePreview();
            UpdatePreview();

            Button gen = UiKit.PrimaryButton("生成", UiKit.Dpi(96), UiKit.Dpi(32), null);
            gen.Location = new Point(UiKit.Dpi(222), UiKit.Dpi(244));
            gen.Click += (s, e) => Run();
            Button cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(32), null);
            cancel.Location = new Point(UiKit.Dpi(320), UiKit.Dpi(244));
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(tip);
            Controls.Add(areaCap);
            Controls.Add(_area);
            Controls.Add(preCap);
            Controls.Add(_prefix);
            Controls.Add(fromCap);
            Controls.Add(_from);
            Controls.Add(cntCap);
            Controls.Add(_count);
            Controls.Add(seatsCap);
            Controls.Add(_seats);
            Controls.Add(_preview);
            Controls.Add(gen);
            Controls.Add(cancel);
            AcceptButton = gen;
            CancelButton = cancel;
        }

        private static Label Cap(string text, int x, int y) {
            return new Label {
                Text = text,
                ForeColor = UiKit.TextSub,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(70), UiKit.Dpi(20))
            };
        }

        /// <summary>
        /// Builds the preview without validating: unparsable fields become 0 and start is raised to
        /// 1. Example: prefix "A", start "7", count "5" gives "A07 … A11（共 5 张）"; start "120",
        /// count "3" gives "A120 … A122", since "00" pads only below 10.
        /// </summary>
        private void UpdatePreview() {
            int from;
            int.TryParse((_from.Text ?? "").Trim(), out from);
            int cnt;
            int.TryParse((_count.Text ?? "").Trim(), out cnt);
            if (from < 1) {
                from = 1;
            }
            string pre = (_prefix.Text ?? "").Trim();
            string first = pre + from.ToString("00");
            // Math.Max keeps the last number at least the first, so a count of 0 or invalid text
            // shows a single name and omits the total.
            string last = pre + (from + Math.Max(cnt, 1) - 1).ToString("00");
            _preview.Text = "将生成： " + first + " … " + last + (cnt > 0 ? "（共 " + cnt + " 张）" : "");
        }

        private void Run() {
            string pre = (_prefix.Text ?? "").Trim();
            // The prefix is measured after trimming and must be 1-8 characters.
            if (pre.Length == 0 || pre.Length > 8) {
                UiKit.Error(this, "前缀 1-8 个字符，如 A / B / 包间", "错误");
                return;
            }
            int from;
            // Start is limited to 1-999 and count to 1-200, so the highest number requested is 999
            // + 200 - 1 = 1198.
            if (!int.TryParse((_from.Text ?? "").Trim(), out from) || from < 1 || from > 999) {
                UiKit.Error(this, "起始号需在 1-999 之间", "错误");
                return;
            }
            int cnt;
            if (!int.TryParse((_count.Text ?? "").Trim(), out cnt) || cnt < 1 || cnt > 200) {
                UiKit.Error(this, "数量需在 1-200 之间", "错误");
                return;
            }
            int seats;
            if (!int.TryParse((_seats.Text ?? "").Trim(), out seats) || seats < 1 || seats > 200) {
                UiKit.Error(this, "座位数需在 1-200 之间", "错误");
                return;
            }
            long areaId = _area.SelectedItem is TableSetupDialog.AreaRow ar ? ar.Id : 0;
            JObject body = new JObject {
                ["areaId"] = areaId,
                ["prefix"] = pre,
                ["from"] = from,
                ["count"] = cnt,
                ["seats"] = seats
            };
            try {
                // Names are generated by the server from these parameters; the client sends no
                // list of names.
                ApiResult r = _api.Post("/api/table/batch", body);
                if (!r.Ok) {
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "生成失败", "错误");
                    return;
                }
                // The reported created count is kept for the caller.
                CreatedCount = r.Data != null && r.Data["created"] != null ? (int)r.Data["created"] : 0;
            } catch (ApiClientException ex) {
                UiKit.Error(this, ex.Message, "错误");
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>输入名称的对话框。</summary>
    internal sealed class NamePromptDialog : BrandForm {
        /// <summary>
        /// Read by Ask after ShowDialog returns and before the using block disposes the form.
        /// </summary>
        private readonly TextBox _input = UiKit.Input(UiKit.Dpi(320), "");

        /// <summary>
        /// Private so the dialog is only shown and disposed through Ask.
        /// </summary>
        private NamePromptDialog(string title, string caption, string initial) {
            Text = title;
            Font = UiKit.FontNormal;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(UiKit.Dpi(380), UiKit.Dpi(180));
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            Label cap = new Label { Text = caption, ForeColor = UiKit.TextSub, AutoSize = false, Location = new Point(UiKit.Dpi(24), UiKit.Dpi(22)), Size = new Size(UiKit.Dpi(332), UiKit.Dpi(20)) };
            _input.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(48));
            _input.Text = initial ?? "";

            Button ok = UiKit.PrimaryButton("确定", UiKit.Dpi(90), UiKit.Dpi(32), null);
            ok.Location = new Point(UiKit.Dpi(166), UiKit.Dpi(124));
            // A blank or whitespace-only entry keeps the dialog open with an error instead of
            // closing.
            ok.Click += (s, e) => {
                if ((_input.Text ?? "").Trim().Length == 0) {
                    UiKit.Error(this, "不能为空", "错误");
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Button cancel = UiKit.Button("取消", UiKit.Dpi(90), UiKit.Dpi(32), null);
            cancel.Location = new Point(UiKit.Dpi(264), UiKit.Dpi(124));
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(cap);
            Controls.Add(_input);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            // Focusing and selecting all on Shown lets typing replace the initial text at once.
            Shown += (s, e) => { _input.Focus(); _input.SelectAll(); };
        }

        /// <summary>
        /// Returns the trimmed text on OK and null on cancel, Esc or closing the window, so callers
        /// can tell a cancel from an entry; a returned string is never empty.
        /// </summary>
        public static string Ask(IWin32Window owner, string title, string caption, string initial) {
            using (NamePromptDialog d = new NamePromptDialog(title, caption, initial)) {
                return d.ShowDialog(owner) == DialogResult.OK ? (d._input.Text ?? "").Trim() : null;
            }
        }
    }
}
