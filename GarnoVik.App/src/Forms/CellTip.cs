/*
 * Shows a tooltip of the form "header：text" when the mouse rests over a Details-view ListView cell
 * whose text is wider than its column. Attach wires the list's mouse events to Hover. Hover
 * hit-tests the point into a row and column, measures the cell text, and then shows or hides one
 * ToolTip. The shown field remembers the current text, so moving within the same cell does not
 * re-show it. The first column never gets a tip, and row geometry falls back to an estimate when
 * item bounds report zero height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarnoVik.App.Forms
{
    /// <summary>
    /// 订单 ListView 的单元格提示：鼠标悬到文字被截断的格子时，提示「列名：全文」。
    /// </summary>
    internal sealed class CellTip : IDisposable
    {
        /// <summary>
        /// Display time in milliseconds, used both as the ToolTip's AutoPopDelay and as the
        /// duration passed to Show.
        /// </summary>
        private const Int32 PopMs = 12_000;

        /// <summary>文字与格子左右边沿的留白，用于判断文字是否超出格宽。</summary>
        internal static Int32 Pad => UiKit.Dpi(6);

        /// <summary>
        /// Text of the tip currently displayed, or empty when hidden; Hover compares new text
        /// against it to avoid re-showing.
        /// </summary>
        private string shown = "";
        private readonly ListView list;
        private readonly ToolTip tip;

        /// <summary>
        /// Private, so instances come only from Attach, which also hooks up the events.
        /// </summary>
        private CellTip(ListView list, ToolTip tip)
        {
            this.list = list;
            this.tip = tip;
        }

        /// <summary>
        /// 给 ListView 挂上单元格提示：订阅 MouseMove / MouseLeave，列表释放时一并释放 ToolTip。
        /// </summary>
        /// <param name="list">要挂提示的 ListView（View=Details）。</param>
        internal static CellTip Attach(ListView list)
        {
            ToolTip tip = new ToolTip
            {
                InitialDelay = 200, // 悬停多久才出现
                ReshowDelay = 60,   // 格子跳进跳出不闪
                AutoPopDelay = CellTip.PopMs,
            };
            CellTip cell = new CellTip(list, tip);
            list.MouseMove += delegate(object s, MouseEventArgs e) { cell.Hover(e.Location); };
            // Leaving the list hovers a point outside every cell, which yields empty text and
            // hides any visible tip.
            list.MouseLeave += delegate { cell.Hover(new Point(-1, -1)); };
            // The ToolTip is disposed along with the list, in addition to through Dispose.
            list.Disposed += delegate { tip.Dispose(); };
            return cell;
        }

        /// <summary>
        /// 鼠标悬到表格的某一格。连续扫过同一格时不重复显示。
        /// </summary>
        internal void Hover(Point pt)
        {
            string text = CellTip.TextAt(this.list, pt);
            // No tip applies at this point: hide only if one is visible, then reset shown.
            if (text.Length == 0)
            {
                if (this.shown.Length > 0) { this.shown = ""; this.tip.Hide(this.list); }
                return;
            }
            if (text == this.shown) return;    // 同一格不重显
            this.shown = text;
            // The tip is placed below and to the right of the cursor: Dpi(14) to the right, and
            // one font height plus Dpi(6) down.
            this.tip.Show(text,
                this.list,
                new Point(pt.X + UiKit.Dpi(14), pt.Y + this.list.Font.Height + UiKit.Dpi(6)),
                CellTip.PopMs);
        }

        /// <summary>返回当前正显示的提示文字（供测试用）。</summary>
        internal string ShownForTest() { return this.shown; }
        public void Dispose() { this.tip.Dispose(); }

        /// <summary>客户区坐标命中的格子文字被截断时返回提示文字；否则返回 ""。</summary>
        internal static string TextAt(ListView list, Point pt)
        {
            Int32 row, col;
            // row and col are meaningful only when Hit returns true.
            if (!CellTip.Hit(list, pt, out row, out col)) return "";
            if (col == 0) return "";      // 首列不提示
            ListViewItem it = list.Items[row];
            string text = col == 0 ? it.Text : (col < it.SubItems.Count ? it.SubItems[col].Text : "");
            // The check is against the column width; for example, text measuring 120 plus a Pad of
            // 6 against a 110-wide column counts as truncated.
            Int32 w = list.Columns[col].Width;
            if (!CellTip.Truncated(list, text, w)) return "";
            string head = list.Columns[col].Text ?? "";
            // An empty header yields the bare text without the separator.
            return head.Length > 0 ? (head + "：" + text) : text;
        }

        /// <summary>
        /// 文字按列表字体单行测量，加上留白后是否超出给定宽度。
        /// </summary>
        internal static bool Truncated(ListView list, string text, Int32 width)
        {
            // Null or empty text is never treated as truncated.
            if (string.IsNullOrEmpty(text)) return false;
            // Size.Empty measures without a size limit, and NoPadding drops the renderer's own
            // padding, so Pad accounts for the cell margins instead.
            return TextRenderer.MeasureText(text, list.Font, Size.Empty,
                       TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + CellTip.Pad > width;
        }

        /// <summary>客户区坐标 → 行/列下标。不在任何一格时返回 false。</summary>
        internal static bool Hit(ListView list, Point pt, out Int32 row, out Int32 col)
        {
            // Both outputs start at -1, so callers see -1 on every false return.
            row = col = -1;
            if (list == null || list.View != View.Details || list.Columns.Count == 0 || list.Items.Count == 0) return false;
            for (Int32 i = 0; i < list.Items.Count; i++)
            {
                Rectangle r = CellTip.RowRect(list, i);
                // Rows are scanned top to bottom, so a point above the current row falls in the
                // header or a gap, and the search stops early.
                if (pt.Y < r.Top) return false;
                if (pt.Y < r.Bottom)
                {
                    Int32 x = 0;
                    // Column widths are summed in collection order from x 0; for example, widths
                    // 80 and 120 put X 150 in column 1.
                    for (Int32 column = 0; column < list.Columns.Count; column++)
                    {
                        Int32 w = list.Columns[column].Width;
                        if (pt.X >= x && pt.X < x + w) { row = i; col = column; return true; }
                        x += w;
                    }
                    // The point is inside a row but right of the last column, so it is in no cell.
                    return false;
                }
            }
            return false;
        }

        /// <summary>(行,列) 对应的格子矩形（客户区坐标）。</summary>
        internal static Rectangle CellRect(ListView list, Int32 row, Int32 col)
        {
            Rectangle r = CellTip.RowRect(list, row);
            Int32 x = 0;
            // Sums the widths of the columns before col; a col beyond the column count gets zero
            // width.
            for (Int32 i = 0; i < col && i < list.Columns.Count; i++) x += list.Columns[i].Width;
            Int32 w = col < list.Columns.Count ? list.Columns[col].Width : 0;
            return new Rectangle(x, r.Top, w, r.Height);
        }

        /// <summary>格子的中心点。</summary>
        internal static Point CenterOf(Rectangle cell)
        {
            // Math.Max keeps the point at least one pixel inside the cell, even for zero-size
            // cells.
            return new Point(cell.Left + Math.Max(1, cell.Width / 2),
                             cell.Top + Math.Max(1, cell.Height / 2));
        }

        private static Rectangle RowRect(ListView list, Int32 row)
        {
            // Bounds 高度为 0 时按字高估算行位置
            Rectangle r = list.Items[row].Bounds;
            // The row spans from x 0 across the summed column widths, not the visible client
            // width.
            if (r.Height > 0) return new Rectangle(0, r.Top, CellTip.TotalWidth(list), r.Height);
            // The estimated height is at least 16, and row + 1 leaves one row height for the
            // header; for example, a height of 20 puts row 0 at y 20.
            Int32 h = Math.Max(16, list.Font.Height + UiKit.Dpi(4));
            return new Rectangle(0, h * (row + 1), CellTip.TotalWidth(list), h);
        }

        private static Int32 TotalWidth(ListView list)
        {
            Int32 s = 0;
            for (Int32 i = 0; i < list.Columns.Count; i++) s += list.Columns[i].Width;
            return s;
        }
    }
}
