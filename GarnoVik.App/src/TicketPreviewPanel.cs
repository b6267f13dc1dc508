/*
 * Two WinForms panels draw on-screen approximations of printer output. The ticket panel turns a
 * byte stream into parsed lines with TicketPreview.Parse and draws them on a strip of paper whose
 * width comes from a fixed character cell. The label panel scales a LabelPreviewModel, whose
 * positions are in printer dots, so the whole label fits the panel. In both panels the barcodes
 * are bar patterns whose length comes from the data length only, not an encoding of the data.
 * Callers pass data through ShowTicket or ShowLabel, which store it and invalidate, and OnPaint
 * redraws from that stored state, including on every resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GarnoVik.Core.Print;

namespace GarnoVik.App
{
    /// <summary>对应设置里的小票预览：58mm 按 32 格、80mm 按 48 格，字号层级/条码/切纸线有样式。</summary>
    internal class TicketPreviewPanel : Panel
    {
        /// <summary>
        /// Starting with an empty list lets a paint before ShowTicket draw blank paper.
        /// </summary>
        private List<TicketPreviewLine> _lines = new List<TicketPreviewLine>();
        private int _cols = 32;

        public TicketPreviewPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = UiKit.SurfaceAlt;
        }

        public void ShowTicket(byte[] utf8Stream, int widthMm)
        {
            // Only a width of exactly 80 gives 48 columns, and any other value, such as 58 or 76,
            // gives 32.
            _cols = widthMm == 80 ? 48 : 32;
            _lines = TicketPreview.Parse(utf8Stream);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            int cell = UiKit.Dpi(7);
            int rowH = UiKit.Dpi(18);
            int bigRowH = UiKit.Dpi(36);
            // The paper width is the columns times the cell plus margins. If Dpi returns its
            // argument, 48 columns give 48*7+16 = 352 px.
            int paperW = _cols * cell + UiKit.Dpi(16);
            int left = (Width - paperW) / 2;
            // When the panel is narrower than the paper, the left margin is held at 8 scaled px
            // and the paper runs off the right edge.
            if (left < UiKit.Dpi(8)) left = UiKit.Dpi(8);
            int y = UiKit.Dpi(12);

            // The paper starts 8 px above the first row and runs to the panel bottom, and the grey
            // line marks its top edge.
            using (var pb = new SolidBrush(Color.White))
                g.FillRectangle(pb, left, y - UiKit.Dpi(8), paperW, Height - y + UiKit.Dpi(8));
            using (var pen = new Pen(Color.FromArgb(210, 214, 220)))
                g.DrawLine(pen, left, y - UiKit.Dpi(8), left + paperW, y - UiKit.Dpi(8));

            int x = left + UiKit.Dpi(8);
            // The text-area width is shared by cut lines and barcode centring.
            int fullW = _cols * cell;
            using (var f = new Font("宋体", UiKit.Dpi(12), FontStyle.Regular, GraphicsUnit.Pixel))
            using (var big = new Font("宋体", UiKit.Dpi(24), FontStyle.Bold, GraphicsUnit.Pixel))
            using (var dark = new SolidBrush(Color.FromArgb(35, 38, 42)))
            using (var dim = new SolidBrush(Color.FromArgb(150, 155, 162)))
            {
                foreach (var line in _lines)
                {
                    // Lines that would start below the panel are skipped, and so are all lines
                    // after them.
                    if (y > Height) break;
                    if (line.IsCut)
                    {
                        using (var pen = new Pen(dim.Color) { DashStyle = DashStyle.Dash })
                            g.DrawLine(pen, x, y + rowH / 2, x + fullW, y + rowH / 2);
                        g.DrawString("✂", f, dim, x + fullW / 2 - UiKit.Dpi(6), y + UiKit.Dpi(2));
                        y += rowH + UiKit.Dpi(6);
                        continue;
                    }
                    if (line.IsBarcode) { y = DrawBarcode(g, line.Text, x, y, fullW, f, dim, line.Align == 1); continue; }
                    // Feeds and empty text only add a 6 px gap, smaller than a text row.
                    if (line.IsFeed || string.IsNullOrEmpty(line.Text)) { y += UiKit.Dpi(6); continue; }
                    // Every size of 1 or more gets the same bold font at twice the row height,
                    // drawn 2 px higher.
                    if (line.Size >= 1)
                    {
                        g.DrawString(line.Text, big, dark, x, y - UiKit.Dpi(2));
                        y += bigRowH;
                    }
                    else
                    {
                        g.DrawString(line.Text, f, dark, x, y);
                        y += rowH;
                    }
                }
            }
        }

        /// <summary>
        /// The bar count comes from the data length and is clamped to 18..64. A length of 5 gives
        /// 5*4+8 = 28 bars, a length of 2 gives 18, and a length of 20 gives 64. codeW is only an
        /// estimate used for centring. Every 7th bar is three modules wide, other multiples of 3
        /// are two, the rest are one, and each bar is followed by a one-module gap. The caption
        /// always starts at x, and the returned y sits below it.
        /// </summary>
        private int DrawBarcode(Graphics g, string data, int x, int y, int w, Font font, Brush dim, bool center)
        {
            data = data ?? "";
            int module = Math.Max(1, UiKit.Dpi(2));     // 单个条宽（预览像素）
            int n = Math.Min(64, Math.Max(18, data.Length * 4 + 8));   // 值越长越宽
            int codeW = n * module * 2;
            int sx = center ? x + Math.Max(0, (w - codeW) / 2) : x;
            int height = UiKit.Dpi(34);
            using (var ink = new SolidBrush(Color.FromArgb(35, 38, 42)))
            {
                for (int i = 0; i < n; i++)
                {
                    int mw = (i % 7 == 0) ? module * 3 : (i % 3 == 0) ? module * 2 : module;
                    g.FillRectangle(ink, sx, y, mw, height);
                    sx += mw + module;
                }
            }
            int textY = y + height + UiKit.Dpi(2);
            g.DrawString(data, font, dim, x, textY);
            return textY + UiKit.Dpi(18);
        }
    }

    /// <summary>标签预览：TSPL 排版图元按「点 / 8」还原到画布，和标签纸尺寸成比例。</summary>
    internal class LabelPreviewPanel : Panel
    {
        /// <summary>
        /// The model stays null until ShowLabel is called, and OnPaint draws nothing until then.
        /// </summary>
        private LabelPreviewModel _model;

        public LabelPreviewPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = UiKit.SurfaceAlt;
        }

        public void ShowLabel(LabelPreviewModel model)
        {
            _model = model;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_model == null || _model.WidthMm <= 0 || _model.HeightMm <= 0) return;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = UiKit.Dpi(16);
            // Scale is pixels per mm, the smaller of the fits for width and height. The height fit
            // adds a gap of at least 2 mm and uses three pads. For a 40x30 mm label with a 2 mm
            // gap on a 400x300 panel (pad 16), the fits are 9.2 and 7.875, so the scale is 7.875.
            float scale = Math.Min(((float)Width - pad * 2) / _model.WidthMm,
                                   ((float)Height - pad * 3) / (_model.HeightMm + Math.Max(2, _model.GapMm)));
            int lw = (int)(_model.WidthMm * scale);
            int lh = (int)(_model.HeightMm * scale);
            int x = (Width - lw) / 2;
            int y = (Height - lh) / 2;

            // The translucent shadow is drawn first and offset by 2 px, so the paper hides all of
            // it except the lower-right edge.
            using (var shadow = new SolidBrush(Color.FromArgb(30, 0, 0, 0)))
                g.FillRectangle(shadow, x + UiKit.Dpi(2), y + UiKit.Dpi(2), lw, lh);
            using (var paper = new SolidBrush(Color.White))
                g.FillRectangle(paper, x, y, lw, lh);
            using (var edge = new Pen(Color.FromArgb(200, 205, 212)))
                g.DrawRectangle(edge, x, y, lw, lh);
            using (var gapPen = new Pen(Color.FromArgb(170, 176, 184)))
            {
                // The gap line is drawn half the scaled gap below the label, but at least 3 scaled
                // px.
                int gy = y + lh + Math.Max(UiKit.Dpi(3), (int)(_model.GapMm * scale / 2));
                g.DrawLine(gapPen, x, gy, x + lw, gy);
            }

            using (var ink = new SolidBrush(Color.FromArgb(30, 33, 38)))
            using (var mute = new SolidBrush(Color.FromArgb(120, 126, 134)))
            {
                foreach (var t in _model.Texts)
                {
                    // A ScaleY of zero or less falls back to the X multiplier.
                    int sy = t.ScaleY > 0 ? t.ScaleY : t.Scale;
                    // Dots divided by 8 become mm, and mm times scale become px. With a multiplier
                    // of 2 and a scale of 7.875 this gives 24*2/8*7.875 = 47.25 px. Text below 4
                    // px is skipped.
                    float fontPx = 24f * Math.Max(1, sy) / 8f * scale;   // 24 号固件字为 24×24 点
                    if (fontPx < 4f) continue;
                    using (var font = new Font("微软雅黑", fontPx, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        float tx = x + (t.X / 8f) * scale;
                        float ty = y + (t.Y / 8f) * scale;
                        // 横向缩放：X 与 Y 倍数不同时按比例拉伸文字
                        float stretchX = (float)Math.Max(1, t.Scale) / Math.Max(1, sy);
                        // Saving and restoring confine the translate and stretch to this one
                        // string.
                        var st = g.Save();
                        g.TranslateTransform(tx, ty);
                        g.ScaleTransform(stretchX, 1f);
                        g.DrawString(t.Text, font, ink, 0, 0);
                        g.Restore(st);
                    }
                }
                foreach (var b in _model.Barcodes)
                {
                    int barH = (int)((b.HeightDots / 8f) * scale);
                    int barX = x + (int)(b.X / 8f * scale);
                    int barY = y + (int)(b.Y / 8f * scale);
                    int module = b.ModuleDots <= 0 ? 2 : b.ModuleDots;   // 单位是打印点，不是像素
                    // The estimated width in dots is (len*22+35)*module/2. For 6 characters with
                    // module 2 that is 167 dots, converted to px in the next line.
                    int n = ((b.Data ?? "").Length * 22 + 35) * module / 2;
                    int codeW = Math.Max(UiKit.Dpi(10), (int)(n / 8f * scale));
                    int mw = Math.Max(1, (int)(module / 8f * scale));
                    bool dark = true;
                    // Dark bars and spaces alternate. The loop stops at the estimated width, one
                    // module short of the label's right edge, or after 400 steps.
                    for (int sx = barX, i = 0; sx < barX + codeW && sx < x + lw - mw && i < 400; i++)
                    {
                        int iw = dark ? ((i % 5 == 0) ? mw * 3 : mw) : mw;
                        if (dark)
                        {
                            using (var bar = new SolidBrush(Color.FromArgb(30, 33, 38)))
                                g.FillRectangle(bar, sx, barY, iw, barH);
                        }
                        // A bar advances by its own width plus one module, and a space then adds
                        // one more module, so each gap is two modules.
                        sx += iw + (dark ? mw : 0); dark = !dark;
                    }
                    // The caption is 28% of the bar height, at least 4 px, and sits just under the
                    // bars.
                    using (var font = new Font("宋体", Math.Max(4f, barH * 0.28f), FontStyle.Regular, GraphicsUnit.Pixel))
                        g.DrawString(b.Data ?? "", font, mute, barX, barY + barH + 1);
                }
            }
        }
    }
}
