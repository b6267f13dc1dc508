/*
 * Builds the ESC/POS byte stream for one kitchen ticket from an order JSON object, a
 * station/printer name and the dish lines. The three-argument overload passes a null format, and
 * the four-argument overload replaces that with KitchenFormat.Default(). It renders one ticket
 * through RenderOne and repeats those bytes once for each copy. RenderOne writes a header block, a
 * dashed rule, one line per dish, a closing rule, then a feed and a cut.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Common;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// 厨打小票 ESC/POS 渲染。打印格式（开关 + 份数）从 KitchenFormat 取。
    /// </summary>
    public static class KitchenTicket
    {
        public static byte[] Render(JObject order, string printerName, List<KitchenLine> lines)
        {
            return Render(order, printerName, lines, null);
        }

        public static byte[] Render(JObject order, string printerName, List<KitchenLine> lines, KitchenFormat format)
        {
            if (format == null) format = KitchenFormat.Default();
            // Copies of 0 or below count as 1, so every call yields at least one ticket; with
            // Copies = 3 the same ticket bytes are joined three times.
            int copies = format.Copies < 1 ? 1 : format.Copies;
            byte[] one = RenderOne(order, printerName, lines, format);
            if (copies == 1) return one;
            var all = new List<byte[]>();
            // Each copy already ends with its own feed and cut from RenderOne, so repeated copies
            // come out as separate tickets.
            for (int i = 0; i < copies; i++) all.Add(one);
            return EscPos.Concat(all.ToArray());
        }

        private static byte[] RenderOne(JObject order, string printerName, List<KitchenLine> lines, KitchenFormat format)
        {
            var p = new List<byte[]>();
            p.Add(EscPos.Init());
            // ESC a 1 centres the text, and ESC ! 0x30 turns on double height and width; both are
            // reset right after the name so the lines below print normal size and left-aligned.
            p.Add(new byte[] { 0x1B, 0x61, 0x01 });          // 居中
            p.Add(new byte[] { 0x1B, 0x21, 0x30 });          // 总高倍+总宽倍
            p.Add(EscPos.Text(printerName));
            p.Add(new byte[] { 0x1B, 0x21, 0x00 });
            p.Add(new byte[] { 0x1B, 0x61, 0x00 });          // 左对齐

            if (format.ShowOrderNo)
                p.Add(EscPos.Text("单号: " + EscPos.Str(order, "orderNo")));

            string tableName = EscPos.Str(order, "tableName");
            if (tableName.Length > 0)
            {
                p.Add(new byte[] { 0x1B, 0x61, 0x01 });
                p.Add(new byte[] { 0x1B, 0x21, 0x30 });
                p.Add(EscPos.Text(tableName));
                p.Add(new byte[] { 0x1B, 0x21, 0x00 });
                p.Add(new byte[] { 0x1B, 0x61, 0x00 });
                // Truncated to int; a guest count of zero or below prints nothing.
                int guest = (int)EscPos.Num(order, "guestCount");
                if (guest > 0) p.Add(EscPos.Text("人数: " + guest));
            }

            string create = EscPos.Str(order, "createTime");
            // Printed only when the format allows it and the order carries a non-empty value.
            if (format.ShowTime && create.Length > 0) p.Add(EscPos.Text("时间: " + create));

            string pickup = EscPos.Str(order, "pickupNo");
            if (format.ShowPickup && pickup.Length > 0) p.Add(EscPos.Text("取餐号: " + pickup));

            // The 32-character rule is fixed and does not follow the paper width.
            p.Add(EscPos.Text(EscPos.Repeat('-', 32)));

            // 菜品字号：2=倍高(ESC ! 0x10)
            if (format.ItemSize == 2) p.Add(new byte[] { 0x1B, 0x21, 0x10 });

            foreach (KitchenLine l in lines)
            {
                // Weighed dishes get a "kg" suffix after the formatted quantity.
                string q = CsvUtil.Fmt(l.Qty) + (l.IsWeight ? "kg" : "");
                p.Add(EscPos.Text(l.Name + " x" + q));
            }

            // Restores normal size before the closing rule when the dish lines were enlarged.
            if (format.ItemSize == 2) p.Add(new byte[] { 0x1B, 0x21, 0x00 });

            p.Add(EscPos.Text(EscPos.Repeat('-', 32)));
            p.Add(EscPos.Feed(3));
            p.Add(EscPos.Cut());
            return EscPos.Concat(p.ToArray());
        }
    }
}
