/*
 * Two dish sold-out screens and a small quantity dialog, all writing to POST /api/menu/sold-out
 * and reloading their grid after each successful call. SoldOutDialog lists only enabled dishes and
 * can send either a today's-remaining quantity, collected through LimitDialog, or an explicit
 * soldOut flag. LimitDialog checks that the quantity is a non-negative number and returns it with
 * a date string through its static Ask. SoldOutPage lists every dish, disabled ones included,
 * flips one row's flag, or sets or clears the flag for a whole category in one request. Each
 * action reads the dish's JSON from the row's Tag, and a _busy flag stops category-list rebuilds
 * from firing extra dish loads.
 */
#nullable enable

using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 沽清快捷。
    ///
    /// 这里改的是今日剩余份数和沽清状态，不是菜谱的上/下架（disabled）；已停用的菜不在此列出。
    /// </summary>
    internal sealed class SoldOutDialog : BrandForm
    {
        private readonly ApiClient _api;
        private readonly ComboBox _cat = new ComboBox();
        private readonly TextBox _kw = UiKit.Input(UiKit.Dpi(150));
        private readonly DataGridView _grid;
        private readonly Label _stat = new Label();
        /// <summary>
        /// Holds the last category array loaded; it stays empty, or is reset to empty, when loading
        /// fails.
        /// </summary>
        private JArray _cats = new JArray();
        /// <summary>
        /// True only while LoadCategories refills _cat, so the SelectedIndexChanged handler skips
        /// LoadDishes; the Load handler then calls LoadDishes itself once.
        /// </summary>
        private bool _busy;

        internal SoldOutDialog(ApiClient api)
        {
            _api = api;
            Text = "沽清（还剩几份）";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(780), UiKit.Dpi(560));
            MinimumSize = new Size(UiKit.Dpi(680), UiKit.Dpi(420));

            // Four columns: dish, price, status and remaining; indexes 1 and 3 (price and
            // remaining) are passed to PageKit.Right.
            _grid = PageKit.Grid(new[] { 200, 100, 110, 100 }, "菜品", "售价", "状态", "剩余");
            // Undocked but anchored on all four sides, so the grid stretches on resize while
            // staying between the 56-pixel bar and the 56-pixel footer (56 + 448 + 56 = 560, the
            // client height).
            _grid.Dock = DockStyle.None;
            _grid.Location = new Point(0, UiKit.Dpi(56));
            _grid.Size = new Size(UiKit.Dpi(780), UiKit.Dpi(448));
            _grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            PageKit.Right(_grid, 1, 3);
            // Header double-clicks have RowIndex -1 and are ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) SetLimit(_grid.Rows[e.RowIndex]); };

            Controls.Add(BuildBar());
            Controls.Add(_grid);
            Controls.Add(BuildFoot());

            // Categories load before dishes so the combo already holds its 'all' entry when the
            // dish query reads SelectedCat.
            Load += (s, e) =>
            {
                // A failure to darken the title bar is swallowed so the dialog still opens and
                // loads.
                try { UiKit.DarkTitleBar(this); } catch (Exception) { }
                LoadCategories();
                LoadDishes();
            };
        }

        // ---- 工具条 ----
        private Panel BuildBar()
        {
            var bar = PageKit.Bar(56);
            var t = new Label
            {
                Text = "沽清 · 还剩几份",
                AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(16)),
                Size = new Size(UiKit.Dpi(140), UiKit.Dpi(24)),
                Font = UiKit.F(12f, FontStyle.Bold),
                ForeColor = UiKit.TextMain
            };
            _cat.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(_cat);
            _cat.Location = new Point(UiKit.Dpi(166), UiKit.Dpi(13));
            _cat.Width = UiKit.Dpi(140);
            // Guarded by _busy so rebuilding the item list in LoadCategories does not start one
            // reload per change.
            _cat.SelectedIndexChanged += (s, e) => { if (!_busy) LoadDishes(); };

            _kw.Location = new Point(UiKit.Dpi(316), UiKit.Dpi(13));
            // Enter in the keyword box runs the same query as the button.
            _kw.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) LoadDishes(); };
            var find = UiKit.PrimaryButton("查询", UiKit.Dpi(70), UiKit.Dpi(30));
            find.Location = new Point(UiKit.Dpi(474), UiKit.Dpi(13));
            find.Click += (s, e) => LoadDishes();

            _stat.AutoSize = false;
            _stat.Location = new Point(UiKit.Dpi(556), UiKit.Dpi(18));
            _stat.Size = new Size(UiKit.Dpi(220), UiKit.Dpi(22));
            _stat.Font = UiKit.F(9f);
            _stat.ForeColor = UiKit.TextSub;
            // This hint is replaced by the counts after the first successful dish load.
            _stat.Text = "双击一行改剩余数";

            bar.Controls.Add(t);
            bar.Controls.Add(_cat);
            bar.Controls.Add(_kw);
            bar.Controls.Add(find);
            bar.Controls.Add(_stat);
            return bar;
        }

        // ---- 底部按钮 ----
        private Panel BuildFoot()
        {
            var foot = new Panel { Dock = DockStyle.Bottom, Height = UiKit.Dpi(56), BackColor = UiKit.CardBg };
            // Draws a one-pixel divider along the footer's top edge.
            foot.Paint += (s, e) =>
            {
                using (var pen = new Pen(UiKit.Divider))
                    e.Graphics.DrawLine(pen, 0, 0, foot.Width, 0);
            };
            var set = UiKit.PrimaryButton("设剩余数…", UiKit.Dpi(110), UiKit.Dpi(34));
            set.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(11));
            // Current() can be null when no row is selected; SetLimit then shows a hint instead of
            // opening the dialog.
            set.Click += (s, e) => SetLimit(Current());

            var off = UiKit.DangerOutlineButton("立即沽清", UiKit.Dpi(100), UiKit.Dpi(34));
            off.Location = new Point(UiKit.Dpi(134), UiKit.Dpi(11));
            // Sends soldOut true for the current row; the cancel button below sends false.
            off.Click += (s, e) => Toggle(Current(), true);

            var back = UiKit.Button("取消估清", UiKit.Dpi(100), UiKit.Dpi(34));
            back.Location = new Point(UiKit.Dpi(242), UiKit.Dpi(11));
            back.Click += (s, e) => Toggle(Current(), false);

            var close = UiKit.Button("关闭", UiKit.Dpi(90), UiKit.Dpi(34));
            close.DialogResult = DialogResult.Cancel;
            close.Click += (s, e) => Close();
            // The close button's Left is set only here, keeping it 16 pixels from the right edge
            // whenever the footer resizes.
            foot.Resize += (s, e) => { close.Left = foot.ClientSize.Width - close.Width - UiKit.Dpi(16); };
            close.Top = UiKit.Dpi(11);

            foot.Controls.Add(set);
            foot.Controls.Add(off);
            foot.Controls.Add(back);
            foot.Controls.Add(close);
            // Esc closes the dialog through this button.
            CancelButton = close;
            return foot;
        }

        // ---- 数据 ----
        private void LoadCategories()
        {
            // A non-Ok result keeps the previous _cats, while an exception resets it to empty;
            // either way the combo is rebuilt with at least the 'all' entry.
            try
            {
                ApiResult rs = _api.Get("/api/menu/categories?all=1");
                if (rs.Ok)
                    _cats = rs.Data as JArray ?? new JArray();
            }
            catch (ApiClientException)
            {
                _cats = new JArray();
            }

            // Raised while the combo is refilled so that SelectedIndex changes do not trigger
            // LoadDishes.
            _busy = true;
            try
            {
                _cat.Items.Clear();
                // Id 0 is the 'all categories' entry; SelectedCat returns 0 for it, and no
                // categoryId is added to the query.
                _cat.Items.Add(new CatPick(0, "全部品类"));
                foreach (JToken c in _cats)
                    _cat.Items.Add(new CatPick(PageKit.Lng(c["id"]), PageKit.Str(c, "name")));
                _cat.SelectedIndex = 0;
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Returns 0 both when nothing is selected and when the 'all' entry is selected.
        /// </summary>
        private long SelectedCat() =>
            _cat.SelectedItem is CatPick p ? p.Id : 0;

        private void LoadDishes()
        {
            // Disabled dishes are requested but skipped in the loop below, so this dialog never
            // lists them.
            string path = "/api/menu/dishes?includeDisabled=1";
            long catId = SelectedCat();
            if (catId > 0) path += "&categoryId=" + catId;
            string kw = _kw.Text.Trim();
            // The keyword is URL-escaped, so spaces or '&' in it cannot break the query string.
            if (kw.Length > 0) path += "&kw=" + Uri.EscapeDataString(kw);
            try
            {
                ApiResult rs = _api.Get(path);
                // On a non-Ok result the error is shown and the grid keeps its previous rows.
                if (!rs.Ok)
                {
                    UiKit.Error(this, rs.Message, "错误");
                    return;
                }
                var arr = rs.Data as JArray ?? new JArray();
                int limited = 0, off = 0;
                _grid.SuspendLayout();
                _grid.Rows.Clear();
                foreach (JToken it in arr)
                {
                    // Disabled dishes are dropped before counting, so every count below covers
                    // enabled dishes only.
                    if (PageKit.Flag(it, "disabled")) continue;
                    // A negative limit_qty means no limit. For example, limit 3 and not sold gives
                    // '限量在售' and '3 份'; limit -1 gives '在售' and '不限'; sold_out overrides the
                    // status whatever the limit is.
                    double limit = PageKit.Num(it["limit_qty"]);
                    bool sold = PageKit.Flag(it, "sold_out");
                    // limited counts only dishes with a limit that are not yet sold out; off
                    // counts every sold-out dish.
                    if (limit >= 0 && !sold) limited++;
                    if (sold) off++;
                    string status = sold ? "已沽清" : limit >= 0 ? "限量在售" : "在售";
                    string left = limit >= 0 ? PageKit.Qty(limit) + " 份" : "不限";
                    DataGridViewRow row = PageKit.AddRow(_grid, it,
                        PageKit.Str(it, "name"),
                        PageKit.Money(PageKit.Num(it["price"])),
                        status, left);
                    // Sold-out rows are tinted with the danger colour.
                    if (sold) PageKit.Tint(row, UiKit.Danger);
                }
                _grid.ResumeLayout();
                // The total uses the grid's row count, which excludes the skipped disabled dishes.
                _stat.Text = "共 " + _grid.Rows.Count + " 道　限量 " + limited + "　沽清 " + off;
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        private DataGridViewRow? Current() => _grid.CurrentRow;

        /// <summary>列头文字，单元测试用。</summary>
        internal string[] ColumnHeadersForTest()
        {
            var outp = new System.Collections.Generic.List<string>();
            foreach (DataGridViewColumn c in _grid.Columns)
                outp.Add(c.HeaderText ?? "");
            return outp.ToArray();
        }

        private void SetLimit(DataGridViewRow? row)
        {
            // Any row whose Tag is not a JToken, or no row at all, gets a hint and no request.
            if (!(row?.Tag is JToken it))
            {
                UiKit.Info(this, "先点一行，再设剩余数", "提示");
                return;
            }
            string name = PageKit.Str(it, "name");
            // The dialog is prefilled with the current limit; on cancel, nothing is sent.
            if (!LimitDialog.Ask(this, name, PageKit.Num(it["limit_qty"]), out double qty, out string date))
                return;
            // Sends the dish id with the new quantity and the date returned by the dialog; no
            // soldOut field is included.
            var body = new JObject
            {
                ["id"] = PageKit.Lng(it["id"]),
                ["limitQty"] = qty,
                ["limitDate"] = date
            };
            try
            {
                ApiResult rs = _api.Post("/api/menu/sold-out", body);
                if (!rs.Ok) { UiKit.Error(this, rs.Message, "错误"); return; }
                // Reloads so the grid shows the server's new state rather than editing the row
                // locally.
                LoadDishes();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// Unlike SoldOutPage.ToggleOne, this sends the requested state as given instead of
        /// flipping the row's current flag.
        /// </summary>
        private void Toggle(DataGridViewRow? row, bool soldOut)
        {
            if (!(row?.Tag is JToken it))
            {
                UiKit.Info(this, "先点一行，再操作", "提示");
                return;
            }
            var body = new JObject
            {
                ["id"] = PageKit.Lng(it["id"]),
                ["soldOut"] = soldOut
            };
            try
            {
                ApiResult rs = _api.Post("/api/menu/sold-out", body);
                if (!rs.Ok) { UiKit.Error(this, rs.Message, "错误"); return; }
                LoadDishes();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// A combo entry whose ToString supplies the displayed name while Id carries the category
        /// id.
        /// </summary>
        private sealed class CatPick
        {
            internal readonly long Id;
            private readonly string _text;
            internal CatPick(long id, string text) { Id = id; _text = text; }
            public override string ToString() => _text;
        }
    }

    /// <summary>
    /// 设置「今日剩余」。
    ///
    /// 份数须填 0 或更大的数字；确定时带上今天的日期一起返回给调用方。
    /// </summary>
    internal sealed class LimitDialog : BrandForm
    {
        private readonly TextBox _qty = UiKit.Input(UiKit.Dpi(110));
        private double _outQty;          // 给调用方读的新值
        private string _outDate = "";    // 同上

        internal LimitDialog(string dishName, double qty)
        {
            Text = "沽清 · " + dishName;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(420), UiKit.Dpi(168));

            var l1 = new Label
            {
                Text = "今日还剩",
                AutoSize = false,
                Location = new Point(UiKit.Dpi(24), UiKit.Dpi(24)),
                Size = new Size(UiKit.Dpi(76), UiKit.Dpi(24)),
                ForeColor = UiKit.TextSub
            };
            _qty.Location = new Point(UiKit.Dpi(110), UiKit.Dpi(20));
            // A negative quantity (no limit) shows an empty box.
            _qty.Text = qty >= 0 ? PageKit.Qty(qty) : "";

            var l2 = new Label
            {
                Text = "卖完自动停售；这是今日剩余，过了夜里 0 点自动恢复，\r\n不用手动改回来。",
                AutoSize = false,
                Location = new Point(UiKit.Dpi(24), UiKit.Dpi(66)),
                Size = new Size(UiKit.Dpi(372), UiKit.Dpi(40)),
                Font = UiKit.F(9f),
                ForeColor = UiKit.TextHint
            };
            var ok = UiKit.PrimaryButton("确定", UiKit.Dpi(100), UiKit.Dpi(34));
            ok.Location = new Point(UiKit.Dpi(190), UiKit.Dpi(112));
            // The OK button has no DialogResult, so invalid input keeps the dialog open;
            // AcceptButton makes Enter run Accept as well.
            ok.Click += (s, e) => Accept();
            var no = UiKit.Button("取消", UiKit.Dpi(90), UiKit.Dpi(34));
            no.Location = new Point(UiKit.Dpi(306), UiKit.Dpi(112));
            no.DialogResult = DialogResult.Cancel;

            Controls.Add(l1);
            Controls.Add(_qty);
            Controls.Add(l2);
            Controls.Add(ok);
            Controls.Add(no);
            AcceptButton = ok;
            CancelButton = no;
        }

        private void Accept()
        {
            // Empty, non-numeric or negative input is rejected; '0' and '2.5' are accepted.
            // double.TryParse uses the current culture's number format.
            string s = (_qty.Text ?? "").Trim();
            if (s.Length == 0 || !double.TryParse(s, out double v) || v < 0)
            {
                UiKit.Error(this, "剩余份数请填 0 或更大的数字", "错误");
                return;
            }
            _outQty = v;
            // The date is the string ExpireChoices.Today returns for today's date, captured when
            // OK is pressed.
            _outDate = ExpireChoices.Today(DateTime.Today);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Shows the dialog modally and disposes it afterwards. On any result other than OK it
        /// returns false with outQty -1 and an empty outDate; otherwise it returns the values
        /// Accept stored.
        /// </summary>
        internal static bool Ask(IWin32Window owner, string dishName, double qty, out double outQty, out string outDate)
        {
            using (var dlg = new LimitDialog(dishName, qty))
            {
                if (dlg.ShowDialog(owner) != DialogResult.OK)
                {
                    outQty = -1;
                    outDate = "";
                    return false;
                }
                outQty = dlg._outQty;
                outDate = dlg._outDate;
                return true;
            }
        }
    }

    /// <summary>
    /// 沽清 / 恢复在售。
    ///
    /// 不走编辑弹窗——那是菜谱库的事。这里就是一开关：整行按钮直接调
    /// POST /api/menu/sold-out，传 soldOut，按分类批量或单道。
    /// </summary>
    public sealed class SoldOutPage : GarnoVik.App.Forms.PageBase
    {
        /// <summary>
        /// The position given here is overwritten in BuildBar.
        /// </summary>
        private readonly ComboBox _cat = PageKit.Combo(50, 13, 150);
        private readonly TextBox _kw = PageKit.Box(266, 13, 160);
        private readonly DataGridView _grid;
        private readonly Label _stat = new Label();
        /// <summary>
        /// Assigned in BuildBar, which the constructor calls before the bar is added.
        /// </summary>
        private Panel _bar = null!;
        private JArray _cats = new JArray();
        /// <summary>
        /// Set during LoadCategories in OnShowPage so that refilling the combo does not also reload
        /// dishes.
        /// </summary>
        private bool _busy;

        public SoldOutPage(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            // Eight columns: sequence, dish, code, category, price, status, stock mode and stock;
            // indexes 4 and 7 go to PageKit.Right.
            _grid = PageKit.Grid(new[] { 40, 150, 90, 90, 74, 74, 74, 90 },
                "序", "菜品", "编码", "分类", "售价", "状态", "扣料", "库存");
            PageKit.Right(_grid, 4, 7);
            BuildBar();
            Controls.Add(_grid);      // 先加 Fill，再加 Top 的条：没 Dock 的控件会压到 Fill 上面
            Controls.Add(_bar);

            // A double-click flips the clicked row's sold-out state immediately, with no
            // confirmation.
            _grid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex >= 0) ToggleOne(_grid.Rows[e.RowIndex]);
            };
        }

        private void BuildBar()
        {
            _bar = PageKit.Bar(56);
            var t = new Label
            {
                Text = "沽清管理",
                AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)),
                Size = new Size(UiKit.Dpi(96), UiKit.Dpi(26)),
                Font = UiKit.F(12f, FontStyle.Bold),
                ForeColor = UiKit.TextMain
            };
            _cat.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(13));
            _cat.SelectedIndexChanged += (s, e) => { if (!_busy) LoadDishes(); };

            _kw.Location = new Point(UiKit.Dpi(270), UiKit.Dpi(13));
            _kw.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) LoadDishes(); };
            var find = UiKit.PrimaryButton("查询", UiKit.Dpi(70), UiKit.Dpi(30));
            find.Location = new Point(UiKit.Dpi(438), UiKit.Dpi(13));
            find.Click += (s, e) => LoadDishes();
            var refresh = UiKit.Button("刷新", UiKit.Dpi(70), UiKit.Dpi(30));
            refresh.Location = new Point(UiKit.Dpi(514), UiKit.Dpi(13));
            // Refresh reloads categories, keeping the current selection, and then dishes.
            refresh.Click += (s, e) => OnShowPage();

            var one = UiKit.Button("沽清 / 恢复", UiKit.Dpi(110), UiKit.Dpi(30));
            one.Location = new Point(UiKit.Dpi(600), UiKit.Dpi(13));
            // Does nothing when no row is current.
            one.Click += (s, e) => { if (_grid.CurrentRow != null) ToggleOne(_grid.CurrentRow); };
            var all = UiKit.DangerOutlineButton("本类全部沽清", UiKit.Dpi(120), UiKit.Dpi(30));
            all.Location = new Point(UiKit.Dpi(716), UiKit.Dpi(13));
            all.Click += (s, e) => Batch(true);
            var none = UiKit.Button("本类全部恢复", UiKit.Dpi(120), UiKit.Dpi(30));
            none.Location = new Point(UiKit.Dpi(842), UiKit.Dpi(13));
            none.Click += (s, e) => Batch(false);

            _stat.AutoSize = false;
            _stat.Location = new Point(UiKit.Dpi(976), UiKit.Dpi(18));
            _stat.Size = new Size(UiKit.Dpi(420), UiKit.Dpi(22));
            _stat.Font = UiKit.F(9f);
            _stat.ForeColor = UiKit.TextSub;

            _bar.Controls.Add(t);
            _bar.Controls.Add(_cat);
            _bar.Controls.Add(_kw);
            _bar.Controls.Add(find);
            _bar.Controls.Add(refresh);
            _bar.Controls.Add(one);
            _bar.Controls.Add(all);
            _bar.Controls.Add(none);
            _bar.Controls.Add(_stat);
        }

        /// <summary>
        /// LoadCategories runs with _busy set so its SelectedIndex change does not load dishes, and
        /// the finally block clears the flag even if it throws; then LoadDishes runs exactly once.
        /// </summary>
        public override void OnShowPage()
        {
            _busy = true;
            try { LoadCategories(); }
            finally { _busy = false; }
            LoadDishes();
        }

        private void LoadCategories()
        {
            try
            {
                ApiResult rs = _api.Get("/api/menu/categories?all=1");
                // A non-Ok result returns quietly and leaves the combo unchanged; an exception
                // shows an error and does the same.
                if (!rs.Ok) return;
                _cats = rs.Data as JArray ?? new JArray();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
                return;
            }
            // The selected id is remembered before the rebuild. For example, if id 7 was selected
            // and sits at index 3 in the new list, index 3 is reselected; if id 7 is gone, idx
            // stays 0 ('all').
            long keep = _cat.SelectedItem is CatItem ci ? ci.Id : 0;
            _cat.Items.Clear();
            _cat.Items.Add(new CatItem { Id = 0, Name = "全部品类" });
            foreach (JToken c in _cats)
                _cat.Items.Add(new CatItem { Id = PageKit.Lng(c["id"]), Name = PageKit.Str(c, "name") });
            int idx = 0;
            for (int i = 0; i < _cat.Items.Count; i++)
                if (((CatItem)_cat.Items[i]).Id == keep) idx = i;
            _cat.SelectedIndex = idx;
        }

        private long SelectedCat() =>
            _cat.SelectedItem is CatItem ci ? ci.Id : 0;

        private void LoadDishes()
        {
            // includeDisabled=1 让已停用的菜在这里也列出来。
            string path = "/api/menu/dishes?includeDisabled=1";
            long catId = SelectedCat();
            if (catId > 0) path += "&categoryId=" + catId;
            string kw = _kw.Text.Trim();
            if (kw.Length > 0) path += "&kw=" + Uri.EscapeDataString(kw);
            try
            {
                ApiResult rs = _api.Get(path);
                // If Check rejects the result, the method returns before the grid is touched.
                if (!Check(rs)) return;
                var arr = rs.Data as JArray ?? new JArray();
                _grid.Rows.Clear();
                _grid.SuspendLayout();
                int sold = 0, shown = 0;
                foreach (JToken it in arr)
                {
                    // shown is the 1-based number displayed in the first column.
                    shown++;
                    bool isSold = PageKit.Flag(it, "sold_out");
                    bool off = PageKit.Flag(it, "disabled");
                    if (isSold) sold++;
                    // Sold out takes priority over disabled; disabled rows that are not sold out
                    // are dimmed with the hint colour.
                    string status = isSold ? "已沽清" : off ? "已停用" : "在售";
                    var row = PageKit.AddRow(_grid, it,
                        shown.ToString(),
                        PageKit.Str(it, "name"),
                        PageKit.Str(it, "code"),
                        PageKit.Str(it, "category_name"),
                        PageKit.Money(PageKit.Num(it["price"])),
                        status,
                        StockModeText(PageKit.Str(it, "stock_mode")),
                        PageKit.Qty(PageKit.Num(it["stock_qty"])));
                    if (isSold) PageKit.Tint(row, UiKit.Danger);
                    else if (off) PageKit.Tint(row, UiKit.TextHint);
                }
                _grid.ResumeLayout();
                // arr.Count includes disabled dishes, because this page skips none of them.
                _stat.Text = "共 " + arr.Count + " 道　沽清 " + sold + "　双击行可快速切换";
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// Any value other than 'bom' or 'self', including an empty one, is shown as '不扣料'.
        /// </summary>
        private static string StockModeText(string mode)
        {
            switch (mode)
            {
                case "bom": return "按配方";
                case "self": return "按单品";
                default: return "不扣料";
            }
        }

        private void ToggleOne(DataGridViewRow? row)
        {
            if (!(row?.Tag is JToken it)) return;
            // The new state is the opposite of sold_out as it was when the grid was loaded, and
            // the message uses that old value: a dish that was sold out reports '已恢复在售'.
            bool soldOut = PageKit.Flag(it, "sold_out");
            string name = PageKit.Str(it, "name");
            var body = new JObject
            {
                ["id"] = PageKit.Lng(it["id"]),
                ["soldOut"] = !soldOut
            };
            try
            {
                ApiResult rs = _api.Post("/api/menu/sold-out", body);
                if (!Check(rs)) return;
                UiKit.Info(this, "「" + name + "」" + (soldOut ? "已恢复在售" : "已沽清"), "提示");
                LoadDishes();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// Requires a real category: with 'all' (id 0) selected it only shows a hint. After
        /// confirmation it sends categoryId with the flag, then reports the server's 'changed'
        /// count and reloads.
        /// </summary>
        private void Batch(bool soldOut)
        {
            long catId = SelectedCat();
            if (catId <= 0)
            {
                UiKit.Info(this, "请先在左边选一个分类，再整类" + (soldOut ? "沽清" : "恢复"), "提示");
                return;
            }
            string name = _cat.SelectedItem is CatItem ci ? ci.Name : "";
            if (!UiKit.Confirm(this, "把「" + name + "」下所有菜品" + (soldOut ? "全部沽清" : "全部恢复在售") + "？", "批量确认"))
                return;
            var body = new JObject
            {
                ["categoryId"] = catId,
                ["soldOut"] = soldOut
            };
            try
            {
                ApiResult rs = _api.Post("/api/menu/sold-out", body);
                if (!Check(rs)) return;
                // The count comes from the 'changed' field of the response data.
                UiKit.Info(this, "已处理 " + PageKit.Int(rs.Data["changed"]) + " 道菜", "提示");
                LoadDishes();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// A combo entry that displays Name; Id 0 is the 'all categories' entry.
        /// </summary>
        private sealed class CatItem
        {
            public long Id;
            public string Name = "";
            public override string ToString() => Name;
        }
    }
}
