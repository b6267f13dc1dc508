/*
 * Dialog listing print jobs in failed or expired state, one row per job with kind, order number,
 * printer, error, time and state. Reload fetches the rows when the form loads and again after a
 * successful cleanup; any fetch failure just shows an empty list with the empty-state label. The
 * cleanup button asks for confirmation, posts to the clean endpoint, reports the deleted count and
 * reloads. The ForTest members expose the list, the hover tip and LoadRows to tests without a
 * server.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms {

    /// <summary>打印失败/过期明细：告诉店员哪些小票没打出来、原因（多半是后厨机没配或缺纸）。
    /// 数据来自 GET /api/print/jobs?state=failed,expired；这里不能重试，重试请回收银台一键重试。</summary>
    public sealed class PrintFailuresDialog : BrandForm {
        private readonly ApiClient _api;
        private readonly CellTip _cellTip;
        /// <summary>
        /// Detail view whose six columns LoadRows fills in the same order.
        /// </summary>
        private readonly ListView _list = new ListView();
        /// <summary>
        /// Placeholder over the list area, shown only when the list has no items.
        /// </summary>
        private readonly Label _empty = new Label();

        public PrintFailuresDialog(ApiClient api) {
            _api = api;
            Text = "打印失败明细";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(660), UiKit.Dpi(470));

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.GridLines = false;
            _list.BackColor = UiKit.CardBg;
            _list.ForeColor = UiKit.TextMain;
            _list.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(12));
            _list.Size = new Size(UiKit.Dpi(636), UiKit.Dpi(360));
            _list.Columns.Add("类型", UiKit.Dpi(72));
            _list.Columns.Add("单号", UiKit.Dpi(116));
            _list.Columns.Add("打印机", UiKit.Dpi(118));
            _list.Columns.Add("失败原因", UiKit.Dpi(150));
            _list.Columns.Add("发生时间", UiKit.Dpi(92));
            _list.Columns.Add("状态", UiKit.Dpi(76));
            // The tip helper is attached to the list here; HoverForTest and ShownTipForTest drive
            // and read it.
            _cellTip = CellTip.Attach(_list);
            Controls.Add(_list);

            _empty.Text = "没有失败的打印任务";
            _empty.ForeColor = UiKit.TextSub;
            _empty.TextAlign = ContentAlignment.MiddleCenter;
            _empty.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(150));
            _empty.Size = new Size(UiKit.Dpi(636), UiKit.Dpi(40));
            _empty.Visible = false;
            Controls.Add(_empty);

            Button close = UiKit.Button("关闭", UiKit.Dpi(96), UiKit.Dpi(38), null);
            close.Location = new Point(UiKit.Dpi(552), UiKit.Dpi(386));
            // As CancelButton it also answers Esc, closing the dialog with Cancel.
            close.DialogResult = DialogResult.Cancel;
            Controls.Add(close);
            CancelButton = close;

            // 让店长自助清掉旧记录（只删今天以前的，不动今天的任务）。
            Button clean = UiKit.Button("清理历史任务", UiKit.Dpi(130), UiKit.Dpi(38), null);
            clean.Location = new Point(UiKit.Dpi(412), UiKit.Dpi(386));
            clean.Click += delegate { CleanOldJobs(); };
            Controls.Add(clean);

            Label tip = new Label();
            tip.Text = "这些是发不出去的小票（多为后厨/吧台机没配或缺纸离线），不影响已收款；配好机后可回收银台「一键重试」。";
            tip.AutoSize = false;
            tip.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(390));
            tip.Size = new Size(UiKit.Dpi(390), UiKit.Dpi(34));
            tip.Font = UiKit.F(8.5f);
            tip.ForeColor = UiKit.TextSub;
            Controls.Add(tip);

            Label tip2 = new Label();
            tip2.Text = "「清理历史任务」只删除今天以前的打印记录（含已过期），今天的任务不受影响；订单与报表数据不动。";
            tip2.AutoSize = false;
            tip2.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(430));
            tip2.Size = new Size(UiKit.Dpi(636), UiKit.Dpi(30));
            tip2.Font = UiKit.F(8.5f);
            tip2.ForeColor = UiKit.TextSub;
            Controls.Add(tip2);

            // Data is fetched once the form loads, not when it is constructed.
            Load += delegate {
                Reload();
            };
        }

        private void CleanOldJobs() {
            try {
                // Declining the confirmation returns before any request is made.
                if (!UiKit.Confirm(this, "将删除今天以前的打印记录（含已过期任务），今天的任务不受影响。\r\n现在清理？", "清理历史任务")) {
                    return;
                }
                // The request body is an empty JSON object.
                ApiResult r = _api.Post("/api/print/jobs/clean", new JObject());
                if (!r.Ok) {
                    UiKit.Error(this, r.Message, "错误");
                    return;
                }
                // If Data is not an object or lacks "deleted", Lng reads null as 0, so the message
                // reports 0.
                UiKit.Info(this, "已清理 " + PageKit.Lng((r.Data as JObject)?["deleted"]) + " 条今天以前的打印记录。", "提示");
                Reload();
            } catch (ApiClientException ex) {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        private void Reload() {
            try {
                // 失败与已过期的任务一并拉取。
                ApiResult res = _api.Get("/api/print/jobs?state=failed,expired");
                // Reads as res.Ok ? (Data as JArray ?? empty) : empty, so a failed reply and a
                // non-array payload both give an empty list.
                JArray arr = res.Ok ? res.Data as JArray ?? new JArray() : new JArray();
                LoadRows(arr);
            } catch (ApiClientException) {
                LoadRows(new JArray());
            }
        }

        internal void LoadRowsForTest(JArray rows) {
            // Null counts as no rows.
            LoadRows(rows ?? new JArray());
        }

        private void LoadRows(JArray rows) {
            _list.Items.Clear();
            foreach (JToken row in rows) {
                JObject j = row as JObject;
                // Entries that are not objects are skipped, not shown as blank rows.
                if (j == null) {
                    continue;
                }
                string printer = PageKit.Str(j, "printer_name");
                // An empty or missing printer name is replaced by a fixed not-configured text.
                if (printer.Length == 0) {
                    printer = "未配置打印机";
                }
                ListViewItem item = new ListViewItem(PageKit.Str(j, "jobKindText"));
                item.SubItems.Add(PageKit.Str(j, "order_no"));
                item.SubItems.Add(printer);
                item.SubItems.Add(PageKit.Str(j, "error"));
                item.SubItems.Add(ShortTime(PageKit.Str(j, "create_time")));
                item.SubItems.Add(StateText(PageKit.Str(j, "state")));
                _list.Items.Add(item);
            }
            // Checked after every load, so the label hides again once rows arrive.
            _empty.Visible = _list.Items.Count == 0;
        }

        /// <summary>
        /// Unlike PageKit.ShortTime, this drops the year and joins characters 5 to 9 (MM-dd) and 11
        /// to 15 (HH:mm) with a space; strings under 16 characters pass through.
        /// </summary>
        private static string ShortTime(string raw) {
            if (string.IsNullOrEmpty(raw) || raw.Length < 16) {
                return raw ?? "";
            }
            return raw.Substring(5, 5) + " " + raw.Substring(11, 5);
        }

        /// <summary>
        /// Any state other than expired, pending or done, including failed, blank or unknown, shows
        /// as the failure text.
        /// </summary>
        private static string StateText(string state) {
            if ("expired".Equals(state)) {
                return "已过期";
            }
            if ("pending".Equals(state)) {
                return "待发";
            }
            if ("done".Equals(state)) {
                return "已打";
            }
            return "失败";
        }

        internal void HoverForTest(Point pt) {
            _cellTip.Hover(pt);
        }

        internal string ShownTipForTest() {
            return _cellTip.ShownForTest();
        }

        internal bool CellTipAttachedForTest() {
            return _cellTip != null;
        }

        internal ListView ListForTest() {
            return _list;
        }
    }
}
