/*
 * Paints a clickable rounded card whose fill, text and border colors come from one of three
 * states: disabled, a caller-set FillBack, or the default theme colors. Mouse enter and leave set
 * _hover and invalidate, so OnPaint reruns with the new state, and enabling or disabling also
 * repaints. An optional Accent adds a short vertical bar near the left edge, and the text is
 * centered with an ellipsis.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarnoVik.App
{
    /// <summary>支付方式选择卡：圆角卡片，悬停态用主色描边。</summary>
    internal class PayCard : Control
    {
        /// <summary>
        /// True between mouse enter and leave; only OnPaint reads it, to pick the hover colors.
        /// </summary>
        private bool _hover;

        /// <summary>
        /// When non-empty, a vertical bar in this color is drawn near the left edge; it is grey
        /// while the card is disabled.
        /// </summary>
        public Color Accent { get; set; } = Color.Empty;

        public PayCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
                | ControlStyles.StandardDoubleClick | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        /// <summary>卡片底色/胶囊底色；为空时按悬停状态取默认。</summary>
        public Color FillBack { get; set; } = Color.Empty;
        /// <summary>文字颜色；为空时按是否设置底色取默认。</summary>
        public Color TextColor { get; set; } = Color.Empty;
        /// <summary>圆角：默认 14，胶囊传大值。</summary>
        public int Radius { get; set; } = 14;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // This color shows outside the rounded corners; a parent's color is used only when
            // fully opaque, otherwise the card background.
            Color surface = Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : UiKit.CardBg;
            using (SolidBrush sb = new SolidBrush(surface)) g.FillRectangle(sb, ClientRectangle);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            bool enabled = Enabled;
            Color fill, text, border;
            if (!enabled)
            {
                fill = UiKit.BtnDisabledBg; text = UiKit.BtnDisabledFg; border = UiKit.BtnBorder;  // 禁用发灰
            }
            else if (!FillBack.IsEmpty)
            {
                // Hover lightens a custom fill by 12 per channel through Tint; the border equals
                // the fill, so no separate outline shows.
                fill = _hover ? Tint(FillBack, 12) : FillBack;
                text = TextColor.IsEmpty ? Color.White : TextColor;
                border = fill;
            }
            else
            {
                fill = _hover ? UiKit.PrimaryLight : UiKit.SurfaceAlt;
                text = TextColor.IsEmpty ? UiKit.TextMain : TextColor;
                border = _hover ? UiKit.Primary : UiKit.BtnBorder;
            }

            // Width-1 and Height-1 keep the 1px outline inside the client area, and Math.Max(2, …)
            // keeps the path valid at tiny sizes; the radius is DPI-scaled.
            using (System.Drawing.Drawing2D.GraphicsPath path = UiKit.RoundedRect(new Rectangle(0, 0, Math.Max(2, Width - 1), Math.Max(2, Height - 1)), UiKit.Dpi(Radius)))
            {
                using (SolidBrush sb = new SolidBrush(fill)) g.FillPath(sb, path);
                using (Pen pen = new Pen(border)) g.DrawPath(pen, path);
            }
            Rectangle textRect = ClientRectangle;
            if (!Accent.IsEmpty)
            {
                int barWidth = Math.Max(3, UiKit.Dpi(4));
                // The bar is at least three widths tall, or 42% of the height; e.g. Height 60
                // gives (int)25.2 = 25.
                int barHeight = Math.Max(barWidth * 3, (int)(Height * 0.42));
                using (System.Drawing.Drawing2D.GraphicsPath bar = UiKit.RoundedRect(
                    new Rectangle(UiKit.Dpi(13), (Height - barHeight) / 2, barWidth, barHeight), barWidth / 2))
                using (SolidBrush sb = new SolidBrush(enabled ? Accent : UiKit.BtnDisabledFg)) g.FillPath(sb, bar);
            }
            // Text is centered in the whole client rectangle; the accent bar does not shift it.
            TextRenderer.DrawText(g, Text, Font, textRect, text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Adds delta to each RGB channel, capped at 255, and builds an opaque color; e.g. (250,
        /// 100, 0) with 12 gives (255, 112, 12).
        /// </summary>
        private static Color Tint(Color c, int delta)
        {
            return Color.FromArgb(Math.Min(255, c.R + delta), Math.Min(255, c.G + delta), Math.Min(255, c.B + delta));
        }
    }
}
