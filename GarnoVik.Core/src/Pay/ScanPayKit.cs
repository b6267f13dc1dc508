/*
 * Offline helpers for the scan-to-pay screen. They sort a gateway status into paid, pending or
 * failed, pick display names for the payment method and provider, build failure messages, and
 * convert an amount to fen. Every input tolerates null and is compared after trimming and case
 * folding.
 */
using System;

namespace GarnoVik.Core.Pay
{
    /// <summary>扫码收款（被扫 / 主扫）的纯判断与文本（不联网）。</summary>
    public static class ScanPayKit
    {
        /// <summary>把通道返回的 status 归成扫码界面的三态：已付 / 待定（要轮询） / 失败。</summary>
        public static ScanVerdict Verdict(string status)
        {
            // Only SUCCESS counts as paid. FAIL, CLOSE, CLOSED, TIME_OUT and TIMEOUT count as
            // failed, and any other value, null, empty and PROCESSING included, is pending, so the
            // screen keeps polling.
            string s = (status ?? "").Trim().ToUpperInvariant();
            if ("SUCCESS".Equals(s, StringComparison.Ordinal))
            {
                return ScanVerdict.Paid;
            }
            if ("FAIL".Equals(s, StringComparison.Ordinal)
                || "CLOSE".Equals(s, StringComparison.Ordinal) || "CLOSED".Equals(s, StringComparison.Ordinal)
                || "TIME_OUT".Equals(s, StringComparison.Ordinal) || "TIMEOUT".Equals(s, StringComparison.Ordinal))
            {
                return ScanVerdict.Failed;
            }
            return ScanVerdict.Pending;
        }

        /// <summary>是否已经确认付过款（false 时调用方去查询）。</summary>
        public static bool IsPaid(string status)
        {
            return Verdict(status) == ScanVerdict.Paid;
        }

        /// <summary>把通道 / 出参里的 channel 字样归成门店看得懂的支付方式名。</summary>
        public static string MethodName(string provider, string channel)
        {
            // "WECHAT" anywhere or a leading "WX", as in "WXPAY", gives the first label. "ALIPAY"
            // anywhere gives the second, and anything else gets the generic label.
            string c = (channel ?? "").Trim().ToUpperInvariant();
            if (c.IndexOf("WECHAT", StringComparison.Ordinal) >= 0 || c.IndexOf("WX", StringComparison.Ordinal) == 0)
            {
                return "微信";
            }
            if (c.IndexOf("ALIPAY", StringComparison.Ordinal) >= 0)
            {
                return "支付宝";
            }
            return "扫码收款";
        }

        /// <summary>错误提示里的通道名。</summary>
        public static string ProviderText(string provider)
        {
            // Matched in lower case, so "Lakala" and "LAKALA" both match; unknown or null
            // providers get the generic channel name.
            string p = (provider ?? "").Trim().ToLowerInvariant();
            if ("lakala".Equals(p, StringComparison.Ordinal))
            {
                return "拉卡拉";
            }
            return "yeepay".Equals(p, StringComparison.Ordinal) ? "易宝" : "收款通道";
        }

        /// <summary>扫码收款失败提示；超时未确认时提示到商户后台核对交易。</summary>
        public static string FailText(string status, string message)
        {
            string s = (status ?? "").Trim().ToUpperInvariant();
            string m = (message ?? "").Trim();
            // A blank message falls back to the status text, or to a fixed no-reason text when
            // both are blank.
            if (m.Length == 0)
            {
                m = s.Length == 0 ? "网关没给出原因" : s;
            }
            // Only timeouts get the longer text that sends staff to the merchant back office,
            // because the charge may have gone through unconfirmed.
            if ("TIME_OUT".Equals(s, StringComparison.Ordinal) || "TIMEOUT".Equals(s, StringComparison.Ordinal))
            {
                return "扫码收款结果超时未确认（" + m + "）。\r\n"
                     + "若顾客手机上已显示扣款，请到「系统设置→支付对接」对应的商户后台核对这笔交易，确认收到再手工结账；没扣款就让顾客刷新付款码重试。";
            }
            return "扫码收款未成功（" + m + "）。\r\n请让顾客刷新付款码后重试。";
        }

        /// <summary>金额（元，小数）换分；非法或溢出返回 0。</summary>
        public static long Fen(double amount)
        {
            // NaN and infinities return 0. Going through decimal avoids binary rounding, so 0.29
            // gives 29 rather than 28. Halves round away from zero, so 0.125 gives 12.5 and then
            // 13. Values too large for decimal or long hit OverflowException and return 0.
            if (double.IsNaN(amount) || double.IsInfinity(amount))
            {
                return 0L;
            }
            try
            {
                return (long)Math.Round((decimal)amount * 100m, 0, MidpointRounding.AwayFromZero);
            }
            catch (OverflowException)
            {
                return 0L;
            }
        }
    }
}
