/*
 * Ends the process after a delay by running a kill action on a dedicated foreground thread, so a
 * process whose windows have closed cannot keep running indefinitely.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace GarnoVik.App
{
    /// <summary>
    /// 窗体已关掉但进程还在时，无条件结束进程的安全网。
    /// 等待线程是前台线程（IsBackground = false），不会因主线程退出而被提前带走。
    /// </summary>
    internal static class HardExit
    {
        /// <summary>等待线程是否为后台线程。</summary>
        internal const bool WatchdogIsBackground = false;

        /// <summary>等待指定毫秒后结束当前进程。</summary>
        internal static void KillSelfAfter(int milliseconds)
        {
            // Any exception from Kill is swallowed, so the watchdog thread ends quietly.
            Start(() => { try { System.Diagnostics.Process.GetCurrentProcess().Kill(); } catch { } }, milliseconds);
        }

        internal static void Start(Action hardExit, int milliseconds)
        {
            if (hardExit == null) return;
            new Thread(() =>
            {
                // If the sleep throws, for example on a negative delay other than -1, the action
                // still runs straight away.
                try { Thread.Sleep(milliseconds); } catch { }
                try { hardExit(); } catch { }
            })
            { IsBackground = WatchdogIsBackground, Name = "qd-hard-exit" }.Start();
        }
    }

}
