/*
 * Builds a device fingerprint string of name=value parts joined by ';'. On Windows the parts come
 * from WMI hardware serials; elsewhere from machine-id and a network MAC; the host name is
 * appended on both. Each reader runs inside Add, so a failing or blank source is simply left out,
 * and the result can be as short as host=NAME.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace GarnoVik.Core.License;

/// <summary>设备指纹：机器码的原料。Windows 读 WMI（CPU / 主板 / BIOS / 硬盘）；其它系统（Mono）读 machine-id / 主机名 / 网卡 MAC。</summary>
public static class WindowsFingerprint
{
    /// <summary>采集指纹文本（同一台机器每次启动相同）；读不到的段跳过，不抛异常。</summary>
    public static string Collect()
    {
        var parts = new List<string>();
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            Add(parts, "cpu", () => Wmi("Win32_Processor", "ProcessorId"));
            Add(parts, "board", () => Wmi("Win32_BaseBoard", "SerialNumber"));
            Add(parts, "bios", () => Wmi("Win32_BIOS", "SerialNumber"));
            Add(parts, "disk", () => Wmi("Win32_DiskDrive", "SerialNumber"));
        }
        else
        {
            Add(parts, "machine-id", () => FirstFile("/etc/machine-id", "/var/lib/dbus/machine-id"));
            Add(parts, "mac", Mac);
        }
        Add(parts, "host", () => Environment.MachineName);
        return string.Join(";", parts);
    }

    /// <summary>
    /// Any exception from the reader is swallowed, and blank values are dropped after trimming,
    /// which also strips a trailing newline from file contents.
    /// </summary>
    private static void Add(List<string> parts, string name, Func<string> read)
    {
        try
        {
            string v = (read() ?? "").Trim();
            if (v.Length > 0) parts.Add(name + "=" + v);
        }
        catch (Exception) { }
    }

    // 单独成方法：只在 Windows 上才加载 System.Management。
    private static string Wmi(string cls, string prop)
    {
        using (var searcher = new System.Management.ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
        {
            foreach (var o in searcher.Get())
            {
                // Returns the first instance with a non-blank value, such as the first disk that
                // reports a serial.
                string v = Convert.ToString(o[prop]);
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
        }
        return "";
    }

    private static string FirstFile(params string[] paths)
    {
        foreach (string p in paths)
            if (File.Exists(p)) return File.ReadAllText(p);
        return "";
    }

    // 名称最小的已启用物理网卡的 MAC（排序保证多网卡时结果稳定）。
    private static string Mac()
    {
        // Addresses that are empty or all zeros, such as 000000000000, are skipped. If nothing
        // matches, the result is an empty string.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderBy(n => n.Name, StringComparer.Ordinal)
            .Select(n => n.GetPhysicalAddress().ToString())
            .FirstOrDefault(m => m.Length > 0 && m.Trim('0').Length > 0) ?? "";
    }
}
