/*
 * Converts print bytes produced as UTF-8 into the configured printer code page, and returns the
 * input untouched whenever no conversion applies.
 */
using System;
using System.Text;

namespace GarnoVik.Core.Print
{
    /// <summary>把 UTF-8 编码的打印字节转换到目标代码页。</summary>
    public static class PrinterCodec
    {
        /// <summary>把 UTF-8 编码的打印字节转为目标代码页。未配置/配置非法/编码不支持 → 原样 UTF-8。</summary>
        public static byte[] Encode(byte[] utf8, string charset)
        {
            if (charset == null || charset.Trim().Length == 0) return utf8;
            var cs = charset.Trim();
            if ("UTF-8".Equals(cs, StringComparison.OrdinalIgnoreCase)
                || "UTF8".Equals(cs, StringComparison.OrdinalIgnoreCase)) return utf8;
            try
            {
                // The conversion works on text: the whole buffer is decoded as UTF-8, then encoded
                // with the named code page.
                return Encoding.GetEncoding(cs).GetBytes(Encoding.UTF8.GetString(utf8));
            }
            catch (ArgumentException) { return utf8; }
            catch (NotSupportedException) { return utf8; }
        }
    }
}
