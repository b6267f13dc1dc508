/*
 * Shows the stock materials list and the stock movement list, both fetched from the API and filled
 * into two grids on separate tabs. Toolbar actions work on the material in the grid's current row,
 * whose Tag is read back as its JSON. Those actions are adding, stock-in, stock-out, stock count,
 * delete and cost recalculation. Each action sends one request, then reloads whichever lists it
 * affects. Every request is wrapped the same way: a failed Check(res) ends the method silently,
 * and an ApiClientException becomes an error box. The constructor must build the toolbar and tabs
 * before adding them; OnShowPage then loads both lists.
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
    /// 库存管理。两个页签：原料档案（列表 + 入库 / 出库 / 盘点 / 成本重算）、
    /// 出入库流水（按时间、按原料查）。
    /// </summary>
    public sealed class StockPage : PageBase
    {
        /// <summary>
        /// Keyword filter, sent as the kw query parameter by LoadMaterials; pressing Enter in it
        /// reloads the list.
        /// </summary>
        private readonly TextBox _kw = PageKit.Box(112, 13, 150);
        /// <summary>
        /// When ticked, LoadMaterials adds warning=1, and toggling it reloads at once.
        /// </summary>
        private readonly CheckBox _warnOnly = new CheckBox();
        /// <summary>
        /// Materials grid; Selected and LoadFlow read the current row's Tag as that material's
        /// JToken.
        /// </summary>
        private readonly DataGridView _grid;

        /// <summary>
        /// Movement grid; each row gets its JSON passed to PageKit.AddRow like the materials grid.
        /// </summary>
        private readonly DataGridView _flow;
        /// <summary>
        /// Date range texts for the movement query; LoadFlow validates both with PageKit.TryDate
        /// before any request.
        /// </summary>
        private readonly TextBox _from = PageKit.Box(50, 8, 100);
        private readonly TextBox _to = PageKit.Box(196, 8, 100);

        /// <summary>
        /// Summary line filled by LoadMaterials with item count, warning count and stock value.
        /// </summary>
        private readonly Label _stat = new Label();
        private readonly TabControl _tabs = new TabControl();
        /// <summary>
        /// Not readonly because it is assigned in BuildBar, and a readonly field can only be set in
        /// a constructor or initializer.
        /// </summary>
        private Panel _bar;

        public StockPage(AppHost host, ApiClient api, Session session) : base(host, api, session)
        {
            // Eight widths for eight headers here and ten for ten in the movement grid; a column
            // change needs both lists edited together.
            _grid = PageKit.Grid(new[] { 74, 130, 44, 70, 70, 70, 56, 66 },
                "编码", "原料", "单位", "库存", "预警线", "成本价", "配方", "状态");
            _flow = PageKit.Grid(new[] { 96, 120, 62, 62, 62, 66, 66, 90, 66, 120 },
                "时间", "原料", "类型", "数量", "单价", "金额", "结存", "单号", "操作员", "备注");
            // Indices point at the numeric columns: stock, warn line and cost here; qty, price,
            // amount and balance in the movement grid.
            PageKit.Right(_grid, 3, 4, 5);
            PageKit.Right(_flow, 3, 4, 5, 6);

            // BuildBar has to run before Controls.Add(_bar), since _bar stays null until it does.
            BuildBar();
            BuildTabs();
            Controls.Add(_tabs);
            Controls.Add(_bar);

            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // RowIndex is -1 on the header, so only a data-row double-click loads that
                // material's movements and switches to the movement tab.
                if (e.RowIndex >= 0) { LoadFlow(true); _tabs.SelectedIndex = 1; }
            };
        }

        // 工具条：查询 / 入库 / 出库 / 盘点 / 重算成本 / + 原料 / 删除——一屏够。
        private void BuildBar()
        {
            _bar = PageKit.Bar(56);

            Label title = new Label
            {
                Text = "库存管理", AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)), Size = new Size(UiKit.Dpi(96), UiKit.Dpi(26)),
                Font = UiKit.F(12f, FontStyle.Bold), ForeColor = UiKit.TextMain
            };
            // The position is set again in DPI-scaled units so it lines up with the other bar
            // controls.
            _kw.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(13));
            _kw.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) LoadMaterials();
            };
            _warnOnly.Text = "只看预警";
            _warnOnly.Font = UiKit.FontNormal;
            _warnOnly.AutoSize = true;
            _warnOnly.ForeColor = UiKit.TextSub;
            _warnOnly.Location = new Point(UiKit.Dpi(270), UiKit.Dpi(17));
            _warnOnly.CheckedChanged += delegate { LoadMaterials(); };

            Button btnQuery = UiKit.PrimaryButton("查询", UiKit.Dpi(66), UiKit.Dpi(30));
            btnQuery.Location = new Point(UiKit.Dpi(356), UiKit.Dpi(13));
            btnQuery.Click += delegate { LoadMaterials(); };

            Button btnRefresh = UiKit.Button("刷新", UiKit.Dpi(66), UiKit.Dpi(30));
            btnRefresh.Location = new Point(UiKit.Dpi(428), UiKit.Dpi(13));
            // Refresh reloads both lists through OnShowPage, while Query reloads only the
            // materials.
            btnRefresh.Click += delegate { OnShowPage(); };

            Button btnAdd = UiKit.Button("＋原料", UiKit.Dpi(80), UiKit.Dpi(30));
            btnAdd.Location = new Point(UiKit.Dpi(500), UiKit.Dpi(13));
            btnAdd.Click += delegate { AddMaterial(); };

            Button btnIn = UiKit.QuickButton("入库", UiKit.Dpi(66), UiKit.Dpi(30));
            btnIn.Location = new Point(UiKit.Dpi(586), UiKit.Dpi(13));
            // The same MoveStock handles both directions; the flag picks prompts, endpoint and
            // remark.
            btnIn.Click += delegate { MoveStock(true); };

            Button btnOut = UiKit.QuickButton("出库", UiKit.Dpi(66), UiKit.Dpi(30));
            btnOut.Location = new Point(UiKit.Dpi(658), UiKit.Dpi(13));
            btnOut.Click += delegate { MoveStock(false); };

            Button btnCheck = UiKit.Button("盘点", UiKit.Dpi(66), UiKit.Dpi(30));
            btnCheck.Location = new Point(UiKit.Dpi(730), UiKit.Dpi(13));
            btnCheck.Click += delegate { CountStock(); };

            Button btnCost = UiKit.Button("重算成本", UiKit.Dpi(88), UiKit.Dpi(30));
            btnCost.Location = new Point(UiKit.Dpi(802), UiKit.Dpi(13));
            btnCost.Click += delegate { RecalcCost(); };

            Button btnDel = UiKit.DangerOutlineButton("删除", UiKit.Dpi(66), UiKit.Dpi(30));
            btnDel.Location = new Point(UiKit.Dpi(896), UiKit.Dpi(13));
            btnDel.Click += delegate { DeleteMaterial(); };

            // The summary label sits after the last button and is sized to hold the longest
            // summary text.
            _stat.AutoSize = false;
            _stat.Location = new Point(UiKit.Dpi(972), UiKit.Dpi(18));
            _stat.Size = new Size(UiKit.Dpi(360), UiKit.Dpi(22));
            _stat.Font = UiKit.F(9f);
            _stat.ForeColor = UiKit.TextSub;

            _bar.Controls.Add(title);
            _bar.Controls.Add(_kw);
            _bar.Controls.Add(_warnOnly);
            _bar.Controls.Add(btnQuery);
            _bar.Controls.Add(btnRefresh);
            _bar.Controls.Add(btnAdd);
            _bar.Controls.Add(btnIn);
            _bar.Controls.Add(btnOut);
            _bar.Controls.Add(btnCheck);
            _bar.Controls.Add(btnCost);
            _bar.Controls.Add(btnDel);
            _bar.Controls.Add(_stat);
        }

        private void BuildTabs()
        {
            _tabs.Dock = DockStyle.Fill;
            UiKit.StyleTabs(_tabs, false);

            TabPage t1 = new TabPage("原料档案") { BackColor = UiKit.Bg, Padding = new Padding(UiKit.Dpi(6)) };
            t1.Controls.Add(_grid);

            TabPage t2 = new TabPage("出入库流水") { BackColor = UiKit.Bg, Padding = new Padding(UiKit.Dpi(6)) };
            Panel stripF = new Panel { Dock = DockStyle.Top, Height = UiKit.Dpi(40) };
            stripF.Controls.Add(PageKit.Cap("从", 2, 8, 20));
            _from.Location = new Point(UiKit.Dpi(26), UiKit.Dpi(8));
            // From defaults to seven days before now and To to today, so the first LoadFlow covers
            // the last week.
            _from.Text = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
            stripF.Controls.Add(PageKit.Cap("到", 136, 8, 20));
            _to.Location = new Point(UiKit.Dpi(160), UiKit.Dpi(8));
            _to.Text = PageKit.Today();
            Button btnQ = UiKit.Button("查询", UiKit.Dpi(66), UiKit.Dpi(28));
            btnQ.Location = new Point(UiKit.Dpi(306), UiKit.Dpi(8));
            btnQ.Click += delegate { LoadFlow(); };
            Button btnOne = UiKit.QuickButton("只看选中原料", UiKit.Dpi(118), UiKit.Dpi(28));
            btnOne.Location = new Point(UiKit.Dpi(380), UiKit.Dpi(8));
            btnOne.Click += delegate { LoadFlow(true); };
            // The hint lists the same type codes that BizText translates for the movement grid.
            Label tip = new Label
            {
                Text = "类型：in 入库 / out 出库 / count 盘点 / sale 销售扣减 / return 退菜回补 / init 期初",
                AutoSize = false, Location = new Point(UiKit.Dpi(508), UiKit.Dpi(11)),
                Size = new Size(UiKit.Dpi(560), UiKit.Dpi(22)),
                Font = UiKit.F(8.5f), ForeColor = UiKit.TextHint
            };
            stripF.Controls.Add(_from);
            stripF.Controls.Add(_to);
            stripF.Controls.Add(btnQ);
            stripF.Controls.Add(btnOne);
            stripF.Controls.Add(tip);
            t2.Controls.Add(_flow);
            t2.Controls.Add(stripF);

            _tabs.TabPages.Add(t1);
            _tabs.TabPages.Add(t2);
        }

        /// <summary>
        /// Used both when the page is shown and by the Refresh button; the movement list loads
        /// unfiltered.
        /// </summary>
        public override void OnShowPage()
        {
            LoadMaterials();
            LoadFlow();
        }

        /// <summary>
        /// Builds the query string by hand: first records whether '?' is still unused. Keyword beef
        /// with the box ticked gives ?kw=beef&amp;warning=1; an empty keyword with the box ticked
        /// gives ?warning=1.
        /// </summary>
        private void LoadMaterials()
        {
            string path = "/api/stock/materials";
            string kw = _kw.Text.Trim();
            bool first = true;
            if (kw.Length > 0) { path += "?kw=" + Uri.EscapeDataString(kw); first = false; }
            if (_warnOnly.Checked) path += (first ? "?" : "&") + "warning=1";
            try
            {
                ApiResult res = _api.Get(path);
                if (!Check(res)) return;
                // Data that is not an array is treated as an empty list, so the grid is still
                // cleared and the summary shows 0 items.
                JArray arr = res.Data as JArray ?? new JArray();
                _grid.Rows.Clear();
                _grid.SuspendLayout();
                int warn = 0;
                double value = 0;
                foreach (JToken m in arr)
                {
                    bool lowWarn = PageKit.Flag(m, "warning");
                    if (lowWarn) warn++;
                    // Stock value is the sum of quantity times cost price, for example 12.5 × 8 =
                    // 100 for one material.
                    value += PageKit.Num(m["stock_qty"]) * PageKit.Num(m["cost_price"]);
                    // The status text tests disabled before the warning, while the tint below
                    // tests the warning first. A disabled item under its warn line therefore reads
                    // 停用 but is tinted Danger.
                    DataGridViewRow row = PageKit.AddRow(_grid, m,
                        PageKit.Str(m, "code"), PageKit.Str(m, "name"), PageKit.Str(m, "unit"),
                        PageKit.Qty(PageKit.Num(m["stock_qty"])), PageKit.Qty(PageKit.Num(m["warn_qty"])),
                        PageKit.Money(PageKit.Num(m["cost_price"])), PageKit.Lng(m["used_by"]).ToString(),
                        PageKit.Flag(m, "disabled") ? "停用" : lowWarn ? "低于预警" : "正常");
                    if (lowWarn) PageKit.Tint(row, UiKit.Danger);
                    else if (PageKit.Flag(m, "disabled")) PageKit.Tint(row, UiKit.TextHint);
                }
                _grid.ResumeLayout();
                // The count is the number of array elements, including disabled items.
                _stat.Text = "原料 " + arr.Count + " 项　预警 " + warn + "　库存金额 ¥" + PageKit.Money(value);
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private void LoadFlow(bool onlySelected = false)
        {
            string from, to;
            // If either date fails to parse, an error box is shown and no request is sent.
            if (!PageKit.TryDate(_from.Text, out from) || !PageKit.TryDate(_to.Text, out to))
            { UiKit.Error(this, "日期格式应为 2026-10-25"); return; }
            string path = "/api/stock/flow?from=" + from + "&to=" + to;
            // Only "只看选中原料" and a double-click on a material narrow the flow to the current row.
            JToken sel = _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as JToken;
            // With onlySelected set but no current row, the query falls back to the whole date
            // range for all materials.
            if (onlySelected && sel != null) path += "&materialId=" + PageKit.Lng(sel["id"]);
            try
            {
                ApiResult res = _api.Get(path);
                if (!Check(res)) return;
                JArray arr = res.Data as JArray ?? new JArray();
                _flow.Rows.Clear();
                _flow.SuspendLayout();
                foreach (JToken f in arr)
                {
                    double qty = PageKit.Num(f["qty"]);
                    DataGridViewRow row = PageKit.AddRow(_flow, f,
                        PageKit.ShortTime(PageKit.Str(f, "create_time")), PageKit.Str(f, "material_name"),
                        BizText(PageKit.Str(f, "biz_type")), PageKit.Qty(qty),
                        PageKit.Money(PageKit.Num(f["price"])), PageKit.Money(PageKit.Num(f["amount"])),
                        PageKit.Qty(PageKit.Num(f["balance_qty"])), PageKit.Str(f, "biz_no"),
                        PageKit.Str(f, "operator"), PageKit.Str(f, "remark"));
                    // Rows with a negative quantity are shown in the secondary text colour.
                    if (qty < 0) PageKit.Tint(row, UiKit.TextSub);
                }
                _flow.ResumeLayout();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        /// <summary>
        /// Translates a movement type code into its display text; unknown codes pass through
        /// unchanged, and a null code returns null through the default branch.
        /// </summary>
        private static string BizText(string type)
        {
            switch (type)
            {
                case "in": return "入库";
                case "out": return "出库";
                case "count": return "盘点";
                case "sale": return "销售扣减";
                case "return": return "退菜回补";
                case "init": return "期初";
                default: return type;
            }
        }

        private JToken Selected()
        {
            // Returns null when no row is current or its Tag is not a JToken; callers treat null
            // as nothing selected.
            return _grid.CurrentRow == null ? null : _grid.CurrentRow.Tag as JToken;
        }

        private void AddMaterial()
        {
            // A null argument opens the form for a new material; a null result ends the method
            // without a request.
            JObject payload = MaterialEditForm.Show(this, null);
            if (payload == null) return;
            try
            {
                ApiResult res = _api.Post("/api/stock/material", payload);
                if (!Check(res)) return;
                UiKit.Info(this, "原料已建档");
                // Only the materials list is reloaded, since a new material adds no movements
                // here.
                LoadMaterials();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private void DeleteMaterial()
        {
            JToken m = Selected();
            if (m == null) { UiKit.Info(this, "请先选一项原料"); return; }
            string name = PageKit.Str(m, "name");
            // The confirmation says the material's movements are deleted too and that items used
            // by a recipe cannot be deleted; a server refusal arrives through Check.
            if (!UiKit.Confirm(this, "删除原料「" + name + "」？会连同它的流水一起删掉（被配方引用的删不了）。", "删除确认"))
                return;
            try
            {
                ApiResult res = _api.Delete("/api/stock/material/" + PageKit.Lng(m["id"]));
                if (!Check(res)) return;
                UiKit.Info(this, "已删除");
                LoadMaterials();
                // Both lists reload because the deleted material's movement rows are gone as well.
                LoadFlow();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private void MoveStock(bool stockIn)
        {
            JToken m = Selected();
            // With nothing selected, the user is sent back to the materials tab before returning.
            if (m == null) { UiKit.Info(this, "请先在「原料档案」里选一项原料"); _tabs.SelectedIndex = 0; return; }
            string name = PageKit.Str(m, "name");
            string unit = PageKit.Str(m, "unit");
            string input = MainForm.PromptText(stockIn ? "入库" : "出库",
                name + "　" + (stockIn ? "入库数量" : "出库数量") + "（" + unit + "）", "", false);
            if (input == null) return;
            double qty;
            // The quantity must parse as a number under the current culture and be above zero; 0,
            // -1 or text are rejected before any request.
            if (!double.TryParse(input, out qty) || qty <= 0) { UiKit.Error(this, "数量需大于 0"); return; }

            JObject body = new JObject();
            JObject item = new JObject { { "materialId", PageKit.Lng(m["id"]) }, { "qty", qty } };
            if (stockIn)
            {
                // The price prompt appears only for stock-in, and cancelling it aborts the whole
                // stock-in.
                string priceInput = MainForm.PromptText("入库单价",
                    name + " 每" + unit + "进价（留空按现成本价 ¥" + PageKit.Money(PageKit.Num(m["cost_price"])) + "）", "", false);
                if (priceInput == null) return;
                double price;
                // A blank, unparsable or non-positive price leaves the price field out of the item
                // instead of raising an error.
                if (priceInput.Trim().Length > 0 && double.TryParse(priceInput, out price) && price > 0) item["price"] = price;
            }
            // The endpoint takes a list of items, but this page always sends exactly one.
            body["items"] = new JArray { item };
            body["remark"] = stockIn ? "手工入库" : "手工出库";
            try
            {
                ApiResult res = _api.Post(stockIn ? "/api/stock/in" : "/api/stock/out", body);
                if (!Check(res)) return;
                // The document number shown comes from bizNo in the response data.
                UiKit.Info(this, (stockIn ? "入库" : "出库") + "成功，单号 " + PageKit.Str(res.Data, "bizNo"));
                LoadMaterials();
                LoadFlow();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private void CountStock()
        {
            JToken m = Selected();
            if (m == null) { UiKit.Info(this, "请先在「原料档案」里选一项原料"); _tabs.SelectedIndex = 0; return; }
            string name = PageKit.Str(m, "name");
            string unit = PageKit.Str(m, "unit");
            double book = PageKit.Num(m["stock_qty"]);
            string input = MainForm.PromptText("盘点",
                name + "　账面 " + PageKit.Qty(book) + unit + "，实盘数量？", PageKit.Qty(book), false);
            if (input == null) return;
            double counted;
            // Unlike MoveStock, zero is allowed here because an empty shelf is a valid count; only
            // negatives and non-numbers are rejected.
            if (!double.TryParse(input, out counted) || counted < 0) { UiKit.Error(this, "实盘数量需不小于 0"); return; }
            JArray items = new JArray
            {
                new JObject { { "materialId", PageKit.Lng(m["id"]) }, { "countedQty", counted } }
            };
            JObject body = new JObject { { "items", items }, { "remark", "手工盘点" } };
            try
            {
                ApiResult res = _api.Post("/api/stock/check", body);
                if (!Check(res)) return;
                JArray diffs = res.Data["diffs"] as JArray;
                // Only the first diff is read, matching the single item sent; a missing or empty
                // diffs list is shown as 0.
                double diff = diffs == null || diffs.Count == 0 ? 0 : PageKit.Num(diffs[0]["diff"]);
                // A positive difference gets an explicit plus sign, for example +3; a negative
                // value shows its own minus sign.
                UiKit.Info(this, "盘点完成，差异 " + (diff > 0 ? "+" : "") + PageKit.Qty(diff) + unit);
                LoadMaterials();
                LoadFlow();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private void RecalcCost()
        {
            // Asks for confirmation before the server overwrites recipe-based costs for all
            // dishes.
            if (!UiKit.Confirm(this, "按配方（BOM）重算所有菜的原料成本？会覆盖菜品档案里的成本价。", "重算确认")) return;
            try
            {
                // The request body is an empty object, so no selection or filter is sent and the
                // scope is the whole dish catalogue.
                ApiResult res = _api.Post("/api/stock/cost-all", new JObject());
                if (!Check(res)) return;
                UiKit.Info(this, "已重算 " + PageKit.Int(res.Data["count"]) + " 道菜的成本");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }
    }
}
