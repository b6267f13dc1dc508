/*
 * Forwards a receipt to an optional kitchen-dispatch callback, ignoring a missing callback and any
 * exception it throws.
 */
using System;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// 厨房联分发入口：由外部注入分发回调，打印处只调用 Dispatch。
    /// </summary>
    public static class KitchenPrint
    {
        /// <summary>
        /// 外部注入的厨房联分发回调。未注入时 Dispatch 不做任何事（不影响上游打印）。
        /// </summary>
        public static Action<JObject> DispatchSink;

        /// <summary>分发小票里的厨房联项。吃掉异常：绝不因为分发失败阻断上游主打印。</summary>
        public static void Dispatch(JObject receipt)
        {
            // Copied to a local so a concurrent reset to null cannot land between the check and
            // the call.
            var sink = DispatchSink;
            if (sink == null) return;
            try { sink(receipt); } catch (Exception) { }
        }
    }
}
