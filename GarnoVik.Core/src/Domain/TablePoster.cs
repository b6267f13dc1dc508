/*
 * Renders a fixed-size table poster as PNG bytes. Render decodes the QR PNG from QrImage.Png at
 * scale 10 and draws an orange band with the shop name, then the table name, the QR code scaled to
 * 420 px, a scan hint and the URL. It saves the bitmap to memory and returns the bytes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using GarnoVik.Core.Qr;

namespace GarnoVik.Core.Domain
{
    /// <summary>桌码海报：店名 + 桌名 + 扫码点餐二维码 + 链接，画成 PNG 供打印贴桌。</summary>
    public static class TablePoster
    {
        /// <summary>
        /// The vertical layout fits in 860 px: band 0–90, table name 100–190, QR 200–620, hint
        /// 640–690, URL 700–760.
        /// </summary>
        private const int Width = 600, Height = 860, QrSize = 420;

        public static byte[] Render(string shopName, string tableName, string url)
        {
            using (var bmp = new Bitmap(Width, Height))
            using (var g = Graphics.FromImage(bmp))
            using (var qr = new Bitmap(new MemoryStream(QrImage.Png(url, 10))))
            using (var shopFont = new Font(FontFamily.GenericSansSerif, 26f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var tableFont = new Font(FontFamily.GenericSansSerif, 56f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var tipFont = new Font(FontFamily.GenericSansSerif, 24f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var urlFont = new Font(FontFamily.GenericSansSerif, 14f, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.Clear(Color.White);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using (var band = new SolidBrush(Color.FromArgb(230, 81, 0)))
                    g.FillRectangle(band, 0, 0, Width, 90);
                g.DrawString(shopName ?? "", shopFont, Brushes.White, new RectangleF(0, 0, Width, 90), center);
                g.DrawString(tableName ?? "", tableFont, Brushes.Black, new RectangleF(0, 100, Width, 90), center);
                // 模块边缘保持锐利，扫码更稳
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                // Half-pixel offset aligns sampling to pixel centres, so the enlarged QR modules
                // do not shift by half a pixel.
                g.PixelOffsetMode = PixelOffsetMode.Half;
                // The QR code is centred horizontally: (600 - 420) / 2 = 90 px from the left.
                g.DrawImage(qr, new Rectangle((Width - QrSize) / 2, 200, QrSize, QrSize));
                g.DrawString("微信 / 支付宝扫码点餐", tipFont, Brushes.Black, new RectangleF(0, 640, Width, 50), center);
                // The URL box is inset 20 px on each side and is 60 px tall, so a long link wraps
                // within it.
                g.DrawString(url ?? "", urlFont, Brushes.Gray, new RectangleF(20, 700, Width - 40, 60), center);
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }
    }
}
