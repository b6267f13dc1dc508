/*
 * Looks for another running process with the same name. If one has a main window, it restores that
 * window, brings it to the foreground and returns true. Otherwise, or when any error occurs during
 * the search, it returns false.
 */
using System;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using GarnoVik.Core;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 再打开就是切过去，不开第二份。
    ///
    /// 找到同名的另一个进程，把它的主窗口还原并拿到前台；找到了返回 true。
    /// </summary>
    internal static class ExistingInstance
    {
        /// <summary>
        /// The Win32 ShowWindow command that restores a minimised or maximised window.
        /// </summary>
        private const int SwRestore = 9;

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        internal static bool TryActivate(string processName)
        {
            try
            {
                Process current = Process.GetCurrentProcess();
                // A null or empty name falls back to this process's own name.
                string name = string.IsNullOrEmpty(processName) ? current.ProcessName : processName;
                foreach (Process other in Process.GetProcessesByName(name))
                {
                    if (other.Id == current.Id) continue;
                    IntPtr handle = other.MainWindowHandle;
                    if (handle == IntPtr.Zero) continue;
                    ShowWindow(handle, SwRestore);
                    SetForegroundWindow(handle);
                    // Stops at the first match, so only one window is activated.
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        internal static bool TryActivateForTest()
        {
            return TryActivate(null);
        }
    }

}
