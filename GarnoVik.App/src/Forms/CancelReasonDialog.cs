/*
 * Modal dialog that collects a cancellation reason for one dish, an optional note and an admin
 * password, and turns them into a JSON request body. The reason list is filled from the name of
 * each entry in the passed array. Selection changes and password edits both run SyncOk, so the
 * confirm button is enabled only while a reason is selected and the trimmed password is not blank.
 * BuildBody takes the order number and item id as arguments; the confirm click only checks that a
 * body could be built before closing with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms
{
    /// <summary>退菜原因选择弹窗：选退菜原因 + 备注 + 管理员密码。</summary>
    internal sealed class CancelReasonDialog : BrandForm
    {
        /// <summary>
        /// Assigned late in the constructor, after the SyncOk handlers are attached; no selection
        /// or text change happens before this field is set.
        /// </summary>
        private readonly Button _ok;
        internal Char PasswordCharForTest
        {
            get { return this._pwd.PasswordChar; }
        }
        internal bool ConfirmEnabledForTest
        {
            get { return this._ok.Enabled; }
        }
        /// <summary>
        /// Holds plain reason-name strings; the selected one becomes the reason field of the body.
        /// </summary>
        private readonly ListBox _list = new ListBox();
        private readonly TextBox _note = new TextBox(), _pwd = new TextBox();
        private readonly string _dishName;

        internal CancelReasonDialog(JArray reasons, string dishName)
        {
            // A null dish name becomes empty; the heading below embeds this name.
            _dishName = dishName ?? "";
            Text = "退菜原因"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; BackColor = UiKit.Bg; Font = UiKit.FontNormal;
            // Every position and size in this layout goes through UiKit.Dpi, starting from a 460
            // by 430 base.
            ClientSize = new Size(UiKit.Dpi(460), UiKit.Dpi(430));

            Label head = new Label { Text = "退「" + _dishName + "」：选一个原因（必选）", Location = new Point(UiKit.Dpi(14), UiKit.Dpi(12)),
                Size = new Size(UiKit.Dpi(432), UiKit.Dpi(24)), Font = UiKit.F(11, FontStyle.Bold), ForeColor = UiKit.TextMain };
            Controls.Add(head);

            _list.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(40));
            _list.Size = new Size(UiKit.Dpi(432), UiKit.Dpi(170));
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.BackColor = UiKit.CardBg; _list.ForeColor = UiKit.TextMain;
            _list.SelectionMode = SelectionMode.One;
            // A null array leaves the list empty, so the confirm button can never become enabled.
            if (reasons != null)
                foreach (JToken r in reasons)
                {
                    // A missing name casts to null, which maps to empty and is skipped; duplicate
                    // names are added twice.
                    string name = (string)r["name"] ?? "";
                    if (name.Length > 0) _list.Items.Add(name);
                }
            _list.SelectedIndexChanged += delegate { SyncOk(); };
            Controls.Add(_list);

            Label noteLbl = new Label { Text = "补充备注（可不填）", Location = new Point(UiKit.Dpi(14), UiKit.Dpi(220)),
                Size = new Size(UiKit.Dpi(200), UiKit.Dpi(20)), ForeColor = UiKit.TextSub };
            Controls.Add(noteLbl);
            _note.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(242));
            _note.Size = new Size(UiKit.Dpi(432), UiKit.Dpi(26));
            _note.BackColor = UiKit.CardBg; _note.ForeColor = UiKit.TextMain;
            Controls.Add(_note);

            Label pwdLbl = new Label { Text = "管理员密码（必输，收银员密码不算）", Location = new Point(UiKit.Dpi(14), UiKit.Dpi(276)),
                Size = new Size(UiKit.Dpi(300), UiKit.Dpi(20)), ForeColor = UiKit.TextSub };
            Controls.Add(pwdLbl);
            _pwd.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(298));
            _pwd.Size = new Size(UiKit.Dpi(432), UiKit.Dpi(26));
            // The password box masks its input; its text is trimmed both for the enable check and
            // for the body.
            _pwd.BackColor = UiKit.CardBg; _pwd.ForeColor = UiKit.TextMain; _pwd.PasswordChar = '\u25CF';
            _pwd.TextChanged += delegate { SyncOk(); };
            Controls.Add(_pwd);

            Label tip = new Label { Text = "退菜会回补库存并记入退菜报表", Location = new Point(UiKit.Dpi(14), UiKit.Dpi(334)),
                Size = new Size(UiKit.Dpi(432), UiKit.Dpi(20)), ForeColor = UiKit.TextHint };
            Controls.Add(tip);

            _ok = UiKit.PrimaryButton("确定退菜", UiKit.Dpi(150), UiKit.Dpi(40), UiKit.F(11, FontStyle.Bold));
            // Starts disabled because no reason is selected and the password is still empty here.
            _ok.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(374)); _ok.Enabled = false;
            _ok.Click += delegate
            {
                // The returned body is discarded; only the null check matters, and it keeps the
                // dialog open if the reason or password is missing.
                if (BuildBody("", 0) == null) return;
                DialogResult = DialogResult.OK; Close();
            };
            Controls.Add(_ok);

            Button b = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(40), null);
            // Cancelling through this button or the Esc key via CancelButton returns
            // DialogResult.Cancel without any validation.
            b.Location = new Point(UiKit.Dpi(350), UiKit.Dpi(374)); b.DialogResult = DialogResult.Cancel;
            Controls.Add(b); CancelButton = b;
        }

        /// <summary>选中给定原因名（按显示名匹配，测试用）。</summary>
        internal void PickReasonForTest(string name)
        {
            // IndexOf matches by equality, so an unknown name leaves the current selection
            // unchanged.
            int i = _list.Items.IndexOf(name);
            if (i >= 0) _list.SelectedIndex = i;
        }

        /// <summary>设置备注（测试用）。</summary>
        internal void SetNoteForTest(string note) { _note.Text = note ?? ""; }

        /// <summary>设置管理员密码（测试用）。</summary>
        internal void SetPasswordForTest(string password) { _pwd.Text = password ?? ""; }

        /// <summary>构建退菜请求体；未选原因或未填密码时返回 null。</summary>
        internal JObject BuildBodyForTest(string orderNo, long itemId)
        {
            // Same rule as SyncOk: a selected reason and a non-blank password are required, while
            // the note may be empty.
            if (_list.SelectedItem == null || _pwd.Text.Trim().Length == 0) return null;
            return new JObject
            {
                ["orderNo"] = orderNo,
                ["itemId"] = itemId,
                ["reason"] = _list.SelectedItem.ToString(),
                ["note"] = _note.Text.Trim(),
                ["adminPassword"] = _pwd.Text.Trim()
            };
        }

        /// <summary>
        /// Delegates to BuildBodyForTest, so the body shape and the null rule are identical for
        /// both.
        /// </summary>
        internal JObject BuildBody(string orderNo, long itemId)
        {
            return BuildBodyForTest(orderNo, itemId);
        }

        private void SyncOk()
        {
            // Whitespace-only passwords count as empty; for example, three spaces trim to length 0
            // and keep the button disabled.
            _ok.Enabled = _list.SelectedItem != null && _pwd.Text.Trim().Length > 0;
        }
    }
}
