/*
 * Fetches the table list from the server, filters it, shows it in a modal grid and returns the
 * chosen table's JSON object, or null. Pick first calls the API and reports any failure through
 * UiKit.Error. It then drops the excluded id and, when freeOnly is set, every non-free table; an
 * empty result is reported and ends the call before any dialog is built. Each grid row keeps its
 * source token in Tag, so the selection maps straight back to the server data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 桌台选择弹窗：
    ///  - freeOnly=false：展示全部（可含占用）
    ///  - freeOnly=true：只能选空闲
    /// </summary>
    internal static class TablePicker
    {
        internal static JToken Pick(IWin32Window owner, ApiClient api, string title, long excludeId, bool freeOnly)
        {
            JArray tables;
            try
            {
                // A failed result and a thrown ApiClientException both end the call with null
                // after an error message.
                ApiResult res = api.Get("/api/table/list");
                if (!res.Ok) { UiKit.Error(owner, res.Message, "错误"); return null; }
                // Data that is not an array is treated as an empty list, which then leads to the
                // nothing-available message.
                tables = res.Data as JArray ?? new JArray();
            }
            catch (ApiClientException ex) { UiKit.Error(owner, ex.Message, "错误"); return null; }

            var list = new List<JToken>();
            foreach (JToken t in tables)
            {
                // Num turns a missing or unparseable id into 0, and the cast truncates, so "12.9"
                // compares as 12. With excludeId 0, tables lacking an id are skipped too.
                if ((long)Num(t["id"]) == excludeId) continue;
                // A missing status becomes the empty string, so only an exact, case-sensitive
                // "free" counts as free.
                bool free = "free".Equals((string)t["status"] ?? "");
                if (freeOnly && !free) continue;
                list.Add(t);
            }
            if (list.Count == 0)
            {
                UiKit.Info(owner, freeOnly ? "没有空闲桌台可用" : "没有可选的桌台", "提示");
                return null;
            }

            using (BrandForm dlg = new BrandForm())
            {
                dlg.Text = title;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false; dlg.MaximizeBox = false; dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(UiKit.Dpi(400), UiKit.Dpi(430));
                dlg.BackColor = UiKit.Bg;
                dlg.Font = UiKit.FontNormal;

                DataGridView grid = new DataGridView
                {
                    Location = new Point(UiKit.Dpi(14), UiKit.Dpi(14)), Size = new Size(UiKit.Dpi(372), UiKit.Dpi(340)),
                    ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                    MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    BackgroundColor = UiKit.CardBg, BorderStyle = BorderStyle.None
                };
                UiKit.StyleGrid(grid, true);
                grid.Columns.Add("name", "桌台"); grid.Columns.Add("area", "区域");
                grid.Columns.Add("seats", "座位"); grid.Columns.Add("status", "状态");

                foreach (JToken t in list)
                {
                    bool free = "free".Equals((string)t["status"] ?? "");
                    int r = grid.Rows.Add((string)t["name"], (string)t["area_name"], ((int)Num(t["seats"])).ToString(),
                        free ? "空闲" : ((string)t["statusText"] ?? "占用"));
                    grid.Rows[r].Tag = t;
                    // When freeOnly is false, occupied rows stay selectable and are only greyed.
                    if (!free) grid.Rows[r].DefaultCellStyle.ForeColor = UiKit.TextHint;
                }
                if (grid.Rows.Count > 0) grid.Rows[0].Selected = true;

                Button ok = UiKit.PrimaryButton("确定", UiKit.Dpi(96), UiKit.Dpi(32), null);
                ok.Location = new Point(UiKit.Dpi(172), UiKit.Dpi(370));
                ok.Click += delegate { dlg.DialogResult = DialogResult.OK; };
                Button cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(32), null);
                cancel.Location = new Point(UiKit.Dpi(280), UiKit.Dpi(370));
                cancel.DialogResult = DialogResult.Cancel;

                dlg.Controls.Add(grid); dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                // Double-clicking a cell closes the dialog as OK, the same as the confirm button.
                grid.CellDoubleClick += delegate { dlg.DialogResult = DialogResult.OK; };

                // Cancel, closing the window, or having no current row all give null.
                if (dlg.ShowDialog(owner) != DialogResult.OK || grid.CurrentRow == null) return null;
                return grid.CurrentRow.Tag as JToken;
            }
        }

        /// <summary>
        /// Parses the token's text form, so numbers sent as strings also work; null, JSON null and
        /// non-numeric text give 0.
        /// </summary>
        private static double Num(JToken t) { if (t == null || t.Type == JTokenType.Null) return 0; double v; return double.TryParse(t.ToString(), out v) ? v : 0; }
    }
}
