/*
 * Shows a modal grid of discovered hosts with IP, port and machine code, and returns the host the
 * user confirms, or null. Each row's Tag holds its HostInfo, so the chosen row maps straight back
 * to the object from the input list.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GarnoVik.Core.Http;

namespace GarnoVik.App.Forms
{
    /// <summary>
    /// 发现到多台主机时弹窗让用户选本店那台，并把机器码给出来，
    /// 防止连到同一局域网里别家店的主机。
    /// </summary>
    internal static class HostPickerDialog
    {
        internal static MasterClient.HostInfo Pick(IWin32Window owner, List<MasterClient.HostInfo> list)
        {
            // A null or empty list returns null without showing anything.
            if (list == null || list.Count == 0) return null;
            // The using block disposes the form after the result has been read from the grid.
            using (var dlg = new BrandForm())
            {
                dlg.Text = "选择本店主机";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(UiKit.Dpi(400), UiKit.Dpi(380));
                dlg.BackColor = UiKit.Bg;
                dlg.Font = UiKit.FontNormal;

                var tip = new Label
                {
                    Text = "同一个局域网发现多台主机，请选本店那台（机器码见主机「关于」）",
                    AutoSize = false, Location = new Point(UiKit.Dpi(14), UiKit.Dpi(12)), Size = new Size(UiKit.Dpi(372), UiKit.Dpi(34)),
                    ForeColor = UiKit.TextSub,
                };
                var grid = new DataGridView
                {
                    Location = new Point(UiKit.Dpi(14), UiKit.Dpi(50)), Size = new Size(UiKit.Dpi(372), UiKit.Dpi(256)),
                    ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                    MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    BackgroundColor = UiKit.CardBg, BorderStyle = BorderStyle.None,
                };
                UiKit.StyleGrid(grid, true);
                grid.Columns.Add("ip", "主机 IP");
                grid.Columns.Add("port", "端口");
                grid.Columns.Add("mc", "机器码");
                grid.Columns["ip"].FillWeight = 100; grid.Columns["port"].FillWeight = 50; grid.Columns["mc"].FillWeight = 140;
                foreach (MasterClient.HostInfo h in list)
                {
                    // A null machine code shows as empty text.
                    int r = grid.Rows.Add(h.Ip, h.Port.ToString(), h.MachineCode ?? "");
                    grid.Rows[r].Tag = h;
                }
                // The first row starts selected, so Enter or the lock button works without
                // clicking a row.
                if (grid.Rows.Count > 0) grid.Rows[0].Selected = true;

                var ok = UiKit.PrimaryButton("锁定这台", UiKit.Dpi(110), UiKit.Dpi(32));
                ok.Location = new Point(UiKit.Dpi(160), UiKit.Dpi(320));
                // Setting DialogResult on a modal form closes it with that result.
                ok.Click += (s, e) => { dlg.DialogResult = DialogResult.OK; };
                var cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(32));
                cancel.Location = new Point(UiKit.Dpi(280), UiKit.Dpi(320));
                cancel.DialogResult = DialogResult.Cancel;

                dlg.Controls.Add(tip); dlg.Controls.Add(grid); dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok; dlg.CancelButton = cancel;
                // RowIndex is -1 for the header, so only a double-click on a data row confirms.
                grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) dlg.DialogResult = DialogResult.OK; };

                // Cancel, closing the window or having no current row all return null; otherwise
                // the current row's HostInfo is returned.
                if (dlg.ShowDialog(owner) != DialogResult.OK || grid.CurrentRow == null) return null;
                return grid.CurrentRow.Tag as MasterClient.HostInfo;
            }
        }
    }
}
