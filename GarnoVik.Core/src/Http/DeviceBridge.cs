using System;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Http
{
    // 设备动作入口：小票、钱箱、价签、杯贴等动作由宿主（PrintBootstrap）在进程内注册；
    // 未注册的槽为 null。
    public static class DeviceBridge
    {
        /// <summary>自动打印开关（print_auto）。</summary>
        public static Func<bool> AutoPrintProvider;

        /// <summary>静默打印小票。</summary>
        public static Action<JObject> PrintReceiptSink;

        /// <summary>测试打印小票，返回发送字节数；失败抛出。</summary>
        public static Func<JObject, int> TestPrintSink;

        /// <summary>打印单张价签（label, protocol），返回字节数。</summary>
        public static Func<JObject, string, int> PrintLabelSink;

        /// <summary>按模板打印单张价签（label, format JSON 或 null, protocol），返回字节数。</summary>
        public static Func<JObject, JObject, string, int> PrintLabelTplSink;

        /// <summary>批量打印价签（labels, format JSON 或 null, protocol），返回 {size, failed}。</summary>
        public static Func<JArray, JObject, string, JObject> PrintLabelBatchSink;

        /// <summary>弹钱箱。</summary>
        public static Action OpenDrawerSink;

        /// <summary>测试贴杯，成功返回 null，否则返回失败原因。</summary>
        public static Func<JObject, string> TestCupStickerSink;
    }
}
