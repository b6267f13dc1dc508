/*
 * Edits one menu dish in a modal four-tab dialog, then saves it as a single POST followed by
 * option-group bind and unbind calls. ShowEdit fetches option groups, categories, all dishes, the
 * dish detail, its bound group ids and the material list, and passes them to the constructor. The
 * constructor builds the tabs and lays them out. Load fills categories before the form, because
 * FillForm selects a category by matching the items FillCats added. Checked group ids live in
 * _want, which is seeded from the old bound ids, changed by the list's ItemCheck, and compared
 * with the old ids in BindGroups. The recipe grid, AddMaterial and in-place material creation all
 * read and extend the shared _materials list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;
using GarnoVik.Core.Domain;

namespace GarnoVik.App
{
    /// <summary>菜品编辑（做法口味从「选项库」里勾绑）。</summary>
    internal sealed class DishEditDialog : BrandForm
    {
        /// <summary>
        /// Used for the material, option-group, dish and bind POSTs; the methods that post return
        /// early when it is null.
        /// </summary>
        private readonly ApiClient _api;
        /// <summary>
        /// Dish id sent back in the body; a value of 0 or less makes the title read as a new dish
        /// and is used as the fallback id after saving.
        /// </summary>
        private readonly long _id;
        /// <summary>
        /// Option groups shown on the option tab; NewOptionGroup appends to this local copy, so new
        /// groups appear without a reload.
        /// </summary>
        private JArray _groups = new JArray();
        private JArray _allDishes = new JArray();
        /// <summary>
        /// Group ids bound before editing; BindGroups compares _want against this to work out what
        /// to bind and unbind.
        /// </summary>
        private readonly JArray _oldGroupIds;
        /// <summary>
        /// Called once after a successful save, before the dialog closes, so the caller can
        /// refresh.
        /// </summary>
        private readonly Action _saved;

        private readonly TextBox _name = UiKit.Input(UiKit.Dpi(400));
        private readonly ComboBox _cat = new ComboBox();
        private readonly TextBox _unit = UiKit.Input(UiKit.Dpi(80), "份");
        private readonly TextBox _price = UiKit.Input(UiKit.Dpi(100), "0");
        private readonly TextBox _memberPrice = UiKit.Input(UiKit.Dpi(100), "0");
        /// <summary>
        /// Sort number, cost price and code are not editable here; FillForm captures them and
        /// BuildBody sends them back unchanged.
        /// </summary>
        private int _origSortNo;
        private double _origCostPrice;
        private string _origCode = "";
        private readonly TextBox _desc = UiKit.Input(UiKit.Dpi(640));
        private readonly CheckBox _disabled = new CheckBox { Text = "停用（长期不卖）" };
        /// <summary>
        /// Spec grid columns are name, extra price and a default checkbox, read by index 0, 1 and 2
        /// in BuildBody.
        /// </summary>
        private readonly DataGridView _specGrid;
        private readonly CheckBox _isCombo = new CheckBox { Text = "这是套餐（按组合价卖，下单按明细拆到后厨）" };
        private readonly CheckedListBox _groupList = new CheckedListBox();
        private readonly TextBox _groupSearch = UiKit.Input(UiKit.Dpi(200));
        private readonly Button _groupNew;
        /// <summary>
        /// Ids of checked option groups; it outlives list filtering, so groups hidden by a search
        /// keep their checked state.
        /// </summary>
        private readonly HashSet<long> _want = new HashSet<long>();
        /// <summary>
        /// Combo grid columns are group, pick count, dish and quantity; each row's Tag holds a
        /// ComboPick with the dish id.
        /// </summary>
        private readonly DataGridView _comboGrid;
        private readonly ComboBox _comboDish = new ComboBox();
        private readonly TextBox _comboQty = UiKit.Input(UiKit.Dpi(60), "1");
        private readonly Label _hint = new Label();

        // 库存/配方
        private readonly ComboBox _stockMode = new ComboBox();
        private readonly TextBox _stockQty = UiKit.Input(UiKit.Dpi(100), "0");
        private readonly TextBox _warnQty = UiKit.Input(UiKit.Dpi(100), "0");
        /// <summary>
        /// Recipe grid: material combo in column 0, per-portion quantity in column 1, read-only
        /// stock text in column 2; a row's Tag holds the material id once it is resolved.
        /// </summary>
        private DataGridView _bomGrid;
        /// <summary>
        /// Material list shared by the recipe grid's dropdown, name-to-id lookup and stock text;
        /// entries use the keys id, name, unit and stock_qty.
        /// </summary>
        private readonly JArray _materials;
        /// <summary>
        /// The new-material, add-row and delete buttons, positioned by RelayoutStock only when all
        /// three exist.
        /// </summary>
        private Control[] _stockActions = new Control[0];

        private readonly TabControl _tabs;
        private readonly TabPage _basicPage;
        private readonly TabPage _optionPage;
        private readonly TabPage _stockPage;
        /// <summary>
        /// Set while FillForm loads saved recipe rows, so BomGridCellValueChanged does not treat
        /// them as newly typed materials.
        /// </summary>
        private bool _bomLoading;
        private Control[] _specActions = new Control[0];

        /// <summary>
        /// Original dish detail (null for a new dish), kept so BuildBody can return fields this
        /// dialog does not edit.
        /// </summary>
        private readonly JObject _detail;

        /// <summary>
        /// The constructor only builds and lays out controls; the data is filled into them in the
        /// Load handler.
        /// </summary>
        internal DishEditDialog(ApiClient api, long id, JArray groups, JArray cats, JArray allDishes,
            JObject detail, JArray oldGroupIds, Action saved, JArray materials = null)
        {
            _api = api;
            _id = id;
            _groups = groups ?? new JArray();
            _allDishes = allDishes ?? new JArray();
            _detail = detail;
            _oldGroupIds = oldGroupIds ?? new JArray();
            _saved = saved;
            _materials = materials ?? new JArray();
            // Seeds _want from the existing bindings; ids that do not parse above 0 are dropped.
            foreach (JToken t in _oldGroupIds)
            {
                long gid = PageKit.Lng(t);
                if (gid > 0) _want.Add(gid);
            }
            Text = id > 0 ? "编辑菜品" : "新增菜品";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(760), UiKit.Dpi(650));

            _groupNew = UiKit.PrimaryButton("＋ 新建做法/口味", UiKit.Dpi(170), UiKit.Dpi(32), null);
            _groupNew.Click += (s, e) => NewOptionGroup();
            // PageKit.Grid makes plain columns, so the third column is replaced by a checkbox
            // column; the default flag is then a bool, matching the false used by the add-row
            // button.
            _specGrid = PageKit.Grid(new[] { 55, 25, 20 }, "规格名称", "加价", "默认");
            _specGrid.Dock = DockStyle.None;
            _specGrid.AutoSize = false;
            _specGrid.ReadOnly = false;
            _specGrid.Columns.RemoveAt(2);
            _specGrid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "specDefault",
                HeaderText = "默认",
                FillWeight = 20
            });
            _comboGrid = PageKit.Grid(new[] { 26, 12, 48, 14 }, "分组", "每组必选", "菜品", "数量");
            _comboGrid.Dock = DockStyle.None;
            _comboGrid.AutoSize = false;
            _comboGrid.ReadOnly = false;

            TabControl tabs = new TabControl
            {
                Location = new Point(0, 0),
                Size = new Size(UiKit.Dpi(760), UiKit.Dpi(560))
            };
            _tabs = tabs;
            UiKit.StyleTabs(tabs, false);
            TabPage basic = new TabPage("基本资料 / 规格");
            TabPage option = new TabPage("做法 / 口味");
            TabPage combo = new TabPage("套餐");
            TabPage stock = new TabPage("库存 / 配方");
            _basicPage = basic;
            _optionPage = option;
            _stockPage = stock;
            tabs.TabPages.Add(basic);
            tabs.TabPages.Add(option);
            tabs.TabPages.Add(combo);
            tabs.TabPages.Add(stock);
            // Every page is resized to the tab client area and relaid out, because the grids fill
            // the space left below fixed-position fields.
            tabs.Resize += (s, e) =>
            {
                int w = tabs.ClientSize.Width;
                int h = tabs.ClientSize.Height;
                basic.Size = new Size(w, h);
                option.Size = new Size(w, h);
                combo.Size = new Size(w, h);
                stock.Size = new Size(w, h);
                RelayoutBasic(basic, w, h);
                RelayoutOption(option, w, h);
                RelayoutStock(w, h);
            };
            Controls.Add(tabs);
            BuildBasic(basic);
            BuildOption(option);
            BuildCombo(combo, allDishes);
            BuildStock(stock);
            // 先按当前尺寸摆一次
            int tcw = tabs.ClientSize.Width, tch = tabs.ClientSize.Height;
            basic.Size = new Size(tcw, tch);
            option.Size = new Size(tcw, tch);
            combo.Size = new Size(tcw, tch);
            stock.Size = new Size(tcw, tch);
            RelayoutBasic(basic, tcw, tch);
            RelayoutOption(option, tcw, tch);
            RelayoutStock(tcw, tch);

            // Save and Cancel sit below the 560-logical-pixel tab control at fixed positions.
            var ok = UiKit.PrimaryButton("保存", UiKit.Dpi(110), UiKit.Dpi(36), null);
            ok.Location = new Point(UiKit.Dpi(520), UiKit.Dpi(578));
            ok.Click += (s, e) => Save();
            var no = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(36), null);
            no.Location = new Point(UiKit.Dpi(640), UiKit.Dpi(578));
            // The Cancel result closes the modal dialog without calling Save.
            no.DialogResult = DialogResult.Cancel;
            Controls.Add(ok);
            Controls.Add(no);
            AcceptButton = ok;
            CancelButton = no;

            // Fill order matters: FillCats must run before FillForm, which selects the category by
            // id among its items, and FillGroups must run after _want is seeded.
            Load += (s, e) =>
            {
                // Any failure to darken the title bar is swallowed, so it never stops the form
                // from loading.
                try { UiKit.DarkTitleBar(this); } catch { }
                FillCats(cats);
                FillForm(detail);
                FillGroups();
                FillCombo(detail, allDishes);
                tabs.SelectedIndex = 0;
                // Lays out again after the form is loaded, when the tab client size is final.
                RelayoutBasic(basic, tabs.ClientSize.Width, tabs.ClientSize.Height);
                RelayoutOption(option, tabs.ClientSize.Width, tabs.ClientSize.Height);
                RelayoutStock(tabs.ClientSize.Width, tabs.ClientSize.Height);
            };
        }

        // ---------- 测试入口：按逻辑尺寸摆各页 ----------

        internal void LayoutForTest(int logicalW, int logicalH)
        {
            // Logical sizes are turned into device pixels with Dpi, so a test gets the same layout
            // arithmetic the Resize handler uses.
            int w = UiKit.Dpi(logicalW), h = UiKit.Dpi(logicalH);
            foreach (TabPage p in _tabs.TabPages) p.Size = new Size(w, h);
            RelayoutBasic(_basicPage, w, h);
            RelayoutOption(_optionPage, w, h);
            RelayoutStock(w, h);
        }

        /// <summary>
        /// Every GET runs before the dialog is created; an ApiClientException from any of them
        /// shows a message and no dialog opens.
        /// </summary>
        internal static void ShowEdit(IWin32Window owner, ApiClient api, long id, Action saved)
        {
            try
            {
                JArray groups = api.Get("/api/menu/option-groups").Data as JArray ?? new JArray();
                JArray cats = api.Get("/api/menu/categories?all=1").Data as JArray ?? new JArray();
                JArray allDishes = api.Get("/api/menu/dishes?includeDisabled=1").Data as JArray ?? new JArray();
                JObject detail = null;
                JArray oldGroupIds = new JArray();
                // For a new dish, detail stays null and the old-group list stays empty, so
                // FillForm and FillCombo leave their defaults.
                if (id > 0)
                {
                    detail = api.Get("/api/menu/dish?id=" + id).Data as JObject;
                    JObject g = api.Get("/api/menu/dish-option-groups?dishId=" + id).Data as JObject;
                    // The binding response is an object whose groupIds array holds the ids; a
                    // missing array counts as no bindings.
                    if (g != null) oldGroupIds = g["groupIds"] as JArray ?? new JArray();
                }
                JArray materials = api.Get("/api/stock/materials").Data as JArray ?? new JArray();
                using (DishEditDialog dlg = new DishEditDialog(api, id, groups, cats, allDishes,
                    detail, oldGroupIds, saved, materials))
                    dlg.ShowDialog(owner);
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(owner, ex.Message);
            }
        }

        // ---------- 基本资料 / 规格 ----------

        private void BuildBasic(TabPage page)
        {
            // Caption and field coordinates are in logical pixels and are scaled through Dpi by
            // Cap, Hint and the Location assignments.
            page.BackColor = UiKit.Bg;
            _cat.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(_cat);
            _disabled.AutoSize = true;
            UiKit.StyleCheck(_disabled);

            page.Controls.Add(Cap("菜品名称", 16, 20));
            _name.Location = new Point(UiKit.Dpi(96), UiKit.Dpi(16));
            page.Controls.Add(_name);
            page.Controls.Add(Cap("分类", 16, 60));
            _cat.Location = new Point(UiKit.Dpi(96), UiKit.Dpi(56));
            _cat.Width = UiKit.Dpi(180);
            page.Controls.Add(_cat);
            page.Controls.Add(Cap("单位", 292, 60));
            _unit.Location = new Point(UiKit.Dpi(348), UiKit.Dpi(56));
            page.Controls.Add(_unit);
            page.Controls.Add(Cap("售价", 16, 100));
            _price.Location = new Point(UiKit.Dpi(96), UiKit.Dpi(96));
            page.Controls.Add(_price);
            page.Controls.Add(Cap("会员价", 204, 100));
            _memberPrice.Location = new Point(UiKit.Dpi(276), UiKit.Dpi(96));
            page.Controls.Add(_memberPrice);
            _disabled.Location = new Point(UiKit.Dpi(88), UiKit.Dpi(138));
            page.Controls.Add(_disabled);
            page.Controls.Add(Hint("当天卖完了，去「点菜收银」改沽清剩余数", 268, 140));
            page.Controls.Add(Cap("简介", 16, 179));
            _desc.Location = new Point(UiKit.Dpi(96), UiKit.Dpi(176));
            page.Controls.Add(_desc);

            page.Controls.Add(Hint("规格：大杯 +3、中杯 0（默认）、小杯 -2 这种；做法/口味在右侧页签勾选", 16, 232));
            var addSpec = UiKit.Button("加一行", UiKit.Dpi(90), UiKit.Dpi(28));
            // A new spec row starts with an empty name, 0 extra price and not default; rows left
            // with an empty name are skipped by BuildBody.
            addSpec.Click += (s, e) => _specGrid.Rows.Add("", "0", false);
            var delSpec = UiKit.Button("删选中", UiKit.Dpi(90), UiKit.Dpi(28));
            delSpec.Click += (s, e) =>
            {
                if (_specGrid.CurrentRow != null && !_specGrid.CurrentRow.IsNewRow)
                    _specGrid.Rows.Remove(_specGrid.CurrentRow);
            };
            // User-added rows are turned off, so spec rows come only from the add button and
            // FillForm.
            _specGrid.AllowUserToAddRows = false;
            page.Controls.Add(_specGrid);
            _specActions = new Control[] { addSpec, delSpec };
            page.Controls.Add(addSpec);
            page.Controls.Add(delSpec);
        }

        /// <summary>按页面实际尺寸摆规格区 —— 摆在 page.Size 变化的时候，不能假定一个硬编码的高度。</summary>
        private void RelayoutBasic(TabPage page, int w, int h)
        {
            // Width and height are device pixels while the fixed offsets go through Dpi; a zero
            // size, such as before the handle exists, is ignored.
            if (w <= 0 || h <= 0) return;
            _specGrid.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(330));
            // Example at a scale where Dpi returns its input: a 744 by 530 page gives a 712 by 144
            // grid, with the two buttons at x 544 and 642.
            int gw = Math.Max(UiKit.Dpi(300), w - UiKit.Dpi(32));
            int gh = Math.Max(UiKit.Dpi(80), h - UiKit.Dpi(386));
            _specGrid.Size = new Size(gw, gh);
            if (_specActions.Length == 2)
            {
                _specActions[0].Location = new Point(w - UiKit.Dpi(200), UiKit.Dpi(296));
                _specActions[1].Location = new Point(w - UiKit.Dpi(102), UiKit.Dpi(296));
            }
        }

        // ---------- 库存 / 配方 ----------

        private void BuildStock(TabPage page)
        {
            page.BackColor = UiKit.Bg;
            _stockMode.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(_stockMode);
            // The item order 0, 1, 2 maps to the stock modes none, dish and bom in FillForm,
            // BuildBody and StockModeForTest, and these must change together.
            _stockMode.Items.AddRange(new object[] { "不扣库存", "按单品库存", "按原料配方" });
            _stockMode.SelectedIndex = 0;

            page.Controls.Add(Cap("扣料方式", 16, 20));
            _stockMode.Location = new Point(UiKit.Dpi(96), UiKit.Dpi(16));
            _stockMode.Width = UiKit.Dpi(180);
            page.Controls.Add(_stockMode);
            page.Controls.Add(Hint("卖出后自动扣：酒水饮料选「按单品库存」，现做的选「按原料配方」", 296, 20));

            page.Controls.Add(Cap("单品库存", 16, 60));
            _stockQty.Location = new Point(UiKit.Dpi(96), UiKit.Dpi(56));
            page.Controls.Add(_stockQty);
            page.Controls.Add(Cap("预警数量", 220, 60));
            _warnQty.Location = new Point(UiKit.Dpi(300), UiKit.Dpi(56));
            page.Controls.Add(_warnQty);
            page.Controls.Add(Hint("进货后直接改数字，卖出自动减；\r\n库存低于预警数会在库存页提示", 416, 58));

            page.Controls.Add(Hint("原料配方：每卖 1 份扣这些原料（选原料 + 每份用量）；库里没有的原料直接在这里建", 16, 100));
            var addMat = UiKit.Button("新增原料", UiKit.Dpi(90), UiKit.Dpi(28));
            addMat.Click += (s, e) => AddMaterial();
            var addBom = UiKit.Button("加一行", UiKit.Dpi(90), UiKit.Dpi(28));
            // An empty row has no Tag and no name, so BuildBody skips it until a material is
            // picked.
            addBom.Click += (s, e) => _bomGrid.Rows.Add();
            var delBom = UiKit.Button("删选中", UiKit.Dpi(90), UiKit.Dpi(28));
            delBom.Click += (s, e) =>
            {
                if (_bomGrid.CurrentRow != null && !_bomGrid.CurrentRow.IsNewRow)
                    _bomGrid.Rows.Remove(_bomGrid.CurrentRow);
            };
            _stockActions = new Control[] { addMat, addBom, delBom };
            page.Controls.Add(addMat);
            page.Controls.Add(addBom);
            page.Controls.Add(delBom);

            // The grid is built with text columns and then its first column is swapped for a
            // dropdown, keeping the other column indexes at 1 and 2.
            _bomGrid = PageKit.Grid(new[] { 52, 22, 26 }, "原料", "每份用量", "当前库存");
            _bomGrid.Dock = DockStyle.None;
            _bomGrid.AutoSize = false;
            _bomGrid.ReadOnly = false;
            // 原料列换成 ComboBox：可下拉也可手输
            _bomGrid.AllowUserToAddRows = false;
            _bomGrid.Columns.RemoveAt(0);
            _bomGrid.Columns.Insert(0, new DataGridViewComboBoxColumn
            {
                Name = "bomMat",
                HeaderText = "原料",
                FillWeight = 52,
                FlatStyle = FlatStyle.Flat
            });
            // The current-stock column is filled only by the code from _materials and is never
            // sent to the server.
            _bomGrid.Columns[2].ReadOnly = true;
            _bomGrid.Columns[2].DefaultCellStyle.ForeColor = UiKit.TextSub;
            _bomGrid.EditingControlShowing += BomGridEditingControlShowing;
            _bomGrid.DataError += BomGridDataError;
            _bomGrid.CellValueChanged += BomGridCellValueChanged;
            // Runs after the column swap, so the dropdown is ready before FillForm adds saved
            // rows.
            RefreshMaterialItems();
            page.Controls.Add(_bomGrid);
        }

        /// <summary>原料下拉清单 = 原料库名称。</summary>
        private void RefreshMaterialItems()
        {
            // Does nothing until the grid exists with a combo first column; materials with an
            // empty name are not listed.
            DataGridViewComboBoxColumn col = _bomGrid == null ? null : _bomGrid.Columns[0] as DataGridViewComboBoxColumn;
            if (col == null) return;
            col.Items.Clear();
            foreach (JToken t in _materials)
            {
                string name = PageKit.Str(t, "name");
                if (name.Length > 0) col.Items.Add(name);
            }
            // Refreshes every row, so stock text and Tags follow the rebuilt list.
            for (int i = 0; i < _bomGrid.Rows.Count; i++) UpdateMaterialCell(i);
        }

        /// <summary>新建原料后并入本地清单（跳回配方页就能直接选中）。</summary>
        private void RegisterMaterial(JObject mat)
        {
            // Appends to _materials so FindMaterialId and StockTextOf see the new entry; the
            // dropdown gains the name only if it is not already listed.
            string name = mat == null ? "" : PageKit.Str(mat, "name");
            if (name.Length == 0) return;
            _materials.Add(mat);
            DataGridViewComboBoxColumn col = _bomGrid == null ? null : _bomGrid.Columns[0] as DataGridViewComboBoxColumn;
            if (col != null && !col.Items.Contains(name)) col.Items.Add(name);
            // Rows that already held this name now resolve to the new id and get their Tag and
            // stock text.
            for (int i = 0; i < _bomGrid.Rows.Count; i++) UpdateMaterialCell(i);
        }

        /// <summary>把建好的原料并进配方：新加一行，每份用量默认 1。</summary>
        private int MergeMaterial(JObject mat)
        {
            // Returns the new row index, or -1 when the material has no name; the new row starts
            // with quantity 1.
            string name = mat == null ? "" : PageKit.Str(mat, "name");
            if (name.Length == 0) return -1;
            RegisterMaterial(mat);
            int rowIndex = _bomGrid.Rows.Add(name, "1");
            UpdateMaterialCell(rowIndex);
            return rowIndex;
        }

        /// <summary>刷新「当前库存」列：匹配到原料库的显示库存，并记下原料 id。</summary>
        private void UpdateMaterialCell(int rowIndex)
        {
            // Row indexes outside the grid, new rows and grids with fewer than three columns are
            // ignored.
            if (_bomGrid == null || rowIndex < 0 || rowIndex >= _bomGrid.Rows.Count) return;
            DataGridViewRow r = _bomGrid.Rows[rowIndex];
            if (r.IsNewRow || _bomGrid.Columns.Count < 3) return;
            string name = Convert.ToString(r.Cells[0].Value ?? "").Trim();
            // The name is trimmed and then matched exactly; an empty name clears the stock text.
            long mid = FindMaterialId(name);
            r.Cells[2].Value = name.Length == 0 ? "" : StockTextOf(mid);
            // The Tag is written only on a match; BuildBody reads the Tag first and looks the name
            // up only when there is none.
            if (mid > 0) r.Tag = mid;
        }

        private string StockTextOf(long materialId)
        {
            // Scans _materials for the id and returns the formatted stock_qty followed by its
            // unit; an unknown or non-positive id gives an empty string.
            if (materialId <= 0) return "";
            foreach (JToken t in _materials)
            {
                if (PageKit.Lng(t["id"]) == materialId)
                    return PageKit.Qty(PageKit.Num(t["stock_qty"])) + PageKit.Str(t, "unit");
            }
            return "";
        }

        private void AddMaterial()
        {
            if (_api == null) return;
            // A null draft means the material form was closed without saving, and nothing is
            // posted.
            JObject draft = MaterialEditForm.Show(this);
            if (draft == null) return;
            try
            {
                ApiResult r = _api.Post("/api/stock/material", draft);
                if (!r.Ok)
                {
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "原料建档失败");
                    return;
                }
                // Without a positive id from the server the material cannot be referenced by a
                // recipe row, so it is not merged.
                long newId = r.Data == null ? 0 : PageKit.Lng(r.Data["id"]);
                if (newId <= 0)
                {
                    UiKit.Error(this, "原料建档没回传 id，无法并入配方");
                    return;
                }
                draft["id"] = newId;
                // The form's stockQty is copied to stock_qty, the key StockTextOf reads from
                // _materials.
                draft["stock_qty"] = draft["stockQty"];
                MergeMaterial(draft);
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }

        private void BomGridEditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // 只有原料列是 ComboBox：允许手输原料名
            ComboBox cb = e.Control as ComboBox;
            // The editing combo's style is switched to DropDown so a name that is not in the list
            // can be typed; the quantity and stock columns use text boxes, so the cast gives null
            // for them.
            if (cb != null) cb.DropDownStyle = ComboBoxStyle.DropDown;
        }

        private void BomGridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Reacts only to user changes in the material column of real rows; the header row,
            // other columns and FillForm's bulk load are skipped.
            if (_bomLoading || _bomGrid == null || e.RowIndex < 0 || e.ColumnIndex != 0) return;
            DataGridViewRow row = _bomGrid.Rows[e.RowIndex];
            if (row.IsNewRow || _bomGrid.Columns.Count < 2) return;
            if (Convert.ToString(row.Cells[0].Value ?? "").Trim().Length == 0) return;
            // 新选原料默认 1 份，省得录完还要再去补数量
            string qtyText = Convert.ToString(row.Cells[1].Value ?? "").Trim();
            // Only an empty quantity or exactly "0" becomes "1"; a value such as "0.0" is left
            // unchanged.
            if (qtyText.Length == 0 || qtyText == "0") row.Cells[1].Value = "1";
            string typed = Convert.ToString(row.Cells[0].Value).Trim();
            // A name that matches no material goes to HandleUnknownMaterial, which may create it
            // on the server; a known name just refreshes its stock text and Tag.
            if (FindMaterialId(typed) <= 0) { HandleUnknownMaterial(e.RowIndex, typed); return; }
            UpdateMaterialCell(e.RowIndex);
        }

        private void BomGridDataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // 原料列是 ComboBox：输入一个不在列表里的名称会触发 DataError，这里接住，不弹默认错误框
            if (e.RowIndex >= 0 && e.ColumnIndex == 0) return;
        }

        /// <summary>把原料名写回 ComboBox 的当前值，并按是否已建档上色。</summary>
        private bool CommitMaterialName(int rowIndex, string name)
        {
            // Returns false only for an empty name or a row index outside the grid.
            if (name.Length == 0 || _bomGrid == null || rowIndex < 0 || rowIndex >= _bomGrid.Rows.Count) return false;
            DataGridViewRow row = _bomGrid.Rows[rowIndex];
            DataGridViewComboBoxColumn col = _bomGrid.Columns[0] as DataGridViewComboBoxColumn;
            // The name must be among the combo items, or the cell cannot show it.
            if (col != null && !col.Items.Contains(name)) col.Items.Add(name); // 新建档的原料也要进下拉，列表刷新前就能看到
            row.Cells[0].Value = name;
            // No Tag or a non-positive Tag means the material has no id yet, so the stock cell
            // shows a red pending mark in place of a quantity.
            if (row.Tag == null || (long)row.Tag <= 0)
            {
                row.Cells[2].Value = "待建档";
                row.Cells[2].Style.ForeColor = UiKit.Danger;
                return true;
            }
            row.Cells[2].Style.ForeColor = UiKit.TextSub;
            UpdateMaterialCell(rowIndex);
            return true;
        }

        /// <summary>配方表里录了原料库没有的原料：当场建档并回填，库存记为 0。</summary>
        private bool HandleUnknownMaterial(int rowIndex, string name)
        {
            // The return value means the name was dealt with, not that it was created; server
            // failures and exceptions still return true after showing a message.
            if (name.Length == 0 || _api == null) return false;
            // 原料库里已有同名的就直接用
            if (FindMaterialId(name) > 0) return CommitMaterialName(rowIndex, name);
            try
            {
                // The new material is created with only a name and the default unit 份; stock and
                // cost are left for the new-material form.
                JObject created = new JObject { ["name"] = name, ["unit"] = "份" };
                ApiResult r = _api.Post("/api/stock/material", created);
                if (!r.Ok)
                {
                    UiKit.Error(this, "建原料「" + name + "」没成：" + (r.Message.Length > 0 ? r.Message : "接口报错")
                        + "\r\n可用「新增原料」补全库存与成本");
                    return true;
                }
                long newId = r.Data == null ? 0 : PageKit.Lng(r.Data["id"]);
                if (newId <= 0) return true;
                // The local copy records stock 0, so the stock column shows zero until the list is
                // reloaded.
                JObject local = new JObject { ["id"] = newId, ["name"] = name, ["unit"] = "份", ["stock_qty"] = 0d };
                RegisterMaterial(local);
                // RegisterMaterial has already tagged rows holding this name with the new id, so
                // the commit takes the resolved branch.
                return CommitMaterialName(rowIndex, name);
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message + "\r\n离线时请先用「新增原料」建档，连上后再设配方");
                return true;
            }
        }

        /// <summary>
        /// Pads the grid with blank rows up to the index; only names already in the dropdown are
        /// accepted.
        /// </summary>
        internal bool SetBomMaterialForTest(int rowIndex, string materialName)
        {
            if (_bomGrid == null || rowIndex < 0) return false;
            while (_bomGrid.Rows.Count <= rowIndex) _bomGrid.Rows.Add();
            DataGridViewRow row = _bomGrid.Rows[rowIndex];
            DataGridViewComboBoxColumn col = _bomGrid.Columns[0] as DataGridViewComboBoxColumn;
            if (col == null || !col.Items.Contains(materialName)) return false;
            row.Cells[0].Value = materialName;
            return true;
        }

        /// <summary>测试入口：把建档后的原料并进配方表（直接走到建档之后，跳过弹窗与网络）。</summary>
        internal void MergeMaterialForTest(JObject created) { MergeMaterial(created); }

        /// <summary>测试入口：模拟在原料格手录一个原料名并确认。</summary>
        internal bool TypeUnknownMaterialForTest(string materialName)
        {
            // Adds a blank row and calls the handler directly, with no edit event involved; with
            // no grid the index is -1 and the handler's row checks reject it.
            int r = _bomGrid == null ? -1 : _bomGrid.Rows.Add();
            return HandleUnknownMaterial(r, materialName);
        }

        private void RelayoutStock(int w, int h)
        {
            // Example at a scale where Dpi returns its input: a 744 by 530 page gives a 712 by 346
            // grid, with the three buttons at x 444, 544 and 642.
            if (w <= 0 || h <= 0 || _bomGrid == null) return;
            _bomGrid.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(168));
            int gw = Math.Max(UiKit.Dpi(300), w - UiKit.Dpi(32));
            int gh = Math.Max(UiKit.Dpi(80), h - UiKit.Dpi(184));
            _bomGrid.Size = new Size(gw, gh);
            if (_stockActions.Length == 3)
            {
                _stockActions[0].Location = new Point(w - UiKit.Dpi(300), UiKit.Dpi(138));
                _stockActions[1].Location = new Point(w - UiKit.Dpi(200), UiKit.Dpi(138));
                _stockActions[2].Location = new Point(w - UiKit.Dpi(102), UiKit.Dpi(138));
            }
        }

        // ---------- 做法/口味 ----------

        private void BuildOption(TabPage page)
        {
            page.BackColor = UiKit.Bg;
            page.Controls.Add(Hint("勾上要挂到这道菜的组（做法 / 口味 / 加料）；没勾的菜点单时不弹选择窗。" +
                "\n要一次给很多菜挂同一组，去左边导航「做法口味」页，勾好菜点「批量套用」。" +
                "\n列表里没有想要的做法，就点右边「新建做法/口味」当场建一组，建好自动勾上。", 16, 12));

            page.Controls.Add(PageKit.Cap("搜索", 16, 84, 0));
            _groupSearch.Location = new Point(UiKit.Dpi(64), UiKit.Dpi(80));
            // Each keystroke rebuilds the list; checked state comes back from _want, so nothing is
            // lost by filtering.
            _groupSearch.TextChanged += (s, e) => FillGroups();
            page.Controls.Add(_groupSearch);
            page.Controls.Add(_groupNew);

            _groupList.BorderStyle = BorderStyle.None;
            _groupList.CheckOnClick = true;
            _groupList.Font = UiKit.F(10);
            // ItemCheck fires before the change takes effect, so NewValue is the coming state; the
            // placeholder row, whose id is 0, is ignored.
            _groupList.ItemCheck += (s, e) =>
            {
                GroupItem g = e.Index >= 0 && e.Index < _groupList.Items.Count
                    ? _groupList.Items[e.Index] as GroupItem : null;
                if (g == null || g.Id <= 0) return;
                if (e.NewValue == CheckState.Checked) _want.Add(g.Id);
                else _want.Remove(g.Id);
            };
            page.Controls.Add(_groupList);
        }

        /// <summary>做法/口味页随窗口尺寸摆：「新建做法/口味」钉在搜索框右侧，列表吃剩下的全部高度。</summary>
        private void RelayoutOption(TabPage page, int w, int h)
        {
            // The list keeps at least 300 by 80 logical pixels; otherwise it fills the page below
            // y 120 minus a 16-pixel margin on each side.
            if (page == null || w <= 0 || h <= 0) return;
            _groupNew.Location = new Point(UiKit.Dpi(276), UiKit.Dpi(78));
            _groupList.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(120));
            _groupList.Size = new Size(Math.Max(UiKit.Dpi(300), w - UiKit.Dpi(32)),
                                       Math.Max(UiKit.Dpi(80), h - UiKit.Dpi(136)));
        }

        private void FillGroups()
        {
            // Clearing the items drops check marks, which the loop restores from _want; the list
            // is enabled again in case an earlier placeholder disabled it.
            _groupList.Items.Clear();
            _groupList.Enabled = true;
            string keyword = _groupSearch.Text.Trim();
            foreach (JToken g in OptionPick.FilterGroups(_groups, keyword))
            {
                string name = PageKit.Str(g, "name");
                JArray items = g["items"] as JArray ?? new JArray();
                List<string> parts = new List<string>();
                foreach (JToken it in items) parts.Add(PageKit.Str(it, "name"));
                string text = name + "（" + KindText(PageKit.Str(g, "kind")) +
                    (PageKit.Flag(g, "multi") ? "·多选·" : "·单选·") + items.Count + " 个选项）" +
                    (parts.Count > 0 ? "　" + string.Join(" / ", parts.ToArray()) : "");
                long gid = PageKit.Lng(g["id"]);
                int idx = _groupList.Items.Add(new GroupItem(gid, name, text));
                // SetItemChecked raises ItemCheck, which adds the id to _want again; it is already
                // there, so the set does not change.
                if (_want.Contains(gid)) _groupList.SetItemChecked(idx, true);
            }
            if (_groupList.Items.Count == 0)
            {
                // The placeholder text tells an empty library apart from a keyword with no
                // matches.
                string hint = _groups.Count == 0
                    ? "选项库还是空的——点右上「新建做法/口味」，当场建一组（也可去「做法口味」页批量建）"
                    : "没有匹配「" + keyword + "」的组——换个关键字，或点「新建做法/口味」再加一组";
                // The placeholder has id 0 and the list is disabled, so it cannot be checked or
                // bound.
                _groupList.Items.Add(new GroupItem(0, "", hint));
                _groupList.Enabled = false;
            }
        }

        /// <summary>选项库页「＋ 新建做法/口味」的同一份表单：建好从响应里取 id，直接勾上，本窗不丢。</summary>
        private void NewOptionGroup()
        {
            if (_api == null) return;
            // A null draft means the group form was cancelled; the next sort number comes from the
            // groups already loaded.
            JObject draft = OptionGroupEditForm.Show(this, null, OptionPick.NextSortNo(_groups));
            if (draft == null) return;
            string name = PageKit.Str(draft, "name");
            try
            {
                ApiResult r = _api.Post("/api/menu/option-group", draft);
                if (!r.Ok)
                {
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "建组失败");
                    return;
                }
                long newId = r.Data == null ? 0 : PageKit.Lng(r.Data["id"]);
                if (newId <= 0)
                {
                    UiKit.Error(this, "建组没回传 id，没能自动勾上；可以去「做法口味」页确认一下");
                    return;
                }
                // 并进本地清单，已经读出来的组不用重拉；搜索置空，确保刚建的必定显示
                draft["id"] = newId;
                draft["dishIds"] = new JArray();
                _groups.Add(draft);
                _want.Add(newId);
                // Clearing the search can already rebuild the list through TextChanged, but the
                // explicit FillGroups also covers a search box that was already empty.
                _groupSearch.Text = "";
                FillGroups();
                UiKit.Info(this, "「" + name + "」建好了，已经勾上；点「保存」就挂到这道菜。");
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }

        // ---------- 套餐 ----------

        private sealed class ComboPick
        {
            /// <summary>
            /// Dish id carried by combo grid rows and dropdown items; the text is what the dropdown
            /// and dish column show.
            /// </summary>
            public readonly long Id;
            public readonly string Text;
            public ComboPick(long id, string text) { Id = id; Text = text; }
            public override string ToString() { return Text; }
        }

        private void BuildCombo(TabPage page, JArray allDishes)
        {
            page.BackColor = UiKit.Bg;
            _isCombo.AutoSize = true;
            UiKit.StyleCheck(_isCombo);
            _isCombo.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(16));
            page.Controls.Add(_isCombo);
            page.Controls.Add(Hint("套餐价 = 上面「售价」，组内菜价不同也不加价。分组名相同的行归一组，「每组必选」" +
                "＝本组要挑几份（1 就是多选一）；分组留空是固定项，每份必带。", 16, 46));

            _comboDish.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(_comboDish);
            _comboDish.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(80));
            _comboDish.Width = UiKit.Dpi(400);
            page.Controls.Add(_comboDish);
            _comboQty.Location = new Point(UiKit.Dpi(428), UiKit.Dpi(80));
            page.Controls.Add(_comboQty);
            var addCombo = UiKit.Button("添加菜品", UiKit.Dpi(96), UiKit.Dpi(28));
            addCombo.Location = new Point(UiKit.Dpi(500), UiKit.Dpi(80));
            addCombo.Click += (s, e) =>
            {
                // An empty or non-positive quantity becomes 1; the group name comes from the
                // selected grid row, so a new dish joins that row's group.
                if (!(_comboDish.SelectedItem is ComboPick)) return;
                double qty;
                if (!double.TryParse(_comboQty.Text.Trim(), out qty) || qty <= 0) qty = 1;
                ComboPick p = (ComboPick)_comboDish.SelectedItem;
                string group = _comboGrid.CurrentRow == null
                    ? "" : Convert.ToString(_comboGrid.CurrentRow.Cells[0].Value ?? "").Trim();
                // 同组同菜合并；换个分组就是另一条，同菜一份做单品、一份进组里也行
                foreach (DataGridViewRow r in _comboGrid.Rows)
                {
                    string g = Convert.ToString(r.Cells[0].Value ?? "").Trim();
                    if (r.Tag is ComboPick && ((ComboPick)r.Tag).Id == p.Id && g == group)
                    {
                        double cur;
                        double.TryParse(Convert.ToString(r.Cells[3].Value), out cur);
                        r.Cells[3].Value = (cur + qty).ToString("0.##");
                        return;
                    }
                }
                // A new row starts with pick count 1, meaning choose one from the group.
                int ri = _comboGrid.Rows.Add(group, "1", p.Text, qty.ToString("0.##"));
                _comboGrid.Rows[ri].Tag = p;
            };
            var delCombo = UiKit.Button("删选中", UiKit.Dpi(96), UiKit.Dpi(28));
            delCombo.Location = new Point(UiKit.Dpi(604), UiKit.Dpi(80));
            delCombo.Click += (s, e) =>
            {
                if (_comboGrid.CurrentRow != null) _comboGrid.Rows.Remove(_comboGrid.CurrentRow);
            };
            page.Controls.Add(addCombo);
            page.Controls.Add(delCombo);

            _comboGrid.AllowUserToAddRows = false;
            _comboGrid.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(120));
            // The combo grid has a fixed size and is not part of the relayout handlers.
            _comboGrid.Size = new Size(UiKit.Dpi(710), UiKit.Dpi(400));
            page.Controls.Add(_comboGrid);

            _comboDish.Items.Clear();
            // Combo dishes are left out of the dropdown, so a combo cannot contain another combo.
            foreach (JToken d in allDishes)
            {
                // 套餐里不再嵌套套餐，避免递归
                if (PageKit.Flag(d, "is_combo")) continue;
                _comboDish.Items.Add(new ComboPick(PageKit.Lng(d["id"]),
                    PageKit.Str(d, "name") + "　￥" + PageKit.Money(PageKit.Num(d["price"]))));
            }
            if (_comboDish.Items.Count > 0) _comboDish.SelectedIndex = 0;
        }

        // ---------- 数据 ----------

        private void FillCats(JArray cats)
        {
            // The 未分类 item with id 0 comes first, so a dish without a category round-trips as
            // categoryId 0.
            _cat.Items.Clear();
            _cat.Items.Add(new CatPick(0, "（未分类）"));
            foreach (JToken c in cats) _cat.Items.Add(new CatPick(PageKit.Lng(c["id"]), PageKit.Str(c, "name")));
            _cat.SelectedIndex = 0;
        }

        private void FillForm(JObject d)
        {
            // A new dish has no detail, so the defaults set at construction remain.
            if (d == null) return;
            _name.Text = PageKit.Str(d, "name");
            _origCode = PageKit.Str(d, "code");
            _origSortNo = (int)PageKit.Lng(d["sort_no"]);
            _origCostPrice = PageKit.Num(d["cost_price"]);
            _unit.Text = PageKit.Str(d, "unit");
            _price.Text = PageKit.Num(d["price"]).ToString("0.##");
            _memberPrice.Text = PageKit.Num(d["member_price"]).ToString("0.##");
            _desc.Text = PageKit.Str(d, "description");
            _disabled.Checked = PageKit.Flag(d, "disabled");
            _isCombo.Checked = PageKit.Flag(d, "is_combo");
            long catId = PageKit.Lng(d["category_id"]);
            for (int i = 0; i < _cat.Items.Count; i++)
            {
                // The loop does not stop at a match, so the last item with the id wins; no match
                // leaves 未分类 selected.
                if (((CatPick)_cat.Items[i]).Id == catId) _cat.SelectedIndex = i;
            }
            JArray specs = d["specs"] as JArray;
            if (specs != null)
            {
                foreach (JToken s in specs)
                    _specGrid.Rows.Add(PageKit.Str(s, "name"),
                        PageKit.Num(s["extra_price"]).ToString("0.##"),
                        PageKit.Flag(s, "is_default"));
            }
            string mode = PageKit.Str(d, "stock_mode");
            // Any stock_mode other than dish or bom, including an empty one, shows as 不扣库存.
            _stockMode.SelectedIndex = mode == "dish" ? 1 : (mode == "bom" ? 2 : 0);
            _stockQty.Text = PageKit.Num(d["stock_qty"]).ToString("0.##");
            _warnQty.Text = PageKit.Num(d["warn_qty"]).ToString("0.##");
            _bomGrid.Rows.Clear();
            JArray bom = d["bom"] as JArray;
            // The flag stays on across the whole fill, so loading saved rows never starts material
            // creation.
            _bomLoading = true;
            if (bom != null)
            {
                DataGridViewComboBoxColumn col = (DataGridViewComboBoxColumn)_bomGrid.Columns[0];
                foreach (JToken b in bom)
                {
                    // 下拉项里没有的原料名先补进去，否则单元格显示不出来
                    string name = PageKit.Str(b, "material_name");
                    if (name.Length == 0) continue;
                    if (!col.Items.Contains(name)) col.Items.Add(name);
                    int ri = _bomGrid.Rows.Add(name, PageKit.Num(b["qty"]).ToString("0.##"));
                    // The saved material id becomes the Tag even when that material is missing
                    // from _materials, so BuildBody sends it back as it was.
                    _bomGrid.Rows[ri].Tag = PageKit.Lng(b["material_id"]);
                    if (_bomGrid.Columns.Count > 2)
                        _bomGrid.Rows[ri].Cells[2].Value = StockTextOf(PageKit.Lng(b["material_id"]));
                }
            }
            _bomLoading = false;
        }

        /// <summary>套餐表分两部分：comboGroups 按组展开，填「分组」列 + 「每组必选」列；
        /// combo 里没分组的明细作固定项，分组列留空。</summary>
        private void FillCombo(JObject d, JArray allDishes)
        {
            // The grid is emptied first, so a second fill, as in FillForTest, does not duplicate
            // rows.
            _comboGrid.Rows.Clear();
            if (d == null) return;
            JArray comboGroups = d["comboGroups"] as JArray;
            if (comboGroups != null)
            {
                foreach (JToken g in comboGroups)
                {
                    string group = PageKit.Str(g, "name");
                    // pickCount is formatted with no decimals, so 2.0 shows as "2".
                    string pick = PageKit.Num(g["pickCount"]).ToString("0");
                    JArray items = g["items"] as JArray;
                    if (items == null) continue;
                    foreach (JToken c in items)
                    {
                        string name = ComboDishName(c, allDishes);
                        int ri = _comboGrid.Rows.Add(group, pick, name,
                            PageKit.Num(c["qty"]).ToString("0.##"));
                        _comboGrid.Rows[ri].Tag = new ComboPick(PageKit.Lng(c["dish_id"]), name);
                    }
                }
            }
            JArray combo = d["combo"] as JArray;
            if (combo != null)
            {
                foreach (JToken c in combo)
                {
                    // The combo array can list grouped items as well; only rows with group_id 0
                    // are added here as fixed items.
                    if (PageKit.Lng(c["group_id"]) != 0) continue; // 有分组的已按组聚到上面了
                    string name = ComboDishName(c, allDishes);
                    int ri = _comboGrid.Rows.Add("", "", name,
                        PageKit.Num(c["qty"]).ToString("0.##"));
                    _comboGrid.Rows[ri].Tag = new ComboPick(PageKit.Lng(c["dish_id"]), name);
                }
            }
            // The combo box is checked only when rows exist; an unchecked combo without rows keeps
            // the saved flag from FillForm.
            if (_comboGrid.Rows.Count > 0) _isCombo.Checked = true;
        }

        private static string ComboDishName(JToken c, JArray allDishes)
        {
            // Uses the stored dish_name, falling back to the name of the dish with that id in
            // allDishes, and to an empty string if neither exists.
            string name = PageKit.Str(c, "dish_name");
            if (name.Length > 0) return name;
            foreach (JToken d in allDishes)
            {
                if (PageKit.Lng(d["id"]) == PageKit.Lng(c["dish_id"])) return PageKit.Str(d, "name");
            }
            return name;
        }

        internal int ComboRowCountForTest() { return _comboGrid.Rows.Count; }

        internal void AddComboRowForTest(string group, string pickCount, long dishId, string dishName, string qty)
        {
            int ri = _comboGrid.Rows.Add(group, pickCount, dishName, qty);
            _comboGrid.Rows[ri].Tag = new ComboPick(dishId, dishName);
        }

        internal void FillForTest(JObject detail) { FillForm(detail); FillCombo(detail, _allDishes); }
        internal string StockModeForTest()
        {
            return _stockMode.SelectedIndex == 1 ? "dish" : (_stockMode.SelectedIndex == 2 ? "bom" : "none");
        }
        internal string StockQtyForTest() { return _stockQty.Text; }
        internal string WarnQtyForTest() { return _warnQty.Text; }
        /// <summary>
        /// Unlike BuildBody, this lists every row, uses materialId 0 when the Tag is not a long,
        /// and does not filter out non-positive quantities.
        /// </summary>
        internal JArray BomForTest()
        {
            JArray arr = new JArray();
            foreach (DataGridViewRow r in _bomGrid.Rows)
            {
                if (r.IsNewRow) continue;
                double qty;
                double.TryParse(Convert.ToString(r.Cells[1].Value), out qty);
                arr.Add(new JObject
                {
                    ["materialId"] = r.Tag is long ? (long)r.Tag : 0,
                    ["qty"] = qty
                });
            }
            return arr;
        }
        internal JObject BodyForTest() { return BuildBody(_name.Text.Trim()); }

        private void Save()
        {
            // An empty name stops the save before anything is posted and moves focus to the name
            // box.
            string name = _name.Text.Trim();
            if (name.Length == 0)
            {
                UiKit.Error(this, "请填写菜品名称");
                _name.Focus();
                return;
            }
            JObject body = BuildBody(name);
            try
            {
                ApiResult r = _api.Post("/api/menu/dish", body);
                if (!r.Ok)
                {
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "保存失败");
                    return;
                }
                // A new dish's id comes from the response; when the response has no data the
                // dialog's own id is used.
                long id = r.Data == null ? _id : PageKit.Lng(r.Data["id"]);
                // A binding failure is reported, but the dish is already saved, so the callback
                // still runs and the dialog still closes.
                try { BindGroups(id); }
                catch (ApiClientException bindEx) { UiKit.Error(this, bindEx.Message); }
                if (_saved != null) _saved.Invoke();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }

        private JObject BuildBody(string name)
        {
            // Spec rows with an empty name are skipped; an extra price that does not parse becomes
            // 0, and the default flag is sent as 1 or 0.
            JArray specs = new JArray();
            foreach (DataGridViewRow r in _specGrid.Rows)
            {
                if (r.IsNewRow) continue;
                string sn = Convert.ToString(r.Cells[0].Value).Trim();
                if (sn.Length == 0) continue;
                double extra;
                double.TryParse(Convert.ToString(r.Cells[1].Value), out extra);
                specs.Add(new JObject
                {
                    ["name"] = sn,
                    ["extraPrice"] = extra,
                    ["isDefault"] = Convert.ToBoolean(r.Cells[2].Value ?? false) ? 1 : 0
                });
            }
            // 分组名相同的行归一组，每组必选数取该组第一行；分组留空 = 固定项
            JArray combo = new JArray();
            JArray comboGroups = new JArray();
            Dictionary<string, JObject> byName = new Dictionary<string, JObject>();
            // Example: rows A/2/dish 1, A/3/dish 2 and an empty group with dish 3 give one group A
            // with pickCount 2 and items 1 and 2, plus dish 3 as a fixed item; the 3 on the second
            // row is ignored.
            foreach (DataGridViewRow r in _comboGrid.Rows)
            {
                // Rows without a ComboPick Tag have no dish id and are left out.
                if (!(r.Tag is ComboPick)) continue;
                ComboPick p = (ComboPick)r.Tag;
                double qty;
                if (!double.TryParse(Convert.ToString(r.Cells[3].Value), out qty) || qty <= 0) qty = 1;
                string group = Convert.ToString(r.Cells[0].Value ?? "").Trim();
                if (group.Length == 0)
                {
                    combo.Add(new JObject { ["dishId"] = p.Id, ["qty"] = qty });
                    continue;
                }
                JObject g;
                if (!byName.TryGetValue(group, out g))
                {
                    int pick;
                    // A missing, unparsable or zero pick count becomes 1.
                    if (!int.TryParse(Convert.ToString(r.Cells[1].Value ?? "").Trim(), out pick) || pick < 1) pick = 1;
                    g = new JObject { ["name"] = group, ["pickCount"] = pick, ["items"] = new JArray() };
                    byName[group] = g;
                    comboGroups.Add(g);
                }
                ((JArray)g["items"]).Add(new JObject { ["dishId"] = p.Id, ["qty"] = qty });
            }
            double price, memberPrice;
            // Prices and quantities that do not parse become 0.
            double.TryParse(_price.Text.Trim(), out price);
            double.TryParse(_memberPrice.Text.Trim(), out memberPrice);
            double stockQty, warnQty;
            double.TryParse(_stockQty.Text.Trim(), out stockQty);
            double.TryParse(_warnQty.Text.Trim(), out warnQty);
            string stockMode = _stockMode.SelectedIndex == 1 ? "dish"
                : (_stockMode.SelectedIndex == 2 ? "bom" : "none");
            JArray bom = new JArray();
            // Recipe rows with an empty name or a non-positive quantity are dropped, and so are
            // rows whose material has no id, such as those marked pending.
            foreach (DataGridViewRow r in _bomGrid.Rows)
            {
                if (r.IsNewRow) continue;
                string mname = Convert.ToString(r.Cells[0].Value ?? "").Trim();
                double q;
                double.TryParse(Convert.ToString(r.Cells[1].Value), out q);
                if (mname.Length == 0 || q <= 0) continue;
                long mid = r.Tag is long ? (long)r.Tag : FindMaterialId(mname);
                if (mid <= 0) continue;
                bom.Add(new JObject { ["materialId"] = mid, ["qty"] = q });
            }
            // soldOut is copied from the loaded detail, so saving here never changes the sold-out
            // state; isCombo is forced true whenever combo rows exist.
            return new JObject
            {
                ["id"] = _id,
                ["name"] = name,
                ["code"] = _origCode,
                ["categoryId"] = _cat.SelectedItem is CatPick ? ((CatPick)_cat.SelectedItem).Id : 0L,
                ["unit"] = _unit.Text.Trim().Length > 0 ? _unit.Text.Trim() : "份",
                ["price"] = price,
                ["memberPrice"] = memberPrice,
                ["costPrice"] = _origCostPrice,
                ["sortNo"] = _origSortNo,
                ["description"] = _desc.Text.Trim(),
                ["soldOut"] = _detail != null && PageKit.Flag(_detail, "sold_out"),
                ["disabled"] = _disabled.Checked,
                ["isCombo"] = _isCombo.Checked || combo.Count > 0 || comboGroups.Count > 0,
                ["specs"] = specs,
                ["combo"] = combo,
                ["comboGroups"] = comboGroups,
                ["stockMode"] = stockMode,
                ["stockQty"] = stockQty,
                ["warnQty"] = warnQty,
                ["bom"] = bom,
                // 图片/出品设置没在本弹窗暴露，原样带回去
                ["image"] = _detail == null ? "" : PageKit.Str(_detail, "image"),
                ["printMode"] = _detail == null ? "" : PageKit.Str(_detail, "print_mode"),
                ["printPrinter"] = _detail == null ? 0L : PageKit.Lng(_detail["print_printer"])
            };
        }

        /// <summary>保存成功后按勾选增删这道菜绑定的组。</summary>
        private void BindGroups(long dishId)
        {
            // Example: old bindings {1, 2} and checked {2, 3} give bind [3] and unbind [1]; ids in
            // both sets are not posted.
            List<long> newly = new List<long>();
            foreach (long gid in _want)
            {
                if (!Contains(_oldGroupIds, gid)) newly.Add(gid);
            }
            List<long> removed = new List<long>();
            foreach (JToken t in _oldGroupIds)
            {
                long gid = PageKit.Lng(t);
                if (!_want.Contains(gid)) removed.Add(gid);
            }
            Bind(dishId, newly, true);
            Bind(dishId, removed, false);
        }

        internal void CheckGroupForTest(long groupId, bool on)
        {
            // Changes _want and then mirrors the change onto the visible list item, if the group
            // is currently shown.
            if (on) _want.Add(groupId);
            else _want.Remove(groupId);
            for (int i = 0; i < _groupList.Items.Count; i++)
            {
                GroupItem g = _groupList.Items[i] as GroupItem;
                if (g != null && g.Id == groupId) { _groupList.SetItemChecked(i, on); break; }
            }
        }

        internal long[] CheckedGroupsForTest()
        {
            // Sorted so tests can compare the checked ids in a fixed order.
            List<long> xs = new List<long>(_want);
            xs.Sort();
            return xs.ToArray();
        }

        internal void SearchGroupsForTest(string keyword) { _groupSearch.Text = keyword; }
        internal int GroupRowCountForTest() { return _groupList.Items.Count; }
        internal void FillGroupsForTest() { FillGroups(); }

        private void Bind(long dishId, List<long> groupIds, bool bind)
        {
            // Nothing is posted for an empty list or a non-positive dish id; the result is not
            // read, so only an ApiClientException reaches Save.
            if (dishId <= 0 || groupIds.Count == 0) return;
            JArray gids = new JArray();
            foreach (long g in groupIds) gids.Add(g);
            JObject body = new JObject
            {
                ["groupIds"] = gids,
                ["dishIds"] = new JArray { dishId },
                ["bind"] = bind
            };
            _api.Post("/api/menu/option-bind", body);
        }

        private long FindMaterialId(string name)
        {
            // Ordinal, case-sensitive match on the full name; the first match wins, and 0 means no
            // material has that name.
            foreach (JToken t in _materials)
            {
                if (string.Equals(PageKit.Str(t, "name"), name, StringComparison.Ordinal))
                    return PageKit.Lng(t["id"]);
            }
            return 0;
        }

        private static bool Contains(JArray arr, long id)
        {
            // Compares each element after parsing it with PageKit.Lng, so numeric and string ids
            // can both match.
            foreach (JToken t in arr) if (PageKit.Lng(t) == id) return true;
            return false;
        }

        private static string KindText(string kind)
        {
            return OptionService.KindName(kind);
        }

        private sealed class CatPick
        {
            /// <summary>
            /// Category dropdown entry; ToString supplies the text the ComboBox displays.
            /// </summary>
            public readonly long Id;
            private readonly string _text;
            public CatPick(long id, string text) { Id = id; _text = text; }
            public override string ToString() { return _text; }
        }

        /// <summary>做法/口味清单的一行：Id 用来记勾选状态；ToString 就是列表里显示的文字。</summary>
        private sealed class GroupItem
        {
            public readonly long Id;
            public readonly string Name;
            private readonly string _text;
            public GroupItem(long id, string name, string text) { Id = id; Name = name; _text = text; }
            public override string ToString() { return _text; }
        }

        private static Label Cap(string text, int x, int y)
        {
            // The width is the measured text plus 6 logical pixels, and the label is raised 2
            // pixels to line up with the input beside it.
            int w = TextRenderer.MeasureText(text, UiKit.FontNormal).Width + UiKit.Dpi(6);
            return new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y - 2)),
                Size = new Size(w, UiKit.Dpi(22)),
                ForeColor = UiKit.TextSub
            };
        }

        private static Label Hint(string text, int x, int y)
        {
            // Auto-sized hint in a smaller font, moved down 3 logical pixels from the given y.
            return new Label
            {
                Text = text,
                AutoSize = true,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y + 3)),
                ForeColor = UiKit.TextHint,
                Font = UiKit.F(9)
            };
        }
    }
}
