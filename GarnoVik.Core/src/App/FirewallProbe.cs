/*
 * Checks, without changing anything, whether a Windows firewall rule with a fixed name exists, by
 * running netsh and searching its combined output for that name; the parsing step is a separate
 * pure method.
 */
using System;
using System.Diagnostics;

namespace GarnoVik.Core.App
{
    /// <summary>
    /// 防火墙规则探测：只查不改。探测本身出错时返回 false，不影响运行。
    /// </summary>
    public static class FirewallProbe
    {
        public const string ApiTcpRuleName = "GarnoVik-ApiTcp";

        /// <summary>用 netsh 查有没有这条规则。没有就返回 true——要提示用户。</summary>
        public static bool RulesMissing()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "netsh.exe",
                    Arguments = "advfirewall firewall show rule name=" + ApiTcpRuleName,
                    UseShellExecute = false, RedirectStandardOutput = true,
                    RedirectStandardError = true, CreateNoWindow = true
                };
                // Both streams are read to the end before waiting, so WaitForExit(3000) only
                // bounds the wait after output is complete; failing to start netsh lands in the
                // catch and means no prompt.
                using (var p = Process.Start(psi))
                {
                    string text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                    p.WaitForExit(3000);
                    return RuleMissing(text);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>判定独立出来以便单独测试。</summary>
        internal static bool RuleMissing(string netshOutput)
        {
            // Empty output counts as missing; otherwise the rule is missing only when its exact
            // name, case-sensitive, appears nowhere in the text.
            return string.IsNullOrEmpty(netshOutput) ||
                   netshOutput.IndexOf(ApiTcpRuleName, StringComparison.Ordinal) < 0;
        }
    }
}
