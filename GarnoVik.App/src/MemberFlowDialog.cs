/*
 * Fetches one member's flow data by phone number and shows it in a modal dialog with a balance and
 * points header and three grids. Show makes a single GET request and stops with an error box on a
 * failed result or client exception. It builds the form only when the response data is a JSON
 * object, and MakeTab turns each array into a tab page in one of two column layouts.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>会员流水对话框。</summary>
    internal static class MemberFlowDialog
    {
        internal static void Show(IWin32Window owner, ApiClient api, string phone)
        {
            JObject flow = null;
            // The phone is escaped before it goes into the path, so characters such as a slash or
            // a space stay inside one path segment.
            try { ApiResult res = api.Get("/api/member/" + Uri.EscapeDataString(phone) + "/flow");
                // An empty server message falls back to a fixed text so the error box is never
                // blank.
                if (!res.Ok) { UiKit.Error(owner, res.Message.Length > 0 ? res.Message : "流水加载失败", "错误"); return; }
                flow = res.Data as JObject; }
            catch (ApiClientException ex) { UiKit.Error(owner, ex.Message, "错误"); return; }
            // Data that is not a JSON object ends the call silently, with no message, unlike the
            // failed-result and exception paths.
            if (flow == null) return;
            using (BrandForm dlg = new BrandForm())
            {
                dlg.Text = "会员流水 " + phone; dlg.StartPosition = FormStartPosition.CenterParent; dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false; dlg.ClientSize = new System.Drawing.Size(UiKit.Dpi(760), UiKit.Dpi(520));
                dlg.BackColor = UiKit.Bg; dlg.Font = UiKit.FontNormal;
                Label head = new Label { Text = "余额 ¥" + PageKit.Money(PageKit.Num(flow["balance"])) + "　积分 " + PageKit.Qty(PageKit.Num(flow["points"])),
                    Dock = DockStyle.Top, Height = UiKit.Dpi(34), TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    Font = UiKit.F(11, System.Drawing.FontStyle.Bold), ForeColor = UiKit.TextMain };
                TabControl tabs = new TabControl { Dock = DockStyle.Fill };
                UiKit.StyleTabs(tabs, false);
                tabs.TabPages.Add(MakeTab("积分流水", flow["pointsFlow"] as JArray, true));
                tabs.TabPages.Add(MakeTab("余额流水", flow["balanceFlow"] as JArray, true));
                tabs.TabPages.Add(MakeTab("充值记录", flow["recharges"] as JArray, false));
                Button close = UiKit.Button("关闭", UiKit.Dpi(96), UiKit.Dpi(34), null); close.DialogResult = DialogResult.Cancel;
                Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = UiKit.Dpi(52) };
                close.Location = new System.Drawing.Point(UiKit.Dpi(650), UiKit.Dpi(10));
                bottom.Controls.Add(close);
                // The Fill-docked tabs are added first so that the top and bottom docked controls,
                // added later, take their edges before the tabs fill what is left; reversing this
                // order lets the tabs lie under them.
                dlg.Controls.Add(tabs); dlg.Controls.Add(bottom); dlg.Controls.Add(head);
                // Escape and the close button both end the modal loop with Cancel, and that result
                // is not read.
                dlg.CancelButton = close;
                dlg.ShowDialog(owner);
            }
        }
        private static TabPage MakeTab(string title, JArray rows, bool chgTab)
        {
            TabPage page = new TabPage(title) { BackColor = UiKit.Bg };
            // true gives the five-column change layout shared by the points and balance tabs;
            // false gives the six-column recharge layout.
            DataGridView grid = chgTab
                ? PageKit.Grid(new[] { 90, 70, 120, 110, 90 }, new[] { "时间", "变动", "原因", "单号", "操作员" })
                : PageKit.Grid(new[] { 90, 70, 70, 70, 110, 110 }, new[] { "时间", "充值", "赠送", "方式", "操作员", "班次" });
            PageKit.Right(grid, new[] { 1 });
            // A missing or non-array value arrives as null and leaves an empty grid.
            if (rows != null) foreach (JToken r in rows)
            {
                if (chgTab) PageKit.AddRow(grid, r, PageKit.ShortTime(PageKit.Str(r, "create_time")), PageKit.Qty(PageKit.Num(r["chg"])), PageKit.Str(r, "reason"), PageKit.Str(r, "biz_no"), PageKit.Str(r, "operator"));
                else PageKit.AddRow(grid, r, PageKit.ShortTime(PageKit.Str(r, "create_time")), PageKit.Money(PageKit.Num(r["amount"])), PageKit.Money(PageKit.Num(r["gift"])), PageKit.Str(r, "pay_method"), PageKit.Str(r, "operator"), PageKit.Str(r, "shift_no"));
            }
            page.Controls.Add(grid);
            return page;
        }
    }
}
