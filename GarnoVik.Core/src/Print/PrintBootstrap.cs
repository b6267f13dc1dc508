/*
 * Builds a PrinterService from configuration read through configGet, choosing the receipt and
 * label printers by name and creating a channel for each, then connects its methods to static
 * sinks on DeviceBridge, KitchenPrint, CupStickerPrint and DeviceConfigBridge. Later,
 * RebuildChannels re-resolves both channels using a fresh printer enumeration merged with the
 * installed snapshot. The rebuild runs when device config is saved and whenever the service
 * invokes LabelRefresher. The auto-print flag lives in a one-element array that the provider
 * lambda and the config-save handler share.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Http;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// 打印服务装配：选小票机/标签机，并把打印动作挂到 DeviceBridge 等入口上。
    /// 真正的打印流程（印什么、怎么排版）全在 PrinterService 里，本类不碰 ESC/POS 字节。
    /// </summary>
    public static class PrintBootstrap
    {
        /// <param name="installed">
        /// 调用方给出的已装打印机名集合；Assemble 返回后被装配闭包持有，
        /// 重绑通道时与当下枚举结果合并使用。
        /// </param>
        /// <param name="kitchenChannelFactory">
        /// 厨打分站专用通道工厂（KitchenPrinter→IPrinterChannel），可不注入。
        /// </param>
        /// <param name="industryProvider">
        /// 当前门店行业码提供者，交给杯贴打印使用，可不注入。
        /// </param>
        public static PrinterService Assemble(List<string> installed,
            Func<string, string> configGet, Func<string, string> categoryOf,
            Func<string, IPrinterChannel> channelFactory = null,
            Func<KitchenPrinter, IPrinterChannel> kitchenChannelFactory = null,
            Func<string> industryProvider = null)
        {
            // A missing config source behaves as if every key were blank. Both printers then fall
            // back to keyword guessing, and print_auto counts as on.
            configGet = configGet ?? (_ => "");
            // COM/LPT/USB 端口名走 PortChannel，其余按打印机名走 Win32 Spooler。
            channelFactory = channelFactory ?? (name =>
                PrinterDiscovery.IsPortName(name) ? (IPrinterChannel)new PortChannel(name)
                                                  : new WinspoolChannel(name));
            // The first selection uses only the caller's installed list, and live enumeration is
            // merged in only on rebuild. A port-name setting such as "com3" comes back as "COM3"
            // even if the list is empty.
            var receiptName = PrinterDiscovery.PickReceiptPrinter(installed,
                configGet("printer_name"));
            var labelName = PrinterDiscovery.PickLabelPrinter(installed,
                configGet("printer_label"));
            var svc = new PrinterService(
                receiptName == null ? null : channelFactory(receiptName), // null → Receipt 安静失败
                configGet("printer_charset"));
            svc.LabelChannel = labelName == null ? null : channelFactory(labelName);
            // These providers call configGet each time they are invoked rather than once here, so
            // they see whatever configGet returns at print time.
            svc.KitchenConfigProvider = () => configGet("kitchen_printers");
            svc.CupStickerConfigProvider = () => configGet("cup_sticker");
            svc.LabelFormatsProvider = () => configGet("label_formats");
            svc.CategoryOf = categoryOf;
            svc.KitchenChannelFactory = kitchenChannelFactory;

            // print_auto 仅 "0" 表示关闭，其余（含未配置）均为开启。
            var auto = new[] { !"0".Equals((configGet("print_auto") ?? "").Trim()) };
            DeviceBridge.AutoPrintProvider = () => auto[0];
            DeviceBridge.PrintReceiptSink = svc.PrintAuto;
            DeviceBridge.TestPrintSink = svc.TestPrint;
            DeviceBridge.PrintLabelSink = (item, copies) => svc.PrintPriceLabel(item, copies);
            // 模板化价签：fmt 为 null 时不传格式。
            DeviceBridge.PrintLabelTplSink = (label, fmt, protocol) =>
                svc.PrintLabelTemplate(label, fmt == null ? null : LabelFormat.From(fmt), protocol);
            // The batch method's return value goes under "size" and its out parameter under
            // "failed" in the JSON result.
            DeviceBridge.PrintLabelBatchSink = (labels, fmt, protocol) =>
            {
                var size = svc.PrintLabelsBatch(labels, fmt == null ? null : LabelFormat.From(fmt), protocol, out var failed);
                return new JObject { ["size"] = size, ["failed"] = failed };
            };
            DeviceBridge.OpenDrawerSink = svc.OpenDrawer;
            DeviceBridge.TestCupStickerSink = svc.TestCupSticker;
            KitchenPrint.DispatchSink = svc.DispatchKitchen;
            CupStickerPrint.DispatchSink = svc.PrintCupStickers;
            CupStickerPrint.IndustryProvider = industryProvider;
            // 设备配置保存时：更新编码与自动打印开关，并按最新设定重绑通道。
            DeviceConfigBridge.Sink = (vid, pid, charset, autoOn) =>
            {
                // The charset and auto flag are set from the handler's arguments rather than from
                // configGet. Only the channel rebuild re-reads settings.
                svc.Charset = charset;
                auto[0] = autoOn;
                // The rebuild reads printer_name and printer_label through configGet again, so it
                // reflects the saved values only if configGet does.
                RebuildChannels(svc, installed, configGet, channelFactory);
            };
            // The rebuild is also exposed to the service, so it can re-resolve both channels
            // itself without a config save.
            svc.LabelRefresher = () => RebuildChannels(svc, installed, configGet, channelFactory);
            return svc;
        }

        /// <summary>
        /// 按当前设定重绑小票机/标签机两路通道。解析不出打印机时：
        /// 枚举成功则清空该通道，枚举失败则保持原值不动。
        /// </summary>
        private static void RebuildChannels(PrinterService svc, List<string> installed,
            Func<string, string> configGet, Func<string, IPrinterChannel> channelFactory)
        {
            // When enumeration failed, an unresolved printer keeps its current channel instead of
            // being cleared.
            var all = MergeInstalled(installed, out var enumFailed);
            var receiptName = PrinterDiscovery.PickReceiptPrinter(all, configGet("printer_name"));
            // For example, if the configured name is in neither list, Pick returns null, and the
            // channel is cleared only when enumeration succeeded. Each successful pick builds a
            // new channel through channelFactory.
            if (receiptName != null)
                svc.ReceiptChannel = channelFactory(receiptName);
            else if (!enumFailed) svc.ReceiptChannel = null;
            var labelName = PrinterDiscovery.PickLabelPrinter(all, configGet("printer_label"));
            if (labelName != null)
                svc.LabelChannel = channelFactory(labelName);
            else if (!enumFailed) svc.LabelChannel = null;
        }

        /// <summary>
        /// 装机集合合并：当下枚举 + snapshot，去空去重。枚举抛错时 enumFailed=true，
        /// 调用方据此保持原通道不动。
        /// </summary>
        private static List<string> MergeInstalled(List<string> snapshot,
            out bool enumFailed)
        {
            // Live names come first and snapshot names are appended after them, which matters
            // because Pick takes the first match. List.Contains compares case-sensitively, so
            // "XP-80" and "xp-80" both stay.
            var all = new List<string>();
            enumFailed = false;
            try
            {
                foreach (var n in PrinterDiscovery.InstalledPrinters())
                    if (n != null && n.Trim().Length > 0 && !all.Contains(n)) all.Add(n);
            }
            catch (Exception) { enumFailed = true; }
            // The snapshot is merged even when enumeration threw, so the rebuild can still resolve
            // against the caller's names.
            if (snapshot != null)
                foreach (var n in snapshot)
                    if (n != null && n.Trim().Length > 0 && !all.Contains(n)) all.Add(n);
            return all;
        }
    }
}
