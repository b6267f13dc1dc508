/*
 * Lists the printers known to the Windows spooler and the local ports, and resolves which
 * installed printer serves receipts or labels. InstalledPrinters calls EnumPrinters twice: once to
 * learn the buffer size, then to fill it with level-4 records. PickReceiptPrinter and
 * PickLabelPrinter both go through Pick, which prefers the configured name and otherwise takes the
 * first name containing a hint keyword. Receipt picking skips names that match label hints.
 * AvailablePorts gathers COM, LPT and USB names from the serial API and the registry, keeping only
 * names that pass IsPortName.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using GarnoVik.Core.Print;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// 本机打印机枚举 + 按名解析（小票机/标签机选择）。解析顺序：
    /// 配置名精确匹配 → 归一化名匹配 → 名称关键词候选 → null。
    ///</summary>
    public static class PrinterDiscovery
    {
        /// <summary>
        /// Mirrors the native PRINTER_INFO_4 layout in field order. The string fields point into
        /// the enumeration buffer, so they are copied with PtrToStringUni before the buffer is
        /// freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PrinterInfo4
        {
            public IntPtr pPrinterName;   // LPWSTR
            public IntPtr pServerName;    // LPWSTR（本地恒 NULL）
            public int Attributes;
        }

        /// <summary>本机已安装打印机名清单（winspool EnumPrinters 本地 + 连接，level 4）。</summary>
        public static List<string> InstalledPrinters()
        {
            var names = new List<string>();
            try
            {
                int needed, returned;
                // The first call passes a zero-size buffer only to learn the required byte count
                // in needed.
                EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, IntPtr.Zero, 0, out needed, out returned);
                if (needed <= 0) return names; // 无打印机或首次探测失败
                var buf = Marshal.AllocHGlobal(needed);
                try
                {
                    // If the filling call fails, names is still empty and is returned as is.
                    if (!EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, buf, needed, out needed, out returned)) return names;
                    int size = Marshal.SizeOf(typeof(PrinterInfo4));
                    for (int i = 0; i < returned; i++)
                    {
                        // Records are contiguous: record i starts at buf + i * size, and the
                        // offset is computed in 64-bit arithmetic.
                        var info = (PrinterInfo4)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + (long)i * size), typeof(PrinterInfo4));
                        var pn = Marshal.PtrToStringUni(info.pPrinterName);
                        if (!string.IsNullOrEmpty(pn)) names.Add(pn);
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch (Exception) { /* winspool 不可用 → 返回当前已收集集合 */ }
            return names;
        }

        /// <summary>
        /// 小票机名解析：配置为端口名（COM/LPT/USB + 数字）时直接返回大写端口名，
        /// 否则按名称解析，候选中排除带标签机关键词的打印机。
        /// </summary>
        public static string PickReceiptPrinter(List<string> installed, string configured)
        {
            var c = configured == null ? "" : configured.Trim();
            // A port name bypasses the installed list entirely, so " lpt1 " yields "LPT1" even
            // when no such printer exists.
            if (IsPortName(c)) return c.ToUpperInvariant();
            // Label hints act as anti-hints here, so a name like "Zebra Label 80mm" is not chosen
            // as a receipt printer despite containing "80mm".
            return Pick(installed, c, ReceiptHints, LabelHints);
        }

        /// <summary>端口名判定：COM/LPT/USB 前缀 + 1~3 位数字（总长 4~6）。</summary>
        public static bool IsPortName(string name)
        {
            // For example, "COM3" and "USB001" pass, while "COM" (too short), "COM1234" (length 7)
            // and "COMA" fail.
            var n = name == null ? "" : name.Trim();
            if (n.Length < 4 || n.Length > 6) return false;
            var pre = n.Substring(0, 3).ToUpperInvariant();
            if (pre != "COM" && pre != "LPT" && pre != "USB") return false;
            for (int i = 3; i < n.Length; i++) if (n[i] < '0' || n[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// 可用端口枚举：串口取 SerialPort.GetPortNames，并口取注册表
        /// HARDWARE\DEVICEMAP\PARALLEL PORTS，USB 口取 USB Monitor 的 Ports 子键；
        /// 没有任何 LPT 口时补 LPT1/LPT2。结果按 COM、LPT、其他 及编号排序。
        /// </summary>
        public static List<string> AvailablePorts()
        {
            var list = new List<string>();
            try
            {
                foreach (var p in System.IO.Ports.SerialPort.GetPortNames()) AddPort(list, p);
            }
            catch (Exception) { /* 无串口层时跳过。 */ }
            AddRegistryValues(list, @"HARDWARE\DEVICEMAP\PARALLEL PORTS");
            AddRegistrySubKeys(list, @"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\Ports");
            // LPT1 and LPT2 are added only when no source produced an LPT entry, so the result
            // always offers at least one parallel port.
            if (!list.Exists(p => p.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)))
            {
                AddPort(list, "LPT1");
                AddPort(list, "LPT2");
            }
            // Example order: COM2, COM10, LPT1, USB001. Numbers compare numerically within each
            // prefix, not as text.
            list.Sort(ComparePortName);
            return list;
        }

        private static void AddRegistryValues(List<string> list, string subKeyPath)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKeyPath))
                {
                    if (key == null) return;
                    // A value that is not a string becomes null here, and AddPort drops it.
                    foreach (var vn in key.GetValueNames())
                        AddPort(list, key.GetValue(vn) as string);
                }
            }
            catch (Exception) { /* 注册表不可读 → 不补。 */ }
        }

        private static void AddRegistrySubKeys(List<string> list, string subKeyPath)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKeyPath))
                {
                    if (key == null) return;
                    // Under the USB monitor key, the port names are the subkey names themselves.
                    foreach (var name in key.GetSubKeyNames())
                        AddPort(list, name);
                }
            }
            catch (Exception) { /* 注册表不可读时跳过。 */ }
        }

        private static void AddPort(List<string> list, string name)
        {
            // Upper-casing before the duplicate check makes "com3" and "COM3" collapse into one
            // entry.
            var n = name == null ? "" : name.Trim().ToUpperInvariant();
            if (IsPortName(n) && !list.Contains(n)) list.Add(n);
        }

        private static int ComparePortName(string a, string b)
        {
            int ra = PortRank(a), rb = PortRank(b);
            if (ra != rb) return ra.CompareTo(rb);
            int na = PortNumber(a), nb = PortNumber(b);
            if (na != nb) return na.CompareTo(nb);
            // The ordinal tiebreak decides between names with equal numbers, such as "USB1" and
            // "USB001", which both parse to 1.
            return string.CompareOrdinal(a, b);
        }

        private static int PortRank(string p)
        {
            if (p.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) return 0;
            if (p.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) return 1;
            // USB and any other prefix sort after COM and LPT.
            return 2;
        }

        private static int PortNumber(string p)
        {
            int n;
            return p.Length > 3 && int.TryParse(p.Substring(3), out n) ? n : 0;
        }

        /// <summary>
        /// 标签机名解析：configured 精确匹配(trim 后) → configured
        /// NormName 匹配 → 名称关键词候选 → null。
        /// </summary>
        public static string PickLabelPrinter(List<string> installed, string configured)
        {
            // Label selection has no anti-hints, so any name containing a label keyword qualifies.
            return Pick(installed, configured, LabelHints, null);
        }

        private static string Pick(List<string> installed, string configured,
            string[] hints, string[] antiHints)
        {
            // An empty or null list yields null before the configured name is looked at.
            if (installed == null || installed.Count == 0) return null;
            var c = configured == null ? "" : configured.Trim();
            if (c.Length > 0)
            {
                // When several entries match, the first one in list order wins.
                for (int i = 0; i < installed.Count; i++)
                    if (installed[i] != null && installed[i].Trim().Equals(c, StringComparison.OrdinalIgnoreCase))
                        return installed[i];
                // 精确匹配失败 → 按归一化名（去空白、转大写）再比一次。
                for (int i = 0; i < installed.Count; i++)
                    if (installed[i] != null && NormName(installed[i]).Equals(NormName(c), StringComparison.Ordinal))
                        return installed[i];
                return null; // configured 非空但不在位 → 安静
            }
            // This is reached only when nothing is configured. The outer loop runs over printers,
            // so list order outranks hint order.
            for (int i = 0; i < installed.Count; i++)
            {
                var n = installed[i];
                if (n == null) continue;
                if (antiHints != null && HitsAny(n, antiHints)) continue; // 排除命中反向关键词的打印机
                for (int k = 0; k < hints.Length; k++)
                    if (n.IndexOf(hints[k], StringComparison.OrdinalIgnoreCase) >= 0)
                        return n;
            }
            return null;
        }

        private static bool HitsAny(string name, string[] hints)
        {
            for (int k = 0; k < hints.Length; k++)
                if (name.IndexOf(hints[k], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        /// <summary>
        /// 打印机名标准化：去掉空白字符（含全角空格 U+3000）并转大写。
        /// </summary>
        internal static string NormName(string s)
        {
            // For example, " GP 58 " and "gp58" both normalize to "GP58".
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (char.IsWhiteSpace(c) || c == '　') continue;
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Hints are matched case-insensitively as substrings anywhere in the printer name.
        /// </summary>
        private static readonly string[] ReceiptHints =
            { "小票", "票据", "POS", "GP-", "GP58", "GP80", "XP-", "XP58", "XP80", "Receipt", "Thermal", "58mm", "80mm" };
        private static readonly string[] LabelHints =
            { "标签", "Label", "TSC", "Gprinter", "HPRT", "Godex", "Zebra", "Barcode" };

        /// <summary>
        /// Together these enumerate locally installed printers plus the user's connections to
        /// shared network printers.
        /// </summary>
        private const int PRINTER_ENUM_LOCAL = 0x00000002;
        private const int PRINTER_ENUM_CONNECTIONS = 0x00000004;

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(int flags, string name, int level,
            IntPtr printerEnum, int cbBuf, out int pcbNeeded, out int pcReturned);
    }
}
