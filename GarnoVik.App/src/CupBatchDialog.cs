/*
 * Shows dishes from a JSON array in a grid, narrowed by a category combo box, and lets the user
 * tick dishes across several filters before choosing to turn cup labels on or off for them. A
 * combo change sets _filter and rebuilds the rows through FillGrid. Each tick is committed at
 * once, and KeepPick records it in _picked, so ticks survive the rebuild. Decide closes with OK
 * only when at least one id is picked. The caller then reads CheckedIds and Print. The internal
 * ForTest members drive filtering, ticking and choosing without user input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;

namespace GarnoVik.App
{
    /// <summary>批量设置杯贴的界面</summary>
    internal sealed class CupBatchDialog : BrandForm
    {
        /// <summary>
        /// Combo box item that pairs a category id with its display text. The ComboBox shows
        /// ToString, and id 0 stands for no category filter.
        /// </summary>
        sealed class CupCat
        {
            public readonly long Id;
            readonly string _text;
            public CupCat(long id, string text) { Id = id; _text = text; }
            public override string ToString() { return _text; }
        }

        /// <summary>
        /// Never null after construction, so FillGrid can enumerate it without a check.
        /// </summary>
        readonly JArray _dishes;
        readonly ComboBox _cat = new ComboBox();
        readonly DataGridView _grid = new DataGridView();
        readonly Label _hint = new Label();
        /// <summary>
        /// Category names by id, used when a dish carries no category_name of its own.
        /// </summary>
        readonly Dictionary<long, string> _catNames = new Dictionary<long, string>();
        /// <summary>
        /// Zero means every dish is listed. Any positive value lists only dishes whose category_id
        /// equals it.
        /// </summary>
        long _filter;
        /// <summary>
        /// Starts true and changes only through Commit, so Print reads true if the dialog was
        /// cancelled.
        /// </summary>
        bool _print = true;
        /// <summary>Ticked dish ids under every filter; kept when the listed rows are rebuilt.</summary>
        readonly List<long> _picked = new List<long>();

        /// <summary>
        /// Both arrays may be null. Null cats gives only the all-categories entry, and null dishes
        /// gives an empty grid.
        /// </summary>
        public CupBatchDialog(JArray cats, JArray dishes)
        {
            _dishes = dishes ?? new JArray();
            Text = "批量设置杯贴";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(620), UiKit.Dpi(584));

            Label tip = new Label() { Text = "按分类筛出菜品 → 勾上要改的 → 选下面的「设为出杯贴 / 设为不出杯贴」", AutoSize = false, Location = new Point(UiKit.Dpi(16), UiKit.Dpi(12)), Size = new Size(UiKit.Dpi(588), UiKit.Dpi(24)), Font = UiKit.F(11F, FontStyle.Bold), ForeColor = UiKit.TextMain };
            Label catLab = new Label() { Text = "分类", AutoSize = false, Location = new Point(UiKit.Dpi(16), UiKit.Dpi(52)), Size = new Size(UiKit.Dpi(56), UiKit.Dpi(22)), ForeColor = UiKit.TextSub };
            _cat.Location = new Point(UiKit.Dpi(76), UiKit.Dpi(48)); _cat.Width = UiKit.Dpi(220);
            _cat.DropDownStyle = ComboBoxStyle.DropDownList; _cat.Font = UiKit.F(10F); UiKit.StyleCombo(_cat);
            // Id 0 makes FillGrid skip category matching.
            _cat.Items.Add(new CupCat(0, "全部分类"));
            if (cats != null) foreach (JToken ct in cats)
            {
                long id = PageKit.Lng(ct["id"]);
                string nm = PageKit.Str(ct, "name");
                // A repeated category id overwrites the stored name, but each occurrence still
                // adds its own combo entry.
                _catNames[id] = nm;
                _cat.Items.Add(new CupCat(id, nm));
            }
            _cat.SelectedIndexChanged += delegate
            {
                // A null or foreign selection falls back to 0, which lists everything.
                _filter = _cat.SelectedItem is CupCat ? ((CupCat)_cat.SelectedItem).Id : 0;
                FillGrid();
            };

            _grid.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(86));
            _grid.Size = new Size(UiKit.Dpi(588), UiKit.Dpi(354));
            _grid.Dock = DockStyle.None;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.RowHeadersVisible = false;
            _grid.BackgroundColor = UiKit.CardBg;
            _grid.BorderStyle = BorderStyle.None;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            UiKit.StyleGrid(_grid, true);
            _grid.ReadOnly = false;
            _grid.EditMode = DataGridViewEditMode.EditOnEnter;
            _grid.RowTemplate.Height = UiKit.Dpi(34);
            _grid.ColumnHeadersHeight = UiKit.Dpi(34);
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "pick", HeaderText = "选", FillWeight = 40F });
            _grid.Columns.Add("name", "菜品");
            _grid.Columns.Add("cat", "分类");
            _grid.Columns.Add("cup", "杯贴");
            _grid.Columns["name"].FillWeight = 210F;
            _grid.Columns["cat"].FillWeight = 110F;
            _grid.Columns["cup"].FillWeight = 70F;
            // Only column 0, the checkbox, can be edited. The name, category and label columns
            // stay read-only.
            foreach (DataGridViewColumn c in _grid.Columns) c.ReadOnly = c.Index != 0;
            _grid.Columns["cup"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // A checkbox edit normally commits only when the cell loses focus. Committing on the
            // dirty flag raises CellValueChanged on every click, so _picked and the hint follow
            // each tick at once.
            _grid.CurrentCellDirtyStateChanged += delegate
            {
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.CellValueChanged += (s, e) =>
            {
                // Row index -1 is the header row. Only checkbox changes reach KeepPick, but the
                // hint is refreshed for any cell.
                if (e.RowIndex >= 0 && e.ColumnIndex == 0) KeepPick(_grid.Rows[e.RowIndex]);
                UpdateHint();
            };

            _hint.AutoSize = false;
            _hint.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(448));
            _hint.Size = new Size(UiKit.Dpi(588), UiKit.Dpi(22));
            _hint.Font = UiKit.F(9F); _hint.ForeColor = UiKit.TextSub;

            Button all = UiKit.Button("全选当前", UiKit.Dpi(92), UiKit.Dpi(30), null);
            all.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(476));
            all.Click += delegate { CheckVisible(true); };
            Button none = UiKit.Button("全不选", UiKit.Dpi(76), UiKit.Dpi(30), null);
            none.Location = new Point(UiKit.Dpi(114), UiKit.Dpi(476));
            none.Click += delegate { CheckVisible(false); };

            Button ok = UiKit.PrimaryButton("设为出杯贴", UiKit.Dpi(128), UiKit.Dpi(36), null);
            ok.Location = new Point(UiKit.Dpi(216), UiKit.Dpi(522));
            ok.Click += delegate { Decide(true); };
            Button no = UiKit.Button("设为不出杯贴", UiKit.Dpi(128), UiKit.Dpi(36), null);
            no.Location = new Point(UiKit.Dpi(352), UiKit.Dpi(522));
            no.Click += delegate { Decide(false); };
            Button cancel = UiKit.Button("取消", UiKit.Dpi(88), UiKit.Dpi(36), null);
            cancel.Location = new Point(UiKit.Dpi(516), UiKit.Dpi(522));
            // Paired with CancelButton, this closes the dialog with Cancel and leaves _print and
            // _picked as they were.
            cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(tip); Controls.Add(catLab); Controls.Add(_cat);
            Controls.Add(_grid); Controls.Add(_hint);
            Controls.Add(all); Controls.Add(none);
            Controls.Add(ok); Controls.Add(no); Controls.Add(cancel);
            CancelButton = cancel;

            // Fills the grid before the dialog is shown, with _filter still 0, so every dish is
            // listed.
            FillGrid();
            Load += delegate
            {
                // Any exception from the title-bar styling is swallowed so the dialog still opens.
                try { UiKit.DarkTitleBar(this); }
                catch (Exception) { }
            };
        }

        void FillGrid()
        {
            // Rows are rebuilt from _dishes on every filter change; a row starts ticked when its
            // dish id is kept in _picked.
            _grid.Rows.Clear();
            foreach (JToken d in _dishes)
            {
                long catId = PageKit.Lng(d["category_id"]);
                // For example, with _filter 5 a dish in category 7 is skipped, while with _filter
                // 0 it is listed.
                if (_filter > 0 && catId != _filter) continue;
                string catName = PageKit.Str(d, "category_name");
                if (catName.Length == 0 && _catNames.ContainsKey(catId)) catName = _catNames[catId];
                // Any nonzero print_label shows as 出, and zero shows as 不出.
                bool cup = PageKit.Int(d["print_label"]) != 0;
                // The tick is restored from _picked, so a dish ticked under another filter comes
                // back ticked.
                int row = _grid.Rows.Add(_picked.Contains(PageKit.Lng(d["id"])), PageKit.Str(d, "name"), catName, cup ? "出" : "不出");
                // The row keeps its source JToken so KeepPick can read the dish id without a
                // separate index.
                _grid.Rows[row].Tag = d;
            }
            UpdateHint();
        }

        void CheckVisible(bool on)
        {
            // Only the listed rows change. Ids ticked under other filters stay in _picked. Each
            // assignment raises CellValueChanged, which passes the row through KeepPick.
            foreach (DataGridViewRow row in _grid.Rows) row.Cells[0].Value = on;
            UpdateHint();
        }

        /// <summary>Keeps or drops the row's dish id in _picked after its tick changed.</summary>
        void KeepPick(DataGridViewRow row)
        {
            // Rows without a JToken tag are ignored.
            if (!(row.Tag is JToken)) return;
            long id = PageKit.Lng(((JToken)row.Tag)["id"]);
            // Removing before adding means ticking the same row twice adds no second entry for
            // that row.
            _picked.Remove(id);
            // A null checkbox value counts as unticked.
            if (Convert.ToBoolean(row.Cells[0].Value ?? false)) _picked.Add(id);
        }

        void UpdateHint()
        {
            // The listed count covers the current filter only, while the ticked count includes
            // dishes hidden by it.
            _hint.Text = "当前列出 " + _grid.Rows.Count + " 道，已勾 " + CheckedIds.Count + " 道（换个分类接着勾，勾过的不会丢）";
        }

        void Decide(bool print)
        {
            // With nothing ticked an error is shown and the dialog stays open, although Commit has
            // already stored the choice.
            if (!Commit(print)) { UiKit.Error(this, "先勾上要设置的菜品", "错误"); return; }
            DialogResult = DialogResult.OK;
            Close();
        }

        bool Commit(bool print)
        {
            // Stored before the empty check, so a failed commit still changes Print.
            _print = print;
            return CheckedIds.Count > 0;
        }

        /// <summary>勾上的菜品 id（可能横跨好几个分类）</summary>
        public List<long> CheckedIds
        {
            // Returns a copy, so callers cannot alter _picked through it.
            get { return new List<long>(_picked); }
        }

        public bool Print { get { return _print; } }

        /// <summary>
        /// Reads the name column of the rows the current filter lists, in grid order.
        /// </summary>
        internal string[] VisibleNamesForTest()
        {
            string[] names = new string[_grid.Rows.Count];
            for (int i = 0; i < _grid.Rows.Count; i++)
                names[i] = Convert.ToString(_grid.Rows[i].Cells["name"].Value);
            return names;
        }

        /// <summary>
        /// Selecting the matching combo entry already rebuilds the grid through its handler.
        /// Setting _filter and filling again also covers a category id that has no combo entry.
        /// </summary>
        internal void FilterForTest(long categoryId)
        {
            for (int i = 0; i < _cat.Items.Count; i++)
                if (((CupCat)_cat.Items[i]).Id == categoryId) { _cat.SelectedIndex = i; break; }
            _filter = categoryId;
            FillGrid();
        }

        internal List<long> CheckedIdsForTest()
        {
            return CheckedIds;
        }

        internal void CheckAllVisibleForTest()
        {
            CheckVisible(true);
        }

        /// <summary>
        /// Returns false when no listed row has that exact name or when the checkbox cell cannot
        /// enter edit mode.
        /// </summary>
        internal bool TogglePickForTest(string dishName)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (!string.Equals(Convert.ToString(row.Cells["name"].Value), dishName, StringComparison.Ordinal)) continue;
                _grid.CurrentCell = row.Cells["pick"];
                DataGridViewCell cell = _grid.CurrentCell;
                if (!_grid.IsCurrentCellInEditMode && !_grid.BeginEdit(true)) return false;
                if (!_grid.IsCurrentCellInEditMode) return false;
                // Toggled through the editing value, as a click does; a Value set while editing is
                // put back by EndEdit under Mono.
                ((IDataGridViewEditingCell)cell).EditingCellFormattedValue = !Convert.ToBoolean(cell.Value ?? false);
                // Marking the cell dirty lets CommitEdit push the new value, which raises
                // CellValueChanged and reaches KeepPick.
                _grid.NotifyCurrentCellDirty(true);
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                _grid.EndEdit();
                UpdateHint();
                return true;
            }
            return false;
        }

        internal bool PrintForTest { get { return _print; } }

        /// <summary>
        /// Stores the print choice without the empty check's error or closing the dialog.
        /// </summary>
        internal void ChooseForTest(bool print)
        {
            Commit(print);
        }
    }
}
