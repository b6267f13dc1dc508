/*
 * Provides two WinForms helpers: a dialog that fetches a table's ordering link and PNG data URL
 * from the server and lets the user copy the link or save the image, and GridLayout, which stores
 * DataGridView column widths per key in grid-layout.json. GridLayout keeps one State per grid in a
 * weak table, restores saved widths once the grid's handle exists, and only then starts tracking
 * user resizes, which a 700 ms timer merges into one save. All grids share one cached JObject
 * guarded by a lock and written through a temp file; Configure must run first or nothing is saved.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GarnoVik.Core.App;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarnoVik.App
{
    /// <summary>
    /// 桌码对话框：从服务端取点餐链接与内置 PNG 二维码；
    /// 支持复制链接 / 另存为图片（打印贴台面用）。
    /// </summary>
    internal static class QrDialog
    {
        public static void ShowForTable(Control owner, ApiClient api, long tableId, string tableName)
        {
            try
            {
                // A response that is not Ok shows the server's message; an ApiClientException from
                // the call is shown the same way.
                var r = api.Post("/api/table/qr", new JObject { ["tableId"] = tableId });
                if (!r.Ok) { UiKit.Error(owner, r.Message); return; }
                // Missing url or qrPng fields become empty strings, so the dialog opens with an
                // empty link box and no image.
                Show(owner,tableName, (string)r.Data["url"] ?? "", (string)r.Data["qrPng"] ?? "");
            }
            catch (ApiClientException ex) { UiKit.Error(owner, ex.Message); }
        }

        public static void Show(IWin32Window owner,string tableName, string url, string dataUrl)
        {
            using (var dlg = new BrandForm())
            {
                dlg.Text = "桌码 · " + tableName;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = dlg.MaximizeBox = false;
                // Coordinates are 96-DPI values passed through UiKit.Dpi, the same scaling
                // GridLayout applies to saved widths.
                dlg.ClientSize = new Size(UiKit.Dpi(360), UiKit.Dpi(470));
                dlg.BackColor = UiKit.Bg;
                dlg.Font = UiKit.FontNormal;

                var pic = new PictureBox
                {
                    Location = new Point(UiKit.Dpi(70), UiKit.Dpi(18)),
                    Size = new Size(UiKit.Dpi(220), UiKit.Dpi(220)),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.White
                };
                Image img = null;
                // Only a PNG data URL is decoded; 22 is the length of the "data:image/png;base64,"
                // prefix that Substring skips.
                if (!string.IsNullOrEmpty(dataUrl) && dataUrl.StartsWith("data:image/png;base64,"))
                {
                    try
                    {
                        var bin = Convert.FromBase64String(dataUrl.Substring(22));
                        // The stream stays open for the image's lifetime, and the image is kept for
                        // saving; a bad payload is swallowed and img stays null.
                        img = Image.FromStream(new MemoryStream(bin));
                        pic.Image = img;
                    }
                    catch { }
                }
                var hint = new Label
                {
                    Text = "顾客微信扫此码 → 直接进点餐页（无需登录）",
                    ForeColor = UiKit.TextSub,
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Location = new Point(UiKit.Dpi(10), UiKit.Dpi(246)),
                    Size = new Size(UiKit.Dpi(340), UiKit.Dpi(22))
                };
                var box = new TextBox
                {
                    Text = url,
                    ReadOnly = true,
                    Location = new Point(UiKit.Dpi(18), UiKit.Dpi(272)),
                    Width = UiKit.Dpi(324)
                };
                var btCopy = UiKit.Button("复制链接", UiKit.Dpi(96), UiKit.Dpi(32));
                btCopy.Location = new Point(UiKit.Dpi(18), UiKit.Dpi(314));
                // Clipboard errors are ignored, and the confirmation shows only after SetText
                // succeeds.
                btCopy.Click += (s, e) => { try { Clipboard.SetText(url); UiKit.Info(owner, "链接已复制"); } catch { } };
                var btSave = UiKit.Button("另存图片", UiKit.Dpi(96), UiKit.Dpi(32));
                btSave.Location = new Point(UiKit.Dpi(126), UiKit.Dpi(314));
                btSave.Click += (s, e) =>
                {
                    // img is null when the data URL was empty, not a PNG, or failed to decode.
                    if (img == null) { UiKit.Info(owner, "二维码图片未加载"); return; }
                    using (var sfd = new SaveFileDialog { Filter = "PNG 图片|*.png", FileName = "桌码_" + tableName + ".png" })
                    {
                        if (sfd.ShowDialog(dlg) == DialogResult.OK)
                        {
                            img.Save(sfd.FileName, System.Drawing.Imaging.ImageFormat.Png);
                            UiKit.Info(owner, "已保存：" + sfd.FileName);
                        }
                    }
                };
                var btClose = UiKit.PrimaryButton("关闭", UiKit.Dpi(96), UiKit.Dpi(32));
                btClose.Location = new Point(UiKit.Dpi(246), UiKit.Dpi(314));
                // The DialogResult ends ShowDialog; making the same button Accept and Cancel lets
                // Enter and Esc close the dialog too.
                btClose.DialogResult = DialogResult.OK;

                dlg.Controls.Add(pic); dlg.Controls.Add(hint); dlg.Controls.Add(box);
                dlg.Controls.Add(btCopy); dlg.Controls.Add(btSave); dlg.Controls.Add(btClose);
                dlg.AcceptButton = btClose; dlg.CancelButton = btClose;
                dlg.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// DataGridView 列宽持久化：列可拖宽，宽度跨次启动恢复。
    /// 列宽以 96 DPI 基准保存；应用时乘当前缩放（DpiScale），150% 下列宽同样比例放大。
    /// 只保存有名称的可见列。
    /// </summary>
    public static class GridLayout
    {
        /// <summary>
        /// Null means saving is off; only Configure sets it.
        /// </summary>
        private static string _file;
        /// <summary>
        /// Whole file contents keyed by grid key, loaded lazily on first use and dropped by
        /// Configure.
        /// </summary>
        private static JObject _data;
        /// <summary>
        /// Guards loading, reading and writing of _data.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Written files carry no byte-order mark; reading with Encoding.UTF8 accepts either form.
        /// </summary>
        private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);
        /// <summary>
        /// Associates a State with each grid without keeping the grid alive; binding the same grid
        /// again reuses its State.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DataGridView, State> States = new System.Runtime.CompilerServices.ConditionalWeakTable<DataGridView, State>();
        private sealed class State
        {
            public DataGridView Grid;
            public string Key;
            public Timer Timer;
            /// <summary>
            /// True while Apply sets widths, so its own ColumnWidthChanged events are not treated
            /// as user changes.
            /// </summary>
            public bool Restoring;
            /// <summary>
            /// False until the first restore finishes, so widths set during construction or layout
            /// are not saved.
            /// </summary>
            public bool Tracking;
            /// <summary>
            /// A change is pending that the timer has not yet written.
            /// </summary>
            public bool Dirty;
            public void OnWidthChanged(object sender, DataGridViewColumnEventArgs e) { GridLayout.OnWidthChanged(this, e); }
            public void OnHandleDestroyed(object sender, EventArgs e)
            {
                // Stopping the timer first keeps a later Tick from saving a second time.
                if (Timer != null) Timer.Stop();
                if (!Dirty) return;
                try { GridLayout.Save(this); } catch (Exception) { }
            }
            public void OnDisposed(object sender, EventArgs e)
            {
                if (Timer != null) { Timer.Stop(); Timer.Dispose(); Timer = null; }
                Grid = null;
            }
        }

        /// <summary>dataDir：列宽文件所在的数据目录；为空则不保存。
        /// 列宽跟着各自的数据目录走，不同数据目录互不串。</summary>
        public static void Configure(string dataDir)
        {
            lock (Lock)
            {
                // GetFullPath fixes the location against later current-directory changes; an empty
                // or whitespace directory turns saving off.
                _file = string.IsNullOrWhiteSpace(dataDir) ? null : Path.Combine(Path.GetFullPath(dataDir), "grid-layout.json");
                // Clearing the cache makes the next access read the new directory's file.
                _data = null;
            }
        }

        public static void Bind(DataGridView grid, string key)
        {
            if (grid == null || string.IsNullOrEmpty(key)) return;
            // A rebind changes the key but keeps the existing State and timer.
            State st = States.GetValue(grid, g => new State { Grid = g });
            st.Key = key;
            if (st.Timer == null)
            {
                st.Timer = new Timer { Interval = 700 };
                // Tick stops the timer, so it fires once per burst of resizes and Save runs on the
                // UI thread.
                st.Timer.Tick += (s, e) => { st.Timer.Stop(); Save(st); };
            }
            // Removing before adding keeps repeated Bind calls from attaching each handler twice.
            grid.ColumnWidthChanged -= st.OnWidthChanged;
            grid.ColumnWidthChanged += st.OnWidthChanged;
            // 句柄被销毁（对话框关闭）：有未落盘的改动就立刻写盘。
            grid.HandleDestroyed -= st.OnHandleDestroyed;
            grid.HandleDestroyed += st.OnHandleDestroyed;
            // 控件释放时一并释放这里挂的 Timer，免得每次打开对话框都漏一个。
            grid.Disposed -= st.OnDisposed;
            grid.Disposed += st.OnDisposed;
            // Every Bind, including a rebind, turns tracking off and schedules a restore under the
            // current key.
            ScheduleRestore(st);
        }

        /// <summary>调用方手动恢复列宽。正常流程不需要调：Bind 挂载时已会自动预约恢复。</summary>
        public static void Restore(DataGridView grid)
        {
            State st;
            if (grid != null && States.TryGetValue(grid, out st)) RestoreThenTrack(st);
        }

        /// <summary>预约恢复：句柄已创建就投递到消息队列恢复，否则等首次构建句柄时恢复。</summary>
        private static void ScheduleRestore(State st)
        {
            var g = st.Grid;
            if (g == null || g.IsDisposed) return;
            st.Tracking = false;
            if (g.IsHandleCreated)
            {
                // BeginInvoke runs the restore from the message queue, after the caller of Bind
                // has returned; if it throws InvalidOperationException, the code falls through and
                // waits for HandleCreated instead.
                try { g.BeginInvoke(new Action(() => RestoreThenTrack(st))); return; } catch (InvalidOperationException) { }
            }
            EventHandler onCreated = null;
            // The handler removes itself, so a recreated handle does not restore a second time.
            onCreated = (s, e) => { g.HandleCreated -= onCreated; RestoreThenTrack(st); };
            g.HandleCreated += onCreated;
        }

        private static void RestoreThenTrack(State st)
        {
            // finally turns tracking on even when Apply throws or finds nothing saved.
            try { Apply(st); }
            finally { st.Tracking = true; }
        }

        private static void Apply(State st)
        {
            var grid = st.Grid;
            if (grid == null || grid.IsDisposed || st.Key == null) return;
            var saved = GetKey(st.Key);
            // With no entry for this key, the grid keeps its existing widths.
            if (saved == null || saved.Count == 0) return;
            grid.SuspendLayout();
            st.Restoring = true;
            try
            {
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    // Columns are matched by Name; unnamed columns, or ones with no saved entry,
                    // are left alone.
                    if (col == null || string.IsNullOrEmpty(col.Name)) continue;
                    var spec = saved[col.Name] as JObject;
                    if (spec == null) continue;
                    try
                    {
                        // Fill 列吃剩余空间，保存的是权重、不是 px。
                        if (col.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                        {
                            // Only positive values are applied; a missing or zero weight or width
                            // is skipped.
                            double wt = spec["w"] == null ? 0 : spec.Value<double>("w");
                            if (wt > 0) col.FillWeight = (float)wt;
                        }
                        else
                        {
                            int px = spec["px"] == null ? 0 : spec.Value<int>("px");
                            // Example: 120 saved at 96 DPI becomes about 180 at 150% scale, but
                            // never less than MinimumWidth.
                            if (px > 0) col.Width = Math.Max(col.MinimumWidth, UiKit.Dpi(px)); // px 按 96 DPI 基准保存
                        }
                    }
                    catch (Exception) { }
                }
            }
            finally { grid.ResumeLayout(); st.Restoring = false; }
        }

        private static void OnWidthChanged(State st, DataGridViewColumnEventArgs e)
        {
            // Events during a restore or before tracking starts are not user drags and are
            // ignored.
            if (st.Grid == null || st.Grid.IsDisposed || st.Restoring || !st.Tracking) return;
            st.Timer.Stop(); st.Timer.Start(); // 延后 700 ms 落盘：拖拽期间高频回调被合并成一次写
            st.Dirty = true;                  // 句柄销毁时若仍未落盘就立刻写
        }

        private static void Save(State st)
        {
            // Without Configure (_file null), nothing is written.
            if (_file == null || st.Grid == null || st.Key == null) return;
            JObject snapshot = Snapshot(st.Grid);
            lock (Lock)
            {
                EnsureLoaded();
                if (_data == null) return;
                var old = _data[st.Key] as JObject;
                // Identical widths skip the write.
                if (old != null && JToken.DeepEquals(old, snapshot)) return; // 宽度没变化就不写盘
                _data[st.Key] = snapshot;
                WriteFile();
                st.Dirty = false;
            }
        }

        /// <summary>可见的可调宽列：Fill 列(备注)存权重 w，其余存 px。px 按 96 DPI 基准保存，
        /// 跨缩放一致（保存时除以当前缩放得到基准、应用时乘当前缩放还原）。</summary>
        private static JObject Snapshot(DataGridView grid)
        {
            JObject o = new JObject();
            float dpi = UiKit.DpiScale;
            foreach (DataGridViewColumn col in grid.Columns)
            {
                // Hidden and unnamed columns are left out, and since the snapshot replaces the
                // key's whole entry, their earlier saved widths are dropped.
                if (col == null || string.IsNullOrEmpty(col.Name) || !col.Visible) continue;
                JObject spec = new JObject();
                if (col.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                    spec["w"] = Math.Round(col.FillWeight, 2);
                else
                    spec["px"] = dpi > 1.0001f ? (int)Math.Round(col.Width / dpi) : col.Width;
                o[col.Name] = spec;
            }
            return o;
        }

        private static JObject GetKey(string key)
        {
            lock (Lock)
            {
                EnsureLoaded();
                // The returned JObject is the cached node itself, read by Apply under the same
                // data.
                return _data == null ? null : _data[key] as JObject;
            }
        }

        private static void EnsureLoaded()
        {
            // Loads at most once per Configure; callers hold Lock.
            if (_data != null || _file == null) return;
            try
            {
                _data = File.Exists(_file) ? JObject.Parse(File.ReadAllText(_file, System.Text.Encoding.UTF8)) : new JObject();
            }
            catch { _data = new JObject(); /* 首次读不到、损坏文件都当空处理 */ }
        }

        private static void WriteFile()
        {
            try
            {
                string dir = Path.GetDirectoryName(_file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string tmp = _file + ".tmp";
                // The JSON is written to a .tmp sibling first, so an error during writing leaves
                // the existing file as it was.
                File.WriteAllText(tmp, _data.ToString(Newtonsoft.Json.Formatting.Indented), Utf8NoBom);
                // File.Move fails when the target exists, so the old file is deleted just before
                // the move.
                if (File.Exists(_file)) File.Delete(_file);
                File.Move(tmp, _file);
            }
            catch { /* 列宽是体验功能，落盘失败不影响业务 */ }
        }
    }
}
