/*
 * Picks the one IPv4 address most likely reachable from the LAN. It scores each address of every
 * up, non-loopback interface, keeps the best, and skips 169.254 link-local addresses. Interface
 * traits come from IsVirtual, a keyword test on name and description, and from HasGateway.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace GarnoVik.Core.Http
{
    // 选出本机最可能可用的局域网 IPv4 地址；找不到时返回 127.0.0.1。
    public static class NetInfo
    {
        public static string LocalIpv4()
        {
            string best = null;
            int score = -1;
            try
            {
                foreach (NetworkInterface nif in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nif.OperationalStatus != OperationalStatus.Up) continue;
                    if (nif.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    bool virt = IsVirtual(nif);
                    bool gw = HasGateway(nif);
                    foreach (UnicastIPAddressInformation ia in nif.GetIPProperties().UnicastAddresses)
                    {
                        if (ia.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(ia.Address)) continue;
                        string ip = ia.Address.ToString();
                        if (ip.StartsWith("169.254.", StringComparison.Ordinal)) continue; // APIPA 链路本地，非可用地址
                        int s = 0;
                        if (gw) s += 4;           // 有默认网关 = 真正上网的网卡
                        if (!virt) s += 2;        // 非虚拟网卡
                        if (ip.StartsWith("192.168.", StringComparison.Ordinal)
                            || ip.StartsWith("10.", StringComparison.Ordinal)) s += 1;
                        // The comparison is strictly greater, so on a tie the first address
                        // enumerated keeps the spot.
                        if (s > score) { score = s; best = ip; }
                    }
                }
            }
            catch (Exception) { }
            return best ?? "127.0.0.1";
        }

        private static bool IsVirtual(NetworkInterface nif)
        {
            string text = (nif.Name + " " + nif.Description).ToLowerInvariant();
            foreach (string k in new string[] { "virtual", "vmware", "virtualbox", "hyper-v", "vethernet",
                "default switch", "tailscale", "zerotier", "nodepay", "nodebaby", "wsl", "vpn", "tap-", "tun" })
            {
                // This is a plain substring test on the lower-cased text, so a keyword like tun
                // also matches any longer word that contains it.
                if (text.Contains(k)) return true;
            }
            return false;
        }

        private static bool HasGateway(NetworkInterface nif)
        {
            try
            {
                foreach (GatewayIPAddressInformation g in nif.GetIPProperties().GatewayAddresses)
                {
                    if (g.Address != null && !g.Address.Equals(IPAddress.Any)) return true;
                }
            }
            catch (Exception) { }
            return false;
        }
    }
}
