/*
 * Lists held orders from the server and lets the clerk resume or delete one. Reload fetches the
 * list, turns each entry into a row whose Tag keeps the raw JSON, and marks old entries red.
 * TakeOne posts the selected id and, on success, stores the returned cart snapshot in CartJson and
 * closes with OK. DeleteOne asks for confirmation and deletes by id. Server calls are made
 * directly from the UI event handlers, and failed takes and every delete attempt end in a Reload.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms
{
    internal sealed class HangListDialog : BrandForm
    {
        /// <summary>挂单超过这么多分钟就标红。</summary>
        private const int RedMinutes = 30;

        private readonly ListView _list = new ListView();
        private readonly Label _empty = new Label();
        private readonly ApiClient _api;
        private readonly Button _takeBtn;
        private readonly Button _delBtn;

        /// <summary>加载时发给列表的消息：LVM_FIRST + 149。</summary>
        private const int LVM_SETTEXTWRAP = 0x1000 + 149;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>调用方把它塞回开单页；null 表示没取成。</summary>
        internal string CartJson { get; private set; }

        internal HangListDialog(ApiClient api)
        {
            _api = api;
            Text = "挂单列表（取单）";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = UiKit.Bg;
            Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(640), UiKit.Dpi(420));

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.GridLines = false;
            _list.BackColor = UiKit.CardBg;
            _list.ForeColor = UiKit.TextMain;
            _list.LabelEdit = true;
            _list.Font = new Font(UiKit.FontNormal.FontFamily, UiKit.FontNormal.Size, FontStyle.Regular);
            // 菜品摘要可能较长，行高按 5 行字算。用带高度的 ImageList 把行撑开——
            // ListView 本身没有直接设置行高的属性。
            int rowH = Math.Max(16, Math.Min(256, _list.Font.Height * 5));
            _list.SmallImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(1, rowH) };
            // A blank bitmap one pixel wide gives the image list an entry at the row height.
            _list.SmallImageList.Images.Add("rowh", new Bitmap(1, rowH));
            _list.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(12));
            _list.Size = new Size(UiKit.Dpi(616), UiKit.Dpi(340));
            _list.Columns.Add("单号", UiKit.Dpi(100));
            _list.Columns.Add("菜品", UiKit.Dpi(240));
            _list.Columns.Add("金额", UiKit.Dpi(70));
            _list.Columns.Add("挂了多久", UiKit.Dpi(80));
            _list.Columns.Add("挂单时间", UiKit.Dpi(96));
            // Double-click does the same as the take button.
            _list.DoubleClick += (s, e) => TakeOne();
            Controls.Add(_list);

            _empty.Text = "当前没有挂着的单";
            _empty.ForeColor = UiKit.TextSub;
            _empty.TextAlign = ContentAlignment.MiddleCenter;
            _empty.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(140));
            _empty.Size = new Size(UiKit.Dpi(616), UiKit.Dpi(40));
            _empty.Visible = false;
            Controls.Add(_empty);

            _takeBtn = UiKit.PrimaryButton("取单（接着点）", UiKit.Dpi(150), UiKit.Dpi(40), UiKit.F(11f, FontStyle.Bold));
            _takeBtn.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(366));
            _takeBtn.Click += (s, e) => TakeOne();
            Controls.Add(_takeBtn);

            _delBtn = UiKit.DangerOutlineButton("删除", UiKit.Dpi(96), UiKit.Dpi(40));
            _delBtn.Location = new Point(UiKit.Dpi(172), UiKit.Dpi(366));
            _delBtn.Click += (s, e) => DeleteOne();
            Controls.Add(_delBtn);

            var closeBtn = UiKit.Button("关闭", UiKit.Dpi(96), UiKit.Dpi(40));
            closeBtn.Location = new Point(UiKit.Dpi(532), UiKit.Dpi(366));
            // Closing with this button leaves CartJson null and the result as Cancel.
            closeBtn.DialogResult = DialogResult.Cancel;
            Controls.Add(closeBtn);
            CancelButton = closeBtn;

            Load += (s, e) =>
            {
                // user32 exists only on Windows; under Mono the list simply doesn't wrap.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    SendMessage(_list.Handle, LVM_SETTEXTWRAP, IntPtr.Zero, IntPtr.Zero);
                // The list is filled after the message is sent, so rows go into an already
                // configured list.
                Reload();
            };
        }

        private void Reload()
        {
            // Clearing first means a failed load leaves an empty list and shows the empty-state
            // label.
            _list.Items.Clear();
            ApiResult res = _api.Get("/api/hang/list");
            if (!res.Ok)
            {
                UiKit.Error(this, res.Message.Length > 0 ? res.Message : "挂单列表加载失败");
                UpdateEmpty();
                return;
            }
            // Data that is not an array is treated as having no entries.
            var arr = res.Data as JArray;
            DateTime now = DateTime.Now;
            if (arr != null)
            {
                foreach (JToken it in arr)
                {
                    string name = (string)it["name"] ?? "";
                    string summary = ((string)it["summary"] ?? "").Trim();
                    double total = it["total"] != null ? (double)it["total"] : 0;
                    string createTime = (string)it["createTime"] ?? "";
                    DateTime t;
                    bool parsed = DateTime.TryParse(createTime, out t);
                    // Minutes are truncated: a hold created 95.7 minutes ago gives 95. A time in
                    // the future gives a negative value and shows as under a minute. An unparsable
                    // time gives 0, so that row is not marked red.
                    int minutes = parsed ? (int)(now - t).TotalMinutes : 0;

                    var row = new ListViewItem(name.Length > 0 ? name : "未命名");
                    row.SubItems.Add(summary.Length > 0 ? summary : "—");
                    row.SubItems.Add("¥" + total.ToString("0.00"));
                    row.SubItems.Add(DescribeAge(minutes, parsed));
                    // An unparsable time is shown as the raw server text.
                    row.SubItems.Add(parsed ? t.ToString("MM-dd HH:mm") : createTime);
                    // The row keeps the whole JSON entry so Selected can read its id and name
                    // later.
                    row.Tag = it;
                    if (minutes > RedMinutes)
                    {
                        row.ForeColor = UiKit.Danger;
                        row.SubItems[3].ForeColor = UiKit.Danger;
                    }
                    _list.Items.Add(row);
                }
            }
            UpdateEmpty();
        }

        private void UpdateEmpty()
        {
            // Both action buttons follow the empty state, so they are disabled whenever no row is
            // shown.
            bool empty = _list.Items.Count == 0;
            _empty.Visible = empty;
            _takeBtn.Enabled = !empty;
            _delBtn.Enabled = !empty;
        }

        /// <summary>挂了多久：不到 1 分钟显示「不到 1 分钟」，不到 60 显示「N 分钟」，否则「N 小时 M 分」。</summary>
        private static string DescribeAge(int minutes, bool parsed)
        {
            if (!parsed) return "-";
            if (minutes < 1) return "不到 1 分钟";
            if (minutes < 60) return minutes + " 分钟";
            // Example: 95 minutes gives "1 小时 35 分".
            return (minutes / 60) + " 小时 " + (minutes % 60) + " 分";
        }

        private void TakeOne()
        {
            JObject pick = Selected();
            if (pick == null) { UiKit.Error(this, "先选中一单"); return; }
            // Only the id is sent; the reply is expected to carry the cart snapshot in
            // data.cartJson.
            ApiResult res = _api.Post("/api/hang/take", new JObject { ["id"] = pick["id"] });
            if (!res.Ok)
            {
                UiKit.Error(this, res.Message.Length > 0 ? res.Message : "取单失败");
                Reload(); // 可能刚好被别的机器取走了
                return;
            }
            var data = res.Data as JObject;
            // A missing data object or key is treated like an empty snapshot.
            string cartJson = data == null ? null : (string)data["cartJson"];
            if (string.IsNullOrEmpty(cartJson))
            {
                // 快照为空，无法回填到开单页
                UiKit.Error(this, "取单失败：这单的快照是空的");
                Reload();
                return;
            }
            // CartJson is set only on this path, just before closing with OK.
            CartJson = cartJson;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void DeleteOne()
        {
            JObject pick = Selected();
            if (pick == null) { UiKit.Error(this, "先选中一单"); return; }
            string name = (string)pick["name"] ?? "";
            // Declining the confirmation returns without contacting the server.
            if (!UiKit.Confirm(this, "删掉挂单「" + (name.Length > 0 ? name : "未命名") + "」？里面的菜就不要了。", "删除挂单")) return;
            ApiResult res = _api.Delete("/api/hang/" + (long)pick["id"]);
            if (!res.Ok)
            {
                UiKit.Error(this, res.Message.Length > 0 ? res.Message : "删除失败");
            }
            // Reloads whether or not the delete succeeded, so the list reflects the server's
            // current state.
            Reload();
        }

        private JObject Selected()
        {
            // Returns the first selected row's Tag; MultiSelect is off, so there is at most one
            // selected row.
            return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as JObject : null;
        }

        /// <summary>
        /// Exposes the list and its font height so tests can inspect rows and the computed row
        /// height.
        /// </summary>
        internal ListView ListForTest() { return _list; }
        internal int FontHeightForTest() { return _list.Font.Height; }
    }
}
