/*
 * Static helpers shared by the spec-picking and spec-group-binding screens. They filter dish and
 * spec-group JSON arrays by keyword and category, and build the bind/unbind request body. They
 * also convert between a multi-line bulk text format and an item JArray. ParseItems and
 * ItemsToText are meant to round-trip: ItemsToText writes the price after a space, and
 * SplitNamePrice accepts a space as a separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.App.Forms;

namespace GarnoVik.App {
    // 选规格 / 挂规格组共用的静态工具：
    // JSON 解析、过滤、批量文本格式 <-> JArray。
    internal static class OptionPick {
        // 按关键字（名称/编码）与分类（0=不限）过滤菜品 JSON 列表。
        internal static JArray FilterDishes(JArray all, string keyword, long categoryId) {
            JArray res = new JArray();
            // A null or blank keyword disables name/code matching; a categoryId of 0 or less
            // disables the category filter, so both off returns every dish.
            string kw = (keyword ?? "").Trim();
            if (all != null) {
                foreach (JToken d in all) {
                    if (categoryId > 0L && PageKit.Lng(d["category_id"]) != categoryId) continue;
                    if (kw.Length > 0) {
                        string name = Text(d["name"]);
                        string code = Text(d["code"]);
                        if (name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0 && code.IndexOf(kw, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    }
                    res.Add(d);
                }
            }
            return res;
        }

        // 新建规格组的下一个 sort_no（现有最大 sort_no + 10，没有则 10）。
        internal static int NextSortNo(JArray groups) {
            int max = 0;
            if (groups != null) {
                foreach (JToken g in groups) {
                    // Starts from max 0, so negative values are ignored; e.g. sort_no values 10
                    // and 30 give 40, and a null or empty list gives 10.
                    int s = (int)PageKit.Lng(g == null ? null : g["sort_no"]);
                    if (s > max) max = s;
                }
            }
            return max + 10;
        }

        // 请求体：{ "groupIds":[…], "dishIds":[…], "bind":true|false }。
        internal static JObject BuildBindBody(IList<long> groupIds, IList<long> dishIds, bool bind) {
            JArray gs = new JArray();
            // Ids of 0 or less are dropped; duplicates are kept as given.
            if (groupIds != null) foreach (long g in groupIds) if (g > 0L) gs.Add(g);
            JArray ds = new JArray();
            if (dishIds != null) foreach (long d in dishIds) if (d > 0L) ds.Add(d);
            return new JObject { { "groupIds", gs }, { "dishIds", ds }, { "bind", bind } };
        }

        // 按关键字过滤规格组（组名或组内项名命中即保留）。
        internal static JArray FilterGroups(JArray all, string keyword) {
            JArray res = new JArray();
            string kw = (keyword ?? "").Trim();
            if (all == null) return res;
            foreach (JToken g in all) {
                if (kw.Length == 0) { res.Add(g); continue; }
                // A group-name hit skips the item scan; otherwise the first matching item name
                // keeps the group.
                bool hit = Text(g["name"]).IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0;
                JArray items = g["items"] as JArray;
                if (!hit && items != null) {
                    foreach (JToken it in items) {
                        if (Text(it["name"]).IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) { hit = true; break; }
                    }
                }
                if (hit) res.Add(g);
            }
            return res;
        }

        // 解析批量多行：每行一项；行尾可带逗号、竖线、冒号、空格等分隔的加价；"*名称"设为默认项；
        // 空行、# // 开头的注释行跳过；同一组内重名保留首个。
        internal static JArray ParseItems(string text) {
            JArray arr = new JArray();
            if (string.IsNullOrEmpty(text)) return arr;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF and LF text
            // without producing blank entries.
            string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++) {
                // Leading and trailing list punctuation is stripped before checking for comment
                // lines and the '*' default marker.
                string line = (lines[i] ?? "").Trim().Trim(new char[] { ',', '，', ';', '；', '、' });
                if (line.Length == 0 || line[0] == '#' || line.StartsWith("//", StringComparison.Ordinal)) continue;
                bool isDef = false;
                if (line[0] == '*') { isDef = true; line = line.Substring(1).Trim(); }
                // A line that was only "*" is skipped.
                if (line.Length == 0) continue;
                // 名称/价格拆分
                string name;
                double price;
                SplitNamePrice(line, out name, out price);
                name = name.Trim();
                // The HashSet ignores case, so "Large" followed by "large" keeps only the first
                // line and its default flag.
                if (name.Length == 0 || !seen.Add(name)) continue;
                // Negative prices become 0 and others are rounded to 2 places; e.g. "*Large 3.5"
                // gives name "Large", extraPrice 3.5, isDefault 1.
                arr.Add(new JObject { { "name", name }, { "extraPrice", (price < 0 ? 0 : Math.Round(price, 2)) }, { "isDefault", isDef ? 1 : 0 } });
            }
            return arr;
        }

        // 把规格项转回批量多行文本（默认项前加 *，有加价时以空格分隔写在行尾）。
        internal static string ItemsToText(JArray items) {
            if (items == null || items.Count == 0) return "";
            List<string> lines = new List<string>();
            foreach (JToken it in items) {
                string name = Text(it["name"]).Trim();
                if (name.Length == 0) continue;
                // Reads either snake_case or camelCase keys, so items from the server or from
                // ParseItems both convert.
                double ex = PageKit.Num(Field(it, "extra_price", "extraPrice"));
                // Amounts at or below 0.004 are treated as no surcharge; "0.##" with the invariant
                // culture writes 2.50 as "2.5".
                string line = (Bool(Field(it, "is_default", "isDefault")) ? "*" : "") + name + (ex > 0.004 ? " " + ex.ToString("0.##", CultureInfo.InvariantCulture) : "");
                lines.Add(line);
            }
            return string.Join("\r\n", lines.ToArray());
        }

        // 把一行拆成 名称 + 价格：从行尾往前找分隔符，取第一个其后能解析成数字的那段当价格；否则整行是名称；价格不写则 0。
        private static void SplitNamePrice(string line, out string name, out double price) {
            name = line;
            price = 0;
            char[] seps = new char[] { ',', '，', '=', '＝', '|', '｜', '\t', ':', '：', ';', '；', '、', ' ', '　' };
            // Scanning stops at index 1, so a separator in the first position is never used; the
            // rightmost separator with a numeric tail wins.
            for (int i = line.Length - 1; i > 0; i--) {
                if (Array.IndexOf(seps, line[i]) < 0) continue;
                string head = line.Substring(0, i).Trim();
                string tail = line.Substring(i + 1).Trim();
                double v;
                // The invariant culture means only '.' is accepted as the decimal point. For
                // "Size: L" no tail parses as a number, so the whole line stays the name and the
                // price stays 0.
                if (head.Length > 0 && tail.Length > 0 && double.TryParse(tail, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) {
                    name = head;
                    price = v;
                    return;
                }
            }
        }

        /// <summary>
        /// Prefers the snake_case key and falls back to camelCase when it is missing or JSON null.
        /// </summary>
        private static JToken Field(JToken obj, string snake, string camel) {
            JToken v = obj == null ? null : obj[snake];
            if (v != null && v.Type != JTokenType.Null) return v;
            return obj == null ? null : obj[camel];
        }

        private static bool Bool(JToken t) {
            if (t == null || t.Type == JTokenType.Null) return false;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            // Non-boolean tokens count as true only when their text is "1" or "true" in any case.
            string s = (t + "").Trim();
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static string Text(JToken t) {
            // Missing and JSON-null tokens both become an empty string, so callers can call
            // IndexOf or Trim without null checks.
            return (t != null && t.Type != JTokenType.Null) ? (t + "") : "";
        }
    }
}
