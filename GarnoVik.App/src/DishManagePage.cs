/*
 * Lists menu dishes from the server, filtered by category and keyword, and lets the user add or
 * edit dishes, add categories, and bind option groups to several ticked dishes at once. OnShowPage
 * rebuilds the category combo while _busy is set, so the combo's change handler stays quiet, and
 * then loads the dishes once. RenderRows fills the grid and stores each row's JSON in its Tag.
 * EditCurrent and SelectedIds read that Tag back. BatchBind fetches the groups, lets BindDialog
 * collect the group ids, and posts them with the ticked dish ids. CategoryDialog collects a new
 * category name, and ExpireChoices formats a date.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 菜品管理:按分类/关键字查菜品,新增/编辑菜品和分类。
    /// 批量设置:在列表里勾选多道菜,把选中的做法/口味组一次绑过去。
    /// </summary>
    public sealed class DishManagePage : PageBase
    {
        /// <summary>
        /// Assigned in BuildBar rather than in a field initializer, so it cannot be readonly.
        /// </summary>
        private Panel _bar;
        /// <summary>
        /// Holds CatItem entries; the first entry has Id 0 and stands for all categories, and
        /// LoadDishes leaves the category filter off for it.
        /// </summary>
        private readonly ComboBox _cat = PageKit.Combo(112, 13, 140);
        private readonly TextBox _kw = PageKit.Box(260, 13, 150, "");
        private readonly DataGridView _grid;
        private readonly Label _stat = new Label();
        /// <summary>
        /// Replaced only when the category request succeeds; a failed or throwing request leaves
        /// the previous array in place.
        /// </summary>
        private JArray _cats = new JArray();
        /// <summary>
        /// True while the category combo is being rebuilt, so its SelectedIndexChanged handler does
        /// not start a dish load for every intermediate selection; callers load the dishes once
        /// after clearing it.
        /// </summary>
        private bool _busy;

        public DishManagePage(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            _grid = PageKit.Grid(new[] { 34, 160, 84, 92, 74, 78, 56, 118, 56, 62 },
                new[] { "选", "菜品", "编码", "分类", "售价", "会员价", "规格", "做法 / 口味", "杯贴", "状态" });
            // The tick-box column replaces the first text column at index 0, so RenderRows and
            // SelectedIds can keep using cell indexes 0 to 9.
            _grid.Columns.RemoveAt(0);
            _grid.Columns.Insert(0, new DataGridViewCheckBoxColumn { Name = "pick", HeaderText = "选", FillWeight = 34 });
            PageKit.Right(_grid, 4, 5, 6);
            _grid.ReadOnly = false; // ReadOnly 在列上设;只放行勾选列
            // The grid as a whole is editable, but only column 0 is; every data column is set
            // read-only here.
            foreach (DataGridViewColumn c in _grid.Columns) c.ReadOnly = c.Index != 0;
            // Commits a tick as soon as it is clicked instead of when the cell loses focus, so
            // SelectedIds sees it even if the batch button is pressed straight after ticking.
            _grid.CurrentCellDirtyStateChanged += delegate { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // A header double-click arrives with RowIndex -1 and is ignored.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) EditCurrent(); };
            BuildBar();
            Controls.Add(_grid);
            Controls.Add(_bar);
        }

        private void BuildBar()
        {
            _bar = PageKit.Bar(56);
            var title = new Label { Text = "菜品管理", AutoSize = false, Location = new Point(16.Dpi(), 14.Dpi()), Size = new Size(92.Dpi(), 26.Dpi()), Font = UiKit.F(12, FontStyle.Bold), ForeColor = UiKit.TextMain };
            _cat.Location = new Point(112.Dpi(), 13.Dpi());
            // Skipped while _busy is set, because LoadCategories changes the selection during a
            // rebuild.
            _cat.SelectedIndexChanged += delegate { if (!_busy) LoadDishes(); };
            _kw.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) LoadDishes(); };
            var search = UiKit.PrimaryButton("查询", 64.Dpi(), 30.Dpi()); search.Location = new Point(418.Dpi(), 13.Dpi()); search.Click += delegate { LoadDishes(); };
            // Dish id 0 opens the editor for a new dish, and LoadDishes is handed over as the
            // callback.
            var create = UiKit.PrimaryButton("新增菜品", 96.Dpi(), 30.Dpi()); create.Location = new Point(490.Dpi(), 13.Dpi()); create.Click += delegate { DishEditDialog.ShowEdit(this, _api, 0, LoadDishes); };
            var newCat = UiKit.Button("新增分类", 84.Dpi(), 30.Dpi()); newCat.Location = new Point(592.Dpi(), 13.Dpi()); newCat.Click += delegate { NewCategory(); };
            var edit = UiKit.Button("编辑", 56.Dpi(), 30.Dpi()); edit.Location = new Point(682.Dpi(), 13.Dpi()); edit.Click += delegate { EditCurrent(); };
            var bind = UiKit.Button("批量设置做法/口味", 140.Dpi(), 30.Dpi()); bind.Location = new Point(744.Dpi(), 13.Dpi()); bind.Click += delegate { BatchBind(); };
            // Refresh goes through OnShowPage, so categories are reloaded as well as dishes.
            var refresh = UiKit.Button("刷新", 56.Dpi(), 30.Dpi()); refresh.Location = new Point(890.Dpi(), 13.Dpi()); refresh.Click += delegate { OnShowPage(); };
            _stat.AutoSize = false;
            _stat.Location = new Point(954.Dpi(), 18.Dpi());
            _stat.Size = new Size(420.Dpi(), 22.Dpi());
            _stat.Font = UiKit.F(9);
            _stat.ForeColor = UiKit.TextSub;
            _bar.Controls.Add(title);
            _bar.Controls.Add(_cat);
            _bar.Controls.Add(_kw);
            _bar.Controls.Add(search);
            _bar.Controls.Add(create);
            _bar.Controls.Add(newCat);
            _bar.Controls.Add(edit);
            _bar.Controls.Add(bind);
            _bar.Controls.Add(refresh);
            _bar.Controls.Add(_stat);
        }

        public override void OnShowPage()
        {
            _busy = true;
            try { LoadCategories(); } finally { _busy = false; }
            LoadDishes();
        }

        /// <summary>
        /// On a non-Ok response it returns without touching the combo; on an exception it shows the
        /// error and also leaves the combo as it was.
        /// </summary>
        private void LoadCategories()
        {
            try
            {
                var r = _api.Get("/api/menu/categories?all=1");
                if (!r.Ok) return;
                _cats = r.Data as JArray ?? new JArray();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return; }

            // Read before Items.Clear, which drops the selection; the previous category is then
            // found again by Id.
            long pick = _cat.SelectedItem is CatItem c ? c.Id : 0;
            _cat.Items.Clear();
            _cat.Items.Add(new CatItem { Id = 0, Name = "全部分类" });
            foreach (JToken row in _cats) _cat.Items.Add(new CatItem { Id = PageKit.Lng(row["id"]), Name = PageKit.Str(row, "name") });
            int hit = 0;
            // If the old Id is gone, for example category 7 was selected and the new list has no
            // 7, hit stays 0 and the selection falls back to all categories.
            for (int i = 0; i < _cat.Items.Count; i++) if (((CatItem)_cat.Items[i]).Id == pick) hit = i;
            // This fires SelectedIndexChanged, which is why callers wrap this method in _busy.
            _cat.SelectedIndex = hit;
        }

        private void LoadDishes()
        {
            // Disabled dishes are always requested, so sold-out and disabled rows both appear and
            // are tinted by RenderRows.
            string url = "/api/menu/dishes?includeDisabled=1";
            if (_cat.SelectedItem is CatItem c && c.Id > 0) url += "&categoryId=" + c.Id;
            string kw = _kw.Text.Trim();
            // The keyword is escaped before it goes into the query; for example, "beef soup" is
            // sent as &kw=beef%20soup.
            if (kw.Length > 0) url += "&kw=" + Uri.EscapeDataString(kw);
            try
            {
                var r = _api.Get(url);
                // When the check fails, the grid keeps the rows it showed before.
                if (!Check(r)) return;
                var rows = r.Data as JArray ?? new JArray();
                RenderRows(rows);
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Rebuilds every row from the JSON and counts how many dishes have at least one option
        /// group for the status line.
        /// </summary>
        private void RenderRows(JArray rows)
        {
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            int bound = 0;
            int n = 0;
            foreach (JToken row in rows)
            {
                n++;
                int groups = PageKit.Int(row["option_group_count"]);
                int specs = PageKit.Int(row["spec_count"]);
                if (groups > 0) bound++;
                string optionNames = PageKit.Str(row, "option_group_names");
                // A dish with no option group names is shown with the direct-add text instead of a
                // blank cell.
                if (optionNames.Length == 0) optionNames = "直接加购";
                bool sold = PageKit.Flag(row, "sold_out");
                bool off = PageKit.Flag(row, "disabled");
                // Order decides the label: sold out beats disabled, which beats combo; a row that
                // is both sold out and disabled shows the sold-out label.
                string status = sold ? "已沽清" : off ? "已停用" : PageKit.Flag(row, "is_combo") ? "套餐" : "在售";
                // print_label 缺省或为 null 时按出处理
                JToken pl = row["print_label"];
                // Only an explicit 0 turns label printing off; for example, 2 still counts as
                // printing.
                bool printLabel = pl == null || pl.Type == JTokenType.Null || PageKit.Int(pl) != 0;
                // Rows.Add() returns the index of the new row, which is used to fetch the row
                // itself.
                var r = _grid.Rows[_grid.Rows.Add()];
                // Starts unticked with a real false rather than null.
                r.Cells[0].Value = false;
                r.Cells[1].Value = PageKit.Str(row, "name");
                r.Cells[2].Value = PageKit.Str(row, "code");
                r.Cells[3].Value = PageKit.Str(row, "category_name");
                r.Cells[4].Value = PageKit.Money(PageKit.Num(row["price"]));
                r.Cells[5].Value = PageKit.Money(PageKit.Num(row["member_price"]));
                r.Cells[6].Value = specs > 0 ? specs + " 个" : "—";
                r.Cells[7].Value = optionNames;
                r.Cells[8].Value = printLabel ? "出" : "不出";
                r.Cells[9].Value = status;
                if (!printLabel) r.Cells[8].Style.ForeColor = UiKit.TextSub;
                // The raw JSON kept here is what EditCurrent and SelectedIds use to get the dish
                // id.
                r.Tag = row;
                // Sold-out rows get the danger tint; disabled rows get the hint tint only when not
                // sold out.
                if (sold) PageKit.Tint(r, UiKit.Danger);
                else if (off) PageKit.Tint(r, UiKit.TextHint);
            }
            _grid.ResumeLayout();
            // rows.Count equals n here, because every element is rendered.
            _stat.Text = "共 " + rows.Count + " 道　配了做法/口味 " + bound + "　双击行可编辑，勾左侧一列可批量设置";
        }

        /// <summary>测试入口:把给定的行经渲染路径灌进网格</summary>
        internal void RenderRowsForTest(JArray rows) { RenderRows(rows ?? new JArray()); }

        /// <summary>
        /// Works on the focused row, not on the ticked rows, so ticks do not affect which dish is
        /// edited.
        /// </summary>
        private void EditCurrent()
        {
            var r = _grid.CurrentRow;
            var row = r == null ? null : r.Tag as JToken;
            // Covers both no current row and a row without JSON in its Tag.
            if (row == null) { UiKit.Info(this, "先选中一行菜品", "提示"); return; }
            DishEditDialog.ShowEdit(this, _api, PageKit.Lng(row["id"]), LoadDishes);
        }

        private List<long> SelectedIds()
        {
            var ids = new List<long>();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                // Rows without JSON in their Tag have no dish id and are skipped.
                if (!(r.Tag is JToken)) continue;
                // A null cell value counts as unticked.
                if (Convert.ToBoolean(r.Cells[0].Value ?? false)) ids.Add(PageKit.Lng(((JToken)r.Tag)["id"]));
            }
            return ids;
        }

        /// <summary>
        /// 批量绑:勾几道菜、挑一组做法/口味,绑在这几道菜上。勾选的菜决定 menu/option-bind 的写入范围。
        /// </summary>
        private void BatchBind()
        {
            var ids = SelectedIds();
            // Nothing is fetched until at least one dish is ticked.
            if (ids.Count == 0)
            {
                UiKit.Info(this, "先在左边「选」这一列勾上要设置的菜品（可多选）。\n只有一道菜就直接双击它进去勾。", "批量设置");
                return;
            }
            JArray groups;
            try
            {
                var r = _api.Get("/api/menu/option-groups");
                if (!Check(r)) return;
                groups = r.Data as JArray ?? new JArray();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return; }

            // The dialog gets the ids as well, so it can show how many ticked dishes each group
            // already covers.
            using (var dlg = new BindDialog(groups, ids, _api))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // bind is true, so the server adds the groups to these dishes.
                var body = new JObject { ["groupIds"] = dlg.GroupIds, ["dishIds"] = new JArray(ToObjects(ids)), ["bind"] = true };
                try
                {
                    var r = _api.Post("/api/menu/option-bind", body);
                    if (!Check(r)) return;
                    // The count shown comes from the server's changed field, not from ids.Count.
                    UiKit.Info(this, "已给 " + PageKit.Int(r.Data["changed"]) + " 道菜加上这组做法 / 口味，回点菜页就是新的选项。", "提示");
                    LoadDishes();
                }
                catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
            }
        }

        /// <summary>
        /// Boxes each id so the JArray constructor takes them as separate elements.
        /// </summary>
        private static object[] ToObjects(List<long> ids)
        {
            var o = new object[ids.Count];
            for (int i = 0; i < ids.Count; i++) o[i] = ids[i];
            return o;
        }

        /// <summary>
        /// The new category is sent with id 0 and sortNo 0.
        /// </summary>
        private void NewCategory()
        {
            using (var dlg = new CategoryDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var body = new JObject { ["id"] = 0, ["name"] = dlg.CatName, ["sortNo"] = 0 };
                try
                {
                    var r = _api.Post("/api/menu/category", body);
                    if (!Check(r)) return;
                    UiKit.Info(this, "分类「" + dlg.CatName + "」已建好，新增菜品时就能选到它。", "提示");
                    // The reload keeps the current combo selection by Id, then refreshes the
                    // dishes once.
                    _busy = true;
                    try { LoadCategories(); } finally { _busy = false; }
                    LoadDishes();
                }
                catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
            }
        }

        /// <summary>
        /// ToString supplies the text shown in the combo.
        /// </summary>
        private sealed class CatItem
        {
            public long Id;
            public string Name;
            public override string ToString() { return Name; }
        }
    }

    /// <summary>一次性把"这几道菜"勾到一组做法/口味上。groups 来自 menu/option-groups</summary>
    internal sealed class BindDialog : BrandForm
    {
        private readonly CheckedListBox _list = new CheckedListBox();
        /// <summary>
        /// A copy, so later changes to the caller's list do not change the counts shown here.
        /// </summary>
        private readonly List<long> _dishIds;
        /// <summary>
        /// NewGroup can append to this, so it must stay a mutable array owned by the dialog.
        /// </summary>
        private readonly JArray _groups;
        /// <summary>
        /// May be null; NewGroup then does nothing.
        /// </summary>
        private readonly ApiClient _api;
        private readonly Button _newGroup;

        public BindDialog(JArray groups, IList<long> dishIds, ApiClient api = null)
        {
            _dishIds = dishIds == null ? new List<long>() : new List<long>(dishIds);
            _groups = groups ?? new JArray();
            _api = api;
            Text = "批量设置做法 / 口味 · 已选 " + _dishIds.Count + " 道菜";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(500.Dpi(), 470.Dpi());

            var hint = new Label { Text = "勾上要给这 " + _dishIds.Count + " 道菜加上的组（可多选）：", AutoSize = true, Location = new Point(16.Dpi(), 14.Dpi()), ForeColor = UiKit.TextMain };
            _newGroup = UiKit.PrimaryButton("＋ 新建一组", 110.Dpi(), 30.Dpi());
            _newGroup.Location = new Point(372.Dpi(), 10.Dpi());
            _newGroup.Click += delegate { NewGroup(); };
            _list.Location = new Point(16.Dpi(), 50.Dpi());
            _list.Size = new Size(466.Dpi(), 282.Dpi());
            _list.BorderStyle = BorderStyle.None;
            _list.CheckOnClick = true;
            _list.Font = UiKit.F(10);
            FillList();
            var desc = new Label { Text = "确定后，勾上的组会加到这几道菜上；要从菜上摘掉，去「做法口味」页点「从勾选的菜摘掉」。", AutoSize = true, MaximumSize = new Size(466.Dpi(), 0), Location = new Point(16.Dpi(), 340.Dpi()), ForeColor = UiKit.TextSub };
            var ok = UiKit.PrimaryButton("确定", 96.Dpi(), 34.Dpi());
            ok.Location = new Point(266.Dpi(), 410.Dpi());
            ok.Click += delegate
                {
                    // OK is refused until at least one list entry is ticked; GroupIds is read
                    // again by the caller after the dialog closes.
                    if (GroupIds.Count == 0) { UiKit.Error(this, "先勾上要加的做法 / 口味组（列表里没有就点右上「新建一组」当场建）", "错误"); return; }
                    DialogResult = DialogResult.OK; Close();
                };
            var cancel = UiKit.Button("取消", 96.Dpi(), 34.Dpi());
            cancel.Location = new Point(374.Dpi(), 410.Dpi());
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(hint);
            Controls.Add(_newGroup);
            Controls.Add(_list);
            Controls.Add(desc);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            // A failure while applying the dark title bar is swallowed, so the dialog still opens.
            Load += delegate { try { UiKit.DarkTitleBar(this); } catch (Exception) { } };
        }

        /// <summary>
        /// Each line shows the group name, its item count, the item names joined by " / ", and how
        /// many ticked dishes already have it; for example, a group with items A and B on 2 of 3
        /// ticked dishes ends in 2/3.
        /// </summary>
        private void FillList()
        {
            _list.Items.Clear();
            foreach (JToken g in _groups)
            {
                var items = g["items"] as JArray ?? new JArray();
                var names = new List<string>();
                foreach (JToken it in items) names.Add((string)it["name"] ?? "");
                int bound = CountBound(g);
                string text = PageKit.Str(g, "name") + "（" + items.Count + " 个选项）" + (names.Count > 0 ? "　" + string.Join(" / ", names.ToArray()) : "") + "　·　" + (bound > 0 ? "已设置 " + bound + "/" + _dishIds.Count : "还没设置");
                _list.Items.Add(new Item(PageKit.Lng(g["id"]), text));
            }
            // A placeholder entry with Id 0 is shown when there are no groups.
            if (_list.Items.Count == 0) _list.Items.Add(new Item(0, "还没有任何组——点右上「新建一组」，建好会自动勾上"));
        }

        /// <summary>不离开这张表:建一组,建好自动勾上,再点确定就一步到位</summary>
        private void NewGroup()
        {
            if (_api == null) return;
            // A null body means the editor was cancelled; the sort number is taken from the groups
            // already known here.
            var body = OptionGroupEditForm.Show(this, null, OptionPick.NextSortNo(_groups));
            if (body == null) return;
            string name = PageKit.Str(body, "name");
            try
            {
                var r = _api.Post("/api/menu/option-group", body);
                // Shows the server's message, or a fixed message when the server's message is
                // empty.
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "建组失败", "错误"); return; }
                long id = r.Data == null ? 0 : PageKit.Lng(r.Data["id"]);
                // Without a positive id the new group could not be matched in the list, so it is
                // not added.
                if (id <= 0) { UiKit.Error(this, "建组没回传 id，没法自动勾上；去「做法口味」页看一下", "错误"); return; }
                // 挂到本地列表上,以便刷新后能勾上这组
                body["id"] = id;
                // An empty dishIds makes CountBound show the new group as not yet set on any dish.
                body["dishIds"] = new JArray();
                _groups.Add(body);
                var keep = new List<long>();
                // FillList clears the ticks, so the ticked Ids are saved first and ticked again
                // afterwards.
                foreach (object o in _list.CheckedItems) keep.Add(((Item)o).Id);
                FillList();
                for (int i = 0; i < _list.Items.Count; i++) if (keep.Contains(((Item)_list.Items[i]).Id)) _list.SetItemChecked(i, true);
                // Finally ticks the new group, so pressing OK binds it straight away.
                for (int i = 0; i < _list.Items.Count; i++) if (((Item)_list.Items[i]).Id == id) { _list.SetItemChecked(i, true); break; }
                UiKit.Info(this, "「" + name + "」建好了，已勾上；点「确定」就挂到这几道菜。", "提示");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>这组已绑在几道待绑菜上</summary>
        private int CountBound(JToken group)
        {
            // Returns 0 when the group has no dishIds array or no dishes are ticked. For example,
            // dishIds [1,2,5] with ticked dishes [2,5,9] gives 2.
            var ids = group["dishIds"] as JArray;
            if (ids == null || _dishIds.Count == 0) return 0;
            int n = 0;
            foreach (JToken d in ids) if (_dishIds.Contains(PageKit.Lng(d))) n++;
            return n;
        }

        /// <summary>
        /// Builds a new array on each read from the ticked entries, in list order.
        /// </summary>
        public JArray GroupIds
        {
            get
            {
                var arr = new JArray();
                foreach (object o in _list.CheckedItems) arr.Add(((Item)o).Id);
                return arr;
            }
        }

        internal string[] ItemTextsForTest()
        {
            var arr = new string[_list.Items.Count];
            for (int i = 0; i < _list.Items.Count; i++) arr[i] = _list.Items[i].ToString();
            return arr;
        }

        private sealed class Item
        {
            public readonly long Id;
            private readonly string _text;
            public Item(long id, string text) { Id = id; _text = text; }
            public override string ToString() { return _text; }
        }
    }

    /// <summary>新建分类:只收名称</summary>
    internal sealed class CategoryDialog : BrandForm
    {
        private readonly TextBox _name = UiKit.Input(240.Dpi(), "");

        public CategoryDialog()
        {
            Text = "新增分类";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(400.Dpi(), 150.Dpi());
            var label = new Label { Text = "分类名称", AutoSize = false, Location = new Point(18.Dpi(), 22.Dpi()), Size = new Size(80.Dpi(), 22.Dpi()), ForeColor = UiKit.TextSub };
            _name.Location = new Point(100.Dpi(), 18.Dpi());
            var ok = UiKit.PrimaryButton("确定", 90.Dpi(), 34.Dpi());
            ok.Location = new Point(186.Dpi(), 88.Dpi());
            // The trimmed name must not be empty, so a name of only spaces is rejected.
            ok.Click += delegate { if (_name.Text.Trim().Length == 0) { UiKit.Error(this, "请填写分类名称", "错误"); return; } DialogResult = DialogResult.OK; Close(); };
            var cancel = UiKit.Button("取消", 90.Dpi(), 34.Dpi());
            cancel.Location = new Point(288.Dpi(), 88.Dpi());
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(label);
            Controls.Add(_name);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Trimmed, so it matches the text that passed the check on OK.
        /// </summary>
        public string CatName { get { return _name.Text.Trim(); } }
    }

    /// <summary>到期日期取值(纯函数)</summary>
    internal static class ExpireChoices
    {
        /// <summary>
        /// Drops the time part and uses the invariant culture, so the digits and calendar do not
        /// follow the machine's culture.
        /// </summary>
        internal static string Today(DateTime today) { return today.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
    }
}
