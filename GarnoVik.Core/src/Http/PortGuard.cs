/*
 * Finds a free local port for a service starter by walking consecutive ports, and classifies
 * exceptions as port conflicts. StartWithFallback calls the starter once per port and relies on
 * IsPortTaken to decide between moving on and giving up. ListenFallback uses the same test when
 * choosing what to rethrow.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace GarnoVik.Core.Http
{
    // 本机监听端口的占用检测与自动顺延。
    //   - StartWithFallback：从 preferred 起逐个尝试最多 tries 个连续端口，tryStart 未抛即成功，
    //     返回实际绑定的端口；端口被占则顺延，其他异常直接抛出；全部被占抛 InvalidOperationException。
    //   - IsPortTaken：把 PortHijackedException / HttpListenerException / Win32Exception 判定为"端口被占"。
    public static class PortGuard
    {
        // 默认顺延窗口 = 100 个端口。
        public const int DefaultTries = 100;
        public static int StartWithFallback(Action<string, int> tryStart, string address, int preferred, int tries = DefaultTries)
        {
            if (tryStart == null) throw new ArgumentNullException("tryStart");
            if (preferred < 1 || preferred > 65535) throw new ArgumentOutOfRangeException("preferred", "首选端口必须在 1-65535 之间");
            if (tries < 1) tries = 1;

            // The range is clamped at 65535: preferred 65500 with 100 tries only checks 65500 to
            // 65535.
            int end = Math.Min(65535, preferred + tries - 1);

            for (int port = preferred; port <= end; port++)
            {
                try
                {
                    // A starter failure that is not a port conflict escapes the filter and ends
                    // the search at once.
                    tryStart(address, port);
                    return port;                  // tryStart 语义：未抛即成功
                }
                catch (Exception e) when (IsPortTaken(e))
                {
                    // 该端口被占 → 顺延试下一个
                    continue;
                }
                // 非端口冲突的异常直接冒出去由调用方处理。
            }

            throw new InvalidOperationException("本机端口 " + preferred + "-" + end + " 均已被其他程序占用，无法启动本地服务。请关闭占用端口的程序（如 adb 端口转发、调试工具）或在设置中更换端口后重试。");
        }
        private static bool IsPortTaken(int errorCode)
        {
            return errorCode == 32              // ERROR_SHARING_VIOLATION
                || errorCode == 183             // ERROR_ALREADY_EXISTS
                || errorCode == 10048;          // WSAEADDRINUSE
        }
        public static bool IsPortTaken(Exception e)
        {
            if (e is PortHijackedException) return true;
            HttpListenerException he = e as HttpListenerException;
            // Either the ErrorCode or the NativeErrorCode of an HttpListenerException may flag a
            // conflict; no other exception type is ever treated as one.
            if (he != null) return IsPortTaken(Normalize(he.ErrorCode)) || IsPortTaken(Normalize(he.NativeErrorCode));
            Win32Exception we = e as Win32Exception;
            return we != null && IsPortTaken(Normalize(we.NativeErrorCode));
        }
        private static int Normalize(int errorCode)
        {
            // Negative codes keep only their low 16 bits: -2147024864 (0x80070020) becomes 32.
            return errorCode < 0 ? errorCode & 0xFFFF : errorCode;
        }
    }
}
