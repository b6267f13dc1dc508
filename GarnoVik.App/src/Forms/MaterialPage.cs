/*
 * Shows a grid of materials with a toolbar for keyword search, a warnings-only filter and add,
 * edit and delete. LoadMaterials builds the query path, fetches the list and refills the grid, and
 * a status line sums the counts and stock value. Add and edit collect a body through
 * MaterialEditForm and post it to the same endpoint. The edit body is told apart by its id. After
 * every successful API call the list is reloaded, and API client errors surface as message boxes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms
{
    /// <summary>
    /// 原料管理页：查询、预警筛选，以及原料的增改删。
    /// </summary>
    internal sealed class MaterialPage : PageBase
    {
        private readonly DataGridView _grid;
        /// <summary>
        /// Pressing Enter here reloads with the current keyword.
        /// </summary>
        private readonly TextBox _kw = UiKit.Input(UiKit.Dpi(160), "");
        /// <summary>
        /// Toggling this reloads at once, so no Query click is needed.
        /// </summary>
        private readonly CheckBox _warnOnly = new CheckBox { Text = "只看预警" };
        private readonly Label _stat = new Label();

        internal MaterialPage(GarnoVik.Core.App.AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            // Column widths and headers are paired by position, so the two arrays must keep the
            // same length and order.
            _grid = PageKit.Grid(
                new int[] { 70, 140, 44, 78, 70, 78, 56, 66 },
                new string[] { "编码", "原料", "单位", "库存", "预警线", "成本价", "被用", "状态" });
            // Right-aligns the stock, warning line, cost and used-by columns, which are indexes 3
            // to 6.
            PageKit.Right(_grid, new int[] { 3, 4, 5, 6 });
            Controls.Add(_grid);
            BuildBar();
        }

        private void BuildBar()
        {
            // The controls are laid out left to right at fixed DPI-scaled x positions. Changing
            // one width means shifting everything after it.
            Panel bar = PageKit.Bar(56);
            bar.Controls.Add(new Label
            {
                Text = "原料管理",
                AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)),
                Size = new Size(UiKit.Dpi(96), UiKit.Dpi(26)),
                Font = UiKit.F(12f, FontStyle.Bold),
                ForeColor = UiKit.TextMain
            });
            _kw.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(13));
            _kw.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter) LoadMaterials();
            };
            bar.Controls.Add(_kw);

            _warnOnly.AutoSize = true;
            _warnOnly.Font = UiKit.FontNormal;
            _warnOnly.ForeColor = UiKit.TextSub;
            _warnOnly.Location = new Point(UiKit.Dpi(286), UiKit.Dpi(17));
            _warnOnly.CheckedChanged += delegate { LoadMaterials(); };
            UiKit.StyleCheck(_warnOnly);
            bar.Controls.Add(_warnOnly);

            AddBarBtn(bar, "查询", 404, 66, true, delegate { LoadMaterials(); });
            AddBarBtn(bar, "刷新", 478, 66, false, delegate { LoadMaterials(); });
            AddBarBtn(bar, "新增原料", 552, 92, false, delegate { AddMaterial(); });
            AddBarBtn(bar, "编辑", 652, 66, false, delegate { EditMaterial(); });

            Button del = UiKit.DangerOutlineButton("删除", UiKit.Dpi(66), UiKit.Dpi(30), null);
            del.Location = new Point(UiKit.Dpi(726), UiKit.Dpi(13));
            del.Click += delegate { DeleteMaterial(); };
            bar.Controls.Add(del);

            _stat.AutoSize = false;
            _stat.Location = new Point(UiKit.Dpi(804), UiKit.Dpi(18));
            _stat.Size = new Size(UiKit.Dpi(360), UiKit.Dpi(22));
            _stat.Font = UiKit.F(9f);
            _stat.ForeColor = UiKit.TextSub;
            bar.Controls.Add(_stat);
            Controls.Add(bar);
        }

        /// <summary>
        /// The primary flag only selects the button style. All toolbar buttons share height 30 and
        /// y = 13.
        /// </summary>
        private static void AddBarBtn(Panel bar, string text, int x, int w, bool primary, EventHandler onClick)
        {
            Button b = primary
                ? UiKit.PrimaryButton(text, UiKit.Dpi(w), UiKit.Dpi(30), null)
                : UiKit.Button(text, UiKit.Dpi(w), UiKit.Dpi(30), null);
            b.Location = new Point(UiKit.Dpi(x), UiKit.Dpi(13));
            b.Click += onClick;
            bar.Controls.Add(b);
        }

        public override void OnShowPage()
        {
            LoadMaterials();
        }

        private void LoadMaterials()
        {
            // Without an API client the grid is left as it is.
            if (_api == null) return;
            string path = "/api/stock/materials";
            string kw = _kw.Text.Trim();
            bool first = true;
            // The first parameter gets "?" and any later one "&". For keyword "salt" with warnings
            // ticked the path becomes "/api/stock/materials?kw=salt&warning=1".
            if (kw.Length > 0) { path += "?kw=" + Uri.EscapeDataString(kw); first = false; }
            if (_warnOnly.Checked) path += (first ? "?" : "&") + "warning=1";

            try
            {
                ApiResult r = _api.Get(path);
                // When Check rejects the result the old rows stay in place.
                if (!Check(r)) return;
                // Non-array data is treated as an empty list, which clears the grid and shows zero
                // totals.
                JArray rows = r.Data as JArray ?? new JArray();
                _grid.Rows.Clear();
                _grid.SuspendLayout();
                int warned = 0;
                double capital = 0;
                foreach (JToken t in rows)
                {
                    bool warn = PageKit.Flag(t, "warning");
                    if (warn) warned++;
                    // Stock value sums quantity times cost per row. For example, 2.5 units at 4
                    // plus 10 units at 1 gives 20.
                    capital += PageKit.Num(t["stock_qty"]) * PageKit.Num(t["cost_price"]);
                    // For the status text, disabled wins over the warning flag. For tinting below,
                    // the warning flag wins and a disabled row is greyed only when not in warning.
                    DataGridViewRow row = PageKit.AddRow(_grid, t,
                        PageKit.Str(t, "code"), PageKit.Str(t, "name"), PageKit.Str(t, "unit"),
                        PageKit.Qty(PageKit.Num(t["stock_qty"])), PageKit.Qty(PageKit.Num(t["warn_qty"])),
                        PageKit.Money(PageKit.Num(t["cost_price"])), PageKit.Lng(t["used_by"]).ToString(),
                        PageKit.Flag(t, "disabled") ? "停用" : (warn ? "低于预警" : "正常"));
                    if (warn) PageKit.Tint(row, UiKit.Danger);
                    else if (PageKit.Flag(t, "disabled")) PageKit.Tint(row, UiKit.TextHint);
                }
                _grid.ResumeLayout();
                _stat.Text = "原料 " + rows.Count + " 项　预警 " + warned + "　库存金额 ¥" + PageKit.Money(capital);
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        private JToken Selected()
        {
            // Returns whatever the current row's Tag holds as a JToken, or null when no row is
            // current.
            return _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as JToken;
        }

        private void AddMaterial()
        {
            // A null body means the dialog was cancelled, and nothing is posted.
            JObject body = MaterialEditForm.Show(this, null);
            if (body == null) return;
            try
            {
                // The list reloads whether or not Check accepts the response.
                Check(_api.Post("/api/stock/material", body));
                LoadMaterials();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        private void EditMaterial()
        {
            JToken t = Selected();
            if (t == null) { UiKit.Info(this, "请先选一项原料", "提示"); return; }
            // Hands the row's token to the dialog as a JObject. The dialog reads the snake_case
            // keys from the list while its body uses camelCase keys.
            JObject body = MaterialEditForm.Show(this, t as JObject ?? ToObj(t));
            if (body == null) return;
            try
            {
                Check(_api.Post("/api/stock/material", body));
                LoadMaterials();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        private void DeleteMaterial()
        {
            JToken t = Selected();
            if (t == null) { UiKit.Info(this, "请先选一项原料", "提示"); return; }
            string name = PageKit.Str(t, "name");
            // Nothing is sent unless the user confirms. The message names the material by its name
            // field.
            if (!UiKit.Confirm(this, "删除原料「" + name + "」？被配方引用的删不了。", "删除确认")) return;
            try
            {
                // The id is appended to the path, and the material is not put in a request body.
                Check(_api.Delete("/api/stock/material/" + PageKit.Lng(t["id"])));
                LoadMaterials();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        private static JObject ToObj(JToken t)
        {
            // A token that is already a JObject is returned as it is. Otherwise it is converted
            // with JObject.FromObject.
            return t as JObject ?? JObject.FromObject(t);
        }

        /// <summary>测试取表头。</summary>
        internal string[] ColsForTest
        {
            get
            {
                // Returns the header texts in column order, matching the array passed to
                // PageKit.Grid.
                string[] cols = new string[_grid.Columns.Count];
                for (int i = 0; i < cols.Length; i++) cols[i] = _grid.Columns[i].HeaderText;
                return cols;
            }
        }
    }
}
