/*
 * Paints a badge by passing the whole client rectangle to UiKit.DrawNewBadge. The control starts
 * hidden, with the card background and the size UiKit.NewBadgeSize returns.
 */
using System.Windows.Forms;

namespace GarnoVik.App
{
    /// <summary>「NEW」醒目徽章（宿主须在容器内设背景色）。</summary>
    internal sealed class NewBadgeControl : Control
    {
        public NewBadgeControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            Visible = false;
            BackColor = UiKit.CardBg;
            Size = UiKit.NewBadgeSize();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Skips drawing while the control is collapsed, so UiKit never gets a zero-size
            // rectangle.
            if (Width <= 0 || Height <= 0)
            {
                return;
            }

            UiKit.DrawNewBadge(e.Graphics, new System.Drawing.Rectangle(0, 0, Width, Height));
        }
    }
}
