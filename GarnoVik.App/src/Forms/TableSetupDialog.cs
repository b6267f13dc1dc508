/*
 * Manages dining areas and their tables on the server in one modal window: a list of areas on the
 * left and a grid of tables on the right, filtered by the selected area. LoadData fills _areas and
 * _tables from two GET requests, then redraws both views and keeps the selected area. Every
 * successful write goes through MarkChanged, which sets Changed and reloads everything from the
 * server. Tables are created and edited through TableEditDialog and TableBatchDialog. Area add and
 * rename use Post, while reordering and deleting call the API directly. Failures show an error
 * message.
 */
namespace GarnoVik.App.Forms;

using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

/// <summary>桌台与区域：先建区域（大厅 / 包间 / 露台 / 外带…），再建桌台；区域可上下调整顺序。</summary>
public sealed class TableSetupDialog : BrandForm
{
    private readonly ApiClient _api;
    /// <summary>
    /// Set after any successful write, so whoever opened the dialog can tell whether anything was
    /// saved.
    /// </summary>
    public bool Changed { get; private set; }

    private readonly ListBox _areaList = new();
    private readonly Label _count = new();
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Raw server arrays. Rendering reads fields straight from these tokens, and the grid rows keep
    /// the token in Tag.
    /// </summary>
    private JArray _areas = new();
    private JArray _tables = new();

    public TableSetupDialog(ApiClient api)
    {
        _api = api;
        Text = "桌台与区域";
        Font = UiKit.FontNormal;
        // Positions and sizes are scaled by hand through UiKit.Dpi, not by WinForms auto-scaling.
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(UiKit.Dpi(940), UiKit.Dpi(600));
        BackColor = UiKit.Bg;
        Icon = BrandLogo.AppIcon();

        BuildHead();
        BuildAreaCard();
        BuildTableCard();
        BuildFoot();
        // LoadData runs last because it renders into the list and grid built above.
        LoadData();
    }

    // ---------- 顶部说明 ----------

    private void BuildHead()
    {
        var title = new Label
        {
            Text = "桌台与区域", Font = UiKit.F(13f, FontStyle.Bold), ForeColor = UiKit.TextMain, AutoSize = false,
            Location = new Point(UiKit.Dpi(24), UiKit.Dpi(16)), Size = new Size(UiKit.Dpi(300), UiKit.Dpi(26)),
        };
        var sub = new Label
        {
            ForeColor = UiKit.TextSub, AutoSize = false, Location = new Point(UiKit.Dpi(24), UiKit.Dpi(46)), Size = new Size(UiKit.Dpi(890), UiKit.Dpi(40)),
            Text = "每家店的桌台都不一样：先按自己的区域建（大厅 / 包间 / 露台 / 外带…），再往里加桌台；桌号多的用「批量生成」（如 A 字头 01 起 10 张），每桌座位数也能单独定。",
        };
        Controls.Add(title);
        Controls.Add(sub);
    }

    // ---------- 区域卡 ----------

    private void BuildAreaCard()
    {
        var card = new Panel
        {
            Location = new Point(UiKit.Dpi(24), UiKit.Dpi(94)), Size = new Size(UiKit.Dpi(250), UiKit.Dpi(440)), BackColor = UiKit.CardBg,
        };

        var label = new Label
        {
            Text = "区域", Font = UiKit.F(10f, FontStyle.Bold), ForeColor = UiKit.TextMain, AutoSize = false,
            Location = new Point(UiKit.Dpi(14), UiKit.Dpi(12)), Size = new Size(UiKit.Dpi(120), UiKit.Dpi(22)),
        };

        _areaList.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(40));
        _areaList.Size = new Size(UiKit.Dpi(222), UiKit.Dpi(296));
        UiKit.StyleListBox(_areaList);
        // Switching area re-filters the grid. The handler also fires when RenderAreas sets the
        // selected index.
        _areaList.SelectedIndexChanged += (_, _) => RenderTables();

        var addButton = UiKit.QuickButton("新增", UiKit.Dpi(66), UiKit.Dpi(30));
        addButton.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(344));
        addButton.Click += (_, _) => AddArea();
        var renameButton = UiKit.QuickButton("改名", UiKit.Dpi(66), UiKit.Dpi(30));
        renameButton.Location = new Point(UiKit.Dpi(92), UiKit.Dpi(344));
        renameButton.Click += (_, _) => RenameArea();
        var delButton = UiKit.QuickButton("删除", UiKit.Dpi(66), UiKit.Dpi(30));
        delButton.Location = new Point(UiKit.Dpi(170), UiKit.Dpi(344));
        delButton.Click += (_, _) => DeleteArea();
        var upButton = UiKit.QuickButton("上移", UiKit.Dpi(106), UiKit.Dpi(30));
        upButton.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(378));
        upButton.Click += (_, _) => MoveArea(-1);
        var downButton = UiKit.QuickButton("下移", UiKit.Dpi(106), UiKit.Dpi(30));
        downButton.Location = new Point(UiKit.Dpi(128), UiKit.Dpi(378));
        downButton.Click += (_, _) => MoveArea(1);

        var tip = new Label
        {
            Text = "选中区域后可上下调顺序，右侧只看该区", ForeColor = UiKit.TextHint, AutoSize = false,
            Location = new Point(UiKit.Dpi(14), UiKit.Dpi(414)), Size = new Size(UiKit.Dpi(222), UiKit.Dpi(18)),
        };

        card.Controls.Add(label);
        card.Controls.Add(_areaList);
        card.Controls.Add(addButton);
        card.Controls.Add(renameButton);
        card.Controls.Add(delButton);
        card.Controls.Add(upButton);
        card.Controls.Add(downButton);
        card.Controls.Add(tip);
        Controls.Add(card);
    }

    // ---------- 桌台卡 ----------

    private void BuildTableCard()
    {
        var card = new Panel
        {
            Location = new Point(UiKit.Dpi(286), UiKit.Dpi(94)), Size = new Size(UiKit.Dpi(630), UiKit.Dpi(440)), BackColor = UiKit.CardBg,
        };

        var label = new Label
        {
            Text = "桌台", Font = UiKit.F(10f, FontStyle.Bold), ForeColor = UiKit.TextMain, AutoSize = false,
            Location = new Point(UiKit.Dpi(14), UiKit.Dpi(12)), Size = new Size(UiKit.Dpi(52), UiKit.Dpi(22)),
        };
        _count.AutoSize = false;
        _count.ForeColor = UiKit.TextSub;
        _count.Location = new Point(UiKit.Dpi(72), UiKit.Dpi(13));
        _count.Size = new Size(UiKit.Dpi(240), UiKit.Dpi(20));

        var addButton = UiKit.PrimaryButton("加一张桌", UiKit.Dpi(88), UiKit.Dpi(30));
        addButton.Location = new Point(UiKit.Dpi(330), UiKit.Dpi(10));
        addButton.Click += (_, _) => AddTable();
        var batchButton = UiKit.QuickButton("批量生成", UiKit.Dpi(84), UiKit.Dpi(30));
        batchButton.Location = new Point(UiKit.Dpi(426), UiKit.Dpi(10));
        batchButton.Click += (_, _) => BatchAdd();
        var delButton = UiKit.DangerOutlineButton("删除选中", UiKit.Dpi(88), UiKit.Dpi(30));
        delButton.Location = new Point(UiKit.Dpi(518), UiKit.Dpi(10));
        delButton.Click += (_, _) => DeleteTable();

        _grid.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(48));
        _grid.Size = new Size(UiKit.Dpi(602), UiKit.Dpi(376));
        UiKit.StyleGrid(_grid, true);
        _grid.Columns.Add(Col("name", "桌台名", 30));
        _grid.Columns.Add(Col("seats", "座位", 18));
        _grid.Columns.Add(Col("area", "区域", 28));
        _grid.Columns.Add(Col("status", "状态", 24));
        // Header cells report RowIndex -1, so double-clicking a header does nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditTableAt(e.RowIndex); };

        card.Controls.Add(label);
        card.Controls.Add(_count);
        card.Controls.Add(addButton);
        card.Controls.Add(batchButton);
        card.Controls.Add(delButton);
        card.Controls.Add(_grid);
        Controls.Add(card);
    }

    /// <summary>
    /// FillWeight gives each column its relative share of width when columns fill the grid. The
    /// four weights used here add up to 100.
    /// </summary>
    private static DataGridViewTextBoxColumn Col(string name, string head, int weight) =>
        new()
        {
            Name = name, HeaderText = head, FillWeight = weight, SortMode = DataGridViewColumnSortMode.NotSortable,
        };

    // ---------- 底部 ----------

    private void BuildFoot()
    {
        var doneButton = UiKit.PrimaryButton("完成", UiKit.Dpi(96), UiKit.Dpi(32));
        doneButton.Location = new Point(UiKit.Dpi(820), UiKit.Dpi(548));
        // Each action has already saved its own change, so Done only closes the window. The caller
        // reads Changed.
        doneButton.Click += (_, _) => Close();
        Controls.Add(doneButton);
        AcceptButton = doneButton;
    }

    // ---------- 数据加载与刷新 ----------

    private void LoadData()
    {
        // The selected area is captured before the reload so the rebuilt list can select it again.
        var keepAreaId = SelectedAreaId();
        try
        {
            var areasResult = _api.Get("/api/table/areas?all=1");
            if (!areasResult.Ok)
            {
                UiKit.Error(this, areasResult.Message.Length > 0 ? areasResult.Message : "区域加载失败", "错误");
                return;
            }
            // Data that is not an array becomes an empty array, so the rendering loops still run.
            _areas = areasResult.Data as JArray ?? new JArray();

            var tablesResult = _api.Get("/api/table/list?includeDisabled=1");
            if (!tablesResult.Ok)
            {
                UiKit.Error(this, tablesResult.Message.Length > 0 ? tablesResult.Message : "桌台加载失败", "错误");
                return;
            }
            _tables = tablesResult.Data as JArray ?? new JArray();
        }
        catch (ApiClientException ex)
        {
            UiKit.Error(this, ex.Message, "错误");
            return;
        }

        RenderAreas(keepAreaId);
        RenderTables();
    }

    /// <summary>区域列表重绘，优先保持选中项。</summary>
    private void RenderAreas(long keepId)
    {
        _areaList.Items.Clear();
        _areaList.Items.Add(new AreaRow { Id = 0, Name = "全部区域" });
        foreach (var item in _areas)
        {
            var id = (long)item["id"]!;
            var inCount = 0;
            foreach (var t in _tables)
            {
                // A table without area_id counts as 0, which matches no real area id. Such tables
                // appear only under the all-areas entry.
                var areaId = t["area_id"] == null ? 0L : (long)t["area_id"]!;
                if (areaId == id) inCount++;
            }
            // disabled counts only when it is a real JSON boolean. Any other type is treated as
            // enabled.
            var disabled = item["disabled"] != null && item["disabled"]!.Type == JTokenType.Boolean && (bool)item["disabled"]!;
            _areaList.Items.Add(new AreaRow { Id = id, Name = (string)item["name"]! + "（" + inCount + " 桌" + (disabled ? "·停用" : "") + "）" });
        }

        var selected = 0;
        for (var i = 0; i < _areaList.Items.Count; i++)
        {
            if (((AreaRow)_areaList.Items[i]).Id == keepId) selected = i;
        }
        _areaList.SelectedIndex = selected;
    }

    /// <summary>
    /// An area id of 0 shows every table. The count label shows the filtered count for a specific
    /// area, or the full _tables count for all areas.
    /// </summary>
    private void RenderTables()
    {
        var areaId = SelectedAreaId();
        _grid.Rows.Clear();
        var shown = 0;
        foreach (var t in _tables)
        {
            var areaOf = t["area_id"] == null ? 0L : (long)t["area_id"]!;
            if (areaId > 0 && areaOf != areaId) continue;
            var areaName = (string?)t["area_name"];
            var disabled = t["disabled"] != null && t["disabled"]!.Type == JTokenType.Boolean && (bool)t["disabled"]!;
            // The seats cast throws if "seats" is missing. Rows with no area name show "未分区", and
            // disabled rows show "停用" instead of the server status text.
            var rowIndex = _grid.Rows.Add((string?)t["name"] ?? "", ((int)t["seats"]!) + " 位", string.IsNullOrEmpty(areaName) ? "未分区" : areaName!, disabled ? "停用" : ((string?)t["statusText"] ?? "空闲"));
            // Edit and delete read the source token from Tag, including its id.
            _grid.Rows[rowIndex].Tag = t;
            if (disabled) _grid.Rows[rowIndex].DefaultCellStyle.ForeColor = UiKit.TextHint;
            shown++;
        }
        _count.Text = areaId > 0 ? "本区 " + shown + " 张" : "共 " + _tables.Count + " 张";
    }

    /// <summary>
    /// Returns 0 both when nothing is selected and when the all-areas row is selected. Callers
    /// treat 0 as "no specific area".
    /// </summary>
    private long SelectedAreaId() => _areaList.SelectedItem is AreaRow row ? row.Id : 0;

    /// <summary>
    /// Linear search by id; returns null when no area matches.
    /// </summary>
    private JToken? AreaToken(long id)
    {
        foreach (var item in _areas)
        {
            if ((long)item["id"]! == id) return item;
        }
        return null;
    }

    /// <summary>
    /// Uses the grid's current (focused) row.
    /// </summary>
    private JToken? SelectedTable() => _grid.CurrentRow?.Tag as JToken;

    /// <summary>
    /// The server state is reloaded after every write instead of patching the local arrays, so
    /// counts and status text stay as the server reports them.
    /// </summary>
    private void MarkChanged()
    {
        Changed = true;
        LoadData();
    }

    // ---------- 区域操作 ----------

    private void AddArea()
    {
        var name = NamePromptDialog.Ask(this, "新增区域", "区域名称（如 大厅 / 包间 / 露台 / 外带 / 二楼）", "");
        if (name == null) return;
        // The new area is placed after the existing ones by spacing sort numbers by ten. With
        // three areas loaded, sortNo is 30.
        var body = new JObject { ["name"] = name, ["sortNo"] = _areas.Count * 10 };
        Post("/api/table/area", body, "区域已新增");
    }

    private void RenameArea()
    {
        var id = SelectedAreaId();
        if (id <= 0)
        {
            UiKit.Info(this, "先在左侧选中要改名的区域", "提示");
            return;
        }
        var current = AreaToken(id);
        var currentName = (string?)current?["name"] ?? "";
        var name = NamePromptDialog.Ask(this, "区域改名", "新的区域名称", currentName);
        // Cancelling, or keeping the same name, sends nothing.
        if (name == null || name == currentName) return;
        // The rename posts to the same path as AddArea but adds the id. It carries the area's
        // current sort_no and disabled values along with the new name.
        var sortNo = current == null ? 0 : (int)(long)current["sort_no"]!;
        var disabled = current != null && current["disabled"] != null && current["disabled"]!.Type == JTokenType.Boolean && (bool)current["disabled"]!;
        var body = new JObject { ["id"] = id, ["name"] = name, ["sortNo"] = sortNo, ["disabled"] = disabled };
        Post("/api/table/area", body, "区域已改名");
    }

    /// <summary>
    /// delta is -1 for up and +1 for down. The position is looked up in _areas, not the list box,
    /// whose indexes are shifted by one because of the all-areas row.
    /// </summary>
    private void MoveArea(int delta)
    {
        if (_areaList.SelectedItem is not AreaRow selected || selected.Id == 0)
        {
            UiKit.Info(this, "先在左侧选中要调顺序的区域（「全部区域」不参与排序）", "区域排序");
            return;
        }
        var index = -1;
        for (var i = 0; i < _areas.Count; i++)
        {
            if ((long)_areas[i]["id"]! == selected.Id)
            {
                index = i;
                break;
            }
        }
        var target = index + delta;
        // Moves past either end return silently. For example, moving the first area up gives
        // target -1.
        if (index < 0 || target < 0 || target >= _areas.Count) return;

        // 本地先调换顺序，保存失败时重新加载。
        var token = _areas[index];
        // Moving C up in [A, B, C] uses index 2 and target 1, giving [A, C, B].
        _areas.RemoveAt(index);
        _areas.Insert(target, token);
        // The full id order is sent, not just the two swapped areas.
        var ids = new JArray();
        foreach (var item in _areas)
        {
            ids.Add((long)item["id"]!);
        }

        try
        {
            var body = new JObject { ["ids"] = ids };
            var result = _api.Post("/api/table/areas/sort", body);
            if (!result.Ok)
            {
                UiKit.Error(this, result.Message.Length > 0 ? result.Message : "排序保存失败", "错误");
                // Reloading drops the local swap and restores the server's order.
                LoadData();
                return;
            }
        }
        catch (ApiClientException ex)
        {
            UiKit.Error(this, ex.Message, "错误");
            LoadData();
            return;
        }
        MarkChanged();
        // Redraws the list with the moved area still selected.
        RenderAreas(selected.Id);
    }

    private void DeleteArea()
    {
        var id = SelectedAreaId();
        if (id <= 0)
        {
            UiKit.Info(this, "先在左侧选中要删除的区域", "提示");
            return;
        }
        var current = AreaToken(id);
        var currentName = (string?)current?["name"] ?? "";
        // The server refuses the delete while the area still has tables, and its message is shown
        // through the error path below.
        if (!UiKit.Confirm(this, "删除区域「" + currentName + "」？区域下还有桌台时会拒绝删除。", "删除区域"))
            return;
        try
        {
            var result = _api.Delete("/api/table/area/" + id);
            if (!result.Ok)
            {
                UiKit.Error(this, result.Message.Length > 0 ? result.Message : "删除失败", "错误");
                return;
            }
        }
        catch (ApiClientException ex)
        {
            UiKit.Error(this, ex.Message, "错误");
            return;
        }
        // The deleted id is gone after the reload, so the selection falls back to all areas.
        MarkChanged();
    }

    // ---------- 桌台操作 ----------

    private void AddTable()
    {
        // Passes the selected area id, which is 0 for all areas. Only an OK result triggers a
        // reload.
        var dialog = new TableEditDialog(_api, _areas, null, SelectedAreaId());
        if (dialog.ShowDialog(this) == DialogResult.OK)
            MarkChanged();
    }

    private void EditTableAt(int rowIndex)
    {
        var row = _grid.Rows[rowIndex].Tag as JToken;
        if (row == null) return;
        var dialog = new TableEditDialog(_api, _areas, row, SelectedAreaId());
        if (dialog.ShowDialog(this) == DialogResult.OK)
            MarkChanged();
    }

    private void BatchAdd()
    {
        var dialog = new TableBatchDialog(_api, _areas, SelectedAreaId());
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        MarkChanged();
        // A count message appears only when at least one table was created.
        if (dialog.CreatedCount > 0)
            UiKit.Info(this, "已生成 " + dialog.CreatedCount + " 张桌台", "批量生成");
    }

    private void DeleteTable()
    {
        var current = SelectedTable();
        if (current == null)
        {
            UiKit.Info(this, "先在右侧选中要删除的桌台", "提示");
            return;
        }
        var currentName = (string?)current["name"] ?? "";
        if (!UiKit.Confirm(this, "删除桌台「" + currentName + "」？正在使用（有未结单）的桌台会被拒绝。", "删除桌台"))
            return;
        try
        {
            // The id is taken from the row's token. The cast throws if "id" is missing.
            var result = _api.Delete("/api/table/" + ((long)current["id"]!));
            if (!result.Ok)
            {
                UiKit.Error(this, result.Message.Length > 0 ? result.Message : "删除失败", "错误");
                return;
            }
        }
        catch (ApiClientException ex)
        {
            UiKit.Error(this, ex.Message, "错误");
            return;
        }
        MarkChanged();
    }

    // ---------- 写请求（区域用顶层 POST） ----------

    private void Post(string path, JObject body, string okText)
    {
        try
        {
            var result = _api.Post(path, body);
            if (!result.Ok)
            {
                UiKit.Error(this, result.Message.Length > 0 ? result.Message : "保存失败", "错误");
                return;
            }
        }
        catch (ApiClientException ex)
        {
            UiKit.Error(this, ex.Message, "错误");
            return;
        }
        MarkChanged();
    }

    // ---------- 区域列表项 ----------

    internal sealed class AreaRow
    {
        public long Id;
        public string Name = "";

        public override string ToString() => Name;
    }
}
