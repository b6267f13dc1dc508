/*
 * Manages store members on one page: a grid lists members fetched from the member API, and a card
 * on the right shows the selected row's full record. Selecting a row fetches that member by phone
 * into _current, which RenderDetail displays and every action reads. Add, edit, recharge, balance
 * refund and points adjustment each post to the API and, on success, call LoadMembers, which tries
 * to reselect the member by the phone kept from _current. MemberEditDialog collects the add and
 * edit fields and loads level choices from the server.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core.App;
using GarnoVik.Core.Domain;

namespace GarnoVik.App
{
    /// <summary>会员管理：档案 + 储值（充值/退款）+ 等级 + 流水。</summary>
    public sealed class MemberPage : PageBase
    {
        /// <summary>
        /// Not readonly because BuildBar assigns it; the constructor must call BuildBar before
        /// adding _bar to Controls.
        /// </summary>
        Panel _bar;
        /// <summary>
        /// Search keyword box; BuildBar sets its location again and hooks Enter to LoadMembers.
        /// </summary>
        readonly TextBox _kw = PageKit.Box(112, 13, 170, "");
        readonly DataGridView _grid;
        readonly Label _name = new Label();
        readonly Label _info = new Label();
        readonly Label _stat = new Label();
        /// <summary>
        /// Detail record of the selected member from /api/member/{phone}; null when no row is
        /// current or the fetch returned not-Ok. Phone(), RenderDetail and all actions depend on
        /// it.
        /// </summary>
        JObject _current;

        public MemberPage(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            _grid = PageKit.Grid(
                new[] { 110, 90, 80, 80, 70, 90, 56 },
                "手机号", "姓名", "等级", "余额", "积分", "累计消费", "到店");
            // Passes the indexes of the numeric columns, balance through visits (3 to 6).
            PageKit.Right(_grid, 3, 4, 5, 6);

            BuildBar();
            Panel detail = BuildDetail();
            Controls.Add(_grid);
            Controls.Add(detail);
            Controls.Add(_bar);

            // Fires on every selection change, including those caused by Rows.Clear and the
            // CurrentCell assignments in LoadMembers, so each one costs a detail request.
            _grid.SelectionChanged += (s, e) => LoadDetail();
            // RowIndex is -1 for the header row, so double-clicking a header does not open the
            // flow dialog.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenFlow(); };
        }

        void BuildBar()
        {
            _bar = PageKit.Bar(56);

            Label title = new Label
            {
                Text = "会员管理", AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(14)), Size = new Size(UiKit.Dpi(96), UiKit.Dpi(26)),
                Font = UiKit.F(12, FontStyle.Bold), ForeColor = UiKit.TextMain
            };
            _kw.Location = new Point(UiKit.Dpi(112), UiKit.Dpi(13));
            _kw.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) LoadMembers(); };

            Button bSearch = UiKit.PrimaryButton("搜索", UiKit.Dpi(70), UiKit.Dpi(30), null);
            bSearch.Location = new Point(UiKit.Dpi(290), UiKit.Dpi(13));
            bSearch.Click += (s, e) => LoadMembers();

            Button bRefresh = UiKit.Button("刷新", UiKit.Dpi(70), UiKit.Dpi(30), null);
            bRefresh.Location = new Point(UiKit.Dpi(366), UiKit.Dpi(13));
            // OnShowPage only calls LoadMembers, so refresh keeps the current keyword filter.
            bRefresh.Click += (s, e) => OnShowPage();

            Button bAdd = UiKit.Button("＋ 新增会员", UiKit.Dpi(112), UiKit.Dpi(30), null);
            bAdd.Location = new Point(UiKit.Dpi(442), UiKit.Dpi(13));
            // Buttons without the needed permission code are hidden rather than disabled; the same
            // pattern is used for the detail card buttons.
            bAdd.Visible = _session.HasPermission("POS_MEMBER_ADD");
            bAdd.Click += (s, e) => AddMember();

            Button bRule = UiKit.Button("会员规则", UiKit.Dpi(96), UiKit.Dpi(30), null);
            bRule.Location = new Point(UiKit.Dpi(560), UiKit.Dpi(13));
            bRule.Visible = _session.HasPermission("BACK_MEMBER_RULES");
            // The confirmation appears only when the rules dialog returns true.
            bRule.Click += (s, e) => { if (MemberRulesDialog.Show(this, _api)) UiKit.Info(this, "会员规则已保存"); };

            _stat.AutoSize = false;
            _stat.Location = new Point(UiKit.Dpi(668), UiKit.Dpi(18));
            _stat.Size = new Size(UiKit.Dpi(420), UiKit.Dpi(22));
            _stat.Font = UiKit.F(9);
            _stat.ForeColor = UiKit.TextSub;

            _bar.Controls.Add(title);
            _bar.Controls.Add(_kw);
            _bar.Controls.Add(bSearch);
            _bar.Controls.Add(bRefresh);
            _bar.Controls.Add(bAdd);
            _bar.Controls.Add(bRule);
            _bar.Controls.Add(_stat);
        }

        Panel BuildDetail()
        {
            Panel wrap = new Panel
            {
                Dock = DockStyle.Right, Width = UiKit.Dpi(400), BackColor = UiKit.Bg,
                Padding = new Padding(UiKit.Dpi(6), UiKit.Dpi(8), UiKit.Dpi(10), UiKit.Dpi(8))
            };
            Panel card = new Panel { Dock = DockStyle.Fill, BackColor = UiKit.CardBg };
            card.Paint += (s, e) =>
            {
                // Width and height minus 1 keep the right and bottom edges of the border inside
                // the card's client area.
                using (Pen pen = new Pen(UiKit.Divider)) e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };

            _name.AutoSize = false;
            _name.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(16));
            _name.Size = new Size(UiKit.Dpi(360), UiKit.Dpi(30));
            _name.Font = UiKit.F(14, FontStyle.Bold);
            _name.ForeColor = UiKit.TextMain;
            _name.Text = "未选择会员";

            _info.AutoSize = false;
            _info.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(56));
            _info.Size = new Size(UiKit.Dpi(360), UiKit.Dpi(190));
            _info.Font = UiKit.F(10);
            _info.ForeColor = UiKit.TextSub;

            Button bRecharge = UiKit.PrimaryButton("充值", UiKit.Dpi(104), UiKit.Dpi(36), null);
            bRecharge.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(258));
            bRecharge.Visible = _session.HasPermission("POS_MEMBER_RECHARGE");
            bRecharge.Click += (s, e) => Recharge();

            Button bRefund = UiKit.DangerOutlineButton("余额退款", UiKit.Dpi(104), UiKit.Dpi(36), null);
            bRefund.Location = new Point(UiKit.Dpi(132), UiKit.Dpi(258));
            // Refund is gated by the same permission code as recharge.
            bRefund.Visible = _session.HasPermission("POS_MEMBER_RECHARGE");
            bRefund.Click += (s, e) => RefundBalance();

            Button bPoints = UiKit.Button("积分调整", UiKit.Dpi(104), UiKit.Dpi(36), null);
            bPoints.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(304));
            bPoints.Visible = _session.HasPermission("BACK_MEMBER");
            bPoints.Click += (s, e) => AdjustPoints();

            Button bEdit = UiKit.Button("编辑资料", UiKit.Dpi(104), UiKit.Dpi(36), null);
            bEdit.Location = new Point(UiKit.Dpi(132), UiKit.Dpi(304));
            bEdit.Visible = _session.HasPermission("BACK_MEMBER");
            bEdit.Click += (s, e) => EditMember();

            // The flow button has no permission check; OpenFlow only requires a selected member.
            Button bFlow = UiKit.Button("消费 / 储值流水", UiKit.Dpi(220), UiKit.Dpi(36), null);
            bFlow.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(350));
            bFlow.Click += (s, e) => OpenFlow();

            Label hint = new Label
            {
                Text = "结账时输入手机号即可享受本等级折扣与会员价", AutoSize = false,
                Location = new Point(UiKit.Dpi(16), UiKit.Dpi(396)), Size = new Size(UiKit.Dpi(360), UiKit.Dpi(22)),
                Font = UiKit.F(8.5f), ForeColor = UiKit.TextHint
            };

            card.Controls.Add(_name);
            card.Controls.Add(_info);
            card.Controls.Add(bRecharge);
            card.Controls.Add(bRefund);
            card.Controls.Add(bPoints);
            card.Controls.Add(bEdit);
            card.Controls.Add(bFlow);
            card.Controls.Add(hint);
            wrap.Controls.Add(card);
            return wrap;
        }

        // ==================== 数据 ====================

        public override void OnShowPage() { LoadMembers(); }

        void LoadMembers()
        {
            string path = "/api/member/list";
            string kw = _kw.Text.Trim();
            // An empty or whitespace keyword requests the unfiltered list; otherwise the trimmed
            // keyword is URL-escaped into the query.
            if (kw.Length > 0) path += "?kw=" + Uri.EscapeDataString(kw);
            try
            {
                ApiResult r = _api.Get(path);
                if (!Check(r)) return;
                // A result whose Data is not an array is treated as an empty list, so the grid is
                // still cleared.
                JArray list = r.Data as JArray ?? new JArray();

                // Read before Rows.Clear, because clearing can change the selection and LoadDetail
                // then replaces _current.
                string keepPhone = _current == null ? "" : PageKit.Str(_current, "phone");
                _grid.Rows.Clear();
                _grid.SuspendLayout();
                // Sum of every returned member's balance, shown in the status label; e.g. balances
                // 100 and 50.5 give 150.5 passed to Money.
                double totalBal = 0;
                foreach (JToken m in list)
                {
                    totalBal += PageKit.Num(m["balance"]);
                    DataGridViewRow row = PageKit.AddRow(_grid, m,
                        PageKit.Str(m, "phone"),
                        PageKit.Str(m, "name"),
                        PageKit.Str(m, "category"),
                        PageKit.Money(PageKit.Num(m["balance"])),
                        PageKit.Qty(PageKit.Num(m["points"])),
                        PageKit.Money(PageKit.Num(m["total_amount"])),
                        PageKit.Lng(m["visit_count"]).ToString());
                    // Reselects the member that was shown before the reload; each assignment
                    // triggers SelectionChanged and so a fresh detail fetch.
                    if (PageKit.Str(m, "phone") == keepPhone) _grid.CurrentCell = row.Cells[0];
                }
                _grid.ResumeLayout();
                _stat.Text = "会员 " + list.Count + " 人　储值合计 ¥" + PageKit.Money(totalBal);

                // The first row is selected only when no member was selected before; if the kept
                // phone is no longer in the list, this step selects nothing.
                if (_grid.Rows.Count > 0 && keepPhone.Length == 0) _grid.CurrentCell = _grid.Rows[0].Cells[0];
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        void LoadDetail()
        {
            // With no current row, the card is reset to the "none selected" text.
            if (_grid.CurrentRow == null) { _current = null; RenderDetail(); return; }
            // The phone comes from the row Tag, which is expected to hold the list item's JToken
            // attached when the row was added.
            string phone = PageKit.Str((JToken)_grid.CurrentRow.Tag, "phone");
            try
            {
                ApiResult r = _api.Get("/api/member/" + Uri.EscapeDataString(phone));
                // A not-Ok reply clears the card without showing an error, unlike the Check path
                // used elsewhere.
                if (!r.Ok) { _current = null; RenderDetail(); return; }
                _current = r.Data as JObject;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); return; }
            RenderDetail();
        }

        void RenderDetail()
        {
            if (_current == null)
            {
                _name.Text = "未选择会员";
                _info.Text = "在左边点一行查看档案";
                return;
            }
            string name = PageKit.Str(_current, "name");
            // Falls back to the phone number when the member has no name.
            _name.Text = name.Length > 0 ? name : PageKit.Str(_current, "phone");
            // Discount above 0 is shown with up to two decimals and a percent sign, e.g. 95
            // becomes "95%"; 0 or less shows "无".
            double disc = PageKit.Num(_current["discount"]);
            string last = PageKit.Str(_current, "last_visit");
            string rmk = PageKit.Str(_current, "remark");
            _info.Text =
                "手机号　" + PageKit.Str(_current, "phone") + "\r\n" +
                "等级　　" + PageKit.Str(_current, "category") + "（折扣 " + (disc > 0 ? disc.ToString("0.##") + "%" : "无") + (PageKit.Flag(_current, "useMemberPrice") ? "，用会员价" : "") + "）\r\n" +
                "余额　　¥" + PageKit.Money(PageKit.Num(_current["balance"])) + "\r\n" +
                "积分　　" + PageKit.Str(_current, "pointsText") + "\r\n" +
                "累计消费 ¥" + PageKit.Money(PageKit.Num(_current["total_amount"])) + "　到店 " + PageKit.Lng(_current["visit_count"]) + " 次\r\n" +
                "最近到店 " + (last.Length > 0 ? PageKit.ShortTime(last) : "—") + "\r\n" +
                "备注　　" + (rmk.Length > 0 ? rmk : "—");
        }

        /// <summary>
        /// An empty string means no member is selected; every action checks for that before
        /// prompting.
        /// </summary>
        string Phone() { return _current == null ? "" : PageKit.Str(_current, "phone"); }

        // 新增会员：录手机号 + 可选等级 / 姓名 / 备注
        void AddMember()
        {
            // Passing null puts the dialog in add mode; a null result means the user cancelled.
            JObject body = MemberEditDialog.Show(this, _api, null);
            if (body == null) return;
            try
            {
                ApiResult r = _api.Post("/api/member", body);
                if (!Check(r)) return;
                // Shows the phone returned by the server, not the one typed.
                UiKit.Info(this, "已开卡：" + PageKit.Str(r.Data, "phone"));
                LoadMembers();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        void EditMember()
        {
            if (_current == null) { UiKit.Info(this, "请先选会员"); return; }
            JObject body = MemberEditDialog.Show(this, _api, _current);
            if (body == null) return;
            try
            {
                // The body's phone comes from a read-only box in edit mode, so it still names the
                // member being edited.
                ApiResult r = _api.Post("/api/member/update", body);
                if (!Check(r)) return;
                UiKit.Info(this, "已保存");
                LoadMembers();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        void Recharge()
        {
            string phone = Phone();
            if (phone.Length == 0) { UiKit.Info(this, "请先选会员"); return; }
            string raw = MainForm.PromptText("会员充值", phone + " 充值金额（赠送按会员规则自动算）", "");
            if (raw == null) return;
            double amount;
            // TryParse uses the current culture; non-numbers, zero and negatives are rejected
            // before any request.
            if (!double.TryParse(raw, out amount) || amount <= 0) { UiKit.Error(this, "充值金额需大于 0"); return; }

            // The amount is rounded to cents, e.g. 100.456 is sent as 100.46; the pay method is
            // always cash here.
            JObject body = new JObject { ["phone"] = phone, ["amount"] = Math.Round(amount, 2), ["payMethod"] = "现金" };
            try
            {
                ApiResult r = _api.Post("/api/member/recharge", body);
                if (!Check(r)) return;
                // The server reports the bonus it computed from the member rules; it is mentioned
                // only when positive.
                double gift = PageKit.Num(r.Data["gift"]);
                UiKit.Info(this, "充值 ¥" + PageKit.Money(amount) + (gift > 0 ? "，赠送 ¥" + PageKit.Money(gift) : "")
                    + "\n当前余额 ¥" + PageKit.Money(PageKit.Num(r.Data["balance"])));
                LoadMembers();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        // 把会员余额按金额退回。
        // 退不了的原因在这里挡一下：没有余额就别开框。
        void RefundBalance()
        {
            string phone = Phone();
            if (phone.Length == 0) { UiKit.Info(this, "请先选会员"); return; }
            // Uses the balance from the last detail fetch, not a fresh read.
            double balance = PageKit.Num(_current["balance"]);
            // Balances within Biz.Eps of zero count as empty, so the prompt is never opened for
            // them.
            if (balance <= Biz.Eps) { UiKit.Info(this, "该会员没有余额可退"); return; }

            // The prompt is prefilled with the full refundable balance.
            string raw = MainForm.PromptText("余额退款", "最多可退 ¥" + PageKit.Money(balance), PageKit.Money(balance));
            if (raw == null) return;
            double amount;
            // Accepts amounts up to balance plus Eps, so re-entering the shown balance passes
            // despite float rounding; e.g. with balance 50, 50.00 is accepted and 60 is rejected.
            if (!double.TryParse(raw, out amount) || amount <= 0 || amount > balance + Biz.Eps)
            { UiKit.Error(this, "退款金额需在 0 - " + PageKit.Money(balance) + " 之间"); return; }

            string reason = MainForm.PromptText("退款原因", "写清原因便于对账", "余额退款");
            // Cancelling the reason prompt aborts the refund; an empty reason is still posted.
            if (reason == null) return;

            JObject body = new JObject
            {
                ["phone"] = phone,
                ["amount"] = Math.Round(amount, 2),
                ["reason"] = reason
            };
            try
            {
                ApiResult r = _api.Post("/api/member/refund", body);
                if (!Check(r)) return;
                UiKit.Info(this, "已退余额 ¥" + PageKit.Money(amount));
                LoadMembers();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        void AdjustPoints()
        {
            string phone = Phone();
            if (phone.Length == 0) { UiKit.Info(this, "请先选会员"); return; }
            string raw = MainForm.PromptText("积分调整", "正数加分，负数扣分（当前 " + PageKit.Str(_current, "pointsText") + "）", "");
            if (raw == null) return;
            double pts;
            // Negative values deduct points; magnitudes below 0.0001 are treated as zero and
            // rejected. Points are sent unrounded.
            if (!double.TryParse(raw, out pts) || Math.Abs(pts) < 0.0001) { UiKit.Error(this, "积分需为不为 0 的数字"); return; }
            string reason = MainForm.PromptText("调整原因", "如：活动补录 / 纠错", "手工调整");
            if (reason == null) return;

            JObject body = new JObject { ["phone"] = phone, ["points"] = pts, ["reason"] = reason };
            try
            {
                ApiResult r = _api.Post("/api/member/points", body);
                if (!Check(r)) return;
                // Shows the server's formatted points text rather than computing the new total
                // locally.
                UiKit.Info(this, "已调整，当前积分 " + PageKit.Str(r.Data, "pointsText"));
                LoadMembers();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        void OpenFlow()
        {
            string phone = Phone();
            if (phone.Length == 0) { UiKit.Info(this, "请先选会员"); return; }
            MemberFlowDialog.Show(this, _api, phone);
        }
    }

    /// <summary>
    /// Builds the add or edit dialog and returns the request body, or null when the user cancels.
    /// </summary>
    internal static class MemberEditDialog
    {
        // body 字段：phone / name / category / remark
        internal static JObject Show(IWin32Window owner, ApiClient api, JObject member)
        {
            // A null member selects add mode: blank fields and an editable phone.
            bool add = member == null;
            using (BrandForm dlg = new BrandForm())
            {
                dlg.Text = add ? "新增会员" : "编辑会员资料";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MinimizeBox = false; dlg.MaximizeBox = false; dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(UiKit.Dpi(380), UiKit.Dpi(268));
                dlg.BackColor = UiKit.Bg;
                dlg.Font = UiKit.FontNormal;

                Label lPhone = PageKit.Cap("手机号", 18, 22, 60);
                TextBox phone = PageKit.Box(84, 18, 260, add ? "" : PageKit.Str(member, "phone"));
                // In edit mode the phone is read-only because it identifies the member in the
                // update request.
                phone.ReadOnly = !add;
                phone.BackColor = add ? UiKit.CardBg : UiKit.SurfaceAlt;

                Label lName = PageKit.Cap("姓名", 18, 66, 60);
                TextBox name = PageKit.Box(84, 62, 260, add ? "" : PageKit.Str(member, "name"));

                Label lCat = PageKit.Cap("等级", 18, 110, 60);
                ComboBox cat = PageKit.Combo(84, 106, 260);
                Label lRmk = PageKit.Cap("备注", 18, 154, 60);
                TextBox remark = PageKit.Box(84, 150, 260, add ? "" : PageKit.Str(member, "remark"));

                // 等级候选项从后端取，编辑时选中原等级
                string current = add ? "" : PageKit.Str(member, "category");
                try
                {
                    ApiResult r = api.Get("/api/member/categories");
                    // A not-Ok reply or non-array Data leaves the level list empty.
                    JArray cats = r.Ok ? r.Data as JArray : null;
                    if (cats != null)
                        foreach (JToken c in cats) cat.Items.Add(PageKit.Str(c, "name"));
                }
                catch (ApiClientException) { /* 拿不到就只给个空白项 */ }
                // The stored level is appended when the server list lacks it, so it can still be
                // selected.
                if (current.Length > 0 && !cat.Items.Contains(current)) cat.Items.Add(current);
                // Guarantees at least one item so setting SelectedIndex to 0 cannot fail.
                if (cat.Items.Count == 0) cat.Items.Add("");
                cat.SelectedIndex = 0;
                // The original category is selected on an exact ordinal match. It was added to the
                // candidates above when missing, so editing keeps the stored level.
                for (int i = 0; i < cat.Items.Count; i++)
                    if (current.Length > 0 && string.Equals(cat.Items[i].ToString(), current, StringComparison.Ordinal))
                        cat.SelectedIndex = i;

                Button ok = UiKit.PrimaryButton("保存", UiKit.Dpi(96), UiKit.Dpi(34), null);
                ok.Location = new Point(UiKit.Dpi(150), UiKit.Dpi(206));
                Button cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(34), null);
                cancel.Location = new Point(UiKit.Dpi(256), UiKit.Dpi(206));
                cancel.DialogResult = DialogResult.Cancel;

                // Filled only inside the OK handler; it stays empty when the dialog is cancelled.
                JObject body = new JObject();
                ok.Click += (s, e) =>
                {
                    string p = phone.Text.Trim();
                    // A phone shorter than 6 characters after trimming keeps the dialog open,
                    // since DialogResult is not set.
                    if (p.Length < 6) { UiKit.Error(dlg, "手机号至少 6 位"); return; }
                    body["phone"] = p;
                    body["name"] = name.Text.Trim();
                    string c = cat.Text.Trim();
                    // A blank level is left out of the body instead of being sent as empty.
                    if (c.Length > 0) body["category"] = c;
                    body["remark"] = remark.Text.Trim();
                    dlg.DialogResult = DialogResult.OK;
                };

                dlg.Controls.Add(lPhone); dlg.Controls.Add(phone);
                dlg.Controls.Add(lName); dlg.Controls.Add(name);
                dlg.Controls.Add(lCat); dlg.Controls.Add(cat);
                dlg.Controls.Add(lRmk); dlg.Controls.Add(remark);
                dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                // Enter runs the OK handler and Escape cancels; the dialog closes on OK only when
                // the handler sets DialogResult.
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;

                if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
                // 编辑时若等级框没拿到历史值，保底带回原值，避免被清空
                if (current.Length > 0 && !body.ContainsKey("category")) body["category"] = current;
                return body;
            }
        }
    }
}
