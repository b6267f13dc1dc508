using QRCoder;

namespace GarnoVik.Core.Qr
{
    /// <summary>二维码 PNG（桌码点餐链接、H5 付款码）。编码交给 QRCoder，PngByteQRCode 不依赖 System.Drawing。</summary>
    public static class QrImage
    {
        /// <summary>text 编成二维码，每个模块 pixelsPerModule 像素，返回 PNG 字节。</summary>
        public static byte[] Png(string text, int pixelsPerModule)
        {
            using (var gen = new QRCodeGenerator())
            using (QRCodeData data = gen.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M))
                return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
        }
    }
}
