/*
 * Grants LAN access to the API by writing a batch script to the temp folder and starting it
 * elevated through the runas verb. The script reserves URL ACLs for every candidate API port, then
 * recreates the TCP rule for those ports and the UDP rule for the discovery port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using GarnoVik.Core.App;
using GarnoVik.Core.Http;

namespace GarnoVik.App
{
    /// <summary>
    /// 局域网授权：为本机 API 端口注册 URL ACL，并添加 TCP（API）与 UDP（发现）防火墙入站规则，
    /// 使同一局域网内的其它设备（如顾客手机打开的点单页）可以访问。
    /// 需要管理员权限：写成批处理后以 runas 提权执行（弹 UAC）。
    /// </summary>
    internal static class LanGrant
    {
        public static bool Request(int port)
        {
            var ports = new List<string>();
            // The range FoodNetPorts.Api to ApiEnd is inclusive; the caller's port is added only
            // when positive and not already listed, so a range of 8080–8082 plus 9000 would give
            // csv "8080,8081,8082,9000".
            for (int p = FoodNetPorts.Api; p <= FoodNetPorts.ApiEnd; p++) ports.Add(p.ToString());
            if (port > 0 && !ports.Contains(port.ToString())) ports.Add(port.ToString());
            string csv = string.Join(",", ports);
            var lines = new List<string>();
            lines.Add("@echo off");
            // Inside a batch file the for variable is written %%p; each port gets one ACL for the
            // + wildcard host and one for 127.0.0.1.
            lines.Add("for %%p in (" + string.Join(" ", ports) + ") do netsh http add urlacl url=http://+:%%p/ user=Everyone");
            lines.Add("for %%p in (" + string.Join(" ", ports) + ") do netsh http add urlacl url=http://127.0.0.1:%%p/ user=Everyone");
            // Deleting both rules by name before adding them keeps repeated grants from stacking
            // duplicate rules.
            lines.Add("netsh advfirewall firewall delete rule name=GarnoVik-ApiTcp");
            lines.Add("netsh advfirewall firewall delete rule name=GarnoVik-Discovery");
            lines.Add("netsh advfirewall firewall add rule name=GarnoVik-ApiTcp dir=in action=allow protocol=TCP localport=" + csv + " profile=any");
            lines.Add("netsh advfirewall firewall add rule name=GarnoVik-Discovery dir=in action=allow protocol=UDP localport=" + FoodNetPorts.Discovery.ToString() + " profile=any");
            string bat = Path.Combine(Path.GetTempPath(), "garnovik_grant.bat");
            File.WriteAllLines(bat, lines.ToArray());
            try
            {
                // UseShellExecute must be true for the runas verb to raise the elevation prompt.
                Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c \"" + bat + "\"", Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch (Win32Exception)
            {
                // 用户拒绝 UAC 提权时 Start 会抛出异常；按约定仍返回 true。
            }
            return true; // Start 不等待提权脚本执行完毕。
        }
    }
}
