/*
 * Starts the desktop app and keeps it to one instance per machine through a named mutex. The path
 * runs like this: pick a writable data directory, apply the saved theme and voice settings, start
 * the AppHost, offer a one-time elevated port grant when hosting cannot listen, then show the
 * login dialog and hand its results to the main form. If the host fails to start, an automatic
 * rollback of a failed update is tried before an error box is shown. RestartNow and ExitSafe are
 * the exits used after an update, and ResolveDataDir falls back to local app data when the program
 * folder is read-only.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using GarnoVik.Core;
using GarnoVik.Core.App;
using GarnoVik.Core.Http;
using GarnoVik.App.Forms;

namespace GarnoVik.App
{
    internal static class Program
    {
        /// <summary>命名互斥锁：保证全局只有一个实例（双击多次不会启动第二个）。</summary>
        private static Mutex _mutex;

        /// <summary>
        /// WinForms dialogs and the message loop need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // Both calls must come before any window exists, because
            // SetCompatibleTextRenderingDefault throws once the first window has been created.
            Application.SetCompatibleTextRenderingDefault(false);

            // 必须最早执行：在任何窗口创建前配置界面缩放。
            UiKit.AutoConfigureUiZoom();

            // 单实例锁：命名互斥锁（"Global\"=跨会话）。已有实例则把它激活到前台。
            bool createdNew;
            // The process takes ownership immediately, and createdNew comes back false when
            // another process already holds the name. The static field keeps the mutex reachable
            // for the whole run.
            _mutex = new Mutex(true, @"Global\GarnoVik_SingleInstance", out createdNew);
            if (!createdNew)
            {
                // Whether or not the running copy can be brought forward, this process returns
                // before touching the data directory or the host.
                if (!ExistingInstance.TryActivate(null))
                {
                    UiMsgBox.Show(null, "轻蝶餐饮 已在运行（请在任务栏查看）", "轻蝶餐饮",
                        UiMsgBox.Kind.Info, showCancel: false);
                }
                return;
            }

            // Idle 是消息泵处于空闲时发的事件
            Application.Idle += (s, e) => UiKit.ThemeOpenFormsOnce();

            // The same directory feeds grid layout storage, UI prefs and the AppHost, so it is
            // resolved once, before any of them.
            var dir = ResolveDataDir();
            GridLayout.Configure(dir);
            AppHost host;
            try
            {
                var prefs = new GarnoVik.Core.App.UiPrefs(dir);    // 主题 + 语音播报开关（都要在任何窗口出现前定）
                prefs.Load();
                UiKit.InitTheme(string.Equals(prefs.Theme, "dark", StringComparison.OrdinalIgnoreCase));
                // With a nullable flag, only an explicit false turns voice off. Null (never set)
                // and true both leave it on.
                GarnoVik.Core.Voice.Enabled = !(prefs.VoiceAnnounce == false);   // 缺省开，关过的才关
                if (GarnoVik.Core.Voice.Enabled) GarnoVik.Core.Voice.Prepare();   // 提前预热 TTS
            }
            catch { }
            // Any failure in prefs above is swallowed, so the theme and voice keep their defaults
            // rather than blocking startup.
            try
            {
                host = AppHost.Start(new AppHostOptions { DataDir = dir, AutoBackupEnabled = true });
            }
            catch (Exception ex)
            {
                // 上次要是没装成功，自己滚回去、再把情况摆到眼前——别让人卡在一张「启动失败」上。
                if (UpgradeInstaller.TryAutoRollback())
                {
                    // Once a rollback has succeeded, this process only reports it and returns,
                    // without going on to login.
                    var back = "本次自动更新没装成功，已经恢复到上一版本，正在重新打开。\r\n\r\n账、菜品、会员都在，可以直接继续用，不用管。";
                    // If the custom dialog itself throws, the plain system MessageBox carries the
                    // same text.
                    try { UiMsgBox.Show(null, back, "轻蝶餐饮", UiMsgBox.Kind.Warning, showCancel: false); }
                    catch { MessageBox.Show(back, "轻蝶餐饮", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    return;
                }
                // The data directory goes into the message so the user can find the files the host
                // failed to open.
                var msg = "轻蝶餐饮 启动失败：" + ex.Message +
                          "\r\n\r\n数据目录：" + dir;
                try
                {
                    UiMsgBox.Show(null, msg, "轻蝶餐饮", UiMsgBox.Kind.Error, showCancel: false);
                }
                catch
                {
                    MessageBox.Show(msg, "轻蝶餐饮", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            // 主机模式却没有系统授权 → 只能回退成仅本机。
            // 不能无声无息：副机会连不上主机，必须弹一次把原因和救法摆明，并给一键授权。
            if (host.HostListenFallback ||
                (!host.IsSlave && FirewallProbe.RulesMissing()))
                PromptHostListenGrant(host);

            // The finally below disposes the host on every path out: a cancelled login, a closed
            // main form, or an exception.
            try
            {
                var login = new LoginForm(host);
                // 上一次更新没装成功：登录界面一出就说一声、怎么处理摆明；实际仍是旧版本，可照常使用。
                string upgradeFail = UpgradeInstaller.ConsumeFailFlag();
                // A null result means there is no failed-update note to show.
                if (upgradeFail != null)
                    login.Shown += (s, e) => login.BeginInvoke(new Action(() =>
                        UiKit.Error(login, "上次更新未能完成（" + upgradeFail + "）。\r\n程序仍是旧版本，可继续使用；请重新打开后到「登录页 → 检测升级」再试一次，或联系服务商获取最新安装包。", "错误")));
                if (login.ShowDialog() != DialogResult.OK) return;
                // Run blocks until the main form closes, and the API client and session that login
                // produced are passed on to it.
                Application.Run(new MainForm(host, login.Api, login.SessionRef));
            }
            finally
            {
                host.Dispose();
            }
        }

        /// <summary>更新后调用：起一个延迟几秒再拉起本程序的进程，然后安静退出。</summary>
        internal static void RestartNow()
        {
            try
            {
                // The hidden cmd pings loopback three times (about two seconds) before starting
                // the exe again. That gives this process time to exit and release the mutex, so
                // the new copy is not turned away as a second instance.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c ping -n 3 127.0.0.1 > nul & start \"\" \"" + Application.ExecutablePath + "\"",
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch { }
            // Exiting goes ahead even if the relaunch could not be started.
            ExitSafe();
        }

        /// <summary>安静退出：不出「确认退出」，空闲时退出消息泵；5s 后仍未退出则强制结束。</summary>
        internal static void ExitSafe()
        {
            // This is set first so that closing the main form does not ask for confirmation.
            MainForm.QuietExit = true;     // 不弹「确认退出」
            EventHandler once = null;
            // The handler unsubscribes itself before exiting, so it runs on only the first idle.
            once = (s, e) =>
            {
                Application.Idle -= once;
                try { Application.Exit(); }
                catch { HardExit.KillSelfAfter(0); }   // 退出失败 → 立刻强制结束
            };
            Application.Idle += once;
            // The 5000 ms kill is armed independently, so a message loop that never goes idle or
            // never ends still terminates the process.
            HardExit.KillSelfAfter(5000);   // 兜底时长钳制
        }

        /// <summary>弹窗说明主机模式开不了的原因，给「立即授权」（弹一次 UAC）。</summary>
        private static void PromptHostListenGrant(AppHost host)
        {
            DialogResult r;
            try
            {
                r = UiMsgBox.Show(null,
                    "主机模式需要一次性系统授权才能让副机连接，当前未授权。\r\n\r\n" +
                    "本次已自动回退为「仅本机」运行：本机收银不受影响，但副机暂时无法连接。\r\n\r\n" +
                    "点「确定」立即授权（会弹出系统管理员确认框，请点「是」），完成后重启轻蝶餐饮生效；\r\n" +
                    "点「取消」跳过（升级或重装新版安装包时会自动完成授权）。",
                    "轻蝶餐饮", UiMsgBox.Kind.Warning, showCancel: true);
            }
            catch { return; }
            // If the dialog throws, or any button other than OK is pressed, nothing is changed.
            if (r != DialogResult.OK) return;
            try
            {
                // 写批处理文件、UAC 提权执行
                var ports = new System.Collections.Generic.List<string>();
                // Every port from Api to ApiEnd inclusive is listed, then the host's actual port
                // is added when it is positive and not already present. For example, a three-port
                // range plus an outside host port gives four entries.
                for (int p = FoodNetPorts.Api; p <= FoodNetPorts.ApiEnd; p++) ports.Add(p.ToString());
                if (host.Port > 0 && !ports.Contains(host.Port.ToString())) ports.Add(host.Port.ToString());
                // The firewall rule takes comma-separated ports, while the batch for loops below
                // take a space-separated list.
                var portList = string.Join(",", ports);
                var bat = new System.Collections.Generic.List<string>();
                bat.Add("@echo off");
                // Inside a batch file the loop variable must be written %%p. Both the wildcard
                // prefix and the loopback prefix get a reservation.
                bat.Add("for %%p in (" + string.Join(" ", ports.ToArray()) + ") do netsh http add urlacl url=http://+:%%p/ user=Everyone");
                bat.Add("for %%p in (" + string.Join(" ", ports.ToArray()) + ") do netsh http add urlacl url=http://127.0.0.1:%%p/ user=Everyone");
                // Deleting by name before adding keeps reruns from piling up duplicate rules.
                bat.Add("netsh advfirewall firewall delete rule name=GarnoVik-ApiTcp");
                bat.Add("netsh advfirewall firewall delete rule name=GarnoVik-Discovery");
                bat.Add("netsh advfirewall firewall add rule name=GarnoVik-ApiTcp dir=in action=allow protocol=TCP localport=" + portList + " profile=any");
                bat.Add("netsh advfirewall firewall add rule name=GarnoVik-Discovery dir=in action=allow protocol=UDP localport=18091 profile=any");
                // A fixed temp name is used, so each grant attempt overwrites the previous batch
                // file.
                var batPath = Path.Combine(Path.GetTempPath(), "garnovik_grant.bat");
                File.WriteAllLines(batPath, bat.ToArray());
                // The runas verb needs UseShellExecute true to raise the UAC prompt. Declining the
                // prompt throws, which lands in the catch below.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + batPath + "\"",
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // Start returns without waiting for the batch file, so this message appears before
                // the grant has actually completed.
                UiMsgBox.Show(null, "授权请求已发出。请在系统弹窗点「是」，然后重启轻蝶餐饮，副机即可连接。",
                    "轻蝶餐饮", UiMsgBox.Kind.Info, showCancel: false);
            }
            catch (Exception ex)
            {
                UiMsgBox.Show(null, "授权未完成：" + ex.Message +
                    "\r\n\r\n可手动以管理员身份执行（两种前缀都要）：" +
                    "\r\nnetsh http add urlacl url=http://+:18090/ user=Everyone" +
                    "\r\nnetsh http add urlacl url=http://127.0.0.1:18090/ user=Everyone" +
                    "\r\nnetsh advfirewall firewall add rule name=GarnoVik-ApiTcp dir=in action=allow protocol=TCP localport=18090-18099 profile=any" +
                    "\r\nnetsh advfirewall firewall add rule name=GarnoVik-Discovery dir=in action=allow protocol=UDP localport=18091 profile=any" +
                    "\r\n（端口按实际区间 18090~18099 逐个执行，完成后重启软件）",
                    "轻蝶餐饮", UiMsgBox.Kind.Warning, showCancel: false);
            }
        }

        /// <summary>数据放在程序目录下的 data 目录；该目录不可写时退到本机应用数据目录。</summary>
        private static string ResolveDataDir()
        {
            // The default location is a data folder beside the executable.
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            try
            {
                // CreateDirectory succeeds on a folder that already exists without writing
                // anything, so the probe file's write and delete are what actually test
                // writability.
                Directory.CreateDirectory(data);
                var probe = Path.Combine(data, ".w_probe");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return data;
            }
            catch
            {
                // The fallback is LocalApplicationData\GarnoVik\data, created if missing.
                var fb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarnoVik", "data");
                Directory.CreateDirectory(fb);
                return fb;
            }
        }
    }
}
