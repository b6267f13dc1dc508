/*
 * Builds and fills the pay-method and printer sections of the settings page. Pay methods use a
 * reload loop: LoadPayMethods fetches the full list and RenderPayMethodList rebuilds one row per
 * method. Each row's toggle and delete buttons call the server and then call LoadPayMethods again,
 * so the list on screen always comes from a fresh fetch. BuildPrintCard and BuildKitchenCard
 * create the printer controls and store them in the class's fields. LoadPrinters then fills those
 * controls from /api/device/print-config. The build methods must run before loading, because
 * ApplyPrinterSettings sets SelectedIndex on combo boxes whose items BuildPrintCard adds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>系统设置：打印机（小票 / 杯贴 / 后厨）+ 收款方式。</summary>
    public sealed partial class SettingsPage : PageBase
    {
        /// <summary>收款方式列表（GET /api/paymethod/list，含停用的）：每行一条
        /// 方式 + [启用/停用] [删除]。现金不能删。</summary>
        private void RenderPayMethodList(JArray arr)
        {
            // Dispose each old control before clearing, because Clear only detaches them and their
            // handles would leak on every reload.
            UiKit.DisposeChildren(_payListHost);
            _payListHost.Controls.Clear();
            // One permission check gates both buttons on every row. Without BACK_SETTING_PAY the
            // rows still show, but their buttons are disabled.
            bool can = _session.HasPermission("BACK_SETTING_PAY");
            int row = 0;
            foreach (JToken m in arr)
            {
                long mid = PageKit.Int(m["id"]);
                string name = PageKit.Str(m, "name");
                int sort = PageKit.Int(m["sort"]);
                bool on = PageKit.Int(m["enabled"]) == 1;
                // The row offset is in unscaled units, and UiKit.Dpi is applied at each Location.
                // For example, the third row (row 2) gets y = 60, so its controls sit at 62 before
                // scaling.
                int y = row * 30;
                var nameLabel = new Label { Text = name, AutoSize = false, Location = new Point(0, UiKit.Dpi(y + 2)), Size = new Size(UiKit.Dpi(220), UiKit.Dpi(26)), Font = UiKit.F(10), ForeColor = UiKit.TextMain, TextAlign = ContentAlignment.MiddleLeft };
                var stateLabel = new Label { Text = on ? "启用" : "停用", AutoSize = false, Location = new Point(UiKit.Dpi(230), UiKit.Dpi(y + 2)), Size = new Size(UiKit.Dpi(60), UiKit.Dpi(26)), Font = UiKit.F(9), ForeColor = on ? UiKit.Success : UiKit.TextHint, TextAlign = ContentAlignment.MiddleCenter };
                var btnToggle = UiKit.QuickButton(on ? "停用" : "启用", UiKit.Dpi(76), UiKit.Dpi(26));
                btnToggle.Location = new Point(UiKit.Dpi(300), UiKit.Dpi(y + 2));
                btnToggle.Enabled = can;
                // Copying the values into locals gives each row's click handlers that row's own
                // id, name, state and sort.
                long capturedId = mid;
                string capturedName = name;
                bool capturedOn = on;
                int capturedSort = sort;
                // TogglePayMethod receives the current state and sort so it can send a complete
                // row back to the server.
                btnToggle.Click += (s, e) => TogglePayMethod(capturedId, capturedName, capturedOn, capturedSort);
                var btnDel = UiKit.DangerOutlineButton("删除", UiKit.Dpi(68), UiKit.Dpi(26));
                btnDel.Location = new Point(UiKit.Dpi(384), UiKit.Dpi(y + 2));
                // The cash method is protected by an exact match on its name, so its delete button
                // stays disabled even when the user has the permission.
                btnDel.Enabled = can && name != "现金";
                btnDel.Click += (s, e) => DeletePayMethod(capturedId, capturedName);
                _payListHost.Controls.Add(nameLabel);
                _payListHost.Controls.Add(stateLabel);
                _payListHost.Controls.Add(btnToggle);
                _payListHost.Controls.Add(btnDel);
                row++;
            }
            // The list keeps a minimum height of 150 even when short. Three rows give 90, so 150
            // is used, and eight rows give 240. The card height adds 74 + 32 + 14 around the list,
            // so 150 gives 270 before scaling.
            int listH = Math.Max(150, row * 30);
            _payListHost.Height = UiKit.Dpi(listH);
            _payMethodCard.Height = UiKit.Dpi(74 + 32 + listH + 14);
        }

        private void LoadPayMethods()
        {
            try
            {
                // A failed request or a client exception leaves the current list on screen and
                // shows no message.
                ApiResult r = _api.Get("/api/paymethod/list");
                if (!r.Ok) { return; }
                // The list is rebuilt only when the data is a JSON array; any other shape leaves
                // the old rows in place.
                JArray arr = r.Data as JArray;
                if (arr != null) { RenderPayMethodList(arr); }
            }
            catch (ApiClientException) { }
        }

        private void AddPayMethod()
        {
            // The name is trimmed before the checks, so a name of only spaces counts as empty.
            // After trimming it must be 1 to 20 characters; 21 is rejected.
            string name = _newPayName.Text.Trim();
            if (name.Length == 0)
            {
                UiKit.Error(this, "请填写支付方式名称（如：美团、储值卡）", "错误");
                return;
            }
            if (name.Length > 20)
            {
                UiKit.Error(this, "支付方式名称最多 20 个字", "错误");
                return;
            }
            try
            {
                // The body carries only the name. TogglePayMethod posts to the same endpoint with
                // id, sort and enabled as well.
                ApiResult r = _api.Post("/api/paymethod", new JObject { ["name"] = name });
                // If Check rejects the result, the method returns before the input is cleared, so
                // the typed name stays for another try.
                if (!Check(r)) { return; }
                _newPayName.Text = "";
                LoadPayMethods();
                _status.Text = "已新增支付方式：" + name + "（结账界面立即生效）";
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        private void TogglePayMethod(long id, string name, bool nowOn, int sort)
        {
            try
            {
                // The whole row is resent with the enabled flag flipped: a method that is on now
                // is sent with 0, one that is off with 1.
                JObject row = new JObject
                {
                    ["id"] = id,
                    ["name"] = name,
                    ["sort"] = sort,
                    ["enabled"] = nowOn ? 0 : 1
                };
                ApiResult r = _api.Post("/api/paymethod", row);
                if (!Check(r)) { return; }
                LoadPayMethods();
                // The status text reports the new state, which is the opposite of nowOn.
                _status.Text = (nowOn ? "已停用：" : "已启用：") + name;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        private void DeletePayMethod(long id, string name)
        {
            // The user must confirm first; if they cancel, no request is sent.
            if (!UiKit.Confirm(this, "删除支付方式「" + name + "」？删除后结账界面不再显示它（历史账单不受影响）。", "删除支付方式"))
            {
                return;
            }
            try
            {
                // The id is appended to the path, so id 7 deletes through /api/paymethod/7.
                ApiResult r = _api.Delete("/api/paymethod/" + id);
                if (!Check(r)) { return; }
                LoadPayMethods();
                _status.Text = "已删除支付方式：" + name;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        private Panel BuildPrintCard()
        {
            // Card coordinates are unscaled. The card is also kept in _printCard.
            Panel card = Card(12, 12, 740, 700, "打印机对接");
            _printCard = card;

            // ===== 小票打印机 =====
            card.Controls.Add(SectionTitle("小票打印机（收银小票）", 16, 40));
            card.Controls.Add(FieldLabel("连接方式", 16, 68, 100));
            // The channel combo's items follow the order of PortTexts. PickPrinterName picks an
            // index by searching PortCodes, so the two arrays must stay in the same order.
            foreach (string t in PortTexts) { _receiptChannel.Items.Add(t); }
            _receiptChannel.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(64));
            // Changing the connection type updates the caption in front of the target box through
            // SyncTargetLabel.
            _receiptChannel.SelectedIndexChanged += delegate { SyncTargetLabel(_receiptTargetLabel, _receiptChannel); };
            card.Controls.Add(_receiptChannel);

            // The caption starts with the text for index 0 until a channel is selected.
            _receiptTargetLabel = FieldLabel(TargetLabelText(0), 16, 102, 100);
            card.Controls.Add(_receiptTargetLabel);
            _receiptTarget.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(98));
            _receiptTarget.Width = UiKit.Dpi(240);
            card.Controls.Add(_receiptTarget);
            Button pickReceipt = UiKit.QuickButton("选本机打印机", UiKit.Dpi(110), UiKit.Dpi(28));
            pickReceipt.Location = new Point(UiKit.Dpi(368), UiKit.Dpi(98));
            pickReceipt.Click += delegate { PickPrinterName(_receiptChannel, _receiptTarget); };
            card.Controls.Add(pickReceipt);

            card.Controls.Add(FieldLabel("纸宽 / 份数", 16, 186, 100));
            foreach (string t in PaperTexts) { _receiptPaper.Items.Add(t); }
            _receiptPaper.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(182));
            card.Controls.Add(_receiptPaper);
            _receiptCopies.Location = new Point(UiKit.Dpi(272), UiKit.Dpi(182));
            card.Controls.Add(_receiptCopies);
            card.Controls.Add(FieldLabel("份", 368, 186, 24));

            // The test button sits below the paper row. The state label to its right shows the
            // result text of the test and of load errors.
            Button testReceipt = UiKit.QuickButton("测试小票", UiKit.Dpi(104), UiKit.Dpi(30));
            testReceipt.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(216));
            testReceipt.Click += delegate { TestReceiptPrint(); };
            card.Controls.Add(testReceipt);
            _receiptState.AutoSize = false;
            _receiptState.Location = new Point(UiKit.Dpi(364), UiKit.Dpi(221));
            _receiptState.Size = new Size(UiKit.Dpi(80), UiKit.Dpi(22));
            _receiptState.Font = UiKit.F(9);
            _receiptState.ForeColor = UiKit.TextSub;
            card.Controls.Add(_receiptState);

            // ===== 条码打印机 =====
            card.Controls.Add(SectionTitle("条码打印机（杯贴 / 价签）", 16, 266));
            card.Controls.Add(FieldLabel("连接方式", 16, 294, 100));
            foreach (string t in PortTexts) { _labelChannel.Items.Add(t); }
            // The label channel combo is set to 240 wide here. The receipt channel combo keeps its
            // own width.
            _labelChannel.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(290));
            _labelChannel.Width = UiKit.Dpi(240);
            _labelChannel.SelectedIndexChanged += delegate { SyncTargetLabel(_labelTargetLabel, _labelChannel); };
            card.Controls.Add(_labelChannel);

            _labelTargetLabel = FieldLabel(TargetLabelText(0), 16, 328, 100);
            card.Controls.Add(_labelTargetLabel);
            _labelTarget.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(324));
            // The label target box is narrower than the receipt one (140 against 240), so its
            // picker button sits at 266 instead of 368.
            _labelTarget.Width = UiKit.Dpi(140);
            card.Controls.Add(_labelTarget);
            Button pickLabel = UiKit.QuickButton("选本机打印机", UiKit.Dpi(110), UiKit.Dpi(28));
            pickLabel.Location = new Point(UiKit.Dpi(266), UiKit.Dpi(324));
            pickLabel.Click += delegate { PickPrinterName(_labelChannel, _labelTarget); };
            card.Controls.Add(pickLabel);

            card.Controls.Add(FieldLabel("指令协议", 16, 362, 100));
            foreach (string t in ProtoTexts) { _labelProto.Items.Add(t); }
            _labelProto.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(358));
            card.Controls.Add(_labelProto);
            _cupSticker.Text = "结账自动出杯贴";
            _cupSticker.AutoSize = true;
            _cupSticker.Location = new Point(UiKit.Dpi(120), UiKit.Dpi(396));
            // Cup-sticker controls are gated by BACK_PRINT. The receipt printer controls above are
            // not gated here.
            _cupSticker.Enabled = _session.HasPermission("BACK_PRINT");
            UiKit.StyleCheck(_cupSticker);
            card.Controls.Add(_cupSticker);

            card.Controls.Add(SectionTitle("杯贴格式", 16, 432, 300));
            card.Controls.Add(FieldLabel("纸宽(mm)", 16, 468, 56));
            _cupW.Width = UiKit.Dpi(44);
            _cupW.Location = new Point(UiKit.Dpi(76), UiKit.Dpi(464));
            // Width and height edits redraw the designer preview at once. The gap box has no such
            // handler.
            _cupW.TextChanged += delegate { RefreshCupPreview(); };
            card.Controls.Add(_cupW);
            card.Controls.Add(FieldLabel("纸高(mm)", 136, 468, 56));
            _cupH.Width = UiKit.Dpi(44);
            _cupH.Location = new Point(UiKit.Dpi(196), UiKit.Dpi(464));
            _cupH.TextChanged += delegate { RefreshCupPreview(); };
            card.Controls.Add(_cupH);
            card.Controls.Add(FieldLabel("间隙(mm)", 256, 468, 56));
            _cupGap.Width = UiKit.Dpi(44);
            _cupGap.Location = new Point(UiKit.Dpi(316), UiKit.Dpi(464));
            card.Controls.Add(_cupGap);

            card.Controls.Add(FieldLabel("打印项", 16, 506, 58));
            // The six content checkboxes form two rows of three at x 76, 170 and 264.
            // AddCupShowCheck starts them all checked except the barcode one.
            AddCupShowCheck(card, _cupShowPickup, "取餐号", 76, 506);
            AddCupShowCheck(card, _cupShowName, "品名", 170, 506);
            AddCupShowCheck(card, _cupShowRemark, "备注", 264, 506);
            AddCupShowCheck(card, _cupShowPrice, "价格", 76, 534);
            AddCupShowCheck(card, _cupShowTime, "时间", 170, 534);
            AddCupShowCheck(card, _cupShowBarcode, "印条码", 264, 534);

            Button testLabel = UiKit.QuickButton("测试杯贴", UiKit.Dpi(104), UiKit.Dpi(30));
            testLabel.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(568));
            testLabel.Enabled = _session.HasPermission("BACK_PRINT");
            testLabel.Click += delegate { TestLabelPrint(); };
            card.Controls.Add(testLabel);
            _labelState.AutoSize = false;
            _labelState.Location = new Point(UiKit.Dpi(130), UiKit.Dpi(573));
            _labelState.Size = new Size(UiKit.Dpi(84), UiKit.Dpi(22));
            _labelState.Font = UiKit.F(9);
            _labelState.ForeColor = UiKit.TextSub;
            card.Controls.Add(_labelState);

            Button batchLabel = UiKit.QuickButton("批量设置杯贴", UiKit.Dpi(120), UiKit.Dpi(30));
            batchLabel.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(604));
            batchLabel.Enabled = _session.HasPermission("BACK_PRINT");
            batchLabel.Click += delegate { BatchCupPrint(); };
            card.Controls.Add(batchLabel);

            // ===== 右列：杯贴设计器 =====
            card.Controls.Add(FieldLabel("预览", 392, 294, 120));
            // The designer sits in the right column beside the label printer fields. Its drag and
            // selection events feed back into this page.
            _cupDesigner = new CupDesignerPanel
            {
                Location = new Point(UiKit.Dpi(392), UiKit.Dpi(318)),
                Size = new Size(UiKit.Dpi(332), UiKit.Dpi(268))
            };
            _cupDesigner.Dragged += OnCupDragged;
            _cupDesigner.SelectedChanged += OnCupBlockSelected;
            card.Controls.Add(_cupDesigner);

            // 自定义文字块：输入框 / 添加 / 删除
            card.Controls.Add(FieldLabel("自定义文字", 392, 596, 86));
            // The custom-text box starts disabled. Its TextChanged handler sends edits to
            // OnCupCustomTextBoxChanged.
            _cupCustomText = new TextBox { Location = new Point(UiKit.Dpi(482), UiKit.Dpi(592)), Size = new Size(UiKit.Dpi(130), UiKit.Dpi(23)), AccessibleName = "cup-custom-text", Enabled = false };
            _cupCustomText.TextChanged += delegate { OnCupCustomTextBoxChanged(); };
            card.Controls.Add(_cupCustomText);
            Button addCustom = UiKit.QuickButton("添加", UiKit.Dpi(56), UiKit.Dpi(26));
            addCustom.Location = new Point(UiKit.Dpi(618), UiKit.Dpi(591));
            addCustom.Enabled = _session.HasPermission("BACK_PRINT");
            // Passing null to CreateCupCustomText is the add button's call; the argument is not
            // taken from the text box here.
            addCustom.Click += delegate { CreateCupCustomText(null); };
            card.Controls.Add(addCustom);
            Button removeCustom = UiKit.QuickButton("删除", UiKit.Dpi(56), UiKit.Dpi(26));
            removeCustom.Location = new Point(UiKit.Dpi(678), UiKit.Dpi(591));
            removeCustom.Enabled = _session.HasPermission("BACK_PRINT");
            removeCustom.Click += delegate { RemoveSelectedCupCustomBlock(); };
            card.Controls.Add(removeCustom);
            // 字号滑块：按 CupSizeStepsMm 分档，右侧显示当前 mm，下方一行说明
            _cupSizeCap = FieldLabel("字号", 392, 634, 110);
            card.Controls.Add(_cupSizeCap);
            // Each slider position is an index into CupSizeStepsMm, so with five steps the range
            // is 0 to 4. The slider starts disabled.
            _cupSizeBar = new TrackBar { Location = new Point(UiKit.Dpi(508), UiKit.Dpi(622)), Size = new Size(UiKit.Dpi(148), UiKit.Dpi(45)), Minimum = 0, Maximum = CupSizeStepsMm.Length - 1, SmallChange = 1, LargeChange = 1, TickStyle = TickStyle.BottomRight, Enabled = false };
            _cupSizeBar.ValueChanged += delegate { OnCupSizeChanged(); };
            card.Controls.Add(_cupSizeBar);
            _cupSizeVal = FieldLabel("-", 660, 634, 64);
            card.Controls.Add(_cupSizeVal);
            _cupMmNote = new Label { AutoSize = false, Location = new Point(UiKit.Dpi(392), UiKit.Dpi(668)), Size = new Size(UiKit.Dpi(332), UiKit.Dpi(18)), Font = UiKit.F(8.5f), ForeColor = UiKit.TextSub, Text = "", AccessibleName = "cup-mm-note" };
            card.Controls.Add(_cupMmNote);
            // Called once after building so the note label has its first text before any block is
            // selected.
            UpdateCupMmNote();
            return card;
        }

        /// <summary>后厨打印机（kind=kitchen，可多台）列表版块：「新增」按钮、
        /// 列标题和可滚动的列表区。</summary>
        private Panel BuildKitchenCard()
        {
            // y = 724 places this card under the print card, which runs from 12 to 712, with the
            // same 12-unit gap.
            _kitchenCard = Card(12, 724, 740, 340, "后厨打印机（后厨单）");
            Panel card = _kitchenCard;

            Button add = UiKit.PrimaryButton("新增后厨打印机", UiKit.Dpi(150), UiKit.Dpi(32));
            add.Location = new Point(UiKit.Dpi(574), UiKit.Dpi(44));
            add.Enabled = _session.HasPermission("BACK_PRINT");
            add.Click += delegate { AddKitchenPrinter(); };
            card.Controls.Add(add);

            card.Controls.Add(ColCap("后厨机", 16, 86, 150));
            card.Controls.Add(ColCap("状态", 172, 86, 120));
            card.Controls.Add(ColCap("IP 地址 / 纸宽", 300, 86, 180));
            card.Controls.Add(ColCap("操作", 492, 86, 200));

            // AutoScroll lets any number of kitchen printers scroll inside the fixed 150-high list
            // area.
            _kitchenListHost = new Panel
            {
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(110)),
                Size = new Size(UiKit.Dpi(708), UiKit.Dpi(150)),
                BackColor = UiKit.Bg,
                AutoScroll = true
            };
            card.Controls.Add(_kitchenListHost);
            return card;
        }

        /// <summary>
        /// Builds a bold hint-colored column header with a fixed 20-unit height; x, y and w are
        /// unscaled.
        /// </summary>
        private static Label ColCap(string text, int x, int y, int w)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(w), UiKit.Dpi(20)),
                Font = UiKit.F(8.5f, FontStyle.Bold),
                ForeColor = UiKit.TextHint
            };
        }

        /// <summary>
        /// Every box starts checked except the one whose text is the barcode label. The box is
        /// matched by its display text, so renaming that text changes the default.
        /// </summary>
        private void AddCupShowCheck(Control parent, CheckBox box, string text, int x, int y)
        {
            box.Text = text;
            box.AutoSize = true;
            box.Checked = true;
            box.Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y));
            box.Enabled = _session.HasPermission("BACK_PRINT");
            UiKit.StyleCheck(box);
            if (text == "印条码") { box.Checked = false; }
            parent.Controls.Add(box);
        }

        /// <summary>从本机已装打印机（PrinterSettings.InstalledPrinters）里选一台：
        /// 名称填进目标框，连接方式切到 winspool。没装打印机时提示先装驱动。</summary>
        private void PickPrinterName(ComboBox channel, TextBox target)
        {
            // Names are collected first so that an error while enumerating aborts before any
            // dialog opens.
            List<string> names = new List<string>();
            try
            {
                foreach (string n in PrinterSettings.InstalledPrinters)
                {
                    // Null or empty printer names are skipped.
                    if (!string.IsNullOrEmpty(n)) { names.Add(n); }
                }
            }
            catch (Exception ex)
            {
                UiKit.Error(this, "读不到本机打印机：" + ex.Message, "错误");
                return;
            }
            // With no printers installed, only an information message is shown and nothing is
            // changed.
            if (names.Count == 0)
            {
                UiKit.Info(this, "这台机器上还没装打印机驱动。\r\n先装厂商驱动（Windows「设备和打印机」里能看到这台机），再回来点「选本机打印机」。", "选本机打印机");
                return;
            }
            // The using block disposes the dialog and its controls after it closes, whatever the
            // result.
            using (BrandForm dlg = new BrandForm())
            {
                dlg.Text = "选本机打印机";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.BackColor = UiKit.Bg;
                dlg.Font = UiKit.FontNormal;
                dlg.ClientSize = new Size(UiKit.Dpi(420), UiKit.Dpi(330));
                Label hint = new Label { Text = "系统里已装好的打印机（点一台即填入「打印机名」并切到驱动方式）：", AutoSize = false, Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)), Size = new Size(UiKit.Dpi(388), UiKit.Dpi(22)), ForeColor = UiKit.TextSub };
                ListBox list = new ListBox { Location = new Point(UiKit.Dpi(16), UiKit.Dpi(44)), Size = new Size(UiKit.Dpi(388), UiKit.Dpi(212)), Font = UiKit.F(10), IntegralHeight = false, BorderStyle = BorderStyle.None };
                UiKit.StyleListBox(list);
                foreach (string n in names) { list.Items.Add(n); }
                // The first printer is preselected, so pressing OK without clicking still returns
                // a name.
                list.SelectedIndex = 0;
                Button ok = UiKit.PrimaryButton("用这台", UiKit.Dpi(104), UiKit.Dpi(34));
                ok.Location = new Point(UiKit.Dpi(196), UiKit.Dpi(268));
                // Setting DialogResult on a modal form closes it, so OK and a double-click on the
                // list both end ShowDialog with OK.
                ok.Click += delegate { dlg.DialogResult = DialogResult.OK; };
                Button cancel = UiKit.Button("取消", UiKit.Dpi(88), UiKit.Dpi(34));
                cancel.Location = new Point(UiKit.Dpi(312), UiKit.Dpi(268));
                cancel.DialogResult = DialogResult.Cancel;
                dlg.Controls.Add(hint);
                dlg.Controls.Add(list);
                dlg.Controls.Add(ok);
                dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                list.DoubleClick += delegate { dlg.DialogResult = DialogResult.OK; };
                // Cancel, closing the window, or no selection leaves both the target box and the
                // channel unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK || list.SelectedItem == null) { return; }
                target.Text = list.SelectedItem.ToString();
                // The channel switches to winspool only if that code exists in PortCodes. This
                // relies on PortCodes lining up with the combo items built from PortTexts.
                int idx = Array.IndexOf(PortCodes, "winspool");
                if (idx >= 0) { channel.SelectedIndex = idx; }
            }
        }

        /// <summary>
        /// Section titles default to 428 wide; the cup format title passes 300.
        /// </summary>
        private static Label SectionTitle(string text, int x, int y)
        {
            return SectionTitle(text, x, y, 428);
        }

        private static Label SectionTitle(string text, int x, int y, int w)
        {
            return new Label { Text = text, AutoSize = false, Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)), Size = new Size(UiKit.Dpi(w), UiKit.Dpi(20)), Font = UiKit.F(9.5f, FontStyle.Bold), ForeColor = UiKit.TextMain };
        }

        /// <summary>
        /// Loads the pay settings, the pay-method list and the printer config one after another;
        /// each call handles its own errors.
        /// </summary>
        private void LoadPayPrint()
        {
            LoadPay();
            LoadPayMethods();
            LoadPrinters();
        }

        /// <summary>读取打印机连接配置（GET /api/device/print-config）并填入表单；
        /// 请求出错时把错误信息显示在小票机状态栏。</summary>
        private void LoadPrinters()
        {
            try
            {
                // Errors from this request are shown in the receipt printer's state label rather
                // than in a dialog.
                ApiResult r = _api.Get("/api/device/print-config");
                if (!Check(r)) { return; }
                JObject o = r.Data as JObject;
                if (o == null) { return; }
                ApplyPrintConfig(o);
            }
            catch (ApiClientException ex) { _receiptState.Text = ex.Message; }
        }

        private void ApplyPrintConfig(JObject o)
        {
            ApplyPrinterSettings(o);
            // The same cup_sticker string feeds both the auto-print checkbox (in
            // ApplyPrinterSettings) and the cup format fields.
            FillCupFormat(PageKit.Str(o, "cup_sticker"));
        }

        private void ApplyPrinterSettings(JObject o)
        {
            string proto = PageKit.Str(o, "label_protocol");
            // An empty protocol defaults to TSPL. Other values are upper-cased before lookup, so
            // "zpl" matches "ZPL". An unknown code falls back to index 0.
            int pi = Array.IndexOf(ProtoCodes, proto.Length == 0 ? "TSPL" : proto.ToUpperInvariant());
            _labelProto.SelectedIndex = pi >= 0 ? pi : 0;
            _cupSticker.Checked = CupEnabled(PageKit.Str(o, "cup_sticker"));
            // A missing or non-array printers value becomes an empty array, so ApplyPrinters still
            // runs with zero printers.
            JArray printers = o["printers"] as JArray ?? new JArray();
            ApplyPrinters(printers);
        }

        /// <summary>
        /// Re-reads the same config but applies only the printer settings, leaving the cup format
        /// fields as they are.
        /// </summary>
        private void ReloadPrinterSettings()
        {
            try
            {
                ApiResult r = _api.Get("/api/device/print-config");
                if (!Check(r)) { return; }
                // Null data becomes an empty object, which resolves to the TSPL default and an
                // empty printer list.
                ApplyPrinterSettings(r.Data as JObject ?? new JObject());
            }
            catch (ApiClientException ex) { _receiptState.Text = ex.Message; }
        }

        /// <summary>把已装载的 printers 数组填进下面填框（小票 / 条码）和
        /// 后厨机列表版块。</summary>
        private void ApplyPrinters(JArray printers)
        {
            // The receipt printer uses kind "front" and fills paper and copies. The label printer
            // passes null for both because it has no such fields.
            FillPrinter(printers, "front", ref _receiptId, _receiptChannel, _receiptTarget, _receiptPaper, _receiptCopies, _receiptState, "小票机");
            FillPrinter(printers, "label", ref _labelId, _labelChannel, _labelTarget, null, null, _labelState, "条码机");
            // 后厨机（可多台），并记下第一台的 id 和名称
            JArray kitchen = new JArray();
            foreach (JToken t in printers)
            {
                if (PageKit.Str(t, "kind") == "kitchen") { kitchen.Add(t); }
            }
            // With no kitchen printer, _kitchenId becomes 0, but _kitchenName keeps its earlier
            // value.
            _kitchenId = kitchen.Count > 0 ? PageKit.Int(kitchen[0]["id"]) : 0;
            if (kitchen.Count > 0) { _kitchenName = PageKit.Str(kitchen[0], "name"); }
            // Every kitchen-kind printer is passed on, not just the first one recorded above.
            RenderKitchenPrinters(kitchen);
        }
    }
}
