/*
 * Boots one SQLite-backed process around the data directory. Start opens the database and
 * snapshots it when the stored run version differs from this build. It then migrates, records the
 * version and machine code, and either binds the local API server with port fallback or, in SLAVE
 * mode, resolves a remote master URL. It then wires printing, optional auto backup, LAN discovery
 * and the cloud relay into one AppHost. Port, BaseUrl, the discovery responder and the relay
 * client are shared state that RestartLocalServer rebuilds together, because discovery and the
 * relay depend on the port; Dispose closes the database last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarnoVik.Core.Cloud;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;
using GarnoVik.Core.License;
using GarnoVik.Core.Print;

namespace GarnoVik.Core.App
{
    /// <summary>
    /// 应用主机：启动并持有本机数据库、内嵌 API 服务、打印、局域网发现、
    /// 自动备份与云中继，释放时按相反顺序收尾。
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        /// <summary>
        /// Owns the single database connection. LocalConfig, SaveLocalConfig, LocalRun and
        /// RestartLocalServer all read through it, and Dispose closes it after everything else.
        /// </summary>
        readonly DbManager _db;
        /// <summary>
        /// Both _cloud and _discovery stay null when never started or when their start threw, so
        /// RestartLocalServer and Dispose check for null before tearing them down.
        /// </summary>
        RelayClient _cloud;
        MasterResponder _discovery;
        AutoBackupService _backup;            // ← 自动备份（配置驱动）

        /// <summary>
        /// Private: instances come only from Start, which assigns _backup right after construction
        /// and starts discovery and the relay afterwards.
        /// </summary>
        AppHost(string dataDir, string dbPath, int port, string serviceToken, ApiServer server,
                DbManager db, PrinterService printer, string apiBaseUrl, string machineCode,
                string masterMc, string mode)
        {
            DataDir = dataDir;
            DbPath = dbPath;
            Port = port;
            ServiceToken = serviceToken;
            Server = server;
            _db = db;
            Printer = printer;
            BaseUrl = apiBaseUrl;
            // Null machine code, master code and mode become "", "" and SINGLE, so IsSlave,
            // ModeBadge and the MASTER checks never compare against null.
            MachineCode = machineCode ?? "";
            MasterMc = masterMc ?? "";
            Mode = mode ?? "SINGLE";
        }

        public string DataDir { get; }
        public string DbPath { get; }
        public int Port { get; private set; }              // 会跟着端口让位重绑
        public string ServiceToken { get; }

        /// <summary>API 基址：本机为 127.0.0.1 回环，副机模式下指向主机。</summary>
        public string BaseUrl { get; private set; }

        /// <summary>
        /// 副机改绑到另一台主机——只改 BaseUrl，不碰配置里的 master_ip。
        /// </summary>
        public void RebindSlave(string url) => BaseUrl = url;

        /// <summary>
        /// 停掉本机服务并重新绑定端口（原端口不可用时回落到后续端口并写回 run 配置），
        /// 随后重启局域网发现与云中继。副机或没有本机服务时返回 null。
        /// </summary>
        public string RestartLocalServer()
        {
            if (Server == null || IsSlave) return null;     // 副机跳过
            // The current port is the first candidate, so a restart normally lands back on the
            // same port.
            int oldPort = Port;
            // Stop errors are swallowed so a server that is already stopped can still be started
            // again.
            try { Server.Stop(); } catch (Exception) { }
            try
            {
                // Run config is re-read from the database on each restart, so a listen address
                // saved since startup takes effect here.
                var run = new RunConfig(_db.Db());
                // Any exception from StartWithFallback, such as no port binding within
                // DefaultTries, goes to the catch below; Port and BaseUrl are only assigned after
                // a successful bind, so they keep their old values on that path.
                int bound = PortGuard.StartWithFallback(
                        (ip, p) => Server.Start(ip, p), run.ListenAddress(), oldPort, PortGuard.DefaultTries);
                // Only a changed port is persisted, and mode and master IP are written back
                // unchanged; if the save fails, only the in-memory port moves and the next launch
                // starts from the old configured port again.
                if (bound != oldPort)
                    try { run.SaveRun(run.AppMode(), run.MasterIp(), bound); } catch (Exception) { }
                Port = bound;
                BaseUrl = "http://127.0.0.1:" + bound;

                // 主机换了端口，要按新端口重新应答发现请求。
                if ("MASTER".Equals(Mode))
                {
                    // The old responder is disposed before a new one starts; if the new start
                    // throws, StartDiscovery leaves _discovery null and the host simply stops
                    // answering discovery.
                    if (_discovery != null) { try { _discovery.Dispose(); } catch (Exception) { } _discovery = null; }
                    StartDiscovery(bound, MachineCode);
                }
                // 云中继指向本机回环地址，端口变了就重建。
                if (_cloud != null)
                {
                    // The relay is rebuilt only when one was running, so a restart never turns on
                    // a relay that was disabled or failed at startup.
                    try { _cloud.Dispose(); } catch (Exception) { }
                    _cloud = null;
                    StartCloud(_db, bound);
                }
                return BaseUrl;
            }
            catch (Exception)
            {
                // 没有可用端口时返回 null。
                return null;
            }
        }

        public string MachineCode { get; }

        /// <summary>副机应连的主机机器码；空串表示没有记录。</summary>
        public string MasterMc { get; }

        public string Mode { get; }
        public bool IsSlave => "SLAVE".Equals(Mode);

        /// <summary>状态栏显示的运行模式标签。</summary>
        public string ModeBadge
        {
            get
            {
                // For a slave the scheme is stripped so the badge shows host:port; BaseUrl is null
                // when ResolveSlaveTarget found no master and RebindSlave has not been called.
                if (IsSlave) return BaseUrl != null ? ("副机 → " + BaseUrl.Replace("http://", "")) : "副机（未连接主机）";
                if ("MASTER".Equals(Mode)) return "主机";
                return "单机";
            }
        }

        public ApiServer Server { get; }

        /// <summary>服务回落到仅本机监听时为 true（见 ApiServer.LocalOnlyFallback）。</summary>
        public bool HostListenFallback => Server != null && Server.LocalOnlyFallback;

        public PrinterService Printer { get; }

        /// <summary>自动备份服务（配置未开启则 null）。</summary>
        public AutoBackupService AutoBackup => _backup;

        #region 升级前确定性备份

        /// <summary>
        /// 版本变化后的首次启动：把旧库复制到数据库所在目录的 db_backup/，
        /// 只保留最近 3 份。依据是 config.last_run_version 与当前版本不同，
        /// 所以必须在 MarkRunVersion 之前调用。
        /// </summary>
        internal static void BackupBeforeUpgrade(ISqlDatabase db, string dbPath)
        {
            // The whole snapshot is wrapped in a catch-all, so a failed copy or prune never stops
            // startup.
            try
            {
                // A missing or zero-length file means a fresh install with nothing to preserve.
                if (!System.IO.File.Exists(dbPath) || new System.IO.FileInfo(dbPath).Length == 0) return;
                object prev = db.Scalar("SELECT value FROM config WHERE key = 'last_run_version'");
                string prevVer = prev == null ? "" : Convert.ToString(prev).Trim();
                // An empty stored version means this database was never marked, and an equal
                // version is an ordinary restart; only a real change, e.g. stored 2.4.63 against
                // current 2.4.64, produces a copy.
                if (prevVer.Length == 0 || prevVer == CurrentVersion) return;

                // 先刷干净 WAL。
                try { db.Exec("PRAGMA wal_checkpoint(FULL)"); } catch (Exception) { }

                // The backup folder sits beside the database file, resolved to a full path, not
                // under the working directory.
                string dir = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(dbPath)), "db_backup");
                System.IO.Directory.CreateDirectory(dir);
                // Produces names like pos_v2.4.63_to_v2.4.64_yyyyMMdd-HHmmss.db, where the stamp
                // after the last underscore is what BackupStamp extracts. Version strings contain
                // dots but no underscores. The copy overwrites, so two runs in the same second
                // leave one file.
                string dest = System.IO.Path.Combine(dir,
                    "pos_v" + prevVer + "_to_v" + CurrentVersion + "_" +
                    DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".db");
                System.IO.File.Copy(dbPath, dest, true);

                // 只保留最近 3 份。
                var olds = new System.Collections.Generic.List<string>(
                        System.IO.Directory.GetFiles(dir, "pos_v*.db"));
                // Sorting by the timestamp at the end of each name puts the oldest first, so the
                // files removed are the earliest snapshots by name, not by file time.
                olds.Sort((a, b) => string.CompareOrdinal(BackupStamp(a), BackupStamp(b)));
                // With four snapshots the loop deletes the first after sorting and stops at three;
                // an entry whose delete fails is still dropped from the list, so the loop always
                // ends.
                while (olds.Count > 3)
                {
                    try { System.IO.File.Delete(olds[0]); } catch (Exception) { }
                    olds.RemoveAt(0);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the text after the last underscore; a name without one gives LastIndexOf -1 and
        /// therefore the whole name. The yyyyMMdd-HHmmss format makes ordinal order match time
        /// order.
        /// </summary>
        static string BackupStamp(string path)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            return name.Substring(name.LastIndexOf('_') + 1);
        }

        /// <summary>把当前版本写进 config.last_run_version。</summary>
        internal static void MarkRunVersion(ISqlDatabase db)
        {
            // If this write fails the stored version stays old, so the next start treats it as an
            // upgrade and snapshots again.
            try { db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('last_run_version', ?)", CurrentVersion); }
            catch (Exception) { }
        }
        #endregion

        /// <summary>
        /// Order matters here: the legacy archive runs before the connection opens, the snapshot
        /// before Init migrates, and MarkRunVersion only after Init succeeds, so a failed migration
        /// leaves the old version and the next start snapshots again.
        /// </summary>
        public static AppHost Start(AppHostOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(options.DataDir)) throw new ArgumentException("DataDir 不能为空", "options");

            // A relative DataDir is resolved once against the current directory, so dataDir and
            // dbPath stay fixed even if the working directory changes later.
            string dataDir = Path.GetFullPath(options.DataDir);
            Directory.CreateDirectory(dataDir);
            string dbPath = Path.Combine(dataDir, "pos.db");

            // 旧库先归档，再打开连接。
            var legacyArchive = LegacyDatabaseGuard.ArchiveIfLegacy(dbPath);
            // From here on the connection must be released on failure; the catch below disposes it
            // through manager when that exists, otherwise directly.
            var db = SqliteDatabase.Open(dbPath);
            // 迁移之前先同步拷一份确定性快照。
            BackupBeforeUpgrade(db, dbPath);

            // Declared outside the try so the catch can dispose whatever was created before the
            // failure.
            DbManager manager = null;
            ApiServer server = null;
            AutoBackupService backup = null;
            try
            {
                // DbManager 拥有唯一 SQLite 连接；Init 在任何 HTTP/打印/备份服务读库前完成迁移。
                manager = new DbManager(db);
                manager.Init();
                MarkRunVersion(manager.Db());
                // The archive is recorded as "path | reason" in config so it stays visible after
                // startup; a write failure is ignored.
                if (legacyArchive != null)
                {
                    try { manager.Db().Exec("INSERT OR REPLACE INTO config(key, value) VALUES('legacy_archive', ?)", legacyArchive.Path + " | " + legacyArchive.Reason); }
                    catch (Exception) { }
                }

                // 机器码：设备指纹缺失时先采集。
                string machineCode = "";
                // Any license failure leaves machineCode empty and startup carries on; discovery
                // and the host then use that empty code.
                try
                {
                    var license = new LicenseService(new DbKvStore(manager), () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    // The fingerprint is collected only when none is stored, so the probe, either
                    // options.DevicePartsProbe or WindowsFingerprint.Collect, runs once per
                    // database.
                    if (string.IsNullOrEmpty(license.Get("license_device_parts")))
                        license.EnsureDeviceParts((options.DevicePartsProbe ?? new Func<string>(WindowsFingerprint.Collect))());
                    machineCode = license.MachineCode();
                }
                catch (Exception) { }

                // Mode is read once here, and the host keeps it for its whole lifetime; changing
                // app_mode in config needs a new Start.
                var run = new RunConfig(db);
                // The host's ServiceToken comes from this same store, which the server also
                // receives.
                var tokens = new TokenStore(null, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

                // 副机不起本机服务，直接连主机。
                bool slave = "SLAVE".Equals(run.AppMode());

                int serverPort;
                string apiBaseUrl;
                if (!slave)
                {
                    server = new ApiServer(run, manager, tokens);
                    server.SetDataDir(dataDir);
                    // A positive option port overrides config; 0 or a negative value falls back to
                    // the configured port.
                    int want = options.Port > 0 ? options.Port : run.Port();
                    serverPort = PortGuard.StartWithFallback(
                            (ip, p) => server.Start(ip, p), run.ListenAddress(), want, PortGuard.DefaultTries);
                    // 换过端口就落盘，下次直接用它。
                    if (serverPort != want)
                        try { run.SaveRun(run.AppMode(), run.MasterIp(), serverPort); } catch (Exception) { }
                    // The host talks to its own server over loopback regardless of which address
                    // the server listens on.
                    apiBaseUrl = "http://127.0.0.1:" + serverPort;
                }
                else
                {
                    // A slave reports the configured port although nothing listens locally;
                    // apiBaseUrl can be null when no master was found.
                    serverPort = run.Port();
                    apiBaseUrl = ResolveSlaveTarget(run);
                }

                // 自动备份——由选项开启（默认关），副机不跑。
                if (options.AutoBackupEnabled && !slave)
                {
                    // A constructor failure just leaves auto backup off; Start does not fail
                    // because of it.
                    try { backup = new AutoBackupService(manager.Db(), dataDir); }
                    catch (Exception) { backup = null; }
                }

                // The config and dish-category lookups query the database on each call, so
                // printing sees edits made after startup.
                var printer = PrintBootstrap.Assemble(
                    options.InstalledPrinters ?? PrinterDiscovery.InstalledPrinters(),
                    key =>
                    {
                        object v = db.Scalar("SELECT value FROM config WHERE key = ?", key);
                        return v == null ? null : v.ToString();
                    },
                    // 按菜品编码查分类名。
                    code =>
                    {
                        object v = db.Scalar("SELECT c.name FROM dishes d LEFT JOIN categories c ON c.id = d.category_id WHERE d.code = ?", code);
                        return v == null ? null : v.ToString();
                    },
                    options.ChannelFactory,
                    options.KitchenChannelFactory,
                    // 行业每次都读当前 ui.json，而非进程启动时的快照
                    () => { var p = new UiPrefs(dataDir); p.Load(); return p.Industry; });

                // The constructor takes no backup or discovery, so they are attached after it.
                var host = new AppHost(dataDir, dbPath, serverPort, tokens.ServiceToken,
                        server, manager, printer, apiBaseUrl,
                        machineCode, run.MasterMc(), run.AppMode());
                // Assigned before any later step that can throw, so the catch disposes the backup
                // exactly once.
                host._backup = backup;

                // SelfProvider is static, so the most recent Start decides what it reports.
                LocalPrint.SelfProvider = () => host.IsSlave;

                // Discovery needs both ServerEnabled and MASTER mode; the relay needs
                // ServerEnabled and options.CloudEnabled.
                if (run.ServerEnabled() && "MASTER".Equals(run.AppMode()))
                    host.StartDiscovery(serverPort, machineCode);
                if (options.CloudEnabled && run.ServerEnabled())
                    host.StartCloud(manager, serverPort);
                return host;
            }
            catch
            {
                // 构造到一半失败必须释放干净，否则端口会一直占着。
                if (backup != null) try { backup.Dispose(); } catch (Exception) { }
                // The bare catch rethrows after cleanup; when manager exists it owns db, so db is
                // disposed directly only when DbManager was never created.
                if (server != null) { try { server.Dispose(); } catch (Exception) { } }
                if (manager != null) { try { manager.Dispose(); } catch (Exception) { } }
                else { try { db.Dispose(); } catch (Exception) { } }
                throw;
            }
        }

        /// <summary>本版版本号，写入 last_run_version 并用于升级前备份的判定。</summary>
        const string CurrentVersion = WinVersion.Name;

        /// <summary>
        /// A start failure leaves _discovery null, so LAN discovery is simply off.
        /// </summary>
        void StartDiscovery(int port, string machineCode)
        {
            try { _discovery = MasterResponder.Start(port, machineCode); }
            catch (Exception) { _discovery = null; }
        }

        /// <summary>
        /// 副机连哪台主机。配置里的 master_ip 优先；没有就按机器码在局域网里搜，
        /// 搜到即写回配置。
        /// </summary>
        static string ResolveSlaveTarget(RunConfig config)
        {
            // A configured master IP wins and uses the configured port; no search is made.
            string ip = config.MasterIp();
            if (ip.Length > 0) return "http://" + ip + ":" + config.Port();
            string masterMc = config.MasterMc();
            // The search blocks startup and is narrowed by the stored master machine code; on a
            // hit the IP, port and code are saved so later starts take the fast path above.
            MasterClient.HostInfo target = MasterClient.FindBlocking(900, masterMc);
            if (target != null)
            {
                try { config.SaveMasterHost(target.Ip, target.Port, target.MachineCode); }
                catch (Exception) { }
                return "http://" + target.Ip + ":" + target.Port;
            }
            // With no master found, BaseUrl stays null until RebindSlave supplies one.
            return null;
        }
        /// <summary>
        /// A new RunConfig on each access, so callers always see what is currently stored.
        /// </summary>
        public RunConfig LocalRun => new RunConfig(_db.Db());

        /// <summary>读本机 config 表的一个键，没有则返回 def。</summary>
        public string LocalConfig(string key, string def)
        {
            object v = _db.Db().Scalar("SELECT value FROM config WHERE key = ?", key);
            return v == null ? def : v.ToString();
        }

        /// <summary>UI 改完配置立刻落进 SQLite，不等重启。</summary>
        public void SaveLocalConfig(string key, string value)
        {
            // A null value is stored as "", so LocalConfig returns "" for that key rather than its
            // default.
            _db.Db().Exec("INSERT OR REPLACE INTO config(key, value) VALUES(?, ?)", key, value == null ? "" : value);
        }

        /// <summary>UI 改完打印机配置后，按本机 config 重新同步设备配置。</summary>
        public void ResyncLocalPrinter()
        {
            DeviceConfigBridge.SyncWith(k => LocalConfig(k, ""));
        }

        /// <summary>
        /// 启动云中继客户端。云不可连不影响本机：内嵌服务照常运行。
        /// </summary>
        void StartCloud(DbManager manager, int port)
        {
            try
            {
                // The license is captured by the identity lambda, so machine code and shop fields
                // are read fresh each time the relay asks.
                LicenseService license = new LicenseService(new DbKvStore(manager), () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // Settings and identity are passed as factories, so the relay reads them on demand
                // instead of holding startup values.
                _cloud = new RelayClient(
                        // 每次都当场读一次云设置，改了配置即时生效。
                        () => CloudSettings.Load(new DbKvStore(manager)),
                        () => new CloudIdentity(
                                license.MachineCode(),
                                license.Get("license_shop_name"),
                                license.Get("license_phone"),
                                WinVersion.Name,
                                "Windows " + Environment.OSVersion.Version,
                                license.Get("license_device_parts")),
                        "http://127.0.0.1:" + port,
                        null);
                // A Start failure leaves _cloud null, which also means RestartLocalServer will not
                // rebuild the relay later.
                _cloud.Start();
            }
            catch (Exception) { _cloud = null; }  // 任何异常都不影响本机收银
        }

        /// <summary>
        /// Side services stop first so none touches the server or database while they close;
        /// try/finally closes the database even if disposing the server throws, and that exception
        /// still propagates.
        /// </summary>
        public void Dispose()
        {
            if (_backup != null) { try { _backup.Dispose(); } catch (Exception) { } _backup = null; }
            if (_discovery != null) { try { _discovery.Dispose(); } catch (Exception) { } _discovery = null; }
            if (_cloud != null) { try { _cloud.Dispose(); } catch (Exception) { } _cloud = null; }
            try { if (Server != null) Server.Dispose(); } finally { _db.Dispose(); }
        }
    }

    /// <summary>
    /// Unset members fall back inside Start: Port 0 uses config, null InstalledPrinters uses
    /// PrinterDiscovery, null DevicePartsProbe uses WindowsFingerprint.Collect.
    /// </summary>
    public sealed class AppHostOptions
    {
        public string DataDir { get; set; }
        public int Port { get; set; }
        public List<string> InstalledPrinters { get; set; }
        public Func<string, IPrinterChannel> ChannelFactory { get; set; }
        public Func<KitchenPrinter, IPrinterChannel> KitchenChannelFactory { get; set; }
        public Func<string> DevicePartsProbe { get; set; }

        /// <summary>默认关。开了才会启动自动备份。</summary>
        public bool AutoBackupEnabled { get; set; }

        /// <summary>默认开；为 false 时不启动云中继。</summary>
        public bool CloudEnabled { get; set; } = true;
    }
}
