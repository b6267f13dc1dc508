/*
 * Finds master hosts on the LAN over UDP broadcast and returns them filtered and ranked.
 * FindAllBlocking runs FindAll on a background thread with a hard wait limit. FindAll sends one
 * query to the global broadcast address and to each interface's subnet broadcast address, collects
 * replies until the budget runs out, turns each into a HostInfo via ParseReply, and hands the raw
 * list to Merge. Merge drops loopback senders and replies that Acceptable rejects, collapses
 * duplicates, and puts machine-code replies first. FindBlocking just takes the head of that list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GarnoVik.Core.License;

namespace GarnoVik.Core.Http
{
    // -------------------------------------------------------------
    // 主机发现客户端
    //
    //   1) 向 255.255.255.255 及每个活动网卡子网广播地址的 DiscoverPort 发送 QD-POS-WHOIS/1
    //   2) Master 回 QD-POS-MASTER/1 <apiPort>；带机器码时再回 QD-POS-MASTER/2 <apiPort> <机器码>
    //   3) 在预算时间内收集应答，过滤回环地址与机器码不匹配者，去重排序后返回主机列表
    // -------------------------------------------------------------
    public static class MasterClient
    {
        /// <summary>
        /// One reply as seen by the client: the sender's address, the API port it announced, and
        /// its machine code, or null for an old-format reply.
        /// </summary>
        public sealed class HostInfo
        {
            public HostInfo(string ip, int port, string machineCode) { Ip = ip; Port = port; MachineCode = machineCode; }
            public string Ip { get; }
            public int Port { get; }
            public string MachineCode { get; }
        }

        /// <summary>
        /// Holds the parsed payload only; the sender address is added later from the UDP endpoint.
        /// </summary>
        public sealed class HostReply
        {
            public HostReply(int port, string machineCode) { Port = port; MachineCode = machineCode; }
            public int Port { get; }
            public string MachineCode { get; }
        }

        public const int DiscoverPort = FoodNetPorts.Discovery;
        public const string Query = "QD-POS-WHOIS/1";
        public const string ReplyPrefix = "QD-POS-MASTER/1 ";      // 旧格式：只带端口
        public const string ReplyPrefixV2 = "QD-POS-MASTER/2 ";   // 新格式：端口 + 机器码

        // 解析应答：
        //   QD-POS-MASTER/1 8080          （旧格式，不带机器码）
        //   QD-POS-MASTER/2 8080 ABCD-1234 （新格式，带机器码）
        // 返回 null 表示不是合法应答。
        public static HostReply ParseReply(string reply)
        {
            if (reply == null) return null;
            string r = reply.Trim();
            if (r.StartsWith(ReplyPrefix, StringComparison.Ordinal))
            {
                string rest = r.Substring(ReplyPrefix.Length).Trim();
                int port;
                // Anything after the port, such as a trailing word, makes TryParse fail and the
                // reply is dropped.
                if (!int.TryParse(rest, out port)) return null;
                if (port < 1 || port > 65535) return null;
                return new HostReply(port, null); // 旧格式无机器码
            }
            if (r.StartsWith(ReplyPrefixV2, StringComparison.Ordinal))
            {
                string rest = r.Substring(ReplyPrefixV2.Length).Trim();
                int sp = rest.IndexOf(' ');
                // sp <= 0 rejects a v2 reply that has no machine code, for example
                // "QD-POS-MASTER/2 8080", since no space remains after trimming.
                if (sp <= 0) return null;
                int port;
                if (!int.TryParse(rest.Substring(0, sp).Trim(), out port)) return null;
                string mc = rest.Substring(sp + 1).Trim();
                 if (port < 1 || port > 65535 || mc.Length <= 0) return null;
                return new HostReply(port, mc);
            }
            return null;
        }

        // 只接受回报同一机器码的 Master；本机机器码未知时不过滤。
        public static bool Acceptable(string replyMc, string boundMc)
        {
            // Whitespace-only bound codes also count as unknown, because of the Trim check.
            if (string.IsNullOrEmpty(boundMc) || boundMc.Trim().Length == 0) return true; // 未读到本机机器码→宽松
            if (replyMc == null) return false;                                             // 回报缺机器码一律拒
            return License.MachineCode.Same(replyMc, boundMc);
        }

        // 返回第一条"机器码匹配本机（或本机机器码未知）"的 Master；都不匹配返回 null。
        public static HostInfo FindBlocking(int budgetMs, string boundMc)
        {
            // Takes the head of the ranked list, so a reply with a machine code is preferred over
            // an old-format one, and ties go to the lowest IP in ordinal order.
            List<HostInfo> all = FindAllBlocking(budgetMs, boundMc);
            return all.Count > 0 ? all[0] : null;
        }

        // 返回该预算内收到的、所有机器码匹配本机的 Master 去重列表。
        public static List<HostInfo> FindAllBlocking(int budgetMs, string boundMc)
        {
            // A one-element array lets the lambda hand its list back; it stays null if the worker
            // has not finished when the wait expires.
            List<HostInfo>[] result = new List<HostInfo>[1];
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                Thread t = new Thread(() =>
                {
                    try
                    {
                        result[0] = FindAll(budgetMs, boundMc);
                    }
                    finally
                    {
                        // The event may already be disposed when the worker outlives the wait
                        // below, so Set is guarded.
                        try { done.Set(); }
                        catch (ObjectDisposedException) { }
                    }
                });
                // Runs in the background, so a worker still inside FindAll never keeps the process
                // alive.
                t.IsBackground = true;
                t.Name = "qd-master-find";
                t.Start();
                // 最多等到预算 + 400ms，线程自行结束
                done.WaitOne(Math.Max(200, budgetMs) + 400);
            }
            // A timed-out or failed search yields an empty list, never null.
            return result[0] ?? new List<HostInfo>();
        }

        private static List<HostInfo> FindAll(int budgetMs, string boundMc)
        {
            List<HostInfo> raw = new List<HostInfo>();
            try
            {
                using (UdpClient udp = new UdpClient())
                {
                    udp.EnableBroadcast = true;
                    // Each Receive waits at most 200 ms, so the loop rechecks the deadline
                    // regularly instead of blocking past the budget.
                    udp.Client.ReceiveTimeout = 200; // 每轮短收，最后合并
                    byte[] data = Encoding.UTF8.GetBytes(Query);
                    foreach (IPAddress target in BroadcastTargets())
                    {
                        try { udp.Send(data, data.Length, new IPEndPoint(target, DiscoverPort)); }
                        catch (Exception) { }
                    }

                    // Budgets under 200 ms are raised to 200; for example, a 50 ms budget still
                    // listens for 200 ms.
                    long deadline = Environment.TickCount + Math.Max(200, budgetMs);
                    while (Environment.TickCount < deadline)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] recv;
                        try
                        {
                            recv = udp.Receive(ref from);
                        }
                        catch (SocketException)
                        {
                            continue; // 超时：继续等预算
                        }
                        HostReply hr = ParseReply(Encoding.UTF8.GetString(recv));
                        string src = from.Address != null ? from.Address.ToString() : null;
                        // The host IP comes from the sender's address, not from anything in the
                        // payload.
                        if (hr != null && src != null) raw.Add(new HostInfo(src, hr.Port, hr.MachineCode));
                    }
                }
            }
            catch (Exception)
            {
                // UDP 不可用时留空列表，绝不挂起调用线程。
            }
            return Merge(raw, boundMc);
        }

        // 过滤回环地址与机器码不匹配的应答，并去重。
        internal static List<HostInfo> Merge(List<HostInfo> raw, string boundMc)
        {
            List<HostInfo> clean = new List<HostInfo>();
            foreach (HostInfo h in raw)
            {
                if (h == null || h.Ip == null) continue;
                // Any 127.x sender is dropped, so a responder reached via loopback never appears
                // as a host.
                if (h.Ip.StartsWith("127.", StringComparison.Ordinal)) continue;
                if (!Acceptable(h.MachineCode, boundMc)) continue;
                bool dup = false;
                for (int i = 0; i < clean.Count; i++)
                {
                    // A v2 reply proves its machine-code binding and must supersede a
                    // same-endpoint v1 reply, even when the v1 packet arrived first.
                    HostInfo existing = clean[i];
                    // Two entries that both carry machine codes are the same host whenever the
                    // codes match, even on different IPs or ports; otherwise identity is IP plus
                    // port.
                    bool same = h.MachineCode != null && existing.MachineCode != null
                        ? License.MachineCode.Same(existing.MachineCode, h.MachineCode)
                        : string.Equals(existing.Ip, h.Ip, StringComparison.Ordinal) && existing.Port == h.Port;
                    if (same)
                    {
                        dup = true;
                        if (existing.MachineCode != null || h.MachineCode == null) break;
                        clean[i] = h;
                        break;
                    }
                }
                if (!dup) clean.Add(h);
            }
            // matching v2 identities rank first, then ordered by IP.
            clean.Sort((a, b) =>
            {
                int am = a.MachineCode == null ? 1 : 0, bm = b.MachineCode == null ? 1 : 0;
                return am != bm ? am - bm : string.CompareOrdinal(a.Ip, b.Ip);
            });
            return clean;
        }

        /// <summary>
        /// The global broadcast address always comes first, followed by one subnet broadcast for
        /// each up, non-loopback IPv4 address that has a mask, with no duplicates.
        /// </summary>
        private static List<IPAddress> BroadcastTargets()
        {
            // 向每个活动网卡的子网广播：只发 255.255.255.255 在有虚拟网卡/多网卡的
            // Windows 上可能从错误网卡发出。
            List<IPAddress> targets = new List<IPAddress>();
            AddTarget(targets, IPAddress.Broadcast);
            try
            {
                foreach (NetworkInterface nif in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nif.OperationalStatus != OperationalStatus.Up) continue;
                    if (nif.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ia in nif.GetIPProperties().UnicastAddresses)
                    {
                        if (ia.Address.AddressFamily != AddressFamily.InterNetwork || ia.IPv4Mask == null) continue;
                        byte[] ip = ia.Address.GetAddressBytes();
                        byte[] mask = ia.IPv4Mask.GetAddressBytes();
                        if (ip.Length != 4 || mask.Length != 4) continue;
                        byte[] broadcast = new byte[4];
                        bool changed = false;
                        for (int i = 0; i < 4; i++)
                        {
                            broadcast[i] = (byte)(ip[i] | (byte)~mask[i]);
                            changed = changed || broadcast[i] != ip[i];
                        }
                        // A mask of all ones leaves the address unchanged, so no target is added
                        // for it.
                        if (changed) AddTarget(targets, new IPAddress(broadcast));
                    }
                }
            }
            catch (Exception)
            {
                // The global broadcast address remains as the fallback.
            }
            return targets;
        }

        private static void AddTarget(List<IPAddress> list, IPAddress addr)
        {
            // Duplicates are found by IPAddress.Equals, so two interfaces on the same subnet send
            // only one query.
            foreach (IPAddress x in list) if (x.Equals(addr)) return;
            list.Add(addr);
        }
    }
}
