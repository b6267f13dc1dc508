/*
 * Provides two small owner-drawn icon controls. WindowCapButton paints a close cross or a minimize
 * dash, and fills its box with a hover color on mouse-over. ThemeIconButton paints a round hover
 * highlight and one of three icons; its Theme kind shows a sun in dark mode and a moon in light
 * mode. Each keeps a _hover flag that mouse enter and leave toggle before invalidating, and each
 * scales strokes and sizes by its current Height against a design height of 56 or 40.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarnoVik.App
{
    /// <summary>窗口标题栏按钮：关闭（×）或最小化（—），自绘以适配主题。</summary>
    internal class WindowCapButton : Control
    {
        /// <summary>
        /// Fixed at construction: true draws the cross and uses the close hover color, false draws
        /// the dash.
        /// </summary>
        private readonly bool _close;
        private bool _hover;
        public WindowCapButton(bool close)
        {
            _close = close;
            // 46x56 is the design size; OnPaint scales by Height/56, so a taller button gets a
            // thicker stroke and a larger icon.
            Width = 46; Height = 56;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Without hover the box takes the card color; on hover it takes a fixed color for
            // close and UiKit.Elevated for minimize.
            using (SolidBrush sb = new SolidBrush(!_hover ? UiKit.CardBg
                    : _close ? Color.FromArgb(232, 17, 35) : UiKit.Elevated))
                g.FillRectangle(sb, ClientRectangle);
            // The icon is white only on a hovered close button; otherwise it uses the secondary
            // text color.
            Color fg = _hover && _close ? Color.White : UiKit.TextSub;
            float scale = Height / 56f;
            using (Pen pen = new Pen(fg, 1.6f * scale))
            {
                int cx = Width / 2, cy = Height / 2;
                // r is the half-size of the cross and half is half the dash length; at Height 56
                // they are 6 and 7 pixels, and at 112 they are 12 and 14.
                int r = (int)Math.Round(6 * scale);
                int half = (int)Math.Round(7f * scale);
                if (_close)
                {
                    g.DrawLine(pen, cx - r, cy - r, cx + r, cy + r);
                    g.DrawLine(pen, cx - r, cy + r, cx + r, cy - r);
                }
                else
                {
                    g.DrawLine(pen, cx - half, cy, cx + half, cy);
                }
            }
        }
    }

    /// <summary>圆形图标按钮；背景取父容器色（父容器透明时取卡片色）。</summary>
    internal sealed class ThemeIconButton : Control
    {
        /// <summary>主题切换 / 外观设置 / 更多菜单：三种几何图标。</summary>
        public enum Kind { Theme, Gear, Menu }
        /// <summary>
        /// Fixed at construction; only the Theme icon still varies, with UiKit.IsDark at paint
        /// time.
        /// </summary>
        private readonly Kind _kind;
        private bool _hover;

        public ThemeIconButton(Kind kind)
        {
            _kind = kind;
            // TabStop false keeps the button out of keyboard tab order.
            Width = 40; Height = 40; Cursor = Cursors.Hand; TabStop = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // An opaque parent's color fills the square corners; a translucent or transparent
            // parent falls back to the card color.
            Color surface = Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : UiKit.CardBg;
            using (SolidBrush sb = new SolidBrush(surface)) g.FillRectangle(sb, ClientRectangle);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            int cx = Width / 2, cy = Height / 2;
            // k scales the 40-pixel design to the current height, and every icon size and pen
            // width is multiplied by it.
            float k = Height / 40f;
            if (_hover)
            {
                // The hover circle is inset 3 design pixels; at 40x40 it is a 33x33 ellipse at (3,
                // 3).
                int inset = (int)Math.Round(3 * k);
                using (SolidBrush sb = new SolidBrush(UiKit.Elevated))
                    g.FillEllipse(sb, inset, inset, Width - inset * 2 - 1, Height - inset * 2 - 1);
            }
            Color fg = _hover ? UiKit.Primary : UiKit.TextSub;
            // Theme shows the sun in dark mode and the moon in light mode.
            if (_kind == Kind.Gear) PaintGear(g, cx, cy, k, fg);
            else if (_kind == Kind.Menu) PaintMenu(g, cx, cy, k, fg);
            else if (UiKit.IsDark) PaintSun(g, cx, cy, k, fg);
            else PaintMoon(g, cx, cy, k, fg);
            // base.OnPaint runs after the custom drawing, so Paint event handlers draw on top of
            // it.
            base.OnPaint(e);
        }

        private static void PaintMoon(Graphics g, int cx, int cy, float k, Color fg)
        {
            // The moon is a 270° arc starting at 45°, drawn with a thick 6.4k round-capped pen;
            // the 90° gap on the right side makes the thick ring read as a crescent.
            int roundedRadius = (int)Math.Round(7 * k);
            using (System.Drawing.Drawing2D.GraphicsPath crescent = new System.Drawing.Drawing2D.GraphicsPath())
            {
                crescent.AddArc(cx - roundedRadius, cy - roundedRadius, roundedRadius * 2, roundedRadius * 2, 45f, 270f);
                using (Pen pen = new Pen(fg, 6.4f * k)
                {
                    StartCap = System.Drawing.Drawing2D.LineCap.Round,
                    EndCap = System.Drawing.Drawing2D.LineCap.Round
                })
                    g.DrawPath(pen, crescent);
            }
        }

        private static void PaintSun(Graphics g, int cx, int cy, float k, Color fg)
        {
            // The sun is a filled disc of radius 4k with eight rays, one every 45°, running from
            // 6.8k to 9.2k from the center.
            int centerRadius = (int)Math.Round(4 * k);
            using (SolidBrush sb = new SolidBrush(fg))
                g.FillEllipse(sb, cx - centerRadius, cy - centerRadius, centerRadius * 2, centerRadius * 2);
            using (Pen pen = new Pen(fg, 1.7f * k))
            {
                int inner = (int)Math.Round(6.8f * k), outer = (int)Math.Round(9.2f * k);
                for (int i = 0; i < 8; i++)
                {
                    double angle = Math.PI / 4 * i;
                    g.DrawLine(pen, cx + (float)(Math.Cos(angle) * inner), cy + (float)(Math.Sin(angle) * inner),
                        cx + (float)(Math.Cos(angle) * outer), cy + (float)(Math.Sin(angle) * outer));
                }
            }
        }

        private static void PaintMenu(Graphics g, int cx, int cy, float k, Color fg)
        {
            // Three round-capped horizontal lines, each 18k wide, at cy-5k, cy and cy+5k.
            int span = (int)Math.Round(9 * k), step = (int)Math.Round(5 * k);
            using (Pen pen = new Pen(fg, 2.2f * k) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                for (int i = -1; i <= 1; i++) g.DrawLine(pen, cx - span, cy + i * step, cx + span, cy + i * step);
        }

        private static void PaintGear(Graphics g, int cx, int cy, float k, Color fg)
        {
            // The gear is a ring of radius 5.6k with eight teeth offset by 22.5° (π/8); each tooth
            // runs from 4.6k to 7.8k, so it starts inside the ring and sticks out past it.
            int r = (int)Math.Round(5.6f * k);
            using (Pen pen = new Pen(fg, 2.8f * k))
                g.DrawEllipse(pen, cx - r, cy - r, r * 2, r * 2);
            using (Pen pen = new Pen(fg, 2.6f * k) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
            {
                int inner = (int)Math.Round(4.6f * k), outer = (int)Math.Round(7.8f * k);
                for (int i = 0; i < 8; i++)
                {
                    double a = Math.PI / 4 * i + Math.PI / 8;
                    g.DrawLine(pen, cx + (float)(Math.Cos(a) * inner), cy + (float)(Math.Sin(a) * inner),
                        cx + (float)(Math.Cos(a) * outer), cy + (float)(Math.Sin(a) * outer));
                }
            }
        }

    }
}
