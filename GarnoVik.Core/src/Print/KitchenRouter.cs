/*
 * Turns a JSON array of kitchen-printer settings into KitchenPrinter objects and decides which
 * order lines each printer receives. Parse reads leniently, dropping entries without an ip or
 * without any category or item rule, and fills in defaults for name, port and format. Route checks
 * every line against every printer independently through IsMatch, so one line can land on several
 * printers or on none. It yields one KitchenJob per printer that matched at least one line.
 * Nothing here performs I/O; jobs only carry printer settings and the matched lines.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// 一台厨房打印机的配置：地址、按分类 / 指定商品 / 排除商品的路由表和打印格式。
    /// </summary>
    public sealed class KitchenPrinter
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Parse always fills these three lists, possibly empty. A printer built elsewhere may
        /// leave them null, which ContainsIgnoreCase treats as no match.
        /// </summary>
        public List<string> Categories { get; set; }
        public List<string> Items { get; set; }
        public List<string> ExcludeItems { get; set; }
        public KitchenFormat Format { get; set; }
    }

    /// <summary>
    /// Print options per printer. Parse starts from Default and overrides the values only when a
    /// format object is present.
    /// </summary>
    public sealed class KitchenFormat
    {
        public int Copies { get; set; }                // 单据打印次数，1..3
        public int ItemSize { get; set; }              // 1 或 2
        public bool ShowOrderNo { get; set; }
        public bool ShowTime { get; set; }
        public bool ShowPickup { get; set; }

        /// <summary>
        /// Returns a fresh instance each call, so changing one printer's format leaves the others
        /// alone.
        /// </summary>
        public static KitchenFormat Default()
        {
            return new KitchenFormat { Copies = 1, ItemSize = 1, ShowOrderNo = true, ShowTime = true, ShowPickup = true };
        }
    }

    /// <summary>路由输入项：一行待厨打的商品。</summary>
    public sealed class KitchenLine
    {
        public string Name { get; set; }
        public double Qty { get; set; }
        public bool IsWeight { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Barcode is matched against a printer's item and exclude lists, and Category against its
        /// categories. Route does not read Name, Qty or IsWeight.
        /// </summary>
        public string Barcode { get; set; }
    }

    /// <summary>
    /// 一台厨房打印机最终要打出来的内容。
    /// </summary>
    public sealed class KitchenJob
    {
        public KitchenPrinter Printer { get; set; }
        /// <summary>
        /// Holds the same KitchenLine objects that were passed to Route, not copies, in their input
        /// order.
        /// </summary>
        public List<KitchenLine> Lines { get; set; }
    }

    /// <summary>
    /// 厨房联路由引擎（纯计算，无网络/文件 IO）。
    /// </summary>
    public static class KitchenRouter
    {
        /// <summary>
        /// Port Parse uses when an entry has no port or one of zero or less.
        /// </summary>
        public const int DefaultPort = 9100;

        /// <summary>
        /// 解析打印机配置 JSON 数组，宽松解析。
        /// 缺 ip、或 categories 与 items 都为空的项跳过。
        /// </summary>
        public static List<KitchenPrinter> Parse(string json)
        {
            var list = new List<KitchenPrinter>();
            // Null, blank or unparseable JSON, including JSON that is not an array, gives an empty
            // list rather than an exception.
            if (json == null || json.Trim().Length == 0) return list;
            JArray arr;
            try { arr = JArray.Parse(json); }
            catch (Exception) { return list; }
            foreach (JToken tok in arr)
            {
                JObject o = tok as JObject;
                // Entries that are not objects are skipped.
                if (o == null) continue;
                string ip = EscPos.Str(o, "ip").Trim();
                if (ip.Length == 0) continue;
                var cats = new List<string>();
                JArray ca = o["categories"] as JArray;
                // Values are trimmed, and blank or null ones are dropped; duplicates are kept.
                if (ca != null) foreach (JToken t in ca) { string s = t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim(); if (s.Length > 0) cats.Add(s); }
                var items = new List<string>();
                JArray itemArr = o["items"] as JArray;
                if (itemArr != null) foreach (JToken t in itemArr) { string s = t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim(); if (s.Length > 0) items.Add(s); }
                // A printer with no category and no item rule could never match, so it is skipped
                // even if it has excludes or a format.
                if (cats.Count == 0 && items.Count == 0) continue;
                var excludeItems = new List<string>();
                JArray excludeArr = o["excludeItems"] as JArray;
                if (excludeArr != null) foreach (JToken t in excludeArr) { string s = t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim(); if (s.Length > 0) excludeItems.Add(s); }
                KitchenFormat fmt = KitchenFormat.Default();
                JObject fo = o["format"] as JObject;
                if (fo != null)
                {
                    // Copies is clamped to 1..3: 5 gives 3, 0 or missing gives 1, and 2.9 is
                    // truncated to 2.
                    int c = (int)EscPos.Num(fo, "copies"); fmt.Copies = c < 1 ? 1 : (c > 3 ? 3 : c);
                    // Any itemSize other than 2, including missing, becomes 1.
                    fmt.ItemSize = (int)EscPos.Num(fo, "itemSize") == 2 ? 2 : 1;
                    // Flags missing from the format object default to true.
                    fmt.ShowOrderNo = EscPos.Show(fo, "showOrderNo");
                    fmt.ShowTime = EscPos.Show(fo, "showTime");
                    fmt.ShowPickup = EscPos.Show(fo, "showPickup");
                }
                int port = EscPos.ToInt(o, "port");
                string name = EscPos.Str(o, "name").Trim();
                // A blank name falls back to the ip.
                list.Add(new KitchenPrinter { Name = name.Length > 0 ? name : ip, Ip = ip, Port = port > 0 ? port : DefaultPort, Categories = cats, Items = items, ExcludeItems = excludeItems, Format = fmt });
            }
            return list;
        }

        /// <summary>
        /// 把一批 KitchenLine 路由到一台台厨房打印机上；没打印机命中的线条静静不出现。
        /// 路由口径：指定商品（条码）优先，分类兜底；排除商品先挡掉。
        /// </summary>
        public static List<KitchenJob> Route(List<KitchenLine> lines, List<KitchenPrinter> printers)
        {
            var jobs = new List<KitchenJob>();
            // Null lines or printers give no jobs; null entries inside lines are skipped.
            if (lines == null || printers == null) return jobs;
            foreach (var pr in printers)
            {
                var mine = new List<KitchenLine>();
                foreach (var line in lines)
                {
                    if (line == null) continue;
                    if (!IsMatch(pr, line)) continue;
                    mine.Add(line);
                }
                // Printers that matched nothing get no job, so jobs follow printer order and skip
                // those printers.
                if (mine.Count > 0) jobs.Add(new KitchenJob { Printer = pr, Lines = mine });
            }
            return jobs;
        }

        private static bool IsMatch(KitchenPrinter printer, KitchenLine line)
        {
            // Exclusion comes first and is checked by barcode only, so an excluded barcode is
            // blocked even when its category matches. Example: categories ["drinks"] with
            // excludeItems ["6901"] drops a drinks line with barcode 6901 and passes other drinks
            // lines.
            if (!string.IsNullOrEmpty(line.Barcode) && ContainsIgnoreCase(printer.ExcludeItems, line.Barcode)) return false;
            if (!string.IsNullOrEmpty(line.Barcode) && ContainsIgnoreCase(printer.Items, line.Barcode)) return true;
            // Lines with no barcode, or a barcode not listed, route only by category.
            return !string.IsNullOrEmpty(line.Category) && ContainsIgnoreCase(printer.Categories, line.Category);
        }

        private static bool ContainsIgnoreCase(List<string> values, string value)
        {
            if (values == null) return false;
            // Ordinal, case-insensitive comparison; null entries are skipped.
            foreach (var c in values) if (c != null && c.Equals(value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
