/*
 * Answers whether the current target is this process's own service, through an optional
 * host-registered callback.
 */
using System;

namespace GarnoVik.Core.Http
{
    // "本机打印"语义判定。
    // SelfProvider 由宿主在进程内注册，用来判定当前是否落到了本机服务；
    // 未注册时一律视为非本机。
    public static class LocalPrint
    {
        public static Func<bool> SelfProvider;

        public static bool IsSelf
        {
            get { return SelfProvider != null && SelfProvider(); }
        }
    }
}
