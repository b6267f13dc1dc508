/*
 * Handles the printer side of the settings page. It sends test prints for the receipt and label
 * printers, checks and saves the cup-sticker format, and manages custom text blocks in the cup
 * designer. It also applies a batch cup-sticker switch to dishes, and builds, previews and loads
 * the receipt layout. Cup state lives in the shared _cupBlocks list and the _cupPosDirty flag:
 * each block edit sets the flag, then reloads the designer or refreshes its preview. The internal
 * ...ForTest members read fields or call private methods directly so tests can work without
 * clicking. API failures arrive as ApiClientException and are shown in a dialog, written to a
 * status label or returned as a save outcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App {
    public sealed partial class SettingsPage {
        /// <summary>
        /// Posts the receipt printer id to the test endpoint. A failed response is left to Check.
        /// Otherwise the reply's data object decides the result: a missing object counts as failure
        /// with an empty error, so the message falls back to "打印机没响应".
        /// </summary>
        private void TestReceiptPrint() {
            try {
                var r = _api.Post("/api/print/test", new JObject { ["id"] = _receiptId });
                if (!Check(r)) return;
                var d = r.Data as JObject;
                bool ok = d != null && PageKit.Flag(d, "ok");
                string err = d == null ? "" : PageKit.Str(d, "error");
                _receiptState.Text = ok ? "测试成功" : "测试失败";
                _receiptState.ForeColor = ok ? UiKit.Success : UiKit.Danger;
                if (ok) UiKit.Info(this, "测试小票已发出。没出纸就看：串口号对不对、纸宽是不是 58/80、打印机是否开机。");
                else UiKit.Error(this, "测试小票没发出去：" + (err.Length > 0 ? err : "打印机没响应"));
            } catch (ApiClientException x) { UiKit.Error(this, x.Message); }
        }

        /// <summary>
        /// Same flow as TestReceiptPrint, but for the label printer. On success the message also
        /// names the protocol read from the reply, so the user knows which command set to switch
        /// away from if the label comes out blank.
        /// </summary>
        private void TestLabelPrint() {
            try {
                var r = _api.Post("/api/print/test-label", new JObject { ["id"] = _labelId });
                if (!Check(r)) return;
                var d = r.Data as JObject;
                bool ok = d != null && PageKit.Flag(d, "ok");
                string err = d == null ? "" : PageKit.Str(d, "error");
                _labelState.Text = ok ? "测试成功" : "测试失败";
                _labelState.ForeColor = ok ? UiKit.Success : UiKit.Danger;
                if (ok) UiKit.Info(this,
                    "测试杯贴已发出（" + (d == null ? "TSPL" : PageKit.Str(d, "protocol")) + "）。空白/乱码就换另一个指令协议再试。");
                else UiKit.Error(this, "测试杯贴没发出去：" + (err.Length > 0 ? err : "标签机没响应"));
            } catch (ApiClientException x) { UiKit.Error(this, x.Message); }
        }

        internal void ApplyPrintersForTest(JArray printers) { ApplyPrinters(printers); }
        internal long KitchenIdForTest() { return _kitchenId; }
        internal string KitchenTargetForTest() {
            // Returns the first kitchen row's target, or an empty string when no kitchen printers
            // were rendered.
            return _kitchenRows.Count > 0 ? PageKit.Str(_kitchenRows[0], "target") : "";
        }
        internal string KitchenStateForTest() { return KitchenStatusTextForTest(0); }
        internal int KitchenRowCountForTest() { return _kitchenRows.Count; }
        internal string KitchenStatusTextForTest(int i) {
            // An out-of-range index returns an empty string instead of throwing, so tests can
            // probe rows that do not exist.
            return i < 0 || i >= _kitchenRowStatus.Count ? "" : _kitchenRowStatus[i].Text;
        }
        internal System.Drawing.Color KitchenStatusColorForTest(int i) {
            // Out-of-range indexes give Color.Empty, which tests can tell apart from the real
            // status colours.
            return i < 0 || i >= _kitchenRowStatus.Count ? Color.Empty : _kitchenRowStatus[i].ForeColor;
        }
        internal bool KitchenRowHasButtonForTest(int i, string text) {
            // Searches the row panel recursively, so a button nested inside child panels of the
            // row still counts.
            if (i < 0 || i >= _kitchenRowPanels.Count) return false;
            return FindButtonRecursive(_kitchenRowPanels[i], text) != null;
        }
        internal JObject KitchenSaveBodyForTest(string rawTarget) {
            // Calls the dialog's BuildBody with fixed name, width and other arguments, and copies
            // only channel and target. This lets a test see how a raw target string is turned into
            // those two fields.
            var b = KitchenPrinterDialog.BuildBody(0, "后厨打印机", rawTarget, 80, 1);
            return new JObject { ["channel"] = b["channel"], ["target"] = b["target"] };
        }
        internal JObject CupFormatBodyForTest(int paperW, int paperH, int gap, bool showBarcode, bool showName) {
            // Pickup, remark, price and time are forced on; only paper size, gap, barcode and name
            // vary with the arguments.
            var body = BuildCupBody(paperW, paperH, gap, true, showName, true, true, true, showBarcode);
            AddElemsToBody(body);
            return body;
        }

        /// <summary>
        /// Updates the first block whose key matches, skipping null entries. When none matches, it
        /// creates and seeds a block with that key and adds it. The designer is not reloaded here;
        /// the move only changes the data and sets _cupPosDirty.
        /// </summary>
        internal void MoveCupElemForTest(string key, double x, double y) {
            CupDesignerPanel.Block cur = null;
            foreach (var b in _cupBlocks) if (b != null && key == b.Key) { cur = b; break; }
            if (cur == null) {
                cur = new CupDesignerPanel.Block { Key = key };
                SeedCupBlock(cur);
                _cupBlocks.Add(cur);
            }
            cur.X = x;
            cur.Y = y;
            _cupPosDirty = true;
        }

        internal JObject CupPreviewBodyForTest() { return CurrentPreviewBody(); }
        internal void SetCupFlagsForTest(bool pickup, bool name, bool remark, bool price, bool time, bool barcode) {
            _cupShowPickup.Checked = pickup; _cupShowName.Checked = name;
            _cupShowRemark.Checked = remark; _cupShowPrice.Checked = price;
            _cupShowTime.Checked = time; _cupShowBarcode.Checked = barcode;
        }
        internal void RefreshCupPreviewForTest() { RefreshCupPreview(); }
        internal void ApplyCupPreviewForTest(JObject data) {
            LoadDesignerFromPreview(data ?? new JObject());
        }
        internal void SetCupPaperSizeForTest(int w, int h) {
            _cupW.Text = w.ToString(); _cupH.Text = h.ToString();
        }
        /// <summary>测试用：模拟设计区里拖动一块</summary>
        internal void DragCupBlockForTest(string key, double x, double y) {
            // The block is moved before OnCupDragged runs, so the handler sees the new coordinates
            // already stored.
            MoveCupElemForTest(key, x, y);
            OnCupDragged(key, x, y);
        }
        private void UpdateCupMmNote() {
            // Both controls may still be null before the page is built, so the note is left alone
            // until then.
            if (_cupMmNote == null || _cupDesigner == null) return;
            _cupMmNote.Text = _cupDesigner.MmNote;
        }
        internal int CupBlockCountForTest() { return _cupBlocks.Count; }
        internal bool HasCupBlockForTest(string key) {
            foreach (var b in _cupBlocks) if (b != null && b.Key == key) return true;
            return false;
        }
        internal void SelectCupBlockForTest(string key) {
            if (_cupDesigner != null) _cupDesigner.SelectKey(key);
        }
        internal string SelectedCupBlockForTest() {
            return _cupDesigner == null ? "" : _cupDesigner.SelectedKey;
        }
        /// <summary>读已添加方块的当前字号 mm（测试用）</summary>
        internal int CupElemSizeForTest(string key) {
            // Returns 0 when no block has the key, which no added block would report.
            foreach (var b in _cupBlocks) if (b != null && b.Key == key) return b.SizeMm;
            return 0;
        }

        /// <summary>保存杯贴格式。</summary>
        private SettingsSaveSweep.Outcome SaveCupFormatSection() {
            // NotFilled is returned only when width and height are both blank. One blank field
            // falls through to the parse check and returns Fail.
            if (_cupW.Text.Trim().Length == 0 && _cupH.Text.Trim().Length == 0)
                return NotFilled("杯贴纸宽与纸高");
            int cw, ch, gap;
            // Range example: width 40, height 30, gap 2 passes; width 9 or 121, height 151, or a
            // blank gap each fail with their own message.
            if (!int.TryParse(_cupW.Text.Trim(), out cw) || cw < 10 || cw > 120)
                return Fail("纸宽填 10-120 之间的整数（mm）");
            if (!int.TryParse(_cupH.Text.Trim(), out ch) || ch < 10 || ch > 150)
                return Fail("纸高填 10-150 之间的整数（mm）");
            if (!int.TryParse(_cupGap.Text.Trim(), out gap) || gap < 0 || gap > 10)
                return Fail("间隙填 0-10 之间的整数（mm）");
            var body = BuildCupBody(cw, ch, gap, _cupShowPickup.Checked, _cupShowName.Checked,
                _cupShowRemark.Checked, _cupShowPrice.Checked, _cupShowTime.Checked, _cupShowBarcode.Checked);
            // BuildCupBody always sets enabled to true, so it is overwritten here with the
            // switch's real state.
            body["enabled"] = _cupSticker.Checked;
            AddElemsToBody(body);
            // The server reply goes through Saved to become the sweep outcome; a transport error
            // becomes Fail with its message.
            try { return Saved(_api.Post("/api/print/cup-config", body)); }
            catch (ApiClientException x) { return Fail(x.Message); }
        }

        private static bool IsCustomCupKey(string key) {
            // Ordinal prefix test: "text", "text2" and "text57" all count as custom keys.
            return key != null && key.StartsWith("text", StringComparison.Ordinal);
        }
        private static bool IsCustomCupText(CupDesignerPanel.Block b) {
            // A block is custom text when its Custom flag is set or its key has the "text" prefix,
            // so blocks loaded without the flag are still recognised.
            return b != null && (b.Custom || IsCustomCupKey(b.Key));
        }

        /// <summary>测试用：直接塞一块自定义文字。</summary>
        internal void AddCustomCupTextForTest(string content) {
            CreateCupCustomText(content);
        }

        /// <summary>测试用：删掉当前选中的自定义文字块。</summary>
        internal void RemoveSelectedCupBlockForTest() { RemoveSelectedCupCustomBlock(); }
        internal bool IsCupBlockCustomForTest(string key) {
            foreach (var b in _cupBlocks) if (b != null && b.Key == key) return IsCustomCupText(b);
            return false;
        }
        internal string CupBlockTextForTest(string key) {
            foreach (var b in _cupBlocks) if (b != null && b.Key == key) return b.Text ?? "";
            return "";
        }

        private void SyncCupCustomBox() {
            if (_cupCustomText == null) return;
            // While this flag is set, OnCupCustomTextBoxChanged returns early, so filling the box
            // from the selected block does not write back into it. The finally block clears the
            // flag even if something throws.
            _cupCustomSyncing = true;
            try {
                var b = SelectedCupBlock();
                bool can = IsCustomCupText(b);
                _cupCustomText.Enabled = can;
                // A built-in block, or no selection at all, disables the box and empties it.
                _cupCustomText.Text = can ? (b.Text ?? "") : "";
            } finally { _cupCustomSyncing = false; }
        }
        private void OnCupCustomTextBoxChanged() {
            // Skips changes made by SyncCupCustomBox itself, and changes when the selection is not
            // a custom block.
            if (_cupCustomSyncing) return;
            var b = SelectedCupBlock();
            if (!IsCustomCupText(b)) return;
            string t = _cupCustomText.Text ?? "";
            b.Text = t;
            // 自定义文字块按字数估宽度
            b.W = Math.Max(14, Math.Min(34, t.Length * 2.2));
            _cupPosDirty = true;
            // Only the preview is refreshed, not the whole designer, so the text box keeps focus
            // while the user types.
            RefreshCupPreview();
        }
        private void RemoveSelectedCupCustomBlock() {
            var b = SelectedCupBlock();
            // Built-in blocks cannot be removed this way; only custom text blocks are taken out of
            // _cupBlocks.
            if (!IsCustomCupText(b)) return;
            _cupBlocks.Remove(b);
            _cupPosDirty = true;
            ReloadCupDesigner();
        }
        private void CreateCupCustomText(string content = null) {
            // Null content uses the default shop-info text. Whitespace-only content trims to
            // empty, and NewCupCustomBlock then puts the default text in.
            var b = NewCupCustomBlock((content ?? "门店信息").Trim());
            _cupBlocks.Add(b);
            _cupPosDirty = true;
            // The new key is selected on reload, which runs SyncCupCustomBox and enables the box.
            // Focus and select-all below depend on that.
            ReloadCupDesigner(b.Key);
            if (_cupCustomText != null && _cupCustomText.Enabled) {
                _cupCustomText.Focus();
                _cupCustomText.SelectAll();
            }
        }
        private void ReloadCupDesigner(string selectKey = null) {
            if (_cupDesigner == null) return;
            int w, h;
            // Blank, non-numeric or non-positive sizes fall back to 40 by 30 so the designer can
            // still draw. These values are not range-checked the way saving is.
            if (!int.TryParse(_cupW.Text.Trim(), out w) || w <= 0) w = 40;   // lint-allow-magic-1m: 未输入纸宽的自动兜底，非真实可调纸宽
            if (!int.TryParse(_cupH.Text.Trim(), out h) || h <= 0) h = 30;   // lint-allow-magic-1m: 未输入纸高的自动兜底，非真实可调纸高
            _cupDesigner.Load(w, h, CupGapOrDefault(), _cupBlocks);
            // Selection is applied after Load, because loading replaces the blocks the panel knows
            // about.
            if (selectKey != null) _cupDesigner.SelectKey(selectKey);
            SyncCupSizeBar();
            SyncCupCustomBox();
            UpdateCupMmNote();
        }
        private int CupGapOrDefault() {
            int gap;
            // A blank, non-numeric or negative gap gives 2. There is no upper limit here, unlike
            // the 0–10 check on save.
            return !int.TryParse(_cupGap.Text.Trim(), out gap) || gap < 0 ? 2 : gap;
        }
        private CupDesignerPanel.Block NewCupCustomBlock(string content) {
            // A new custom block starts 2 from the left, just below the lowest existing block,
            // with width 30, height 3 and font size 3 mm.
            return new CupDesignerPanel.Block {
                Key = NextCupCustomKey(),
                Text = content.Length > 0 ? content : "门店信息",
                X = 2, Y = CupCustomY(), W = 30, H = 3, SizeMm = 3, Custom = true
            };
        }
        private string NextCupCustomKey() {
            // Picks the lowest free name. The first slot is "text" with no digit, then "text2" up
            // to "text99". With "text" and "text3" present, it returns "text2".
            for (int i = 1; i <= 99; i++) {
                string key = i == 1 ? "text" : "text" + i;
                bool used = false;
                foreach (var b in _cupBlocks) if (b != null && b.Key == key) { used = true; break; }
                if (!used) return key;
            }
            // Falls back to "text99" when the loop finds no free name.
            return "text99";
        }
        private double CupCustomY() {
            // The bottom edge of the lowest block plus 1. For example, a block at Y 10 with H 3
            // gives 14; an empty list gives 2.
            double maxY = 1;
            foreach (var b in _cupBlocks) if (b != null && b.Y + b.H > maxY) maxY = b.Y + b.H;
            return maxY + 1;
        }

        internal string CupFormForTest() {
            // Packs the form into one string for tests, such as "40,30,2,110101": width, height,
            // gap, then the six show flags in fixed order.
            return _cupW.Text.Trim() + "," + _cupH.Text.Trim() + "," + _cupGap.Text.Trim() + ","
                + FlagText(_cupShowPickup) + FlagText(_cupShowName) + FlagText(_cupShowRemark)
                + FlagText(_cupShowPrice) + FlagText(_cupShowTime) + FlagText(_cupShowBarcode);
        }
        private static string FlagText(CheckBox box) { return box.Checked ? "1" : "0"; }

        internal void ReloadAfterLabelSaveForTest(JObject printConfig) {
            ApplyPrinterSettings(printConfig ?? new JObject());
        }
        internal void ReloadPrintConfigForTest(JObject printConfig) {
            ApplyPrintConfig(printConfig ?? new JObject());
        }
        /// <summary>
        /// Sizes are added only when positive, and the gap only when zero or more. The show flags
        /// are sent as "1"/"0" strings, not booleans. The enabled value here is a default that
        /// callers may replace.
        /// </summary>
        private static JObject BuildCupBody(int w, int h, int gap, bool pickup, bool name, bool remark, bool price, bool time, bool barcode) {
            var body = new JObject { ["enabled"] = true };
            if (w > 0) body["paperW"] = w;
            if (h > 0) body["paperH"] = h;
            if (gap >= 0) body["gap"] = gap;
            body["showPickup"] = pickup ? "1" : "0";
            body["showName"] = name ? "1" : "0";
            body["showRemark"] = remark ? "1" : "0";
            body["showPrice"] = price ? "1" : "0";
            body["showTime"] = time ? "1" : "0";
            body["showBarcode"] = barcode ? "1" : "0";
            return body;
        }

        /// <summary>「批量设置杯贴」：按菜品勾选，统一设出杯贴开关。</summary>
        private void BatchCupPrint() {
            JArray cats, dishes;
            try {
                // Asks for all categories and for dishes including disabled ones, so the dialog
                // can list every dish. Either failed call stops here without opening the dialog.
                var cr = _api.Get("/api/menu/categories?all=1");
                if (!Check(cr)) return;
                cats = cr.Data as JArray ?? new JArray();
                var dr = _api.Get("/api/menu/dishes?includeDisabled=1");
                if (!Check(dr)) return;
                dishes = dr.Data as JArray ?? new JArray();
            } catch (ApiClientException x) { UiKit.Error(this, x.Message); return; }
            // With no dishes there is nothing to tick, so the user is told to add some first.
            if (dishes.Count == 0) { UiKit.Info(this, "还没有菜品，先在商品档案里录几道。", "批量设置杯贴"); return; }
            using (var dlg = new CupBatchDialog(cats, dishes)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var ids = new JArray();
                foreach (long id in dlg.CheckedIds) ids.Add(id);
                // One request sets the same print flag on every ticked dish; the reply's changed
                // count is shown to the user.
                var body = new JObject { ["dishIds"] = ids, ["print"] = dlg.Print };
                try {
                    var r = _api.Post("/api/menu/dish-print-label", body);
                    if (!Check(r)) return;
                    UiKit.Info(this, "已把 " + PageKit.Int(r.Data["changed"]) + " 道菜设为"
                        + (dlg.Print ? "出杯贴" : "不出杯贴") + "。", "批量设置杯贴");
                } catch (ApiClientException x) { UiKit.Error(this, x.Message); }
            }
        }

        // ---------- 打印机分页：收款小票机 / 杯贴标签机 / 厨房打印机（可多台） ----------

        /// <summary>测试用：切通道让标签立刻刷新。</summary>
        internal string ReceiptTargetLabelForTest(int channelIndex) {
            // Sets the channel and syncs the label at once, so the test gets the new text without
            // waiting for UI events.
            _receiptChannel.SelectedIndex = channelIndex;
            SyncTargetLabel(_receiptTargetLabel, _receiptChannel);
            return _receiptTargetLabel.Text;
        }
        internal string LabelTargetLabelForTest(int channelIndex) {
            _labelChannel.SelectedIndex = channelIndex;
            SyncTargetLabel(_labelTargetLabel, _labelChannel);
            return _labelTargetLabel.Text;
        }

        /// <summary>测试用：直接喂厨房打印机列表。</summary>
        internal void ApplyKitchenPrintersForTest(JArray rows) {
            RenderKitchenPrinters(rows);
        }

        /// <summary>测试用：打印机动作卡</summary>
        internal System.Windows.Forms.Panel PrintCardForTest() { return _printCard; }
        /// <summary>测试用：当前渲染出的厨房打印机名称列表。</summary>
        internal string[] KitchenPrinterNamesForTest() {
            var list = new List<string>();
            foreach (JToken row in _kitchenRows) list.Add(PageKit.Str(row, "name"));
            return list.ToArray();
        }
        /// <summary>测试用：页面里是否存在这个按钮（递归）</summary>
        internal bool HasButtonForTest(string text) {
            return FindButtonRecursive(this, text) != null;
        }
        /// <summary>
        /// Depth-first search in control order: each direct child is checked before its
        /// descendants, and the first button with exactly this text is returned.
        /// </summary>
        private static Button FindButtonRecursive(Control parent, string text) {
            foreach (Control c in parent.Controls) {
                Button b = c as Button;
                if (b != null && b.Text == text) return b;
                Button sub = FindButtonRecursive(c, text);
                if (sub != null) return sub;
            }
            return null;
        }

        /// <summary>测试用：手动喂支付方式列表。</summary>
        internal void SetPayMethodsForTest(JArray arr) { RenderPayMethodList(arr); }

        /// <summary>测试用：这个支付方式同一行的「删除」按钮是否可点。</summary>
        internal bool PayDeleteOnForTest(string name) {
            // Rows are matched by position. The method finds the label with this exact name, takes
            // its Y, then looks for a 删除 button with the same Y. It returns false when either is
            // missing.
            int rowY = -1;
            foreach (Control c in _payListHost.Controls) {
                var label = c as Label;
                if (label != null && label.Text == name) { rowY = label.Location.Y; break; }
            }
            if (rowY < 0) return false;
            foreach (Control c in _payListHost.Controls) {
                var btn = c as Button;
                if (btn != null && btn.Text == "删除" && btn.Location.Y == rowY) return btn.Enabled;
            }
            return false;
        }

        private Panel BuildReceiptPage() {
            // The four cards have fixed coordinates of their own, so the order they are added does
            // not decide their position.
            var page = NewPage();
            page.Controls.Add(BuildReceiptContentCard());
            page.Controls.Add(BuildReceiptSwitchCard());
            page.Controls.Add(BuildReceiptColCard());
            page.Controls.Add(BuildReceiptPreviewCard());
            return page;
        }

        private Panel BuildReceiptContentCard() {
            var card = Card(12, 12, 392, 216, "小票内容（打印店铺名称等自定义输入）");
            card.Controls.Add(FieldLabel("店铺名称", 16, 44, 90));
            // All positions go through UiKit.Dpi. Each text box sits 4 units above its label's y,
            // at x 112.
            _rcShopName.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(40));
            card.Controls.Add(_rcShopName);
            card.Controls.Add(FieldLabel("店铺地址", 16, 74, 90));
            _rcAddress.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(70));
            card.Controls.Add(_rcAddress);
            card.Controls.Add(FieldLabel("联系电话", 16, 104, 90));
            _rcPhone.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(100));
            card.Controls.Add(_rcPhone);
            card.Controls.Add(FieldLabel("页脚文字", 16, 134, 90));
            _rcFooter.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(130));
            card.Controls.Add(_rcFooter);
            return card;
        }

        private Panel BuildReceiptSwitchCard() {
            var card = Card(12, 240, 392, 250, "显示项（勾选的才打印，不勾就不打这一行）");
            for (int i = 0; i < RcFields.Length; i++) {
                // Six checkboxes per column, columns 128 apart and rows 32 apart. Index 7 gives
                // column 1, row 1, at (144, 78).
                int col = i / 6, row = i % 6;
                var cb = new CheckBox { Text = RcLabels[i], AutoSize = true,
                    Location = new Point(UiKit.Dpi(16 + col * 128), UiKit.Dpi(46 + row * 32)) };
                UiKit.StyleCheck(cb);
                // Each checkbox is stored under its field name. BuildPreviewBody and LoadReceipt
                // look them up by the same key.
                _rcChecks[RcFields[i]] = cb;
                card.Controls.Add(cb);
            }
            return card;
        }

        private Panel BuildReceiptColCard() {
            var card = Card(12, 502, 392, 190, "明细列占位宽度");
            var names = new[] { "品名列", "数量列", "单价列", "金额列" };
            var boxes = new[] { _rcColName, _rcColQty, _rcColPrice, _rcColAmount };
            int[] cols = { 16, 204 };
            int[] rows = { 46, 80 };
            for (int i = 0; i < names.Length; i++) {
                // A 2×2 grid: index 2 lands at x 16, y 80. Its box goes at x+64, y-4.
                int x = cols[i % 2], y = rows[i / 2];
                card.Controls.Add(FieldLabel(names[i], x, y, 60));
                boxes[i].Location = new Point(UiKit.Dpi(x + 64), UiKit.Dpi(y - 4));
                card.Controls.Add(boxes[i]);
            }
            _rcStatus.AutoSize = false;
            _rcStatus.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(114));
            _rcStatus.Size = new Size(UiKit.Dpi(360), UiKit.Dpi(22));
            _rcStatus.Font = UiKit.F(9f);
            _rcStatus.ForeColor = UiKit.TextSub;
            card.Controls.Add(_rcStatus);
            return card;
        }

        private Panel BuildReceiptPreviewCard() {
            var card = Card(416, 12, 324, 680, "预览效果（按左边设置渲染样张，不保存）");
            var seeBtn = UiKit.PrimaryButton("预览小票", UiKit.Dpi(120), UiKit.Dpi(32));
            seeBtn.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(44));
            seeBtn.Click += (s, e) => PreviewReceipt();
            card.Controls.Add(seeBtn);
            _rcPreview.Multiline = true;
            _rcPreview.ReadOnly = true;
            _rcPreview.ScrollBars = ScrollBars.Both;
            _rcPreview.WordWrap = false;
            // A fixed-width font keeps one character per column, so the server's text lines up as
            // it would on paper.
            _rcPreview.Font = new Font("Consolas", 8f);
            _rcPreview.BackColor = Color.White;
            _rcPreview.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(92));
            _rcPreview.Size = new Size(UiKit.Dpi(292), UiKit.Dpi(572));
            _rcPreview.Text = "点「预览小票」这里显示票面效果（等宽字体，一行就是一列，所见即所打）";
            card.Controls.Add(_rcPreview);
            return card;
        }

        private void PreviewReceipt() {
            var body = BuildPreviewBody();
            try {
                var r = _api.Post("/api/print/receipt-preview", body);
                // A rejected request marks the status as failed and leaves the previous preview
                // text in place.
                if (!Check(r)) {
                    _rcStatus.Text = "预览失败";
                    _rcStatus.ForeColor = UiKit.Danger;
                    return;
                }
                var d = r.Data as JObject;
                _rcPreview.Text = d == null ? "" : PageKit.Str(d, "content");
                // The time stamp shows when the sample was made; nothing is saved by previewing.
                _rcStatus.Text = "预览只是样张\u3000" + DateTime.Now.ToString("HH:mm:ss") + "（保存后真打才生效）";
                _rcStatus.ForeColor = UiKit.Success;
            } catch (ApiClientException x) {
                _rcStatus.Text = x.Message;
                _rcStatus.ForeColor = UiKit.Danger;
            }
        }

        private JObject BuildPreviewBody() {
            var body = new JObject();
            body["shopName"] = _rcShopName.Text.Trim();
            body["shopAddress"] = _rcAddress.Text.Trim();
            body["shopPhone"] = _rcPhone.Text.Trim();
            body["footerText"] = _rcFooter.Text.Trim();
            foreach (var f in RcFields) {
                CheckBox cb;
                // Only fields that have a registered checkbox are sent.
                if (_rcChecks.TryGetValue(f, out cb)) body[f] = cb.Checked;
            }
            body["colName"] = ColOr0(_rcColName);
            body["colQty"] = ColOr0(_rcColQty);
            body["colPrice"] = ColOr0(_rcColPrice);
            body["colAmount"] = ColOr0(_rcColAmount);
            return body;
        }

        internal JObject PreviewBodyForTest() { return BuildPreviewBody(); }
        internal bool ReceiptPreviewOnForTest() {
            // Checks the three properties BuildReceiptPreviewCard sets for the preview box:
            // multiline, read-only and Consolas font.
            return _rcPreview.Multiline && _rcPreview.ReadOnly && _rcPreview.Font.FontFamily.Name == "Consolas";
        }

        private void LoadReceipt() {
            try {
                var r = _api.Get("/api/settings/receipt");
                // A failed response or missing data leaves the fields as they were. Transport
                // errors are also swallowed, so loading never shows a dialog.
                if (!r.Ok) return;
                var d = r.Data as JObject;
                if (d == null) return;
                _rcShopName.Text = PageKit.Str(d, "shopName");
                _rcAddress.Text = PageKit.Str(d, "shopAddress");
                _rcPhone.Text = PageKit.Str(d, "shopPhone");
                _rcFooter.Text = PageKit.Str(d, "footerText");
                string width = PageKit.Str(d, "width");
                // Any width other than "58" or "80", including an empty value, is stored as "80".
                _rcWidth = width == "58" || width == "80" ? width : "80";
                foreach (var f in RcFields) {
                    CheckBox cb;
                    if (_rcChecks.TryGetValue(f, out cb)) cb.Checked = PageKit.Flag(d, f);
                }
                // Column widths are written with invariant culture, so the digits do not depend on
                // the machine's regional settings.
                _rcColName.Text = PageKit.Int(d["colName"]).ToString(CultureInfo.InvariantCulture);
                _rcColQty.Text = PageKit.Int(d["colQty"]).ToString(CultureInfo.InvariantCulture);
                _rcColPrice.Text = PageKit.Int(d["colPrice"]).ToString(CultureInfo.InvariantCulture);
                _rcColAmount.Text = PageKit.Int(d["colAmount"]).ToString(CultureInfo.InvariantCulture);
            } catch (ApiClientException) { }
        }
    }
}
