/*
 * Drives the kitchen-print rules tab and the payment sections of the settings page. Category and
 * dish rules are fetched from the API into JArray caches and shown in two combo-box grids. Each
 * edited row is posted back at once through WireKpGrid's value-change handler, and _kpFilling
 * mutes that handler while a grid is rebuilt. Printer cells map between printer ids and
 * kitchen-printer names, and a cell Tag marks ids that no longer match any kitchen printer so
 * formatting and painting can flag them. LoadKitchenPrinters must run before either grid is
 * filled, because the combo items and the id-to-name lookup both read _kpKitchenPrinters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    // 系统设置：厨打规则 / 支付对接 / 支付方式管理
    public sealed partial class SettingsPage : PageBase
    {
        // 厨打规则表格的事件：改完即提交、重新染色并保存这一行
        private void WireKpGrid(DataGridView g, Action<int> onSaveRow)
        {
            // A combo cell otherwise keeps its new value uncommitted until the cell loses focus;
            // committing on the dirty notification makes CellValueChanged, and so the save, fire
            // as soon as an item is picked.
            g.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            g.CellValueChanged += (s, e) =>
            {
                // Header-row events are ignored, as is anything raised while FillCategoryGrid or
                // LoadDishList rebuild rows, so loading server data never posts a save back.
                if (e.RowIndex < 0 || _kpFilling) return;
                // 改过的格清掉“打印机已删除”标记，免得红字残留到下次刷新
                g.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag = null;
                // Repainting first re-applies the 不打印 lock and colours to the edited row;
                // onSaveRow then receives the row index and reads the committed cell values.
                KpPaintRow(g, e.RowIndex);
                NotifyKpModeChange(g, e.RowIndex, e.ColumnIndex);
                onSaveRow(e.RowIndex);
            };
            g.EditingControlShowing += (s, e) =>
            {
                var cb = g.EditingControl as ComboBox;
                if (cb == null || g.CurrentCell == null) return;
                PositionKpCombo(g, cb);          // 下拉框铺满单元格
                // Opening the list is posted with BeginInvoke so it runs after the grid finishes
                // showing and laying out the editing control; a single click on a combo cell then
                // both enters edit mode and drops the list.
                cb.BeginInvoke((Action)(() => DropKpCombo(g, cb)));
            };
            // “打印机已删除”是短暂标记：printerId 有值但查不到对应打印机时记在这格的 Tag 上（见 FillCategoryGrid / LoadDishList），
            // 这里按 Tag 把显示文字改写成那句话，绝不写回 Cell.Value；一改值 Tag 就被清掉（CellValueChanged）
            g.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                // Convert.ToString turns a null Tag into an empty string, so ordinary cells fall
                // through and keep their normal formatted value.
                var tag = Convert.ToString(g.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag);
                if (tag == KpMissingPrinter)
                {
                    e.Value = KpMissingPrinter;
                    e.FormattingApplied = true;
                }
            };
            g.DataError += (s, e) => { e.ThrowException = false; }; // 填数据时的格式错误一律忽略，防刷新冒窗
        }
        // 出票改成 不打印 之后立刻告诉员工 —— 这行的出单口 / 打印机会随之置灰、改了也不生效。
        private void NotifyKpModeChange(DataGridView g, int rowIndex, int colIndex)
        {
            // The column is found by its header, so a grid without a 出票 column, or an index of -1,
            // leaves the status untouched; switching back to a printing mode writes no message.
            if (colIndex < 0 || colIndex >= g.Columns.Count || g.Columns[colIndex].HeaderText != "出票") return;
            if (Convert.ToString(g.Rows[rowIndex].Cells[colIndex].Value) == "不打印")
                _status.Text = "已设为不打印：这一行的出单口与打印机随之置灰，改回要出票即恢复";
        }
        internal void KpModeChangedForTest(DataGridView g, int rowIndex)
        {
            // KpColIndex returns -1 when the grid lacks the column, and the bounds check in
            // NotifyKpModeChange turns that into a no-op.
            NotifyKpModeChange(g, rowIndex, KpColIndex(g, "出票"));
        }

        // 把下拉框铺满它的宿主（单元格）
        private static void PositionKpCombo(DataGridView g, ComboBox cb)
        {
            if (cb == null || cb.IsDisposed) return;
            var host = cb.Parent;
            if (host == null) return;
            // The parent is the grid's editing panel, so stretching the combo to that panel's
            // client size makes the drop-down cover the whole cell.
            cb.SetBounds(0, 0, host.ClientSize.Width, host.ClientSize.Height);
        }
        private static void DropKpCombo(DataGridView g, ComboBox cb)
        {
            // State is checked again because this runs later through BeginInvoke, by which time
            // the combo may be disposed or editing may have ended.
            if (cb == null || cb.IsDisposed || g == null || g.CurrentCell == null) return;
            PositionKpCombo(g, cb);              // 每次弹下拉前重算一次位置（滚动后单元格位置会变）
            if (cb.DroppedDown) cb.DroppedDown = false;   // 已弹开的下拉框先关掉再重新弹
            cb.DroppedDown = true;
        }

        private static DataGridViewTextBoxColumn KpTextCol(string header, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                HeaderText = header, Width = UiKit.Dpi(width), ReadOnly = true,
                Resizable = DataGridViewTriState.False,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
        }
        private static DataGridViewComboBoxColumn KpComboCol(string header, string[] items)
        {
            // DisplayStyle Nothing draws the cell as plain text with no drop-down button, so the
            // arrow appears only through the editing control opened in WireKpGrid.
            var c = new DataGridViewComboBoxColumn
            {
                HeaderText = header, FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing,
                Resizable = DataGridViewTriState.False,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            foreach (var it in items) c.Items.Add(it);
            return c;
        }

        /// <summary>
        /// The needed width is the widest of the header and, for combo columns, every item text,
        /// plus Dpi(24) of padding. Example at 100% scaling: a 40px header and a 70px widest item
        /// give 94px.
        /// </summary>
        private static int KpNeedWidth(DataGridView g, DataGridViewColumn col)
        {
            var w = TextWidth(g, col.HeaderText);
            var comboCol = col as DataGridViewComboBoxColumn;
            if (comboCol != null)
            {
                foreach (var it in comboCol.Items)
                {
                    var tw = TextWidth(g, Convert.ToString(it));
                    if (tw > w) w = tw;
                }
                // Printer columns can display KpMissingPrinter through CellFormatting even though
                // it is not a combo item, so that text is measured too and is not clipped.
                if (col.HeaderText == "打印机" || col.HeaderText == "指定机")
                {
                    var mw = TextWidth(g, KpMissingPrinter);
                    if (mw > w) w = mw;
                }
            }
            return w + UiKit.Dpi(24);
        }
        private static int TextWidth(DataGridView g, string text)
        {
            // Null or empty text adds no width; NoPadding measures only the glyphs, and
            // KpNeedWidth adds the fixed padding.
            if (string.IsNullOrEmpty(text)) return 0;
            return TextRenderer.MeasureText(text, g.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        // 每列按表头与下拉项里最宽的文字定宽
        private void KpFitColumns(DataGridView g)
        {
            if (g == null || g.Columns.Count == 0) return;
            var usedWidth = 0;
            foreach (DataGridViewColumn col in g.Columns)
            {
                var w = KpNeedWidth(g, col);
                col.Width = w;
                usedWidth += w;
            }
            // 表内剩余宽度都归首列
            var rest = g.Width - UiKit.Dpi(4) - UiKit.Dpi(17) - usedWidth;
            if (rest > 0) g.Columns[0].Width += rest;
        }
        private static Color KpTargetColor(string text)
        {
            // Maps 出单口 labels to accent colours; any other text, including an empty cell, gets the
            // normal text colour.
            if (text == "后厨") return UiKit.Warning;
            if (text == "吧台") return UiKit.Cyan;
            if (text == "前台") return UiKit.Violet;
            return UiKit.TextMain;
        }
        // 出票染色：每种出票方式固定一个强调色
        //   不打印               -> 红
        //   单品一票 / 单品打印   -> 紫
        //   类别一票 / 类别打印   -> 蓝
        //   跟分类               -> 灰
        private static Color KpModeColor(string text)
        {
            if (text == "不打印") return UiKit.Danger;
            if (text == "单品一票" || text == "单品打印") return UiKit.Violet;
            if (text == "类别一票" || text == "类别打印") return UiKit.Primary;
            if (text == "跟分类") return UiKit.TextSub;
            return UiKit.TextMain;
        }

        // 表头文字 -> 列序号；按表头取列而不靠列号
        // “打印机”列在分类表里叫“打印机”，在单品表里叫“指定机”
        private static int KpColIndex(DataGridView g, string header)
        {
            // Returns the first column with that header, or -1 when none matches; callers check
            // for -1 before indexing.
            foreach (DataGridViewColumn c in g.Columns)
                if (c.HeaderText == header) return c.Index;
            return -1;
        }
        private static string KpCellText(DataGridView g, DataGridViewRow row, string header)
        {
            var i = KpColIndex(g, header);
            // A missing column yields an empty string, so a comparison such as == 不打印 is simply
            // false.
            return i < 0 ? "" : Convert.ToString(row.Cells[i].Value);
        }

        // 逐行重新定文字颜色和底色
        private void KpPaintGrid(DataGridView g)
        {
            if (g == null) return;
            for (int i = 0; i < g.Rows.Count; i++) KpPaintRow(g, i);
        }
        private void KpPaintRow(DataGridView g, int i)
        {
            if (g == null || i < 0 || i >= g.Rows.Count) return;
            var row = g.Rows[i];
            // mute is read once from the 出票 cell and sets both the colour and the lock of the 出单口
            // and printer columns.
            bool mute = KpCellText(g, row, "出票") == "不打印";
            // 出票=不打印时出单口、打印机两列置灰并锁定，否则按各自的颜色显示并解锁
            int ti = KpColIndex(g, "出单口");
            if (ti >= 0)
            {
                row.Cells[ti].Style.ForeColor = mute ? UiKit.TextHint : KpTargetColor(Convert.ToString(row.Cells[ti].Value));
                KpSetLocked(row, ti, mute);
            }
            int mi = KpColIndex(g, "出票");
            if (mi >= 0) row.Cells[mi].Style.ForeColor = KpModeColor(Convert.ToString(row.Cells[mi].Value));
            int pi = KpColIndex(g, "打印机");
            // Falls back to the dish grid's header when the category grid's header is absent.
            if (pi < 0) pi = KpColIndex(g, "指定机");
            if (pi >= 0)
            {
                // A muted row shows the hint colour even when the printer is marked missing;
                // otherwise the Tag set for a vanished printer turns the cell red.
                row.Cells[pi].Style.ForeColor = mute ? UiKit.TextHint : (Convert.ToString(row.Cells[pi].Tag) == KpMissingPrinter ? UiKit.Danger : UiKit.TextMain);
                KpSetLocked(row, pi, mute);
            }
            // Column 0 holds the name in both grids and is greyed along with the row when 出票 is
            // 不打印.
            int ni = 0;
            if (KpCellText(g, row, "出票") == "不打印")
                row.Cells[ni].Style.ForeColor = UiKit.TextHint;
            else
                row.Cells[ni].Style.ForeColor = UiKit.TextMain;
        }
        // 锁定的格同时换底色
        private static void KpSetLocked(DataGridViewRow row, int col, bool locked)
        {
            if (row == null || col < 0 || col >= row.Cells.Count) return;
            // A locked cell is read-only, so its combo cannot be opened until 出票 changes away from
            // 不打印 and the row is repainted.
            row.Cells[col].ReadOnly = locked;
            // Color.Empty lets an unlocked cell inherit the grid's default background again.
            row.Cells[col].Style.BackColor = locked ? UiKit.SurfaceAlt : Color.Empty;
        }

        // === 厨打规则
        internal void PaintKpStylesForTest(DataGridView g) { KpPaintGrid(g); }
        internal Panel KpCardForTest() { return _kpCard; }
        internal void ApplyKitchenPrintDataForTest(JArray printers, JArray cats, JArray rules)
        {
            // Null arguments become empty arrays, so the category grid can be filled without any
            // API call.
            _kpKitchenPrinters = printers ?? new JArray();
            _kpCatRows = cats ?? new JArray();
            _kpCatPrinter.Clear();
            // Unlike LoadRules, a later rule for the same category overwrites an earlier one here.
            foreach (var t in rules ?? new JArray())
            {
                var r = t as JObject;
                if (r != null)
                    _kpCatPrinter[PageKit.Lng(r["category_id"])] = PageKit.Lng(r["printer_id"]);
            }
            FillCategoryGrid();
        }
        internal string KpPrinterCellTextForTest(DataGridView g, int row)
        {
            int col = ReferenceEquals(g, _kpCatGrid) ? _kpCatPrinterCol.Index : _kpDishPrinterCol.Index;
            if (g == null || row < 0 || row >= g.Rows.Count) return "";
            // Reads FormattedValue rather than Value, so the KpMissingPrinter text substituted by
            // CellFormatting is what gets returned.
            return Convert.ToString(g.Rows[row].Cells[col].FormattedValue, CultureInfo.InvariantCulture);
        }
        private void LoadKitchenPrint()
        {
            // Printers load first, because the printer combo items and PrinterTextById both read
            // _kpKitchenPrinters while the category grid is filled.
            LoadKitchenPrinters();
            LoadCategoryList();
        }
        private void LoadKitchenPrinters()
        {
            _kpKitchenPrinters = new JArray();
            try
            {
                var r = _api.Get("/api/print/printers");
                // A failed response or non-array data gives an empty list, and only entries whose
                // kind is kitchen are kept; with an empty list, any rule pointing at a printer id
                // above 0 is shown as missing.
                var al = r.Ok ? (r.Data as JArray) ?? new JArray() : new JArray();
                foreach (var t in al)
                {
                    var p = t as JObject;
                    if (p != null && PageKit.Str(p, "kind") == "kitchen") _kpKitchenPrinters.Add(p);
                }
            }
            catch (ApiClientException) { }
        }
        private void LoadCategoryList()
        {
            // The filter is cleared before the request, so an API exception returns with the
            // filter empty and the category grid untouched.
            _kpFilter.Items.Clear();
            _kpCatRows = new JArray();
            try
            {
                var r = _api.Get("/api/menu/categories?all=1");
                _kpCatRows = r.Ok ? (r.Data as JArray) ?? new JArray() : new JArray();
            }
            catch (ApiClientException) { return; }
            // Rules must load before FillCategoryGrid, since each row's printer cell is looked up
            // in _kpCatPrinter.
            LoadRules();
            FillCategoryGrid();
            foreach (var t in _kpCatRows)
            {
                var c = t as JObject;
                if (c == null) continue;
                // Each filter entry pairs a category id with its name; LoadDishList uses that id
                // to request the category's dishes.
                _kpFilter.Items.Add(new KpPick(PageKit.Lng(c["id"]), PageKit.Str(c, "name")));
            }
            if (_kpFilter.Items.Count > 0) _kpFilter.SelectedIndex = 0;   // 下半张表随分类联动
        }
        // 每个分类只取第一条规则（可能为空：走默认）
        private void LoadRules()
        {
            _kpCatPrinter.Clear();
            try
            {
                var r = _api.Get("/api/print/rules");
                var al = r.Ok ? (r.Data as JArray) ?? new JArray() : new JArray();
                foreach (var t in al)
                {
                    var rule = t as JObject;
                    if (rule == null) continue;
                    long cid = PageKit.Lng(rule["category_id"]), pid = PageKit.Lng(rule["printer_id"]);
                    // ContainsKey keeps the first rule seen for a category; a printer_id of 0
                    // still takes the slot and is shown as the default printer.
                    if (!_kpCatPrinter.ContainsKey(cid)) _kpCatPrinter[cid] = pid;
                }
            }
            catch (ApiClientException) { _kpCatRows = new JArray(); }
        }
        private void FillCategoryGrid()
        {
            // _kpFilling is reset in finally, so an exception while adding rows cannot leave
            // CellValueChanged muted for good.
            _kpFilling = true;
            try
            {
                _kpCatGrid.Rows.Clear();
                // Combo items are rebuilt before rows are added, so each printer name placed in a
                // cell is a valid item of the column.
                RefreshPrinterItems(_kpCatPrinterCol);
                foreach (var t in _kpCatRows)
                {
                    var c = t as JObject;
                    if (c == null) continue;
                    long cid = PageKit.Lng(c["id"]);
                    // Codes map to display texts; a missing print_target counts as kitchen, and a
                    // code not found in the code array shows the first text.
                    string target = TextAt(KpTargetTexts, KpTargetCodes, (PageKit.Str(c, "print_target") ?? "kitchen").Trim(), 0);
                    string mode = TextAt(KpCatModeTexts, KpCatModeCodes, (PageKit.Str(c, "print_mode") ?? "").Trim(), 0);
                    long pid = _kpCatPrinter.ContainsKey(cid) ? _kpCatPrinter[cid] : 0;
                    bool gone;
                    string pt = PrinterTextById(pid, out gone);
                    // Row values follow column order: name, 出单口, 出票, printer, dish count;
                    // SaveCategoryRow reads cells 1 to 3 by these same positions.
                    int ri = _kpCatGrid.Rows.Add(PageKit.Str(c, "name"), target, mode, pt, Convert.ToString(PageKit.Int(c["dish_count"]), CultureInfo.InvariantCulture));
                    _kpCatGrid.Rows[ri].Tag = cid;
                    // A rule whose printer is no longer a kitchen printer shows the default label
                    // plus the missing marker; saving that row later sends the default label,
                    // which clears the rule.
                    if (gone) _kpCatGrid.Rows[ri].Cells[_kpCatPrinterCol.Index].Tag = KpMissingPrinter;
                }
            }
            finally
            {
                _kpFilling = false;
                _kpCatGrid.CurrentCell = null;   // 填表不算“选中”
                // Widths are fitted after the items are rebuilt, because the printer names can be
                // the widest texts in that column.
                KpFitColumns(_kpCatGrid);
                KpPaintGrid(_kpCatGrid);
            }
        }
        private void LoadDishList()
        {
            var k = _kpFilter.SelectedItem as KpPick;
            if (k == null) return;
            JArray dishes;
            try
            {
                // The id comes from the selected filter item; a null selection or an exception
                // leaves the dish grid as it was.
                var r = _api.Get("/api/menu/dishes?categoryId=" + k.Id);
                dishes = r.Ok ? (r.Data as JArray) ?? new JArray() : new JArray();
            }
            catch (ApiClientException) { return; }
            _kpFilling = true;
            try
            {
                _kpDishGrid.Rows.Clear();
                RefreshPrinterItems(_kpDishPrinterCol);
                foreach (var t in dishes)
                {
                    var d = t as JObject;
                    if (d == null) continue;
                    // Dish rows use their own mode tables; an unknown code shows the first entry.
                    string mode = TextAt(KpDishModeTexts, KpDishModeCodes, (PageKit.Str(d, "print_mode") ?? "").Trim(), 0);
                    bool gone;
                    // A print_printer of 0 or less shows the default label, meaning the dish
                    // follows its category rule.
                    string pt = PrinterTextById(PageKit.Lng(d["print_printer"]), out gone);
                    int ri = _kpDishGrid.Rows.Add(PageKit.Str(d, "name"), mode, pt);
                    _kpDishGrid.Rows[ri].Tag = PageKit.Lng(d["id"]);
                    if (gone) _kpDishGrid.Rows[ri].Cells[_kpDishPrinterCol.Index].Tag = KpMissingPrinter;
                }
            }
            finally
            {
                _kpFilling = false;
                _kpDishGrid.CurrentCell = null;
                KpFitColumns(_kpDishGrid);
                KpPaintGrid(_kpDishGrid);
            }
        }
        private void SaveCategoryRow(int i)
        {
            // Grid row i is paired with _kpCatRows[i], the order FillCategoryGrid adds rows in; an
            // index past either list is ignored.
            var c = i < _kpCatRows.Count ? _kpCatRows[i] as JObject : null;
            if (c == null || i >= _kpCatGrid.Rows.Count) return;
            var row = _kpCatGrid.Rows[i];
            // Display texts are turned back into codes; text not found in the list maps to the
            // first code.
            string target = CodeAt(KpTargetCodes, IndexOfText(KpTargetTexts, Convert.ToString(row.Cells[1].Value), 0));
            string mode = CodeAt(KpCatModeCodes, IndexOfText(KpCatModeTexts, Convert.ToString(row.Cells[2].Value), 0));
            string pt = Convert.ToString(row.Cells[3].Value);
            long cid = PageKit.Lng(c["id"]);
            var basic = new JObject
            {
                ["id"] = cid, ["name"] = PageKit.Str(c, "name"),
                ["printTarget"] = target, ["printMode"] = mode,
                ["sortNo"] = PageKit.Int(c["sort_no"]), ["disabled"] = PageKit.Flag(c, "disabled")
            };
            // The category is posted again with its stored name, sort number and disabled flag
            // plus the new target and mode; if that call fails, the grid is refilled from the
            // unchanged cache, which reverts the edit.
            if (!Call("/api/menu/category", basic)) { FillCategoryGrid(); return; }
            // printerIds 为空数组 = 清掉规则（走默认打印机）
            long printer = PrinterIdByText(pt);
            var body = new JObject
            {
                ["categoryId"] = cid,
                ["printerIds"] = printer > 0 ? new JArray { printer } : new JArray()
            };
            Call("/api/print/rule", body);
            // The cached JObject and _kpCatPrinter are updated so the next FillCategoryGrid shows
            // the saved values without a reload.
            c["print_target"] = target; c["print_mode"] = mode;
            // Choosing the default printer removes the category from the map, matching the empty
            // printerIds sent above.
            if (printer > 0) _kpCatPrinter[cid] = printer; else _kpCatPrinter.Remove(cid);
            _status.Text = "已保存分类厨打：" + PageKit.Str(c, "name") + "　" + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
        private void SaveDishRow(int i)
        {
            if (i < 0 || i >= _kpDishGrid.Rows.Count) return;
            var row = _kpDishGrid.Rows[i];
            var tag = row.Tag;
            // Rows without a long id Tag are skipped; LoadDishList sets that Tag from the dish id.
            if (!(tag is long)) return;
            long did = (long)tag;
            string mode = CodeAt(KpDishModeCodes, IndexOfText(KpDishModeTexts, Convert.ToString(row.Cells[1].Value), 0));
            long pr = PrinterIdByText(Convert.ToString(row.Cells[2].Value));
            var body = new JObject
            {
                ["dishIds"] = new JArray { did },
                ["printMode"] = mode,
                ["printPrinter"] = pr              // 0 = 走分类规则
            };
            // On failure the dish list is fetched again, so the grid shows the server's state
            // instead of the rejected edit.
            if (Call("/api/menu/dish-print", body))
                _status.Text = "已保存菜品厨打：" + Convert.ToString(row.Cells[0].Value) + "　" + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            else LoadDishList();
        }
        private static int IndexOfText(string[] texts, string text, int fallback)
        {
            // Text is trimmed before lookup; null counts as empty and, like any unmatched text,
            // yields the fallback index.
            int i = Array.IndexOf(texts, (text ?? "").Trim());
            return i < 0 ? fallback : i;
        }
        private static string TextAt(string[] texts, string[] codes, string code, int fallbackIndex)
        {
            int i = Array.IndexOf(codes, code);
            // fallbackIndex must be a valid index into texts; every call above passes 0.
            return i < 0 ? texts[fallbackIndex] : texts[i];
        }
        private static string CodeAt(string[] codes, int index)
        {
            // An out-of-range index gives an empty code instead of throwing.
            return index < 0 || index >= codes.Length ? "" : codes[index];
        }
        // 指定机下拉只列厨房打印机
        private void RefreshPrinterItems(DataGridViewComboBoxColumn col)
        {
            col.Items.Clear();
            // The default label is always the first item, so rules with id 0 and missing printers
            // have a value to display.
            col.Items.Add(KpDefaultPrinter);
            foreach (var t in _kpKitchenPrinters)
            {
                var p = t as JObject;
                if (p != null) col.Items.Add(PageKit.Str(p, "name"));
            }
        }
        /// <summary>
        /// Example: with kitchen printers 3 and 5, id 0 returns the default label with missing
        /// false, id 5 returns that printer's name, and id 7 returns the default label with missing
        /// true.
        /// </summary>
        private string PrinterTextById(long printerId, out bool missing)
        {
            missing = false;
            if (printerId <= 0) return KpDefaultPrinter;
            foreach (var t in _kpKitchenPrinters)
            {
                var p = t as JObject;
                if (p != null && PageKit.Lng(p["id"]) == printerId) return PageKit.Str(p, "name");
            }
            missing = true;
            return KpDefaultPrinter;       // 已删除 → 红字提示并按默认走
        }
        private long PrinterIdByText(string text)
        {
            text = (text ?? "").Trim();
            // Reverse of PrinterTextById: the default label or empty text means id 0, names match
            // exactly after trimming, the first printer with that name wins, and an unknown name
            // also gives 0.
            if (text.Length == 0 || text == KpDefaultPrinter) return 0;
            foreach (var t in _kpKitchenPrinters)
            {
                var p = t as JObject;
                if (p != null && PageKit.Str(p, "name") == text) return PageKit.Lng(p["id"]);
            }
            return 0;
        }

        private Panel BuildPayCard()
        {
            var card = Card(12, 12, 740, 300, "支付对接");
            card.Controls.Add(FieldLabel("默认收款通道", 16, 46, 110));
            // Channel items follow PayTexts order, so SelectedIndex lines up with the parallel
            // PayCodes array used when loading and saving.
            foreach (var t in PayTexts) _payChannel.Items.Add(t);
            card.Controls.Add(_payChannel);
            card.Controls.Add(FieldLabel("拉卡拉商户号", 16, 84, 110));
            _lkMch.Location = new Point(UiKit.Dpi(130), UiKit.Dpi(80));
            card.Controls.Add(_lkMch);
            card.Controls.Add(FieldLabel("拉卡拉终端号", 16, 114, 110));
            _lkTerm.Location = new Point(UiKit.Dpi(130), UiKit.Dpi(110));
            card.Controls.Add(_lkTerm);
            card.Controls.Add(FieldLabel("易宝商户号", 16, 144, 110));
            _ybMch.Location = new Point(UiKit.Dpi(130), UiKit.Dpi(140));
            card.Controls.Add(_ybMch);
            _payState.AutoSize = false;
            _payState.Location = new Point(UiKit.Dpi(166), UiKit.Dpi(184));
            _payState.Size = new Size(UiKit.Dpi(280), UiKit.Dpi(22));
            _payState.Font = UiKit.F(9F);
            _payState.ForeColor = UiKit.TextSub;
            card.Controls.Add(_payState);
            return card;
        }

        private void LoadPay()
        {
            try
            {
                var r = _api.Get("/api/settings/config");
                if (!Check(r)) return;
                var d = r.Data as JObject;
                if (d == null) return;
                string ch = PageKit.Str(d, "pay_channel");
                int idx = Array.IndexOf(PayCodes, ch);
                _payChannel.SelectedIndex = idx >= 0 ? idx : PayCodes.Length - 1;   // 缺省“留空”
                _lkMch.Text = PageKit.Str(d, "lk_mch_no");
                _lkTerm.Text = PageKit.Str(d, "lk_term_no");
                _ybMch.Text = PageKit.Str(d, "yb_mch_no");
                // The state line is recomputed from the loaded text boxes; on an API exception
                // only the status label shows the message.
                RefreshPayState();
            }
            catch (ApiClientException ex) { _payState.Text = ex.Message; }
        }
        private void RefreshPayState()
        {
            // Lakala counts as configured only when its merchant and terminal numbers are both
            // non-blank; Yeepay needs only its merchant number.
            bool lk = _lkMch.Text.Trim().Length > 0 && _lkTerm.Text.Trim().Length > 0;
            bool yb = _ybMch.Text.Trim().Length > 0;
            if (!lk && !yb)
            {
                _payState.Text = "还未配置：收银台暂不能扫码收款";
                _payState.ForeColor = UiKit.Danger;
                return;
            }
            // Example: with only Yeepay filled this gives 可收款：易宝, with both filled 可收款：拉卡拉 + 易宝;
            // Trim drops the trailing space.
            string hint = "可收款：" + (lk ? "拉卡拉 " : "") + (yb ? (lk ? "+ 易宝 " : "易宝 ") : "");
            _payState.Text = hint.Trim();
            _payState.ForeColor = UiKit.Success;
        }
        private SettingsSaveSweep.Outcome SavePaySection()
        {
            string lkM = _lkMch.Text.Trim(), lkT = _lkTerm.Text.Trim(), ybM = _ybMch.Text.Trim();
            // At least one merchant number is required; a Lakala terminal number without its
            // merchant number is neither rejected nor sent.
            if (lkM.Length == 0 && ybM.Length == 0) return NotFilled("拉卡拉或易宝商户号");
            if (lkM.Length > 0 && lkT.Length == 0) return Fail("填了拉卡拉商户号就要一起填终端号（拉卡拉两样缺一不可）");
            string ch = SelectedCode(_payChannel, PayCodes);
            try
            {
                // Posts run in the order Yeepay, Lakala, channel, and the first outcome that is
                // not Saved is returned, so later settings are not posted after a failure.
                if (ybM.Length > 0)
                {
                    var o = Saved(_api.Post("/api/settings/pay", new JObject { ["mchNo"] = ybM }));
                    if (o.Code != SettingsSaveSweep.Code.Saved) return o;
                }
                if (lkM.Length > 0)
                {
                    var o = Saved(_api.Post("/api/settings/lakala", new JObject { ["mchNo"] = lkM, ["termNo"] = lkT }));
                    if (o.Code != SettingsSaveSweep.Code.Saved) return o;
                }
                return Saved(_api.Post("/api/settings/pay-channel", new JObject { ["channel"] = ch }));
            }
            catch (ApiClientException ex) { return Fail(ex.Message); }
        }
        private Panel BuildPayMethodCard()
        {
            // 支付方式管理是整张卡片，列表在卡内滚动（_payListHost）
            _payMethodCard = Card(12, 424, 740, 270, "支付方式管理");
            _payMethodCard.Controls.Add(FieldLabel("新增方式", 16, 72, 84));
            _newPayName.Location = new Point(UiKit.Dpi(108), UiKit.Dpi(68));
            _payMethodCard.Controls.Add(_newPayName);
            var add = UiKit.QuickButton("新增支付方式", UiKit.Dpi(120), UiKit.Dpi(30), null);
            add.Location = new Point(UiKit.Dpi(340), UiKit.Dpi(67));
            // The add button is disabled without the BACK_SETTING_PAY permission, while the name
            // box stays usable.
            add.Enabled = _session.HasPermission("BACK_SETTING_PAY");
            add.Click += (s, e) => AddPayMethod();
            _payMethodCard.Controls.Add(add);
            // AutoScroll lets the list host scroll inside the fixed-height card once the methods
            // need more than its 150-unit height.
            _payListHost = new Panel { Location = new Point(UiKit.Dpi(16), UiKit.Dpi(106)), Size = new Size(UiKit.Dpi(708), UiKit.Dpi(150)), BackColor = UiKit.CardBg, AutoScroll = true };
            _payMethodCard.Controls.Add(_payListHost);
            return _payMethodCard;
        }
    }
}
