/*
 * Applies a cash round-off rule by converting the amount to integer cents, flooring or rounding to
 * 10 or 100 cents, and converting back. Every public method first passes the mode through
 * Normalize, so a null or unknown mode behaves as none.
 */
using System;

namespace GarnoVik.Core.Common
{
    /// <summary>
    /// 抹零规则（纯函数）。
    /// 抹零仅作用于支付单元/实收合计（现金结算口径）：订单对账仍基于未抹零的商品实际支付金额。
    /// mode 取值（与 qd_pos_order.round_off、settings.round_off 一致）：
    ///  none        不抹零；
    ///  floor_jiao  抹到角（抹掉不足角的分，向下取整到角）；
    ///  floor_yuan  抹到元（抹掉不足元的部分，向下取整到元）；
    ///  round_jiao  四舍五入到角；
    ///  round_yuan  四舍五入到元。
    /// Apply 返回抹零后的金额；Delta 返回抹掉的"零头"（用于对账/记录）。
    /// </summary>
    public static class RoundOff
    {
        public const string None = "none";
        public const string FloorJiao = "floor_jiao";
        public const string FloorYuan = "floor_yuan";
        public const string RoundJiao = "round_jiao";
        public const string RoundYuan = "round_yuan";

        /// <summary>
        /// Modes and Labels are parallel arrays matched by index; this order is the one IndexOf and
        /// Label rely on.
        /// </summary>
        public static readonly string[] Modes = { None, FloorYuan, FloorJiao, RoundYuan, RoundJiao };
        public static readonly string[] Labels = { "不抹零", "抹到元", "抹到角", "四舍五入到元", "四舍五入到角" };

        /// <summary>规范化（null/非法 -> none）。</summary>
        public static string Normalize(string mode)
        {
            return Valid(mode) ? mode : None;
        }

        public static bool Valid(string mode)
        {
            if (mode == null) return false;
            foreach (var m in Modes) if (m == mode) return true;
            return false;
        }

        /// <summary>抹零后的金额。使用"分"精度的整数运算避免浮点误差。</summary>
        public static double Apply(string mode, double amount)
        {
            var m = Normalize(mode);
            if (m == None)
            {
                // Even with no round-off the amount is still rounded to whole cents, half up.
                return Round2(amount);
            }
            // 统一按"分"为单位的整数运算
            long cents = (long)Math.Floor(amount * 100.0 + 0.5);
            // 抹零粒度（分）：角=10，元=100
            long unit = (m == FloorJiao || m == RoundJiao) ? 10 : 100;
            long result;
            if (m == FloorJiao || m == FloorYuan)
            {
                // Example: 12.37 is 1237 cents; floor_jiao gives 1237 - 7 = 1230 (12.30) and
                // floor_yuan gives 1237 - 37 = 1200 (12.00).
                result = cents - (cents % unit); // 向下取整
            }
            else
            {
                // 四舍五入到 unit
                result = ((long)Math.Floor((double)cents / unit + 0.5)) * unit;
            }
            // Example: round_jiao on 1237 cents gives floor(123.7 + 0.5) = 124, times 10 = 1240
            // (12.40); round_yuan gives floor(12.37 + 0.5) = 12, times 100 = 1200 (12.00).
            return result / 100.0;
        }

        /// <summary>抹掉的零头 = Round2(amount) - Apply（可正可负）。</summary>
        public static double Delta(string mode, double amount)
        {
            // Example: round_jiao on 12.37 gives 12.37 - 12.40 = -0.03, a negative delta because
            // the rounding went up.
            return Round2(amount) - Apply(mode, amount);
        }

        /// <summary>规则的中文标签。</summary>
        public static string Label(string mode)
        {
            var m = Normalize(mode);
            for (int i = 0; i < Modes.Length; i++)
                if (Modes[i] == m) return Labels[i];
            // Normalize always yields a listed mode, so this fallback returns the none label.
            return Labels[0];
        }

        /// <summary>取得规则在 Modes 中的索引（用于下拉框默认值）。</summary>
        public static int IndexOf(string mode)
        {
            var m = Normalize(mode);
            for (int i = 0; i < Modes.Length; i++)
                if (Modes[i] == m) return i;
            return 0;
        }

        // 金额保留 2 位小数（半向上）
        private static double Round2(double v)
        {
            return Math.Floor(v * 100.0 + 0.5) / 100.0;
        }
    }
}
