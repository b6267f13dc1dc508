/*
 * Holds a saved label layout (price label or cup sticker): paper size, text sizes, barcode
 * settings, visibility flags and an optional list of freely placed elements. From normalises a
 * JSON object, filling defaults for missing or non-positive values. ToJson writes the layout back,
 * with flags stored as "1"/"0" strings. ParseList, ToJsonList, Find and PickPrice work on whole
 * lists, and PickPrice can fall back to the built-in presets. LabelPreview separately turns TSPL
 * or CPCL command text into a LabelPreviewModel of dot-based texts and barcodes for on-screen
 * preview.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Common;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// 标签格式（一份可独立保存的版式）。
    /// </summary>
    public sealed class LabelFormat
    {
        /// <summary>
        /// Equal to the four values NearestTextSize can return (ScaleOf 1 to 4, times 3).
        /// </summary>
        public static readonly int[] TextSizeSteps = new int[] { 3, 6, 9, 12 };

        /// <summary>
        /// Values stored in LabelElem.Key; DefaultElemSize gives barcode, price and pickup their
        /// own default sizes.
        /// </summary>
        public const string ElemName = "name", ElemPrice = "price", ElemBarcode = "barcode", ElemUnit = "unit", ElemText = "text",
                            ElemPickup = "pickup", ElemItem = "item", ElemRemark = "remark", ElemTime = "time";
        /// <summary>
        /// From maps any type other than "cup" (ignoring case) to "price", so a parsed layout
        /// always has one of these two.
        /// </summary>
        public const string TypePrice = "price", TypeCup = "cup";
        public const int DotsPerMm = 8;

        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public int WidthMm { get; set; }
        public int HeightMm { get; set; }
        public int NameSize { get; set; }
        public int PriceSize { get; set; }
        public int BarcodeHeight { get; set; }
        public string BarcodeType { get; set; }
        public bool ShowName { get; set; }
        public bool ShowPrice { get; set; }
        public bool ShowBarcode { get; set; }
        public bool ShowPickup { get; set; }
        public bool ShowRemark { get; set; }
        public bool ShowTime { get; set; }
        public bool BarText { get; set; }
        public string BgImage { get; set; }
        public List<LabelElem> Elems { get; set; }
        /// <summary>
        /// True only when at least one element exists; ToJson writes "elems" only in that case.
        /// </summary>
        public bool CustomLayout { get { return Elems != null && Elems.Count > 0; } }
        public int GapMm { get; set; }

        public override string ToString()
        {
            if (Name != null && Name.Length > 0) return Name;
            // Fallback label when Name is empty, e.g. 40, 30 and a cup type give "40×30 杯贴"; any
            // other type, including null, gives 价签.
            return WidthMm + "×" + HeightMm + (TypeCup.Equals(Type) ? " 杯贴" : " 价签");
        }

        /// <summary>
        /// Turns a text size in mm into a font multiplier of 1 to 4, taking 24 dots as the base
        /// glyph height. A size of 0 or below counts as 3 mm. Examples: 3 mm gives 24/24 = 1, 5 mm
        /// gives 40/24 ≈ 1.67 → 2, 9 mm gives 3, and 20 mm is clamped to 4. Because mm/3 never ends
        /// in .5, Math.Round never meets a tie here.
        /// </summary>
        public static int ScaleOf(int sizeMm)
        {
            int mm = sizeMm <= 0 ? 3 : sizeMm;
            int d = (int)Math.Round(mm * DotsPerMm / 24.0);
            if (d < 1) return 1;
            if (d > 4) return 4;
            return d;
        }

        public static int NearestTextSize(int sizeMm)
        {
            // Snaps to 3, 6, 9 or 12 mm; e.g. 5 → 6, 1 → 3, 100 → 12.
            return ScaleOf(sizeMm) * 3;
        }

        public static int DefaultElemSize(string key, LabelFormat f)
        {
            // A null format gives 10 for barcode, 6 for price and pickup and 3 for everything
            // else; otherwise price and pickup share PriceSize and all other keys use NameSize.
            if (ElemBarcode.Equals(key)) return (f != null && f.BarcodeHeight > 0) ? f.BarcodeHeight : 10;
            if (ElemPrice.Equals(key)) return f != null ? f.PriceSize : 6;
            if (ElemPickup.Equals(key)) return f != null ? f.PriceSize : 6;
            return f != null ? f.NameSize : 3;
        }

        // ---------- JSON ----------

        public static LabelFormat From(JObject j)
        {
            // Numbers are cast to int, so fractional mm values are truncated.
            LabelFormat f = new LabelFormat();
            f.Id = EscPos.Str(j, "id").Trim();
            f.Name = EscPos.Str(j, "name").Trim();
            string ty = EscPos.Str(j, "type").Trim();
            // Stored as the lowercase constant so later comparisons can match exactly.
            f.Type = TypeCup.Equals(ty, StringComparison.OrdinalIgnoreCase) ? TypeCup : TypePrice;
            f.WidthMm = (int)EscPos.Num(j, "widthMm");
            f.HeightMm = (int)EscPos.Num(j, "heightMm");
            f.NameSize = (int)EscPos.Num(j, "nameSize");
            f.PriceSize = (int)EscPos.Num(j, "priceSize");
            f.BarcodeHeight = (int)EscPos.Num(j, "barcodeHeight");
            f.BarcodeType = EscPos.Str(j, "barcodeType").Trim();
            f.GapMm = (int)EscPos.Num(j, "gapMm");
            f.BgImage = EscPos.Str(j, "bgImage").Trim();

            // Defaults: 40×30 mm paper, name size 3, price size 6, code type "128", gap 2.
            if (f.WidthMm <= 0) f.WidthMm = 40;
            if (f.HeightMm <= 0) f.HeightMm = 30;
            if (f.NameSize <= 0) f.NameSize = 3;
            if (f.PriceSize <= 0) f.PriceSize = 6;
            if (f.BarcodeHeight < 0) f.BarcodeHeight = 0;
            // A missing barcodeHeight key gives 10, while an explicit 0 stays 0; a negative value
            // is first raised to 0.
            if (f.BarcodeHeight == 0 && j["barcodeHeight"] == null) f.BarcodeHeight = 10;
            if (f.BarcodeType.Length == 0) f.BarcodeType = "128";
            if (f.GapMm <= 0) f.GapMm = 2;

            // Each flag is on when its key is missing and off only when EscPos.Str returns "0";
            // this is the same form that ToJson writes.
            f.ShowName = j["showName"] == null || !"0".Equals(EscPos.Str(j, "showName"));
            f.ShowPrice = j["showPrice"] == null || !"0".Equals(EscPos.Str(j, "showPrice"));
            f.ShowBarcode = j["showBarcode"] == null || !"0".Equals(EscPos.Str(j, "showBarcode"));
            f.ShowPickup = j["showPickup"] == null || !"0".Equals(EscPos.Str(j, "showPickup"));
            f.ShowRemark = j["showRemark"] == null || !"0".Equals(EscPos.Str(j, "showRemark"));
            f.ShowTime = j["showTime"] == null || !"0".Equals(EscPos.Str(j, "showTime"));
            f.BarText = j["barText"] == null || !"0".Equals(EscPos.Str(j, "barText"));

            // Runs after the size fields have been normalised, so elements without a size take the
            // defaulted NameSize or PriceSize.
            f.Elems = ParseElems(j["elems"] as JArray, f);

            // Done last, so a parsed layout always has a name and ToString's size fallback is not
            // reached for it.
            if (f.Name.Length == 0) f.Name = f.Type == TypeCup ? "杯贴" : "价签";
            return f;
        }

        public JObject ToJson()
        {
            JObject j = new JObject();
            j["id"] = Id;
            j["name"] = Name;
            j["type"] = Type;
            j["widthMm"] = WidthMm;
            j["heightMm"] = HeightMm;
            j["nameSize"] = NameSize;
            j["priceSize"] = PriceSize;
            j["barcodeHeight"] = BarcodeHeight;
            j["barcodeType"] = BarcodeType;
            j["gapMm"] = GapMm;
            j["showName"] = ShowName ? "1" : "0";
            j["showPrice"] = ShowPrice ? "1" : "0";
            j["showBarcode"] = ShowBarcode ? "1" : "0";
            j["showPickup"] = ShowPickup ? "1" : "0";
            j["showRemark"] = ShowRemark ? "1" : "0";
            j["showTime"] = ShowTime ? "1" : "0";
            j["barText"] = BarText ? "1" : "0";
            // The background image and element list are written only when present; From treats
            // their absence as "none".
            if (BgImage != null && BgImage.Length > 0) j["bgImage"] = BgImage;
            if (CustomLayout)
            {
                JArray ea = new JArray();
                foreach (LabelElem e in Elems) ea.Add(e.ToJson());
                j["elems"] = ea;
            }
            return j;
        }

        /// <summary>
        /// Returns an empty list, never null, for a missing array, so CustomLayout is false.
        /// Non-object entries and entries with a blank key are dropped. Positions stay as doubles,
        /// width and height are clamped to 0 or more, visibility defaults to on and bold is on only
        /// for "1".
        /// </summary>
        private static List<LabelElem> ParseElems(JArray arr, LabelFormat f)
        {
            List<LabelElem> list = new List<LabelElem>();
            if (arr == null) return list;
            foreach (JToken t in arr)
            {
                JObject o = t as JObject;
                if (o == null) continue;
                string key = EscPos.Str(o, "key").Trim();
                if (key.Length == 0) continue;
                LabelElem e = new LabelElem();
                e.Key = key;
                e.Text = EscPos.Str(o, "text");
                e.XMm = EscPos.Num(o, "x");
                e.YMm = EscPos.Num(o, "y");
                e.SizeMm = (int)EscPos.Num(o, "size");
                e.WidthMm = Math.Max(0, EscPos.Num(o, "w"));
                e.HeightMm = Math.Max(0, EscPos.Num(o, "h"));
                e.Visible = o["show"] == null || !"0".Equals(EscPos.Str(o, "show"));
                e.Bold = "1".Equals(EscPos.Str(o, "bold"));
                list.Add(e);
            }
            // Sizes are filled in a second pass from the layout, e.g. a price element with size 0
            // in a layout with PriceSize 9 becomes 9.
            foreach (LabelElem e in list)
                if (e.SizeMm <= 0) e.SizeMm = DefaultElemSize(e.Key, f);
            return list;
        }

        public static List<LabelElem> ParseElemsPublic(JToken arr, LabelFormat f)
        {
            // Any token that is not an array gives an empty list through the "as" cast.
            return ParseElems(arr as JArray, f);
        }

        public static List<LabelFormat> ParseList(string json)
        {
            List<LabelFormat> list = new List<LabelFormat>();
            // A null, blank or unparsable string, or JSON whose top level is not an array, gives
            // an empty list instead of an exception.
            if (json == null || json.Trim().Length == 0) return list;
            JArray arr;
            try { arr = JArray.Parse(json); } catch (Exception) { return list; }
            foreach (JToken t in arr)
            {
                JObject o = t as JObject;
                if (o == null) continue;
                LabelFormat f = From(o);
                // Entries without an id get the first 8 hex digits of a new GUID, so the same
                // id-less JSON gets different ids on each parse.
                if (f.Id.Length == 0) f.Id = Guid.NewGuid().ToString("N").Substring(0, 8);
                list.Add(f);
            }
            return list;
        }

        public static string ToJsonList(List<LabelFormat> list)
        {
            JArray arr = new JArray();
            foreach (LabelFormat f in list) arr.Add(f.ToJson());
            // Written as compact single-line JSON, in the same shape that ParseList reads.
            return arr.ToString(Formatting.None);
        }

        public static LabelFormat Find(List<LabelFormat> list, string id)
        {
            if (list == null || id == null) return null;
            foreach (LabelFormat f in list)
                if (id.Equals(f.Id, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        public static LabelFormat FirstOfType(List<LabelFormat> list, string type)
        {
            if (list == null) return null;
            foreach (LabelFormat f in list)
                if (type.Equals(f.Type, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        /// <summary>
        /// Uses the preferred id only if it names a price layout, then the first price layout in
        /// the list, then the first built-in price preset (p40x30). Because Defaults contains price
        /// presets, the result is never null.
        /// </summary>
        public static LabelFormat PickPrice(List<LabelFormat> list, string preferredId)
        {
            LabelFormat f = Find(list, preferredId);
            if (f != null && !TypePrice.Equals(f.Type, StringComparison.OrdinalIgnoreCase)) f = null;
            if (f == null) f = FirstOfType(list, TypePrice);
            if (f == null) f = FirstOfType(Defaults(), TypePrice);
            return f;
        }

        // ---------- 内置预设 ----------

        public static List<LabelFormat> Defaults()
        {
            List<LabelFormat> ls = new List<LabelFormat>();
            ls.Add(Make("p40x30", "40×30 标准价签", TypePrice, 40, 30, 3, 6, 10, "128", true, true, true));
            ls.Add(Make("p50x30", "50×30 大价签", TypePrice, 50, 30, 3, 6, 10, "128", true, true, true));
            ls.Add(Make("p40x20", "40×20 小价签", TypePrice, 40, 20, 3, 9, 6, "128", true, true, true));
            ls.Add(Make("p60x40", "60×40 大标签", TypePrice, 60, 40, 6, 12, 12, "128", true, true, true));
            // The 30×20 mini preset leaves the barcode off.
            ls.Add(Make("p30x20", "30×20 迷你价签", TypePrice, 30, 20, 3, 6, 8, "128", true, true, false));
            ls.Add(Make("cup40x30", "40×30 杯贴", TypeCup, 40, 30, 3, 9, 4, "128", true, true, false));
            return ls;
        }

        /// <summary>
        /// Preset values are taken as given, without From's normalising. Pickup, remark, time and
        /// barcode text are turned on, the gap is 2 mm, and the element list is empty, so
        /// CustomLayout starts false.
        /// </summary>
        private static LabelFormat Make(string id, string name, string type, int w, int h, int nameSize, int priceSize,
            int barH, string barType, bool showName, bool showPrice, bool showBarcode)
        {
            LabelFormat f = new LabelFormat();
            f.Id = id; f.Name = name; f.Type = type;
            f.WidthMm = w; f.HeightMm = h;
            f.NameSize = nameSize; f.PriceSize = priceSize;
            f.BarcodeHeight = barH; f.BarcodeType = barType;
            f.GapMm = 2;
            f.ShowName = showName; f.ShowPrice = showPrice; f.ShowBarcode = showBarcode;
            f.ShowPickup = true; f.ShowRemark = true; f.ShowTime = true;
            f.BarText = true;
            f.BgImage = "";
            f.Elems = new List<LabelElem>();
            return f;
        }
    }

    /// <summary>标签排版元素。</summary>
    public sealed class LabelElem
    {
        public string Key { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Position in mm; ToJson rounds it to 0.1 mm.
        /// </summary>
        public double XMm { get; set; }
        public double YMm { get; set; }
        public int SizeMm { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public bool Visible { get; set; }
        public bool Bold { get; set; }

        /// <summary>
        /// Text, w, h and bold are written only when set, and ParseElems reads their absence as
        /// empty, 0 and off; "show" is always written as "1"/"0".
        /// </summary>
        public JObject ToJson()
        {
            JObject o = new JObject();
            o["key"] = Key;
            if (Text != null && Text.Length > 0) o["text"] = Text;
            o["x"] = Math.Round(XMm, 1);
            o["y"] = Math.Round(YMm, 1);
            o["size"] = SizeMm;
            if (WidthMm > 0) o["w"] = Math.Round(WidthMm, 1);
            if (HeightMm > 0) o["h"] = Math.Round(HeightMm, 1);
            o["show"] = Visible ? "1" : "0";
            if (Bold) o["bold"] = "1";
            return o;
        }

        public override string ToString()
        {
            // Only name, price, barcode and unit get fixed captions; other keys show their Text or
            // 自定义文本. For example, key "price", hidden, bold, X 5, Y 12, size 6 and width 0 gives
            // "价格（不打印） 粗  X5.0 Y12.0  6mm".
            string name = "name".Equals(Key) ? "品名" : "price".Equals(Key) ? "价格" : "barcode".Equals(Key) ? "条码" : "unit".Equals(Key) ? "单位"
                          : (Text != null && Text.Length > 0) ? Text : "自定义文本";
            return name + (Visible ? "" : "（不打印）") + (Bold ? " 粗" : "") + "  X" + XMm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " Y" + YMm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                   + "  " + SizeMm + "mm" + (WidthMm > 0 ? " 宽" + WidthMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "mm" : "");
        }
    }

    // ---------- 纯文本标签的屏幕预览 ----------

    /// <summary>预览用的文本元素（对应 TSPL 的 TEXT，或 CPCL 的 T）。</summary>
    public sealed class LabelPreviewText
    {
        /// <summary>
        /// Position in printer dots, as read from the command text.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }
        /// <summary>字模横向倍数。</summary>
        public int Scale { get; set; }
        /// <summary>字模纵向倍数（TSPL 的 ymul）。</summary>
        public int ScaleY { get; set; }
        public string Text { get; set; }
    }

    /// <summary>预览用的一维码。</summary>
    public sealed class LabelPreviewBar
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int HeightDots { get; set; }
        /// <summary>
        /// Width of the narrow bar in dots.
        /// </summary>
        public int ModuleDots { get; set; }
        public string Data { get; set; }
    }

    /// <summary>一张标签解析出来后要画的内容。</summary>
    public sealed class LabelPreviewModel
    {
        /// <summary>
        /// Created once and read-only; parsers only add to them.
        /// </summary>
        public List<LabelPreviewText> Texts { get; } = new List<LabelPreviewText>();
        public List<LabelPreviewBar> Barcodes { get; } = new List<LabelPreviewBar>();
        /// <summary>解析出的纸宽（毫米），0 表示没写。</summary>
        public int WidthMm { get; set; }
        /// <summary>解析出的纸长（毫米），0 表示没写。</summary>
        public int HeightMm { get; set; }
        /// <summary>
        /// Set only by the TSPL GAP command; CPCL parsing leaves it 0.
        /// </summary>
        public int GapMm { get; set; }
    }

    /// <summary>
    /// 把 TSPL / CPCL 文本指令转成可画的结构，供屏幕预览。
    /// 只认 TSPL 的 SIZE/GAP/TEXT/BARCODE 和 CPCL 的 !/PW/T/B，其余指令一律跳过。
    /// </summary>
    public static class LabelPreview
    {
        /// <summary>
        /// 解析 TSPL：取 SIZE / GAP 的纸张尺寸，以及 TEXT 和 BARCODE。
        /// </summary>
        public static LabelPreviewModel ParseTspl(string tspl)
        {
            // Empty input gives an empty model. Each line is trimmed of CR, spaces and tabs, and
            // commands match by a case-sensitive prefix that includes the trailing space.
            LabelPreviewModel m = new LabelPreviewModel();
            if (string.IsNullOrEmpty(tspl)) return m;
            foreach (string raw in tspl.Split('\n'))
            {
                string line = raw.Trim('\r', ' ', '\t');
                if (line.Length == 0) continue;
                if (line.StartsWith("SIZE ", StringComparison.Ordinal))
                {
                    // "SIZE 40 mm, 30 mm" becomes "40, 30", giving 40 and 30. A value that is not
                    // an integer keeps the previous value, and a later SIZE line overrides an
                    // earlier one.
                    string[] p = line.Substring(5).Replace(" mm", "").Split(',');
                    m.WidthMm = IntOf(p, 0, m.WidthMm);
                    m.HeightMm = IntOf(p, 1, m.HeightMm);
                }
                else if (line.StartsWith("GAP ", StringComparison.Ordinal))
                {
                    string[] p = line.Substring(4).Replace(" mm", "").Split(',');
                    // "GAP 2 mm,0 mm" gives 2; only the first value is used.
                    m.GapMm = IntOf(p, 0, m.GapMm);
                }
                else if (line.StartsWith("TEXT ", StringComparison.Ordinal))
                    ParseTsplText(line.Substring(5), m);
                else if (line.StartsWith("BARCODE ", StringComparison.Ordinal))
                    ParseTsplBarcode(line.Substring(8), m);
            }
            return m;
        }

        /// <summary>
        /// 解析 CPCL：取 T 和 B；PW 和 ! 取纸宽纸长。
        /// 点数按 8 dots/mm 换成毫米（向上取整）。
        /// </summary>
        public static LabelPreviewModel ParseCpcl(string cpcl)
        {
            LabelPreviewModel m = new LabelPreviewModel();
            if (string.IsNullOrEmpty(cpcl)) return m;
            foreach (string raw in cpcl.Split('\n'))
            {
                string line = raw.Trim('\r', ' ', '\t');
                if (line.Length == 0) continue;
                if (line.StartsWith("! ", StringComparison.Ordinal))
                {
                    // For "! 0 200 200 240 1", the fourth field 240 is the page height in dots;
                    // (240 + 7) / 8 = 30 mm, and 241 dots rounds up to 31.
                    string[] p = line.Substring(2).Split(' '); // ! offset hres vres height qty —— 页高点数
                    if (p.Length >= 4)
                    {
                        int h = IntOf(p, 3, 0);
                        if (h > 0) m.HeightMm = (h + 7) / 8;
                    }
                }
                else if (line.StartsWith("PW ", StringComparison.Ordinal))
                {
                    int w = IntOf(line.Substring(3).Split(' '), 0, 0);
                    // "PW 320" gives a width of 40 mm.
                    if (w > 0) m.WidthMm = (w + 7) / 8;
                }
                else if (line.StartsWith("T ", StringComparison.Ordinal))
                {
                    // For "T 7 0 20 30 Hello  World", the font is 7, the size field is ignored, X
                    // is 20 and Y is 30. The text is rejoined from the remaining parts, so
                    // repeated spaces survive.
                    string[] p = line.Substring(2).Split(' '); // font size x y text
                    if (p.Length >= 5)
                    {
                        // Font numbers of 55 or more preview at 4×, all others at 1×; ScaleY is
                        // not set for CPCL.
                        int font = IntOf(p, 0, 7);
                        m.Texts.Add(new LabelPreviewText
                        {
                            Scale = font >= 55 ? 4 : 1,
                            X = IntOf(p, 2, 20),
                            Y = IntOf(p, 3, 20),
                            Text = string.Join(" ", p, 4, p.Length - 4)
                        });
                    }
                }
                else if (line.StartsWith("B ", StringComparison.Ordinal))
                {
                    // For "B 128 1 1 50 20 100 12345", the module is 1, the height 50, X 20 and Y
                    // 100. The ratio is ignored, and only the last token is kept as data.
                    string[] p = line.Substring(2).Split(' '); // type width ratio height x y data
                    if (p.Length >= 7)
                    {
                        m.Barcodes.Add(new LabelPreviewBar
                        {
                            ModuleDots = IntOf(p, 1, 2),
                            HeightDots = IntOf(p, 3, 60),
                            X = IntOf(p, 4, 20),
                            Y = IntOf(p, 5, 20),
                            Data = p[p.Length - 1]
                        });
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// For `10,20,"3",0,2,2,"Hi"`: the part before the first quote gives x 10 and y 20, and the
        /// second quote closes the font name. The fields between that and the next quote give
        /// rotation (ignored), xmul 2 and ymul 2. Everything after the third quote, minus a
        /// trailing quote, is the text "Hi". Any step with a missing quote drops the line.
        /// </summary>
        private static void ParseTsplText(string body, LabelPreviewModel m)
        {
            // x,y,"font",rotation,xmul,ymul,"text"
            int q0 = body.IndexOf('"');
            if (q0 < 0) return;
            string[] head = body.Substring(0, q0).TrimEnd(',').Split(',');
            int x = IntOf(head, 0, 0), y = IntOf(head, 1, 0);
            int q1 = body.IndexOf('"', q0 + 1);
            if (q1 < 0) return;
            string rest = body.Substring(q1 + 1);
            int q2 = rest.IndexOf('"');
            if (q2 < 0) return;
            string[] mid = rest.Substring(0, q2).Trim(',').Split(',');
            // When ymul is missing it follows xmul, and xmul itself defaults to 1.
            int xm = IntOf(mid, 1, 1), ym = IntOf(mid, 2, xm);
            // Takes everything up to the end of the line, so escaped quotes inside the text are
            // kept and unescaped afterwards.
            string txt = rest.Substring(q2 + 1);
            if (txt.EndsWith("\"", StringComparison.Ordinal)) txt = txt.Substring(0, txt.Length - 1);
            m.Texts.Add(new LabelPreviewText { X = x, Y = y, Scale = xm, ScaleY = ym, Text = UnescapeTspl(txt) });
        }

        /// <summary>
        /// For `10,60,"128",50,1,0,2,4,"123456"`: x is 10 and y is 60, and the middle fields give
        /// height 50 and narrow 2. The symbology name between the first two quotes is ignored.
        /// Height defaults to 80 and module width to 2.
        /// </summary>
        private static void ParseTsplBarcode(string body, LabelPreviewModel m)
        {
            // x,y,"128",height,readable,rotation,narrow,wide,"text"
            int q0 = body.IndexOf('"');
            if (q0 < 0) return;
            string[] head = body.Substring(0, q0).TrimEnd(',').Split(',');
            int x = IntOf(head, 0, 0), y = IntOf(head, 1, 0);
            int q1 = body.IndexOf('"', q0 + 1);
            if (q1 < 0) return;
            string rest = body.Substring(q1 + 1);
            int q2 = rest.IndexOf('"');
            if (q2 < 0) return;
            string[] mid = rest.Substring(0, q2).Trim(',').Split(',');
            int h = IntOf(mid, 0, 80);
            string txt = rest.Substring(q2 + 1);
            if (txt.EndsWith("\"", StringComparison.Ordinal)) txt = txt.Substring(0, txt.Length - 1);
            m.Barcodes.Add(new LabelPreviewBar
            {
                X = x,
                Y = y,
                HeightDots = h,
                ModuleDots = IntOf(mid, 3, 2), // 窄条宽等于模块像素 —— TSPL 的 narrow
                Data = UnescapeTspl(txt)
            });
        }

        /// <summary>把转义的双引号和反斜杠还原成可以直接显示的样子。</summary>
        private static string UnescapeTspl(string s)
        {
            // A null input gives an empty string; \" is restored before \\.
            return s == null ? "" : s.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>
        /// An index past the end, or a part that does not parse, returns the default. Parsing uses
        /// the invariant culture after trimming, so a leading sign is accepted but decimals are
        /// not.
        /// </summary>
        private static int IntOf(string[] parts, int idx, int def)
        {
            if (parts == null || idx >= parts.Length) return def;
            int v;
            return int.TryParse(parts[idx].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : def;
        }
    }
}
