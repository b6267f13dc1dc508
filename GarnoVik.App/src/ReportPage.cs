/*
 * Shows sales reports for a date range, one report per tab, fetching from the server only the
 * report on the selected tab. The constructor builds a toolbar with the from/to boxes and preset
 * buttons, then registers each report as a tab page paired with a ReportTab record in _defs. Every
 * trigger (showing the page, changing tab, preset buttons, Query) goes through LoadActive.
 * LoadActive checks the range, clears the tab's grid and calls the loader matching the tab's Key.
 * Export asks the server for CSV text for the current tab's ExportType and saves it through a save
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 报表中心/营业日报。
    /// 客户端用"区间单 tab 选报表"模式，只加载当前页签。
    /// </summary>
    public sealed class ReportPage : PageBase
    {
        /// <summary>
        /// Toolbar created in BuildBar; it must exist before the constructor adds it to Controls.
        /// </summary>
        private Panel _bar;
        /// <summary>
        /// BuildBar later sets Location again, so the position given here is replaced.
        /// </summary>
        private readonly TextBox _from = PageKit.Box(50, 13, 104);
        private readonly TextBox _to = PageKit.Box(206, 13, 104);

        /// <summary>
        /// Tab order must match _defs order, because Current looks up a report by the selected tab
        /// index.
        /// </summary>
        private readonly TabControl _tabs = new TabControl();

        /// <summary>
        /// Pairs a tab page with its grid and with the keys that drive loading and export.
        /// </summary>
        private sealed class ReportTab
        {
            /// <summary>
            /// Selects the loader in LoadActive's switch; a key with no case loads nothing.
            /// </summary>
            public string Key;
            /// <summary>
            /// Type sent to the export endpoint; an empty string makes Export show a notice instead
            /// of exporting.
            /// </summary>
            public string ExportType;
            public DataGridView Grid;
            public TabPage Page;
        }

        /// <summary>
        /// Filled by AddTab in the same order as _tabs.TabPages, so index i refers to the same
        /// report in both lists.
        /// </summary>
        private readonly List<ReportTab> _defs = new List<ReportTab>();

        // 会员消费页签上方的汇总行
        private readonly Label _memberInfo = new Label();

        /// <summary>
        /// BuildTabs must run before the SelectedIndexChanged handler is attached, so adding pages
        /// does not trigger loads during construction.
        /// </summary>
        public ReportPage(AppHost host, ApiClient api, Session session) : base(host, api, session)
        {
            BuildBar();
            BuildTabs();
            // The tab control is added before the bar so that, under WinForms docking, the
            // later-added bar takes its edge first and the filling tabs get the remaining space.
            Controls.Add(_tabs);
            Controls.Add(_bar);
            _tabs.SelectedIndexChanged += (s, e) => LoadActive();
        }

        /// <summary>
        /// Lays out the date boxes, preset range buttons, Query and Export; each preset sets both
        /// boxes and then reloads the current tab.
        /// </summary>
        private void BuildBar()
        {
            _bar = PageKit.Bar(56);
            var t = new Label { Text = "报表中心", AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)), Size = new Size(UiKit.Dpi(96), UiKit.Dpi(26)), Font = UiKit.F(12, FontStyle.Bold), ForeColor = UiKit.TextMain };

            _from.Text = PageKit.Today();
            _from.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(13));
            _to.Text = PageKit.Today();
            _to.Location = new Point(UiKit.Dpi(268), UiKit.Dpi(13));

            var bToday = UiKit.QuickButton("今天", UiKit.Dpi(54), UiKit.Dpi(28));
            bToday.Location = new Point(UiKit.Dpi(380), UiKit.Dpi(13));
            // Chained assignment sets both boxes to today, giving a one-day range.
            bToday.Click += (s, e) => { _from.Text = _to.Text = PageKit.Today(); LoadActive(); };
            var bYday = UiKit.QuickButton("昨天", UiKit.Dpi(54), UiKit.Dpi(28));
            bYday.Location = new Point(UiKit.Dpi(438), UiKit.Dpi(13));
            bYday.Click += (s, e) =>
            {
                // Computed from DateTime.Now and formatted yyyy-MM-dd, the same format Range
                // expects.
                string y = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                _from.Text = _to.Text = y;
                LoadActive();
            };
            var bWeek = UiKit.QuickButton("近7天", UiKit.Dpi(66), UiKit.Dpi(28));
            bWeek.Location = new Point(UiKit.Dpi(496), UiKit.Dpi(13));
            bWeek.Click += (s, e) =>
            {
                // Range is inclusive, so going back six days gives seven days: if today is day 10,
                // from is day 4.
                _from.Text = DateTime.Now.AddDays(-6).ToString("yyyy-MM-dd");
                _to.Text = PageKit.Today();
                LoadActive();
            };
            var bMonth = UiKit.QuickButton("本月", UiKit.Dpi(54), UiKit.Dpi(28));
            bMonth.Location = new Point(UiKit.Dpi(566), UiKit.Dpi(13));
            bMonth.Click += (s, e) =>
            {
                // First day of the current month, e.g. a month's 1st through today.
                _from.Text = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).ToString("yyyy-MM-dd");
                _to.Text = PageKit.Today();
                LoadActive();
            };

            var bQuery = UiKit.PrimaryButton("查询", UiKit.Dpi(70), UiKit.Dpi(30));
            bQuery.Location = new Point(UiKit.Dpi(632), UiKit.Dpi(13));
            bQuery.Click += (s, e) => LoadActive();

            var bExport = UiKit.Button("导出 CSV", UiKit.Dpi(96), UiKit.Dpi(30));
            bExport.Location = new Point(UiKit.Dpi(708), UiKit.Dpi(13));
            // Only the button's visibility depends on the permission; Export itself does not check
            // it.
            bExport.Visible = _session.HasPermission("BACK_REPORT_EXPORT");
            bExport.Click += (s, e) => Export();

            _bar.Controls.Add(t);
            _bar.Controls.Add(_from);
            // Separator caption between the two date boxes.
            _bar.Controls.Add(PageKit.Cap("～", 240, 18, 24));
            _bar.Controls.Add(_to);
            _bar.Controls.Add(bToday);
            _bar.Controls.Add(bYday);
            _bar.Controls.Add(bWeek);
            _bar.Controls.Add(bMonth);
            _bar.Controls.Add(bQuery);
            _bar.Controls.Add(bExport);
        }

        /// <summary>
        /// Registers the nine reports; each AddTab call gives title, Key, ExportType, column
        /// weights and headers, and the weights array has one entry per header.
        /// </summary>
        private void BuildTabs()
        {
            _tabs.Dock = DockStyle.Fill;
            UiKit.StyleTabs(_tabs, false);

            AddTab("营业日报", "sales", "sales",
                new[] { 96, 50, 76, 76, 70, 70, 70, 70, 70 },
                "日期", "单数", "营业额", "优惠", "退款", "净营业", "客单价", "人数", "毛利");
            AddTab("菜品排行", "dishes", "dish",
                new[] { 40, 150, 100, 56, 76, 70, 70 },
                "序", "菜品", "分类", "数量", "金额", "成本", "毛利");
            AddTab("时段分析", "hourly", "hourly",
                new[] { 96, 70, 90 },
                "时段", "单数", "金额");
            AddTab("支付占比", "pay", "pay",
                new[] { 120, 100, 70, 80 },
                "支付方式", "金额", "笔数", "占比%");
            // Member, cancel and cancel-stats tabs have empty export types, so Export refuses
            // them.
            AddTab("会员消费", "member", "",
                new[] { 110, 90, 80, 80, 70, 90 },
                "手机号", "姓名", "等级", "累计消费", "到店", "区间消费");
            AddTab("退款记录", "refunds", "refund",
                new[] { 110, 110, 70, 74, 110, 70, 90 },
                "退款单", "原单", "金额", "方式", "原因", "操作员", "时间");
            AddTab("退菜记录", "cancels", "",
                new[] { 60, 130, 110, 46, 70, 110, 90, 70, 90 },
                "序", "菜品", "规格", "数", "金额", "原因", "单号/桌台", "操作员", "时间");
            AddTab("退菜统计", "cancelstats", "",
                new[] { 70, 170, 60, 80, 200 },
                "分组", "项目", "份数", "金额", "说明");
            AddTab("员工提成", "staff", "staff",
                new[] { 110, 60, 86, 76, 76, 76, 66, 80 },
                "员工", "单数", "营业额", "客单价", "优惠", "人数", "提成%", "提成");

            // Summary label shown above the member grid; AddTab sets its height and padding when
            // the member tab is created.
            _memberInfo.AutoSize = false;
            _memberInfo.Dock = DockStyle.Top;
            _memberInfo.Font = UiKit.F(10, FontStyle.Bold);
            _memberInfo.ForeColor = UiKit.TextMain;
        }

        /// <summary>
        /// Creates the grid and tab page, adds the page to _tabs and records a ReportTab, keeping
        /// both lists in step.
        /// </summary>
        private void AddTab(string title, string key, string exportType, int[] weights, params string[] cols)
        {
            var grid = PageKit.Grid(weights, cols);
            var page = new TabPage(title) { BackColor = UiKit.Bg, Padding = new Padding(UiKit.Dpi(6)) };
            // Only the member tab gets the summary label.
            if ("member".Equals(key))
            {
                _memberInfo.Height = UiKit.Dpi(40);
                _memberInfo.Padding = new Padding(UiKit.Dpi(8), UiKit.Dpi(10), 0, 0);
                _memberInfo.Visible = true;
                page.Controls.Add(grid);
                // The label is added after the grid so that, with Dock Top, it takes the top strip
                // and the grid sits beneath it.
                page.Controls.Add(_memberInfo);
            }
            else
            {
                page.Controls.Add(grid);
            }
            _tabs.TabPages.Add(page);
            _defs.Add(new ReportTab { Key = key, ExportType = exportType, Grid = grid, Page = page });
        }

        public override void OnShowPage()
        {
            LoadActive();
        }

        /// <summary>
        /// Returns the ReportTab for the selected tab, or null when no tab is selected (index -1).
        /// </summary>
        private ReportTab Current()
        {
            int i = _tabs.SelectedIndex;
            if (i < 0 || i >= _defs.Count) return null;
            return _defs[i];
        }

        /// <summary>
        /// Parses both boxes; on any parse failure it shows one error and returns false so callers
        /// abort without a request.
        /// </summary>
        private bool Range(out string from, out string to)
        {
            bool okF = PageKit.TryDate(_from.Text, out from);
            bool okT = PageKit.TryDate(_to.Text, out to);
            if (!okF || !okT) { UiKit.Error(this, "日期格式应为 2026-10-25", "错误"); return false; }
            // A successful parse that yields an empty string falls back to today, so an empty box
            // means today.
            if (from.Length == 0) from = PageKit.Today();
            if (to.Length == 0) to = PageKit.Today();
            return true;
        }

        /// <summary>
        /// Reloads only the selected report; other tabs keep whatever they showed last.
        /// </summary>
        private void LoadActive()
        {
            var tab = Current();
            if (tab == null) return;
            if (!Range(out string from, out string to)) return;
            // Query string shared by every loader; loaders append extra parameters with & after
            // it.
            string q = "?from=" + from + "&to=" + to;
            // Cleared before the request, so on a failed check or API error the grid stays empty
            // instead of showing the previous range.
            tab.Grid.Rows.Clear();
            try
            {
                switch (tab.Key)
                {
                    case "sales": LoadSales(tab.Grid, q); break;
                    case "dishes": LoadDishes(tab.Grid, q); break;
                    case "hourly": LoadHourly(tab.Grid, q); break;
                    case "pay": LoadPay(tab.Grid, q); break;
                    case "member": LoadMember(tab.Grid, q, from, to); break;
                    case "refunds": LoadRefunds(tab.Grid, q); break;
                    case "cancels": LoadCancels(tab.Grid, q); break;
                    case "cancelstats": LoadCancelStats(tab.Grid, q); break;
                    case "staff": LoadStaff(tab.Grid, q); break;
                }
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// One row per day; counts use Lng and money fields are formatted with Money.
        /// </summary>
        private void LoadSales(DataGridView g, string q)
        {
            var res = _api.Get("/api/report/sales" + q);
            if (!Check(res)) return;
            // A response whose data is not an array is treated as empty, giving zero rows.
            var arr = res.Data as JArray ?? new JArray();
            foreach (var r in arr)
                PageKit.AddRow(g, r, PageKit.Str(r, "day"), PageKit.Lng(r["cnt"]).ToString(),
                    PageKit.Money(PageKit.Num(r["payable"])), PageKit.Money(PageKit.Num(r["discount"])), PageKit.Money(PageKit.Num(r["refund"])),
                    PageKit.Money(PageKit.Num(r["netSales"])), PageKit.Money(PageKit.Num(r["avgTicket"])), PageKit.Lng(r["guests"]).ToString(), PageKit.Money(PageKit.Num(r["grossProfit"])));
        }

        private void LoadDishes(DataGridView g, string q)
        {
            // Server returns at most 100 dishes for the range.
            var res = _api.Get("/api/report/dishes" + q + "&limit=100");
            if (!Check(res)) return;
            var arr = res.Data as JArray ?? new JArray();
            // Running counter giving the 1-based rank shown in the first column.
            int i = 0;
            foreach (var r in arr)
            {
                i++;
                PageKit.AddRow(g, r, i.ToString(), PageKit.Str(r, "dish_name"), PageKit.Str(r, "category_name"),
                    PageKit.Qty(PageKit.Num(r["qty"])), PageKit.Money(PageKit.Num(r["amount"])), PageKit.Money(PageKit.Num(r["cost"])), PageKit.Money(PageKit.Num(r["grossProfit"])));
            }
        }

        private void LoadHourly(DataGridView g, string q)
        {
            var res = _api.Get("/api/report/hourly" + q);
            if (!Check(res)) return;
            var arr = res.Data as JArray ?? new JArray();
            foreach (var r in arr)
            {
                var row = PageKit.AddRow(g, r, PageKit.Str(r, "label"), PageKit.Lng(r["count"]).ToString(), PageKit.Money(PageKit.Num(r["amount"])));
                // Hours with zero orders are still listed but dimmed with the hint color.
                if (PageKit.Lng(r["count"]) == 0) PageKit.Tint(row, UiKit.TextHint);
            }
        }

        private void LoadPay(DataGridView g, string q)
        {
            var res = _api.Get("/api/report/pay-methods" + q);
            if (!Check(res)) return;
            var arr = res.Data as JArray ?? new JArray();
            // Ratio uses up to two decimals: 33.3333 becomes 33.33 and 50 becomes 50.
            foreach (var r in arr)
                PageKit.AddRow(g, r, PageKit.Str(r, "method"), PageKit.Money(PageKit.Num(r["amount"])), PageKit.Lng(r["cnt"]).ToString(), PageKit.Num(r["ratio"]).ToString("0.##"));
        }

        /// <summary>
        /// Data is one object: summary figures go to the label, the topMembers array fills the
        /// grid.
        /// </summary>
        private void LoadMember(DataGridView g, string q, string from, string to)
        {
            var res = _api.Get("/api/report/member-consume" + q);
            if (!Check(res)) return;
            var o = res.Data as JObject;
            if (o == null) return;

            // Builds the summary line from order count, member amount, share of sales, new
            // members, recharge total and stored balance.
            _memberInfo.Text = "会员单 " + PageKit.Lng(o["memberOrders"]) + " 笔　会员消费 ¥" + PageKit.Money(PageKit.Num(o["memberAmount"])) + "　占营业额 " + PageKit.Num(o["ratio"]).ToString("0.##") + "%　新增会员 " + PageKit.Lng(o["newMembers"]) + " 人　充值 ¥" + PageKit.Money(PageKit.Num(o["rechargeAmount"])) + "　储值余额 ¥" + PageKit.Money(PageKit.Num(o["balanceTotal"]));

            // Without a topMembers array the label is still updated but the grid stays empty.
            var top = o["topMembers"] as JArray;
            if (top == null) return;
            foreach (var r in top)
            {
                double inPeriod = PageKit.Num(r["period_amount"]);
                var row = PageKit.AddRow(g, r, PageKit.Str(r, "phone"), PageKit.Str(r, "name"), PageKit.Str(r, "category"),
                    PageKit.Money(PageKit.Num(r["total_amount"])), PageKit.Lng(r["visit_count"]).ToString(), PageKit.Money(inPeriod));
                // Members with no spending in the range (period_amount 0 or less) are dimmed.
                if (inPeriod <= 0) PageKit.Tint(row, UiKit.TextHint);
            }
        }

        private void LoadRefunds(DataGridView g, string q)
        {
            var res = _api.Get("/api/report/refunds" + q);
            if (!Check(res)) return;
            var arr = res.Data as JArray ?? new JArray();
            foreach (var r in arr)
                PageKit.AddRow(g, r, PageKit.Str(r, "refund_no"), PageKit.Str(r, "order_no"),
                    PageKit.Money(PageKit.Num(r["amount"])), PageKit.Str(r, "pay_method"), PageKit.Str(r, "reason"), PageKit.Str(r, "operator"), PageKit.ShortTime(PageKit.Str(r, "create_time")));
        }

        private void LoadCancels(DataGridView g, string q)
        {
            var res = _api.Get("/api/report/cancels" + q);
            if (!Check(res)) return;
            var arr = res.Data as JArray ?? new JArray();
            int i = 0;
            foreach (var r in arr)
            {
                i++;
                PageKit.AddRow(g, r, i.ToString(), PageKit.Str(r, "dish_name"), PageKit.Str(r, "spec_text"),
                    PageKit.Qty(PageKit.Num(r["qty"])), PageKit.Money(PageKit.Num(r["amount"])), PageKit.Str(r, "cancel_reason"),
                    PageKit.Str(r, "order_no") + " " + PageKit.Str(r, "table_name"),
                    PageKit.Str(r, "operator"), PageKit.ShortTime(PageKit.Str(r, "create_time")));
            }
        }

        /// <summary>
        /// One grid holds a total row followed by the three breakdown groups, each row tagged in
        /// the first column.
        /// </summary>
        private void LoadCancelStats(DataGridView g, string q)
        {
            var res = _api.Get("/api/report/cancel-stats" + q);
            if (!Check(res)) return;
            var o = res.Data as JObject;
            if (o == null) return;

            // The total row is skipped when the data has no total object.
            var total = o["total"] as JObject;
            if (total != null)
            {
                double sales = PageKit.Num(total["sales"]);
                // The share is only shown when sales are positive; otherwise a note explains that
                // no ratio can be computed.
                string ratioText = sales > 0
                    ? "同期营业额 ¥" + PageKit.Money(sales) + "，占 " + PageKit.Num(total["ratio"]).ToString("0.##") + "%"
                    : "同期无营业额（占比无法计算）";
                PageKit.AddRow(g, total, "汇总", "退菜损失",
                    PageKit.Qty(PageKit.Num(total["qty"])), PageKit.Money(PageKit.Num(total["amount"])), ratioText);
            }
            // Groups appear in this order: by reason, by dish, by day; a missing array adds
            // nothing.
            AddStatGroups(g, o["byReason"] as JArray, "按原因", "reason");
            AddStatGroups(g, o["byDish"] as JArray, "按菜品", "dish_name");
            AddStatGroups(g, o["byDay"] as JArray, "按天", "day");
        }

        /// <summary>
        /// Adds one row per entry, using key as the item label and leaving the note column empty.
        /// </summary>
        private static void AddStatGroups(DataGridView g, JArray rows, string group, string key)
        {
            if (rows == null) return;
            foreach (var r in rows)
                PageKit.AddRow(g, r, group, PageKit.Str(r, key),
                    PageKit.Qty(PageKit.Num(r["qty"])), PageKit.Money(PageKit.Num(r["amount"])), "");
        }

        /// <summary>
        /// Commission rate is formatted like other ratios, e.g. 5.5 shows as 5.5.
        /// </summary>
        private void LoadStaff(DataGridView g, string q)
        {
            var res = _api.Get("/api/report/staff" + q);
            if (!Check(res)) return;
            var arr = res.Data as JArray ?? new JArray();
            foreach (var r in arr)
                PageKit.AddRow(g, r, PageKit.Str(r, "operator"), PageKit.Lng(r["cnt"]).ToString(), PageKit.Money(PageKit.Num(r["amount"])),
                    PageKit.Money(PageKit.Num(r["avgTicket"])), PageKit.Money(PageKit.Num(r["discount"])), PageKit.Lng(r["guests"]).ToString(),
                    PageKit.Num(r["commissionRate"]).ToString("0.##"), PageKit.Money(PageKit.Num(r["commission"])));
        }

        /// <summary>
        /// Requests server-built CSV for the current tab and range, then writes it where the user
        /// chooses.
        /// </summary>
        private void Export()
        {
            var tab = Current();
            // Tabs with no ExportType get an informational notice and no request.
            if (tab == null || tab.ExportType.Length == 0)
            {
                UiKit.Info(this, "当前页签没有对应的导出格式（会员/退菜请在网页后台导出）", "提示");
                return;
            }
            if (!Range(out string from, out string to)) return;
            try
            {
                var res = _api.Get("/api/report/export?type=" + tab.ExportType + "&from=" + from + "&to=" + to);
                if (!Check(res)) return;
                string fileName = PageKit.Str(res.Data, "filename");
                string content = PageKit.Str(res.Data, "content");
                // Empty content means no data in the range, so no save dialog appears.
                if (content.Length == 0) { UiKit.Info(this, "该区间没有数据可导出", "提示"); return; }

                using (var dlg = new SaveFileDialog())
                {
                    // Uses the server's file name when given, otherwise report.csv.
                    dlg.FileName = fileName.Length > 0 ? fileName : "report.csv";
                    dlg.Filter = "CSV 文件|*.csv";
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // UTF-8 with a byte-order mark, so spreadsheet programs detect the encoding of
                    // the Chinese text.
                    File.WriteAllText(dlg.FileName, content, new UTF8Encoding(true));
                    UiKit.Info(this, "已导出：" + dlg.FileName, "提示");
                }
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
            catch (IOException ex) { UiKit.Error(this, "写文件失败：" + ex.Message, "错误"); }
        }

        /// <summary>
        /// Tab captions in display order.
        /// </summary>
        internal string[] TabTitlesForTest
        {
            get
            {
                var r = new string[_tabs.TabPages.Count];
                for (int i = 0; i < r.Length; i++) r[i] = _tabs.TabPages[i].Text;
                return r;
            }
        }

        /// <summary>
        /// Column headers of the tab whose caption matches exactly (ordinal), relying on _defs and
        /// TabPages sharing indexes.
        /// </summary>
        internal string[] TabColsForTest(string title)
        {
            for (int i = 0; i < _defs.Count; i++)
            {
                if (!title.Equals(_tabs.TabPages[i].Text, StringComparison.Ordinal)) continue;
                var r = new string[_defs[i].Grid.Columns.Count];
                for (int j = 0; j < r.Length; j++) r[j] = _defs[i].Grid.Columns[j].HeaderText;
                return r;
            }
            // No tab with that caption.
            return null;
        }
    }
}
