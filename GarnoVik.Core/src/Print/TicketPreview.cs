using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GarnoVik.Core.Print
{
    /// <summary>ESC/POS 流 → 一行行票面(纯解析，Core 层，无 UI)。供票面预览用：
    /// 将 EscPos 渲染结果解出可见文本行 + 对齐/字号/条码/切纸/走纸。</summary>
    public sealed class TicketPreviewLine
    {
        /// <summary>可见文本(按 UTF-8 解码)。</summary>
        public string Text { get; set; }
        /// <summary>0 左 / 1 中。</summary>
        public int Align { get; set; }
        /// <summary>0 普通 / 1 宽一倍 / 2 宽高一倍。</summary>
        public int Size { get; set; }
        public bool IsBarcode { get; set; }
        public bool IsCut { get; set; }
        public bool IsFeed { get; set; }
    }

    public static class TicketPreview
    {
        /// <summary>把 ESC/POS 字节流解析成可见文本行。支持 GS V 切纸 / ESC d n 走纸 / ESC ! 字号 / ESC a 对齐 /
        /// GS k 条码 / LF 换行。其它控制符安全跳过。</summary>
        public static List<TicketPreviewLine> Parse(byte[] stream)
        {
            List<TicketPreviewLine> lines = new List<TicketPreviewLine>();
            if (stream == null || stream.Length == 0) return lines;
            int align = 0, size = 0;
            List<byte> cur = new List<byte>();
            for (int i = 0; i < stream.Length; i++)
            {
                byte b = stream[i];
                // A trailing lone ESC or GS byte falls through and is added to the text as a plain
                // byte.
                if (b == 0x1B && i + 1 < stream.Length)
                {
                    byte c = stream[i + 1];
                    if (c == 0x40) { i++; continue; }                                    // ESC @ 初始化
                    if (c == 0x61 && i + 2 < stream.Length) { align = (stream[i + 2] == 1) ? 1 : 0; i += 2; continue; }  // ESC a
                    // Bits 0x10 and 0x20 together mean size 2; 0x10 alone means 1; 0x20 alone
                    // (height only) counts as normal size.
                    if (c == 0x21 && i + 2 < stream.Length) { byte n = stream[i + 2]; size = (n & 0x30) == 0x30 ? 2 : ((n & 0x10) != 0 ? 1 : 0); i += 2; continue; } // ESC !
                    // ESC d n adds n feed lines; the blank compaction later trims them to at most
                    // StripMaxBlankGap.
                    if (c == 0x64 && i + 2 < stream.Length) { int n = stream[i + 2]; for (int r = 0; r < n; r++) lines.Add(new TicketPreviewLine { IsFeed = true }); i += 2; continue; } // ESC d 走纸
                    if (c == 0x70) { i += 4; continue; }                                  // ESC p 钱箱等，跳过
                    if ((c == 0x45 || c == 0x2D || c == 0x47 || c == 0x4D || c == 0x74 || c == 0x7B || c == 0x4A || c == 0x52 || c == 0x20 || c == 0x33 || c == 0x56 || c == 0x72) && i + 2 < stream.Length) { i += 2; continue; }  // 单参数 ESC 命令，跳过
                    i++; continue;
                }
                if (b == 0x1D && i + 1 < stream.Length)
                {
                    byte c = stream[i + 1];
                    // GS V is skipped as the four bytes GS V m n that EscPos.Cut writes.
                    if (c == 0x56) { lines.Add(new TicketPreviewLine { IsCut = true }); i += 3; continue; }  // GS V
                    if (c == 0x6B && i + 3 < stream.Length && stream[i + 2] == 0x49)      // GS k 条码载荷
                    {
                        int len = stream[i + 3];
                        // The barcode length is clamped to the bytes left, so a truncated stream
                        // cannot read past the end.
                        int n = Math.Min(len, stream.Length - i - 4);
                        // The code-set selector "{B" that opens the data is not part of the value.
                        int sel = n >= 2 && stream[i + 4] == 0x7B ? 2 : 0;
                        lines.Add(new TicketPreviewLine { IsBarcode = true, Text = Encoding.ASCII.GetString(stream, i + 4 + sel, n - sel), Align = align });
                        // The skip uses the declared length, not the clamped one; the loop bound
                        // stops parsing at the end.
                        i += 3 + len; continue;
                    }
                    i++; continue;
                }
                if (b == 0x0A) { lines.Add(new TicketPreviewLine { Text = Encoding.UTF8.GetString(cur.ToArray()), Align = align, Size = size }); cur.Clear(); continue; }
                cur.Add(b);
            }
            // Text left after the last LF is kept as a line with the last align and size in
            // effect.
            if (cur.Count > 0) lines.Add(new TicketPreviewLine { Text = Encoding.UTF8.GetString(cur.ToArray()), Align = align, Size = size });
            return CompactBlank(lines);   // 大片连续空白压缩
        }

        /// <summary>把连续空白行(走纸或纯空白文本)压成最多 StripMaxBlankGap 行，多出的丢弃。</summary>
        private static List<TicketPreviewLine> CompactBlank(List<TicketPreviewLine> lines)
        {
            List<TicketPreviewLine> kept = new List<TicketPreviewLine>(lines.Count);
            int blanks = 0;
            foreach (TicketPreviewLine ln in lines)
            {
                // A line with null text that is not a feed (a barcode without text, or a cut) is
                // not treated as blank.
                bool blank = ln.IsFeed || (ln.Text != null && ln.Text.Trim().Length == 0);
                if (blank) { blanks++; if (blanks > StripMaxBlankGap) continue; }
                else blanks = 0;
                kept.Add(ln);
            }
            return kept;
        }

        /// <summary>空白压缩时保留的连续空白行数上限。</summary>
        private const int StripMaxBlankGap = 2;
    }
}
