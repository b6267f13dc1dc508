/*
 * Builds a modal order-entry dialog for one dish described by a JSON token, where the operator
 * picks specs, option groups, combo members, quantity, unit price and remark, and turns those
 * choices into a CartLine. The constructor lays out controls top to bottom with a running y
 * cursor: BuildOptions creates the option panel and fills _groups, BuildComboPick creates the
 * combo panel and fills _comboGroups, and then come the quantity, price, remark, total and button
 * rows. Every change of choice ends in UpdateTotal, which rewrites the price box unless the
 * operator typed a price; _priceSyncing keeps those writes by the code from counting as typing.
 * Accept checks quantity, price and combo counts, and only then has BuildResult cache _result; the
 * static Show and ShowForEdit entry points return that cached line once the dialog closes. Editing
 * and seeding run after both panels exist, because they restore picks onto groups that are already
 * built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Domain;

namespace GarnoVik.App
{
    /// <summary>
    /// PC 收银机的「点菜」弹窗 —— 选规格和加料、填数量单价、看合计。
    ///
    ///   底下的“临时选项”是固定选项里没有的那种，它们在这里就地添加、就地加价。
    ///
    /// 价格这样定：商品单价 + 所选选项的加价 + 临时选项的加价。
    /// 销售员可以手改单价；再点选项时单价会回到按选项计算。
    /// </summary>
    internal sealed class AddDishDialog : BrandForm
    {
        /// <summary>一组“固定选项”。规格是单选，加料是多选。</summary>
        private sealed class OptItem
        {
            /// <summary>
            /// Display name, and also the key used to match saved picks, ticks made by tests and
            /// leftover addon names, always compared ordinally.
            /// </summary>
            public readonly string Name;
            /// <summary>
            /// Amount added to the unit price when this item is picked; AutoPrice and BreakdownCore
            /// add it as it is, and ToString shows it only when it is above zero.
            /// </summary>
            public readonly double Extra;
            public readonly bool IsDefault;

            public OptItem(string name, double extra, bool isDefault)
            {
                Name = name;
                Extra = extra;
                IsDefault = isDefault;
            }

            /// <summary>
            /// Chip and list caption: an item with extra 2.5 shows its name, two spaces, then
            /// "+2.5" (format "0.##" drops trailing zeros); an item with zero or negative extra
            /// shows only its name.
            /// </summary>
            public override string ToString()
            {
                return Extra > 0 ? Name + "  +" + Extra.ToString("0.##") : Name;
            }
        }

        /// <summary>
        /// One row of the option panel: either a single-select row of chip buttons (specs and most
        /// groups) or a multi-select CheckedListBox.
        /// </summary>
        private sealed class OptionGroup
        {
            public readonly string Name;
            public readonly bool IsSpec;
            public readonly bool Multi;

            /// <summary>排序优先级；规格组固定排在前面。</summary>
            public readonly int KindOrder;
            /// <summary>
            /// Items is the deduplicated list read from the menu JSON; Choices is filled only for
            /// single-select groups, as the "no choice" entry at index 0 followed by every item, so
            /// Choices index = Items index + 1.
            /// </summary>
            public readonly List<OptItem> Items = new List<OptItem>();
            public readonly List<OptItem> Choices = new List<OptItem>();
            /// <summary>
            /// Chips and Widths run parallel to Choices: Widths is measured in the first layout
            /// pass, and Chips is created in the second pass at those widths.
            /// </summary>
            public readonly List<Button> Chips = new List<Button>();
            public readonly List<int> Widths = new List<int>();
            /// <summary>
            /// Set only for multi-select groups; single-select groups keep it null and track their
            /// pick in Selected instead.
            /// </summary>
            public CheckedListBox List;
            /// <summary>
            /// Pixel height this group takes inside the option panel, computed before any control
            /// is placed so the panel size is known up front.
            /// </summary>
            public int Height;

            /// <summary>单选组当前选的是 Choices 里的第几个。-1 表示一个也还没选。</summary>
            public int Selected = -1;

            /// <summary>
            /// A spec group always gets order 10 whatever kindOrder is passed, so sorting by
            /// KindOrder puts it ahead of every group whose order from OptionService is above 10.
            /// </summary>
            public OptionGroup(string name, bool isSpec, bool multi, int kindOrder = 99)
            {
                Name = name;
                IsSpec = isSpec;
                Multi = multi;
                KindOrder = isSpec ? 10 : kindOrder;
            }

            /// <summary>
            /// Returns the picks currently shown on screen: the checked entries of the list for a
            /// multi group, or at most one Choices entry for a single group.
            /// </summary>
            public List<OptItem> Picked()
            {
                List<OptItem> picked = new List<OptItem>();
                if (Multi)
                {
                    if (List == null) return picked;
                    foreach (object it in List.CheckedItems)
                    {
                        OptItem opt = it as OptItem;
                        if (opt != null) picked.Add(opt);
                    }
                    return picked;
                }
                // Selected 0 is the "no choice" entry and -1 means nothing set, so both give an
                // empty list; only a real item at index 1 or higher counts.
                if (Selected > 0 && Selected < Choices.Count) picked.Add(Choices[Selected]);
                return picked;
            }
        }

        /// <summary>
        /// Raw dish JSON; its id, name, price, specs, addons and comboGroups are read here, and
        /// BuildOptions reads it again when the library groups are expanded.
        /// </summary>
        private readonly JToken _dish;
        private readonly double _basePrice;
        /// <summary>
        /// Library option groups passed by ShowForEdit; null for new dishes and seeded opens, which
        /// therefore show only the dish's own specs and addons.
        /// </summary>
        private readonly JToken _optionGroups;
        private readonly Font _chipFont = UiKit.F(11.0f);
        /// <summary>
        /// Groups in the order they were placed on the panel, sorted by KindOrder; AutoPrice,
        /// BuildResult and the Apply* methods all walk this list, and ExpandLibGroups clears and
        /// rebuilds it.
        /// </summary>
        private readonly List<OptionGroup> _groups = new List<OptionGroup>();
        private readonly List<ComboSelGroup> _comboGroups = new List<ComboSelGroup>();
        /// <summary>
        /// Ad-hoc options with their own extras; their names go into CartLine.Addons and their
        /// name/extra pairs into CartLine.Temps.
        /// </summary>
        private readonly List<OptItem> _temps = new List<OptItem>();
        /// <summary>
        /// The line being edited, or null for a new dish; it picks the window title, the delete
        /// button and the wording of the OK button.
        /// </summary>
        private readonly CartLine _editing;
        private Panel _optionPanel;
        /// <summary>
        /// Set by BuildOptions when it attaches the panel's paint handler that draws the top and
        /// bottom divider lines.
        /// </summary>
        private bool _optionBordered;
        /// <summary>
        /// Library groups held back behind the "more options" button; null when SplitLibGroups
        /// found none to hold back, or was never called.
        /// </summary>
        private JArray _moreLibGroups;
        private Button _moreBtn;
        /// <summary>
        /// Becomes true once the held-back groups are shown, which makes HasMoreEntry false so the
        /// rebuilt panel gets no "more" button.
        /// </summary>
        private bool _libExpanded;
        private Button _okBtn;

        /// <summary>
        /// Starts at "1"; Step writes to it, and every parse of it falls back to 1 in UpdateTotal
        /// when the text is not a positive number.
        /// </summary>
        private readonly TextBox _qty = UiKit.Input(UiKit.Dpi(70), "1");
        private readonly TextBox _price = UiKit.Input(UiKit.Dpi(90), "");
        private readonly TextBox _remark = UiKit.Input(UiKit.Dpi(300), "");
        private readonly Label _total = new Label();
        private readonly Label _breakdown = new Label();

        /// <summary>单价有没有被销售员碰过。碰过的话，合计就按 qty × 手填的单价。</summary>
        private bool _priceTouched;

        /// <summary>程序自己往单价框里写数字时会触发 TextChanged，靠这个开关区分“人改的”和“程序填的”。</summary>
        private bool _priceSyncing;

        /// <summary>关弹窗之前缓存下来的本行 —— 校验不过就不关。</summary>
        private CartLine _result;

        /// <summary>销售员在弹窗里点了「删除这道菜」。</summary>
        private bool _deleted;

        /// <summary>新点菜：editing 传 null；修改已有行：editing 传 CartLine。</summary>
        private AddDishDialog(JToken dish, CartLine editing = null, CartLine seed = null, JToken optionGroups = null)
        {
            // Fields read by ReadBasePrice and SplitLibGroups must be assigned before those calls,
            // which is why _dish and _optionGroups come first.
            _dish = dish;
            _editing = editing;
            _optionGroups = optionGroups;
            // Fixed for the dialog's lifetime; every price breakdown and AutoPrice starts from
            // this value.
            _basePrice = ReadBasePrice();

            string name = (string)dish["name"] ?? "";
            Text = (editing == null ? "点菜 · " : "修改这一行 · ") + name;

            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            // Starting height only; once every row is placed the window is made taller if the
            // content needs it.
            ClientSize = new Size(UiKit.Dpi(680), UiKit.Dpi(300));

            // The title is narrower in edit mode so it does not run under the delete button placed
            // at the top right.
            Label title = new Label
            {
                Text = name + "　¥" + _basePrice.ToString("0.00"),
                AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(12)),
                Size = new Size(UiKit.Dpi(editing == null ? 648 : 540), UiKit.Dpi(26)),
                Font = UiKit.F(12.0f, FontStyle.Bold),
                ForeColor = UiKit.TextMain
            };
            Controls.Add(title);

            if (editing != null)
            {
                // “修改”模式下放删除键。
                Button delBtn = UiKit.DangerOutlineButton("删除这道菜", UiKit.Dpi(100), UiKit.Dpi(28), null);
                // Sits to the right of the title in the strip left free by its narrower width.
                delBtn.Location = new Point(UiKit.Dpi(564), UiKit.Dpi(11));
                delBtn.Click += (s, e) => RequestDelete();
                Controls.Add(delBtn);
            }

            // Running top coordinate: each optional panel that exists pushes every later row down
            // by its height plus a gap.
            int y = UiKit.Dpi(46);

            // In edit mode the library groups are split first, so groups the line or dish already
            // uses are shown and the rest go behind the "more" button.
            Panel optPanel = BuildOptions(dish, editing != null ? SplitLibGroups(editing) : null);
            if (optPanel != null)
            {
                optPanel.Location = new Point(0, y);
                Controls.Add(optPanel);
                y += optPanel.Height + UiKit.Dpi(10);
            }

            // Combo panel goes under the option panel; both are skipped entirely when their
            // builder returns null.
            Panel comboPanel = BuildComboPick(dish, editing);
            if (comboPanel != null)
            {
                comboPanel.Location = new Point(0, y);
                Controls.Add(comboPanel);
                y += comboPanel.Height + UiKit.Dpi(10);
            }

            // The caption x values (16, 232) are unscaled because CapAt scales them itself, while
            // the text box positions are scaled here.
            Controls.Add(CapAt("数量", 16, y));
            _qty.Location = new Point(UiKit.Dpi(76), y);
            _qty.Width = UiKit.Dpi(70);
            // The total is refreshed when the box loses focus rather than on each keystroke.
            _qty.Leave += (s, e) => UpdateTotal();
            Controls.Add(_qty);

            Button minus = UiKit.QuickButton("-", UiKit.Dpi(30), UiKit.Dpi(26), null);
            minus.Location = new Point(UiKit.Dpi(152), y);
            minus.Click += (s, e) => Step(-1);
            Button plus = UiKit.QuickButton("+", UiKit.Dpi(30), UiKit.Dpi(26), null);
            plus.Location = new Point(UiKit.Dpi(186), y);
            plus.Click += (s, e) => Step(1);
            Controls.Add(minus);
            Controls.Add(plus);

            Controls.Add(CapAt("单价", 232, y));
            _price.Location = new Point(UiKit.Dpi(292), y);
            _price.Width = UiKit.Dpi(90);
            // Only a change the operator typed marks the price as touched; writes by UpdateTotal,
            // ApplyEdit and ExpandLibGroups set _priceSyncing around themselves and so return
            // early here.
            _price.TextChanged += (s, e) => { if (_priceSyncing) return; _priceTouched = true; UpdateTotal(); };
            Controls.Add(_price);
            y += UiKit.Dpi(34);

            Controls.Add(CapAt("备注", 16, y));
            _remark.Location = new Point(UiKit.Dpi(76), y);
            _remark.Width = UiKit.Dpi(588);
            Controls.Add(_remark);
            // Bottom row with total, breakdown and buttons starts here.
            y += UiKit.Dpi(38);

            _total.AutoSize = false;
            _total.Location = new Point(UiKit.Dpi(16), y);
            _total.Size = new Size(UiKit.Dpi(160), UiKit.Dpi(34));
            _total.Font = UiKit.F(15.0f, FontStyle.Bold);
            _total.ForeColor = UiKit.Danger;
            _total.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(_total);

            // 合计旁边那一行把单价是怎么来的写清楚。
            _breakdown.AutoSize = false;
            // Offset downward so the smaller breakdown text lines up with the middle of the large
            // total label.
            _breakdown.Location = new Point(UiKit.Dpi(184), y + UiKit.Dpi(8));
            _breakdown.Size = new Size(UiKit.Dpi(140), UiKit.Dpi(22));
            _breakdown.Font = UiKit.F(9.0f);
            _breakdown.ForeColor = UiKit.TextSub;
            Controls.Add(_breakdown);

            // Clicking OK does not close the form by itself; Accept closes it only after
            // validation passes, so a failed check leaves the dialog open.
            _okBtn = UiKit.PrimaryButton(_editing == null ? "加入账单" : "保存修改", UiKit.Dpi(120), UiKit.Dpi(36), null);
            _okBtn.Location = new Point(UiKit.Dpi(448), y);
            _okBtn.Click += (s, e) => Accept();
            Button cancel = UiKit.Button("取消", UiKit.Dpi(88), UiKit.Dpi(36), null);
            cancel.Location = new Point(UiKit.Dpi(576), y);
            // Cancel closes through DialogResult, which leaves _result null, so the callers of
            // Show get null.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(_okBtn);
            Controls.Add(cancel);
            // Enter runs Accept and Escape acts as Cancel.
            AcceptButton = _okBtn;
            CancelButton = cancel;

            // 按内容撑高窗口，免得底部按键溢出可见范围。
            int contentBottom = y + UiKit.Dpi(52);
            // Example: a bottom row at y = 400 needs 452 of client height, so the starting 300
            // grows to 452; a shorter layout keeps 300.
            if (ClientSize.Height < contentBottom)
                ClientSize = new Size(ClientSize.Width, contentBottom);

            // Must run after all controls exist, because restoring picks needs _groups, chips and
            // lists; edit mode wins if both editing and seed were given.
            if (editing != null) ApplyEdit(editing);
            else if (seed != null) ApplySeed(seed);     // 种子行垫默认值，允许就地修改
            // The first total is computed on Load, so test instances that never show the window
            // still have the total written by ApplySeed but not by the plain constructor.
            Load += (s, e) =>
            {
                // The dark title bar is cosmetic, and any exception from it is swallowed so it
                // cannot stop the dialog from opening.
                try { UiKit.DarkTitleBar(this); } catch (Exception) { }
                UpdateTotal();
            };
        }

        /// <summary>弹出「点菜」窗。返回的 CartLine 是这道菜这一行；没点确定返回 null。</summary>
        internal static CartLine Show(IWin32Window owner, JToken dish)
        {
            // New-dish entry point with no seed line.
            return Show(owner, dish, null);
        }

        /// <summary>带一份种子行打开 —— 把上一行的方案垫进去，销售员还可以改掉。</summary>
        internal static CartLine Show(IWin32Window owner, JToken dish, CartLine seed)
        {
            // The dialog is disposed when the using block ends, but _result is a plain field read
            // before disposal and stays valid afterwards.
            using (AddDishDialog dialog = new AddDishDialog(dish, null, seed, null))
            {
                dialog.ShowDialog(owner);
                // Non-null only when Accept passed its checks; Cancel, closing the window or
                // delete all return null.
                return dialog._result;
            }
        }

        /// <summary>修改一行已经在账单里的菜，可多传一份这道菜的【子选项组】。返回改好的这一行；没点「保存修改」返回 null。</summary>
        internal static CartLine ShowForEdit(IWin32Window owner, JToken dish, CartLine line, JToken optionGroups = null)
        {
            bool deleted;
            // Callers that do not care about deletion drop the out flag, and a deleted line then
            // simply comes back as null.
            return ShowForEdit(owner, dish, line, optionGroups, out deleted);
        }

        /// <summary>同上，多返回一个 deleted —— 销售员在弹窗里点了「删除这道菜」。</summary>
        internal static CartLine ShowForEdit(IWin32Window owner, JToken dish, CartLine line, JToken optionGroups, out bool deleted)
        {
            // Edit entry point: the existing line drives the title, the delete button and the
            // picks restored into the form.
            using (AddDishDialog dialog = new AddDishDialog(dish, line, null, optionGroups))
            {
                dialog.ShowDialog(owner);
                // Delete closes without setting _result, so a deleted edit returns null with
                // deleted true, while a cancel returns null with deleted false.
                deleted = dialog._deleted;
                return dialog._result;
            }
        }

        /// <summary>单测用 —— 不 ShowDialog，内部状态照常建好，拿来直接点选项、读单价。</summary>
        internal static AddDishDialog ForTest(JToken dish)
        {
            // Controls get no window handle here, so list check events call UpdateTotal directly
            // instead of posting it.
            return new AddDishDialog(dish, null, null, null);
        }

        /// <summary>单测用 —— 「修改这一行」模式（带「删除这道菜」按钮）。</summary>
        internal static AddDishDialog ForEditTest(JToken dish, CartLine line, JToken optionGroups = null)
        {
            return new AddDishDialog(dish, line, null, optionGroups);
        }

        /// <summary>单测看：有没有登记成「删除这一行」。</summary>
        internal bool DeleteRequestedForTest()
        {
            return _deleted;
        }

        /// <summary>单测用 —— 直接触发一次「删除这道菜」按键的效果。</summary>
        internal void RequestDeleteForTest()
        {
            // Same path as the delete button click, including the call to Close.
            RequestDelete();
        }

        /// <summary>销售员点了「删除这道菜」。直接关掉弹窗，不再套一层确认。</summary>
        private void RequestDelete()
        {
            // The flag has to be set before Close, since ShowForEdit reads it after ShowDialog
            // returns.
            _deleted = true;
            Close();
        }

        /// <summary>单测用 —— 带一份种子行垫默认值打开。</summary>
        internal static AddDishDialog ForSeedTest(JToken dish, CartLine seed)
        {
            // Seeded test instance, built the same way Show builds one when given a seed line.
            return new AddDishDialog(dish, null, seed, null);
        }

        /// <summary>单测用 —— 按组名取各个选项按钮的显示文案。</summary>
        internal string[] ChoiceTextsForTest(string groupName)
        {
            // GroupByName skips the spec group, so asking for it by name here returns an empty
            // array.
            OptionGroup g = GroupByName(groupName);
            if (g == null) return new string[0];
            List<string> texts = new List<string>();
            foreach (Button b in g.Chips) texts.Add(b.Text);
            return texts.ToArray();
        }

        /// <summary>单测用 —— 按组名取它的那些选项按钮，拿来看排得有没有溢出可见宽度。</summary>
        internal Button[] ChipsForTest(string groupName)
        {
            // Returns the live buttons so tests can compare their bounds with the panel width.
            OptionGroup g = GroupByName(groupName);
            return g == null ? new Button[0] : g.Chips.ToArray();
        }

        /// <summary>单测用 —— 按组名取当前选中的那一个选项名（单选组才有意义，多选取第一个；没选返回空串）。</summary>
        internal string PickedForTest(string groupName)
        {
            // For a multi group this is the first checked entry in list order.
            OptionGroup g = GroupByName(groupName);
            if (g == null) return "";
            List<OptItem> picked = g.Picked();
            return picked.Count > 0 ? picked[0].Name : "";
        }

        /// <summary>单测用 —— 选一个选项，和销售员点一次真的一样（会重新涂色、重算总价）。</summary>
        internal void TickForTest(string groupName, string choice)
        {
            // Spec groups cannot be found by name here; PickSpecForTest handles them.
            OptionGroup g = GroupByName(groupName);
            if (g == null) throw new InvalidOperationException("弹窗里没有这一组：" + groupName);
            if (g.Multi)
            {
                if (g.List != null)
                {
                    for (int i = 0; i < g.List.Items.Count; i++)
                    {
                        OptItem opt = g.List.Items[i] as OptItem;
                        if (opt != null && string.Equals(opt.Name, choice, StringComparison.Ordinal))
                        {
                            // Checking only adds a tick and never clears one; the price is then
                            // reset to the option-based value just as a real click does.
                            g.List.SetItemChecked(i, true);
                            _priceTouched = false;
                            UpdateTotal();
                            return;
                        }
                    }
                }
                // Reached when the name is not in the list, or when the multi group has no list.
                throw new InvalidOperationException("「" + groupName + "」里没有这个选项：" + choice);
            }
            // Matches against Choices, so asking for the "no choice" entry by its text selects
            // index 0.
            for (int i = 0; i < g.Choices.Count; i++)
                if (string.Equals(g.Choices[i].Name, choice, StringComparison.Ordinal))
                {
                    PickChip(g, i);
                    return;
                }
            throw new InvalidOperationException("「" + groupName + "」里没有这个选项：" + choice);
        }

        /// <summary>单测用 —— 当前选中的规格名；一个都没选返回空串。</summary>
        internal string SpecPickedForTest()
        {
            // At most one spec group exists, so the first one found answers the question.
            foreach (OptionGroup g in _groups)
                if (g.IsSpec)
                {
                    List<OptItem> picked = g.Picked();
                    return picked.Count > 0 ? picked[0].Name : "";
                }
            return "";
        }

        /// <summary>单测用 —— 当前显示的单价（没动过就是按选项算出来的）。</summary>
        internal double PriceForTest()
        {
            // Goes through CurrentPrice, so a typed price that parses and is zero or more is what
            // comes back.
            return CurrentPrice();
        }

        /// <summary>单测用 —— 底部各控件的坐标：数量 / 单价 / 合计 / 确定不能互相盖住。</summary>
        internal Point QtyPosForTest() { return _qty.Location; }
        /// <summary>
        /// Positions are read as placed, including any downward shift made by ExpandLibGroups.
        /// </summary>
        internal Point PricePosForTest() { return _price.Location; }
        internal Point TotalPosForTest() { return _total.Location; }
        internal Point OkPosForTest() { return _okBtn.Location; }

        /// <summary>单测用 —— 当前选项面板里有哪些组，按优先级排好的。</summary>
        internal string[] GroupNamesForTest()
        {
            // Names come out in the sorted display order of _groups.
            string[] names = new string[_groups.Count];
            for (int i = 0; i < _groups.Count; i++) names[i] = _groups[i].Name;
            return names;
        }

        /// <summary>单测用 —— 当前是不是还挂着「＋ 库里其他选项」这个入口按钮。</summary>
        internal bool HasMoreOptionsEntryForTest() { return _moreBtn != null && _moreBtn.Parent != null; }

        /// <summary>单测用 —— 直接展开「库里其他选项」，和销售员点一次入口按钮一样。</summary>
        internal void ExpandLibGroupsForTest() { ExpandLibGroups(); }

        /// <summary>单测用 —— 单价拆解那一行的文字。</summary>
        internal string PriceBreakdownForTest() { return BreakdownCore(); }

        /// <summary>单测用 —— 当前选项面板自己画的那个底色；没建过面板就是空色。</summary>
        internal Color OptionsBackForTest() { return _optionPanel == null ? Color.Empty : _optionPanel.BackColor; }

        /// <summary>单测用 —— 弹窗本身的底色。</summary>
        internal Color DialogBackForTest() { return BackColor; }

        /// <summary>单测用 —— 选项区有没有自己那道线。</summary>
        internal bool HasOptionPanelBorderForTest() { return _optionBordered; }

        /// <summary>单测用 —— 数量框现在写着什么（＋/－只改这个框）。</summary>
        internal string QtyTextForTest() { return _qty.Text; }

        /// <summary>单测用 —— 当前已经加上的临时选项文案。</summary>
        internal string TempTextForTest()
        {
            List<string> parts = new List<string>();
            // Formatting differs from OptItem.ToString: it uses "0.00" and no spaces, so an extra
            // of 2 reads "name+2.00".
            foreach (OptItem o in _temps) parts.Add(o.Extra > 0 ? o.Name + "+" + o.Extra.ToString("0.00") : o.Name);
            return parts.Count == 0 ? "" : "已加：" + string.Join("、", parts.ToArray());
        }

        /// <summary>单测用 —— 加一条临时选项（名字 + 金额一起给）。</summary>
        internal void AddTempForTest(string name, double extra)
        {
            // Goes through the same trimming, rounding and price reset as any temporary option.
            AddTemp(name, extra);
        }

        /// <summary>单测用 —— 选中规格里的某一项，等价于点一次按钮且会触发价格更新。</summary>
        internal void PickSpecForTest(string choice)
        {
            // Only the spec group is searched; the name is matched against Choices, so index 0 can
            // also be chosen this way.
            foreach (OptionGroup g in _groups)
            {
                if (!g.IsSpec) continue;
                for (int i = 0; i < g.Choices.Count; i++)
                {
                    if (string.Equals(g.Choices[i].Name, choice, StringComparison.Ordinal))
                    {
                        PickChip(g, i);
                        return;
                    }
                }
            }
            throw new InvalidOperationException("规格里没有这个选项：" + choice);
        }

        /// <summary>单测用 —— 按当前表单拼一行 CartLine。</summary>
        internal CartLine BuildResultForTest()
        {
            double qty;
            // Same fallback to 1 as UpdateTotal, so tests can build a line even when the quantity
            // box holds text that does not parse.
            if (!double.TryParse(_qty.Text.Trim(), out qty) || qty <= 0) qty = 1;
            return BuildResult(qty);
        }

        /// <summary>
        /// Matches non-spec groups only, so a library group that shares the spec group's name can
        /// still be found.
        /// </summary>
        private OptionGroup GroupByName(string name)
        {
            foreach (OptionGroup g in _groups)
                if (!g.IsSpec && string.Equals(g.Name, name, StringComparison.Ordinal)) return g;
            return null;
        }

        /// <summary>加料组的排序优先级。</summary>
        private static int AddonKindOrder(JToken addon, string groupName)
        {
            // 新版菜单下发的优先级最权威；老菜单没这一列才退回按组名猜
            string k = addon == null ? "" : ((string)addon["group_kind"] ?? "");
            // A non-empty group_kind from the menu is passed straight to OptionService for its
            // order.
            if (k.Length > 0) return OptionService.KindOrder(k);
            // Without group_kind, a group whose name marks it as multi-select is ordered as an
            // addon kind.
            if (IsMultiGroup(groupName)) return OptionService.KindOrder("addon");
            // Otherwise the name decides between the taste kind and the cook kind; every other
            // name lands on cook.
            return groupName.IndexOf("糖度", StringComparison.Ordinal) >= 0 || groupName.IndexOf("冰度", StringComparison.Ordinal) >= 0
                ? OptionService.KindOrder("taste")
                : OptionService.KindOrder("cook");
        }

        /// <summary>修改一行已经在账单里的菜 —— 库里下发的子选项组分两份：这道菜的加料里有的、
        /// 或已经记在这一行上的，直接展示；其余折叠进「＋ 库里其他选项 N 组」这个入口。</summary>
        private JArray SplitLibGroups(CartLine editing)
        {
            // Without library groups nothing is held back and the caller passes null on to
            // BuildOptions.
            if (_optionGroups == null) return null;
            // Names of the addon groups the dish itself declares, trimmed, with blank names
            // ignored.
            HashSet<string> addonGroups = new HashSet<string>();
            JArray addons = _dish["addons"] as JArray;
            if (addons != null)
                foreach (JToken a in addons)
                {
                    string gn = ((string)a["group_name"] ?? "").Trim();
                    if (gn.Length > 0) addonGroups.Add(gn);
                }
            HashSet<string> lineGroups = new HashSet<string>();
            // Groups the edited line already used, so its saved picks can be restored without
            // expanding.
            if (editing != null && editing.Picks != null)
                foreach (CartLine.Pick p in editing.Picks) if (p != null && (p.Group ?? "").Length > 0) lineGroups.Add(p.Group);

            JArray shown = new JArray();
            JArray more = new JArray();
            foreach (JToken g in _optionGroups)
            {
                // Example: dish addon groups {A}, line picks in {B}, library groups A, B,
                // C(disabled), D give shown = A, B, more = D, and C is dropped.
                if (Num(g["disabled"]) > 0) continue;
                string name = ((string)g["name"] ?? "").Trim();
                if (name.Length == 0) continue;
                (addonGroups.Contains(name) || lineGroups.Contains(name) ? shown : more).Add(g);
            }
            // Stored as null rather than an empty array so HasMoreEntry and ExpandLibGroups treat
            // "none held back" as one case.
            _moreLibGroups = more.Count > 0 ? more : null;
            return shown;
        }

        private bool HasMoreEntry()
        {
            // True only while held-back groups exist and have not been expanded yet.
            return _moreLibGroups != null && _moreLibGroups.Count > 0 && !_libExpanded;
        }

        /// <summary>起始单价 —— 优先 effectivePrice（dish-2）。</summary>
        private double ReadBasePrice()
        {
            // Example: effectivePrice 0 or missing with price 18 gives 18; effectivePrice 15 gives
            // 15 whatever price says.
            double p = Num(_dish["effectivePrice"]);
            return p > 0 ? p : Num(_dish["price"]);
        }

        private Label Cap(string text, int y)
        {
            // Forwards to the two-argument CapAt, which places the caption at x = 16.
            return CapAt(text, y);
        }

        /// <summary>
        /// Ordinal name check used to keep duplicate names out of a group's Items.
        /// </summary>
        private static bool HasItem(OptionGroup g, string name)
        {
            foreach (OptItem it in g.Items)
                if (string.Equals(it.Name, name, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>规格 + 加料 + 子选项（从产品库下发）。
        /// 规格来自 <c>dish-2.specs</c>；
        /// 加料—口感/底料—糖度/冰度—其他加料 来自 dish-2.addons 加上库里的 option-groups。</summary>
        private Panel BuildOptions(JToken dish, JToken libGroups)
        {
            // Groups collected from three sources in this order — dish specs, dish addons, library
            // groups — then filtered, sorted and laid out.
            List<OptionGroup> metas = new List<OptionGroup>();

            JArray specs = dish["specs"] as JArray;
            if (specs != null && specs.Count > 0)
            {
                // The kindOrder passed here has no effect because the constructor forces 10 for
                // specs.
                OptionGroup specGroup = new OptionGroup("规格", true, false, 99);
                foreach (JToken s in specs)
                {
                    string name = ((string)s["name"] ?? "").Trim();
                    // Blank names are skipped, and so is a repeated spec name, whose first extra
                    // price is the one kept.
                    if (name.Length == 0 || HasItem(specGroup, name)) continue;
                    specGroup.Items.Add(new OptItem(name, Num(s["extra_price"]), Num(s["is_default"]) > 0));
                }
                // A specs array whose entries are all blank produces no spec group at all.
                if (specGroup.Items.Count > 0) metas.Add(specGroup);
            }

            JArray addons = dish["addons"] as JArray;
            if (addons != null)
                foreach (JToken a in addons)
                {
                    string name = ((string)a["name"] ?? "").Trim();
                    if (name.Length == 0) continue;
                    // Addons without a group name fall into a shared default group.
                    string groupName = ((string)a["group_name"] ?? "").Trim();
                    if (groupName.Length == 0) groupName = "加料";

                    OptionGroup target = null;
                    // Addons are merged into an existing group of the same name; the first addon
                    // seen for a group decides whether it is multi-select and its sort order.
                    foreach (OptionGroup g in metas)
                        if (!g.IsSpec && g.Name == groupName) { target = g; break; }
                    if (target == null)
                    {
                        target = new OptionGroup(groupName, false, AddonMulti(a, groupName), AddonKindOrder(a, groupName));
                        metas.Add(target);
                    }
                    // A repeated item name keeps its first extra price and default flag.
                    if (!HasItem(target, name))
                        target.Items.Add(new OptItem(name, Num(a["extra_price"]), Num(a["is_default"]) > 0));
                }

            // Library groups merge into dish groups of the same name and only add items not
            // already there; a new library group takes multi and kind from the library JSON.
            if (libGroups != null)
            {
                foreach (JToken g in libGroups)
                {
                    if (Num(g["disabled"]) > 0) continue;
                    string gname = ((string)g["name"] ?? "").Trim();
                    if (gname.Length == 0) continue;

                    OptionGroup target = null;
                    foreach (OptionGroup m in metas)
                        if (!m.IsSpec && m.Name == gname) { target = m; break; }
                    bool fresh = false;
                    if (target == null)
                    {
                        target = new OptionGroup(gname, false, Num(g["multi"]) > 0,
                            OptionService.KindOrder((string)g["kind"] ?? ""));
                        metas.Add(target);
                        fresh = true;
                    }

                    JArray items = g["items"] as JArray;
                    if (items != null)
                        foreach (JToken it in items)
                        {
                            string iname = ((string)it["name"] ?? "").Trim();
                            if (iname.Length == 0 || HasItem(target, iname)) continue;
                            // Library items always carry IsDefault false.
                            target.Items.Add(new OptItem(iname, Num(it["extra_price"]), false));
                        }

                    // A library group that brought no usable items and created a new group is
                    // removed again right away.
                    if (fresh && target.Items.Count == 0) metas.Remove(target);
                }
            }
            // Every group left empty is dropped, whatever its source.
            metas.RemoveAll(g => g.Items.Count == 0);

            // 按优先级排序 —— 不排序就只剩入库顺序这一种不可控的排法了。
            metas = new List<OptionGroup>(System.Linq.Enumerable.OrderBy(metas, g => g.KindOrder));

            // 没有子选项、库里也没有折叠的组就退回原来的布局。
            if (metas.Count == 0 && !HasMoreEntry()) return null;

            // 每组加一个「不选」；单选组默认停在「不选」（index 0）
            foreach (OptionGroup g in metas)
            {
                // Multi groups skip the "no choice" entry because an empty list of ticks already
                // means nothing picked.
                if (g.Multi) continue;
                g.Choices.Add(new OptItem("不选", 0, false));
                foreach (OptItem it in g.Items) g.Choices.Add(it);
                // A group opened or rebuilt starts on "no choice", so no extra is added until
                // something is picked or restored.
                g.Selected = 0;
            }

            // Layout constants: chip row height, gap between chips, gap between wrapped rows, left
            // edge of chips and the usable chip width to the right of the captions.
            int row = UiKit.Dpi(48), gap = UiKit.Dpi(10), lineGap = UiKit.Dpi(10);
            // If Dpi(n) returns n, the usable width is 680 - 76 - 16 = 588 pixels.
            int left = UiKit.Dpi(76), rightLimit = UiKit.Dpi(680) - left - UiKit.Dpi(16);

            // 按字宽算每颗按钮有多宽、排几行 —— 排不下就是看不见后半截。
            int total = 0;
            // First pass computes heights only, so the panel can be sized before any chip is
            // created.
            foreach (OptionGroup g in metas)
            {
                if (g.Multi)
                {
                    // The list is capped: 3 items give 26 + (3*28+8) = 118, while 5 items would
                    // need 148 and are capped at 112, giving 138 and a scrolling list.
                    g.Height = UiKit.Dpi(26) + Math.Min(g.Items.Count * UiKit.Dpi(28) + UiKit.Dpi(8), UiKit.Dpi(112));
                    total += g.Height;
                    continue;
                }
                // A chip wraps when adding it would go past the usable width, but a row's first
                // chip is always placed however wide it is.
                int rowWidth = 0, rowCount = 1;
                foreach (OptItem item in g.Choices)
                {
                    int w = ChipWidth(item);
                    if (rowWidth > 0 && rowWidth + w > rightLimit) { rowCount++; rowWidth = 0; }
                    g.Widths.Add(w);
                    rowWidth += w + gap;
                }
                // Example at unit scale: two chip rows give 2*48 + 1*10 + 10 = 116 pixels.
                g.Height = rowCount * row + (rowCount - 1) * lineGap + UiKit.Dpi(10);
                total += g.Height;
            }
            // Room for the "more" button is reserved only while held-back groups are still
            // collapsed.
            int moreOff = HasMoreEntry() ? UiKit.Dpi(44) : 0;
            // 选项区挂一张 CardBg 底色的面板，上下各画一道 Divider 色的线。
            Panel panel = new Panel
            {
                Size = new Size(UiKit.Dpi(680), total + moreOff + UiKit.Dpi(8)),
                BackColor = UiKit.CardBg
            };
            // Lines are drawn at the top edge and one pixel above the bottom edge so both stay
            // inside the panel.
            panel.Paint += (s, e) =>
            {
                using (Pen edgePen = new Pen(UiKit.Divider))
                {
                    e.Graphics.DrawLine(edgePen, 0, 0, panel.Width, 0);
                    e.Graphics.DrawLine(edgePen, 0, panel.Height - 1, panel.Width, panel.Height - 1);
                }
            };
            // _optionPanel is reassigned on every build, which lets ExpandLibGroups find the panel
            // currently shown.
            _optionBordered = true;
            _optionPanel = panel;
            // Groups are stacked from a small top inset, each taking exactly the Height worked out
            // in the first pass.
            int y = UiKit.Dpi(4);
            foreach (OptionGroup g in metas)
            {
                if (g.Multi)
                {
                    Label hint = new Label
                    {
                        Text = g.Name + "（可多选）",
                        AutoSize = true,
                        Location = new Point(UiKit.Dpi(16), y + UiKit.Dpi(2)),
                        ForeColor = UiKit.TextSub
                    };
                    // The list fills the group's height minus the caption strip above it, matching
                    // the height reserved earlier.
                    CheckedListBox list = new CheckedListBox
                    {
                        Location = new Point(UiKit.Dpi(16), y + UiKit.Dpi(24)),
                        Size = new Size(UiKit.Dpi(648), g.Height - UiKit.Dpi(26)),
                        BorderStyle = BorderStyle.None,
                        CheckOnClick = true,
                        Font = UiKit.F(14.0f)
                    };
                    foreach (OptItem it in g.Items) list.Items.Add(it);
                    // ItemCheck fires before the check state changes, so the total is posted to
                    // run after the change; without a handle there is no message loop, and it runs
                    // at once.
                    list.ItemCheck += (s, e) =>
                    {
                        _priceTouched = false;
                        if (list.IsHandleCreated) list.BeginInvoke((MethodInvoker)UpdateTotal);
                        else UpdateTotal();
                    };
                    g.List = list;
                    panel.Controls.Add(hint);
                    panel.Controls.Add(list);
                    _groups.Add(g);
                    y += g.Height;
                    continue;
                }

                // Single-select caption on the left, with chips starting at the left offset to its
                // right.
                Label label = new Label
                {
                    Text = g.Name,
                    AutoSize = false,
                    Location = new Point(UiKit.Dpi(16), y + UiKit.Dpi(8)),
                    Size = new Size(UiKit.Dpi(56), UiKit.Dpi(22)),
                    ForeColor = UiKit.TextSub
                };
                panel.Controls.Add(label);

                // Uses the same wrapping rule as the measuring pass, so chips land on the number
                // of rows the height was computed for.
                int x = left, lineY = y + UiKit.Dpi(2);
                for (int i = 0; i < g.Choices.Count; i++)
                {
                    int w = g.Widths[i];
                    if (x > left && x + w > left + rightLimit) { x = left; lineY += row + lineGap; }
                    Button b = UiKit.Button(g.Choices[i].ToString(), w, row, _chipFont);
                    b.Location = new Point(x, lineY);
                    // A copy of the loop index is captured so each chip's click handler selects
                    // its own choice.
                    int index = i;
                    b.Click += (s, e) => PickChip(g, index);
                    g.Chips.Add(b);
                    panel.Controls.Add(b);
                    x += w + gap;
                }
                // Colours the chip at index 0 ("no choice") as selected from the start.
                ApplyChipLook(g);
                _groups.Add(g);
                y += g.Height;
            }
            if (HasMoreEntry())
            {
                // The caption shows how many library groups are held back.
                _moreBtn = UiKit.Button("＋ 库里其他选项（" + _moreLibGroups.Count + " 组）", UiKit.Dpi(240), UiKit.Dpi(40), null);
                _moreBtn.Location = new Point(UiKit.Dpi(16), y + UiKit.Dpi(4));
                _moreBtn.Click += (s, e) => ExpandLibGroups();
                panel.Controls.Add(_moreBtn);
            }
            // Returned for the caller to position; the panel was already sized to fit every group.
            return panel;
        }

        // ------------------------------------------------------------------
        // 套餐成员必选 —— dish-2.comboGroups
        // ------------------------------------------------------------------

        /// <summary>单测用 —— 组数（没套餐规则就是 0）。</summary>
        internal int ComboGroupCountForTest() { return _comboGroups.Count; }

        /// <summary>单测用 —— 第 index 个组的名字。</summary>
        internal string ComboGroupNameAtForTest(int index)
        {
            // Out-of-range indexes return an empty name instead of throwing.
            return index < 0 || index >= _comboGroups.Count ? "" : _comboGroups[index].Name;
        }

        /// <summary>单测用 —— 按组名取这个组的那几道成员菜名。</summary>
        internal string[] ComboMemberNamesForTest(string groupName)
        {
            // Lookup is by the trimmed group name from the JSON; groups sharing a name resolve to
            // the first one.
            ComboSelGroup g = ComboGroupByName(groupName);
            if (g == null) return new string[0];
            List<string> names = new List<string>();
            foreach (ComboSelMember m in g.Members) names.Add(m.Name);
            return names.ToArray();
        }

        /// <summary>单测用 —— 按组名取已选的成员数（没有这组返回 0）。</summary>
        internal int ComboPickedCountForTest(string groupName)
        {
            ComboSelGroup g = ComboGroupByName(groupName);
            if (g == null) return 0;
            int n = 0;
            // Counts selected flags directly, the same count ValidateCombo uses.
            foreach (ComboSelMember m in g.Members) if (m.Selected) n++;
            return n;
        }

        /// <summary>单测用 —— 按组名取已选的成员的 dish_id。</summary>
        internal long[] ComboPickedDishIdsForTest(string groupName)
        {
            ComboSelGroup g = ComboGroupByName(groupName);
            if (g == null) return new long[0];
            List<long> ids = new List<long>();
            // Ids come out in member order, not in click order.
            foreach (ComboSelMember m in g.Members) if (m.Selected) ids.Add(m.DishId);
            return ids.ToArray();
        }

        /// <summary>单测用 —— 选中一个套餐成员按钮，和销售员点一次真的一样。</summary>
        internal void PickComboForTest(string groupName, string memberName)
        {
            ComboSelGroup g = ComboGroupByName(groupName);
            if (g == null) throw new InvalidOperationException("弹窗里没这个分组：" + groupName);
            // Goes through SelectComboMember, so its single-select and limit rules apply to tests
            // as well.
            foreach (ComboSelMember m in g.Members)
            {
                if (string.Equals(m.Name, memberName, StringComparison.Ordinal))
                {
                    SelectComboMember(g, m);
                    return;
                }
            }
            throw new InvalidOperationException("「" + groupName + "」里没这道成员菜：" + memberName);
        }

        /// <summary>单测用 —— 校验套餐成员，和「确定」被点时跑的是同一份（没过返回原因，过了返回空串）。</summary>
        internal string ValidateComboForTest()
        {
            // Empty string means every combo group holds exactly its required count.
            return ValidateCombo();
        }

        /// <summary>
        /// First group with the exact name wins.
        /// </summary>
        private ComboSelGroup ComboGroupByName(string name)
        {
            foreach (ComboSelGroup g in _comboGroups)
                if (string.Equals(g.Name, name, StringComparison.Ordinal)) return g;
            return null;
        }

        /// <summary>一组套餐要选哪几道成员菜（dish-2.comboGroups）。</summary>
        private sealed class ComboSelMember
        {
            /// <summary>
            /// Member dish id; BuildComboPick only keeps members whose id is positive.
            /// </summary>
            public long DishId;
            public string Name = "";
            public bool Selected;
            /// <summary>
            /// Button made in BuildComboPick; ApplyComboLook skips members without one.
            /// </summary>
            public Button Chip;
        }

        private sealed class ComboSelGroup
        {
            public long Id;
            public string Name = "";
            /// <summary>
            /// Exact number of members that must be selected; values below 1 from the JSON are
            /// raised to 1.
            /// </summary>
            public int PickCount = 1;
            public readonly List<ComboSelMember> Members = new List<ComboSelMember>();
            public readonly List<int> Widths = new List<int>();
            public int Height;
        }

        /// <summary>「套餐内容」分组面板。
        ///
        /// 选项（加料）与套餐成员是两件不同的事：
        ///   · 选项（加料）= 这一份要不要、往里加什么
        ///   · 套餐成员必选 = 这一份套餐里本来就包着哪几样
        ///
        /// 没挂任何「套餐」规则的菜（comboGroups 为空）直接返回 null，整块不渲染 —— 和
        /// <see cref="BuildOptions"/> 没有加载到选项时返回 null 是同一个写法。
        /// 已经记在这一行上的（修改模式）成员垫上 —— 修改 = 把原来选的改掉。</summary>
        private Panel BuildComboPick(JToken dish, CartLine editing)
        {
            // Cleared first so the builder always starts from an empty set of groups.
            _comboGroups.Clear();
            JArray root = dish["comboGroups"] as JArray;
            // A dish with no comboGroups array, or an empty one, gets no combo panel.
            if (root == null || root.Count == 0) return null;

            foreach (JToken rg in root)
            {
                ComboSelGroup g = new ComboSelGroup
                {
                    Id = (long)Num(rg["id"]),
                    Name = ((string)rg["name"] ?? "").Trim(),
                    PickCount = (int)Num(rg["pickCount"])
                };
                // A missing or zero pickCount becomes 1, which makes the group single-select.
                if (g.PickCount < 1) g.PickCount = 1;
                JArray members = rg["items"] as JArray;
                if (members != null)
                    foreach (JToken it in members)
                    {
                        long did = (long)Num(it["dish_id"]);
                        // Members without a positive dish id are skipped.
                        if (did <= 0) continue;
                        string dn = ((string)it["dish_name"] ?? "").Trim();
                        // A member without a name is shown with a generic label plus its dish id.
                        if (dn.Length == 0) dn = "菜品" + did;
                        g.Members.Add(new ComboSelMember { DishId = did, Name = dn });
                    }
                // Groups with no usable members are left out, so they are neither shown nor
                // validated.
                if (g.Members.Count > 0) _comboGroups.Add(g);
            }
            if (_comboGroups.Count == 0) return null;

            // Restores saved picks by matching both group id and dish id; picks for groups or
            // members no longer present are ignored.
            if (editing != null && editing.ComboPicks != null)
                foreach (ComboSelGroup g in _comboGroups)
                    foreach (CartLine.ComboPick p in editing.ComboPicks)
                        if (p.GroupId == g.Id)
                            foreach (ComboSelMember m in g.Members)
                                if (m.DishId == p.DishId) m.Selected = true;

            // Unscaled design values, each passed through Dpi where used; the panel is 560 wide
            // with 16 margins, leaving 528 for chips at unit scale.
            const int rowH = 38, gap = 8, lineGap = 6, margin = 16;
            int W = UiKit.Dpi(560);
            int left = UiKit.Dpi(margin), rightLimit = W - left * 2;
            int gapPx = UiKit.Dpi(gap);
            int total = UiKit.Dpi(8);
            foreach (ComboSelGroup g in _comboGroups)
            {
                int rowWidth = 0, lines = 1;
                g.Widths.Clear();
                foreach (ComboSelMember m in g.Members)
                {
                    // Chip width is the text width plus 26, but never below 64.
                    int w = Math.Max(UiKit.Dpi(64), TextRenderer.MeasureText(m.Name, _chipFont).Width + UiKit.Dpi(26));
                    if (rowWidth > 0 && rowWidth + w > rightLimit) { lines++; rowWidth = 0; }
                    g.Widths.Add(w);
                    rowWidth += w + gapPx;
                }
                // Example at unit scale: one chip row gives 22 + 38 + 0 + 10 = 70 pixels.
                g.Height = UiKit.Dpi(22) + lines * UiKit.Dpi(rowH) + (lines - 1) * UiKit.Dpi(lineGap) + UiKit.Dpi(10);
                total += g.Height;
            }

            // 同 BuildOptions 的收尾 —— 挂 CardBg 底色 + 自己那道线。
            Panel panel = new Panel { Size = new Size(W, total + UiKit.Dpi(8)), BackColor = UiKit.CardBg };
            // Same top and bottom divider lines as the option panel.
            panel.Paint += (s, e) =>
            {
                using (Pen edgePen = new Pen(UiKit.Divider))
                {
                    e.Graphics.DrawLine(edgePen, 0, 0, panel.Width, 0);
                    e.Graphics.DrawLine(edgePen, 0, panel.Height - 1, panel.Width, panel.Height - 1);
                }
            };

            int y = UiKit.Dpi(8);
            foreach (ComboSelGroup g in _comboGroups)
            {
                // Caption states the required count when it is above 1, and otherwise marks the
                // group as pick-one.
                Label label = new Label
                {
                    Text = g.Name + (g.PickCount > 1 ? "（必选 " + g.PickCount + " 样）" : "（多选一）"),
                    AutoSize = false,
                    Location = new Point(left, y),
                    Size = new Size(rightLimit, UiKit.Dpi(22)),
                    ForeColor = UiKit.TextSub,
                    Font = UiKit.F(10.0f, FontStyle.Bold)
                };
                panel.Controls.Add(label);

                // Chips start below the caption and wrap by the same rule used when measuring.
                int x = left, lineY = y + UiKit.Dpi(24);
                for (int i = 0; i < g.Members.Count; i++)
                {
                    ComboSelMember m = g.Members[i];
                    int w = g.Widths[i];
                    if (x > left && x + w > left + rightLimit) { x = left; lineY += UiKit.Dpi(rowH) + UiKit.Dpi(lineGap); }
                    Button b = UiKit.Button(m.Name, w, UiKit.Dpi(rowH), _chipFont);
                    b.Location = new Point(x, lineY);
                    // Local copies are captured so each chip's handler refers to its own group and
                    // member.
                    ComboSelGroup gg = g;
                    ComboSelMember mm = m;
                    b.Click += (s, e) => SelectComboMember(gg, mm);
                    m.Chip = b;
                    panel.Controls.Add(b);
                    x += w + gapPx;
                }
                ApplyComboLook(g);
                y += g.Height;
            }
            return panel;
        }

        /// <summary>点选一道成员菜 —— pickCount<=1 的组是单选（别的自动清掉），>1 的多选凑够上限就得有人退一颗。</summary>
        private void SelectComboMember(ComboSelGroup g, ComboSelMember m)
        {
            // Pick-one groups: the clicked member becomes the only selected one, and clicking it
            // again keeps it selected.
            if (g.PickCount <= 1)
            {
                foreach (ComboSelMember x in g.Members) x.Selected = (x == m);
            }
            else if (m.Selected)
            {
                m.Selected = false;
            }
            else
            {
                // Example: with pickCount 2 and A, B already selected, clicking C changes nothing
                // until A or B is clicked off.
                int picked = 0;
                foreach (ComboSelMember x in g.Members) if (x.Selected) picked++;
                if (picked < g.PickCount) m.Selected = true;
            }
            ApplyComboLook(g);
        }

        /// <summary>
        /// Colour follows the Selected flags only, so it must be called after every change to them.
        /// </summary>
        private static void ApplyComboLook(ComboSelGroup g)
        {
            foreach (ComboSelMember m in g.Members)
            {
                Button b = m.Chip;
                if (b == null) continue;
                b.BackColor = m.Selected ? UiKit.Primary : UiKit.BtnNeutral;
                b.ForeColor = m.Selected ? Color.White : UiKit.TextMain;
                b.FlatAppearance.BorderColor = m.Selected ? UiKit.Primary : UiKit.BtnBorder;
                b.Invalidate();
            }
        }

        /// <summary>「确定」被点时跑一次 —— 返回 "" 表示放行，否则就是给销售员看的提示。</summary>
        private string ValidateCombo()
        {
            foreach (ComboSelGroup g in _comboGroups)
            {
                int n = 0;
                foreach (ComboSelMember m in g.Members) if (m.Selected) n++;
                // Needs an exact match, so too few fails as well: a pick-one group with nothing
                // chosen reports 1 required, 0 chosen.
                if (n != g.PickCount)
                    return "套餐「" + g.Name + "」要选 " + g.PickCount + " 样，当前选了 " + n + " 样";
            }
            return "";
        }

        /// <summary>一颗选项按钮按自己的字数算出来的宽度。</summary>
        private int ChipWidth(OptItem it)
        {
            // Measured on the ToString text, so the extra-price suffix counts toward the width;
            // the minimum is 80.
            Size size = TextRenderer.MeasureText(it.ToString(), _chipFont);
            return Math.Max(UiKit.Dpi(80), size.Width + UiKit.Dpi(30));
        }

        // ---- 库里其他选项的折叠 ------

        /// <summary>展开「库里其他选项」入口 —— 重建一份含全部库里选项组的选项区，下面的控件跟着下移。</summary>
        private void ExpandLibGroups()
        {
            // Does nothing when nothing is held back, when already expanded, or when no option
            // panel exists.
            if (_moreLibGroups == null || _libExpanded || _optionPanel == null) return;
            _libExpanded = true;
            _moreBtn = null;
            Panel oldPanel = _optionPanel;
            int oldHeight = oldPanel.Height;
            Point oldLoc = oldPanel.Location;
            // 原选项区底边以下的控件跟着挪
            int deltaTop = oldLoc.Y + oldHeight;

            // Current picks are read before _groups is cleared, since Picked reads the old lists
            // and chip indexes.
            List<CartLine.Pick> current = new List<CartLine.Pick>();
            foreach (OptionGroup g in _groups)
                foreach (OptItem it in g.Picked()) current.Add(new CartLine.Pick(g.Name, it.Name));
            // The price-touched flag and the typed price are saved so the rebuild does not replace
            // a price the operator typed.
            bool touched = _priceTouched;
            string priceText = _price.Text;
            _groups.Clear();
            Controls.Remove(oldPanel);
            // _libExpanded is already true, so this build includes every library group and creates
            // no "more" button.
            Panel newPanel = BuildOptions(_dish, _optionGroups);
            if (newPanel == null) { _libExpanded = false; Controls.Add(oldPanel); return; }

            newPanel.Location = oldLoc;
            Controls.Add(newPanel);
            // Example: old panel 200 high at y 46, new panel 320 high; every control starting at y
            // 246 or below moves down by 120 and the window grows by 120.
            int delta = newPanel.Height - oldHeight;
            if (delta != 0)
            {
                // The new panel is skipped because it sits at the old location, above the cut
                // line.
                foreach (Control c in Controls)
                    if (c != newPanel && c.Location.Y >= deltaTop)
                        c.Location = new Point(c.Location.X, c.Location.Y + delta);
                ClientSize = new Size(ClientSize.Width, ClientSize.Height + delta);
            }
            // The rebuilt panel starts with every single-select group at "不选" and every list
            // unchecked, so the picks made before expanding are applied again.
            ApplyPicks(current, new List<string>());
            foreach (OptionGroup g in _groups) ApplyChipLook(g);
            // Restored after ApplyPicks; list ticks made there may post UpdateTotal calls, which
            // then see the restored flag.
            _priceTouched = touched;
            _priceSyncing = true;
            // Written under _priceSyncing so the handler does not mark the price as touched again.
            _price.Text = priceText;
            _priceSyncing = false;
            UpdateTotal();
        }

        /// <summary>挑一颗单选按钮 —— 重新涂色，单价回到按选项计算。</summary>
        private void PickChip(OptionGroup g, int index)
        {
            // Any index, including 0 for "no choice", is stored as it is; Picked turns 0 into no
            // pick.
            g.Selected = index;
            ApplyChipLook(g);
            _priceTouched = false;
            UpdateTotal();
        }

        /// <summary>
        /// Colours exactly one chip as selected, or none when Selected is -1.
        /// </summary>
        private static void ApplyChipLook(OptionGroup g)
        {
            for (int i = 0; i < g.Chips.Count; i++)
            {
                bool on = (i == g.Selected);
                Button b = g.Chips[i];
                b.BackColor = on ? UiKit.Primary : UiKit.BtnNeutral;
                b.ForeColor = on ? Color.White : UiKit.TextMain;
                b.FlatAppearance.BorderColor = on ? UiKit.Primary : UiKit.BtnBorder;
                b.Invalidate();
            }
        }

        /// <summary>
        /// Fallback test on the group name when the menu gives no structured multi flag.
        /// </summary>
        private static bool IsMultiGroup(string name)
        {
            // 组名里含「加料」——「加料」「免费加料」「自选加料」都是。含「小料」——「补充小料」同理。
            // 含「糖度」/「冰度」的优先走单选，不算进多选里去。
            return name.IndexOf("加料", StringComparison.Ordinal) >= 0
                || name.IndexOf("小料", StringComparison.Ordinal) >= 0;
        }

        /// <summary>下发里有结构化 group_multi 就用它；没有再退回按组名猜（旧菜单）。</summary>
        private static bool AddonMulti(JToken addon, string groupName)
        {
            // A group_multi that is missing or null falls back to the name test; any positive
            // number means multi-select.
            if (addon == null || addon["group_multi"] == null || addon["group_multi"].Type == JTokenType.Null) return IsMultiGroup(groupName);
            return Num(addon["group_multi"]) > 0;
        }

        /// <summary>
        /// Unused x is fixed at 16, matching the left margin of the other captions.
        /// </summary>
        private Label CapAt(string text, int y)
        {
            return CapAt(text, 16, y);
        }

        /// <summary>
        /// x is in unscaled units; y is already scaled and gets a small downward nudge so the
        /// caption lines up with the input box beside it.
        /// </summary>
        private Label CapAt(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(x), y + UiKit.Dpi(3)),
                Size = new Size(UiKit.Dpi(56), UiKit.Dpi(22)),
                ForeColor = UiKit.TextSub
            };
        }

        private void Step(int delta)
        {
            double qty;
            // Text that does not parse is treated as 1 before stepping, so "-" on garbage gives 0,
            // which is then raised to 0.01.
            if (!double.TryParse(_qty.Text.Trim(), out qty)) qty = 1;
            qty += delta;
            // Minus never goes below 0.01; for example "2.5" stepped up shows "3.5" and "1"
            // stepped down shows "0.01".
            if (qty < 0.01) qty = 0.01;
            _qty.Text = qty.ToString("0.##");
            UpdateTotal();
        }

        /// <summary>商品单价 + 选项加价，不含销售员手改的部分。</summary>
        private double AutoPrice()
        {
            // Sums the base price, the extras of every current pick in every group and every
            // temporary extra.
            double total = _basePrice;
            foreach (OptionGroup g in _groups)
                foreach (OptItem it in g.Picked()) total += it.Extra;
            foreach (OptItem it in _temps) total += it.Extra;
            // Rounded to cents, so this is the exact value written into the price box.
            return Math.Round(total, 2);
        }

        private double CurrentPrice()
        {
            double price;
            // A typed price counts only while touched, parseable and not negative; otherwise the
            // option-based price is used.
            if (_priceTouched && double.TryParse(_price.Text.Trim(), out price) && price >= 0)
                return Math.Round(price, 2);
            return AutoPrice();
        }

        /// <summary>单价来自哪里：没选过加价的东西就是菜价本身；
        /// 选过了就拆成「基价 + 加价」；销售员手改过就注明按选项算的是多少。</summary>
        private string BreakdownCore()
        {
            // Three cases: a typed price that differs, no extra over the base, and a sum of
            // pieces.
            double shown = CurrentPrice();
            double auto = AutoPrice();
            // When the price was typed and differs from the computed one, the text shows the typed
            // price with the option-based price beside it.
            if (Math.Abs(shown - auto) > Biz.Eps)
                return shown.ToString("0.00") + "（按选项 " + auto.ToString("0.00") + "，已手改）";
            // No extra above half a cent over the base shows just the price.
            if (auto - _basePrice <= 0.004) return shown.ToString("0.00");

            List<string> pieces = new List<string>();
            pieces.Add(_basePrice.ToString("0.00"));
            foreach (OptionGroup g in _groups)
                foreach (OptItem it in g.Picked())
                    if (it.Extra > 0) pieces.Add(it.Extra.ToString("0.00"));
            foreach (OptItem it in _temps) if (it.Extra > 0) pieces.Add(it.Extra.ToString("0.00"));
            // Example: base 12, spec +3, temporary +2 gives "17.00 = 12.00 + 3.00 + 2.00"; only
            // positive extras are listed.
            return shown.ToString("0.00") + " = " + string.Join(" + ", pieces.ToArray());
        }

        private void UpdateTotal()
        {
            double qty;
            // Display-only fallback; Accept applies the strict quantity check itself.
            if (!double.TryParse(_qty.Text.Trim(), out qty) || qty <= 0) qty = 1;

            // Leaving a typed price alone is what makes it survive later quantity changes.
            if (!_priceTouched)
            {
                _priceSyncing = true;
                _price.Text = AutoPrice().ToString("0.00");
                _priceSyncing = false;
            }
            // Example: quantity 2 at 17.00 shows a total of 34.00.
            _total.Text = "合计 ¥" + Math.Round(CurrentPrice() * qty, 2).ToString("0.00");
            _breakdown.Text = "单价 " + BreakdownCore();
            // The breakdown is highlighted whenever the current price is more than half a cent
            // above the base, typed or not.
            _breakdown.ForeColor = (CurrentPrice() - _basePrice) > 0.004 ? UiKit.Primary : UiKit.TextSub;
        }

        private void AddTemp(string name, double extra)
        {
            // Blank or null names are ignored; the extra is kept rounded to cents.
            name = (name ?? "").Trim();
            if (name.Length == 0) return;
            _temps.Add(new OptItem(name, Math.Round(extra, 2), false));
            // Adding one returns the price to the option-based value, like picking a chip.
            _priceTouched = false;
            UpdateTotal();
        }

        /// <summary>拿着一行已有的数据把弹窗垫上默认值。</summary>
        private void ApplySeed(CartLine seed)
        {
            // Seeding copies options and temporary options only; quantity and remark keep their
            // defaults, and the price is recomputed from the options.
            if (seed == null) return;
            ApplyOptions(seed);
            _priceTouched = false;
            UpdateTotal();
        }

        /// <summary>把一行已有的规格 / 加料填回面板。
        /// 不做这一步的话，弹窗会选回一个空方案，等于把方案清了。</summary>
        private void ApplyOptions(CartLine line)
        {
            if (line == null) return;
            List<string> leftovers = new List<string>();
            // Addons is a comma-joined list of names; each name starts as a leftover and is
            // removed once a group claims it.
            foreach (string part in (line.Addons ?? "").Split(','))
                if (part.Trim().Length > 0) leftovers.Add(part.Trim());

            // 先按记下来的 group 归位 —— 按名字对不上时会被错当成临时选项，
            // 每修改一次就多出一个临时选项。
            if (line.Picks != null && line.Picks.Count > 0) ApplyPicks(line.Picks, leftovers);
            else ApplyByNames(line, leftovers);

            // Recolours chips because ApplyPicks and ApplyByNames only set Selected.
            foreach (OptionGroup g in _groups) ApplyChipLook(g);
            // Names no group claimed come back as temporary options, each with its saved extra or
            // 0.
            foreach (string name in leftovers) _temps.Add(new OptItem(name, TempExtra(line, name), false));
        }

        /// <summary>临时选项的金额存了 —— 就地修改时先把原价垫回去。</summary>
        private static double TempExtra(CartLine line, string name)
        {
            // First temp with the same name wins; a name with no record gets 0.
            if (line.Temps != null)
                foreach (CartLine.TempItem t in line.Temps)
                    if (t != null && string.Equals(t.Name, name, StringComparison.Ordinal)) return t.Extra;
            return 0;
        }

        private void ApplyEdit(CartLine line)
        {
            if (line == null) return;
            // Quantity is written as "0.##", so 2 shows "2" and 1.5 shows "1.5".
            _qty.Text = line.Qty.ToString("0.##");
            _remark.Text = line.Remark ?? "";
            ApplyOptions(line);
            // The stored price is kept as typed even if today's options would compute a different
            // one.
            _priceTouched = true;
            _priceSyncing = true;
            _price.Text = line.Price.ToString("0.00");
            _priceSyncing = false;
        }

        /// <summary>结构化记录逐个归位 —— 每一条记下来的选择都属于它原来的那一组。</summary>
        private void ApplyPicks(List<CartLine.Pick> picks, List<string> leftovers)
        {
            // Each pick goes only to the group with the same name; a pick whose item is not in
            // that group stays a leftover.
            foreach (CartLine.Pick p in picks)
            {
                if (p == null || (p.Name ?? "").Length == 0) continue;
                foreach (OptionGroup g in _groups)
                {
                    if (!string.Equals(g.Name, p.Group, StringComparison.Ordinal)) continue;
                    // When the group is found but the item is not, the loop stops without removing
                    // the name.
                    if (g.Multi ? !ApplyMultiPick(g, p.Name) : !ApplySinglePick(g, p.Name)) break;
                    // Removes the first equal leftover; spec picks are not in Addons, so removing
                    // them changes nothing.
                    leftovers.Remove(p.Name);
                    break;
                }
            }
        }

        private static bool ApplyMultiPick(OptionGroup g, string name)
        {
            // Ticks every list entry with that name and reports whether any matched.
            if (g.List == null) return false;
            bool picked = false;
            for (int i = 0; i < g.List.Items.Count; i++)
            {
                OptItem opt = g.List.Items[i] as OptItem;
                if (opt != null && string.Equals(opt.Name, name, StringComparison.Ordinal)) { g.List.SetItemChecked(i, true); picked = true; }
            }
            return picked;
        }

        private static bool ApplySinglePick(OptionGroup g, string name)
        {
            // Starts at 1 so a saved pick can never map to "no choice".
            for (int i = 1; i < g.Choices.Count; i++)
                if (string.Equals(g.Choices[i].Name, name, StringComparison.Ordinal)) { g.Selected = i; return true; }
            return false;
        }

        /// <summary>兜底 —— 行上没记 Picks（老记录）时，沿用按名字对号的做法。</summary>
        private void ApplyByNames(CartLine line, List<string> leftovers)
        {
            // 旧格式把 "a / b" 写在同一段里 —— 拆成两段再各自对号，
            // 免得落成临时选项（老格式）。
            List<string> split = new List<string>();
            // Example: a leftover "A / B +2" splits into "A" and "B +2", which StripExtra turns
            // into "A" and "B".
            foreach (string p in leftovers)
                foreach (string q in p.Split('/'))
                {
                    string r = StripExtra(q);
                    if (r.Length > 0) split.Add(r);
                }
            leftovers.Clear();
            leftovers.AddRange(split);

            foreach (OptionGroup g in _groups)
            {
                // The spec is matched from line.Spec rather than from the leftovers, since Addons
                // does not hold the spec.
                if (g.IsSpec)
                {
                    for (int i = 0; i < g.Choices.Count; i++)
                        if (string.Equals(g.Choices[i].Name, line.Spec, StringComparison.Ordinal)) { g.Selected = i; break; }
                    continue;
                }
                if (g.Multi)
                {
                    if (g.List == null) continue;
                    for (int i = 0; i < g.List.Items.Count; i++)
                    {
                        OptItem it = g.List.Items[i] as OptItem;
                        if (it == null) continue;
                        // Each matching leftover is used once, so two equal leftovers can tick an
                        // item and still leave one over.
                        int p = leftovers.FindIndex(delegate(string x) { return string.Equals(x, it.Name, StringComparison.Ordinal); });
                        if (p >= 0) { g.List.SetItemChecked(i, true); leftovers.RemoveAt(p); }
                    }
                    continue;
                }
                // A single group takes the first of its items found among the leftovers, then
                // moves to the next group.
                for (int i = 1; i < g.Choices.Count; i++)
                {
                    int p = leftovers.FindIndex(delegate(string x) { return string.Equals(x, g.Choices[i].Name, StringComparison.Ordinal); });
                    if (p < 0) continue;
                    g.Selected = i;
                    leftovers.RemoveAt(p);
                    break;
                }
            }
        }

        private static string StripExtra(string text)
        {
            string t = (text ?? "").Trim();
            // Strips a trailing " +number" price suffix; text that starts with it or whose suffix
            // is not a number stays as it is.
            int plus = t.LastIndexOf(" +", StringComparison.Ordinal);
            double extra;
            // Example: "Pearl +2" gives "Pearl" and "Pearl +x" stays unchanged.
            if (plus > 0 && double.TryParse(t.Substring(plus + 2), out extra)) t = t.Substring(0, plus).Trim();
            return t;
        }

        private CartLine BuildResult(double qty)
        {
            // The spec stays empty when the spec group is on "no choice" or the dish has none.
            string spec = "";
            List<string> addonNames = new List<string>();
            List<CartLine.Pick> picks = new List<CartLine.Pick>();
            foreach (OptionGroup g in _groups)
                foreach (OptItem it in g.Picked())
                {
                    picks.Add(new CartLine.Pick(g.Name, it.Name));
                    // Spec picks are recorded both in Picks and in Spec; other picks go into Picks
                    // and Addons.
                    if (g.IsSpec) spec = it.Name;
                    else addonNames.Add(it.Name);
                }
            // Temporary names are listed in Addons but not in Picks, so editing restores them as
            // leftovers and TempExtra gives their amounts back.
            foreach (OptItem it in _temps) addonNames.Add(it.Name);

            List<CartLine.TempItem> temps = new List<CartLine.TempItem>();
            foreach (OptItem it in _temps) temps.Add(new CartLine.TempItem(it.Name, it.Extra));

            // Records only selected members, each with its group id so the edit path can match it
            // again.
            List<CartLine.ComboPick> comboPicks = new List<CartLine.ComboPick>();
            foreach (ComboSelGroup g in _comboGroups)
                foreach (ComboSelMember m in g.Members)
                    if (m.Selected) comboPicks.Add(new CartLine.ComboPick(g.Id, m.DishId, m.Name));

            return new CartLine
            {
                DishId = (long)Num(_dish["id"]),
                Name = (string)_dish["name"] ?? "",
                Spec = spec,
                Addons = string.Join(",", addonNames.ToArray()),
                Remark = _remark.Text.Trim(),
                BasePrice = Math.Round(_basePrice, 2),
                Price = CurrentPrice(),
                Qty = qty,
                Picks = picks,
                Temps = temps,
                ComboPicks = comboPicks
            };
        }

        private void Accept()
        {
            double qty;
            // Quantity must parse and be positive; fractions such as 0.5 are accepted.
            if (!double.TryParse(_qty.Text.Trim(), out qty) || qty <= 0)
            {
                UiKit.Error(this, "数量需大于 0", "错误");
                _qty.Focus();
                return;
            }
            // Reads through CurrentPrice, so a typed negative price falls back to the option-based
            // price before this check.
            if (CurrentPrice() < 0)
            {
                UiKit.Error(this, "单价不能是负数", "错误");
                _price.Focus();
                return;
            }
            // Combo counts are checked last; any failure leaves the dialog open with the problem
            // shown.
            string comboErr = ValidateCombo();
            if (comboErr.Length > 0)
            {
                UiKit.Info(this, comboErr, "提示");
                return;
            }
            // _result is set before closing so the static callers can read it after ShowDialog
            // returns.
            _result = BuildResult(qty);
            DialogResult = DialogResult.OK;
            Close();
        }

        private static double Num(JToken t)
        {
            // Missing and null tokens read as 0, as does any text that does not parse as a double.
            if (t == null || t.Type == JTokenType.Null) return 0;
            double v;
            // Numbers stored as strings, such as "12.5", are parsed too.
            return double.TryParse(t.ToString(), out v) ? v : 0;
        }
    }
}
