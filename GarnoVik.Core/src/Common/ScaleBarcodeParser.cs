/*
 * Parses numeric weighing-scale barcodes into a PLU code plus either a weight or a price. Each
 * Format fixes the lengths of its PLU and data fields through PluLenOf and DataLenOf. Parse adds
 * these to the two-digit prefix and the one check digit to get the exact length required, then
 * cuts the fields out by position. Bad input raises ScaleBarcodeException, while the per-format
 * lookups throw ArgumentException for an unlisted enum value.
 */
using System;
using System.Globalization;

namespace GarnoVik.Core.Common
{
    /// <summary>
    /// 顶尖电子秤称重码解析器（纯函数）。
    /// 只认 条码必须为数字 且 前2位在 20-29（顶尖秤前缀）。
    /// 返回 (formatName, rawPlu, plu, weightKg|null, amountYuan|null)。
    /// 数据段按格式为"重量"（数据/1000 kg）或"金额"（数据/100 元）。
    /// PLU 归一规则：必须为数字，去掉左端的 '0'（全为 0 时为 "0"）。
    /// </summary>
    public static class ScaleBarcodeParser
    {
        /// <summary>数据内容类型。</summary>
        public enum DataType { Weight, Amount }
        /// <summary>顶尖秤 4 种码制。</summary>
        public enum Format { ShuangWu, SiSi, WuWu, LiuWu }

        /// <summary>
        /// Every format shares a two-digit prefix and a one-digit check digit around its PLU and
        /// data fields.
        /// </summary>
        private const int PrefixLen = 2, CheckLen = 1;
        private const int PrefixMin = 20, PrefixMax = 29;

        public sealed class Result
        {
            public string FormatName { get; }
            public string RawPlu { get; }
            public string Plu { get; }
            public double? WeightKg { get; }
            public double? AmountYuan { get; }
            /// <summary>
            /// The constructor is internal and only Parse creates results, each with exactly one of
            /// WeightKg and AmountYuan set.
            /// </summary>
            internal Result(string formatName, string rawPlu, string plu, double? weightKg, double? amountYuan)
            {
                FormatName = formatName; RawPlu = rawPlu; Plu = plu; WeightKg = weightKg; AmountYuan = amountYuan;
            }
        }

        /// <summary>称重码解析异常。</summary>
        public class ScaleBarcodeException : Exception
        {
            public ScaleBarcodeException(string message) : base(message) { }
        }

        public static string DisplayNameOf(Format f)
        {
            switch (f) {
                case Format.ShuangWu: return "双五";
                case Format.SiSi: return "四四";
                case Format.WuWu: return "五五";
                case Format.LiuWu: return "六五";
                default: throw new ArgumentException("未知秤条码格式: " + f);
            }
        }

        public static int PluLenOf(Format f)
        {
            switch (f) {
                case Format.ShuangWu: return 5;
                case Format.SiSi: return 4;
                case Format.WuWu: return 5;
                case Format.LiuWu: return 6;
                default: throw new ArgumentException("未知秤条码格式: " + f);
            }
        }

        public static int DataLenOf(Format f)
        {
            switch (f) {
                case Format.ShuangWu: return 5;
                case Format.SiSi: return 4;
                case Format.WuWu: return 5;
                case Format.LiuWu: return 5;
                default: throw new ArgumentException("未知秤条码格式: " + f);
            }
        }

        /// <summary>
        /// Only ShuangWu yields Weight; every other value, including any unlisted one, falls
        /// through to Amount.
        /// </summary>
        public static DataType DataTypeOf(Format f)
        {
            if (f == Format.ShuangWu) return DataType.Weight;
            return DataType.Amount;
        }

        /// <summary>
        /// Accepts either the Chinese display name or the enum name in any case, with underscores
        /// ignored (e.g. "shuang_wu" becomes ShuangWu); blank or unknown names give null, which
        /// Parse then rejects.
        /// </summary>
        public static Format? Of(string name)
        {
            if (name == null || name.Trim().Length == 0) return null;
            string n = name.Trim();
            if ("双五".Equals(n)) return Format.ShuangWu;
            if ("四四".Equals(n)) return Format.SiSi;
            if ("五五".Equals(n)) return Format.WuWu;
            if ("六五".Equals(n)) return Format.LiuWu;
            switch (n.Replace("_", "").ToUpperInvariant()) {
                case "SHUANGWU": return Format.ShuangWu;
                case "SISI": return Format.SiSi;
                case "WUWU": return Format.WuWu;
                case "LIUWU": return Format.LiuWu;
                default: return null;
            }
        }

        /// <summary>
        /// PLU 归一：校验全为数字，再去掉左端的 '0'。
        /// </summary>
        public static string NormalizePlu(string plu)
        {
            // Blank input returns null rather than throwing, and non-digits throw
            // ArgumentException. Example: "00120" becomes "120" and "0000" becomes "0".
            if (plu == null || plu.Trim().Length == 0) return null;
            string t = plu.Trim();
            foreach (char c in t)
                if (c < '0' || c > '9') throw new ArgumentException("PLU 必须为数字: " + plu);
            string s = t.TrimStart('0');
            return s.Length == 0 ? "0" : s;
        }

        /// <summary>
        /// Without a format argument the double-five layout is assumed.
        /// </summary>
        public static Result Parse(string code) { return Parse(code, Format.ShuangWu); }

        public static Result Parse(string code, Format? format)
        {
            if (code == null || code.Trim().Length == 0) throw new ScaleBarcodeException("称重条码为空");
            if (!format.HasValue) throw new ScaleBarcodeException("未指定秤条码格式");
            Format f = format.Value;
            string body = code.Trim();
            // Example lengths: ShuangWu and WuWu need 2+5+5+1 = 13 digits, SiSi needs 2+4+4+1 =
            // 11, and LiuWu needs 2+6+5+1 = 14.
            int total = PrefixLen + PluLenOf(f) + DataLenOf(f) + CheckLen;
            if (body.Length != total) {
                throw new ScaleBarcodeException("称重条码长度不符（应为 " + total + " 位，实际 " + body.Length + " 位）");
            }
            foreach (char c in body) if (c < '0' || c > '9') throw new ScaleBarcodeException("称重条码必须全为数字");
            // The prefix is two digits, so it parses to 0..99; only 20 through 29 are accepted.
            int prefix = int.Parse(body.Substring(0, PrefixLen), CultureInfo.InvariantCulture);
            if (prefix < PrefixMin || prefix > PrefixMax)
                throw new ScaleBarcodeException("非顶尖秤条码（前缀 " + prefix + " 不在 20-29）");
            // rawPlu is already known to be all digits and at least four characters long, so the
            // NormalizePlu call below neither throws nor returns null; RawPlu keeps its leading
            // zeros.
            string rawPlu = body.Substring(PrefixLen, PluLenOf(f));
            string data = body.Substring(PrefixLen + PluLenOf(f), DataLenOf(f));
            double? weight = null, amount = null;
            // Example (ShuangWu): "2012345012347" gives rawPlu "12345", data "01234" and weight
            // 1234 / 1000 = 1.234 kg, with the final 7 as the check digit.
            if (DataTypeOf(f) == DataType.Weight) weight = long.Parse(data, CultureInfo.InvariantCulture) / 1000.0;
            else amount = long.Parse(data, CultureInfo.InvariantCulture) / 100.0;
            // 校验位不参与解析。
            return new Result(DisplayNameOf(f), rawPlu, NormalizePlu(rawPlu), weight, amount);
        }
    }
}
