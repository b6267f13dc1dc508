/*
 * Lets the user reorder menu categories, and the dishes inside the selected category, saving every
 * single step to the server at once. The constructor builds the two panels and loads the
 * categories. Selecting a category loads its dishes. Each move reorders the cached JArray, posts
 * the whole id order, then re-renders with the moved row still selected. If a save fails, the
 * affected list is reloaded from the server so the cache matches what was stored. Changed becomes
 * true after any successful save, so the caller knows to refresh.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms
{
    /// <summary>菜谱管理器里的「排序」：左侧分类、右侧菜品，各带上移/下移按钮。</summary>
    public sealed class MenuSortDialog : BrandForm
    {
        private readonly ApiClient _api;
        private readonly ListBox _catList = new ListBox();
        private readonly ListBox _dishList = new ListBox();
        private readonly Label _dishCap = new Label();

        /// <summary>
        /// Cached server rows in display order. The move methods reorder these arrays in place and
        /// post their ids, so they must match the list box items index for index.
        /// </summary>
        private JArray _cats = new JArray();
        private JArray _dishes = new JArray();
        /// <summary>
        /// Category whose dishes are shown; MoveDish reloads it after a failed save.
        /// </summary>
        private long _catId;

        /// <summary>对话框期间是否调整过顺序（是则由菜谱管理器刷新）。</summary>
        public bool Changed { get; private set; }

        public MenuSortDialog(ApiClient api)
        {
            _api = api;
            Text = "分类与菜品顺序";
            Font = UiKit.FontNormal;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(UiKit.Dpi(900), UiKit.Dpi(560));
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            BuildUi();
            // Passing 0 keeps no id, so the first category gets selected, and that selection in
            // turn loads its dishes.
            LoadCategories(0);
        }

        private void BuildUi()
        {
            var title = new Label
            {
                Text = "分类与菜品顺序", Font = UiKit.F(13, FontStyle.Bold), ForeColor = UiKit.TextMain,
                AutoSize = false, Location = new Point(UiKit.Dpi(24), UiKit.Dpi(16)),
                Size = new Size(UiKit.Dpi(400), UiKit.Dpi(26)),
            };
            var hint = new Label
            {
                Text = "这里的上下顺序就是收银台点菜时的显示顺序：左侧管分类的先后，右侧管该分类里菜品的位置，改完点「完成」立即生效。",
                ForeColor = UiKit.TextSub, AutoSize = false,
                Location = new Point(UiKit.Dpi(24), UiKit.Dpi(46)),
                Size = new Size(UiKit.Dpi(852), UiKit.Dpi(40)),
            };
            Controls.Add(title);
            Controls.Add(hint);

            // 左：分类
            var leftPanel = new Panel
            {
                Location = new Point(UiKit.Dpi(24), UiKit.Dpi(94)), Size = new Size(UiKit.Dpi(266), UiKit.Dpi(406)),
                BackColor = UiKit.CardBg,
            };
            leftPanel.Controls.Add(new Label
            {
                Text = "分类", Font = UiKit.F(10, FontStyle.Bold), ForeColor = UiKit.TextMain, AutoSize = false,
                Location = new Point(UiKit.Dpi(14), UiKit.Dpi(12)), Size = new Size(UiKit.Dpi(238), UiKit.Dpi(22)),
            });
            _catList.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(40));
            _catList.Size = new Size(UiKit.Dpi(238), UiKit.Dpi(300));
            UiKit.StyleListBox(_catList);
            _catList.SelectedIndexChanged += (_, __) =>
            {
                // This also fires when RenderCategories sets SelectedIndex, so each category
                // re-render reloads the selected category's dishes from the server, with the first
                // dish selected. The pattern check skips the moment when nothing is selected.
                if (_catList.SelectedItem is CatRow r) { _catId = r.Id; LoadDishes(_catId, 0); }
            };
            var cUp = UiKit.QuickButton("上移", UiKit.Dpi(114), UiKit.Dpi(30), null);
            cUp.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(348));
            cUp.Click += (_, __) => MoveCategory(-1);
            var cDown = UiKit.QuickButton("下移", UiKit.Dpi(114), UiKit.Dpi(30), null);
            cDown.Location = new Point(UiKit.Dpi(138), UiKit.Dpi(348));
            cDown.Click += (_, __) => MoveCategory(+1);
            leftPanel.Controls.Add(_catList);
            leftPanel.Controls.Add(cUp);
            leftPanel.Controls.Add(cDown);
            leftPanel.Controls.Add(new Label
            {
                Text = "选中分类后点上下移，越靠上越前面", ForeColor = UiKit.TextHint, AutoSize = false,
                Location = new Point(UiKit.Dpi(14), UiKit.Dpi(384)), Size = new Size(UiKit.Dpi(238), UiKit.Dpi(18)),
            });
            Controls.Add(leftPanel);

            // 右：菜品
            var rightPanel = new Panel
            {
                Location = new Point(UiKit.Dpi(306), UiKit.Dpi(94)), Size = new Size(UiKit.Dpi(570), UiKit.Dpi(406)),
                BackColor = UiKit.CardBg,
            };
            _dishCap.Text = "菜品";
            _dishCap.Font = UiKit.F(10, FontStyle.Bold);
            _dishCap.ForeColor = UiKit.TextMain;
            _dishCap.AutoSize = false;
            _dishCap.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(12));
            _dishCap.Size = new Size(UiKit.Dpi(542), UiKit.Dpi(22));
            _dishList.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(40));
            _dishList.Size = new Size(UiKit.Dpi(542), UiKit.Dpi(300));
            UiKit.StyleListBox(_dishList);
            var dUp = UiKit.QuickButton("上移", UiKit.Dpi(114), UiKit.Dpi(30), null);
            dUp.Location = new Point(UiKit.Dpi(14), UiKit.Dpi(348));
            dUp.Click += (_, __) => MoveDish(-1);
            var dDown = UiKit.QuickButton("下移", UiKit.Dpi(114), UiKit.Dpi(30), null);
            dDown.Location = new Point(UiKit.Dpi(138), UiKit.Dpi(348));
            dDown.Click += (_, __) => MoveDish(+1);
            rightPanel.Controls.Add(_dishCap);
            rightPanel.Controls.Add(_dishList);
            rightPanel.Controls.Add(dUp);
            rightPanel.Controls.Add(dDown);
            rightPanel.Controls.Add(new Label
            {
                Text = "只在本分类内调整；停用的菜/分类仍参与排序，但前台不显示。", ForeColor = UiKit.TextHint,
                AutoSize = false, Location = new Point(UiKit.Dpi(268), UiKit.Dpi(354)), Size = new Size(UiKit.Dpi(288), UiKit.Dpi(18)),
            });
            Controls.Add(rightPanel);

            var done = UiKit.PrimaryButton("完成", UiKit.Dpi(96), UiKit.Dpi(32), null);
            done.Location = new Point(UiKit.Dpi(780), UiKit.Dpi(518));
            // Nothing is saved here because each move was already posted; the caller only reads
            // Changed.
            done.Click += (_, __) => Close();
            Controls.Add(done);
            AcceptButton = done;
        }

        private void LoadCategories(long keepId)
        {
            try
            {
                var r = _api.Get("/api/menu/categories?includeDisabled=1");
                // On a non-OK reply the old _cats and the list stay as they were. An empty server
                // message falls back to a generic text.
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "分类加载失败", "错误"); return; }
                // A missing or non-array Data becomes an empty list rather than null, so rendering
                // still works.
                _cats = r.Data as JArray ?? new JArray();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return; }
            RenderCategories(keepId);
        }

        private void RenderCategories(long keepId)
        {
            _catList.Items.Clear();
            foreach (JToken c in _cats)
            {
                _catList.Items.Add(new CatRow { Id = (long)c["id"], Text = CatLabel(c) });
            }
            // The selection is restored by id, not by index, so after a move the same category
            // stays selected at its new position. An unknown id falls back to the first row.
            _catList.SelectedIndex = FindIndex(_cats, keepId);
            if (_catList.SelectedIndex < 0 && _catList.Items.Count > 0) _catList.SelectedIndex = 0;
        }

        private void LoadDishes(long catId, long keepId)
        {
            // A non-positive id clears the dish side without calling the server.
            if (catId <= 0) { _dishes = new JArray(); _dishCap.Text = "菜品"; _dishList.Items.Clear(); return; }
            try
            {
                var r = _api.Get("/api/menu/dishes?categoryId=" + catId + "&includeDisabled=1");
                // On failure the previous dishes and caption stay on screen.
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "菜品加载失败", "错误"); return; }
                _dishes = r.Data as JArray ?? new JArray();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return; }
            JToken cat = FindCat(catId);
            // Example: for a category named 凉菜 the caption becomes 菜品（凉菜）; an id not found in
            // _cats leaves just 菜品.
            _dishCap.Text = "菜品" + (cat == null ? "" : "（" + (string)cat["name"] + "）");
            RenderDishes(keepId);
        }

        private void RenderDishes(long keepId)
        {
            _dishList.Items.Clear();
            foreach (JToken d in _dishes)
            {
                _dishList.Items.Add(new DishRow { Id = (long)d["id"], Text = DishLabel(d) });
            }
            _dishList.SelectedIndex = FindIndex(_dishes, keepId);
            if (_dishList.SelectedIndex < 0 && _dishList.Items.Count > 0) _dishList.SelectedIndex = 0;
        }

        private static string CatLabel(JToken c)
        {
            string txt = (string)c["name"] ?? "";
            // A missing dish_count shows as 0. Example: name 凉菜, count 5, disabled true gives 凉菜（5
            // 道·停用）.
            int n = (int)(long)(c["dish_count"] ?? 0);
            // Only a JSON boolean true counts as disabled; a string or number value leaves the row
            // looking enabled.
            bool disabled = c["disabled"] != null && c["disabled"].Type == JTokenType.Boolean && (bool)c["disabled"];
            return txt + "（" + n + " 道" + (disabled ? "·停用" : "") + "）";
        }

        private static string DishLabel(JToken d)
        {
            string nm = (string)d["name"] ?? "";
            double pr = 0;
            // The price may come as a number or a string. Anything unparsable shows as 0.00, and
            // 12.5 shows as ￥12.50.
            double.TryParse((d["price"] ?? "0").ToString(), out pr);
            bool disabled = d["disabled"] != null && d["disabled"].Type == JTokenType.Boolean && (bool)d["disabled"];
            return nm + "    ￥" + pr.ToString("0.00") + (disabled ? "（停用）" : "");
        }

        private JToken FindCat(long id)
        {
            foreach (JToken c in _cats) if ((long)c["id"] == id) return c;
            return null;
        }

        private static int FindIndex(JArray arr, long id)
        {
            // Zero or a negative id means there is no selection to keep, so -1 is returned without
            // scanning.
            if (id <= 0) return -1;
            for (int i = 0; i < arr.Count; i++) if ((long)arr[i]["id"] == id) return i;
            return -1;
        }

        private void MoveCategory(int delta)
        {
            if (!(_catList.SelectedItem is CatRow)) { UiKit.Info(this, "先在左侧选中要调顺序的分类", "分类排序"); return; }
            long keep = ((CatRow)_catList.SelectedItem).Id;
            // The row moves one step. With i = 2 and delta -1, the row at index 2 is removed and
            // reinserted at index 1. A move past either end is ignored without a message.
            int i = FindIndex(_cats, keep), j = i + delta;
            if (i < 0 || j < 0 || j >= _cats.Count) return;
            JToken t = _cats[i]; _cats.RemoveAt(i); _cats.Insert(j, t);
            // The local array is already reordered, so on failure it is reloaded from the server
            // with the same category kept selected; Changed is left as it was.
            if (!Post("/api/menu/categories/sort", _cats)) { LoadCategories(keep); return; }
            Changed = true;
            // Re-selecting the moved category also triggers a fresh load of its dishes through the
            // selection handler.
            RenderCategories(keep);
        }

        private void MoveDish(int delta)
        {
            if (!(_dishList.SelectedItem is DishRow)) { UiKit.Info(this, "先在右侧选中要调位置的菜品", "菜品排序"); return; }
            long keep = ((DishRow)_dishList.SelectedItem).Id;
            int i = FindIndex(_dishes, keep), j = i + delta;
            if (i < 0 || j < 0 || j >= _dishes.Count) return;
            JToken t = _dishes[i]; _dishes.RemoveAt(i); _dishes.Insert(j, t);
            // The reload keeps the moved dish selected and restores the server's order in the
            // cache.
            if (!Post("/api/menu/dishes/sort", _dishes)) { LoadDishes(_catId, keep); return; }
            Changed = true;
            RenderDishes(keep);
        }

        private bool Post(string path, JArray rows)
        {
            var ids = new JArray();
            // Only ids are sent, in the current array order. The server receives the full list,
            // not just the two rows that swapped.
            foreach (JToken r in rows) ids.Add((long)r["id"]);
            try
            {
                var payload = new JObject { ["ids"] = ids };
                var r = _api.Post(path, payload);
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "排序保存失败", "错误"); return false; }
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return false; }
            return true;
        }

        /// <summary>
        /// The ListBox displays each row through ToString, while Id maps the selection back to the
        /// cached JSON.
        /// </summary>
        private sealed class CatRow { public long Id; public string Text; public override string ToString() { return Text; } }
        private sealed class DishRow { public long Id; public string Text; public override string ToString() { return Text; } }
    }
}
