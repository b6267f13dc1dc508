/*
 * Turns label and cup-sticker data (a JObject, or name/barcode/price from the legacy entry points)
 * into TSPL or CPCL command text for label printers. Each public renderer writes the printer
 * header, then follows one of two paths. When the LabelFormat has CustomLayout set, it places
 * every visible LabelElem at its own millimetre position. Otherwise it stacks a fixed sequence of
 * lines. The private helpers are shared by both printer languages. JStr reads fields, Money
 * formats prices, DisplayWidth and TrimToWidth size text on the rule that a wide character is 24
 * dots per scale step and any other is 12, and ModuleDots and BarType fill in barcode parameters.
 */
using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// 把标签模板解释为打印机指令。自动布局按真实打印宽度排版，文字先缩小适配，仍放不下则截断；
    /// 也可按自定义摆放（每个元素指定位置/字号）逐个落位。
    /// 宽字符按 24×倍率 点计宽，其余字符按 12×倍率 点计宽。
    /// </summary>
    public static class LabelRender
    {
        /// <summary>
        /// Horizontal shift for the second, overlapping pass of the same text that fakes bold; the
        /// TSPL and CPCL custom label layouts both use it.
        /// </summary>
        private const int BoldOffsetDots = 2;

        // ---- 标签（自动缩放）----
        /// <summary>标签 TSPL（不带单位）。</summary>
        public static string TsplLabel(LabelFormat f, string name, string barcode, double price) =>
            TsplLabel(f, Data(name, barcode, price, ""));

        /// <summary>
        /// 标签 TSPL（含单位角标，如 /袋）。两种布局：自定义摆放时按各元素的位置/字号逐个落位
        /// （所见即所得）；否则自动缩放适配真实打印宽度。已含 SIZE/DIRECTION，直接发送。
        /// </summary>
        public static string TsplLabel(LabelFormat f, JObject data)
        {
            var sb = new StringBuilder();
            sb.Append("SIZE ").Append(f.WidthMm).Append(" mm,").Append(f.HeightMm).Append(" mm\r\n");
            sb.Append("GAP ").Append(f.GapMm).Append(" mm,0 mm\r\n");
            sb.Append("DIRECTION 1\r\n");
            // Both layout paths only append drawing lines after CLS; the closing PRINT 1,1 is
            // added once here, after either branch.
            sb.Append("CLS\r\n");
            // Printable width in dots; at the 8 dots/mm stated for the designer, a 40 mm label
            // gives 320 dots.
            int wDots = f.WidthMm * LabelFormat.DotsPerMm;
            if (f.CustomLayout)
                ElemsTspl(sb, f, data, wDots);
            else
                AutoTspl(sb, f, data, wDots, f.HeightMm * LabelFormat.DotsPerMm);
            sb.Append("PRINT 1,1\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Packs the plain arguments into the same JObject shape the element-based renderers read,
        /// so null strings become "" before JStr trims them.
        /// </summary>
        private static JObject Data(string name, string barcode, double price, string unit) =>
            new JObject { ["name"] = name ?? "", ["barcode"] = barcode ?? "", ["price"] = price, ["unit"] = unit ?? "" };

        /// <summary>自动布局：文字超宽先缩小，仍放不下则截断；按实际占用高度垂直居中。</summary>
        static void AutoTspl(StringBuilder sb, LabelFormat f, JObject data, int wDots, int hDots)
        {
            string name = JStr(data, "name"), barcode = JStr(data, "barcode");
            double price = EscPos.Num(data, "price");
            // The name line needs non-empty text, and the barcode also needs a positive height;
            // the price line depends only on the flag, so a price of 0 still prints as "¥0.00".
            bool showName = f.ShowName && name.Length > 0;
            bool showBar = f.ShowBarcode && f.BarcodeHeight > 0 && barcode.Length > 0;
            bool showPrice = f.ShowPrice;
            // 先计算文字实际占用的高度（字大则行高大）
            int nameScale = 1; string nameFit = "";
            int nameLineH = 0;
            if (showName)
            {
                // An 8-dot margin on each side, matching the x of 8 used for every auto-layout
                // line.
                int availW = wDots - 16;
                // Example: 10 wide characters with availW 304 fail at scale 2 (480 dots) and fit
                // at scale 1 (240 dots), giving a line height of 24 + 6 = 30.
                nameFit = FitText(name, f.NameSize, availW, out nameScale);
                nameLineH = 24 * nameScale + 6; // 一行高度
            }
            // The barcode block reserves 30 extra dots below the bars when human-readable text is
            // printed, otherwise a 6-dot gap.
            int barH = showBar ? f.BarcodeHeight * LabelFormat.DotsPerMm + (f.BarText ? 30 : 6) : 0;
            int priceScale = LabelFormat.ScaleOf(f.PriceSize);
            int priceLineH = showPrice ? 24 * priceScale + 6 : 0;
            int total = (showName ? nameLineH : 0) + barH + (showPrice ? priceLineH : 0);
            // Example: hDots 240, name 30, barcode 10 mm → 80 + 30 = 110, price at scale 2 → 54;
            // total 194, so y = (240 − 194) / 2 = 23. If the content is taller than the label, y
            // goes negative and is clamped to 4.
            int y = (hDots - total) / 2; if (y < 4) y = 4;
            if (showName) { TsplTextAt(sb, 8, y, nameFit, nameScale); y += nameLineH; }
            if (showBar) { TsplBarcode(sb, 8, y, f.BarcodeHeight * LabelFormat.DotsPerMm, f.BarText, f, barcode, 0); y += barH; }
            if (showPrice) { TsplTextAt(sb, 8, y, "¥" + Money(price), priceScale); }
        }

        /// <summary>
        /// 自定义布局：每个元素放到设计器里的毫米位置（8 点/mm），字号按 LabelFormat.ScaleOf 换算为倍率，
        /// 预览与打印统一，所见即所得。
        /// </summary>
        static void ElemsTspl(StringBuilder sb, LabelFormat f, JObject data, int wDots)
        {
            string name = JStr(data, "name"), barcode = JStr(data, "barcode"), unit = JStr(data, "unit");
            double price = EscPos.Num(data, "price");
            foreach (LabelElem e in f.Elems)
            {
                if (e == null || !e.Visible) continue;
                // Designer millimetres are converted to dots with rounding; a negative position is
                // pinned to the edge at 0.
                int x = Math.Max(0, (int)Math.Round(e.XMm * LabelFormat.DotsPerMm));
                int y = Math.Max(0, (int)Math.Round(e.YMm * LabelFormat.DotsPerMm));
                if ("barcode".Equals(e.Key))
                {
                    // A barcode element is skipped unless SizeMm is positive, even when HeightMm
                    // is set, because SizeMm is its enabling size here.
                    if (barcode.Length > 0 && e.SizeMm > 0)
                        TsplBarcode(sb, x, y, BarHeightDotsOf(e), f.BarText, f, barcode, WidthDotsOf(e));
                    continue;
                }
                string text = ElemText(e, name, price, unit);
                if (text.Length == 0) continue;
                int xMul = LabelFormat.ScaleOf(e.SizeMm), yMul = YMulOf(e, xMul);
                // The width left to the right edge, but never less than 24 dots, so an element
                // placed at or past the edge can still hold one wide character at scale 1.
                int availDots = wDots - x; if (availDots < 24) availDots = 24;
                int w = WidthDotsOf(e);
                // An explicit element width narrows the limit only when it is smaller than the
                // space to the edge.
                if (w > 0 && w < availDots) availDots = w;
                string show = TrimToWidth(text, xMul, availDots);
                TsplTextAt(sb, x, y, show, xMul, yMul);
                // Bold repeats the same TEXT line BoldOffsetDots to the right rather than using a
                // bold font.
                if (e.Bold) TsplTextAt(sb, x + BoldOffsetDots, y, show, xMul, yMul); // 黑体：同行加一遍略右偏
            }
        }

        /// <summary>
        /// Returns 0 when no width is set; callers treat 0 as "no limit" (ModuleDots then returns
        /// 2, and text keeps the edge limit).
        /// </summary>
        static int WidthDotsOf(LabelElem e) =>
            e.WidthMm > 0 ? (int)Math.Round(e.WidthMm * LabelFormat.DotsPerMm) : 0;

        /// <summary>
        /// The barcode height comes from HeightMm when it is positive, otherwise from SizeMm.
        /// </summary>
        static int BarHeightDotsOf(LabelElem e) =>
            (int)Math.Round((e.HeightMm > 0 ? e.HeightMm : e.SizeMm) * LabelFormat.DotsPerMm);

        /// <summary>文字竖向倍率：设了 HeightMm 时按其换算，否则与横向倍率相同。</summary>
        static int YMulOf(LabelElem e, int xMul) =>
            e.HeightMm > 0 ? LabelFormat.ScaleOf((int)Math.Round(e.HeightMm)) : xMul;

        /// <summary>
        /// 条码窄条（模块）宽度：按内容长度估算（22×字符数+35），使条码大致铺满 widthDots；
        /// 结果限定在 1..10 点，未给宽度时取 2。
        /// </summary>
        static int ModuleDots(string barcode, int widthDots)
        {
            if (widthDots <= 0 || string.IsNullOrEmpty(barcode)) return 2;
            // Example: a 13-character code gives 13 × 22 + 35 = 321; with widthDots 320, round(640
            // / 321) = 2 dots per narrow bar.
            int modules = barcode.Length * 22 + 35;
            int dots = (int)Math.Round(widthDots * 2.0 / modules);
            return Math.Max(1, Math.Min(10, dots));
        }

        /// <summary>指定元素要打印的真实文本（内置键走标签数据，自定义键/旧自定义项回退到 Text）。</summary>
        static string ElemText(LabelElem e, string name, double price, string unit)
        {
            if ("name".Equals(e.Key)) return name;
            if ("price".Equals(e.Key)) return Money(price);
            if ("unit".Equals(e.Key)) return unit;
            return e.Text ?? "";
        }

        /// <summary>从指定倍率起逐级减到能放下 availDots 的最大倍率；仍放不下就逐字符截断至不超宽。</summary>
        static string FitText(string text, int sizeMm, int availDots, out int scale)
        {
            for (int s = LabelFormat.ScaleOf(sizeMm); s >= 1; s--)
            {
                if (DisplayWidth(text, s) <= availDots) { scale = s; return text; }
            }
            scale = 1;
            // The limit drops by 12 to leave room for the appended "…", which falls outside the
            // wide ranges and so counts as one 12-dot character at scale 1.
            return TrimToWidth(text, 1, availDots - 12);
        }

        /// <summary>TSPL BARCODE：窄条宽度按 ModuleDots 推算，宽窄条同宽；barText 决定是否打印可读字符。</summary>
        static void TsplBarcode(StringBuilder sb, int x, int y, int heightDots, bool barText,
                                LabelFormat f, string barcode, int widthDots)
        {
            int module = ModuleDots(barcode, widthDots);
            // Fields in order: x, y, symbology, height, the readable-text flag (1 or 0), rotation
            // 0, then the narrow and wide bar widths, which are both set to module. The data is
            // quoted and escaped.
            sb.Append("BARCODE ").Append(x).Append(",").Append(y).Append(",\"").Append(BarType(f, barcode))
              .Append("\",").Append(heightDots).Append(",").Append(barText ? 1 : 0).Append(",0,")
              .Append(module).Append(",").Append(module).Append(",\"").Append(Escape(barcode)).Append("\"\r\n");
        }

        /// <summary>
        /// 杯贴 TSPL（内嵌 SIZE/GAP/DIRECTION）。自定义摆放时按元素逐个落位；否则各行居中自上而下排列，
        /// 超宽文字截断并附省略号。
        /// </summary>
        public static string TsplCupSticker(LabelFormat f, JObject s)
        {
            var sb = new StringBuilder();
            sb.Append("SIZE ").Append(f.WidthMm).Append(" mm,").Append(f.HeightMm).Append(" mm\r\n");
            sb.Append("GAP ").Append(f.GapMm).Append(" mm,0 mm\r\n");
            sb.Append("DIRECTION 1\r\n");
            sb.Append("CLS\r\n");
            int wDots = f.WidthMm * LabelFormat.DotsPerMm;
            // Custom layout returns early with its own PRINT, so none of the stacked-line code
            // below runs.
            if (f.CustomLayout)
            {
                CupElemsTspl(sb, f, s, wDots);
                sb.Append("PRINT 1,1\r\n");
                return sb.ToString();
            }
            int y = 8;
            string pickup = JStr(s, "pickup");
            // The pickup number uses the PriceSize scale. Each TsplText call returns the y for the
            // next line, which is how the lines stack downward in this fixed order.
            if (f.ShowPickup && pickup.Length > 0) y = TsplText(sb, y, pickup, LabelFormat.ScaleOf(f.PriceSize), wDots, true);
            string item = JStr(s, "item");
            if (f.ShowName && item.Length > 0) y = TsplText(sb, y, item, LabelFormat.ScaleOf(f.NameSize), wDots, true);
            string remark = JStr(s, "remark");
            // The remark, price and time lines are always drawn at scale 1, whatever the template
            // sizes are.
            if (f.ShowRemark && remark.Length > 0) y = TsplText(sb, y, remark, 1, wDots, true);
            if (f.ShowPrice)
            {
                string priceTxt = CupPriceText(s);
                if (priceTxt.Length > 0) y = TsplText(sb, y, priceTxt, 1, wDots, true);
            }
            string barcode = JStr(s, "barcode");
            if (f.ShowBarcode && f.BarcodeHeight > 0 && barcode.Length > 0)
            {
                int hDots = f.BarcodeHeight * LabelFormat.DotsPerMm;
                string barType = BarType(f, barcode);
                // This barcode is centred by CenterBarcode and uses fixed narrow and wide widths
                // of 2, with readable text always off, whatever BarText says.
                sb.Append("BARCODE ").Append(CenterBarcode(wDots, barcode.Length)).Append(",").Append(y).Append(",\"").Append(barType)
                  .Append("\",").Append(hDots).Append(",0,0,2,2,\"").Append(Escape(barcode)).Append("\"\r\n");
                y += hDots + 6;
            }
            string time = JStr(s, "time");
            // Time is the last line, so the next y that TsplText returns is not needed.
            if (f.ShowTime && time.Length > 0) TsplText(sb, y, time, 1, wDots, true);
            sb.Append("PRINT 1,1\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// 杯贴 CPCL。布局与 TSPL 杯贴一致：自定义摆放时按元素落位；否则各行自上而下排列，
        /// 取餐号/品名/备注超宽时截断。
        /// </summary>
        public static string CpclCupSticker(LabelFormat f, JObject s)
        {
            int wDots = f.WidthMm * LabelFormat.DotsPerMm;
            var sb = new StringBuilder();
            // CPCL header; the label height is at least 240 dots even for shorter templates. PW
            // sets the print width.
            sb.Append("! 0 200 200 ").Append(Math.Max(240, f.HeightMm * LabelFormat.DotsPerMm)).Append(" 1\r\n");
            sb.Append("PW ").Append(wDots).Append("\r\n");
            if (f.CustomLayout)
            {
                CupElemsCpcl(sb, f, s, wDots);
                sb.Append("FORM\r\n");
                sb.Append("PRINT\r\n");
                return sb.ToString();
            }
            int y = 12;
            string pickup = JStr(s, "pickup");
            if (f.ShowPickup && pickup.Length > 0)
            {
                // The pickup number is trimmed as if drawn at scale 4 within a 40-dot margin, and
                // the next line moves down a fixed 72 dots.
                sb.Append("T 55 0 20 ").Append(y).Append(" ").Append(TrimToWidth(pickup, 4, wDots - 40)).Append("\r\n");
                y += 72;
            }
            string item = JStr(s, "item");
            if (f.ShowName && item.Length > 0)
            {
                // A name size above 6 switches to the larger font, the scale-4 trim width and a
                // 72-dot step; otherwise the small font, scale 1 and a 40-dot step.
                bool big = f.NameSize > 6;
                sb.Append(big ? "T 55" : "T 7").Append(" 0 20 ").Append(y).Append(" ").Append(TrimToWidth(item, big ? 4 : 1, wDots - 40)).Append("\r\n");
                y += big ? 72 : 40;
            }
            string remark = JStr(s, "remark");
            if (f.ShowRemark && remark.Length > 0)
            {
                sb.Append("T 7 0 20 ").Append(y).Append(" ").Append(TrimToWidth(remark, 1, wDots - 40)).Append("\r\n");
                y += 34;
            }
            if (f.ShowPrice)
            {
                string priceTxt = CupPriceText(s);
                if (priceTxt.Length > 0)
                {
                    sb.Append("T 7 0 20 ").Append(y).Append(" ").Append(priceTxt).Append("\r\n");
                    y += 34;
                }
            }
            string barcode = JStr(s, "barcode");
            if (f.ShowBarcode && f.BarcodeHeight > 0 && barcode.Length > 0)
            {
                int hDots = f.BarcodeHeight * LabelFormat.DotsPerMm;
                // The barcode is placed at x = 40 at the running y with fixed width parameters;
                // its height comes from BarcodeHeight in dots.
                sb.Append("B 128 2 1 ").Append(hDots).Append(" 40 ").Append(y).Append(" 90 ").Append(barcode).Append("\r\n");
                y += hDots + 10;
            }
            string time = JStr(s, "time");
            if (f.ShowTime && time.Length > 0) sb.Append("T 7 0 20 ").Append(y).Append(" ").Append(time).Append("\r\n");
            sb.Append("FORM\r\n");
            sb.Append("PRINT\r\n");
            return sb.ToString();
        }

        /// <summary>杯贴自定义布局（TSPL）：按设计器毫米位置/字号逐元素落位（文本与条码）。</summary>
        static void CupElemsTspl(StringBuilder sb, LabelFormat f, JObject s, int wDots)
        {
            foreach (LabelElem e in f.Elems)
            {
                if (e == null || !e.Visible) continue;
                int x = Math.Max(0, (int)Math.Round(e.XMm * LabelFormat.DotsPerMm));
                int y = Math.Max(0, (int)Math.Round(e.YMm * LabelFormat.DotsPerMm));
                if (CupElemIsBarcode(e))
                {
                    string bc = JStr(s, "barcode");
                    if (bc.Length > 0)
                    {
                        // The height in millimetres comes from CupBarHeightMm (element height,
                        // then size, then the template height) before conversion to dots.
                        int hDots = (int)Math.Round(CupBarHeightMm(e, f) * LabelFormat.DotsPerMm);
                        TsplBarcode(sb, x, y, hDots, f.BarText, f, bc, WidthDotsOf(e));
                    }
                    continue;
                }
                string text = CupElemText(e, s);
                if (text.Length == 0) continue;
                int mul = CupElemScale(e, f);
                int availDots = wDots - x; if (availDots < 24) availDots = 24;
                // Text is limited only by the distance to the label edge (at least 24 dots); this
                // path has no bold pass and no element-width limit.
                TsplTextAt(sb, x, y, TrimToWidth(text, mul, availDots), mul);
            }
        }

        /// <summary>杯贴自定义布局（CPCL）：按设计器毫米位置/字号逐元素落位。</summary>
        static void CupElemsCpcl(StringBuilder sb, LabelFormat f, JObject s, int w)
        {
            foreach (LabelElem e in f.Elems)
            {
                if (e == null || !e.Visible) continue;
                int x = Math.Max(0, (int)Math.Round(e.XMm * LabelFormat.DotsPerMm));
                int y = Math.Max(0, (int)Math.Round(e.YMm * LabelFormat.DotsPerMm));
                if (CupElemIsBarcode(e))
                {
                    string bc = JStr(s, "barcode");
                    if (bc.Length > 0)
                    {
                        int hDots = (int)Math.Round(CupBarHeightMm(e, f) * LabelFormat.DotsPerMm);
                        sb.Append("B 128 ").Append(ModuleDots(bc, WidthDotsOf(e))).Append(" 1 ")
                          .Append(hDots).Append(" ").Append(x).Append(" ").Append(y).Append(" 90 ").Append(bc).Append("\r\n");
                    }
                    continue;
                }
                string text = CupElemText(e, s);
                if (text.Length == 0) continue;
                // A scale of 3 or more picks the larger CPCL font and trims as scale 4; anything
                // smaller uses the small font at scale 1.
                bool big = CupElemScale(e, f) >= 3;
                sb.Append(big ? "T 55" : "T 7").Append(" 0 ").Append(x).Append(" ").Append(y).Append(" ")
                  .Append(TrimToWidth(text, big ? 4 : 1, w - x)).Append("\r\n");
            }
        }

        /// <summary>杯贴自定义布局：指定键元素对应的真实文本（杯贴数据为 pickup/item/remark/price/time/barcode）。</summary>
        static string CupElemText(LabelElem e, JObject s)
        {
            string k = e == null ? "" : (e.Key ?? "");
            if ("pickup".Equals(k)) return JStr(s, "pickup");
            // "name" is accepted as well as "item", so an element keyed like a product label still
            // shows the cup's item text.
            if ("item".Equals(k) || "name".Equals(k)) return JStr(s, "item");
            if ("remark".Equals(k)) return JStr(s, "remark");
            if ("price".Equals(k)) return CupPriceText(s);
            if ("time".Equals(k)) return JStr(s, "time");
            return e.Text ?? "";
        }

        static int CupElemScale(LabelElem e, LabelFormat f)
        {
            // An explicit element size wins. Otherwise pickup follows PriceSize, item/name follows
            // NameSize, and every other key prints at scale 1.
            if (e != null && e.SizeMm > 0) return LabelFormat.ScaleOf(e.SizeMm);
            string k = e == null ? "" : e.Key;
            if ("pickup".Equals(k)) return LabelFormat.ScaleOf(f.PriceSize);
            if ("item".Equals(k) || "name".Equals(k)) return LabelFormat.ScaleOf(f.NameSize);
            return 1;
        }

        /// <summary>
        /// Shared by both cup renderers and available outside the class, so barcode detection stays
        /// in one place.
        /// </summary>
        public static bool CupElemIsBarcode(LabelElem e) => e != null && "barcode".Equals(e.Key);

        /// <summary>杯贴自定义布局预览：该键元素的实际显示文本（与下发指令同源）。</summary>
        public static string CupElemPreviewText(LabelElem e, JObject s) => CupElemText(e, s);

        /// <summary>杯贴自定义布局预览：元素字号对应的 TEXT 倍率（与下发指令同源，预览字高即硬件比例）。</summary>
        public static int CupElemPreviewScale(LabelElem e, LabelFormat f) => CupElemScale(e, f);

        /// <summary>
        /// Fallback order: element HeightMm, then element SizeMm, then the template's
        /// BarcodeHeight, or 0 when there is no template.
        /// </summary>
        public static double CupBarHeightMm(LabelElem e, LabelFormat f)
        {
            if (e != null && e.HeightMm > 0) return e.HeightMm;
            if (e != null && e.SizeMm > 0) return e.SizeMm;
            return f == null ? 0 : f.BarcodeHeight;
        }

        /// <summary>
        /// Returns "" only when the price key is missing or s is null; a unit is appended after a
        /// slash, e.g. price 12 and unit "杯" give "¥12.00/杯".
        /// </summary>
        public static string CupPriceText(JObject s)
        {
            if (s == null || s["price"] == null) return "";
            string unit = JStr(s, "unit");
            return "¥" + Money(EscPos.Num(s, "price")) + (unit.Length > 0 ? "/" + unit : "");
        }

        /// <summary>
        /// A null object, a missing key or a JSON null all yield ""; any other token is turned into
        /// its string form and trimmed.
        /// </summary>
        static string JStr(JObject s, string key)
        {
            if (s == null) return "";
            JToken t = s[key];
            return t != null && t.Type != JTokenType.Null ? t.ToString().Trim() : "";
        }

        // ---- 标签（自动缩放）----
        public static string CpclLabel(LabelFormat f, string name, string barcode, double price, int paperWidth) =>
            CpclLabel(f, Data(name, barcode, price, ""), paperWidth);

        /// <summary>
        /// 标签 CPCL（含单位角标）。自定义摆放时按各元素的位置/字号逐个落位（所见即所得），
        /// 设了元素宽度的文字按该宽度截断；否则按固定三行布局（名称/条码/价格）。
        /// </summary>
        public static string CpclLabel(LabelFormat f, JObject data, int paperWidth)
        {
            // paperWidth = 当前真实打印纸宽（点），PW 用它；未给出时按模板 WidthMm 换算。
            int wDots = paperWidth > 0 ? paperWidth : f.WidthMm * LabelFormat.DotsPerMm;
            // The header height is at least 240 dots; PW uses the paper width passed in, or the
            // template width when none is given.
            var sb = new StringBuilder();
            sb.Append("! 0 200 200 ").Append(Math.Max(240, f.HeightMm * LabelFormat.DotsPerMm)).Append(" 1\r\n");
            sb.Append("PW ").Append(wDots).Append("\r\n");
            string name = JStr(data, "name"), barcode = JStr(data, "barcode"), unit = JStr(data, "unit");
            double price = EscPos.Num(data, "price");
            if (f.CustomLayout)
            {
                foreach (LabelElem e in f.Elems)
                {
                    if (e == null || !e.Visible) continue;
                    int x = Math.Max(0, (int)Math.Round(e.XMm * LabelFormat.DotsPerMm));
                    int y = Math.Max(0, (int)Math.Round(e.YMm * LabelFormat.DotsPerMm));
                    if ("barcode".Equals(e.Key))
                    {
                        if (barcode.Length > 0 && e.SizeMm > 0)
                            sb.Append("B 128 ").Append(ModuleDots(barcode, WidthDotsOf(e))).Append(" 1 ")
                              .Append(BarHeightDotsOf(e)).Append(" ").Append(x).Append(" ").Append(y).Append(" 90 ").Append(barcode).Append("\r\n");
                        continue;
                    }
                    string text = ElemText(e, name, price, unit);
                    if (text.Length == 0) continue;
                    // The font is chosen by HeightMm when it is set, else by SizeMm; above 6 mm
                    // selects the larger font with scale-4 width rules.
                    bool big = (e.HeightMm > 0 ? e.HeightMm : e.SizeMm) > 6;
                    int widthDots = WidthDotsOf(e);
                    // Text is trimmed only when the element has its own width; otherwise it is
                    // sent as is.
                    if (widthDots > 0) text = TrimToWidth(text, big ? 4 : 1, widthDots);
                    sb.Append(big ? "T 55" : "T 7").Append(" 0 ").Append(x).Append(" ").Append(y).Append(" ").Append(text).Append("\r\n");
                    if (e.Bold)
                        sb.Append(big ? "T 55" : "T 7").Append(" 0 ").Append(x + BoldOffsetDots).Append(" ").Append(y).Append(" ").Append(text).Append("\r\n");
                }
            }
            else
            {
                // Fixed three-row layout: the name at y = 20 stepping 40, a 60-dot-high barcode
                // stepping 90, then the price.
                int y = 20;
                if (f.ShowName && !string.IsNullOrEmpty(name))
                {
                    sb.Append("T 7 0 20 ").Append(y).Append(" ").Append(TrimToWidth(name, 1, wDots - 40)).Append("\r\n");
                    y += 40;
                }
                if (f.ShowBarcode && !string.IsNullOrEmpty(barcode))
                {
                    sb.Append("B 128 2 1 60 40 ").Append(y).Append(" 90 ").Append(barcode).Append("\r\n");
                    y += 90;
                }
                if (f.ShowPrice)
                {
                    // The price uses the larger font when PriceSize exceeds 6.
                    sb.Append(f.PriceSize > 6 ? "T 55" : "T 7").Append(" 0 20 ").Append(y).Append(" ¥").Append(Money(price)).Append("\r\n");
                }
            }
            sb.Append("FORM\r\n");
            sb.Append("PRINT\r\n");
            return sb.ToString();
        }

        /// <summary>旧 TSPL 打印路径兼容入口（默认 40×30，按可用宽度自动缩小）。</summary>
        public static string TsplPriceTag(string name, string barcode, double price, int widthMm = 40, int heightMm = 30)
        {
            // Builds a LegacyFormat template, then uses the normal TSPL path; options not set
            // there keep LabelFormat's defaults.
            var f = LegacyFormat(widthMm, heightMm);
            return TsplLabel(f, name, barcode, price);
        }

        /// <summary>旧 CPCL 打印路径兼容入口（40×30 模板）；纸宽由调用方给出。</summary>
        public static string CpclPriceTag(string name, string barcode, double price, int paperWidth = 320)
        {
            // Always uses a 40×30 mm template; only the paper width varies.
            var f = LegacyFormat(40, 30);
            return CpclLabel(f, name, barcode, price, paperWidth);
        }

        /// <summary>
        /// Template for the legacy entry points: name, price and barcode on, a 10 mm code 128
        /// barcode and a 2 mm gap.
        /// </summary>
        static LabelFormat LegacyFormat(int widthMm, int heightMm) => new LabelFormat
        {
            WidthMm = widthMm,
            HeightMm = heightMm,
            NameSize = 3,
            PriceSize = 6,
            BarcodeHeight = 10,
            BarcodeType = "128",
            GapMm = 2,
            ShowName = true,
            ShowPrice = true,
            ShowBarcode = true
        };

        /// <summary>
        /// TSPL 单行文字：按 wDots-16 的可用宽度截断（附省略号），可水平居中（左边距不小于 8 点），
        /// 返回下一行的 y（行高 24×倍率，行间距 6 点）。
        /// </summary>
        static int TsplText(StringBuilder sb, int y, string text, int scale, int wDots, bool center)
        {
            string fit = TrimToWidth(text, scale, wDots - 16);
            int x = 8;
            // Example: wDots 320 and "AB" at scale 2 measure 48 dots, so x = (320 − 48) / 2 = 136;
            // text wider than the label is clamped to x = 8.
            if (center) { x = (wDots - DisplayWidth(fit, scale)) / 2; if (x < 8) x = 8; }
            TsplTextAt(sb, x, y, fit, scale);
            return y + 24 * scale + 6;
        }

        /// <summary>
        /// Same scale on both axes, used everywhere except the custom label layout.
        /// </summary>
        static void TsplTextAt(StringBuilder sb, int x, int y, string text, int scale) =>
            TsplTextAt(sb, x, y, text, scale, scale);

        /// <summary>带横/竖倍率的文字行（自定义摆放时每个元素落到指定的宽/高倍率）。</summary>
        static void TsplTextAt(StringBuilder sb, int x, int y, string text, int xMul, int yMul) =>
            sb.Append("TEXT ").Append(x).Append(",").Append(y).Append(",\"TSS24.BF2\",0,")
              .Append(xMul).Append(",").Append(yMul).Append(",\"").Append(Escape(text)).Append("\"\r\n");

        /// <summary>按倍率逐字符累计宽度，超出 availDots 时截断（可附省略号）。</summary>
        static string TrimToWidth(string text, int scale, int availDots, bool ellipsis = true)
        {
            // Null becomes ""; a zero or negative limit returns the text untrimmed rather than
            // empty.
            if (string.IsNullOrEmpty(text) || availDots <= 0) return text ?? "";
            int w = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Example: "ABCDE" at scale 1 within 50 dots reaches 48 after four characters; the
                // fifth would make 60, so the result is "ABCD…".
                int cw = Wide(text[i]) ? 24 * scale : 12 * scale;
                if (w + cw > availDots)
                    return ellipsis ? text.Substring(0, i) + "…" : text.Substring(0, i);
                w += cw;
            }
            return text;
        }

        static int DisplayWidth(string text, int scale)
        {
            int w = 0;
            // Uses the same per-character widths as TrimToWidth, so a fit checked here matches
            // what TrimToWidth would keep.
            foreach (char c in text) w += Wide(c) ? 24 * scale : 12 * scale;
            return w;
        }

        /// <summary>
        /// Characters in these code-point ranges count as double width; everything else, including
        /// "…", counts as single width.
        /// </summary>
        static bool Wide(char c) =>
            c >= 0x1100 && c <= 0x115F || c >= 0x2E80 && c <= 0xA4CF || c >= 0xAC00 && c <= 0xD7A3 ||
            c >= 0xF900 && c <= 0xFAFF || c >= 0xFE30 && c <= 0xFE4F || c >= 0xFF00 && c <= 0xFF60 || c >= 0xFFE0 && c <= 0xFFE6;

        /// <summary>TSPL 条码横向居中：条码宽度随字符数变化，无法居中则按基本边距从左起。</summary>
        static int CenterBarcode(int wDots, int dataLen)
        {
            // Example: wDots 320 and an 8-character code give 8 × 22 + 35 = 211, so the barcode
            // starts at (320 − 211) / 2 = 54; a result below 8 is raised to 8.
            int barModules = dataLen * 22 + 35;
            int start = (wDots - barModules) / 2;
            return start < 8 ? 8 : start;
        }

        /// <summary>按配置返回条码类型；EAN13 仅在 13 位纯数字时生效，否则回退 128（兼容旧模板）。</summary>
        static string BarType(LabelFormat f, string barcode)
        {
            if ("EAN13".Equals(f.BarcodeType, StringComparison.OrdinalIgnoreCase))
            {
                // EAN13 is kept only for exactly 13 ASCII digits; a 12-digit code or any non-digit
                // falls back to 128.
                bool digits = barcode.Length == 13;
                foreach (char c in barcode) if (c < '0' || c > '9') { digits = false; break; }
                if (digits) return "EAN13";
            }
            return "128";
        }

        /// <summary>TSPL 字符串转义：反斜杠与双引号。</summary>
        static string Escape(string s) => s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"");

        /// <summary>
        /// The invariant culture always gives two decimals with a dot, e.g. 3.5 → "3.50", whatever
        /// the machine's locale.
        /// </summary>
        static string Money(double price) => price.ToString("F2", CultureInfo.InvariantCulture);
    }
}
