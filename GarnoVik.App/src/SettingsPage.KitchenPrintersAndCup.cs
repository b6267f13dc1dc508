/*
 * Builds the kitchen-printer list on the settings page, runs test, add, edit and delete calls
 * against the print API, fills and saves the receipt and label printer sections, and drives the
 * cup-sticker layout designer. For the cup layout, FillCupFormat parses saved JSON into _cupBlocks
 * and the checkboxes, then RefreshCupPreview posts the current form to the server preview. If the
 * server answers, the designer is rebuilt from its texts and barcodes; otherwise
 * LoadDesignerFallback stacks default blocks locally. _cupPosDirty decides whether the user's
 * block positions are sent back as "elems", and _cupSizeSyncing stops the size bar's change
 * handler from reacting while the bar is set from code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    public sealed partial class SettingsPage : PageBase
    {
        // --- 后厨打印机行列表：刷新、测试、删除 ---

        private void RenderKitchenPrinters(JArray rows)
        {
            // A null argument becomes an empty array, so the loop below and the row count that
            // AddKitchenPrinter uses for its suggested name still work.
            _kitchenRows = rows ?? new JArray();
            // The panel and status-label lists are rebuilt in step with the rows, so the same
            // index refers to the same printer in both.
            _kitchenRowPanels.Clear();
            _kitchenRowStatus.Clear();
            if (_kitchenListHost != null)
            {
                // Old row panels are disposed, not only cleared, so their controls and handles are
                // released before the new rows are built.
                foreach (object child in _kitchenListHost.Controls) ((Control)child).Dispose();
                _kitchenListHost.Controls.Clear();
            }
            // The permission is read once, and it gates the test, modify and delete buttons of
            // every row.
            bool allow = _session.HasPermission("BACK_PRINT");
            int index = 0;
            foreach (JToken token in _kitchenRows)
            {
                JObject row = token as JObject;
                if (row == null) continue;
                long id = PageKit.Int(row["id"]);
                string name = PageKit.Str(row, "name");
                string target = PageKit.Str(row, "target").Trim();
                // A row with no "enabled" field counts as enabled; only an explicit 0 disables it.
                bool enabled = row["enabled"] == null || PageKit.Int(row["enabled"]) != 0;
                // Paper width and copies are kept raw here, and their defaults are applied only
                // when the note text is built below.
                int paper = PageKit.Int(row["paper_width"]);
                int copies = PageKit.Int(row["copies"]);

                // Rows are 32 units tall and 34 apart, which leaves a 2-unit gap between them. The
                // index counts only object rows, so the alternating background stays regular even
                // when non-object tokens are skipped.
                Panel line = new Panel { Location = new Point(0, UiKit.Dpi(index * 34)), Size = new Size(UiKit.Dpi(704), UiKit.Dpi(32)),
                    BackColor = index % 2 == 0 ? UiKit.CardBg : UiKit.Bg };
                line.Controls.Add(RowText(name, 0, 150, enabled ? UiKit.TextMain : UiKit.TextHint, UiKit.F(10F)));
                string stateText; Color stateColor;
                // Disabled takes priority over a missing address, so a stopped printer with no IP
                // shows as stopped, not in the danger colour.
                if (!enabled) { stateText = "已停用"; stateColor = UiKit.TextHint; }
                else if (target.Length == 0) { stateText = "缺 IP 地址"; stateColor = UiKit.Danger; }
                else { stateText = "已配置"; stateColor = UiKit.Success; }
                Label stateLab = RowText(stateText, 156, 110, stateColor, UiKit.F(9.5F, FontStyle.Bold));
                line.Controls.Add(stateLab);
                string ipNote = target.Length == 0 ? "还没填地址，后厨单发不出去"
                    : target + "　" + (paper <= 0 ? 80 : paper) + "mm　" + (copies <= 0 ? 1 : copies) + " 份";
                line.Controls.Add(RowText(ipNote, 276, 170, target.Length == 0 ? UiKit.Danger : UiKit.TextSub, UiKit.F(9F)));
                Button test = UiKit.QuickButton("测试", UiKit.Dpi(68), UiKit.Dpi(26), null);
                test.Location = new Point(UiKit.Dpi(458), UiKit.Dpi(3));
                // Testing needs the permission, an enabled printer and a non-empty target at the
                // same time.
                test.Enabled = allow && enabled && target.Length > 0;
                // id, name and stateLab are declared inside the loop body, so each row's handler
                // keeps the values of its own row.
                test.Click += delegate { TestKitchenPrinter(id, name, stateLab); };
                line.Controls.Add(test);
                Button modify = UiKit.QuickButton("修改", UiKit.Dpi(68), UiKit.Dpi(26), null);
                modify.Location = new Point(UiKit.Dpi(534), UiKit.Dpi(3));
                modify.Enabled = allow;
                // The handler gets the row's original JSON object, so the edit dialog starts from
                // the server's values, not from the trimmed display text.
                JToken captured = row;
                modify.Click += delegate { EditKitchenPrinter(captured); };
                line.Controls.Add(modify);
                Button drop = UiKit.DangerOutlineButton("删除", UiKit.Dpi(68), UiKit.Dpi(26), null);
                drop.Location = new Point(UiKit.Dpi(610), UiKit.Dpi(3));
                drop.Enabled = allow;
                drop.Click += delegate { DeleteKitchenPrinter(id, name); };
                line.Controls.Add(drop);

                _kitchenListHost.Controls.Add(line);
                _kitchenRowPanels.Add(line);
                _kitchenRowStatus.Add(stateLab);
                index++;
            }
            // The hint row also appears when the array holds only non-object tokens, because index
            // counts only rendered rows.
            if (index == 0)
            {
                _kitchenListHost.Controls.Add(RowText("还没配后厨机：点右上角「新增后厨打印机」，填个 IP 就能出后厨单",
                    0, 690, UiKit.Warning, UiKit.F(9.5F)));
            }
        }

        /// <summary>
        /// Every cell spans the full 32-unit row height with vertically centred text, and x and w
        /// are logical units scaled by UiKit.Dpi.
        /// </summary>
        private static Label RowText(string text, int x, int w, Color color, Font font)
        {
            return new Label { Text = text, AutoSize = false, Location = new Point(UiKit.Dpi(x), 0),
                Size = new Size(UiKit.Dpi(w), UiKit.Dpi(32)), Font = font, ForeColor = color,
                TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// The result text is written into the row's status label, and the next list render
        /// replaces it with the configured state.
        /// </summary>
        private void TestKitchenPrinter(long id, string name, Label stateLab)
        {
            try
            {
                ApiResult result = _api.Post("/api/print/test", new JObject { ["id"] = id });
                if (!Check(result)) return;
                JObject data = result.Data as JObject;
                // The test counts as a success only when the response data is an object whose "ok"
                // flag is set; with no error text the message says the printer did not respond.
                bool ok = data != null && PageKit.Flag(data, "ok");
                string error = data == null ? "" : PageKit.Str(data, "error");
                if (stateLab != null) { stateLab.Text = ok ? "测试成功" : "测试失败"; stateLab.ForeColor = ok ? UiKit.Success : UiKit.Danger; }
                if (ok) UiKit.Info(this, "「" + name + "」测试后厨单已发出。没出纸就看：IP 对不对、打印机开机没、和收银机是不是同一个网段。", "提示");
                else UiKit.Error(this, "「" + name + "」测试单没发出去：" + (error.Length > 0 ? error : "打印机没响应"), "错误");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// The suggested name numbers from the current row count: with 2 rows it becomes "厨房机3".
        /// Passing a null row opens the dialog for a new printer.
        /// </summary>
        private void AddKitchenPrinter()
        {
            string suggest = "厨房机" + Convert.ToString(_kitchenRows.Count + 1, CultureInfo.InvariantCulture);
            // The using block disposes the dialog even when a cancelled dialog returns early, in
            // which case the list is not refreshed.
            using (KitchenPrinterDialog dialog = new KitchenPrinterDialog(null, _api, suggest))
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
            RefreshKitchenPrinters(); _status.Text = "已新增后厨机";
        }

        /// <summary>
        /// Non-object tokens are ignored. After OK, a positive ResultId replaces the cached
        /// _kitchenId; otherwise the old id is kept.
        /// </summary>
        private void EditKitchenPrinter(JToken row)
        {
            JObject jo = row as JObject;
            if (jo == null) return;
            using (KitchenPrinterDialog dialog = new KitchenPrinterDialog(jo, _api, ""))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _kitchenId = dialog.ResultId > 0 ? dialog.ResultId : _kitchenId;
            }
            RefreshKitchenPrinters();
        }

        /// <summary>
        /// Reloads the printer list and then the kitchen-print settings, in that order.
        /// </summary>
        private void RefreshKitchenPrinters() { LoadPrinters(); LoadKitchenPrint(); }

        /// <summary>
        /// The user must confirm first. On success only LoadPrinters runs, whereas add and edit
        /// also call LoadKitchenPrint.
        /// </summary>
        private void DeleteKitchenPrinter(long id, string name)
        {
            if (!UiKit.Confirm(this, "删除后厨打印机「" + name + "」？删了之后原绑它的分类会改走别的机，不会丢票。", "删除后厨机")) return;
            try
            {
                // The printer id goes into the URL path of a DELETE request, not into a body.
                ApiResult result = _api.Delete("/api/print/printer/" + id);
                if (!Check(result)) return;
                LoadPrinters(); _status.Text = "已删除后厨机：" + name;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        // --- 打印机区块 ---

        private static void FillPrinter(JArray printers, string kind, ref long id, ComboBox channel, TextBox target,
            ComboBox paper, TextBox copies, Label state, string title)
        {
            // The id is reset first, so a kind with no saved printer leaves it at 0. Only the
            // first printer of the matching kind fills the controls, because the loop returns
            // right after it.
            id = 0;
            foreach (JToken token in printers)
            {
                if (PageKit.Str(token, "kind") != kind) continue;
                id = PageKit.Int(token["id"]);
                string ch = PageKit.Str(token, "channel");
                // A channel code that is not found in PortCodes falls back to the first entry.
                int ci = Array.IndexOf(PortCodes, ch);
                if (channel != null) channel.SelectedIndex = ci >= 0 ? ci : 0;
                target.Text = PageKit.Str(token, "target");
                // Only a saved width of exactly 58 selects the second paper entry; any other
                // value, including 0, selects the first.
                if (paper != null) paper.SelectedIndex = PageKit.Int(token["paper_width"]) == 58 ? 1 : 0;
                if (copies != null)
                {
                    long c = PageKit.Int(token["copies"]);
                    copies.Text = (c <= 0 ? 1 : c).ToString(CultureInfo.InvariantCulture);
                }
                state.Text = "已配置"; state.ForeColor = UiKit.Success;
                return;
            }
            if (channel != null && channel.Items.Count > 0) channel.SelectedIndex = 0;
            if (paper != null && paper.Items.Count > 0) paper.SelectedIndex = 0;
            if (copies != null) copies.Text = "1";
            // Tag receives the section title only in the not-configured branch.
            state.Text = "未配置"; state.ForeColor = UiKit.TextHint; state.Tag = title;
        }

        // --- 杯贴格式：开关 ---

        private static bool CupEnabled(string raw)
        {
            // A missing setting or JSON that fails to parse both count as off, and only an
            // "enabled" value whose string is exactly "1" counts as on.
            if (string.IsNullOrEmpty(raw)) return false;
            try
            {
                JObject cfg = JObject.Parse(raw);
                return "1".Equals(PageKit.Str(cfg, "enabled"));
            }
            catch (Exception) { return false; }
        }

        private void FillCupFormat(string raw)
        {
            // Defaults are a 40×30 sticker with a gap of 2 and every field shown except the
            // barcode. These defaults stay in place when raw is empty or fails to parse.
            int paperW = 40, paperH = 30, gap = 2;
            bool wantPickup = true, wantName = true, wantRemark = true, wantPrice = true, wantTime = true, wantBarcode = false;
            _cupBlocks.Clear();
            // The dirty flag is cleared before parsing, so only positions actually read from saved
            // elems are sent back in later previews.
            _cupPosDirty = false;
            if (!string.IsNullOrEmpty(raw))
            {
                try
                {
                    JObject cfg = JObject.Parse(raw);
                    // Width and height override the defaults only when positive. The gap overrides
                    // whenever it is present and not null, so 0 is kept.
                    if (PageKit.Int(cfg["paperW"]) > 0) paperW = PageKit.Int(cfg["paperW"]);
                    if (PageKit.Int(cfg["paperH"]) > 0) paperH = PageKit.Int(cfg["paperH"]);
                    if (cfg["gap"] != null && cfg["gap"].Type != JTokenType.Null) gap = PageKit.Int(cfg["gap"]);
                    wantPickup = CupFlag(cfg, "showPickup", true);
                    wantName = CupFlag(cfg, "showName", true);
                    wantRemark = CupFlag(cfg, "showRemark", true);
                    wantPrice = CupFlag(cfg, "showPrice", true);
                    wantTime = CupFlag(cfg, "showTime", true);
                    wantBarcode = CupFlag(cfg, "showBarcode", false);
                    JArray elems = cfg["elems"] as JArray;
                    if (elems != null)
                    {
                        foreach (JToken t in elems)
                        {
                            JObject e = t as JObject;
                            if (e == null) continue;
                            string key = PageKit.Str(e, "key");
                            if (key.Length == 0) continue;
                            // Each block is first seeded with its key's default size and sample
                            // text, and then overwritten by whatever the saved element supplies.
                            CupDesignerPanel.Block block = new CupDesignerPanel.Block { Key = key, X = DoubleOf(e["x"]), Y = DoubleOf(e["y"]) };
                            SeedCupBlock(block);
                            string customText = PageKit.Str(e, "text");
                            if (IsCustomCupKey(key))
                            {
                                block.Custom = true;
                                if (customText.Length > 0)
                                {
                                    block.Text = customText;
                                    // The width follows the text length at 2.2 per character,
                                    // clamped to 14–34. For example, 5 characters gives 11, which
                                    // becomes 14, and 20 characters gives 44, which becomes 34.
                                    block.W = Math.Max(14, Math.Min(34, customText.Length * 2.2));
                                }
                            }
                            // A saved size replaces both SizeMm and the block height, because for
                            // text blocks the height is the font size in mm.
                            int savedMm = (int)Math.Round(DoubleOf(e["size"]));
                            if (savedMm > 0)
                            {
                                block.SizeMm = savedMm;
                                block.H = savedMm;
                            }
                            _cupBlocks.Add(block);
                        }
                        // Saved positions count as user edits only when at least one valid element
                        // was read.
                        _cupPosDirty = _cupBlocks.Count > 0;
                    }
                }
                catch (Exception) { }
            }
            _cupW.Text = paperW.ToString(); _cupH.Text = paperH.ToString(); _cupGap.Text = gap.ToString();
            _cupShowPickup.Checked = wantPickup; _cupShowName.Checked = wantName; _cupShowRemark.Checked = wantRemark;
            _cupShowPrice.Checked = wantPrice; _cupShowTime.Checked = wantTime; _cupShowBarcode.Checked = wantBarcode;
            RefreshCupPreview();
        }

        /// <summary>
        /// A missing or null key gives the default. Any other value is true unless it is "0" or
        /// "false" in any case, so "" or "no" also read as true.
        /// </summary>
        private static bool CupFlag(JObject c, string key, bool def)
        {
            JToken token = c[key];
            if (token == null || token.Type == JTokenType.Null) return def;
            string s = token.ToString().Trim();
            return !"0".Equals(s) && !"false".Equals(s, StringComparison.OrdinalIgnoreCase);
        }

        private void OnCupDragged(string key, double x, double y)
        {
            // Marks positions as user-set, so the next preview body carries the "elems" list.
            _cupPosDirty = true;
            UpdateCupMmNote();
        }

        private void OnCupBlockSelected(string key)
        {
            SyncCupSizeBar();
            SyncCupCustomBox();
            UpdateCupMmNote();
        }

        private void OnCupSizeChanged()
        {
            // Skips changes that SyncCupSizeBar makes while it sets the bar from code, so
            // selecting a block does not mark the layout dirty or trigger a server preview.
            if (_cupSizeSyncing) return;
            CupDesignerPanel.Block block = SelectedCupBlock();
            if (block == null) return;
            // The bar's value is an index into CupSizeStepsMm, not a size in mm.
            int mm = CupSizeStepsMm[_cupSizeBar.Value];
            // Only a real change marks positions dirty; the preview is refreshed either way.
            if (block.SizeMm != mm) { block.SizeMm = mm; block.H = mm; _cupPosDirty = true; }
            _cupSizeVal.Text = mm + " mm";
            RefreshCupPreview();
        }

        private void SyncCupSizeBar()
        {
            if (_cupSizeBar == null) return;
            CupDesignerPanel.Block block = SelectedCupBlock();
            // The flag is reset in finally, so the early return for "no block selected" also
            // clears it.
            _cupSizeSyncing = true;
            try
            {
                if (block == null) { _cupSizeCap.Text = "字号"; _cupSizeVal.Text = "-"; _cupSizeBar.Enabled = false; return; }
                // Snapping can rewrite the block's size first, so the mm value passed to
                // CupSizeIndexOf is always one of the steps.
                int mm = SnapCupSize(block);
                _cupSizeCap.Text = block.Barcode ? "条码 高度" : CupBlockName(block.Key) + " 字号";
                _cupSizeVal.Text = mm + " mm"; _cupSizeBar.Enabled = true;
                _cupSizeBar.Value = CupSizeIndexOf(mm);
            }
            finally { _cupSizeSyncing = false; }
        }

        /// <summary>
        /// Picks the step nearest to the block's size, and a size of 0 or less is treated as the
        /// first step. Because the comparison is strict, a size exactly between two steps snaps to
        /// the earlier step. The block is updated in place when its size differs.
        /// </summary>
        private static int SnapCupSize(CupDesignerPanel.Block b)
        {
            int best = CupSizeStepsMm[0]; int bestDiff = int.MaxValue;
            for (int i = 0; i < CupSizeStepsMm.Length; i++)
            {
                int diff = Math.Abs(CupSizeStepsMm[i] - (b.SizeMm <= 0 ? CupSizeStepsMm[0] : b.SizeMm));
                if (diff < bestDiff) { bestDiff = diff; best = CupSizeStepsMm[i]; }
            }
            if (b.SizeMm != best) { b.SizeMm = best; b.H = best; }
            return best;
        }

        private static int CupSizeIndexOf(int mm)
        {
            for (int i = 0; i < CupSizeStepsMm.Length; i++) if (CupSizeStepsMm[i] == mm) return i;
            // A size that is not among the steps maps to index 0.
            return 0;
        }

        private static string CupBlockName(string key)
        {
            switch (key)
            {
                case "pickup": return "取餐号";
                case "item": return "品名";
                case "remark": return "备注";
                case "price": return "价格";
                case "time": return "时间";
                case "barcode": return "条码";
                // Custom and unknown keys all get the generic "内容" caption.
                default: return "内容";
            }
        }

        private CupDesignerPanel.Block SelectedCupBlock()
        {
            // Returns null when there is no designer or no selection; otherwise it returns the
            // first block whose key matches.
            string key = _cupDesigner == null ? "" : _cupDesigner.SelectedKey;
            if (key.Length == 0) return null;
            foreach (CupDesignerPanel.Block b in _cupBlocks)
                if (b != null && b.Key == key) return b;
            return null;
        }

        private void RefreshCupPreview()
        {
            if (_cupDesigner == null) return;
            try
            {
                // The server preview is preferred. A non-Ok result, a non-object payload or an
                // ApiClientException all fall through to the local fallback layout.
                ApiResult result = _api.Post("/api/print/cup-preview", CurrentPreviewBody());
                JObject data = result != null && result.Ok ? result.Data as JObject : null;
                if (data != null) { LoadDesignerFromPreview(data); SyncCupSizeBar(); UpdateCupMmNote(); return; }
            }
            catch (ApiClientException) { }
            LoadDesignerFallback(); SyncCupSizeBar(); UpdateCupMmNote();
        }

        private JObject CurrentPreviewBody()
        {
            // TryParse leaves 0 in any field that is not a number, and that 0 is what goes into
            // the body.
            int paperW; int.TryParse(_cupW.Text.Trim(), out paperW);
            int paperH; int.TryParse(_cupH.Text.Trim(), out paperH);
            int gap; int.TryParse(_cupGap.Text.Trim(), out gap);
            JObject body = BuildCupBody(paperW, paperH, gap, _cupShowPickup.Checked, _cupShowName.Checked,
                _cupShowRemark.Checked, _cupShowPrice.Checked, _cupShowTime.Checked, _cupShowBarcode.Checked);
            AddElemsToBody(body);
            return body;
        }

        private void AddElemsToBody(JObject body)
        {
            // Positions are sent only after a load or an edit has marked them dirty; otherwise the
            // server lays the sticker out itself.
            if (!_cupPosDirty || _cupBlocks.Count == 0) return;
            JArray arr = new JArray();
            foreach (CupDesignerPanel.Block b in _cupBlocks)
            {
                // Blocks whose built-in field is switched off are left out. Custom keys always
                // pass, because CupBlockShown returns true for them.
                if (b == null || b.Key == null || b.Key.Length == 0 || !CupBlockShown(b.Key)) continue;
                // Coordinates are rounded to one decimal, so 3.14159 is sent as 3.1.
                JObject o = new JObject { ["key"] = b.Key, ["x"] = Math.Round(b.X, 1), ["y"] = Math.Round(b.Y, 1) };
                if (IsCustomCupText(b)) o["text"] = b.Text ?? "";
                if (b.SizeMm > 0) o["size"] = b.SizeMm;
                arr.Add(o);
            }
            // With no surviving blocks the key is omitted entirely, not sent as an empty array.
            if (arr.Count > 0) body["elems"] = arr;
        }

        private bool CupBlockShown(string key)
        {
            switch (key)
            {
                case "pickup": return _cupShowPickup.Checked;
                case "item": return _cupShowName.Checked;
                case "remark": return _cupShowRemark.Checked;
                case "price": return _cupShowPrice.Checked;
                case "time": return _cupShowTime.Checked;
                case "barcode": return _cupShowBarcode.Checked;
                default: return true;
            }
        }

        private void LoadDesignerFromPreview(JObject data)
        {
            if (_cupDesigner == null) return;
            // Paper size is floored at 10 per side and gap at 0, so a sparse response still gives
            // the designer a drawable sheet.
            JObject paper = data["paper"] as JObject ?? new JObject();
            int paperW = Math.Max(10, PageKit.Int(paper["w"])); int paperH = Math.Max(10, PageKit.Int(paper["h"]));
            int gap = Math.Max(0, PageKit.Int(paper["gap"]));
            List<CupDesignerPanel.Block> fresh = new List<CupDesignerPanel.Block>();
            JArray texts = data["texts"] as JArray ?? new JArray();
            foreach (JToken t in texts) fresh.Add(PreviewBlock(t, false));
            JArray barcodes = data["barcodes"] as JArray ?? new JArray();
            foreach (JToken t in barcodes) fresh.Add(PreviewBlock(t, true));
            // Text blocks come first and barcodes after them. The whole list is replaced, and
            // _cupPosDirty is left unchanged.
            _cupBlocks.Clear(); _cupBlocks.AddRange(fresh);
            _cupDesigner.Load(paperW, paperH, gap, _cupBlocks);
        }

        private static CupDesignerPanel.Block PreviewBlock(JToken t, bool barcode)
        {
            CupDesignerPanel.Block b = new CupDesignerPanel.Block();
            b.Key = PageKit.Str(t, "key"); b.X = DoubleOf(t["x"]); b.Y = DoubleOf(t["y"]); b.Text = PageKit.Str(t, "text"); b.Barcode = barcode;
            // A block is custom when the server flags it with "1" or when its key is a custom key.
            b.Custom = "1".Equals(PageKit.Str(t, "custom")) || IsCustomCupKey(b.Key);
            if (barcode)
            {
                // Barcodes get a fixed width of 24 and a height of at least 4 mm, and that height
                // is also their size.
                b.W = 24; b.H = Math.Max(4, PageKit.Int(t["h"])); b.SizeMm = (int)b.H;
            }
            else
            {
                // The server's text size is multiplied by 3 to get mm: size 2 gives 6, and a
                // missing or zero size becomes 1, which gives 3.
                b.H = Math.Max(3, Math.Max(1, PageKit.Int(t["size"])) * 3); b.SizeMm = (int)b.H;
                b.W = Math.Max(14, Math.Min(34, b.Text.Length * 2.2));
            }
            return b;
        }

        private void LoadDesignerFallback()
        {
            if (_cupDesigner == null) return;
            // These defaults of 40, 30 and 2 match FillCupFormat, so an invalid entry falls back
            // to the same sticker.
            int paperW; if (!int.TryParse(_cupW.Text.Trim(), out paperW) || paperW <= 0) paperW = 40;
            int paperH; if (!int.TryParse(_cupH.Text.Trim(), out paperH) || paperH <= 0) paperH = 30;
            int gap; if (!int.TryParse(_cupGap.Text.Trim(), out gap) || gap < 0) gap = 2;
            // Without user positions, the layout is rebuilt from scratch by stacking the shown
            // fields from y = 1. With every field on, they start at 1, 7, 11, 14, 17 and 20.
            if (!_cupPosDirty || _cupBlocks.Count == 0)
            {
                _cupBlocks.Clear();
                double cursor = 1;
                cursor = AddFallbackBlock(_cupShowPickup.Checked, "pickup", cursor, 6);
                cursor = AddFallbackBlock(_cupShowName.Checked, "item", cursor, 4);
                cursor = AddFallbackBlock(_cupShowRemark.Checked, "remark", cursor, 3);
                cursor = AddFallbackBlock(_cupShowPrice.Checked, "price", cursor, 3);
                cursor = AddFallbackBlock(_cupShowTime.Checked, "time", cursor, 3);
                AddFallbackBlock(_cupShowBarcode.Checked, "barcode", cursor, 3);
                _cupDesigner.Load(paperW, paperH, gap, _cupBlocks);
                return;
            }
            // The loop runs backwards so that RemoveAt does not shift blocks that have not been
            // checked yet. It drops blocks whose field has been switched off.
            for (int i = _cupBlocks.Count - 1; i >= 0; i--)
                if (!CupBlockShown(_cupBlocks[i].Key)) _cupBlocks.RemoveAt(i);
            double y = 1;
            // New blocks go under the lowest existing one. For example, a lone item block at Y =
            // 10 reaches down to 14, so a missing pickup block is placed at 14.
            foreach (CupDesignerPanel.Block b in _cupBlocks) { double bottom = b.Y + FallbackStep(b.Key); if (bottom > y) y = bottom; }
            y = AddFallbackBlockIfMissing(_cupShowPickup.Checked, "pickup", y);
            y = AddFallbackBlockIfMissing(_cupShowName.Checked, "item", y);
            y = AddFallbackBlockIfMissing(_cupShowRemark.Checked, "remark", y);
            y = AddFallbackBlockIfMissing(_cupShowPrice.Checked, "price", y);
            y = AddFallbackBlockIfMissing(_cupShowTime.Checked, "time", y);
            AddFallbackBlockIfMissing(_cupShowBarcode.Checked, "barcode", y);
            _cupDesigner.Load(paperW, paperH, gap, _cupBlocks);
        }

        private static double FallbackStep(string key)
        {
            // Vertical room per block: 6 for pickup, 4 for item, and 3 for every other key,
            // including custom ones. These match the steps used in the fresh stack above.
            if ("pickup" == key) return 6;
            if ("item" == key) return 4;
            return 3;
        }

        /// <summary>
        /// A field that is off leaves the cursor where it is. Otherwise the block is placed at x =
        /// 2 and the cursor moves down by step.
        /// </summary>
        private double AddFallbackBlock(bool on, string key, double y, double step)
        {
            if (!on) return y;
            CupDesignerPanel.Block b = new CupDesignerPanel.Block { Key = key, X = 2, Y = y };
            SeedCupBlock(b); _cupBlocks.Add(b); return y + step;
        }

        private double AddFallbackBlockIfMissing(bool on, string key, double y)
        {
            if (!on) return y;
            // A key that already has a block keeps its user position and does not move the cursor.
            foreach (CupDesignerPanel.Block b in _cupBlocks) if (b != null && b.Key == key) return y;
            return AddFallbackBlock(true, key, y, FallbackStep(key));
        }

        private static void SeedCupBlock(CupDesignerPanel.Block b)
        {
            // Gives each built-in key sample text and a default size for the designer; the time
            // sample uses the current clock. The default branch sets only the size and leaves any
            // existing Text unchanged.
            switch (b.Key)
            {
                case "pickup": b.Text = "A01"; b.W = 36; b.H = 9; b.SizeMm = 9; break;
                case "item": b.Text = "测试奶茶 大杯"; b.W = 34; b.H = 3; b.SizeMm = 3; break;
                case "remark": b.Text = "少冰 / 三分糖"; b.W = 34; b.H = 3; b.SizeMm = 3; break;
                case "price": b.Text = "¥12.0"; b.W = 16; b.H = 3; b.SizeMm = 3; break;
                case "time": b.Text = DateTime.Now.ToString("MM-dd HH:mm"); b.W = 26; b.H = 3; b.SizeMm = 3; break;
                case "barcode": b.Text = "QD-TEST-0001"; b.W = 24; b.H = 4; b.SizeMm = 4; b.Barcode = true; break;
                default: b.W = 20; b.H = 3; b.SizeMm = 3; break;
            }
        }

        private static double DoubleOf(JToken t)
        {
            double v;
            // Parsing uses the invariant culture, and null or unparsable tokens give 0.0, so a
            // value such as "1,5" reads as 0.
            if (t == null || !double.TryParse(t.ToString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0.0;
            return v;
        }

        // --- 打印机区块：存 ---

        private SettingsSaveSweep.Outcome SaveReceiptPrinterSection()
        {
            string target = _receiptTarget.Text.Trim();
            // An empty target stops this section before any copies check or API call is made.
            if (target.Length == 0) return NotFilled("小票打印机目标");
            int copies;
            // Copies must be a whole number from 1 to 5.
            if (!int.TryParse(_receiptCopies.Text.Trim(), out copies) || copies < 1 || copies > 5) return Fail("份数填 1-5 之间的整数");
            return PostPrinterSection(_receiptId, "小票打印机", "front",
                SelectedCode(_receiptChannel, PortCodes), target, SelectedCode(_receiptPaper, PaperCodes) == "58" ? 58 : 80, copies);
        }

        private SettingsSaveSweep.Outcome SaveLabelPrinterSection()
        {
            string target = _labelTarget.Text.Trim();
            if (target.Length == 0) return NotFilled("条码打印机目标");
            // The label printer is always saved with width 40 and 1 copy. If that save does not
            // come back as Saved, its outcome is returned and the protocol and cup calls are
            // skipped.
            SettingsSaveSweep.Outcome printerSaved = PostPrinterSection(_labelId, "条码打印机", "label",
                SelectedCode(_labelChannel, PortCodes), target, 40, 1);
            if (printerSaved.Code != SettingsSaveSweep.Code.Saved) return printerSaved;
            try
            {
                _api.Post("/api/device/print-config", new JObject { ["label_protocol"] = SelectedCode(_labelProto, ProtoCodes) });
                // The section's outcome comes from the cup-config call, which sends the sticker
                // switch as a boolean.
                return Saved(_api.Post("/api/print/cup-config", new JObject { ["enabled"] = _cupSticker.Checked }));
            }
            catch (ApiClientException ex) { return Fail(ex.Message); }
        }

        private static void SyncTargetLabel(Label label, ComboBox channel)
        {
            if (label != null) label.Text = TargetLabelText(channel == null ? -1 : channel.SelectedIndex);
        }

        private static string TargetLabelText(int channelIndex)
        {
            // Index 1 means printer name and index 2 means IP address. Any other index, including
            // -1 when there is no combo, shows the serial-port caption.
            switch (channelIndex) { case 1: return "打印机名"; case 2: return "IP 地址"; default: return "串口号"; }
        }

        private static string KitchenIp(string raw) { return KitchenPrinterDialog.IpOnly(raw); }

        private SettingsSaveSweep.Outcome PostPrinterSection(long id, string name, string kind, string channel, string target, int paperWidth, int copies)
        {
            try
            {
                // Every printer saved through here is sent with enabled set to true.
                ApiResult result = _api.Post("/api/print/printer", new JObject
                {
                    ["id"] = id, ["name"] = name, ["kind"] = kind, ["channel"] = channel, ["target"] = target,
                    ["paperWidth"] = paperWidth, ["copies"] = copies, ["enabled"] = true
                });
                if (result.Ok)
                {
                    JObject data = result.Data as JObject;
                    long newId = data == null ? 0 : PageKit.Int(data["id"]);
                    // On success the id returned by the server replaces the cached id for that
                    // kind, and a missing id leaves 0. A non-Ok result leaves the cached ids
                    // unchanged.
                    if ("front" == kind) _receiptId = newId;
                    else if ("label" == kind) _labelId = newId;
                    else if ("kitchen" == kind) _kitchenId = newId;
                }
                return Saved(result);
            }
            catch (ApiClientException ex) { return Fail(ex.Message); }
        }
    }
}
