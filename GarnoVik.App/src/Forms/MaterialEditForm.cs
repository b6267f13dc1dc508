/*
 * Builds a fixed-size dialog for creating or editing one material and turns its inputs into a JSON
 * body for the backend. A null material means create mode: the auto-code box starts ticked, the
 * unit defaults to "g" and the opening-stock field is editable. A given material means edit mode:
 * its id is kept and its fields prefill the boxes. Pressing Save runs BuildBody only to validate
 * and keeps the dialog open on a bad value. Show then calls BuildBody again after an OK close and
 * returns that body, or null on cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms
{
    /// <summary>
    /// 原料新增/编辑窗体，保存前本地先校验一层。
    /// 勾选自动编码时编码留空交给后端，新建时才允许写期初库存，编辑不碰库存。
    /// </summary>
    internal sealed class MaterialEditForm : BrandForm
    {
        /// <summary>
        /// True in create mode; it decides whether BuildBody sends stockQty or id.
        /// </summary>
        private readonly bool _add;
        /// <summary>
        /// Stays 0 in create mode and is only written to the body when editing.
        /// </summary>
        private readonly long _id;
        private readonly TextBox _name = UiKit.Input(1, "");
        private readonly TextBox _unit = UiKit.Input(1, "");
        private readonly TextBox _code = UiKit.Input(1, "");
        private readonly TextBox _warn = UiKit.Input(1, "");
        private readonly TextBox _cost = UiKit.Input(1, "");
        private readonly TextBox _stock = UiKit.Input(1, "");
        /// <summary>
        /// When ticked, the code box is cleared and locked and an empty code is sent.
        /// </summary>
        private readonly CheckBox _autoCode = new CheckBox { Text = "自动生成编码", AutoSize = true };

        internal MaterialEditForm(JObject material)
        {
            // Every later choice between create and edit reads this flag, not the material again.
            _add = material == null;
            _id = material == null ? 0 : PageKit.Lng(material["id"]);
            Text = _add ? "新增原料" : "编辑原料";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(460), UiKit.Dpi(348));

            AddCap("名称", 20, 52);
            // In edit mode the material must be non-null, because PageKit.Str is called on it only
            // in that branch.
            Place(_name, 104, 48, 300, _add ? "" : PageKit.Str(material, "name"));
            AddCap("单位", 20, 90);
            Place(_unit, 104, 86, 90, _add ? "g" : PageKit.Str(material, "unit"));
            AddHint("克 g / 毫升 ml / 份", 206, 90);
            AddCap("编码", 20, 128);
            Place(_code, 104, 124, 150, _add ? "" : PageKit.Str(material, "code"));
            _autoCode.Location = new Point(UiKit.Dpi(262), UiKit.Dpi(128));
            _autoCode.Font = UiKit.FontNormal;
            UiKit.StyleCheck(_autoCode);
            // The handler is attached after Checked is set, so this assignment fires nothing. The
            // explicit ApplyAutoCode call below applies the starting state.
            _autoCode.Checked = _add;
            _autoCode.CheckedChanged += (s, e) => ApplyAutoCode();
            ApplyAutoCode();
            Controls.Add(_autoCode);

            AddSection("库存与成本", 20, 168);
            AddCap("预警线", 20, 200);
            // A null material passes a null token to PageKit.Num, so create mode gets whatever
            // that call yields for a missing value.
            Place(_warn, 104, 196, 110, PageKit.Qty(PageKit.Num(material == null ? null : material["warn_qty"])));
            AddHint("低于此数在库存页提示", 226, 200);
            AddCap("成本价", 20, 238);
            Place(_cost, 104, 234, 110, PageKit.Money(PageKit.Num(material == null ? null : material["cost_price"])));
            AddHint("每单位进价", 226, 238);
            AddCap("期初库存", 20, 276);
            // The box always starts at "0". In edit mode it stays "0" and disabled, so it still
            // parses in BuildBody but is never sent.
            Place(_stock, 104, 272, 110, "0");
            _stock.Enabled = _add; // 编辑时不开放，这栏数不会被碰
            AddHint("只在新建时写入", 226, 276);

            Button save = UiKit.PrimaryButton("保存", UiKit.Dpi(96), UiKit.Dpi(34), null);
            save.Location = new Point(UiKit.Dpi(240), UiKit.Dpi(304));
            Button cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(34), null);
            cancel.Location = new Point(UiKit.Dpi(344), UiKit.Dpi(304));
            cancel.DialogResult = DialogResult.Cancel;
            save.Click += (s, e) =>
            {
                // A null body means a message box was already shown. Leaving DialogResult unset
                // keeps the dialog open for correction.
                if (BuildBody() == null) return;
                DialogResult = DialogResult.OK;
            };
            Controls.Add(save);
            Controls.Add(cancel);
            // Enter triggers Save and Escape triggers Cancel, which closes with
            // DialogResult.Cancel.
            AcceptButton = save;
            CancelButton = cancel;
        }

        /// <summary>
        /// Scales x, y and width through UiKit.Dpi, sets the starting text and adds the box to the
        /// form. The height stays as UiKit.Input made it.
        /// </summary>
        private void Place(TextBox box, int x, int y, int w, string text)
        {
            box.Width = UiKit.Dpi(w);
            box.Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y));
            box.Text = text;
            Controls.Add(box);
        }

        /// <summary>
        /// Adds a right-aligned caption 76 by 24 units wide, so captions at x = 20 end just before
        /// the boxes at x = 104.
        /// </summary>
        private void AddCap(string text, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = text,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(76), UiKit.Dpi(24)),
                ForeColor = UiKit.TextSub,
                Font = UiKit.FontNormal
            });
        }

        private void AddSection(string text, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(300), UiKit.Dpi(22)),
                ForeColor = UiKit.TextMain,
                Font = UiKit.F(10f, FontStyle.Bold)
            });
        }

        private void AddHint(string text, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(210), UiKit.Dpi(24)),
                ForeColor = UiKit.TextHint,
                Font = UiKit.F(8.5f)
            });
        }

        /// <summary>自动编码时不让手填，并清空已填的编码。</summary>
        private void ApplyAutoCode()
        {
            // Unticking re-enables the box but does not restore the cleared text.
            _code.Enabled = !_autoCode.Checked;
            if (_autoCode.Checked) _code.Text = "";
        }

        /// <summary>组好送后端的 body；名称空或数值格式不对就弹窗返回 null。</summary>
        private JObject BuildBody()
        {
            // Checks run in field order, and the first failure shows its message and stops. An
            // empty or whitespace-only name fails before any number is parsed.
            string name = _name.Text.Trim();
            if (name.Length == 0) { UiKit.Error(this, "原料名称不能为空", "错误"); return null; }
            double warn;
            // TryParse uses the current culture. A value like "-1" parses but fails the "< 0"
            // test, and an empty box fails the parse.
            if (!double.TryParse(_warn.Text.Trim(), out warn) || warn < 0) { UiKit.Error(this, "预警线需为不小于 0 的数字", "错误"); return null; }
            double cost;
            if (!double.TryParse(_cost.Text.Trim(), out cost) || cost < 0) { UiKit.Error(this, "成本价需为不小于 0 的数字", "错误"); return null; }
            double stock;
            if (!double.TryParse(_stock.Text.Trim(), out stock) || stock < 0) { UiKit.Error(this, "期初库存需为不小于 0 的数字", "错误"); return null; }

            JObject body = new JObject();
            if (!_add) body["id"] = _id;
            body["name"] = name;
            // Sends an empty code, not the box text, whenever auto-coding is ticked.
            body["code"] = _autoCode.Checked ? "" : _code.Text.Trim();
            body["unit"] = _unit.Text.Trim();
            body["warnQty"] = warn;
            body["costPrice"] = cost;
            // With stock "5" in create mode the body gets stockQty 5. In edit mode the key is
            // absent, so the request carries no stock change.
            if (_add) body["stockQty"] = stock;
            return body;
        }

        /// <summary>
        /// Test hooks that read or drive the private controls and BuildBody directly, without
        /// showing the dialog.
        /// </summary>
        internal bool IsAddForTest { get { return _add; } }
        internal string NameTextForTest { set { _name.Text = value; } }
        internal bool CodeEnabledForTest { get { return _code.Enabled; } }
        internal string CodeTextForTest { get { return _code.Text; } set { _code.Text = value; } }
        internal JObject BuildBodyForTest() { return BuildBody(); }
        internal bool HasAutoCodeForTest { get { return Controls.Contains(_autoCode); } }
        internal bool AutoCodeForTest { get { return _autoCode.Checked; } }
        internal void SetAutoCodeForTest(bool on) { _autoCode.Checked = on; }

        internal static JObject Show(IWin32Window owner, JObject material = null)
        {
            // The form is disposed when the using block ends. BuildBody runs before that, while
            // its text boxes still hold the accepted values.
            using (MaterialEditForm f = new MaterialEditForm(material))
                return f.ShowDialog(owner) == DialogResult.OK ? f.BuildBody() : null;
        }
    }
}
