/*
 * Loads the embedded logo image and window icon once each, on first use, and treats a missing or
 * unreadable resource as null. BrandLogo.Draw paints the logo clipped to a rounded rectangle and
 * then restores the graphics settings it changed. BrandForm is the base window. Its constructor
 * applies the icon when one exists, and after the Load event it sizes and positions the window to
 * stay within the screen work area.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using GarnoVik.Core;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// Logo 和窗口图标没有另外一条加载路子：都当资源嵌进 exe（logo-512.png、app.ico），各只读一次。
    ///
    /// 找不到或读坏了就当没有，不崩：没有 Logo 就不画，没有图标就用窗口默认的。
    /// </summary>
    internal static class BrandLogo
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Each flag is set after the load attempt even when the result is null, so a missing
        /// resource is looked for only once per process.
        /// </summary>
        private static Image _picture; private static bool _loaded;
        private static Icon _icon; private static bool _iconLoaded;

        public static Image Picture
        {
            get
            {
                if (!_loaded)
                {
                    // Checked again inside the lock so two threads arriving together do not both
                    // load.
                    lock (Gate)
                    {
                        if (!_loaded) { _picture = Load(); _loaded = true; }
                    }
                }
                return _picture;
            }
        }

        public static Icon AppIcon()
        {
            if (!_iconLoaded)
            {
                lock (Gate)
                {
                    if (!_iconLoaded) { _icon = LoadIcon(); _iconLoaded = true; }
                }
            }
            return _icon;
        }

        private static Icon LoadIcon()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string name in asm.GetManifestResourceNames())
                {
                    // Resource names carry a namespace prefix, so matching is by suffix, ignoring
                    // case; the first match with a stream wins.
                    if (!name.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream stream = asm.GetManifestResourceStream(name))
                    {
                        // Asks for the system's standard icon size from the icon data.
                        if (stream != null) return new Icon(stream, SystemInformation.IconSize);
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static Image Load()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string name in asm.GetManifestResourceNames())
                {
                    if (!name.EndsWith("logo-512.png", StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream stream = asm.GetManifestResourceStream(name))
                    {
                        if (stream == null) continue;
                        // The image is copied into a new Bitmap so it no longer depends on the
                        // stream, which is disposed when the using block ends.
                        using (Image img = Image.FromStream(stream)) return new Bitmap(img);
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>把 Logo 按圆角裁进 rect；四边各放出 1 像素，免得圆角边上露底。</summary>
        public static void Draw(Graphics g, Rectangle rect, int radius)
        {
            Image img = Picture;
            // Nothing is drawn when there is no logo or the target has no area.
            if (img == null || rect.Width <= 0 || rect.Height <= 0) return;
            SmoothingMode oldSmoothing = g.SmoothingMode;
            InterpolationMode oldInterpolation = g.InterpolationMode;
            Region oldClip = g.Clip;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            try
            {
                using (GraphicsPath path = UiKit.RoundedRect(rect, radius))
                {
                    g.SetClip(path);
                    // Drawn 1 pixel larger on every side: a 64×64 rect becomes 66×66 at (x-1,
                    // y-1), so the rounded clip, not the image edge, forms the border.
                    g.DrawImage(img, new Rectangle(rect.X - 1, rect.Y - 1, rect.Width + 2, rect.Height + 2));
                }
            }
            finally
            {
                // Restoring the old clip and modes in finally leaves the caller's Graphics as it
                // was, even if drawing throws.
                g.Clip = oldClip;
                g.SmoothingMode = oldSmoothing;
                g.InterpolationMode = oldInterpolation;
            }
        }
    }

    /// <summary>所有窗口的基类：挂上应用图标，打开时收进工作区。</summary>
    public class BrandForm : Form
    {
        public BrandForm()
        {
            var icon = BrandLogo.AppIcon();
            if (icon != null) Icon = icon;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs after base.OnLoad, which raises Load, so Load handlers in derived forms finish
            // before the window is fitted to the work area.
            UiKit.FitToWorkArea(this);
            UiKit.KeepWindowInWorkArea(this);
        }
    }

}
