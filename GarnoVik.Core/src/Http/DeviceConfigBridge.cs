/*
 * Turns saved printer settings into a single call on the host-registered Sink. Sync wraps the
 * server config lookup as a key-to-value function and passes it to SyncWith, which reads the
 * printer keys and calls Sink once.
 */
using System;

namespace GarnoVik.Core.Http
{
    // 设备打印配置同步：打印设置保存后，从 config 读出本机打印机设定交给宿主注册的 Sink；
    // 未注册时同步不做任何事。
    public static class DeviceConfigBridge
    {
        /// <summary>宿主注入的回调：(printer_vid, printer_pid, printer_charset, 自动打印开关)。</summary>
        public static Action<string, string, string, bool> Sink;

        /// <summary>按服务端 config 表同步。</summary>
        public static void Sync(ApiContext ctx)
        {
            SyncWith(key => ApiServer.ConfigGet(ctx, key, ""));
        }

        /// <summary>按给定的取配置委托同步。吃掉异常：设置已保存，同步失败不影响保存结果。</summary>
        public static void SyncWith(Func<string, string> configGet)
        {
            var sink = Sink;
            if (sink == null) return;
            // Vendor and product IDs are trimmed, and null is read as empty. The charset is passed
            // through untrimmed and may be null. Any exception from a lookup or from the sink is
            // discarded.
            try
            {
                // print_auto 仅 "0" 表示关闭，其余（含未配置）均为开启，与装配时一致。
                sink((configGet("printer_vid") ?? "").Trim(), (configGet("printer_pid") ?? "").Trim(),
                    configGet("printer_charset"), !"0".Equals((configGet("print_auto") ?? "").Trim()));
            }
            catch (Exception) { }
        }
    }
}
