/*
 * Edits the restaurant's option groups (cooking style, flavour and the like) and attaches them to
 * dishes, against a menu API. OnShowPage loads groups, categories and dishes into JArrays.
 * RenderGroups lists the groups under one header per kind and reselects a group, and FillForm
 * copies that group into the editing card and redraws the collapsible dish catalogue through
 * RenderDishes. Two flags keep handlers quiet while code changes controls: _filling while form
 * values are written, and _rendering while the lists are rebuilt. _dirty drives the save button
 * and the prompt before leaving. Each server action sets _currentId (and sometimes _bindKeep)
 * first, then reloads through OnShowPage so the same group comes back selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;
using GarnoVik.Core.Domain;
using Newtonsoft.Json.Linq;

namespace GarnoVik.App
{
    /// <summary>
    /// 做法 / 口味 —— 新建 / 编辑 / 套用到菜品。
    ///
    /// 左侧所有组，右上放"这一组"的名称 / 类型 / 单多选 / 可编辑选项行
    /// （名称 / 加价 / 默认），右下是可勾选搜索的菜品目录（按分类折叠）。
    /// 底部按钮把勾上的组套用到勾选的菜，或从勾选的菜上摘掉。
    /// </summary>
    public sealed class OptionGroupPage : PageBase
    {
        /// <summary>
        /// Left column mixing SectionItem header rows with GroupItem rows; list indexes and group
        /// ordinals differ, so the index helpers below convert between them.
        /// </summary>
        private readonly ListBox _groups = new ListBox();
        private readonly Panel _right = new Panel();
        private readonly Panel _top = new Panel();
        private readonly Panel _bottom = new Panel();
        private readonly TextBox _name = UiKit.Input(UiKit.Dpi(240), "");
        private readonly ComboBox _kind = new ComboBox();
        private readonly RadioButton _ruleSingle = new RadioButton();
        private readonly RadioButton _ruleMulti = new RadioButton();
        private readonly TextBox _sort = UiKit.Input(UiKit.Dpi(64), "0");
        /// <summary>
        /// Option rows: column 0 name, column 1 extra price as text, column 2 the default flag; the
        /// constructor swaps column 2 for a checkbox column, and every other method addresses these
        /// columns by index.
        /// </summary>
        private readonly DataGridView _items = PageKit.Grid(new[] { 60, 24, 16 }, new[] { "选项名称", "加价", "默认" });
        private readonly Label _optHead = new Label();
        private readonly Label _cardSub = new Label();
        private readonly Label _dishHead = new Label();
        private readonly Label _stat = new Label();
        private readonly Label _tip = new Label();
        private readonly Label _bindHead = new Label();
        private readonly Button _addRow, _delRow, _up, _down;
        private readonly Button _save, _delete, _copy, _batchApply;
        private readonly TextBox _batchPrice = UiKit.Input(UiKit.Dpi(60), "1");
        private readonly Button _apply, _unbind, _selectAll, _clearAll;
        private readonly CheckedListBox _dishList = new CheckedListBox();
        private readonly TextBox _search = UiKit.Input(UiKit.Dpi(170), "");
        private readonly FlowLayoutPanel _bindGroups = new FlowLayoutPanel();
        /// <summary>
        /// Category ids expanded in the dish catalogue; OpenBoundCats rebuilds it on every
        /// FillForm, and header clicks toggle single entries.
        /// </summary>
        private readonly HashSet<long> _openCats = new HashSet<long>();

        /// <summary>
        /// Groups as returned by the API; each GroupItem.Data points into this array, so a reload
        /// replaces the objects the list items hold.
        /// </summary>
        private JArray _data = new JArray();
        private JArray _dishes = new JArray();
        private JArray _cats = new JArray();
        /// <summary>
        /// One-shot set of group ids to keep ticked in the bind row across the next reload;
        /// FillBindGroups consumes it and resets it to null.
        /// </summary>
        private List<long> _bindKeep;
        /// <summary>
        /// Group shown in the form; _currentId may be set ahead of a reload to an id the server
        /// just returned, so for a while it can differ from _current's id. Zero means no group.
        /// </summary>
        private JObject _current;
        private long _currentId;
        /// <summary>
        /// Bound-dish count from the last RenderDishes, reused by stat refreshes after check
        /// changes so they need not rebuild the bound set.
        /// </summary>
        private int _boundCount;
        private bool _dirty;
        /// <summary>
        /// True while code writes into the form; value and row handlers then skip SetDirty and the
        /// single-default rule.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// True while lists are rebuilt or selected in code; the selection and ItemCheck handlers
        /// return early so nothing cascades.
        /// </summary>
        private bool _rendering;
        private Panel _bar;

        public OptionGroupPage(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            // The grid is placed by LayoutTop with explicit bounds, so docking and auto-size are
            // turned off.
            _items.Dock = DockStyle.None;
            _items.AutoSize = false;
            _items.ReadOnly = false;
            // Column 2 is replaced in place, so index 2 keeps meaning "default" for
            // KeepSingleDefault, BuildSaveBody and MoveRow.
            _items.Columns.RemoveAt(2);
            _items.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "itemDefault", HeaderText = "默认", FillWeight = 16f
            });
            // A checkbox click only makes the cell dirty; committing at once raises
            // CellValueChanged on the click itself, so the single-default rule runs straight away
            // rather than when focus leaves the cell.
            _items.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_items.IsCurrentCellDirty) _items.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _items.CellValueChanged += (s, e) =>
            {
                if (e.ColumnIndex == 2) KeepSingleDefault(e.RowIndex);
                if (!_filling) SetDirty(true);
            };
            // Rows.Clear and Rows.Add in FillForm run with _filling set, so only user or button
            // edits count as changes.
            _items.RowsAdded += (s, e) => { if (!_filling) SetDirty(true); };
            _items.RowsRemoved += (s, e) => { if (!_filling) SetDirty(true); };

            _addRow = UiKit.Button("加一行", UiKit.Dpi(88), UiKit.Dpi(30));
            _addRow.Click += (s, e) =>
            {
                // New rows start with an empty name, price "0" and no default, and editing opens
                // on the name cell; rows still blank at save time are dropped by BuildSaveBody.
                _items.Rows.Add("", "0", false);
                _items.CurrentCell = _items.Rows[_items.Rows.Count - 1].Cells[0];
                _items.BeginEdit(true);
            };
            _delRow = UiKit.Button("删选中", UiKit.Dpi(88), UiKit.Dpi(30));
            _delRow.Click += (s, e) =>
            {
                // The blank new-row placeholder can't be removed, so it is ignored.
                if (_items.CurrentRow == null || _items.CurrentRow.IsNewRow) return;
                string nm = Convert.ToString(_items.CurrentRow.Cells[0].Value).Trim();
                // dish_count comes from the group as last loaded, so the warning reflects the
                // server state, not unsaved edits; removing the row only changes the grid until
                // the group is saved.
                int used = _current == null ? 0 : PageKit.Int(_current["dish_count"]);
                string impact = used <= 0
                    ? "这一组还没挂到菜上，删掉不影响任何菜品。"
                    : $"保存后，挂了这一组的 {used} 道菜都会少这一项；已经结账的历史订单不受影响。";
                if (!UiKit.Confirm(this, $"删掉「{(nm.Length > 0 ? nm : "这一项")}」？\n{impact}", "删除确认")) return;
                _items.Rows.Remove(_items.CurrentRow);
            };
            _up = UiKit.Button("上移", UiKit.Dpi(56), UiKit.Dpi(30));
            _up.Click += (s, e) => MoveRow(-1);
            _down = UiKit.Button("下移", UiKit.Dpi(56), UiKit.Dpi(30));
            _down.Click += (s, e) => MoveRow(+1);
            _batchApply = UiKit.Button("应用到全部", UiKit.Dpi(88), UiKit.Dpi(30));
            _batchApply.Click += (s, e) => BatchPrice();
            _save = UiKit.PrimaryButton("保存组", UiKit.Dpi(88), UiKit.Dpi(30));
            _save.Click += (s, e) => SaveGroup();
            _delete = UiKit.DangerOutlineButton("删除组", UiKit.Dpi(88), UiKit.Dpi(30));
            _delete.Click += (s, e) => DeleteGroup();
            _copy = UiKit.Button("复制分组", UiKit.Dpi(88), UiKit.Dpi(30));
            _copy.Click += (s, e) => CopyGroup();
            _apply = UiKit.PrimaryButton("套用到勾选的菜", UiKit.Dpi(130), UiKit.Dpi(34));
            _apply.Click += (s, e) => ApplyBind(bind: true);
            _unbind = UiKit.Button("从勾选的菜摘掉", UiKit.Dpi(130), UiKit.Dpi(34));
            _unbind.Click += (s, e) => ApplyBind(bind: false);
            _selectAll = UiKit.Button("全选本类", UiKit.Dpi(100), UiKit.Dpi(30));
            _selectAll.Click += (s, e) => SetAllDishes(on: true);
            _clearAll = UiKit.Button("清空本类", UiKit.Dpi(100), UiKit.Dpi(30));
            _clearAll.Click += (s, e) => SetAllDishes(on: false);

            // Controls are created here; docking order below depends on the Add order, so the
            // builders must run before the panels are added.
            BuildBar();
            BuildGroups();
            BuildTop();
            BuildBottom();

            // WinForms docks controls from the last added backwards: _bar claims the top strip,
            // _groups the left edge, and _right fills what remains; inside _right, _top takes its
            // strip before _bottom fills.
            _right.Dock = DockStyle.Fill;
            _right.BackColor = UiKit.Bg;
            _right.Controls.Add(_bottom);
            _right.Controls.Add(_top);
            _right.Resize += (s, e) => LayoutRight();
            Controls.Add(_right);
            Controls.Add(_groups);
            Controls.Add(_bar);
            // First sizing pass; it returns at once while the panel still has no size, and the
            // Resize handlers redo it later.
            LayoutRight();
        }

        private void BuildBar()
        {
            // Title bar with fixed positions; Refresh reloads through OnShowPage, which keeps the
            // open group and any unsaved input in it.
            _bar = PageKit.Bar(52);
            var title = new Label { Text = "做法 / 口味", AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(13)),
                Size = new Size(UiKit.Dpi(110), UiKit.Dpi(26)),
                Font = UiKit.F(12f, FontStyle.Bold), ForeColor = UiKit.TextMain };
            var b1 = UiKit.PrimaryButton("新建一组", UiKit.Dpi(96), UiKit.Dpi(30));
            b1.Location = new Point(UiKit.Dpi(130), UiKit.Dpi(11));
            b1.Click += (s, e) => NewGroup();
            var b2 = UiKit.Button("预览", UiKit.Dpi(64), UiKit.Dpi(30));
            b2.Location = new Point(UiKit.Dpi(234), UiKit.Dpi(11));
            b2.Click += (s, e) => Preview();
            var b3 = UiKit.Button("刷新", UiKit.Dpi(64), UiKit.Dpi(30));
            b3.Location = new Point(UiKit.Dpi(306), UiKit.Dpi(11));
            b3.Click += (s, e) => OnShowPage();
            _tip.AutoSize = true;
            _tip.Location = new Point(UiKit.Dpi(382), UiKit.Dpi(17));
            _tip.Font = UiKit.F(9.0f);
            _tip.ForeColor = UiKit.TextSub;
            _tip.Text = "勾菜 + 勾组，一次挂上多个组";
            _bar.Controls.Add(title);
            _bar.Controls.Add(b1);
            _bar.Controls.Add(b2);
            _bar.Controls.Add(b3);
            _bar.Controls.Add(_tip);
        }

        private void BuildGroups()
        {
            _groups.Dock = DockStyle.Left;
            _groups.Width = UiKit.Dpi(230);
            _groups.BorderStyle = BorderStyle.None;
            _groups.BackColor = UiKit.CardBg;
            _groups.Font = UiKit.F(10.0f);
            _groups.IntegralHeight = false;
            // Selection changes made by code are wrapped in _rendering, so only real clicks reach
            // SwitchToGroup.
            _groups.SelectedIndexChanged += (s, e) =>
            {
                if (_rendering) return;
                // Header rows aren't groups: NextGroupIndex looks downward first and then upward,
                // so clicking a header normally lands on its first group.
                if (!(_groups.SelectedItem is GroupItem g))
                {
                    // 选到分组标题行：不是组，跳到最近的一组
                    int i = _groups.SelectedIndex;
                    int target = NextGroupIndex(i);
                    if (target >= 0 && target != i)
                    {
                        _rendering = true;
                        _groups.SelectedIndex = target;
                        _rendering = false;
                        SwitchToGroup(((GroupItem)_groups.Items[target]).Data);
                    }
                    return;
                }
                SwitchToGroup(g.Data);
            };
        }

        /// <summary>
        /// Switches the form to another group, asking about unsaved edits first; choosing the group
        /// already open does nothing.
        /// </summary>
        private void SwitchToGroup(JObject data)
        {
            if (data == null) return;
            if (PageKit.Lng(data["id"]) == _currentId) return;
            // ConfirmLeaveDirty only fails when the user chose to save and the save did not
            // succeed; the list selection is then put back on the group still being edited.
            if (_dirty && !ConfirmLeaveDirty())
            {
                int back = GroupIndex(_currentId);
                if (back >= 0)
                {
                    _rendering = true;
                    _groups.SelectedIndex = back;
                    _rendering = false;
                }
                return;
            }
            // A successful save inside ConfirmLeaveDirty reloads the list with new objects, so the
            // target is looked up again by id and its fresh data is used whenever the selection
            // doesn't already sit on it.
            int at = GroupIndex(PageKit.Lng(data["id"]));
            if (at >= 0 && _groups.SelectedIndex != at)
            {
                _rendering = true;
                _groups.SelectedIndex = at;
                _rendering = false;
                data = ((GroupItem)_groups.Items[at]).Data;
            }
            FillForm(data);
        }

        /// <summary>
        /// 有未保存的改动时先问一句。
        /// </summary>
        private bool ConfirmLeaveDirty()
        {
            // "Yes" saves and passes only when SaveGroup succeeds or nothing is left dirty; "No"
            // clears the flag and passes without restoring the fields, leaving the caller to
            // refill the form.
            if (!_dirty) return true;
            string nm = _name.Text.Trim();
            string who = nm.Length > 0 ? $"「{nm}」" : "这一组";
            if (UiKit.Confirm(this, $"{who}有改动还没保存。\n\n是＝先保存再走，否＝丢弃这些改动。", "还没保存"))
                return SaveGroup() || !_dirty;
            SetDirty(false);
            return true;
        }

        private void BuildTop()
        {
            _top.Dock = DockStyle.Top;
            _top.BackColor = UiKit.CardBg;
            // Starting height only; LayoutRight recalculates it from the number of option rows.
            _top.Height = UiKit.Dpi(380);
            // Draws the card border and the divider under the title row at 54 units down.
            _top.Paint += (s, e) =>
            {
                using (var pen = new Pen(UiKit.Divider))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, _top.Width - 1, _top.Height - 1);
                    e.Graphics.DrawLine(pen, 1, UiKit.Dpi(54), _top.Width - 2, UiKit.Dpi(54));
                }
            };
            var h = CardTitle("这一组的选项", 16, 10);
            h.Size = new Size(UiKit.Dpi(150), UiKit.Dpi(22));
            _top.Controls.Add(h);
            _cardSub.Text = "排序越小越靠前　改完全店同步";
            _cardSub.AutoSize = true;
            _cardSub.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(32));
            _cardSub.Font = UiKit.F(9.0f);
            _cardSub.ForeColor = UiKit.TextSub;
            _top.Controls.Add(_cardSub);

            _top.Controls.Add(PageKit.Cap("组名称", 16, 62, 0));
            _name.Location = new Point(UiKit.Dpi(88), UiKit.Dpi(60));
            _top.Controls.Add(_name);
            _name.TextChanged += (s, e) => { if (!_filling) SetDirty(true); };
            _top.Controls.Add(PageKit.Cap("排序", 340, 62, 0));
            _sort.Location = new Point(UiKit.Dpi(392), UiKit.Dpi(60));
            _top.Controls.Add(_sort);
            _sort.TextChanged += (s, e) => { if (!_filling) SetDirty(true); };

            _top.Controls.Add(PageKit.Cap("类型", 16, 96, 0));
            _kind.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(_kind);
            // Kinds are listed in OptionService.Kinds order, and index 1 is the starting pick, so
            // at least two kinds must exist; Preview falls back to the same index.
            foreach (var kd in OptionService.Kinds) _kind.Items.Add(new KindPick(kd));
            _kind.SelectedIndex = 1;
            _kind.Location = new Point(UiKit.Dpi(88), UiKit.Dpi(94));
            _kind.Width = UiKit.Dpi(200);
            _kind.SelectedIndexChanged += (s, e) =>
            {
                if (_filling) return;                       // 装表单不算用户改动
                // A user change of kind resets single/multi to that kind's default rule; FillForm
                // sets the kind with _filling on, so a loaded group keeps its own rule.
                if (_kind.SelectedItem is KindPick kn) SetRule(kn.Def.DefaultMulti);
                SetDirty(true);
            };
            _top.Controls.Add(_kind);

            SetupRule(_ruleSingle, "单选", 300, 96);
            SetupRule(_ruleMulti, "多选", 370, 96);
            _ruleSingle.Checked = true;
            // Both radios raise CheckedChanged on a toggle; only the one becoming checked marks
            // dirty, so one switch counts once.
            _ruleSingle.CheckedChanged += (s, e) => { if (!_filling && _ruleSingle.Checked) SetDirty(true); };
            _ruleMulti.CheckedChanged += (s, e) => { if (!_filling && _ruleMulti.Checked) SetDirty(true); };

            _optHead.Text = "选项 · 默认=点单时预选里";
            _optHead.AutoSize = true;
            _optHead.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(128));
            _optHead.Font = UiKit.F(10.0f, FontStyle.Bold);
            _optHead.ForeColor = UiKit.TextMain;
            _top.Controls.Add(_optHead);
            _items.ScrollBars = ScrollBars.Vertical;
            _top.Controls.Add(_items);
            _top.Controls.Add(_addRow);
            _top.Controls.Add(_delRow);
            _top.Controls.Add(_up);
            _top.Controls.Add(_down);
            // LayoutTop finds this caption again by its text, so the text and the lookup must stay
            // equal.
            _top.Controls.Add(PageKit.Cap("批量加价", 140, 164, 0));
            _batchPrice.Location = new Point(UiKit.Dpi(212), UiKit.Dpi(161));
            _top.Controls.Add(_batchPrice);
            _top.Controls.Add(_batchApply);
            _top.Controls.Add(_save);
            _top.Controls.Add(_delete);
            _top.Controls.Add(_copy);
            _top.Resize += (s, e) => LayoutTop();
        }

        /// <summary>
        /// Applies common styling to a single/multi radio and places it on the top card; x and y
        /// are passed through UiKit.Dpi like the rest of the layout.
        /// </summary>
        private void SetupRule(RadioButton b, string text, int x, int y)
        {
            b.Text = text;
            b.AutoSize = false;
            b.Size = new Size(UiKit.Dpi(64), UiKit.Dpi(24));
            b.TextAlign = ContentAlignment.MiddleLeft;
            b.Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y));
            b.Font = UiKit.FontNormal;
            UiKit.StyleRadio(b);
            _top.Controls.Add(b);
        }

        private void BuildBottom()
        {
            _bottom.Dock = DockStyle.Fill;
            _bottom.BackColor = UiKit.CardBg;
            _bottom.Paint += (s, e) =>
            {
                using (var pen = new Pen(UiKit.Divider))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, _bottom.Width - 1, _bottom.Height - 1);
                    e.Graphics.DrawLine(pen, 1, UiKit.Dpi(34), _bottom.Width - 2, UiKit.Dpi(34));
                }
            };
            _dishHead.Text = "用在哪些菜";
            _dishHead.AutoSize = false;
            _dishHead.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(8));
            _dishHead.Size = new Size(UiKit.Dpi(108), UiKit.Dpi(22));
            _dishHead.Font = UiKit.F(10.5f, FontStyle.Bold);
            _dishHead.ForeColor = UiKit.TextMain;
            _bottom.Controls.Add(_dishHead);
            _stat.AutoSize = false;
            _stat.Location = new Point(UiKit.Dpi(126), UiKit.Dpi(11));
            _stat.Size = new Size(UiKit.Dpi(300), UiKit.Dpi(20));
            _stat.Font = UiKit.F(9.0f);
            _stat.ForeColor = UiKit.TextSub;
            _stat.TextAlign = ContentAlignment.MiddleLeft;
            _bottom.Controls.Add(_stat);

            _bottom.Controls.Add(PageKit.Cap("搜索", 16, 40, 0));
            _search.Location = new Point(UiKit.Dpi(72), UiKit.Dpi(38));
            // Every keystroke rebuilds the dish catalogue; ticks not matching the bound set are
            // lost on each rebuild.
            _search.TextChanged += (s, e) => RenderDishes();
            _bottom.Controls.Add(_search);
            _bottom.Controls.Add(_selectAll);
            _bottom.Controls.Add(_clearAll);

            _dishList.BorderStyle = BorderStyle.None;
            // One click toggles a row; for header rows the toggle is cancelled in OnDishItemCheck
            // and the click is handled in OnDishListClick.
            _dishList.CheckOnClick = true;
            _dishList.Font = UiKit.F(10.0f);
            _dishList.IntegralHeight = false;
            _dishList.ItemCheck += (s, e) => OnDishItemCheck(e);
            _dishList.MouseClick += (s, e) => OnDishListClick(e);
            _bottom.Controls.Add(_dishList);

            _bindHead.Text = "要一起挂上的组（可多选）：";
            _bindHead.AutoSize = false;
            _bindHead.Size = new Size(UiKit.Dpi(160), UiKit.Dpi(22));
            _bindHead.TextAlign = ContentAlignment.MiddleLeft;
            _bindHead.Font = UiKit.F(9.0f);
            _bindHead.ForeColor = UiKit.TextSub;
            _bottom.Controls.Add(_bindHead);
            // 横着排、自己会换行
            _bindGroups.FlowDirection = FlowDirection.LeftToRight;
            _bindGroups.WrapContents = true;
            _bindGroups.AutoScroll = false;
            _bindGroups.BackColor = UiKit.CardBg;
            _bottom.Controls.Add(_bindGroups);
            _bottom.Controls.Add(_apply);
            _bottom.Controls.Add(_unbind);
            _bottom.Resize += (s, e) => LayoutBottom();
        }

        /// <summary>
        /// Bold caption label at scaled x/y with a fixed size, used for card titles.
        /// </summary>
        private static Label CardTitle(string text, int x, int y)
        {
            return new Label
            {
                Text = text, AutoSize = false,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(220), UiKit.Dpi(22)),
                Font = UiKit.F(10.5f, FontStyle.Bold),
                ForeColor = UiKit.TextMain
            };
        }

        private void LayoutRight()
        {
            // Sizes the top card to fit its option rows within limits, then lays out both cards;
            // with no size yet it does nothing.
            int w = _right.ClientSize.Width, h = _right.ClientSize.Height;
            if (w <= 0 || h <= 0) return;
            // 上区 = "选项"标签(194) + 表格实高 + 底边距(8)，能装下就尽量装下：
            // 选项少时卡片短一截，下区的菜品列表就长一截。
            int rows = OptionRowCount();
            // GetRowsHeight counts every row including the blank edit row; when it yields 0 the
            // height is estimated at 28 units per real row.
            int rowsH = _items.Rows.GetRowsHeight(DataGridViewElementStates.None);
            if (rowsH <= 0) rowsH = rows * UiKit.Dpi(28);
            int wantTop = UiKit.Dpi(194) + _items.ColumnHeadersHeight + rowsH + UiKit.Dpi(8);
            // Example at scale 1 with h=900 and a 25-unit header: max is 582; 5 rows of 28 give
            // 194+25+140+8=367, used as is; 20 rows give 787, cut to 582. With h=600, max stays at
            // the 356 minimum, so the bottom card gets less than 318.
            int min = UiKit.Dpi(356);
            int max = Math.Max(min, h - UiKit.Dpi(318));            // 给下区至少 318dip
            _top.Height = Math.Min(Math.Max(wantTop, min), max);
            LayoutTop();
            LayoutBottom();
        }

        /// <summary>表格里真正有数据的行数（去掉尾部空白编辑行）。</summary>
        private int OptionRowCount()
        {
            int n = 0;
            foreach (DataGridViewRow r in _items.Rows) if (!r.IsNewRow) n++;
            return n;
        }

        private void LayoutTop()
        {
            int w = _top.ClientSize.Width, h = _top.ClientSize.Height;
            if (w <= 0 || h <= 0) return;
            _items.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(194));
            // The grid starts under the label and button rows at 194 and fills the card to 8 units
            // above its bottom, never shorter than 100.
            _items.Size = new Size(w - UiKit.Dpi(32), Math.Max(UiKit.Dpi(100), h - UiKit.Dpi(202)));
            _addRow.Location = new Point(w - UiKit.Dpi(196), UiKit.Dpi(124));
            _delRow.Location = new Point(w - UiKit.Dpi(102), UiKit.Dpi(124));
            _up.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(158));
            _down.Location = new Point(UiKit.Dpi(76), UiKit.Dpi(158));
            _batchApply.Location = new Point(UiKit.Dpi(276), UiKit.Dpi(158));
            // Delete sits at the right edge of the title band, with Save and then Copy placed
            // leftwards from it, 8 units apart.
            int by = UiKit.Dpi(12);
            _delete.Location = new Point(w - UiKit.Dpi(16) - _delete.Width, by);
            _save.Location = new Point(_delete.Left - UiKit.Dpi(8) - _save.Width, by);
            _copy.Location = new Point(_save.Left - UiKit.Dpi(8) - _copy.Width, by);
            // Re-seats the batch-price caption created in BuildTop; it is found by text because no
            // field holds it.
            foreach (Control ctl in _top.Controls)
                if (ctl is Label lb && (lb.Text ?? "") == "批量加价")
                {
                    lb.Location = new Point(UiKit.Dpi(140), UiKit.Dpi(164));
                    lb.Size = new Size(UiKit.Dpi(68), UiKit.Dpi(22));
                }
            _batchPrice.Location = new Point(UiKit.Dpi(212), UiKit.Dpi(161));
        }

        private void LayoutBottom()
        {
            // Height is _right's height minus _top's, not _bottom's own size, so this is right
            // even before docking has resized _bottom.
            int w = _right.ClientSize.Width, h = _right.ClientSize.Height - _top.Height;
            if (w <= 0 || h <= 0) return;
            _stat.Size = new Size(Math.Max(UiKit.Dpi(120), w - UiKit.Dpi(142)), UiKit.Dpi(20));
            int r2y = UiKit.Dpi(36);
            _clearAll.Location = new Point(w - UiKit.Dpi(16) - _clearAll.Width, r2y);
            _selectAll.Location = new Point(_clearAll.Left - UiKit.Dpi(8) - _selectAll.Width, r2y);
            // Rows are laid out from the bottom up: apply buttons 42 above the edge, the group
            // checkboxes 44 above them; e.g. h=400 puts them at 358 and 314, and the dish list,
            // starting at 72, gets 400-72-96=232.
            int rowApply = h - UiKit.Dpi(42);
            int rowGroups = rowApply - UiKit.Dpi(44);
            _bindHead.Location = new Point(UiKit.Dpi(16), rowGroups + UiKit.Dpi(2));
            _bindGroups.Location = new Point(UiKit.Dpi(180), rowGroups);
            _bindGroups.Size = new Size(w - UiKit.Dpi(196), UiKit.Dpi(30));
            int top = UiKit.Dpi(72);
            _dishList.Location = new Point(UiKit.Dpi(16), top);
            _dishList.Size = new Size(w - UiKit.Dpi(32),
                Math.Max(UiKit.Dpi(60), h - top - UiKit.Dpi(44) - UiKit.Dpi(52)));
            _unbind.Location = new Point(w - UiKit.Dpi(16) - _unbind.Width, rowApply);
            _apply.Location = new Point(_unbind.Left - UiKit.Dpi(8) - _apply.Width, rowApply);
        }

        /// <summary>
        /// Gives the page a fixed scaled size and forces a full layout, so tests can read control
        /// sizes without a window.
        /// </summary>
        internal void LayoutForTest(int logicalW, int logicalH)
        {
            Size = new Size(UiKit.Dpi(logicalW), UiKit.Dpi(logicalH));
            PerformLayout();
            LayoutRight();
        }

        // ---------- 数据装载 ----------

        public override void OnShowPage()
        {
            // Group loading must succeed or the page stays as it was; categories and dishes fall
            // back to empty arrays when their call fails.
            try
            {
                var gr = _api.Get("/api/menu/option-groups");
                if (!Check(gr)) return;
                _data = gr.Data as JArray ?? new JArray();
                var cr = _api.Get("/api/menu/categories");
                _cats = (cr.Ok && cr.Data is JArray ca) ? ca : new JArray();
                var dr = _api.Get("/api/menu/dishes");
                _dishes = (dr.Ok && dr.Data is JArray da) ? da : new JArray();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); return; }
            // Only reached when every request returned; an exception shows its message and leaves
            // the old lists on screen.
            RenderGroups();
        }

        /// <summary>
        /// True when nothing is pending, the user discards, or the prompted save succeeds.
        /// </summary>
        public override bool OnHidePage() => ConfirmLeaveDirty();

        private void RenderGroups()
        {
            // The open id is captured before the rebuild so the same group can be reselected
            // afterwards.
            long keep = _currentId;
            _rendering = true;
            _groups.Items.Clear();
            var mapped = new List<GroupItem>();
            // Groups are listed kind by kind in OptionService.Kinds order; a group whose
            // normalized kind matches no listed key gets no row, and kinds without groups get no
            // header.
            foreach (var kd in OptionService.Kinds)
            {
                var members = new List<JObject>();
                foreach (JToken t in _data)
                    if (OptionService.NormalizeKind(PageKit.Str(t, "kind")) == kd.Key)
                        members.Add(t as JObject);
                if (members.Count == 0) continue;
                _groups.Items.Add(new SectionItem($"— {kd.Name}（{members.Count} 组）—"));
                foreach (JObject gr in members)
                {
                    var item = new GroupItem(PageKit.Lng(gr["id"]), GroupCaption(gr), gr);
                    _groups.Items.Add(item);
                    mapped.Add(item);
                }
            }
            _rendering = false;

            // Bind checkboxes are rebuilt while _currentId still holds the previously open id, so
            // that group stays ticked unless _bindKeep says otherwise.
            FillBindGroups();

            // Prefers the previously open group; if it is gone (deleted, or the id set before
            // reload was 0), the first group is used.
            int pos = -1;
            for (int i = 0; i < mapped.Count; ++i)
                if (mapped[i].Id == keep) pos = GroupIndex(keep);
            if (pos < 0 && mapped.Count > 0) pos = GroupIndex(mapped[0].Id);
            if (pos >= 0)
            {
                _rendering = true;
                _groups.SelectedIndex = pos;
                _rendering = false;
                // mapped holds the GroupItems in list order, so the item's ordinal indexes it
                // directly.
                JObject row = mapped[GroupOrdinal(pos)].Data;
                // 刷新数据但正编辑的还是那组：保留未保存的输入（不闪掉）；
                // 换组（或它已被删掉）：照点击正常往前切。
                if (PageKit.Lng(row["id"]) == _currentId && !_dirty)
                {
                    FillForm(row);
                    return;
                }
                SwitchToGroup(row);
                return;
            }
            // No groups at all: clear the form and catalogue and show the empty hint.
            _currentId = 0;
            _current = null;
            _filling = true;
            _name.Text = "";
            _items.Rows.Clear();
            _filling = false;
            SetDirty(false);
            _stat.Text = "还没有任何组——点「新建一组」，选个常用模板（做法 / 口味）就建好了。";
            RenderDishes();
        }

        private static string GroupCaption(JObject g)
        {
            int n = PageKit.Int(g["item_count"]);
            // item_count of 0 falls back to the length of the items array when the group carries
            // one.
            if (n == 0 && g["items"] is JArray ia) n = ia.Count;
            int dish = PageKit.Int(g["dish_count"]);
            string rule = PageKit.Flag(g, "multi") ? "多选" : "单选";
            return $"{PageKit.Str(g, "name")}　{n} 项 · {dish} 道菜 · {rule}";
        }

        // ---------- 测试入口 ----------

        internal void LoadForTest(JArray groups, JArray dishes, JArray cats)
        {
            // Feeds data straight into the render path without the API; null arrays become empty.
            _data = groups ?? new JArray();
            _dishes = dishes ?? new JArray();
            _cats = cats ?? new JArray();
            RenderGroups();
        }

        /// <summary>测试用："要一起挂上的组"里勾着的组 ID（升序）。</summary>
        internal long[] BindGroupIdsForTest()
        {
            // Checkbox order follows _data; sorting makes the result independent of that order.
            var ids = CheckedBindGroupIds();
            ids.Sort();
            return ids.ToArray();
        }

        /// <summary>测试用：按选项组序号（跳过标题行）点进去。</summary>
        internal void SelectGroupIndexForTest(int index)
        {
            // Sets the selection without _rendering, so the change goes through the same handler
            // as a click.
            int i = GroupIndexAtOrdinal(index);
            if (i >= 0) _groups.SelectedIndex = i;
        }

        /// <summary>底部菜品列表真实渲染出来的高度（dip）。</summary>
        internal int DishListHeightForTest() => _dishList.Height;

        /// <summary>底部菜品列表真实渲染出来的宽度（dip）。</summary>
        internal int DishListWidthForTest() => _dishList.Width;

        /// <summary>底部工作区（right 面板）真实宽度（dip）。</summary>
        internal int BottomWidthForTest() => _right.ClientSize.Width;

        /// <summary>测试用：左栏里现在能看到的文字（分组标题行 + 组名）。</summary>
        internal string[] GroupListTextsForTest()
        {
            var list = new List<string>();
            foreach (object o in _groups.Items) list.Add(o == null ? "" : o.ToString());
            return list.ToArray();
        }

        internal bool IsMultiForTest() => _ruleMulti.Checked;

        /// <summary>
        /// Setting Checked raises CheckedChanged, so this marks the form dirty like a click would.
        /// </summary>
        internal void SetMultiForTest(bool multi)
        {
            if (multi) { _ruleMulti.Checked = true; return; }
            _ruleSingle.Checked = true;
        }

        internal bool IsDirtyForTest() => _dirty;

        internal string[] DishListTextsForTest()
        {
            var list = new List<string>();
            foreach (object o in _dishList.Items) list.Add(o == null ? "" : o.ToString());
            return list.ToArray();
        }

        /// <summary>模拟在搜索框输入（触发 TextChanged → 重渲染目录）。</summary>
        internal void SearchDishesForTest(string keyword) { _search.Text = keyword; }

        /// <summary>切换某分类展开 / 折叠。</summary>
        internal void ToggleCatForTest(long categoryId)
        {
            // Unlike a header click, this toggles regardless of the search text.
            if (_openCats.Contains(categoryId)) _openCats.Remove(categoryId);
            else _openCats.Add(categoryId);
            RenderDishes();
        }

        /// <summary>勾 / 取消勾选某道菜（onItemCheck 路径）。</summary>
        internal void CheckDishForTest(long dishId, bool on)
        {
            // Only dishes in expanded categories are rows, so a dish inside a collapsed category
            // isn't found and nothing happens.
            for (int i = 0; i < _dishList.Items.Count; ++i)
                if (_dishList.Items[i] is DishPick p && p.Id == dishId)
                {
                    _dishList.SetItemChecked(i, on);
                    return;
                }
        }

        internal int CheckedDishCountForTest()
        {
            int n = 0;
            foreach (object o in _dishList.CheckedItems) if (o is DishPick) ++n;
            return n;
        }

        /// <summary>按表单组装保存请求体，供保存 / 自测共用。</summary>
        internal JObject BuildSaveBodyForTest() => BuildSaveBody();

        /// <summary>测试用：把名称写进输入框（触发脏标志）。</summary>
        internal void SetNameForTest(string name) { _name.Text = name; }

        /// <summary>测试用：当前"保存组"按钮文字（脏了带 ●，干净时不带）。</summary>
        internal string SaveCaptionForTest() => _save.Text;

        /// <summary>
        /// Writing the cell raises CellValueChanged, so the single-default rule and the dirty flag
        /// apply as for a click.
        /// </summary>
        internal void TickDefaultForTest(int rowIndex, bool on)
        {
            if (rowIndex >= 0 && rowIndex < _items.Rows.Count)
                _items.Rows[rowIndex].Cells[2].Value = on;
        }

        /// <summary>测试用：当前表单里各选项行的"默认"。</summary>
        internal bool[] DefaultsForTest()
        {
            var outList = new List<bool>();
            foreach (DataGridViewRow r in _items.Rows)
            {
                if (r.IsNewRow) continue;
                // An empty default cell counts as false.
                outList.Add(Convert.ToBoolean(r.Cells[2].Value ?? false));
            }
            return outList.ToArray();
        }

        internal int OptionRowCountForTest() => OptionRowCount();

        /// <summary>当前底部统计行的文字。</summary>
        internal string StatForTest() => _stat.Text;

        // ---------- 表单 ----------

        private int GroupIndex(long id)
        {
            // List index of the GroupItem with this id, or -1.
            for (int i = 0; i < _groups.Items.Count; ++i)
                if (_groups.Items[i] is GroupItem g && g.Id == id) return i;
            return -1;
        }

        /// <summary>
        /// Zero-based count of groups up to and including listIndex, headers skipped; for [header,
        /// A, B, header, C], index 4 gives 2, and -1 means no group precedes it.
        /// </summary>
        private int GroupOrdinal(int listIndex)
        {
            int k = -1;
            for (int i = 0; i <= listIndex && i < _groups.Items.Count; ++i)
                if (_groups.Items[i] is GroupItem) k++;
            return k;
        }

        /// <summary>第 index 个组（跳过标题行）在左栏里的下标。</summary>
        private int GroupIndexAtOrdinal(int index)
        {
            int k = -1;
            for (int i = 0; i < _groups.Items.Count; ++i)
            {
                if (!(_groups.Items[i] is GroupItem)) continue;
                k++;
                if (k == index) return i;
            }
            return -1;
        }

        /// <summary>
        /// Nearest group at or after `from`, else at or before it; -1 when the list has no groups.
        /// </summary>
        private int NextGroupIndex(int from)
        {
            for (int i = from; i < _groups.Items.Count; ++i) if (_groups.Items[i] is GroupItem) return i;
            for (int i = from; i >= 0; --i) if (_groups.Items[i] is GroupItem) return i;
            return -1;
        }

        private void FillForm(JObject g)
        {
            // Everything below writes controls under _filling, so no handler marks dirty or resets
            // the rule from the kind's default.
            _filling = true;
            _current = g;
            _currentId = PageKit.Lng(g["id"]);
            _name.Text = PageKit.Str(g, "name");
            _sort.Text = PageKit.Num(g["sort_no"]).ToString("0");
            string kind = OptionService.NormalizeKind(PageKit.Str(g, "kind"));
            // If no kind key matches, the combo keeps its previous selection.
            for (int i = 0; i < _kind.Items.Count; ++i)
                if (((KindPick)_kind.Items[i]).Def.Key == kind) _kind.SelectedIndex = i;
            // Multi when the flag is set or the rule name says multi-choice.
            SetRule(PageKit.Flag(g, "multi") || PageKit.Str(g, "rule_name") == "多选");

            _items.Rows.Clear();
            var items = g["items"] as JArray ?? new JArray();
            foreach (JToken it in items)
                _items.Rows.Add(PageKit.Str(it, "name"),
                                PageKit.Num(it["extra_price"]).ToString("0.##"),
                                PageKit.Flag(it, "is_default"));

            // Clears any warning KeepSingleDefault left on the header.
            _optHead.Text = "选项 · 默认=点单时预选里";
            _optHead.ForeColor = UiKit.TextMain;
            _filling = false;
            // Dirty is cleared only after filling, because filling itself can trigger button-state
            // handlers.
            SetDirty(false);
            // Must run before RenderDishes so that categories holding bound dishes render
            // expanded.
            OpenBoundCats();

            // Ticks this group in the bind row while leaving other ticks alone.
            CheckBindGroup(_currentId);
            LayoutRight();          // 高度跟着这组的选项数变化
            RenderDishes();
        }

        private void SetRule(bool multi)
        {
            _ruleMulti.Checked = multi;
            _ruleSingle.Checked = !multi;
        }

        /// <summary>
        /// 单选组只允许一个默认：把刚勾的那行设了默认，就把其余行的默认摘掉。
        /// 只在用户编辑时做 —— 装表单（_filling）不算用户动作。
        /// </summary>
        private void KeepSingleDefault(int rowIndex)
        {
            // Only a fresh tick in single-choice mode is enforced; unticking, multi-choice and
            // form filling pass through, and switching modes doesn't clean up existing defaults.
            if (_filling || _ruleMulti.Checked || rowIndex < 0) return;
            if (!Convert.ToBoolean(_items.Rows[rowIndex].Cells[2].Value ?? false)) return;
            // Clearing the other cells raises CellValueChanged again; with _filling set, that
            // re-entry returns at once and doesn't count as an edit.
            _filling = true;
            for (int i = 0; i < _items.Rows.Count; ++i)
            {
                if (i == rowIndex || _items.Rows[i].IsNewRow) continue;
                _items.Rows[i].Cells[2].Value = false;
            }
            _filling = false;
            _optHead.Text = "单选组只能保留一个默认选项（已自动取消前一个）";
            _optHead.ForeColor = UiKit.Warning;
        }

        /// <summary>
        /// 点进一组时展开"已经挂了它的菜品"所在的分类，让作用范围肉眼可见。
        /// </summary>
        private void OpenBoundCats()
        {
            // Maps the group's bound dish ids to their categories through _dishes; bound ids with
            // no loaded dish open nothing.
            _openCats.Clear();
            var ids = _current == null ? null : _current["dishIds"] as JArray;
            if (ids == null) return;
            var set = new HashSet<long>();
            foreach (JToken t in ids) set.Add(PageKit.Lng(t));
            foreach (JToken d in _dishes)
                if (set.Contains(PageKit.Lng(d["id"])))
                    _openCats.Add(PageKit.Lng(d["category_id"]));
        }

        private void RenderDishes()
        {
            // With search text, every category renders open and dish captions get a star.
            bool highlight = _search.Text.Trim().Length > 0;
            var boundDishes = BoundDishIds();
            var matched = OptionPick.FilterDishes(_dishes, _search.Text, 0);

            // 按分类聚合（保持数据库排序，分类本身按它在分类列表里的位置排）
            var byCat = new Dictionary<long, List<JToken>>();
            var catOrder = new List<long>();
            foreach (JToken d in matched)
            {
                long cid = PageKit.Lng(d["category_id"]);
                if (!byCat.TryGetValue(cid, out var lst)) { lst = new List<JToken>(); byCat[cid] = lst; catOrder.Add(cid); }
                lst.Add(d);
            }
            catOrder.Sort((a, b) => CatSort(a).CompareTo(CatSort(b)));

            // Items are rebuilt from scratch under _rendering: ticks are reset to exactly the
            // bound dishes, and the programmatic SetItemChecked calls trigger no stat refresh.
            _rendering = true;
            _dishList.Items.Clear();
            foreach (long cid in catOrder)
            {
                var ds = byCat[cid];
                // Counted over every matched dish in the category, so a collapsed header still
                // shows how many are bound.
                int boundHere = 0;
                foreach (JToken d in ds)
                    if (boundDishes.Contains(PageKit.Lng(d["id"]))) boundHere++;
                bool open = highlight || _openCats.Contains(cid);
                string catText = (open ? "▼ " : "▶ ") + CatName(cid) + $"（{ds.Count}）"
                                 + (boundHere > 0 ? $"　已挂 {boundHere} 道" : "");
                _dishList.Items.Add(new CatHead(cid, catText));
                if (!open) continue;            // 搜索框里有字 = 全部展开

                foreach (JToken d in ds)
                {
                    long did = PageKit.Lng(d["id"]);
                    int idx = _dishList.Items.Add(new DishPick(did, DishCaption(d, boundDishes.Contains(did), highlight)));
                    if (boundDishes.Contains(did)) _dishList.SetItemChecked(idx, true);
                }
            }
            _rendering = false;
            // Counts all bound dishes, including ones hidden by search or collapsed categories.
            _boundCount = boundDishes.Count;
            UpdateStat(boundDishes.Count);
        }

        /// <summary>
        /// Caption = optional star, dish name, its group names or "未挂选项", and a disabled marker;
        /// the boundHere flag is not used in the text.
        /// </summary>
        private static string DishCaption(JToken d, bool boundHere, bool highlight)
        {
            string mark = highlight ? "★ " : "";
            string names = PageKit.Str(d, "option_group_names");
            string tail = names.Length > 0 ? $"　· {names}" : "　· 未挂选项";
            string off = PageKit.Flag(d, "disabled") ? " · 已停用" : "";
            return $"{mark}{PageKit.Str(d, "name")}{tail}{off}";
        }

        private string CatName(long id)
        {
            // Looks up the category list first, then the category_name of the first dish with that
            // id; an empty name there gives "其他分类" for a positive id and "未分类" otherwise.
            foreach (JToken c in _cats)
                if (PageKit.Lng(c["id"]) == id) return PageKit.Str(c, "name");
            foreach (JToken d in _dishes)            // 分类被停用了：从菜品自带的名字取
                if (PageKit.Lng(d["category_id"]) == id) { string n = PageKit.Str(d, "category_name"); return n.Length > 0 ? n : (id > 0 ? "其他分类" : "未分类"); }
            return id <= 0 ? "未分类" : $"分类{id}";
        }

        /// <summary>
        /// Sort key for catalogue categories: position in _cats, -1 for id 0, and 900 plus the id
        /// capped at 99 for ids missing from the list.
        /// </summary>
        private int CatSort(long id)
        {
            for (int i = 0; i < _cats.Count; ++i)
                if (PageKit.Lng(_cats[i]["id"]) == id) return i;
            return id == 0 ? -1 : 900 + (int)Math.Min(id, 99);  // 菜品表里有但分类表没录的，排在已知分类之后
        }

        /// <summary>当前打开的组已经挂上的菜品 ID。</summary>
        private HashSet<long> BoundDishIds()
        {
            // Empty when no group is open or it has no dishIds array.
            var set = new HashSet<long>();
            var ids = _current == null ? null : _current["dishIds"] as JArray;
            if (ids != null) foreach (JToken t in ids) set.Add(PageKit.Lng(t));
            return set;
        }

        private void OnDishItemCheck(ItemCheckEventArgs e)
        {
            // Header rows: setting NewValue back to CurrentValue cancels the toggle, so a header
            // never shows as ticked.
            if (e.Index < 0 || e.Index >= _dishList.Items.Count) return;
            if (_dishList.Items[e.Index] is CatHead) { e.NewValue = e.CurrentValue; return; }
            // Programmatic checks during render or select-all skip the stat; those callers refresh
            // it once themselves.
            if (_rendering) return;
            // 勾选要等 ItemCheck 处理完才生效，统计放到之后再算
            if (IsHandleCreated) BeginInvoke(new Action(UpdateStatAfterCheck));
            else UpdateStatAfterCheck();
        }

        /// <summary>
        /// Refreshes the stat line with the bound count from the last render.
        /// </summary>
        private void UpdateStatAfterCheck()
        {
            UpdateStat(_boundCount);
        }

        private void OnDishListClick(MouseEventArgs e)
        {
            // Only header rows react; dish rows are handled by CheckOnClick and ItemCheck.
            int idx = _dishList.IndexFromPoint(e.Location);
            if (idx < 0 || idx >= _dishList.Items.Count) return;
            if (!(_dishList.Items[idx] is CatHead head)) return;
            // 没字时点标题行 展开 / 收起；搜索框里有字时所有分类都展开着，点一下只记成收起
            if (_search.Text.Trim().Length == 0 && !_openCats.Contains(head.Id)) _openCats.Add(head.Id);
            else _openCats.Remove(head.Id);
            RenderDishes();
        }

        /// <summary>
        /// Ticks or unticks only dish rows currently shown, i.e. in expanded categories that match
        /// the search.
        /// </summary>
        private void SetAllDishes(bool on)
        {
            int count = 0;
            for (int i = 0; i < _dishList.Items.Count; ++i)
                if (_dishList.Items[i] is DishPick) ++count;
            if (count == 0)
            { UiKit.Info(this, "列表里没有菜可以勾（先展开一个分类，或清空搜索再试）"); return; }
            // Per-item stat refreshes are suppressed, and one refresh follows the loop.
            _rendering = true;
            for (int i = 0; i < _dishList.Items.Count; ++i)
                if (_dishList.Items[i] is DishPick) _dishList.SetItemChecked(i, on);
            _rendering = false;
            UpdateStat(_boundCount);
        }

        /// <summary>
        /// Example: 3 bound, 10 dish rows shown, 5 ticked gives the bound text plus "当前勾了 5/10";
        /// the suffix is left out when the ticked count equals the bound count.
        /// </summary>
        private void UpdateStat(int bound)
        {
            int total = 0, picked = 0;
            foreach (object o in _dishList.CheckedItems) if (o is DishPick) picked++;
            for (int i = 0; i < _dishList.Items.Count; ++i)
                if (_dishList.Items[i] is DishPick) total++;
            string s;
            // Wording depends only on whether a group is open and how many dishes are bound.
            if (_currentId <= 0) s = "先在左边选一个组，再勾菜";
            else if (bound == 0) s = "这个组还没套到任何菜";
            else s = $"已挂到 {bound} 道菜（改这组会同步这 {bound} 道）";
            if (total > 0 && picked != bound) s += $"　当前勾了 {picked}/{total}";
            _stat.Text = s;
        }

        // ---------- 操作 ----------

        private void NewGroup()
        {
            // If the prompted save fails, no new group is started.
            if (_dirty && !ConfirmLeaveDirty()) return;
            // The dialog gets the next free sort number; null means the user cancelled and nothing
            // is posted.
            var body = OptionGroupEditForm.Show(this, null, OptionPick.NextSortNo(_data));
            if (body == null) return;
            PostCreate(body, $"「{PageKit.Str(body, "name")}」建好了");
        }

        private void PostCreate(JObject body, string tip)
        {
            try
            {
                // Posts to the same endpoint SaveGroup uses; the returned id becomes _currentId so
                // the reload opens the new group, or the first group if no data came back.
                var r = _api.Post("/api/menu/option-group", body);
                if (!Check(r)) return;
                _currentId = r.Data == null ? 0 : PageKit.Lng(r.Data["id"]);
                UiKit.Info(this, $"{tip}。下面勾上要用它的菜，点「套用到勾选的菜」就挂上。");
                OnShowPage();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        /// <summary>按表单组装 option-group 请求体（空名称的行不提交）。</summary>
        private JObject BuildSaveBody()
        {
            // Skips the edit row and rows with a blank name; an unparsable price becomes 0 and
            // prices round to 2 places, e.g. "3.456" gives 3.46.
            var items = new JArray();
            foreach (DataGridViewRow row in _items.Rows)
            {
                if (row.IsNewRow) continue;
                string nm = Convert.ToString(row.Cells[0].Value).Trim();
                if (nm.Length == 0) continue;
                double.TryParse(Convert.ToString(row.Cells[1].Value), out double price);
                items.Add(new JObject
                {
                    ["name"] = nm,
                    ["extraPrice"] = Math.Round(price, 2),
                    ["isDefault"] = Convert.ToBoolean(row.Cells[2].Value ?? false) ? 1 : 0
                });
            }
            // An unparsable sort number is sent as 0; with no kind selected, "cook" is used.
            int.TryParse(_sort.Text.Trim(), out int sort);
            string kind = _kind.SelectedItem is KindPick kp ? kp.Def.Key : "cook";
            return new JObject
            {
                ["id"] = _currentId,
                ["name"] = _name.Text.Trim(),
                ["kind"] = kind,
                ["multi"] = _ruleMulti.Checked,
                ["sortNo"] = sort,
                ["items"] = items
            };
        }

        /// <summary>返回 false = 校验没过 / 保存失败（供"离开前确认"判定脏标志是否真的清掉了）。</summary>
        private bool SaveGroup()
        {
            // Validation runs before any request and returns false, so ConfirmLeaveDirty keeps the
            // user on the group.
            string name = _name.Text.Trim();
            if (name.Length == 0)
            { UiKit.Error(this, "请填写组名称（例如：做法 / 口味 / 加料）"); _name.Focus(); return false; }
            var body = BuildSaveBody();
            if (((JArray)body["items"]).Count == 0)
            { UiKit.Error(this, "至少加一个选项（例如：常规 / 少油 / 加辣）"); return false; }
            try
            {
                var r = _api.Post("/api/menu/option-group", body);
                if (!Check(r)) return false;
                // Keeps the current id when the response has no data.
                _currentId = r.Data == null ? _currentId : PageKit.Lng(r.Data["id"]);
                // Cleared before the reload so RenderGroups refills this group from fresh data
                // instead of keeping the old form.
                SetDirty(false);
                UiKit.Info(this, $"「{name}」已保存，挂了它的菜品已同步更新。");
                OnShowPage();
                return true;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); return false; }
        }

        private void CopyGroup()
        {
            // Needs an open group; unsaved edits are settled first so the copy is made from the
            // saved version.
            if (_currentId <= 0) { UiKit.Info(this, "先在左边选一个组"); return; }
            if (_dirty && !ConfirmLeaveDirty()) return;
            try
            {
                var r = _api.Post("/api/menu/option-group/copy", new JObject { ["id"] = _currentId });
                if (!Check(r)) return;
                string nm = r.Data == null ? "" : PageKit.Str(r.Data, "name");
                // The copy's id becomes current, so the reload opens the copy.
                _currentId = r.Data == null ? 0 : PageKit.Lng(r.Data["id"]);
                UiKit.Info(this, $"已复制成「{nm}」，改个名、勾上菜就能用。");
                OnShowPage();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private void DeleteGroup()
        {
            // The confirmation lists affected dishes from ImpactText before the delete request is
            // sent.
            if (_currentId <= 0) { UiKit.Info(this, "先在左边选一个组"); return; }
            string nm = _name.Text.Trim();
            string impact = ImpactText();
            if (!UiKit.Confirm(this, $"删除「{nm}」？\n{impact}\n菜品本身不受影响，只是这些菜不再有这一组选项。",
                "删除确认")) return;
            try
            {
                var r = _api.Delete($"/api/menu/option-group/{_currentId}");
                if (!Check(r)) return;
                // Id, group and dirty flag are cleared before the reload so RenderGroups falls to
                // the first group without asking.
                _currentId = 0;
                _current = null;
                SetDirty(false);
                UiKit.Info(this, "已删除");
                OnShowPage();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private string ImpactText()
        {
            // Resolves bound ids to dish names through _dishes, skipping ids with no loaded dish;
            // e.g. 10 found names show the first 8 joined with "、" and end with " 等".
            var names = new List<string>();
            if (_current != null && _current["dishIds"] is JArray ids)
                foreach (JToken t in ids)
                {
                    long did = PageKit.Lng(t);
                    foreach (JToken d in _dishes)
                        if (PageKit.Lng(d["id"]) == did) { names.Add(PageKit.Str(d, "name")); break; }
                }
            if (names.Count == 0) return "这一组现在没有挂在任何菜上。";
            int show = Math.Min(names.Count, 8);
            var head = new List<string>();
            for (int i = 0; i < show; ++i) head.Add(names[i]);
            return $"它挂在 {names.Count} 道菜上：{string.Join("、", head.ToArray())}"
                 + (names.Count > show ? " 等" : "") + "。";
        }

        private void ApplyBind(bool bind)
        {
            // Groups come from the bind checkboxes, dishes only from ticked rows in the catalogue;
            // either list empty stops with a hint.
            var groupIds = CheckedBindGroupIds();
            if (groupIds.Count == 0)
            { UiKit.Info(this, "先在「要一起挂上的组」里勾上做法 / 口味（可以一次勾多个）"); return; }

            // 作用范围只来自这块表：勾了菜 = 挂这几道，一道都没勾 = 不提交
            var picked = new List<long>();
            foreach (object o in _dishList.CheckedItems)
                if (o is DishPick dp) picked.Add(dp.Id);
            if (picked.Count == 0)
            { UiKit.Info(this, $"先勾上要{(bind ? "套用" : "摘掉")}的菜（可先展开分类再点「全选本类」）"); return; }

            string groupNames = BindGroupNames(groupIds);
            // Only unbinding asks for confirmation.
            if (!bind && !UiKit.Confirm(this,
                $"把「{groupNames}」从勾选的 {picked.Count} 道菜上摘掉？\n这些菜的这几组选项会被清掉（菜品本身不受影响）。",
                "摘掉确认")) return;

            // One request covers every ticked group and dish together.
            var body = OptionPick.BuildBindBody(groupIds, picked, bind);

            try
            {
                var r = _api.Post("/api/menu/option-bind", body);
                if (!Check(r)) return;
                int changed = (int)PageKit.Lng(r.Data == null ? null : r.Data["changed"]);
                UiKit.Info(this, bind ? $"已把「{groupNames}」套到 {picked.Count} 道菜上（共变更 {changed} 处）。"
                                      : $"已从 {picked.Count} 道菜上摘掉「{groupNames}」（共变更 {changed} 处）。");
                // Keeps the same groups ticked in the bind row after the reload.
                _bindKeep = groupIds;
                OnShowPage();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private void Preview()
        {
            try
            {
                // 用的是正在编辑的那一版（尚未保存的改动也照样预览）
                string nm = _name.Text.Trim();
                // Previews the unsaved form; BuildSaveBody drops blank rows as a save would, and a
                // missing kind falls back to the combo's starting index.
                var kn = _kind.SelectedItem as KindPick;
                OptionPreviewForm.Show(this, nm,
                    kn == null ? OptionService.Kinds[1] : kn.Def, _ruleMulti.Checked,
                    BuildSaveBody()["items"] as JArray);
            }
            catch (Exception ex) { UiKit.Error(this, ex.Message); }
        }

        private void MoveRow(int delta)
        {
            // Moves the current option up or down by copying cell values instead of moving the row
            // object; delta is always ±1 from the buttons.
            if (_items.CurrentRow == null || _items.CurrentRow.IsNewRow) return;
            int i = _items.CurrentRow.Index, to = i + delta;
            if (to < 0 || to >= _items.Rows.Count - 1) return;     // 最后那行空白编辑行不参与
            // Cell writes run under _filling so the single-default rule doesn't fire for each
            // cell; one SetDirty follows.
            _filling = true;
            int cols = 3;
            var saved = new object[cols];
            // Example: rows [A, B, C], current index 2, delta -1: C is saved, row 2 takes B, row 1
            // takes C, giving [A, C, B]; the default flag moves with its row.
            for (int c = 0; c < cols; ++c) saved[c] = _items.Rows[i].Cells[c].Value;
            for (int k = i; k != to; k += delta > 0 ? 1 : -1)
            {
                int from = k + (delta > 0 ? 1 : -1);
                for (int c = 0; c < cols; ++c) _items.Rows[k].Cells[c].Value = _items.Rows[from].Cells[c].Value;
            }
            for (int c = 0; c < cols; ++c) _items.Rows[to].Cells[c].Value = saved[c];
            _items.CurrentCell = _items.Rows[to].Cells[0];
            _filling = false;
            SetDirty(true);
        }

        private void BatchPrice()
        {
            // A missing or zero amount is rejected; negative amounts lower every price.
            if (!double.TryParse(_batchPrice.Text.Trim(), out double d) || Math.Abs(d) < 0.001)
            {
                UiKit.Error(this, "先在上面的框里填一个加价数（可以填负数，比如 -1 表示统一降 1 元）");
                _batchPrice.Focus(); return;
            }
            _filling = true;
            foreach (DataGridViewRow r in _items.Rows)
            {
                if (r.IsNewRow) continue;
                // Unparsable prices count as 0; results below 0 become 0, e.g. prices 2 and 0.5
                // with -1 give "1" and "0".
                double.TryParse(Convert.ToString(r.Cells[1].Value), out double p);
                double np = Math.Round(p + d, 2);
                if (np < 0) np = 0;
                r.Cells[1].Value = np.ToString("0.##");
            }
            _filling = false;
            SetDirty(true);
        }

        private void SetDirty(bool on)
        {
            // Dirty shows as a filled primary button with a dot; clean returns it to the neutral
            // style.
            _dirty = on;
            _save.Text = on ? "保存组 ●" : "保存组";
            _save.BackColor = on ? UiKit.Primary : UiKit.BtnNeutral;
            _save.ForeColor = on ? Color.White : UiKit.TextMain;
            _save.FlatAppearance.BorderColor = on ? UiKit.Primary : UiKit.BtnBorder;
            _save.Invalidate();
        }

        private List<long> CheckedBindGroupIds()
        {
            var ids = new List<long>();
            // Tag holds the group id; order follows the checkboxes, i.e. the order of _data.
            foreach (Control c in _bindGroups.Controls)
                if (c is CheckBox ck && ck.Checked && ck.Tag != null) ids.Add(Convert.ToInt64(ck.Tag));
            return ids;
        }

        /// <summary>
        /// Names joined with "、"; an id not in _data shows as "组" plus the id.
        /// </summary>
        private string BindGroupNames(List<long> ids)
        {
            var names = new List<string>();
            foreach (long id in ids)
            {
                string nm = "";
                foreach (JToken t in _data)
                    if (PageKit.Lng(t["id"]) == id) { nm = PageKit.Str(t, "name"); break; }
                names.Add(nm.Length > 0 ? nm : $"组{id}");
            }
            return string.Join("、", names.ToArray());
        }

        private void FillBindGroups()
        {
            // One checkbox per group in _data order, across all kinds; layout is suspended while
            // they are added.
            _bindGroups.SuspendLayout();
            _bindGroups.Controls.Clear();
            foreach (JToken t in _data)
            {
                long id = PageKit.Lng(t["id"]);
                var ck = new CheckBox
                {
                    Text = PageKit.Str(t, "name"), AutoSize = true, Tag = id,
                    Checked = _bindKeep != null ? _bindKeep.Contains(id) : id == _currentId,
                    Margin = new Padding(0, UiKit.Dpi(4), UiKit.Dpi(18), UiKit.Dpi(2))
                };
                UiKit.StyleCheck(ck);
                _bindGroups.Controls.Add(ck);
            }
            _bindKeep = null;
            _bindGroups.ResumeLayout();
        }

        /// <summary>
        /// Ticks the matching checkbox and leaves the others as they are.
        /// </summary>
        private void CheckBindGroup(long id)
        {
            foreach (Control c in _bindGroups.Controls)
                if (c is CheckBox ck && ck.Tag != null && Convert.ToInt64(ck.Tag) == id) { ck.Checked = true; return; }
        }

        // ---------- 列表 / 下拉项 ----------

        private sealed class GroupItem
        {
            /// <summary>
            /// Left-list row for one group: Id for lookups, Data for the form, and ToString for the
            /// caption the ListBox shows.
            /// </summary>
            public readonly long Id;
            public readonly JObject Data;
            private readonly string _text;
            public GroupItem(long id, string text, JObject data) { Id = id; _text = text; Data = data; }
            public override string ToString() => _text;
        }

        /// <summary>
        /// Kind header row in the left list; selecting it jumps to a group.
        /// </summary>
        private sealed class SectionItem
        {
            private readonly string _text;
            public SectionItem(string text) { _text = text; }
            public override string ToString() => _text;
        }

        /// <summary>
        /// Kind combo entry; the caption shows the kind's name and its default rule.
        /// </summary>
        private sealed class KindPick
        {
            public readonly OptionKindDef Def;
            private readonly string _text;
            public KindPick(OptionKindDef def) { Def = def; _text = $"{def.Name}（{(def.DefaultMulti ? "多选" : "单选")}）"; }
            public override string ToString() => _text;
        }

        /// <summary>
        /// Category header row in the dish list; Id feeds _openCats when clicked.
        /// </summary>
        private sealed class CatHead
        {
            public readonly long Id;
            private readonly string _text;
            public CatHead(long id, string text) { Id = id; _text = text; }
            public override string ToString() => _text;
        }

        /// <summary>
        /// Dish row in the dish list; only these rows count as ticked dishes for binding and stats.
        /// </summary>
        private sealed class DishPick
        {
            public readonly long Id;
            private readonly string _text;
            public DishPick(long id, string text) { Id = id; _text = text; }
            public override string ToString() => _text;
        }
    }
}
