/*
 * Loads the member rules, lets the user edit four values in a fixed-size modal form, and posts
 * them back. The GET runs once, before the form exists. The Save handler validates all fields,
 * posts them, and closes the form with OK only after the server accepts; any failure leaves the
 * form open for correction. Show returns true only in that saved case.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>会员规则保存对话框。</summary>
    internal static class MemberRulesDialog
    {
        internal static bool Show(IWin32Window owner, ApiClient api)
        {
            JObject rules = null;
            // A non-OK result is not reported here: it leaves rules null and falls through to the
            // generic load error below, so the server's message is not shown.
            try { ApiResult res = api.Get("/api/member/rules"); if (res.Ok) rules = res.Data as JObject; }
            catch (ApiClientException ex) { UiKit.Error(owner, ex.Message, "错误"); return false; }
            if (rules == null) { UiKit.Error(owner, "会员规则加载失败", "错误"); return false; }
            // A missing or non-object recharge entry gives null, and the threshold and gift boxes
            // then start at 0.
            JObject rec = rules["recharge"] as JObject;
            using (BrandForm dlg = new BrandForm())
            {
                dlg.Text = "会员规则"; dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent; dlg.MinimizeBox = false; dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false; dlg.ClientSize = new System.Drawing.Size(UiKit.Dpi(420), UiKit.Dpi(300));
                dlg.BackColor = UiKit.Bg; dlg.Font = UiKit.FontNormal;
                Label tip = new Label { Text = "积分按「每消费 1 元得 X 分」；充值满档送固定金额；积分抵现按「多少分抵 1 元」。",
                    AutoSize = false, Location = new System.Drawing.Point(UiKit.Dpi(18), UiKit.Dpi(14)), Size = new System.Drawing.Size(UiKit.Dpi(384), UiKit.Dpi(44)), ForeColor = UiKit.TextSub };
                Label lp = PageKit.Cap("每元积分", 18, 66, 84); TextBox pointsRate = PageKit.Box(108, 62, 120, PageKit.Str(rules, "pointsRate"));
                Label lt = PageKit.Cap("满多少送", 18, 108, 84); TextBox threshold = PageKit.Box(108, 104, 120, PageKit.Money(rec == null ? 0 : PageKit.Num(rec["threshold"])));
                Label lg = PageKit.Cap("送多少", 246, 108, 70); TextBox gift = PageKit.Box(318, 104, 84, PageKit.Money(rec == null ? 0 : PageKit.Num(rec["gift"])));
                Label ld = PageKit.Cap("多少分抵1元", 18, 150, 110); TextBox deduct = PageKit.Box(132, 146, 96, PageKit.Qty(PageKit.Num(rules["pointsDeductRate"])));
                Button ok = UiKit.PrimaryButton("保存", UiKit.Dpi(96), UiKit.Dpi(34), null); ok.Location = new System.Drawing.Point(UiKit.Dpi(188), UiKit.Dpi(236));
                Button cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(34), null); cancel.Location = new System.Drawing.Point(UiKit.Dpi(294), UiKit.Dpi(236));
                cancel.DialogResult = DialogResult.Cancel;
                // Save has no DialogResult of its own, so clicking it or pressing Enter runs only
                // this handler, which decides whether the form closes.
                ok.Click += (s, e) =>
                {
                    // Checks run in field order and stop at the first bad field; double.TryParse
                    // follows the current culture's number format.
                    double pr; if (!double.TryParse(pointsRate.Text.Trim(), out pr) || pr < 0) { UiKit.Error(dlg, "每元积分需为不小于 0 的数字", "错误"); return; }
                    double th, gi; if (!double.TryParse(threshold.Text.Trim(), out th) || th < 0 || !double.TryParse(gift.Text.Trim(), out gi) || gi < 0) { UiKit.Error(dlg, "充值赠送档需为不小于 0 的数字", "错误"); return; }
                    // The deduction rate must be strictly positive, while the other three values
                    // may be 0.
                    double dr; if (!double.TryParse(deduct.Text.Trim(), out dr) || dr <= 0) { UiKit.Error(dlg, "积分抵现比例需大于 0", "错误"); return; }
                    // The body is flat (rechargeThreshold, rechargeGift) although the loaded rules
                    // nest these values under recharge. The deduction rate is sent as an integer
                    // using Math.Round's default to-even rounding, so 120.6 becomes 121 and 2.5
                    // becomes 2.
                    JObject body = new JObject { ["pointsRate"] = pr, ["rechargeThreshold"] = th, ["rechargeGift"] = gi, ["pointsDeductRate"] = (int)Math.Round(dr) };
                    // Setting DialogResult to OK ends ShowDialog. On a failed result or an
                    // exception it stays unset and the form remains open.
                    try { ApiResult res = api.Post("/api/member/rules", body); if (!res.Ok) { UiKit.Error(dlg, res.Message.Length > 0 ? res.Message : "保存失败", "错误"); return; } dlg.DialogResult = DialogResult.OK; }
                    catch (ApiClientException ex) { UiKit.Error(dlg, ex.Message, "错误"); }
                };
                dlg.Controls.Add(tip); dlg.Controls.Add(lp); dlg.Controls.Add(pointsRate); dlg.Controls.Add(lt); dlg.Controls.Add(threshold);
                dlg.Controls.Add(lg); dlg.Controls.Add(gift); dlg.Controls.Add(ld); dlg.Controls.Add(deduct); dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                return dlg.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
