/*
 * Drives a silent self-upgrade and its undo. WriteFinisherScript puts a batch file in %TEMP% that
 * detaches itself, kills the running exe and copies the current exe, dll and config files to
 * RollbackDir. It then runs setup, retrying once with force-close, and relaunches the app. A
 * double failure leaves a flag file that ConsumeFailFlag reads once. If the new build fails to
 * start, TryAutoRollback writes and runs a second script that restores the backup, records the bad
 * version for ReadSkipVersion and deletes the backup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace GarnoVik.Core.App
{
    /// <summary>
    /// 拉起下载好的安装包静默升级：生成安装参数与终结脚本，并提供回滚脚本。
    /// </summary>
    public static class UpgradeInstaller
    {
        /// <summary>
        /// BuildArgs uses these switches unchanged for a machine-wide install and appends
        /// /CURRENTUSER for a per-user one.
        /// </summary>
        public const string SilentFlags = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
        public const string SetupFileName = "telvoro-food-win-setup.exe";
        public const string LogFileName = "telvoro-food-upgrade.log";
        public const string ScriptFileName = "telvoro-food-upgrade-run.cmd";
        public const string FailFlagFileName = "telvoro-food-upgrade-failed.flag";
        public const string AppExeName = "GarnoVik.exe";
        /// <summary>
        /// Registry subkey name looked up under the current user's Uninstall key.
        /// </summary>
        public const string UninstallKey = @"{7A3F1D62-8C54-4B19-9E27-5F0B8A6C4D31}_is1";

        public static string AppDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string LogPath
        {
            get { return Path.Combine(Path.GetTempPath(), LogFileName); }
        }

        /// <summary>
        /// 终结脚本在安装两次都失败时写下的旗文件，与升级日志一样放在 %TEMP%。
        /// </summary>
        public static string FailFlagPath
        {
            get { return Path.Combine(Path.GetTempPath(), FailFlagFileName); }
        }

        /// <summary>
        /// 读出失败旗的内容并删除旗文件（一次性）；没有旗返回 null。
        /// </summary>
        public static string ConsumeFailFlag()
        {
            try
            {
                string p = FailFlagPath;
                if (!File.Exists(p)) return null;
                // An empty flag file still counts as a failure and gets a default message; the
                // file is deleted before returning, so the message is reported once, and a failed
                // delete goes to the catch and returns null.
                string text = File.ReadAllText(p).Trim();
                File.Delete(p);
                return text.Length > 0 ? text : "安装程序未正常完成";
            }
            catch (Exception) { return null; }
        }

        public static void Log(string message)
        {
            try
            {
                // Each line is timestamped to the millisecond and appended; errors are swallowed
                // so logging never interrupts an upgrade.
                File.AppendAllText(LogPath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine,
                        new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        public static string BuildArgs(bool currentUser)
        {
            if (!currentUser) return SilentFlags;
            return SilentFlags + " /CURRENTUSER";
        }

        /// <summary>
        /// 装在 %LOCALAPPDATA%\Programs 下，或 HKCU 有卸载项时，视为当前用户安装
        /// （升级时需带 /CURRENTUSER）。
        /// </summary>
        public static bool DetectCurrentUserInstall()
        {
            string app = AppDomain.CurrentDomain.BaseDirectory;
            string localApps = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Programs");
            // The separator is appended to the prefix so only paths inside Programs match, not a
            // sibling folder whose name merely starts with Programs.
            if (!string.IsNullOrEmpty(app) && app.StartsWith(localApps + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                // The registry check runs only when the path test fails; a missing key gives
                // false.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKey))
                    return rk != null;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// 终结脚本：脱离调用方 → 结束旧进程 → 备份当前程序 → 静默安装
        /// （失败则强制关闭后重试一次，再失败写失败旗）→ 重启程序。
        /// </summary>
        public static string BuildFinisherScript(string setupPath, string appExePath, string logPath, bool currentUser)
        {
            string args = BuildArgs(currentUser);
            // Trailing backslashes are trimmed so the copy patterns below build appDir\*.exe
            // without a doubled separator; a path with no directory gives "".
            string appDir = (Path.GetDirectoryName(appExePath) ?? "").TrimEnd('\\');
            string backup = RollbackDir;
            StringBuilder sb = new StringBuilder();
            sb.Append("@echo off\r\n");
            sb.Append("rem Telvoro Food upgrade finisher (auto-generated)\r\n");
            // 以 qd-detached 参数在后台重新启动自身，脱离调用方进程。
            sb.Append("if not \"%~1\"==\"qd-detached\" (\r\n");
            // The first run starts a background copy of the same file with the marker argument and
            // exits at once, so the caller's cmd returns; the copy skips this block because %~1
            // then equals the marker.
            sb.Append("  start \"\" /b cmd /c \"\"%~f0\" qd-detached\"\r\n");
            sb.Append("  exit /b\r\n");
            sb.Append(")\r\n");
            // Paths are inserted verbatim into quoted set commands; later lines refer to them only
            // through these variables.
            sb.Append("set \"LOG=" + logPath + "\"\r\n");
            sb.Append("set \"SETUP=" + setupPath + "\"\r\n");
            sb.Append("set \"APPEXE=" + appExePath + "\"\r\n");
            sb.Append("set \"FLAG=" + FailFlagPath + "\"\r\n");
            sb.Append(">>\"%LOG%\" echo [%DATE% %TIME%] finisher start\r\n");
            // Pinging loopback four times is used as a pause of roughly three seconds, giving the
            // app time to exit before it is killed.
            sb.Append("ping -n 4 127.0.0.1 >nul\r\n");
            sb.Append(">>\"%LOG%\" echo [%DATE% %TIME%] kill leftover instance\r\n");
            // Forcibly ends every process with the app's image name so the copy and the installer
            // find no locked files.
            sb.Append("taskkill /IM GarnoVik.exe /F >nul 2>&1\r\n");
            sb.Append("ping -n 3 127.0.0.1 >nul\r\n");
            sb.Append(">>\"%LOG%\" echo [%DATE% %TIME%] backup current app -> " + backup + "\r\n");
            // The backup folder is wiped and recreated, so it holds only the version being
            // replaced; only top-level exe, dll and config files are copied, not subfolders.
            sb.Append("if exist \"" + backup + "\" rd /s /q \"" + backup + "\"\r\n");
            sb.Append("mkdir \"" + backup + "\" >nul 2>&1\r\n");
            sb.Append("copy /Y \"" + appDir + "\\*.exe\" \"" + backup + "\\\" >nul 2>&1\r\n");
            sb.Append("copy /Y \"" + appDir + "\\*.dll\" \"" + backup + "\\\" >nul 2>&1\r\n");
            sb.Append("copy /Y \"" + appDir + "\\*.config\" \"" + backup + "\\\" >nul 2>&1\r\n");
            sb.Append(">>\"%LOG%\" echo [%DATE% %TIME%] backup done\r\n");
            sb.Append(">>\"%LOG%\" echo [%DATE% %TIME%] run setup silent: %SETUP%\r\n");
            // The installer's own log goes beside the upgrade log, and ERRORLEVEL is saved into RC
            // immediately because the following commands change it.
            sb.Append("\"%SETUP%\" " + args + " /LOG=\"%LOG%.setup.txt\"\r\n");
            sb.Append("set \"RC=%ERRORLEVEL%\"\r\n");
            sb.Append(">>\"%LOG%\" echo [%DATE% %TIME%] setup exit=%RC%\r\n");
            // Exit code 0 means success and skips the retry; any other code triggers one forced
            // retry.
            sb.Append("if \"%RC%\"==\"0\" goto qd_ok\r\n");
            // 安装失败：强制关闭残留进程后重试一次。
            sb.Append(">>\"%LOG%\" echo [%DATE% %TIME%] retry with force close\r\n");
            sb.Append("taskkill /IM GarnoVik.exe /F >nul 2>&1\r\n");
            sb.Append("ping -n 3 127.0.0.1 >nul\r\n");
            sb.Append("\"%SETUP%\" " + args + " /FORCECLOSEAPPLICATIONS /LOG=\"%LOG%.setup-retry.txt\"\r\n");
            sb.Append("set \"RC=%ERRORLEVEL%\"\r\n");
            sb.Append(">>\"%LOG%\" echo [%DATE% %TIME%] retry exit=%RC%\r\n");
            sb.Append("if \"%RC%\"==\"0\" goto qd_ok\r\n");
            // 两次都失败：写旗，下次启动时提示用户。
            sb.Append(">\"%FLAG%\" echo setup exit=%RC% at %DATE% %TIME%\r\n");
            // After a double failure the flag, written with > so it holds only this attempt, is
            // left for ConsumeFailFlag, and the script still relaunches the app.
            sb.Append("goto qd_relaunch\r\n");
            sb.Append(":qd_ok\r\n");
            // On success a flag left by an earlier failed attempt is removed.
            sb.Append("del /q \"%FLAG%\" >nul 2>&1\r\n");
            sb.Append(":qd_relaunch\r\n");
            sb.Append(">>\"%LOG%\" echo [%DATE% %TIME%] relaunch app (login window must show)\r\n");
            sb.Append("ping -n 4 127.0.0.1 >nul\r\n");
            // The app is relaunched only if its exe still exists after setup.
            sb.Append("if exist \"%APPEXE%\" start \"\" \"%APPEXE%\"\r\n");
            sb.Append(">>\"%LOG%\" echo [%DATE% %TIME%] finisher done\r\n");
            // The script deletes itself as its last step.
            sb.Append("del \"%~f0\"\r\n");
            return sb.ToString();
        }

        public static string WriteFinisherScript(string setupPath, string appExePath, bool currentUser)
        {
            try
            {
                // Uses a fixed name in %TEMP%, deleting any earlier copy first; any failure
                // returns null instead of a path.
                string path = Path.Combine(Path.GetTempPath(), ScriptFileName);
                if (File.Exists(path)) File.Delete(path);
                File.WriteAllText(path,
                        BuildFinisherScript(setupPath, appExePath, LogPath, currentUser),
                        Encoding.ASCII);
                return path;
            }
            catch (Exception) { return null; }
        }

        /// <summary>cmd.exe 执行脚本时的参数。</summary>
        public static string BuildScriptArgs(string scriptPath)
        {
            return "/c \"\"" + scriptPath + "\"\"";
        }

        /// <summary>
        /// 回滚备份目录（app\data\rollback\app，终结脚本的备份步写入它）。
        /// </summary>
        public static string RollbackDir
        {
            // Lives inside the install directory, so it is the same folder the finisher script
            // fills and the rollback script restores from.
            get { return Path.Combine(AppDir, "data", "rollback", "app"); }
        }

        /// <summary>回滚脚本在这里记下被跳过的坏版本号。</summary>
        public static string SkipVersionPath
        {
            get { return Path.Combine(Path.GetTempPath(), "telvoro-food-skip-version.txt"); }
        }

        public static string ReadSkipVersion()
        {
            try
            {
                // A missing or unreadable file gives "", meaning no version is skipped.
                if (!File.Exists(SkipVersionPath)) return "";
                return File.ReadAllText(SkipVersionPath).Trim();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>回滚备份是否就绪（备份目录里有 exe）</summary>
        public static bool HasRollback()
        {
            try
            {
                // An exe must be present; an empty or dll-only folder does not count as a usable
                // backup.
                return Directory.Exists(RollbackDir)
                       && Directory.GetFiles(RollbackDir, "*.exe").Length > 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Public entry point that fills in the default directories and always relaunches; the
        /// internal overload takes them explicitly.
        /// </summary>
        public static string BuildRollbackScript(string badVersion)
        {
            return BuildRollbackScript(badVersion, AppDir, RollbackDir, SkipVersionPath, true);
        }

        /// <summary>
        /// 回滚脚本：结束进程 → 从备份还原 exe/dll/config → 记下跳过的版本 →
        /// 删除备份 → 按需重启程序。
        /// </summary>
        internal static string BuildRollbackScript(string badVersion, string appDir,
                                                   string rollbackDir, string skipPath, bool relaunch)
        {
            string dir = appDir.TrimEnd('\\');
            string exe = Path.Combine(dir, AppExeName);
            StringBuilder sb = new StringBuilder();
            sb.Append("@echo off\r\n");
            sb.Append("rem Telvoro Food rollback (auto-generated)\r\n");
            // The waits let the failing process exit on its own before the forced kill and the
            // copy.
            sb.Append("timeout /t 3 /nobreak >nul\r\n");
            sb.Append("taskkill /IM GarnoVik.exe /F >nul 2>&1\r\n");
            sb.Append("timeout /t 2 /nobreak >nul\r\n");
            sb.Append("copy /Y \"" + rollbackDir + "\\*.exe\" \"" + dir + "\\\" >nul 2>&1\r\n");
            sb.Append("copy /Y \"" + rollbackDir + "\\*.dll\" \"" + dir + "\\\" >nul 2>&1\r\n");
            sb.Append("copy /Y \"" + rollbackDir + "\\*.config\" \"" + dir + "\\\" >nul 2>&1\r\n");
            // Written with >, so only the most recent bad version is kept.
            sb.Append("> \"" + skipPath + "\" echo " + badVersion + "\r\n");
            // Removing the backup makes HasRollback false afterwards, so the same backup cannot be
            // restored twice.
            sb.Append("rd /s /q \"" + rollbackDir + "\"\r\n");
            if (relaunch) sb.Append("start \"\" \"" + exe + "\"\r\n");
            sb.Append("del /q \"%~f0\"\r\n");
            return sb.ToString();
        }

        /// <summary>启动失败时拉起回滚脚本，退回上一版并跳过当前版本。</summary>
        public static bool TryAutoRollback()
        {
            // Without a backup nothing is written and the caller gets false.
            if (!HasRollback()) return false;
            try
            {
                string path = Path.Combine(Path.GetTempPath(), "telvoro-food-rollback.cmd");
                if (File.Exists(path)) File.Delete(path);
                // The running version is the one being rolled back, so it becomes the version to
                // skip.
                File.WriteAllText(path, BuildRollbackScript(WinVersion.Name), Encoding.ASCII);
                Log("启动失败，自动回滚到上一版（跳过 v" + WinVersion.Name + "）");
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                psi.Arguments = BuildScriptArgs(path);
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.UseShellExecute = false;
                // Started hidden and not awaited; true means the script was launched, not that the
                // rollback finished.
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                Log("自动回滚拉起失败：" + ex.Message);
                return false;
            }
        }
    }
}
