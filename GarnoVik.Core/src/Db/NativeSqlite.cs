/*
 * Finds and explicitly loads the native SQLite library before first use, then registers its folder
 * as a DLL search directory so later imports by bare name resolve to it. The first call does all
 * the work under a lock, and the outcome is recorded for the rest of the process.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GarnoVik.Core.Db
{
    /// <summary>
    /// 应用目录不一定在 DLL 搜索路径里,e_sqlite3.dll 摆在旁边也可能加载不到。
    /// 这里依次在应用目录、程序集目录、当前目录(及其 runtimes\{rid}\native 子目录)里找 e_sqlite3.dll,
    /// 显式加载成功后把所在目录登记为 DLL 搜索目录。
    /// </summary>
    internal static class NativeSqlite
    {
        /// <summary>
        /// Serialises EnsureLoaded so that two threads cannot both search and load.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool _loaded;

        /// <summary>首次访问前强制调用：保证 sqlite3 存在后再登记原生搜索目录。</summary>
        public static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_loaded) return;
                // The flag is set before the search, so only the first call searches or throws.
                // Every later call returns at once, whatever happened.
                _loaded = true;

                // The rid picks the runtimes subfolder matching the process bitness, for example
                // runtimes\win-x64\native in a 64-bit process.
                string rid = Environment.Is64BitProcess ? "win-x64" : "win-x86";
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string asmDir = Path.GetDirectoryName(typeof(NativeSqlite).Assembly.Location);
                string curDir = Environment.CurrentDirectory;
                string[] candidates =
                {
                    Path.Combine(baseDir, "e_sqlite3.dll"),
                    Path.Combine(baseDir, "runtimes", rid, "native", "e_sqlite3.dll"),
                    Path.Combine(asmDir ?? "", "e_sqlite3.dll"),
                    Path.Combine(asmDir ?? "", "runtimes", rid, "native", "e_sqlite3.dll"),
                    Path.Combine(curDir, "e_sqlite3.dll"),
                    Path.Combine(curDir, "runtimes", rid, "native", "e_sqlite3.dll"),
                };

                // Candidates are tried in order, and the first file that both exists and loads
                // wins. A file that exists but fails LoadLibraryW is skipped in favour of the next
                // one.
                foreach (var p in candidates)
                {
                    if (string.IsNullOrEmpty(p) || !File.Exists(p)) continue;
                    if (LoadLibraryW(p) == IntPtr.Zero) continue;

                    // 原生导入只给裸库名，所以 e_sqlite3.dll 所在目录也必须出现在 DLL 搜索路径里。
                    SetDllDirectoryW(Path.GetDirectoryName(p));
                    return;
                }

                // Reached only when no candidate loaded.
                throw new InvalidOperationException(
                    "无法加载 SQLite 本地库（e_sqlite3.dll），请确认安装目录下存在 e_sqlite3.dll 且未被安全软件拦截。");
            }
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectoryW(string lpPathName);
    }
}
