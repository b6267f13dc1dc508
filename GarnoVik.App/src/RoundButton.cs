/*
 * Owner-draws a flat button as a rounded shape with a solid or left-to-right gradient fill, an
 * optional left accent bar, an optional line icon before the text, and wrapped or ellipsized text.
 * OnPaint recomputes everything on each paint from the properties and the _hover flag, which mouse
 * enter and leave set before invalidating. The corner shape comes from EffectiveRadius, hover
 * colors come from HoverBack or from Hover (which depends on UiKit.IsDark), and the icon comes
 * from DrawButtonGlyph switching on Glyph. Disabled buttons drop the gradient and use fixed grey
 * UiKit colors.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarnoVik.App
{
    /// <summary>设计系统按钮：主按钮（渐变+圆角）/ 危险按钮 / 轮廓按钮。</summary>
    internal class RoundButton : Button
    {
        /// <summary>
        /// Set on mouse enter and cleared on leave; OnPaint uses it to choose the hover fill and
        /// the hover gradient end.
        /// </summary>
        private bool _hover;

        /// <summary>
        /// Icon drawn before the text; ignored when None or when MultiLine is set.
        /// </summary>
        public ButtonGlyph Glyph { get; set; }
        /// <summary>
        /// Switches text from single-line ellipsis to word wrap, and turns off the glyph.
        /// </summary>
        public bool MultiLine { get; set; }

        /// <summary>渐变终点色（Empty 表示纯色）。</summary>
        public Color GradientEnd { get; set; } = Color.Empty;

        /// <summary>外形语言：0 默认小圆角；正数为角半径；负数为胶囊。</summary>
        public int CornerRadius { get; set; }

        /// <summary>放在卡片上：按钮外围底色取卡片色。</summary>
        public bool OnCard { get; set; }

        /// <summary>左侧竖向品牌色条（次主按钮提升辨识度）。</summary>
        public Color AccentBar { get; set; } = Color.Empty;

        /// <summary>悬停背底色；为空时按明暗模式自动推导。</summary>
        public Color HoverBack { get; set; } = Color.Empty;

        public RoundButton()
        {
            // With UserPaint and the double-buffer flags, OnPaint draws every pixel in one
            // buffered pass; flat style, zero border size and no visual-style back color turn off
            // the stock button look.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            // Fill behind the rounded corners: the card color when OnCard, else an opaque parent's
            // color, else the button's own BackColor.
            Color surface = OnCard ? UiKit.CardBg
                : (Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : BackColor);
            using (SolidBrush sb = new SolidBrush(surface)) g.FillRectangle(sb, ClientRectangle);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            Color primary, textColor;
            // Starts as GradientEnd; an empty value means the fill below is solid.
            Color secondary = GradientEnd;
            if (Enabled)
            {
                // On hover the fill is HoverBack when set, otherwise Hover(BackColor); without
                // hover it is BackColor itself.
                primary = _hover ? (HoverBack.IsEmpty ? Hover(BackColor) : HoverBack) : BackColor;
                textColor = ForeColor;
                // The gradient end is lightened as well, so both ends shift together on hover.
                if (_hover && !secondary.IsEmpty) secondary = Hover(secondary);
            }
            else
            {   // 禁用态发灰
                primary = UiKit.BtnDisabledBg;
                textColor = UiKit.BtnDisabledFg;
                // Clearing secondary forces the solid-fill branch below.
                secondary = Color.Empty;
            }
            Color border = FlatAppearance.BorderColor;
            // An empty FlatAppearance.BorderColor falls back to the theme border, so every state
            // gets an outline.
            if (border.IsEmpty) border = UiKit.BtnBorder;
            int radius = EffectiveRadius();
            using (System.Drawing.Drawing2D.GraphicsPath path = UiKit.RoundedRect(
                new Rectangle(0, 0, Width - 1, Height - 1), radius))
            {
                if (!secondary.IsEmpty)
                {
                    // Angle 0 runs the gradient left to right across the control; Math.Max(2, …)
                    // avoids a zero-size brush rectangle.
                    using (System.Drawing.Drawing2D.LinearGradientBrush lb = new System.Drawing.Drawing2D.LinearGradientBrush(
                        new Rectangle(0, 0, Math.Max(2, Width), Math.Max(2, Height)), primary, secondary, 0f))
                        g.FillPath(lb, path);
                }
                else
                {
                    using (SolidBrush sb = new SolidBrush(primary)) g.FillPath(sb, path);
                }
                // The outline is drawn after the fill, so it sits on top of it.
                using (Pen pen = new Pen(border)) g.DrawPath(pen, path);
            }

            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter;
            // MultiLine wraps words; otherwise the single line ends with an ellipsis.
            flags |= MultiLine ? TextFormatFlags.WordBreak : TextFormatFlags.EndEllipsis;
            Rectangle textRect = ClientRectangle;
            if (!AccentBar.IsEmpty)
            {
                int barWidth = Math.Max(2, UiKit.Dpi(4));
                // The bar is inset top and bottom by the larger of a quarter of the height and DPI
                // 14; e.g. Height 48 at scale 1 gives inset 14 and bar height max(8, 20) = 20.
                int inset = Math.Max(UiKit.Dpi(14), Height / 4);
                int barHeight = Math.Max(barWidth * 2, Height - inset * 2);
                using (System.Drawing.Drawing2D.GraphicsPath bar = UiKit.RoundedRect(
                    new Rectangle(UiKit.Dpi(12), (Height - barHeight) / 2, barWidth, barHeight), barWidth / 2))
                using (SolidBrush sb = new SolidBrush(Enabled ? AccentBar : UiKit.BtnDisabledFg)) g.FillPath(sb, bar);
                // The text box starts DPI 6 to the right to clear the bar, and the text stays
                // centered within that narrower box.
                textRect = new Rectangle(UiKit.Dpi(6), 0, Math.Max(1, Width - UiKit.Dpi(6)), Height);
            }
            // Glyph and text are laid out together as one horizontally centered block; multi-line
            // text gets no glyph.
            if (Glyph != ButtonGlyph.None && !MultiLine)
            {
                int glyphSize = Math.Max(13, UiKit.Dpi(13));
                int gap = UiKit.Dpi(6);
                int maxContentWidth = Width - UiKit.Dpi(8);
                // The measured text width is capped so that icon, gap and text fit within Width
                // minus DPI 8.
                int textWidth = Math.Min(TextRenderer.MeasureText(Text, Font).Width,
                    Math.Max(0, maxContentWidth - glyphSize - gap));
                int contentWidth = glyphSize + gap + textWidth;
                // E.g. Width 120, glyph 13, gap 6 and text 60 give content 79 and left (120-79)/2
                // = 20; the left edge never goes below DPI 4.
                int contentLeft = Math.Max(UiKit.Dpi(4), (Width - contentWidth) / 2);
                DrawButtonGlyph(g, new Rectangle(contentLeft, (Height - glyphSize) / 2, glyphSize, glyphSize), textColor);
                textRect = new Rectangle(contentLeft + glyphSize + gap, 0,
                    Math.Max(1, Width - contentLeft - glyphSize - gap - UiKit.Dpi(2)), Height);
                // Text is left-aligned just after the icon instead of centered, and always
                // ellipsized because it shares the row with the icon.
                flags &= ~TextFormatFlags.HorizontalCenter;
                flags |= TextFormatFlags.EndEllipsis;
            }
            // Color is ForeColor or the disabled grey chosen above, so the text matches the glyph.
            TextRenderer.DrawText(g, Text, Font, textRect, textColor, flags);
        }

        /// <summary>
        /// Draws the Glyph icon as round-capped strokes inside r, with most shapes inset 14% on
        /// every side. Stroke width scales with r, with a floor of 1.6. Values without a case,
        /// including None, draw nothing.
        /// </summary>
        private void DrawButtonGlyph(Graphics g, Rectangle r, Color color)
        {
            float w = r.Width;
            float h = r.Height;
            float cx = r.Left + w / 2f;
            float cy = r.Top + h / 2f;
            // Width/7: a 14px box gives 2.0, and below about 11.2px the 1.6 floor applies.
            using (Pen pen = new Pen(color, Math.Max(1.6f, r.Width / 7f)))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                float left = r.Left + w * 0.14f;
                float right = r.Right - w * 0.14f;
                float top = r.Top + h * 0.14f;
                float bottom = r.Bottom - h * 0.14f;
                switch (Glyph)
                {
                    case ButtonGlyph.Check:
                        g.DrawLines(pen, new PointF[]
                        {
                            new PointF(left, r.Top + h * 0.52f),
                            new PointF(r.Left + w * 0.42f, bottom),
                            new PointF(right, top)
                        });
                        break;
                    case ButtonGlyph.Cross:
                        g.DrawLine(pen, left, top, right, bottom);
                        g.DrawLine(pen, left, bottom, right, top);
                        break;
                    case ButtonGlyph.Plus:
                        g.DrawLine(pen, left, cy, right, cy);
                        g.DrawLine(pen, cx, top, cx, bottom);
                        break;
                    case ButtonGlyph.Search:
                        // The lens diameter is 58% of the width; the handle starts 0.84 of that
                        // diameter from the lens's top-left, near its lower-right rim, and runs to
                        // the bottom-right corner.
                        float lens = w * 0.58f;
                        g.DrawEllipse(pen, left, top, lens, lens);
                        g.DrawLine(pen, left + lens * 0.84f, top + lens * 0.84f, right, bottom);
                        break;
                    case ButtonGlyph.Edit:
                        g.DrawLine(pen, left + w * 0.06f, bottom - h * 0.02f, right, top);
                        g.DrawLine(pen, left + w * 0.06f, bottom - h * 0.02f, left + w * 0.34f, bottom - h * 0.02f);
                        g.DrawLine(pen, left + w * 0.06f, bottom - h * 0.02f, left + w * 0.06f, bottom - h * 0.30f);
                        break;
                    case ButtonGlyph.Trash:
                        g.DrawLine(pen, left, top + h * 0.2f, right, top + h * 0.2f);
                        g.DrawLine(pen, cx - w * 0.15f, top + h * 0.2f, cx - w * 0.15f, top + h * 0.04f);
                        g.DrawLine(pen, cx - w * 0.15f, top + h * 0.04f, cx + w * 0.15f, top + h * 0.04f);
                        g.DrawLine(pen, cx + w * 0.15f, top + h * 0.04f, cx + w * 0.15f, top + h * 0.2f);
                        g.DrawLine(pen, left + w * 0.12f, top + h * 0.2f, left + w * 0.18f, bottom);
                        g.DrawLine(pen, right - w * 0.12f, top + h * 0.2f, right - w * 0.18f, bottom);
                        g.DrawLine(pen, left + w * 0.18f, bottom, right - w * 0.18f, bottom);
                        g.DrawLine(pen, cx - w * 0.08f, top + h * 0.36f, cx - w * 0.08f, bottom - h * 0.1f);
                        g.DrawLine(pen, cx + w * 0.08f, top + h * 0.36f, cx + w * 0.08f, bottom - h * 0.1f);
                        break;
                    case ButtonGlyph.Tag:
                        // The tag outline is a five-point shape pointing right, with a filled hole
                        // near its left side.
                        using (System.Drawing.Drawing2D.GraphicsPath tag = new System.Drawing.Drawing2D.GraphicsPath())
                        {
                            tag.AddPolygon(new PointF[]
                            {
                                new PointF(left, top), new PointF(left + w * 0.62f, top),
                                new PointF(right, cy), new PointF(left + w * 0.62f, bottom),
                                new PointF(left, bottom)
                            });
                            g.DrawPath(pen, tag);
                        }
                        using (SolidBrush hole = new SolidBrush(color))
                            g.FillEllipse(hole, left + w * 0.16f, cy - h * 0.07f, w * 0.15f, w * 0.15f);
                        break;
                    case ButtonGlyph.Scan:
                        // Four corner brackets, each 30% of the width long, plus a horizontal scan
                        // line across the middle.
                        float bracket = w * 0.30f;
                        g.DrawLine(pen, left, top + bracket, left, top);
                        g.DrawLine(pen, left, top, left + bracket, top);
                        g.DrawLine(pen, right - bracket, top, right, top);
                        g.DrawLine(pen, right, top, right, top + bracket);
                        g.DrawLine(pen, left, bottom - bracket, left, bottom);
                        g.DrawLine(pen, left, bottom, left + bracket, bottom);
                        g.DrawLine(pen, right - bracket, bottom, right, bottom);
                        g.DrawLine(pen, right, bottom - bracket, right, bottom);
                        g.DrawLine(pen, left + w * 0.12f, cy, right - w * 0.12f, cy);
                        break;
                    case ButtonGlyph.Download:
                        g.DrawLine(pen, cx, top, cx, bottom - h * 0.16f);
                        g.DrawLine(pen, cx - w * 0.26f, bottom - h * 0.42f, cx, bottom - h * 0.16f);
                        g.DrawLine(pen, cx + w * 0.26f, bottom - h * 0.42f, cx, bottom - h * 0.16f);
                        g.DrawLine(pen, left, bottom, right, bottom);
                        break;
                    case ButtonGlyph.Upload:
                        g.DrawLine(pen, cx, bottom - h * 0.16f, cx, top);
                        g.DrawLine(pen, cx - w * 0.26f, top + h * 0.26f, cx, top);
                        g.DrawLine(pen, cx + w * 0.26f, top + h * 0.26f, cx, top);
                        g.DrawLine(pen, left, bottom, right, bottom);
                        break;
                    case ButtonGlyph.List:
                        // Three rows at 18%, 48% and 78% of the height below top, each a filled
                        // dot at the left and a line running to the right edge.
                        for (int row = 0; row < 3; row++)
                        {
                            float y = top + h * (0.18f + 0.30f * row);
                            g.DrawLine(pen, left + w * 0.16f, y, right, y);
                            using (SolidBrush dot = new SolidBrush(color))
                                g.FillEllipse(dot, left, y - h * 0.05f, w * 0.1f, w * 0.1f);
                        }
                        break;
                    case ButtonGlyph.Grid:
                        float size = w * 0.34f;
                        g.DrawRectangle(pen, left, top, size, h * 0.34f);
                        g.DrawRectangle(pen, right - size, top, size, h * 0.34f);
                        g.DrawRectangle(pen, left, bottom - h * 0.34f, size, h * 0.34f);
                        g.DrawRectangle(pen, right - size, bottom - h * 0.34f, size, h * 0.34f);
                        break;
                    case ButtonGlyph.Refresh:
                        float arc = w * 0.32f;
                        float arcLeft = r.Left + w * 0.18f;
                        float arcTop = r.Top + h * 0.18f;
                        // GDI+ angles run clockwise from the x axis, so the 270° sweep from 60°
                        // leaves a 90° gap; arrowX and arrowY are the circle point at -60° (cos
                        // 0.5, sin -0.87), where the two arrowhead strokes meet.
                        g.DrawArc(pen, arcLeft, arcTop, arc * 2, arc * 2, 60, 270);
                        float arrowX = arcLeft + arc + arc * 0.5f;
                        float arrowY = arcTop + arc - arc * 0.87f;
                        g.DrawLine(pen, arrowX, arrowY, arrowX - w * 0.16f, arrowY - h * 0.08f);
                        g.DrawLine(pen, arrowX, arrowY, arrowX + w * 0.08f, arrowY + h * 0.10f);
                        break;
                }
            }
        }

        /// <summary>
        /// Maps CornerRadius to pixels: 0 gives DPI 8 capped at a third of the shorter side, a
        /// negative value gives a pill of half the shorter side, and a positive value is
        /// DPI-scaled. The result is then capped at half the shorter drawn side. E.g. 100x30 at
        /// scale 1: 0 gives min(8, 10) = 8, and -1 gives 15, capped to 29/2 = 14.
        /// </summary>
        private int EffectiveRadius()
        {
            int radius = CornerRadius == 0 ? Math.Min(UiKit.Dpi(8), Math.Min(Width, Height) / 3)
                : (CornerRadius < 0 ? Math.Min(Width, Height) / 2 : UiKit.Dpi(CornerRadius));
            return Math.Min(radius, (Math.Min(Width - 1, Height - 1)) / 2);
        }

        /// <summary>
        /// Derives a hover color from a base color. In dark mode a near-white base (every channel
        /// above 235) becomes UiKit.Elevated, and other bases move 12% toward white. In light mode
        /// a near-white base darkens 5% toward black, and any other base lightens 10% toward white.
        /// </summary>
        private static Color Hover(Color c)
        {
            if (UiKit.IsDark)
            {
                // 掉入明背底色必须重新解析成暗色表面，绝不能把高亮底相对地再调亮。
                if (c.R > 235 && c.G > 235 && c.B > 235) return UiKit.Elevated;
                return Mix(c, Color.White, 12);
            }
            if (c.R > 235 && c.G > 235 && c.B > 235) return Mix(c, Color.Black, 5);  // 高亮底压色
            return Mix(c, Color.White, 10);                                           // 彩色提亮
        }

        private static Color Mix(Color a, Color b, int pct)
        {
            // Blends each channel pct percent from a toward b using integer math, and the result
            // is opaque; e.g. 200 toward 255 at 10 gives 200 + 55*10/100 = 205.
            return Color.FromArgb(a.R + (b.R - a.R) * pct / 100, a.G + (b.G - a.G) * pct / 100, a.B + (b.B - a.B) * pct / 100);
        }
    }
}
