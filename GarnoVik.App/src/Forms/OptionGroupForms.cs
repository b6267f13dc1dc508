/*
 * Two modal dialogs for option groups: one edits a group and one previews how its items look at
 * ordering time. OptionGroupEditForm collects a name, a kind, a single/multi rule and a
 * one-item-per-line text block, and its preset buttons can fill all of these at once. The OK click
 * and the static Show both go through BuildBody, which validates the input and turns it into a
 * JSON body, so Show returns that body or null on cancel. OptionPreviewForm turns an item array
 * into toggle chips for single-select groups or checkboxes for multi-select groups, and it shows
 * the surcharge for the current selection. It never writes data back. The members ending in
 * ForTest drive or read the same private state that the UI uses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Domain;
using P = GarnoVik.App.Forms.PageKit;

namespace GarnoVik.App.Forms
{
    /// 做法 / 口味 / 加料这个页面会新建并维护的几种“选项组”。
    internal sealed class OptionGroupEditForm : BrandForm
    {
        /// <summary>
        /// Zero when creating a group; otherwise the group's id, which is passed back unchanged in
        /// the body.
        /// </summary>
        private readonly long _id;
        /// <summary>
        /// A new group takes the caller's sortNo, while an existing group keeps its stored sort_no,
        /// so editing does not change its position.
        /// </summary>
        private readonly int _sortNo;
        private readonly TextBox _name = UiKit.Input(UiKit.Dpi(240), "");
        private readonly ComboBox _kind = new ComboBox();
        private readonly RadioButton _ruleSingle = new RadioButton();
        private readonly RadioButton _ruleMulti = new RadioButton();
        private readonly TextBox _items;
        private readonly Label _status = new Label();
        private readonly Button _ok;

        /// <summary>
        /// A null group means create mode; otherwise the fields id, sort_no, name, kind, items,
        /// multi and rule_name are read from it.
        /// </summary>
        internal OptionGroupEditForm(JObject group, int sortNo)
        {
            _id = group == null ? 0 : P.Lng(group["id"]);
            _sortNo = group == null ? sortNo : (int)P.Lng(group["sort_no"]);

            bool fresh = group == null;
            Text = fresh ? "新建做法 / 口味组" : "修改这一组";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(520), UiKit.Dpi(456));

            AddCap("组名称", 20, 18);
            _name.Location = new Point(UiKit.Dpi(104), UiKit.Dpi(14));
            _name.Text = group == null ? "" : P.Str(group, "name");
            Controls.Add(_name);

            AddCap("类型", 20, 56);
            _kind.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(_kind);
            // Each kind is wrapped in a KindPick so the combo box shows the kind's name together
            // with its default rule.
            foreach (OptionKindDef k in OptionService.Kinds)
            {
                _kind.Items.Add(new KindPick(k));
            }
            _kind.Location = new Point(UiKit.Dpi(104), UiKit.Dpi(52));
            _kind.Width = UiKit.Dpi(200);
            // This selects the second kind before the change handler is attached, so it does not
            // fire SyncRuleFromKind and the single-select radio checked below remains the starting
            // rule; it needs at least two kinds.
            _kind.SelectedIndex = 1;
            _kind.SelectedIndexChanged += delegate { SyncRuleFromKind(); };
            Controls.Add(_kind);

            _ruleSingle.Text = "单选";
            _ruleSingle.Location = new Point(UiKit.Dpi(316), UiKit.Dpi(56));
            _ruleSingle.AutoSize = false;
            _ruleSingle.TextAlign = ContentAlignment.MiddleLeft;
            _ruleSingle.Size = new Size(UiKit.Dpi(64), UiKit.Dpi(24));
            UiKit.StyleRadio(_ruleSingle);
            _ruleSingle.Checked = true;
            Controls.Add(_ruleSingle);

            _ruleMulti.Text = "多选";
            _ruleMulti.Location = new Point(UiKit.Dpi(388), UiKit.Dpi(56));
            _ruleMulti.AutoSize = false;
            _ruleMulti.TextAlign = ContentAlignment.MiddleLeft;
            _ruleMulti.Size = new Size(UiKit.Dpi(64), UiKit.Dpi(24));
            UiKit.StyleRadio(_ruleMulti);
            Controls.Add(_ruleMulti);

            Controls.Add(Section("常用模板（点一下自动填满，填完还能改）", 20, 92));
            for (int i = 0; i < OptionService.Presets.Length; i++)
            {
                // Declared inside the loop body so each Click delegate captures its own preset
                // instead of the last one.
                OptionGroupPreset preset = OptionService.Presets[i];
                Button btn = UiKit.Button(preset.Name, UiKit.Dpi(76), UiKit.Dpi(30), null);
                // Buttons sit 80 DPI units apart and are 76 wide, so preset 0 is at x 20 and
                // preset 2 at x 180.
                btn.Location = new Point(UiKit.Dpi(20 + i * 80), UiKit.Dpi(118));
                btn.Click += delegate { ApplyPreset(preset); };
                Controls.Add(btn);
            }

            Controls.Add(Section("选项", 20, 158, 52));
            Controls.Add(Hint("一行一个；可写「名称 加价」；行首加 * 表示点单时预选里", 74, 159, 400));
            _items = new TextBox();
            _items.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(184));
            _items.Size = new Size(UiKit.Dpi(480), UiKit.Dpi(168));
            _items.Multiline = true;
            _items.AcceptsReturn = true;
            _items.WordWrap = false;
            _items.ScrollBars = ScrollBars.Vertical;
            _items.BorderStyle = BorderStyle.FixedSingle;
            _items.BackColor = UiKit.CardBg;
            _items.ForeColor = UiKit.TextMain;
            _items.Font = UiKit.F(10f);
            // Existing items are rendered back into the one-per-line text, and a missing items
            // array is treated as empty.
            _items.Text = group == null ? "" : OptionPick.ItemsToText(group["items"] as JArray ?? new JArray());
            if (group != null)
            {
                // The stored kind is normalized before matching; if no key matches, the selection
                // stays on the default second kind.
                string saved = OptionService.NormalizeKind(P.Str(group, "kind"));
                for (int i = 0; i < _kind.Items.Count; i++)
                {
                    if (((KindPick)_kind.Items[i]).Def.Key == saved)
                    {
                        // Changing the index here fires SyncRuleFromKind, which applies the kind's
                        // default rule, so the saved rule must be applied after this loop to win.
                        _kind.SelectedIndex = i;
                    }
                }
                // The group is treated as multi-select when either its multi flag is set or its
                // rule_name equals 多选.
                SetMulti(P.Flag(group, "multi") || P.Str(group, "rule_name") == "多选");
            }
            Controls.Add(_items);

            Controls.Add(Hint("例：常规　/　少油　/　加辣 2　/　*现做", 20, 356, 300));
            _status.AutoSize = false;
            _status.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(380));
            _status.Size = new Size(UiKit.Dpi(480), UiKit.Dpi(20));
            _status.Font = UiKit.F(9f);
            _status.ForeColor = UiKit.TextSub;
            Controls.Add(_status);

            _ok = UiKit.PrimaryButton(fresh ? "建好并选上" : "保存", UiKit.Dpi(120), UiKit.Dpi(34), null);
            _ok.Location = new Point(UiKit.Dpi(280), UiKit.Dpi(406));
            Button cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(34), null);
            cancel.Location = new Point(UiKit.Dpi(404), UiKit.Dpi(406));
            cancel.DialogResult = DialogResult.Cancel;
            // The dialog closes only when BuildBody succeeds; on failure BuildBody has already
            // shown an error and focused the bad field, so the dialog stays open.
            _ok.Click += delegate
            {
                if (BuildBody() == null)
                {
                    return;
                }
                DialogResult = DialogResult.OK;
            };
            Controls.Add(_ok);
            Controls.Add(cancel);
            AcceptButton = _ok;
            CancelButton = cancel;

            // Hooked after the initial values are set, so constructor setup does not trigger them;
            // the explicit call fills the status once.
            _items.TextChanged += delegate { UpdateStatus(); };
            _ruleSingle.CheckedChanged += delegate { UpdateStatus(); };
            _ruleMulti.CheckedChanged += delegate { UpdateStatus(); };
            UpdateStatus();
        }

        /// <summary>
        /// Adds a right-aligned caption 76 units wide that ends just before the inputs at x 104.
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

        /// <summary>
        /// Creates a bold heading label whose width defaults to 460 DPI units.
        /// </summary>
        private static Label Section(string text, int x, int y, int w = 460)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(w), UiKit.Dpi(22)),
                ForeColor = UiKit.TextMain,
                Font = UiKit.F(10f, FontStyle.Bold)
            };
        }

        private static Label Hint(string text, int x, int y, int w)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(w), UiKit.Dpi(20)),
                ForeColor = UiKit.TextHint,
                Font = UiKit.F(8.5f)
            };
        }

        /// <summary>
        /// Resets the rule to the selected kind's default, overwriting whatever radio the user had
        /// chosen.
        /// </summary>
        private void SyncRuleFromKind()
        {
            if (_kind.SelectedItem is KindPick pick)
            {
                SetMulti(pick.Def.DefaultMulti);
            }
        }

        /// <summary>
        /// Both radios are set explicitly so exactly one of them is checked.
        /// </summary>
        private void SetMulti(bool multi)
        {
            _ruleMulti.Checked = multi;
            _ruleSingle.Checked = !multi;
        }

        /// <summary>
        /// The rule is read from the multi radio alone.
        /// </summary>
        private bool IsMulti
        {
            get { return _ruleMulti.Checked; }
        }

        /// <summary>
        /// Fills the name, kind and items from a preset; raw rows are [name, extra price, default
        /// flag] and are cast directly, so they must hold a string, a double and an int. When the
        /// kind index actually changes, SyncRuleFromKind also switches the rule to that kind's
        /// default.
        /// </summary>
        private void ApplyPreset(OptionGroupPreset preset)
        {
            _name.Text = preset.Name;
            for (int i = 0; i < _kind.Items.Count; i++)
            {
                if (((KindPick)_kind.Items[i]).Def.Key == preset.Kind)
                {
                    _kind.SelectedIndex = i;
                }
            }
            JArray items = new JArray();
            object[][] raw = preset.Items;
            for (int i = 0; i < raw.Length; i++)
            {
                object[] row = raw[i];
                items.Add(new JObject
                {
                    ["name"] = (string)row[0],
                    ["extra_price"] = (double)row[1],
                    ["is_default"] = (int)row[2]
                });
            }
            _items.Text = OptionPick.ItemsToText(items);
            // Puts the caret at the end and focuses the box so the user can keep editing the
            // filled list.
            _items.SelectionStart = _items.Text.Length;
            _items.Focus();
        }

        /// <summary>
        /// Validates the name first, then the items, and returns null after showing an error for
        /// the first failure; it runs on the OK click and again in Show after the dialog has
        /// closed.
        /// </summary>
        private JObject BuildBody()
        {
            string name = _name.Text.Trim();
            if (name.Length == 0)
            {
                UiKit.Error(this, "先填组名（例如：做法 / 口味 / 加料），或者点一个常用模板", "错误");
                _name.Focus();
                return null;
            }
            JArray items = OptionPick.ParseItems(_items.Text);
            if (items.Count == 0)
            {
                UiKit.Error(this, "至少要有一个选项（例如：常规 / 少油 / 加辣），一行写一个", "错误");
                _items.Focus();
                return null;
            }
            // In single-select mode only the first default item keeps its flag.
            TrimDefaults(items, IsMulti);
            return new JObject
            {
                ["id"] = _id,
                ["name"] = name,
                ["kind"] = _kind.SelectedItem is KindPick kp ? kp.Def.Key : "cook",
                ["multi"] = IsMulti,
                ["sortNo"] = _sortNo,
                ["items"] = items
            };
        }

        /// <summary>
        /// In single-select mode, keeps the first item whose isDefault is above 0 and sets
        /// isDefault to 0 on the later ones, returning their names joined by 、. For items A*, B*,
        /// C* this clears B and C and returns "B、C". Multi mode or a null array returns "" and
        /// leaves the items untouched.
        /// </summary>
        private static string TrimDefaults(JArray items, bool multi)
        {
            if (multi || items == null)
            {
                return "";
            }
            List<string> extra = new List<string>();
            bool seen = false;
            foreach (JToken it in items)
            {
                if (P.Int(it["isDefault"]) > 0)
                {
                    if (!seen)
                    {
                        seen = true;
                    }
                    else
                    {
                        it["isDefault"] = 0;
                        extra.Add(P.Str(it, "name"));
                    }
                }
            }
            return extra.Count == 0 ? "" : string.Join("、", extra.ToArray());
        }

        /// <summary>
        /// Reparses the whole text on every change to count the items; an empty result shows the
        /// prompt text instead of a count.
        /// </summary>
        private void UpdateStatus()
        {
            int count = OptionPick.ParseItems(_items.Text).Count;
            string rule = IsMulti ? "多选（可累加勾选，默认项可以多个）" : "单选（互斥，默认项只能一个）";
            _status.Text = count == 0
                ? "还没有选项：一行写一个，或点上面的常用模板"
                : "已录 " + count + " 项 · " + rule + "（保存后全店挂了这组的菜一起同步）";
        }

        /// <summary>
        /// This and the following test hooks set or read the same controls and private methods the
        /// UI uses.
        /// </summary>
        internal void SetNameForTest(string name)
        {
            _name.Text = name;
        }

        internal void SetItemsForTest(string text)
        {
            _items.Text = text;
        }

        internal void ApplyPresetForTest(int index)
        {
            ApplyPreset(OptionService.Presets[index]);
        }

        internal JObject BuildBodyForTest()
        {
            return BuildBody();
        }

        internal string StatusForTest()
        {
            return _status.Text;
        }

        internal bool IsMultiForTest()
        {
            return IsMulti;
        }

        internal void SetMultiForTest(bool multi)
        {
            SetMulti(multi);
        }

        /// <summary>
        /// Normalizes the kind first, so the same key matching as loading a saved group applies.
        /// </summary>
        internal void SetKindForTest(string kind)
        {
            string key = OptionService.NormalizeKind(kind);
            for (int i = 0; i < _kind.Items.Count; i++)
            {
                if (((KindPick)_kind.Items[i]).Def.Key == key)
                {
                    _kind.SelectedIndex = i;
                }
            }
        }

        internal string[] KindTextsForTest()
        {
            List<string> all = new List<string>();
            foreach (object it in _kind.Items)
            {
                all.Add(it.ToString());
            }
            return all.ToArray();
        }

        /// <summary>
        /// Searches only top-level controls and matches any button by its text, including OK and
        /// cancel.
        /// </summary>
        internal bool HasPresetButtonForTest(string name)
        {
            foreach (Control c in Controls)
            {
                if (c is Button && (c.Text ?? "") == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the dialog is cancelled; otherwise the body is rebuilt from the
        /// controls before the form is disposed.
        /// </summary>
        internal static JObject Show(IWin32Window owner, JObject group, int sortNo)
        {
            using (OptionGroupEditForm frm = new OptionGroupEditForm(group, sortNo))
            {
                return frm.ShowDialog(owner) == DialogResult.OK ? frm.BuildBody() : null;
            }
        }

        /// <summary>
        /// Combo box entry wrapping a kind; ToString supplies the display text, for example the
        /// name followed by （单选） or （多选）.
        /// </summary>
        private sealed class KindPick
        {
            public readonly OptionKindDef Def;
            private readonly string _text;

            public KindPick(OptionKindDef def)
            {
                Def = def;
                _text = def.Name + "（" + (def.DefaultMulti ? "多选" : "单选") + "）";
            }

            public override string ToString()
            {
                return _text;
            }
        }
    }

    /// 点单时会看到的样子：一排一排点得动的按钮。
    /// 不碰后台数据，纯展示。
    internal sealed class OptionPreviewForm : BrandForm
    {
        private readonly bool _multi;
        /// <summary>
        /// Each tuple holds name, extra price and default flag.
        /// </summary>
        private readonly List<ValueTuple<string, double, bool>> _items = new List<ValueTuple<string, double, bool>>();
        private readonly FlowLayoutPanel _chips = new FlowLayoutPanel();
        private readonly Label _price = new Label();
        /// <summary>
        /// Index into _items of the chosen chip in single-select mode; -1 means nothing is chosen.
        /// </summary>
        private int _picked = -1;

        private OptionPreviewForm(string name, OptionKindDef kind, bool multi, JArray items)
        {
            _multi = multi;
            Text = "预览 · " + (name.Length > 0 ? name : "未命名组");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(520), UiKit.Dpi(400));

            // Items with blank names are skipped, so indexes follow _items rather than the source
            // array.
            if (items != null)
            {
                foreach (JToken it in items)
                {
                    string n = P.Str(it, "name").Trim();
                    if (n.Length != 0)
                    {
                        _items.Add(new ValueTuple<string, double, bool>(n, P.Num(it["extraPrice"]), P.Int(it["isDefault"]) > 0));
                    }
                }
            }

            Controls.Add(new Label
            {
                Text = "顾客点菜时会看到这样",
                AutoSize = false,
                Location = new Point(UiKit.Dpi(20), UiKit.Dpi(16)),
                Size = new Size(UiKit.Dpi(300), UiKit.Dpi(24)),
                Font = UiKit.F(11f, FontStyle.Bold),
                ForeColor = UiKit.TextMain
            });
            // A null kind is shown as 做法.
            Controls.Add(new Label
            {
                Text = "组名：" + (name.Length > 0 ? name : "（还没填）")
                    + "　类型：" + (kind == null ? "做法" : kind.Name)
                    + "　规则：" + OptionService.RuleName(multi),
                AutoSize = false,
                Location = new Point(UiKit.Dpi(20), UiKit.Dpi(44)),
                Size = new Size(UiKit.Dpi(480), UiKit.Dpi(20)),
                Font = UiKit.F(9f),
                ForeColor = UiKit.TextSub
            });

            _chips.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(74));
            _chips.Size = new Size(UiKit.Dpi(480), UiKit.Dpi(230));
            _chips.FlowDirection = FlowDirection.LeftToRight;
            _chips.WrapContents = true;
            _chips.AutoScroll = true;
            _chips.BackColor = UiKit.CardBg;
            Controls.Add(_chips);

            _price.AutoSize = false;
            _price.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(316));
            _price.Size = new Size(UiKit.Dpi(480), UiKit.Dpi(26));
            _price.Font = UiKit.F(11f, FontStyle.Bold);
            _price.ForeColor = UiKit.Primary;
            Controls.Add(_price);

            Button ok = UiKit.PrimaryButton("知道了", UiKit.Dpi(110), UiKit.Dpi(34), null);
            ok.Location = new Point(UiKit.Dpi(390), UiKit.Dpi(352));
            ok.DialogResult = DialogResult.OK;
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;

            // Multi-select groups get independent checkboxes; single-select groups get toggle
            // chips.
            if (_multi)
            {
                BuildCheckList();
            }
            else
            {
                BuildChips();
            }
            UpdatePrice();
        }

        /// <summary>
        /// Only the first default item is preselected, even if several are flagged.
        /// </summary>
        private void BuildChips()
        {
            _picked = -1;
            for (int i = 0; i < _items.Count; i++)
            {
                if (_items[i].Item3)
                {
                    _picked = i;
                    break;
                }
            }
            for (int i = 0; i < _items.Count; i++)
            {
                // A per-iteration copy, so each click handler keeps its own index.
                int index = i;
                Button chip = UiKit.Button(ChipText(_items[i]), UiKit.Dpi(104), UiKit.Dpi(38), null);
                chip.Margin = new Padding(0, 0, UiKit.Dpi(8), UiKit.Dpi(8));
                chip.Click += delegate
                {
                    // Clicking the chosen chip again deselects it, so a single-select group can
                    // end up with nothing chosen.
                    _picked = _picked == index ? -1 : index;
                    Recolor();
                    UpdatePrice();
                };
                // The index stored in Tag is what Recolor compares with _picked.
                chip.Tag = index;
                _chips.Controls.Add(chip);
            }
            Recolor();
        }

        private void Recolor()
        {
            foreach (Control c in _chips.Controls)
            {
                Button b = c as Button;
                if (b == null || !(b.Tag is int))
                {
                    continue;
                }
                bool on = (int)b.Tag == _picked;
                b.BackColor = on ? UiKit.Primary : UiKit.BtnNeutral;
                b.ForeColor = on ? System.Drawing.Color.White : UiKit.TextMain;
                b.FlatAppearance.BorderColor = on ? UiKit.Primary : UiKit.BtnBorder;
            }
        }

        private void BuildCheckList()
        {
            for (int i = 0; i < _items.Count; i++)
            {
                CheckBox box = new CheckBox();
                box.Text = ChipText(_items[i]);
                box.AutoSize = false;
                box.Width = UiKit.Dpi(220);
                box.Height = UiKit.Dpi(30);
                box.Checked = _items[i].Item3;
                box.Margin = new Padding(0, 0, UiKit.Dpi(8), UiKit.Dpi(6));
                UiKit.StyleCheck(box);
                box.CheckedChanged += delegate { UpdatePrice(); };
                _chips.Controls.Add(box);
            }
        }

        /// <summary>
        /// Builds the label text: ("加辣", 2) becomes "加辣 +2", 1.5 becomes "+1.5", and a zero price
        /// shows the name alone.
        /// </summary>
        private static string ChipText(ValueTuple<string, double, bool> it)
        {
            return it.Item2 != 0 ? it.Item1 + " +" + it.Item2.ToString("0.##") : it.Item1;
        }

        /// <summary>
        /// In multi mode it counts the checked boxes and sums prices by position, which lines up
        /// because BuildCheckList adds one box per item in order. For example, 加辣 2 and 加蛋 1.5 both
        /// checked give "已选 2 项，这一组加价 +3.5 元". In single mode it uses the chosen item's price.
        /// </summary>
        private void UpdatePrice()
        {
            double add = 0;
            int count = 0;
            if (_multi)
            {
                foreach (Control c in _chips.Controls)
                {
                    CheckBox b = c as CheckBox;
                    if (b != null && b.Checked)
                    {
                        count++;
                    }
                }
                for (int i = 0; i < _items.Count; i++)
                {
                    CheckBox b = _chips.Controls.Count > i ? _chips.Controls[i] as CheckBox : null;
                    if (b != null && b.Checked)
                    {
                        add += _items[i].Item2;
                    }
                }
            }
            else if (_picked >= 0 && _picked < _items.Count)
            {
                add = _items[_picked].Item2;
                count = 1;
            }
            // A positive sum gets a plus sign, a negative sum keeps its minus sign, and zero
            // prints as "0".
            string signedAmount = add == 0 ? "0" : (add > 0 ? "+" + add.ToString("0.##") : add.ToString("0.##"));
            _price.Text = count == 0
                ? "这一组还没选：加价 0 元"
                : "已选 " + count + " 项，这一组加价 " + signedAmount + " 元";
        }

        internal static void Show(IWin32Window owner, string name, OptionKindDef kind, bool multi, JArray items)
        {
            using (OptionPreviewForm frm = new OptionPreviewForm(name, kind, multi, items))
            {
                frm.ShowDialog(owner);
            }
        }

        internal string PriceTextForTest()
        {
            return _price.Text;
        }

        internal int ChipCountForTest()
        {
            return _chips.Controls.Count;
        }

        /// <summary>
        /// Mirrors a chip click; it does nothing in multi mode or for an out-of-range index.
        /// </summary>
        internal void PickForTest(int index)
        {
            if (_multi || index < 0 || index >= _chips.Controls.Count)
            {
                return;
            }
            _picked = _picked == index ? -1 : index;
            Recolor();
            UpdatePrice();
        }

        /// <summary>
        /// Builds the form without showing it so tests can read its state; the caller owns and
        /// disposes it.
        /// </summary>
        internal static OptionPreviewForm CreateForTest(string name, OptionKindDef kind, bool multi, JArray items)
        {
            return new OptionPreviewForm(name, kind, multi, items);
        }
    }
}
