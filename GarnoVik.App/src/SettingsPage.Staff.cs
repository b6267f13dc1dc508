/*
 * Builds the staff and role cards of the settings page and saves the receipt-format and
 * role-permission sections. LoadStaffList and LoadRoles fill the lists from the API and cache the
 * rows in _staffRows and _roles. The list controls must exist before either load runs. Each staff
 * button posts one request through Call and reloads the staff list only when that request
 * succeeds. Role permissions are shown as checkboxes by ShowRolePerms. SaveRoleSection sends the
 * ticked boxes for the selected role, and SaveReceiptFormatSection sends the receipt fields; both
 * return a SettingsSaveSweep.Outcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;
using GarnoVik.Core;
using GarnoVik.Core.App;
using GarnoVik.Core.Print;

namespace GarnoVik.App {
  /// <summary>基础设置页（后台）：员工与角色权限、小票格式等。</summary>
	  public sealed partial class SettingsPage : PageBase {
	    /// <summary>
	    /// Each Codes array has the same length as its Texts array, so index i in one pairs with
	    /// index i in the other.
	    /// </summary>
	    private static readonly string[] ModeCodes = { "dinein", "fastfood", "drink" };
	    private static readonly string[] ModeTexts = { "中餐正餐", "快餐 / 外带", "奶茶 / 咖啡" };
    private static readonly string[] RoundCodes = { "none", "jiao", "yuan" };
    private static readonly string[] RoundTexts = { "不抹零", "抹到角（0.1 元）", "抹到元（1 元）" };
    private static readonly string[] ChannelCodes = { "prod", "test" };
    private static readonly string[] ChannelTexts = { "正式版（门店稳定）", "测试版（最新改动）" };
    /// <summary>
    /// A table choice whose ToString shows "area · name", or just the name when the area is empty;
    /// a null area is stored as empty.
    /// </summary>
    private sealed class QrTableChoice {
      public readonly long Id;
      public readonly string Name;
      private readonly string _area;
      public QrTableChoice(long id, string name, string area) { Id = id; Name = name; _area = area ?? ""; }
      public override string ToString() { return _area.Length > 0 ? _area + " · " + Name : Name; }
    }
    /// <summary>
    /// An id paired with display text; ToString returns only the text.
    /// </summary>
    private sealed class KpPick {
      internal readonly long Id;
      private readonly string _text;
      internal KpPick(long id, string text) { Id = id; _text = text; }
      public override string ToString() { return _text; }
    }
    private static readonly string[] KpTargetCodes = { "kitchen", "bar", "front" };
    private static readonly string[] KpTargetTexts = { "后厨", "吧台", "前台" };
    private static readonly string[] KpCatModeCodes = { "", "item", "none" };
    private static readonly string[] KpCatModeTexts = { "类别一票", "单品一票", "不打印" };
    private static readonly string[] KpDishModeCodes = { "", "item", "category", "none" };
    private static readonly string[] KpDishModeTexts = { "跟分类", "单品打印", "类别打印", "不打印" };
    private static readonly string[] PayCodes = { "lakala", "yeepay", "" };
    private static readonly string[] PayTexts = { "拉卡拉（推荐）", "易宝", "自动（有哪家用哪家）" };
    private static readonly string[] PortCodes = { "port", "winspool", "tcp" };
    private static readonly string[] PortTexts = { "串口 / USB 虚拟串口", "驱动（Windows 打印机）", "网口（IP:9100）" };
    private static readonly string[] ProtoCodes = { "TSPL", "CPCL" };
    private static readonly string[] ProtoTexts = { "TSPL（佳博/汉印桌面机）", "CPCL（移动标签机）" };
	    private static readonly string[] PaperCodes = { "80", "58" };
	    private static readonly string[] PaperTexts = { "80mm（48字）", "58mm（32字）" };
	    /// <summary>
	    /// A static readonly field holding an array refers to the same instance as
	    /// LabelFormat.TextSizeSteps, so a change to an element is seen through both names.
	    /// </summary>
	    private static readonly int[] CupSizeStepsMm = LabelFormat.TextSizeSteps;

    /// <summary>小票格式开关：复选框对应的后端字段键（保存到 /api/settings/receipt）。</summary>
    private static readonly string[] RcFields = { "showShopName", "showNo", "showTime", "showTable", "showType", "showOperator", "showMember", "showItems", "showTotal", "showDiscount", "showRound", "showPayMethod", "showRemark", "showFooter", "showAddress", "showPhone" };
    /// <summary>
    /// RcLabels is index-aligned with RcFields: both hold 16 entries, and label i names field i.
    /// </summary>
    private static readonly string[] RcLabels = { "店铺名", "单号", "时间", "桌号", "类型", "收银员", "会员", "菜品明细", "合计/实收", "优惠", "抹零", "支付方式", "备注", "页脚", "地址", "电话" };
    /// <summary>
    /// Builds one patch from the current receipt controls and posts it in a single request. The
    /// status label shows the time on success or an error on failure. An ApiClientException becomes
    /// a Fail outcome; any other exception propagates to the caller.
    /// </summary>
    private SettingsSaveSweep.Outcome SaveReceiptFormatSection() {
      JObject patch = new JObject();
      // Any width other than "58" is sent as "80". For example, an unset or unexpected value still
      // posts "80".
      patch["width"] = _rcWidth == "58" ? "58" : "80";
      patch["shopName"] = _rcShopName.Text.Trim();
      patch["shopAddress"] = _rcAddress.Text.Trim();
      patch["shopPhone"] = _rcPhone.Text.Trim();
      patch["footerText"] = _rcFooter.Text.Trim();
      foreach (string k in RcFields) {
        CheckBox cb;
        // A field whose checkbox is not in _rcChecks is left out of the patch rather than sent as
        // false.
        if (_rcChecks.TryGetValue(k, out cb)) patch[k] = cb.Checked;
      }
      patch["colName"] = ColOr0(_rcColName);
      patch["colQty"] = ColOr0(_rcColQty);
      patch["colPrice"] = ColOr0(_rcColPrice);
      patch["colAmount"] = ColOr0(_rcColAmount);
      try {
        ApiResult r = _api.Post("/api/settings/receipt", patch);
        // Both branches pass r to Saved, which produces the verdict; they differ only in the label
        // text and colour.
        if (!r.Ok) { _rcStatus.Text = "保存失败"; _rcStatus.ForeColor = UiKit.Danger; return Saved(r); }
        _rcStatus.Text = "已保存　" + DateTime.Now.ToString("HH:mm:ss");
        _rcStatus.ForeColor = UiKit.Success;
        return Saved(r);
      } catch (ApiClientException ex) {
        _rcStatus.Text = ex.Message; _rcStatus.ForeColor = UiKit.Danger;
        return Fail(ex.Message);
      }
    }

    /// <summary>Column width from the input: a positive number is used as
    /// is; empty, non-numeric or non-positive input returns 0 (not set).</summary>
    private static int ColOr0(TextBox input) {
      int n;
      if (!int.TryParse(input.Text.Trim(), out n) || n <= 0) return 0;
      return n;
    }

    /// <summary>
    /// BuildRoleCard looks up PermNames[code] for every entry in PermissionPoints.All, so a
    /// permission code with no entry here throws KeyNotFoundException while the card is built.
    /// </summary>
    private static readonly Dictionary<string, string> PermNames = new Dictionary<string, string> {
      { "POS_OPEN", "开台/转台" }, { "POS_ORDER", "点菜/加菜/退菜" }, { "POS_SETTLE", "结账/退款" },
      { "POS_DISCOUNT", "折扣/改价/抹零" }, { "POS_VOID", "整单作废" }, { "POS_SOLDOUT", "沽清/恢复" },
      { "POS_CALL", "处理呼叫" }, { "POS_SHIFT", "交班/日结" }, { "POS_REPRINT", "补打小票" },
      { "POS_MEMBER_QUERY", "查会员" }, { "POS_MEMBER_RECHARGE", "会员充值" }, { "POS_MEMBER_ADD", "新建会员" },
      { "POS_FLOW_QUERY", "查流水" }, { "BACK_DISH", "菜品档案" }, { "BACK_TABLE", "桌台管理" },
      { "BACK_MEMBER", "会员档案" }, { "BACK_MEMBER_RULES", "会员规则" }, { "BACK_STOCK", "库存/BOM" },
      { "BACK_REPORT", "报表" }, { "BACK_REPORT_EXPORT", "报表导出" }, { "BACK_ROLE", "员工与角色" },
      { "BACK_PRINT", "打印规则" }, { "BACK_KITCHEN", "后厨看板" },
      { "BACK_SETTING_DEVICE", "设备设置" }, { "BACK_SETTING_PAY", "支付设置" }, { "BACK_SETTING_BACKUP", "数据运维" },
      { "BACK_SETTING_MODE", "业态切换" }, { "BACK_SETTING_CHANNEL", "升级通道" }
    };

    /// <summary>
    /// Both cards create the controls that LoadStaffList, LoadRoles and ShowRolePerms use, so this
    /// must run before any of those loads.
    /// </summary>
    private Panel BuildStaffPage() {
      Panel p = NewPage();
      p.Controls.Add(BuildStaffCard());
      p.Controls.Add(BuildRoleCard());
      return p;
    }

    private Panel BuildStaffCard() {
      Panel card = Card(12, 12, 392, 660, "员工管理");
      _staffList = new ListView {
        View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
        Location = new Point(UiKit.Dpi(16), UiKit.Dpi(46)), Size = new Size(UiKit.Dpi(360), UiKit.Dpi(430)),
        BackColor = UiKit.Bg, ForeColor = UiKit.TextMain
      };
      _staffList.Columns.Add("用户名", UiKit.Dpi(104));
      _staffList.Columns.Add("角色", UiKit.Dpi(96));
      _staffList.Columns.Add("状态", UiKit.Dpi(56));
      _staffList.Columns.Add("创建时间", UiKit.Dpi(90));
      card.Controls.Add(_staffList);
      _staffOps = new Panel {
        Location = new Point(UiKit.Dpi(16), UiKit.Dpi(486)), Size = new Size(UiKit.Dpi(360), UiKit.Dpi(120)),
        BackColor = UiKit.CardBg
      };
      Button add = UiKit.PrimaryButton("添加员工", UiKit.Dpi(172), UiKit.Dpi(34));
      add.Location = new Point(0, 4);
      add.Click += delegate { AddStaff(); };
      _staffOps.Controls.Add(add);
      Button stat = UiKit.Button("启用/停用", UiKit.Dpi(172), UiKit.Dpi(34));
      stat.Location = new Point(UiKit.Dpi(188), 4);
      stat.Click += delegate { ToggleStaffStatus(); };
      _staffOps.Controls.Add(stat);
      Button reset = UiKit.Button("重置密码", UiKit.Dpi(172), UiKit.Dpi(34));
      reset.Location = new Point(0, UiKit.Dpi(42));
      reset.Click += delegate { ResetStaffPassword(); };
      _staffOps.Controls.Add(reset);
      Button del = UiKit.DangerOutlineButton("删除", UiKit.Dpi(172), UiKit.Dpi(34));
      del.Location = new Point(UiKit.Dpi(188), UiKit.Dpi(42));
      del.Click += delegate { DeleteStaff(); };
      _staffOps.Controls.Add(del);
      // This combo is refilled with role names by LoadRoles; ChangeStaffRole reads its selected
      // item.
      _rolePick = PageKit.Combo(0, 84, 172);
      _rolePick.Location = new Point(0, UiKit.Dpi(82));
      _rolePick.Width = UiKit.Dpi(172);
      _staffOps.Controls.Add(_rolePick);
      Button chRole = UiKit.Button("改角色", UiKit.Dpi(172), UiKit.Dpi(32));
      chRole.Location = new Point(UiKit.Dpi(188), UiKit.Dpi(83));
      chRole.Click += delegate { ChangeStaffRole(); };
      _staffOps.Controls.Add(chRole);
      card.Controls.Add(_staffOps);
      // Without BACK_ROLE the whole operations panel is disabled: all four buttons, the role combo
      // and the change-role button.
      if (!_session.HasPermission("BACK_ROLE")) _staffOps.Enabled = false;
      return card;
    }

    private Panel BuildRoleCard() {
      Panel card = Card(416, 12, 324, 660, "角色与权限");
      _roleList = new ListView {
        View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
        Location = new Point(UiKit.Dpi(16), UiKit.Dpi(46)), Size = new Size(UiKit.Dpi(120), UiKit.Dpi(470)),
        BackColor = UiKit.Bg, ForeColor = UiKit.TextMain
      };
      _roleList.Columns.Add("角色", UiKit.Dpi(112));
      // Changing the selected role redraws the permission checkboxes from _roles.
      _roleList.SelectedIndexChanged += delegate { ShowRolePerms(); };
      card.Controls.Add(_roleList);
      _permPanel = new Panel {
        Location = new Point(UiKit.Dpi(150), UiKit.Dpi(46)), Size = new Size(UiKit.Dpi(158), UiKit.Dpi(520)),
        BackColor = UiKit.CardBg, AutoScroll = true
      };
      // Adds one checkbox per permission point, in PermissionPoints.All order, spaced 24 scaled
      // pixels apart: index 3 sits at y = 4 + 3 × Dpi(24). The Tag holds the code that
      // ShowRolePerms and SaveRoleSection read.
      for (int i = 0; i < PermissionPoints.All.Count; i++) {
        string code = PermissionPoints.All[i];
        CheckBox cb = new CheckBox {
          Text = PermNames[code], AutoSize = false, Width = UiKit.Dpi(150), Height = UiKit.Dpi(22),
          Location = new Point(4, 4 + i * UiKit.Dpi(24)), Font = UiKit.F(9.0f)
        };
        UiKit.StyleCheck(cb);
        cb.Tag = code;
        _permPanel.Controls.Add(cb);
        _permChecks.Add(cb);
      }
      card.Controls.Add(_permPanel);
      Button addRole = UiKit.Button("新增角色", UiKit.Dpi(104), UiKit.Dpi(34));
      addRole.Location = new Point(UiKit.Dpi(150), UiKit.Dpi(578));
      addRole.Click += delegate { AddRole(); };
      card.Controls.Add(addRole);
      // Without BACK_ROLE, roles can be viewed but not added.
      if (!_session.HasPermission("BACK_ROLE")) addRole.Enabled = false;
      return card;
    }

    /// <summary>
    /// Staff first, then roles; LoadRoles also fills the role combo used by the staff panel.
    /// </summary>
    private void LoadStaff() {
      LoadStaffList();
      LoadRoles();
    }
    private void LoadStaffList() {
      _staffList.Items.Clear();
      // The cached rows are reset before the permission check, so SelectedStaff never matches rows
      // from an earlier load.
      _staffRows = new JArray();
      // Without BACK_ROLE the staff list stays empty and no request is made.
      if (!_session.HasPermission("BACK_ROLE")) return;
      JArray arr;
      try {
        ApiResult r = _api.Get("/api/user/list");
        // A rejected response or a payload that is not an array yields an empty list. An
        // ApiClientException leaves the list cleared.
        arr = r.Ok ? r.Data as JArray ?? new JArray() : new JArray();
      } catch (ApiClientException) { return; }
      _staffRows = arr;
      foreach (JToken t in arr) {
        JObject o = t as JObject;
        if (o == null) continue;
        // Only status 1 counts as enabled; any other value, or a missing one, is shown as
        // disabled.
        string status = PageKit.Int(o["status"]) == 1 ? "启用" : "停用";
        ListViewItem item = new ListViewItem(PageKit.Str(o, "username"));
        item.SubItems.Add(PageKit.Str(o, "role"));
        item.SubItems.Add(status);
        item.SubItems.Add(ShortTime(PageKit.Str(o, "createTime")));
        // Disabled accounts are drawn in the secondary text colour.
        if (status != "启用") item.ForeColor = UiKit.TextSub;
        _staffList.Items.Add(item);
      }
    }
    private void LoadRoles() {
      _roleList.Items.Clear();
      try {
        ApiResult r = _api.Get("/api/role/list");
        // If the request is rejected or throws, the built-in role names are used. An accepted
        // response whose data is not an array gives no roles at all.
        _roles = r.Ok ? r.Data as JArray ?? new JArray() : BuildFallbackRoles();
      } catch (ApiClientException) {
        _roles = BuildFallbackRoles();
      }
      _rolePick.Items.Clear();
      foreach (JToken t in _roles) {
        JObject o = t as JObject;
        if (o == null) continue;
        string name = PageKit.Str(o, "name");
        ListViewItem item = new ListViewItem(name);
        item.SubItems.Add(PageKit.Flag(o, "builtIn") ? "内置" : "自定义");
        _roleList.Items.Add(item);
        // The combo receives the same names in the same order as the role list.
        _rolePick.Items.Add(name);
      }
      if (_rolePick.Items.Count > 0) _rolePick.SelectedIndex = 0;
      if (_roleList.Items.Count > 0) _roleList.Items[0].Selected = true;
      // Called directly so the checkboxes refresh even when the list is empty and no selection
      // event fires.
      ShowRolePerms();
    }
    /// <summary>
    /// Fallback roles are marked built-in and carry empty perms, so ShowRolePerms shows every box
    /// unticked and read-only.
    /// </summary>
    private static JArray BuildFallbackRoles() {
      JArray arr = new JArray();
      foreach (string name in PermissionPoints.BuiltInRoles) {
        JObject o = new JObject();
        o["name"] = name;
        o["builtIn"] = true;
        o["perms"] = new JArray();
        arr.Add(o);
      }
      return arr;
    }
    private void ShowRolePerms() {
      // The role list index is used directly as an index into _roles; -1 means nothing is
      // selected.
      int idx = _roleList.SelectedIndices.Count > 0 ? _roleList.SelectedIndices[0] : -1;
      // Boxes are editable only when a role is selected, the session has BACK_ROLE, and the role
      // is not built-in.
      bool editable = idx >= 0 && idx < _roles.Count && _session.HasPermission("BACK_ROLE")
                      && !PageKit.Flag(_roles[idx] as JObject, "builtIn");
      HashSet<string> perms = new HashSet<string>();
      if (idx >= 0 && idx < _roles.Count) {
        // A role without a "perms" array, or an entry that is not an object, leaves the set empty
        // and all boxes unticked.
        JArray p = (_roles[idx] as JObject) == null ? null : (_roles[idx] as JObject)["perms"] as JArray;
        if (p != null) foreach (JToken t in p) perms.Add((string)t);
      }
      foreach (CheckBox cb in _permChecks) {
        cb.Checked = perms.Contains((string)cb.Tag);
        cb.Enabled = editable;
      }
      _status.Text = editable ? "自定义角色：勾完点左上角「保存设置」" : "内置角色权限只读：要定制请点「新增角色」";
    }

    private void AddStaff() {
      // The dialog is disposed before the list reloads. Any result other than OK returns without
      // reloading.
      using (AddStaffDialog dlg = new AddStaffDialog(_api, _session)) {
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
      }
      LoadStaffList();
      _status.Text = "已添加员工　" + DateTime.Now.ToString("HH:mm:ss");
    }
    private void ToggleStaffStatus() {
      JObject o = SelectedStaff();
      if (o == null) return;
      // Flips the status: 1 becomes 0, and any other value becomes 1.
      int target = PageKit.Int(o["status"]) == 1 ? 0 : 1;
      JObject body = new JObject();
      body["username"] = PageKit.Str(o, "username");
      body["status"] = target;
      if (Call("/api/user/status", body)) LoadStaffList();
    }
    private void ChangeStaffRole() {
      JObject o = SelectedStaff();
      if (o == null) return;
      // No combo selection gives an empty role, which is reported to the user instead of being
      // posted.
      string role = _rolePick.SelectedItem == null ? "" : _rolePick.SelectedItem.ToString();
      if (role.Length == 0) { UiKit.Info(this, "先在右边下拉里选目标角色。", "提示"); return; }
      JObject body = new JObject();
      body["username"] = PageKit.Str(o, "username");
      body["role"] = role;
      if (Call("/api/user/update", body)) LoadStaffList();
    }
    private void ResetStaffPassword() {
      JObject o = SelectedStaff();
      if (o == null) return;
      string username = PageKit.Str(o, "username");
      string pass = MainForm.PromptText("重置密码", "给「" + username + "」输入新密码（至少 6 位）", "", true);
      // A null or empty reply from the prompt cancels the reset. No list reload follows, because
      // the password is not shown.
      if (string.IsNullOrEmpty(pass)) return;
      JObject body = new JObject();
      body["username"] = username;
      body["newPassword"] = pass;
      Call("/api/user/reset-password", body);
    }
    private void DeleteStaff() {
      JObject o = SelectedStaff();
      if (o == null) return;
      string username = PageKit.Str(o, "username");
      // The account is deleted only after the user confirms.
      if (!UiKit.Confirm(this, "删除账号「" + username + "」？删完登录不回来，只能重新添加。", "删除员工")) return;
      JObject body = new JObject();
      body["username"] = username;
      if (Call("/api/user/delete", body)) LoadStaffList();
    }
    /// <summary>
    /// Finds the cached row for the selected username and returns the first match. If no cached row
    /// matches, it rebuilds a minimal row from the list cells: role from column 1, and status 1
    /// only when column 2 reads "启用".
    /// </summary>
    private JObject SelectedStaff() {
      if (_staffList.SelectedIndices.Count == 0) { UiKit.Info(this, "先在列表里选一名员工。", "提示"); return null; }
      int idx = _staffList.SelectedIndices[0];
      string username = _staffList.Items[idx].Text;
      foreach (JToken t in _staffRows) {
        JObject o = t as JObject;
        if (o != null && PageKit.Str(o, "username") == username) return o;
      }
      JObject fallback = new JObject();
      fallback["username"] = username;
      fallback["role"] = _staffList.Items[idx].SubItems[1].Text;
      fallback["status"] = _staffList.Items[idx].SubItems[2].Text == "启用" ? 1 : 0;
      return fallback;
    }
    /// <summary>
    /// A new role starts with the single permission POS_FLOW_QUERY. LoadRoles then reselects the
    /// first role, not the new one.
    /// </summary>
    private void AddRole() {
      string name = MainForm.PromptText("新增角色", "角色名（比如「店长」「夜班」）", "", false);
      if (string.IsNullOrEmpty(name)) return;
      JObject body = new JObject();
      body["name"] = name.Trim();
      JArray perms = new JArray();
      perms.Add("POS_FLOW_QUERY");
      body["perms"] = perms;
      if (Call("/api/role", body)) LoadRoles();
    }
    /// <summary>
    /// Sends the ticked checkboxes, not the cached perms, so unsaved ticks are what gets saved. A
    /// null _roleList or no selection is treated as nothing to save.
    /// </summary>
    private SettingsSaveSweep.Outcome SaveRoleSection() {
      int idx = _roleList != null && _roleList.SelectedIndices.Count > 0 ? _roleList.SelectedIndices[0] : -1;
      if (idx < 0 || idx >= _roles.Count) return Skip("没选角色");
      JObject o = _roles[idx] as JObject;
      if (o != null && PageKit.Flag(o, "builtIn")) return Skip("内置角色的权限不能改，要定制请点「新增角色」");
      JArray perms = new JArray();
      foreach (CheckBox cb in _permChecks) if (cb.Checked) perms.Add((string)cb.Tag);
      // An empty permission set fails before any request is made.
      if (perms.Count == 0) return Fail("角色「" + PageKit.Str(o, "name") + "」至少勾一个权限点（全没勾登录了也什么都干不了）");
      JObject body = new JObject();
      body["name"] = PageKit.Str(o, "name");
      body["perms"] = perms;
      try { return Saved(_api.Post("/api/role/update", body)); }
      catch (ApiClientException ex) { return Fail(ex.Message); }
    }

    /// <summary>
    /// Check decides whether r counts as success. On success the status line gets a timestamp and
    /// true is returned. An ApiClientException shows an error dialog and returns false. Callers
    /// reload only on true.
    /// </summary>
    private bool Call(string path, JObject body) {
      try {
        ApiResult r = _api.Post(path, body);
        if (!Check(r)) return false;
        _status.Text = "已完成　" + DateTime.Now.ToString("HH:mm:ss");
        return true;
      } catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return false; }
    }

    /// <summary>2026-07-18T09:12:00.000 → 07-18 09:12。</summary>
    private static string ShortTime(string raw) {
      // Null becomes empty. A string shorter than 16 characters is returned unchanged, so
      // Substring never runs out of range.
      if (string.IsNullOrEmpty(raw) || raw.Length < 16) return raw == null ? "" : raw;
      // Takes characters 5–9 and 11–15 of the timestamp and joins them with a space.
      return raw.Substring(5, 5) + " " + raw.Substring(11, 5);
    }
  }
}
