/*
 * Builds a fixed-size modal form that collects a username, password and role, then posts them to
 * create a staff account. The role list starts with the built-in names. Once the form loads, the
 * list is replaced by the roles the server returns, and the current pick is kept if it still
 * exists. Create checks the inputs locally before posting; any failure is written into the hint
 * label in the danger colour and leaves the dialog open. Only a successful post sets
 * ResultUsername and closes with OK, so callers should read that property only after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core;
using GarnoVik.Core.App;
using GarnoVik.App.Forms;

namespace GarnoVik.App
{
    /// <summary>
    /// 店长补建一个员工账号。这个弹窗只管最少的三样——账号、密码、角色。
    ///
    /// 密码最短 6 位，和服务端对齐——页面上先拦一道，服务端拒绝时把原因和代码显示出来。
    /// </summary>
    public sealed class AddStaffDialog : BrandForm
    {
        private readonly ApiClient _api; private readonly Session _session;
        /// <summary>
        /// Stays null unless Create succeeds; it then holds the trimmed username that was sent.
        /// </summary>
        public string ResultUsername { get; private set; }

        private readonly TextBox _user = UiKit.Input(UiKit.Dpi(220));
        private readonly TextBox _pwd = UiKit.Input(UiKit.Dpi(220));
        private readonly ComboBox _role = PageKit.Combo(0, 0, 220);
        private readonly Label _hint = new Label();
        private readonly Button _ok;

        public AddStaffDialog(ApiClient api, Session session)
        {
            _api = api; _session = session;
            Text = "添加员工";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            BackColor = UiKit.Bg; Font = UiKit.FontNormal;
            ClientSize = new Size(UiKit.Dpi(360), UiKit.Dpi(268));

            AddLabel("用户名", 16, 20); _user.Location = new Point(UiKit.Dpi(110), UiKit.Dpi(16)); Controls.Add(_user);
            AddLabel("密码", 16, 58); _pwd.Location = new Point(UiKit.Dpi(110), UiKit.Dpi(54)); _pwd.UseSystemPasswordChar = true; Controls.Add(_pwd);
            AddLabel("角色", 16, 96); _role.Location = new Point(UiKit.Dpi(110), UiKit.Dpi(92));
            foreach (var name in PermissionPoints.BuiltInRoles) _role.Items.Add(name);
            // Preselects the third built-in role, so BuiltInRoles needs at least three entries or
            // this assignment throws.
            _role.SelectedIndex = 2;
            Controls.Add(_role);

            _hint.AutoSize = false; _hint.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(130));
            _hint.Size = new Size(UiKit.Dpi(328), UiKit.Dpi(60));
            _hint.Font = UiKit.F(8.5f); _hint.ForeColor = UiKit.TextSub;
            _hint.Text = "密码至少 6 位。角色决定这个账号能干什么：能点菜收款、能不能改价格、能不能管员工。"
                       + "自定义角色在设置页右边权限矩阵里勾。";
            Controls.Add(_hint);

            _ok = UiKit.PrimaryButton("创建", UiKit.Dpi(110), UiKit.Dpi(38), UiKit.F(11, FontStyle.Bold));
            _ok.Location = new Point(UiKit.Dpi(16), UiKit.Dpi(208));
            _ok.Click += (s, e) => Create();
            Controls.Add(_ok);
            var cancel = UiKit.Button("取消", UiKit.Dpi(96), UiKit.Dpi(38), null);
            cancel.Location = new Point(UiKit.Dpi(140), UiKit.Dpi(208));
            // Clicking cancel ends the modal with Cancel on its own, and setting CancelButton
            // makes Esc do the same.
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            CancelButton = cancel;

            // Deferred to Load so the server call runs when the dialog is shown, not when it is
            // constructed.
            Load += (s, e) => LoadRoles();
        }

        private void AddLabel(string text, int x, int y)
        {
            Controls.Add(new Label { Text = text, AutoSize = false, Location = new Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new Size(UiKit.Dpi(88), UiKit.Dpi(24)), Font = UiKit.F(10), ForeColor = UiKit.TextMain });
        }

        /// <summary>
        /// 角色列表从接口拿——店长在权限页刚建的自定义角色，这里要能选到。
        /// 原先选中的角色若还在列表里就保持选中，否则选第一个。
        /// </summary>
        private void LoadRoles()
        {
            try
            {
                ApiResult r = _api.Get("/api/role/list");
                JArray roles = r.Ok ? r.Data as JArray : null;
                // An error result, non-array data or an empty list returns early, leaving the
                // built-in names and their selection untouched.
                if (roles == null || roles.Count == 0) return;
                // The current pick is read before Clear, because clearing the items drops the
                // selection.
                string keep = _role.SelectedItem == null ? "" : _role.SelectedItem.ToString();
                _role.Items.Clear();
                foreach (JToken t in roles) _role.Items.Add(PageKit.Str(t as JObject, "name"));
                int i = _role.Items.IndexOf(keep);
                // If the old name is not in the new list, or nothing was picked, the first
                // returned role is chosen.
                _role.SelectedIndex = i >= 0 ? i : 0;
            }
            catch (ApiClientException) { /* 拿不到就留下内置角色，建账号时服务端还会再校验一次 */ }
        }

        private void Create()
        {
            // Only the username is trimmed; the password is sent exactly as typed, spaces
            // included.
            string username = _user.Text.Trim();
            string password = _pwd.Text;
            string role = _role.SelectedItem == null ? "" : _role.SelectedItem.ToString();
            if (username.Length == 0) { _hint.ForeColor = UiKit.Danger; _hint.Text = "用户名不能为空。"; return; }
            // Counted in characters: "12345" has length 5 and stops here, while "123456" goes on
            // to the server.
            if (password.Length < 6) { _hint.ForeColor = UiKit.Danger; _hint.Text = "密码至少 6 位——这条和服务端一致，短了接口也会拒。"; return; }
            var body = new JObject { ["username"] = username, ["password"] = password, ["role"] = role };
            try
            {
                ApiResult r = _api.Post("/api/user", body);
                // A refused request shows the server message (or a fallback when it is null) plus
                // the result code in brackets, and keeps the form open for another try.
                if (!r.Ok) { _hint.ForeColor = UiKit.Danger; _hint.Text = "没建成：" + (r.Message ?? "服务端拒绝") + "（" + r.Code + "）"; return; }
            }
            catch (ApiClientException ex) { _hint.ForeColor = UiKit.Danger; _hint.Text = "没建成：" + ex.Message; return; }
            // Reached only when the post returned Ok; setting DialogResult before Close makes the
            // modal call return OK.
            ResultUsername = username;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

}
