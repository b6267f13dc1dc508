/*
 * Custom painting for context menus, combo boxes and text inputs in the UiKit palette.
 * QdMenuRenderer, backed by QdMenuColorTable, reads each menu item's string Tag. The two switch
 * tags set the text color and draw a toggle after the text, and the new tag draws a badge during
 * background painting. ComboDarkPainter and DarkBorderPainter subclass an existing control's
 * window handle. They let default processing run first, then draw over the window on paint and
 * non-client paint messages. They attach in their constructors through the control's Handle, which
 * creates the handle if it does not exist yet.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarnoVik.App
{
    /// <summary>
    /// 右键菜单渲染器：选中项画圆角底色，带开关的项在文字后画出开关。
    /// </summary>
    internal sealed class QdMenuRenderer : ToolStripProfessionalRenderer
    {
        // 菜单项 Tag：带开关的菜单项以此标记，由渲染器在文字后画出开关
        internal const string SwitchOnTag = "sw-on";
        /// <summary>
        /// Tags are compared with string Equals, so only exact string tags match; an item with any
        /// other Tag is drawn as a plain item.
        /// </summary>
        internal const string SwitchOffTag = "sw-off";
        /// <summary>
        /// Marks an item that gets a badge drawn in OnRenderMenuItemBackground.
        /// </summary>
        internal const string NewBadgeTag = "new";

        public QdMenuRenderer()
            : base(new QdMenuColorTable())
        { }

        /// <summary>
        /// Draws a pill-shaped track with a round white thumb. On fills the track with the primary
        /// color and puts the thumb on the right; off uses the border color plus a hint-colored
        /// outline and puts the thumb on the left.
        /// </summary>
        private static void DrawMenuSwitch(Graphics g, bool on, Rectangle track)
        {
            int th = track.Height;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A corner radius of half the height makes both ends fully round.
            using (GraphicsPath path = UiKit.RoundedRect(track, th / 2))
            using (SolidBrush b = new SolidBrush(on ? UiKit.Primary : UiKit.BtnBorder))
                g.FillPath(b, path);
            if (!on)
                using (GraphicsPath path = UiKit.RoundedRect(track, th / 2))
                using (Pen pen = new Pen(UiKit.TextHint)) g.DrawPath(pen, path);
            // The thumb is inset by Dpi(3) on every side, so its diameter is the track height
            // minus Dpi(6).
            int d = th - UiKit.Dpi(6);                               // 圆点直径
            int thumbX = on ? track.Right - UiKit.Dpi(3) - d : track.Left + UiKit.Dpi(3);
            using (GraphicsPath path = UiKit.RoundedRect(new Rectangle(thumbX, track.Top + UiKit.Dpi(3), d, d), d / 2))
            using (SolidBrush b = new SolidBrush(Color.White)) g.FillPath(b, path);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Width - 1 and Height - 1 keep the right and bottom edges inside the strip.
            using (Pen pen = new Pen(UiKit.BtnBorder))
                e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Disabled items get no highlight, even when selected.
            if (e.Item.Selected && e.Item.Enabled)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Inset by Dpi(3) on each side and by one pixel vertically, so the rounded
                // highlight stays off the menu edges.
                using (GraphicsPath path = UiKit.RoundedRect(
                    new Rectangle(UiKit.Dpi(3), 1, e.Item.Width - UiKit.Dpi(6), e.Item.Height - 2), UiKit.Dpi(6)))
                using (SolidBrush b = new SolidBrush(UiKit.PrimaryLight))
                    e.Graphics.FillPath(b, path);
            }
            // The badge is drawn on every background pass regardless of selection, after the
            // highlight, so it stays visible on selected items.
            if (QdMenuRenderer.NewBadgeTag.Equals(e.Item.Tag as string))
            {
                Rectangle r = UiKit.MenuBadgeRect(e.ToolStrip.DisplayRectangle, UiKit.NewBadgeSize(), e.Item.Height);
                UiKit.DrawNewBadge(e.Graphics, r);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            string tag = e.Item.Tag as string;
            // The text color is set before base drawing: primary for on, secondary for off, and
            // otherwise chosen by enabled state.
            if (QdMenuRenderer.SwitchOnTag.Equals(tag)) e.TextColor = UiKit.Primary;
            else if (QdMenuRenderer.SwitchOffTag.Equals(tag)) e.TextColor = UiKit.TextSub;
            else e.TextColor = e.Item.Enabled ? UiKit.TextMain : UiKit.TextHint;
            base.OnRenderItemText(e);
            // The switch is drawn after base text rendering so it sits beside the text.
            if (QdMenuRenderer.SwitchOnTag.Equals(tag) || QdMenuRenderer.SwitchOffTag.Equals(tag))
            {
                Rectangle r = e.TextRectangle;
                int track = UiKit.Dpi(38), th = UiKit.Dpi(20);
                // Measured with the item's own font, so the switch follows the actual label width
                // rather than the text rectangle.
                int textW = System.Windows.Forms.TextRenderer.MeasureText(e.Item.Text ?? "", e.Item.Font).Width;
                int tx = r.Left + textW + UiKit.Dpi(12);              // 紧贴文字后
                int maxX = e.Item.Width - UiKit.Dpi(8) - track;        // 但不超出菜单右缘
                // Clamp example in unscaled units: item width 200, margin 8 and track 38 give maxX
                // 154, so a long label pushes the switch no further right than that.
                if (tx > maxX) tx = maxX;
                // Vertically centred in the text rectangle.
                Rectangle tr = new Rectangle(tx, r.Top + (r.Height - th) / 2, track, th);
                QdMenuRenderer.DrawMenuSwitch(e.Graphics,
                    QdMenuRenderer.SwitchOnTag.Equals(tag), tr);
            }
        }
    }

    /// <summary>
    /// Colors for the base professional renderer: dropdown and image margin use the card
    /// background, selection uses the light primary, pressed items use Elevated, separators use
    /// Divider, and item borders are transparent.
    /// </summary>
    internal sealed class QdMenuColorTable : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get { return UiKit.CardBg; } }
        public override Color ImageMarginGradientBegin { get { return UiKit.CardBg; } }
        public override Color ImageMarginGradientMiddle { get { return UiKit.CardBg; } }
        public override Color ImageMarginGradientEnd { get { return UiKit.CardBg; } }
        public override Color MenuBorder { get { return UiKit.BtnBorder; } }
        public override Color MenuItemBorder { get { return Color.Transparent; } }
        public override Color MenuItemSelected { get { return UiKit.PrimaryLight; } }
        public override Color MenuItemSelectedGradientBegin { get { return UiKit.PrimaryLight; } }
        public override Color MenuItemSelectedGradientEnd { get { return UiKit.PrimaryLight; } }
        public override Color MenuItemPressedGradientBegin { get { return UiKit.Elevated; } }
        public override Color MenuItemPressedGradientEnd { get { return UiKit.Elevated; } }
        public override Color SeparatorDark { get { return UiKit.Divider; } }
        public override Color SeparatorLight { get { return UiKit.Divider; } }
    }

    /// <summary>下拉框自绘：画平整 1px 描边和下拉按钮。</summary>
    internal sealed class ComboDarkPainter : NativeWindow
    {
        private readonly System.Windows.Forms.ComboBox _combo;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowDC")]
        private static extern IntPtr GetWindowDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        public ComboDarkPainter(System.Windows.Forms.ComboBox combo)
        {
            _combo = combo;
            // Subclasses the native window so this WndProc sees the combo's messages.
            AssignHandle(combo.Handle);
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // Default processing runs first, so the custom drawing lands on top of the native
            // paint.
            base.WndProc(ref m);
            // A disabled combo keeps its native look entirely.
            if (!_combo.Enabled)
            {
                return;
            }
            if (m.Msg == 0xF)     // WM_PAINT
            {
                PaintButton();
                // The button is painted before the border so its fill does not cover the border
                // line.
                PaintBorder();
            }
            else if (m.Msg == 0x85) PaintBorder();   // WM_NCPAINT
        }

        private void PaintBorder()
        {
            // GetWindowDC covers the whole window including the non-client area, so the rectangle
            // is drawn from 0,0 at full window size; very narrow combos are skipped.
            if (!_combo.IsHandleCreated || _combo.Width <= 4) return;
            IntPtr hdc = GetWindowDC(_combo.Handle);
            // A zero DC means nothing was acquired and nothing needs releasing.
            if (hdc == IntPtr.Zero) return;
            try
            {
                using (Graphics g = Graphics.FromHdc(hdc))
                using (Pen pen = new Pen(UiKit.BtnBorder, 1f))
                    g.DrawRectangle(pen, 0, 0, _combo.Width - 1, _combo.Height - 1);
            }
            finally { ReleaseDC(_combo.Handle, hdc); }
        }

        private void PaintButton()
        {
            if (!_combo.IsHandleCreated || _combo.Width <= 0) return;
            // Button width is the system vertical scrollbar width plus 4.
            int bw = System.Windows.Forms.SystemInformation.VerticalScrollBarWidth + 4;
            using (Graphics g = Graphics.FromHwnd(_combo.Handle))
            {
                // Right-aligned in the client area, inset one pixel at the top and bottom, and one
                // pixel narrower than bw.
                Rectangle r = new Rectangle(_combo.ClientSize.Width - bw, 1, bw - 1, _combo.ClientSize.Height - 2);
                // Skipped when the client area is too small for a visible button.
                if (r.Width <= 2 || r.Height <= 2) return;
                using (SolidBrush b = new SolidBrush(UiKit.SurfaceAlt)) g.FillRectangle(b, r);
                using (Pen pen = new Pen(UiKit.BtnBorder, 1f))
                    g.DrawLine(pen, r.Left, r.Top, r.Left, r.Bottom - 1);
                // The chevron is two lines meeting below the centre, 8 wide and 4 tall, pointing
                // down.
                int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
                const float chevronPenWidth = 1.6f;
                using (Pen pen = new Pen(UiKit.TextSub, chevronPenWidth))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawLine(pen, cx - 4, cy - 2, cx, cy + 2);
                    g.DrawLine(pen, cx, cy + 2, cx + 4, cy - 2);
                }
            }
        }
    }

    /// <summary>输入框自绘1px描边，获得焦点时画主色描边和外发光。</summary>
    internal sealed class DarkBorderPainter : NativeWindow
    {
        /// <summary>
        /// The focus state of this control decides between the plain border and the highlighted
        /// border on every paint.
        /// </summary>
        private readonly System.Windows.Forms.Control _target;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowDC")]
        private static extern IntPtr GetWindowDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        public DarkBorderPainter(System.Windows.Forms.Control target)
        {
            _target = target;
            AssignHandle(target.Handle);   // 持续挂载
        }

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            base.WndProc(ref m);
            // Redraws after either message, once default processing has run.
            if (m.Msg == 0xF || m.Msg == 0x85)     // WM_PAINT / WM_NCPAINT
                PaintBorder();
        }

        private void PaintBorder()
        {
            // Unlike the combo painter, the enabled check sits here, so disabled controls keep
            // their native border.
            if (!_target.Enabled || !_target.IsHandleCreated || _target.Width <= 4) return;
            IntPtr hdc = GetWindowDC(_target.Handle);
            if (hdc == IntPtr.Zero) return;
            try
            {
                using (Graphics g = Graphics.FromHdc(hdc))
                {
                    bool focused = _target.Focused;
                    // Two translucent primary-colored rings, one and two pixels inside the edge
                    // with alpha 70 then 36, fade inward as a glow.
                    if (focused)
                    {
                        using (Pen glow = new Pen(Color.FromArgb(70, UiKit.Primary), UiKit.DpiScale))
                            g.DrawRectangle(glow, 1, 1, _target.Width - 3, _target.Height - 3);
                        using (Pen glow = new Pen(Color.FromArgb(36, UiKit.Primary), UiKit.DpiScale))
                            g.DrawRectangle(glow, 2, 2, _target.Width - 5, _target.Height - 5);
                    }
                    // The outer edge is primary and thicker (1.8 times DpiScale) when focused;
                    // otherwise it is a 1-pixel border-colored line.
                    using (Pen pen = new Pen(focused ? UiKit.Primary : UiKit.BtnBorder,
                        focused ? 1.8f * UiKit.DpiScale : 1f))
                        g.DrawRectangle(pen, 0, 0, _target.Width - 1, _target.Height - 1);
                }
            }
            finally { ReleaseDC(_target.Handle, hdc); }
        }
    }
}
