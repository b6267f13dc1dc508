/*
 * Forwards a receipt to the injected sticker sink unless the injected industry code is exactly
 * "retail". Any exception, including one from the industry provider, is discarded.
 */
using System;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// 杯贴分发入口：由外部注入分发回调与行业码，打印处只调用 Dispatch。
    /// </summary>
    public static class CupStickerPrint
    {
        /// <summary>外部注入的杯贴打印回调。未注入时 Dispatch 不做任何事（不影响上游打印）。</summary>
        public static Action<JObject> DispatchSink;

        /// <summary>当前门店行业码（UiPrefs.Industry）。零售行业不贴杯贴；未注入按餐饮处理。</summary>
        public static Func<string> IndustryProvider;

        /// <summary>按小票贴杯。吃掉异常：绝不因为贴杯失败阻断上游主打印。</summary>
        public static void Dispatch(JObject receipt)
        {
            // The sink is read once into a local, so a concurrent reset to null cannot land
            // between the check and the call.
            var sink = DispatchSink;
            if (sink == null) return;
            try
            {
                var industry = IndustryProvider;
                if (industry != null && "retail".Equals(industry())) return;
                sink(receipt);
            }
            catch (Exception) { }
        }
    }
}
