/*
 * Builds ESC/POS byte streams for a drink cup sticker, a sales receipt, a recharge slip and a
 * shift-handover slip from loosely typed JObject input. Each builder collects small byte arrays in
 * a list and Concat joins them into one buffer: an init command, alignment and character-size
 * commands, UTF-8 text lines that each end in a newline, an optional Code128 barcode, then a feed
 * and a cut. Str, Num, ToInt and Show read fields so that a missing or JSON-null key gives an
 * empty string, zero or true. Column layout is measured in display cells through DisplayWidth and
 * Wide. The line width is 48 cells when the "width" field reads "80" and 32 otherwise.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// ESC/POS 流打印。
    /// 要点：80mm→48 字符/58mm→32 字符（按显示宽度计算，CJK 计 2）。
    /// </summary>
    public static class EscPos
    {
        /// <summary>
        /// ESC @ resets the printer to its power-on state, so settings left by an earlier job do
        /// not carry over; every builder here starts with it.
        /// </summary>
        public static byte[] Init() { return new byte[] { 0x1B, 0x40 }; }
        /// <summary>
        /// Always appends a newline, so each call prints one line and Text("") prints a blank one.
        /// Bytes are UTF-8, while layout helpers count display cells, not bytes.
        /// </summary>
        public static byte[] Text(string s) { return System.Text.Encoding.UTF8.GetBytes(s + "\n"); }
        /// <summary>
        /// ESC d n prints and feeds n lines; n is cast to a byte, so values above 255 wrap.
        /// </summary>
        public static byte[] Feed(int n) { return new byte[] { 0x1B, 0x64, (byte)n }; }
        /// <summary>
        /// GS V cut command, added at the end of every slip built here.
        /// </summary>
        public static byte[] Cut() { return new byte[] { 0x1D, 0x56, 0x42, 0x00 }; }
        public static byte[] Drawer() { return new byte[] { 0x1B, 0x70, 0x00, 0x13, 0xFA }; }
        public static byte[] DoubleSize() { return new byte[] { 0x1D, 0x21, 0x11 }; }
        public static byte[] NormalSize() { return new byte[] { 0x1D, 0x21, 0x00 }; }
        /// <summary>
        /// Sizes the result in one pass and copies in a second, keeping argument order. Zero parts
        /// give an empty array, and a null part throws.
        /// </summary>
        public static byte[] Concat(params byte[][] parts)
        {
            int len = 0;
            foreach (byte[] p in parts) len += p.Length;
            byte[] all = new byte[len];
            int pos = 0;
            foreach (byte[] p in parts) { System.Buffer.BlockCopy(p, 0, all, pos, p.Length); pos += p.Length; }
            return all;
        }

        /// <summary>
        /// GS k 73 [n] Data — Code128 条码。
        /// 非 ASCII 转 ?；超过 255 字节截断。
        /// </summary>
        public static byte[] Barcode128(string data)
        {
            // A null string is treated as empty.
            byte[] d = System.Text.Encoding.ASCII.GetBytes(data ?? "");
            // Empty data returns no bytes, so callers can append the result without checking and
            // nothing is printed.
            if (d.Length == 0) return new byte[0];
            // The length byte n holds at most 255 and counts the 2-byte code-set selector "{B",
            // so data is cut to 253 bytes before it is written after the 6-byte header.
            if (d.Length > 253) { byte[] t = new byte[253]; System.Array.Copy(d, t, 253); d = t; }
            // Example: "A123" gives 1D 6B 49 06 7B 42 followed by the four data bytes, where 06 is
            // 4 data bytes plus the 2-byte selector.
            return Concat(new byte[] { 0x1D, 0x6B, 0x49, (byte)(d.Length + 2), 0x7B, 0x42 }, d);
        }

        #region 饮品封套贴
        /// <summary>杯贴：80mm 按 48 字符宽，其余按 32 字符宽。</summary>
        public static byte[] CupSticker(JObject s)
        {
            // The value must read exactly "80" (a JSON number 80 also reads as "80"). A missing
            // value or anything else, such as "58" or "80mm", gives 32.
            bool w48 = "80" == Str(s, "width");
            int width = w48 ? 48 : 32;
            var parts = new List<byte[]>();
            parts.Add(Init());
            // ESC a 1 centres every line that follows until the left-alignment command near the
            // end.
            parts.Add(new byte[] { 0x1B, 0x61, 0x01 });                // 居中

            // 取餐号（最大，业务核心字段）
            string pickup = Str(s, "pickup");
            // The pickup number gets the largest print mode and no Center padding. The mode is
            // reset right after so later lines print at normal size.
            if (pickup.Length > 0)
            {
                parts.Add(new byte[] { 0x1B, 0x21, 0x30 });            // ESC ! 倍宽+倍高
                parts.Add(Text(pickup));
                parts.Add(new byte[] { 0x1B, 0x21, 0x00 });
            }

            string item = Str(s, "item");
            // The item name is only double height, so character width is unchanged and Center with
            // the normal width still lines it up.
            if (item.Length > 0)
            {
                parts.Add(new byte[] { 0x1B, 0x21, 0x10 });            // 倍高
                parts.Add(Text(Center(item, width)));
                parts.Add(new byte[] { 0x1B, 0x21, 0x00 });
            }
            string remark = Str(s, "remark");
            if (remark.Length > 0) parts.Add(Text(Center(remark, width)));

            // An empty string from LabelRender.CupPriceText skips the price line.
            string priceLine = LabelRender.CupPriceText(s);
            if (priceLine.Length > 0) parts.Add(Text(Center(priceLine, width)));

            // Blank line separating the text block from the barcode and order details.
            parts.Add(Text(""));
            string bc = Str(s, "barcode");
            if (bc.Length > 0) parts.Add(Barcode128(bc));
            string orderNo = Str(s, "orderNo");
            if (orderNo.Length > 0) parts.Add(Text("单号: " + orderNo));
            string time = Str(s, "time");
            if (time.Length > 0) parts.Add(Text(time));

            // ESC a 0 restores left alignment so the printer is not left centred for the next job.
            parts.Add(new byte[] { 0x1B, 0x61, 0x00 });
            parts.Add(Feed(3));
            parts.Add(Cut());
            return Concat(parts.ToArray());
        }
        /// <summary>
        /// Decodes the whole stream, control bytes included, back into a string so its text can be
        /// inspected.
        /// </summary>
        internal static string CupStickerText(JObject s) { return System.Text.Encoding.UTF8.GetString(CupSticker(s)); }
        #endregion

        #region 小票
        /// <summary>
        /// Joins the list from ReceiptParts. Shift and Recharge do the same with their own part
        /// lists, and each Text variant decodes the bytes with UTF-8.
        /// </summary>
        public static byte[] Receipt(JObject r) { return Concat(ReceiptParts(r).ToArray()); }
        internal static string ReceiptText(JObject r) { return System.Text.Encoding.UTF8.GetString(Receipt(r)); }
        public static byte[] Shift(JObject r) { return Concat(ShiftParts(r).ToArray()); }
        internal static string ShiftText(JObject r) { return System.Text.Encoding.UTF8.GetString(Shift(r)); }

        /// <summary>充值小票字节流。</summary>
        public static byte[] Recharge(JObject r) { return Concat(RechargeParts(r).ToArray()); }
        internal static string RechargeText(JObject r) { return System.Text.Encoding.UTF8.GetString(Recharge(r)); }

        /// <summary>四舍五入到 0.01（防浮点误差）。</summary>
        private static double R2(double v) { return System.Math.Floor(v * 100 + 0.5) / 100d; }

        /// <summary>
        /// Lays out the receipt from top to bottom: large centred shop name, order header lines, a
        /// four-column item table, a money summary with two entries per line, then centred footer,
        /// address and phone. A blank shop name falls back to a fixed title.
        /// </summary>
        private static List<byte[]> ReceiptParts(JObject r)
        {
            bool w48 = "80" == Str(r, "width");
            int width = w48 ? 48 : 32;
            string shopName = NonEmpty(Str(r, "shopName"), "示例收银小票");
            var parts = new List<byte[]>();
            parts.Add(Init());
            parts.Add(new byte[] { 0x1B, 0x61, 0x01 });                    // 居中
            parts.Add(new byte[] { 0x1B, 0x21, 0x30 });                    // 倍宽+倍高
            parts.Add(Text(shopName));
            parts.Add(new byte[] { 0x1B, 0x21, 0x00 });
            parts.Add(new byte[] { 0x1B, 0x61, 0x00 });                    // 左对齐
            parts.Add(Text(""));

            // The order number line is printed even when the field is missing, leaving only the
            // label.
            parts.Add(Text("单号: " + Str(r, "orderNo")));
            string pickup = Str(r, "pickupNo");
            if (pickup.Length > 0) parts.Add(Text("取餐号: " + pickup));
            string table = Str(r, "tableName");
            if (table.Length > 0)
            {
                // The cast drops any fraction, and a zero or missing guest count leaves only the
                // table name.
                int gc = (int)Num(r, "guestCount");
                parts.Add(Text("桌号: " + table + (gc > 0 ? "  " + gc + " 人" : "")));
            }
            // Show returns true for a missing or null flag, so these lines print unless the flag
            // is explicitly false.
            if (Show(r, "showTime")) parts.Add(Text("时间: " + Str(r, "createTime")));
            if (Show(r, "showOperator")) parts.Add(Text("收银员: " + Str(r, "operator")));
            string memberPhone = Str(r, "memberPhone");
            // The member line needs both the flag and a non-empty phone.
            if (Show(r, "showMember") && memberPhone.Length > 0) parts.Add(Text("会员: " + memberPhone));
            parts.Add(Text(Repeat('-', width)));

            // 商品明细（有原价合计时按原价显示，赠品/兑换品除外）
            bool promo = Num(r, "origTotal") > 0;
            JToken items = r["items"];
            // A missing or null items field skips the table and its header. Otherwise the value
            // must be an array of objects for the cast and the loop.
            if (items != null && items.Type != JTokenType.Null)
            {
                // —— 等宽四列：商品名（含「（赠）」等标记）/ 数量 / 单价 / 金额 ——
                int colQty = 4, colPrice = width == 48 ? 8 : 7, colAmt = width == 48 ? 9 : 8;
                // Example: width 48 gives 48-4-8-9-1 = 26 cells for the name, and width 32 gives
                // 32-4-7-8-1 = 12. The 1 is the space written after the name column.
                int nameW = width - colQty - colPrice - colAmt - 1;
                parts.Add(Text(PadRightDisplay("商品", nameW) + " " + PadLeft("数量", colQty) + PadLeft("单价", colPrice) + PadLeft("金额", colAmt)));
                foreach (JObject it in (JArray)items)
                {
                    // Each flag is true only for an explicit true; missing or null counts as
                    // false.
                    bool isWeight = it["isWeight"] != null && it["isWeight"].Type != JTokenType.Null && ((bool?)it["isWeight"]).GetValueOrDefault(false);
                    bool isGift = it["isGift"] != null && it["isGift"].Type != JTokenType.Null && ((bool?)it["isGift"]).GetValueOrDefault(false);
                    bool isExchange = it["isExchange"] != null && it["isExchange"].Type != JTokenType.Null && ((bool?)it["isExchange"]).GetValueOrDefault(false);
                    string qtyText = GarnoVik.Core.Common.CsvUtil.Fmt(Num(it, "qty")) + (isWeight ? "kg" : "");
                    string nameText = Str(it, "name") + (isGift ? "（赠）" : (isExchange ? "（兑）" : ""));
                    double priceNum = Num(it, "price"), subtotalNum = Num(it, "subtotal");
                    double origPrice = Num(it, "origPrice");
                    // When the order has an original total, normal lines show the undiscounted
                    // price. Gifts and exchanged items keep their own price and subtotal.
                    if (promo && !isGift && !isExchange && origPrice > 0)
                    {
                        // The subtotal is recomputed rather than read. Example: origPrice 12.5 and
                        // qty 3 give R2(37.5) = 37.5 even if the discounted subtotal was 30. R2 is
                        // floor(v*100+0.5)/100, so 12.3456 gives 12.35 and -0.125 gives -0.12.
                        priceNum = origPrice; subtotalNum = R2(origPrice * Num(it, "qty"));
                    }
                    // Only the name column is cut to fit. Quantity, price and amount are
                    // left-padded but never cut, so a value wider than its column pushes the rest
                    // of the row right.
                    string row = PadRightDisplay(nameText, nameW) + " " + PadLeft(qtyText, colQty)
                               + PadLeft(GarnoVik.Core.Common.CsvUtil.Fmt(priceNum), colPrice)
                               + PadLeft(GarnoVik.Core.Common.CsvUtil.Fmt(subtotalNum), colAmt);
                    parts.Add(Text(row));
                }
            }
            parts.Add(Text(Repeat('-', width)));

            // 金额摘要（两两一行）
            var kv = new List<string>();
            double payable = Num(r, "payable");
            double origTotal = Num(r, "origTotal");
            // Without an original total the plain total is used, so the 合计 line matches whichever
            // prices the table showed.
            if (origTotal <= 0) origTotal = Num(r, "total");
            kv.Add("合计: " + GarnoVik.Core.Common.CsvUtil.Fmt(origTotal));
            double memberCut = Num(r, "memberCut");
            string memberBenefit = Str(r, "memberBenefit");
            // Rounding is what remains after subtracting the discount and payable from the total.
            // Example: total 100, discount 10, payable 89.5 gives 0.5, printed as a 抹零 reduction.
            double rounding = R2(Num(r, "total") - Num(r, "discount") - payable);
            if (Show(r, "showDiscount"))
            {
                if (memberCut > 0 && memberBenefit.Length > 0) kv.Add(memberBenefit + ": -" + GarnoVik.Core.Common.CsvUtil.Fmt(memberCut));
                // The discount shown is what lies between the original total and payable once the
                // member cut and rounding are removed. Example: origTotal 105, memberCut 5,
                // payable 89.5, rounding 0.5 gives 10. A result of 0.004 or less prints as zero.
                double discountToShow = R2(origTotal - memberCut - payable - rounding);
                kv.Add("优惠: " + (discountToShow > 0.004 ? "-" + GarnoVik.Core.Common.CsvUtil.Fmt(discountToShow) : GarnoVik.Core.Common.CsvUtil.Fmt(0d)));
            }
            // Amounts within 0.004 of zero count as none. A positive rounding is shown with a
            // minus sign and a negative one with a plus.
            if (System.Math.Abs(rounding) > 0.004) kv.Add("抹零: " + (rounding > 0 ? "-" : "+") + GarnoVik.Core.Common.CsvUtil.Fmt(System.Math.Abs(rounding)));
            double pointsPaid = Num(r, "pointsPaid");
            if (pointsPaid > 0.004) kv.Add("积分兑换: " + GarnoVik.Core.Common.CsvUtil.Fmt(pointsPaid) + " 分");
            kv.Add("实收: " + GarnoVik.Core.Common.CsvUtil.Fmt(payable));
            if (Show(r, "showPayMethod")) kv.Add("支付方式: " + Str(r, "payMethod"));
            // Entries are paired, with the left one padded to half the width (24 or 16 cells), and
            // an odd last entry gets its own line. PadCell does not cut, so a left entry at or
            // over half the width runs straight into the right one.
            for (int i = 0; i < kv.Count; i += 2)
            {
                if (i + 1 < kv.Count) parts.Add(Text(PadCell(kv[i], width / 2) + kv[i + 1]));
                else parts.Add(Text(kv[i]));
            }

            parts.Add(Text(""));
            // A blank footer falls back to a fixed thank-you line, whereas the recharge and shift
            // slips omit a blank footer.
            string footer = NonEmpty(Str(r, "footerText"), "谢谢惠顾");
            parts.Add(Text(Center(footer, width)));
            string addr = Str(r, "shopAddress");
            if (addr.Length > 0) parts.Add(Text(Center(addr, width)));
            string phone = Str(r, "shopPhone");
            if (phone.Length > 0) parts.Add(Text(Center("电话: " + phone, width)));

            parts.Add(Feed(3));
            parts.Add(Cut());
            return parts;
        }

        /// <summary>充值小票：充值金额 / 赠送 / 支付方式 / 余额。</summary>
        private static List<byte[]> RechargeParts(JObject r)
        {
            // Same width rule and large centred shop name as the receipt, with a fixed slip title
            // under it before switching to left alignment.
            bool w48 = "80" == Str(r, "width");
            int width = w48 ? 48 : 32;
            string shopName = NonEmpty(Str(r, "shopName"), "示例收银");
            var parts = new List<byte[]>();
            parts.Add(Init());
            parts.Add(new byte[] { 0x1B, 0x61, 0x01 });
            parts.Add(new byte[] { 0x1B, 0x21, 0x30 });
            parts.Add(Text(shopName));
            parts.Add(new byte[] { 0x1B, 0x21, 0x00 });
            parts.Add(Text("充值单"));
            parts.Add(new byte[] { 0x1B, 0x61, 0x00 });
            string printTime = Str(r, "printTime");
            if (printTime.Length > 0) parts.Add(Text("时间: " + printTime));
            parts.Add(Text("操作员: " + Str(r, "operator")));
            parts.Add(Text(Repeat('-', width)));
            string phone = Str(r, "memberPhone");
            string name = Str(r, "memberName");
            // The member line is always printed, and the name is appended only when present.
            parts.Add(Text("会员: " + phone + (name.Length == 0 ? "" : " " + name)));
            parts.Add(Text("充值金额: " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(r, "amount")) + " 元"));
            // The bonus line appears only when positive. Amount and balance always print, as zero
            // when missing.
            if (Num(r, "bonus") > 0) parts.Add(Text("赠送金额: " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(r, "bonus")) + " 元"));
            string payMethod = Str(r, "payMethod");
            if (payMethod.Length > 0) parts.Add(Text("支付方式: " + payMethod));
            parts.Add(Text("当前余额: " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(r, "balance")) + " 元"));
            parts.Add(Text(Repeat('-', width)));
            string footer = Str(r, "footerText");
            if (footer.Length > 0) parts.Add(Text(Center(footer, width)));
            string addr = Str(r, "shopAddress");
            if (addr.Length > 0) parts.Add(Text(Center(addr, width)));
            string phone2 = Str(r, "shopPhone");
            if (phone2.Length > 0) parts.Add(Text(Center("电话: " + phone2, width)));
            parts.Add(Feed(3));
            parts.Add(Cut());
            return parts;
        }

        /// <summary>交班小票：销售汇总、按支付方式收款、退货、会员充值/退款。</summary>
        private static List<byte[]> ShiftParts(JObject r)
        {
            // Counts go through ToInt and money through Num, so missing fields print as 0 rather
            // than being skipped.
            bool w48 = "80" == Str(r, "width");
            int width = w48 ? 48 : 32;
            string shopName = NonEmpty(Str(r, "shopName"), "示例收银");
            var parts = new List<byte[]>();
            parts.Add(Init());
            parts.Add(new byte[] { 0x1B, 0x61, 0x01 });
            parts.Add(new byte[] { 0x1B, 0x21, 0x30 });
            parts.Add(Text(shopName));
            parts.Add(new byte[] { 0x1B, 0x21, 0x00 });
            parts.Add(Text("交班单"));
            parts.Add(new byte[] { 0x1B, 0x61, 0x00 });
            parts.Add(Text("操作员: " + Str(r, "operator")));
            parts.Add(Text("日期: " + Str(r, "date")));
            string printTime = Str(r, "printTime");
            if (printTime.Length > 0) parts.Add(Text("打印时间: " + printTime));
            parts.Add(Text(Repeat('-', width)));
            parts.Add(Text("销售单数: " + ToInt(r, "saleCount") + " 笔"));
            parts.Add(Text("销售额: " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(r, "saleTotal")) + " 元"));
            parts.Add(Text("实收合计: " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(r, "salePayable")) + " 元"));
            parts.Add(Text("-- 收款方式 --"));
            // A missing or null payRows prints a placeholder instead of method lines; any other
            // value must be an array of objects.
            JArray payArr = (r["payRows"] != null && r["payRows"].Type != JTokenType.Null) ? (JArray)r["payRows"] : null;
            if (payArr == null || payArr.Count == 0) parts.Add(Text("暂无收款"));
            else foreach (JObject p in payArr) parts.Add(Text(Str(p, "method") + ": " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(p, "amount")) + " 元"));
            parts.Add(Text("优惠券抵扣: " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(r, "couponCut")) + " 元"));
            parts.Add(Text("-- 退货 / 会员 --"));
            parts.Add(Text("退货: " + ToInt(r, "refundCount") + " 笔 " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(r, "refundAmount")) + " 元"));
            JArray refundArr = (r["refundRows"] != null && r["refundRows"].Type != JTokenType.Null) ? (JArray)r["refundRows"] : null;
            // Per-method refund lines are indented under the refund total and omitted entirely
            // when refundRows is absent.
            if (refundArr != null) foreach (JObject p in refundArr) parts.Add(Text("  " + Str(p, "method") + ": " + ToInt(p, "count") + " 笔 " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(p, "amount")) + " 元"));
            parts.Add(Text("会员充值: " + ToInt(r, "rechargeCount") + " 笔 " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(r, "rechargeAmount")) + " 元"));
            // The member refund line appears only when its count or its amount is positive.
            if (ToInt(r, "rechargeRefundCount") > 0 || Num(r, "rechargeRefundAmount") > 0)
                parts.Add(Text("会员退款: " + ToInt(r, "rechargeRefundCount") + " 笔 " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(r, "rechargeRefundAmount")) + " 元"));
            if (Num(r, "saleRefundBalance") > 0) parts.Add(Text("退货退回余额: " + GarnoVik.Core.Common.CsvUtil.Fmt(Num(r, "saleRefundBalance")) + " 元"));
            parts.Add(Text(Repeat('-', width)));
            string footer = Str(r, "footerText");
            if (footer.Length > 0) parts.Add(Text(Center(footer, width)));
            string addr = Str(r, "shopAddress");
            if (addr.Length > 0) parts.Add(Text(Center(addr, width)));
            string phone = Str(r, "shopPhone");
            if (phone.Length > 0) parts.Add(Text(Center("电话: " + phone, width)));
            parts.Add(Feed(3));
            parts.Add(Cut());
            return parts;
        }
        #endregion

        #region 排版辅助
        /// <summary>按显示宽度居中（左侧补空格）。</summary>
        internal static string Center(string s, int width)
        {
            // Only left padding is added, and integer division puts any odd cell on the right.
            // Example: width 32 and "谢谢惠顾" (8 cells) gives pad 12. Text as wide as the line or
            // wider is returned unchanged, not cut.
            int pad = (width - DisplayWidth(s)) / 2;
            if (pad <= 0) return s;
            return Repeat(' ', pad) + s;
        }
        internal static string Repeat(char c, int n) { return new string(c, n); }

        /// <summary>按显示宽度强制右补空格（CJK=2）。超过 width 停止。</summary>
        internal static string PadRightDisplay(string s, int width)
        {
            // Stops at the first character that would overflow, so a wide character with only one
            // cell left is dropped and the gap becomes a space. Example: width 12 and "A" plus six
            // CJK characters keeps "A" and five of them (11 cells), then adds one space.
            var sb = new System.Text.StringBuilder();
            int used = 0;
            foreach (char ch in s)
            {
                int cw = Wide(ch) ? 2 : 1;
                if (used + cw > width) break;
                sb.Append(ch); used += cw;
            }
            while (used < width) { sb.Append(' '); used++; }
            return sb.ToString();
        }
        /// <summary>
        /// Right-aligns by display width; input already at or over width is returned as is, not
        /// cut.
        /// </summary>
        internal static string PadLeft(string s, int width)
        {
            int w = DisplayWidth(s);
            if (w < width) return Repeat(' ', width - w) + s;
            return s;
        }
        /// <summary>
        /// Left-aligns by display width, padding on the right; like PadLeft it never cuts.
        /// </summary>
        internal static string PadCell(string s, int width)
        {
            int w = DisplayWidth(s);
            if (w < width) return s + Repeat(' ', width - w);
            return s;
        }
        /// <summary>东亚宽字符（CJK 等）计 2，其余计 1。</summary>
        internal static bool Wide(char c)
        {
            // Tests one UTF-16 unit against fixed ranges. A character outside the BMP arrives as
            // two surrogate units that fall outside every range, so DisplayWidth counts it as 2
            // narrow cells.
            return (c >= 0x2e80 && c <= 0xa4cf) || (c >= 0xac00 && c <= 0xd7a3)
                || (c >= 0xf900 && c <= 0xfaff) || (c >= 0xfe30 && c <= 0xfe4f)
                || (c >= 0xff00 && c <= 0xff60) || (c >= 0xffe0 && c <= 0xffe6);
        }
        /// <summary>
        /// Sum of Wide cells per UTF-16 unit; an empty string gives 0.
        /// </summary>
        internal static int DisplayWidth(string s)
        {
            int w = 0;
            foreach (char ch in s) w += Wide(ch) ? 2 : 1;
            return w;
        }
        #endregion

        private static string NonEmpty(string s, string def)
        {
            // Whitespace-only counts as empty, but a non-empty value is returned untrimmed.
            if (s == null || s.Trim().Length == 0) return def;
            return s;
        }
        /// <summary>
        /// A JSON string yields its value, and other tokens yield their text, for example the
        /// number 80 gives "80".
        /// </summary>
        internal static string Str(JObject o, string k) { JToken t = o[k]; return (t != null && t.Type != JTokenType.Null) ? t.ToString() : ""; }
        /// <summary>
        /// Missing or null gives 0. Otherwise Newtonsoft converts the token, so numeric strings are
        /// read as numbers.
        /// </summary>
        internal static double Num(JObject o, string k) { JToken t = o[k]; return (t != null && t.Type != JTokenType.Null) ? t.Value<double>() : 0; }
        internal static int ToInt(JObject o, string k) { JToken t = o[k]; return (t != null && t.Type != JTokenType.Null) ? t.Value<int>() : 0; }
        /// <summary>
        /// Missing or null means show; only a value that converts to false hides the line.
        /// </summary>
        internal static bool Show(JObject o, string k) { JToken t = o[k]; return t == null || t.Type == JTokenType.Null || t.Value<bool>(); }
    }
}
