/*
 * Decides whether a menu item can be sold from its disabled flag, sold-out flag, remaining limit
 * quantity and optional limit date, and formats the remaining-quantity label. The limit date
 * bounds both the sold-out flag and the quantity limit: once today is past it, the flag lapses and
 * quantity no longer matters. SoldOutActiveSql mirrors the flag rule for database queries.
 * Unlimited is -1, and AfterSale and Text treat any negative quantity as unlimited.
 */
using System;
using System.Globalization;

namespace GarnoVik.Core.Domain
{
    /// <summary>
    /// 沽清规则（与界面无关）。
    /// </summary>
    public static class SoldOutRule
    {
        public const double Unlimited = -1.0;

        /// <summary>
        /// Checks run in order: disabled always blocks, then an active sold-out flag blocks, then a
        /// past limit date allows sale. Otherwise a quantity of -1 or lower, or above 0, allows
        /// sale; 0 blocks, and so does -0.5 because it is neither.
        /// </summary>
        public static bool Sellable(bool disabled, bool soldOut, double limitQty, string limitDate, DateTime today)
        {
            if (disabled)
            {
                return false;
            }
            if (soldOut && !SoldOutActiveToday(limitDate, today))
            {
                soldOut = false;
            }
            if (soldOut)
            {
                return false;
            }
            if (Expired(limitDate, today))
            {
                return true;
            }
            return limitQty <= Unlimited || limitQty > 0;
        }

        /// <summary>标记售罄是否还对今天有效（限量日期之后自动解除；无日期则一直有效）。</summary>
        public static bool SoldOutActiveToday(string limitDate, DateTime today)
        {
            DateTime d;
            if (!TryDate(limitDate, out d))
            {
                return true;
            }
            // The flag stays active through the limit date itself; with a limit on the 5th, it
            // still applies on the 5th and lapses on the 6th.
            return today.Date <= d.Date;
        }

        /// <summary>SQL 里 sold_out 仍对今天生效的判断片段（用于数据库侧取菜单）。</summary>
        public static string SoldOutActiveSql()
        {
            // Database-side counterpart using the local date; like the C# check, only the limit
            // date decides whether the flag is still active.
            return "IFNULL(sold_out,0) = 1 AND (date(NULLIF(substr(IFNULL(limit_date,''),1,10),'')) IS NULL OR date(NULLIF(substr(IFNULL(limit_date,''),1,10),'')) >= date('now','localtime'))";
        }

        public static bool Expired(string limitDate, DateTime today)
        {
            DateTime d;
            // An empty or unparseable date never expires.
            return TryDate(limitDate, out d) && today.Date > d.Date;
        }

        /// <summary>售出后的剩余量；无限量则返回无限量。</summary>
        public static double AfterSale(double limitQty, double soldQty)
        {
            if (limitQty < 0)
            {
                return Unlimited;
            }
            // A negative sold quantity counts as 0 and the result never drops below 0; for example
            // a limit of 3 with 5 sold gives 0.
            double q = limitQty - Math.Max(0, soldQty);
            return q > 0 ? q : 0;
        }

        /// <summary>沽清菜品的标签文字（剩余量+日期）。</summary>
        public static string Text(double limitQty, string limitDate)
        {
            if (limitQty < 0)
            {
                return "";
            }
            // Invariant culture always prints '.' as the decimal point, and "0.##" drops trailing
            // zeros, so 2.5 prints as 2.5 and 3.0 as 3.
            string text = "剩 " + limitQty.ToString("0.##", CultureInfo.InvariantCulture) + " 份";
            DateTime d;
            if (TryDate(limitDate, out d))
            {
                text += "（到 " + d.ToString("MM-dd", CultureInfo.InvariantCulture) + "）";
            }
            return text;
        }

        private static bool TryDate(string text, out DateTime value)
        {
            value = DateTime.MinValue;
            // Blank or whitespace-only text is rejected before parsing. The trimmed text is parsed
            // with invariant-culture rules, so the accepted layouts do not depend on the machine's
            // locale.
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0)
            {
                return false;
            }
            return DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }
    }
}
