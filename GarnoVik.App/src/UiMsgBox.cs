/*
 * Builds and shows a modal message dialog on a BrandForm, with a painted circular glyph on the
 * left, wrapped body text on the right and an OK button, plus an optional Cancel, at the bottom
 * right. Show first resolves the owner to the window that hosts it. It then measures the text and
 * lays out every control in pixels scaled through UiKit.Dpi. Finally it runs ShowDialog and folds
 * every result other than OK into Cancel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarnoVik.App
{
    /// <summary>
    /// 按设计系统画的提示框（替代系统 MessageBox）：左侧彩色圆形图标，右侧正文，底部「确定」/「取消」。
    /// 点「确定」返回 OK，点「取消」或关窗返回 Cancel。
    /// </summary>
    internal static class UiMsgBox
    {
        internal enum Kind { Info, Warning, Error }

        public static DialogResult Show(IWin32Window owner, string text, string caption, Kind kind, bool showCancel)
        {
            // 页面（UserControl）当 owner 时，以它所在的窗口为父窗口居中。
            Control ownerControl = owner as Control;
            // If FindForm finds no hosting form it returns null, and the dialog is then shown
            // without a parent.
            IWin32Window parent = ownerControl != null ? ownerControl.FindForm() : owner;

            using (BrandForm f = new BrandForm())
            {
                f.Text = caption ?? "";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                // With no parent, the dialog gets a taskbar entry, stays on top and centres on the
                // screen; with a parent, it centres on that window.
                f.ShowInTaskbar = parent == null;
                f.TopMost = parent == null;
                f.StartPosition = parent == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                // Every size below is already scaled through UiKit.Dpi, so form-level automatic
                // scaling is switched off to avoid scaling twice.
                f.AutoScaleMode = AutoScaleMode.None;
                f.BackColor = UiKit.CardBg;
                f.Font = UiKit.FontNormal;

                int pad = UiKit.Dpi(24), icon = UiKit.Dpi(34), gap = UiKit.Dpi(14);
                int maxText = UiKit.Dpi(400);
                // Width is capped at maxText and height 0 leaves the height free to grow with the
                // wrapped line count; NoPrefix keeps '&' literal, matching UseMnemonic = false on
                // the label.
                Size ts = TextRenderer.MeasureText(text ?? "", UiKit.FontNormal, new Size(maxText, 0),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                // Short messages still get a text column at least Dpi(200) wide, and the body is
                // at least as tall as the icon so a one-line message leaves room for the circle.
                int textW = Math.Max(ts.Width, UiKit.Dpi(200));
                int bodyH = Math.Max(icon, ts.Height);

                // Error maps to Danger with "×", Warning maps to Warning with "!", and anything
                // else (Info) maps to Primary with "i".
                Color tone = kind == Kind.Error ? UiKit.Danger : kind == Kind.Warning ? UiKit.Warning : UiKit.Primary;
                string glyph = kind == Kind.Error ? "×" : kind == Kind.Warning ? "!" : "i";
                Panel mark = new Panel { Location = new Point(pad, pad), Size = new Size(icon, icon), BackColor = UiKit.CardBg };
                mark.Paint += (s, e) =>
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // The ellipse is drawn at icon - 1 so its right and bottom edges stay inside
                    // the panel bounds.
                    using (SolidBrush b = new SolidBrush(tone)) e.Graphics.FillEllipse(b, 0, 0, icon - 1, icon - 1);
                    using (Font gf = UiKit.F(13f, FontStyle.Bold))
                        TextRenderer.DrawText(e.Graphics, glyph, gf, new Rectangle(0, 0, icon, icon), Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                };

                Label body = new Label
                {
                    Text = text ?? "",
                    AutoSize = false,
                    UseMnemonic = false,
                    Location = new Point(pad + icon + gap, pad + (ts.Height < icon ? (icon - ts.Height) / 2 : 0)),
                    Size = new Size(textW + UiKit.Dpi(4), ts.Height),
                    ForeColor = UiKit.TextMain,
                    BackColor = UiKit.CardBg,
                    Font = UiKit.FontNormal,
                };

                // The client width adds up the padding, icon, gap and text column. With Dpi at
                // scale 1 and a short message, that is 24 + 34 + 14 + 200 + 4 + 24 = 300.
                int clientW = pad + icon + gap + textW + UiKit.Dpi(4) + pad;
                // The buttons sit Dpi(22) below whichever is taller, the icon or the text.
                int btnW = UiKit.Dpi(96), btnH = UiKit.Dpi(34), btnY = pad + bodyH + UiKit.Dpi(22);
                Button ok = UiKit.PrimaryButton("确定", btnW, btnH);
                ok.DialogResult = DialogResult.OK;
                // OK is right-aligned against the right padding; Cancel, when present, goes
                // Dpi(10) to its left.
                ok.Location = new Point(clientW - pad - btnW, btnY);
                f.Controls.Add(mark);
                f.Controls.Add(body);
                f.Controls.Add(ok);
                f.AcceptButton = ok;
                if (showCancel)
                {
                    Button cancel = UiKit.Button("取消", btnW, btnH);
                    cancel.DialogResult = DialogResult.Cancel;
                    cancel.Location = new Point(ok.Left - UiKit.Dpi(10) - btnW, btnY);
                    f.Controls.Add(cancel);
                    f.CancelButton = cancel;
                }
                else
                {
                    // With a single button, Esc also triggers OK, so Esc and Enter both close the
                    // dialog with OK.
                    f.CancelButton = ok;
                }
                f.ClientSize = new Size(clientW, btnY + btnH + UiKit.Dpi(18));
                f.Shown += (s, e) => ok.Focus();

                DialogResult r = parent == null ? f.ShowDialog() : f.ShowDialog(parent);
                // Closing from the title bar yields Cancel, and so does any result other than OK.
                return r == DialogResult.OK ? DialogResult.OK : DialogResult.Cancel;
            }
        }
    }
}
