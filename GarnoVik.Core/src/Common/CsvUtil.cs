/*
 * Formats numbers for ticket text in invariant culture, with at most three decimals.
 */
using System.Globalization;

namespace GarnoVik.Core.Common
{
    public static class CsvUtil
    {
        /// <summary>数字转票面文本：去掉多余的 0（2 → "2"，12.50 → "12.5"，1.234 kg → "1.234"）。</summary>
        public static string Fmt(double v)
        {
            // "0.###" rounds past three decimals, so 1.23456 becomes "1.235", and the invariant
            // culture keeps '.' as the separator.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
