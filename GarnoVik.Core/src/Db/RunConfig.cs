/*
 * Reads and writes this machine's LAN role, API port and master identity as key/value rows in the
 * config table. Reads query one key each time through Get and apply defaults when the value is
 * missing. Each multi-key write runs inside one transaction, so the keys change together.
 */
using System;
using System.Globalization;
using GarnoVik.Core.Http;

namespace GarnoVik.Core.Db
{
    /// <summary>
    /// 运行配置：单机 / 主机(GS) / 副机(WS)。
    /// config 表记这一台机器在局域网里的角色，以及主机地址（config.master_ip）。
    /// </summary>
    public sealed class RunConfig
    {
        public const string ModeSingle = "SINGLE";
        public const string ModeMaster = "MASTER";
        public const string ModeSlave = "SLAVE";

        private readonly ISqlDatabase _db;

        public RunConfig(ISqlDatabase db)
        {
            _db = db;
        }

        /// <summary>
        /// Every call queries the database again, and nothing is cached.
        /// </summary>
        private string Get(string key)
        {
            object v = _db.Scalar("SELECT value FROM config WHERE key = ?", key);
            return v == null ? null : v.ToString();
        }

        /// <summary>运行模式,缺省单机。</summary>
        public string AppMode()
        {
            string v = Get("app_mode");
            return string.IsNullOrEmpty(v) ? ModeSingle : v;
        }

        /// <summary>局域网端口,缺省 18090。</summary>
        public int Port()
        {
            string v = Get("api_port");
            // A missing or non-numeric stored value falls back to FoodNetPorts.Api. A stored
            // number is returned without a range check.
            if (string.IsNullOrEmpty(v)) return FoodNetPorts.Api;
            int p;
            return int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out p) ? p : FoodNetPorts.Api;
        }

        /// <summary>副机：主机的局域网 IP(老字段,只当IP 线索用)。</summary>
        public string MasterIp()
        {
            string v = Get("master_ip");
            return v == null ? "" : v.Trim();
        }

        /// <summary>副机：主机指纹(fp_m)——配置里的唯一身份,后续访问以它为准。</summary>
        public string MasterMc()
        {
            string v = Get("master_mc");
            return v == null ? "" : v.Trim();
        }

        /// <summary>
        /// 记下主机的地址。首次配对才定指纹;改了 IP 只刷 IP——指纹一经配对就不再随单次检查被覆盖
        /// (这正是“换主机必须认证”要守住的一条)。这里只管落库。
        /// </summary>
        public void SaveMasterHost(string ip, int port, string machineCode)
        {
            string trimmedIp = ip == null ? "" : ip.Trim();
            // The current binding is read before the transaction. Inside it, the fingerprint is
            // written only while that binding is empty, so a later call with a different
            // machineCode changes the IP and port but not master_mc.
            string bound = MasterMc();
            _db.InTransaction(delegate
            {
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('master_ip', ?)", trimmedIp);
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('api_port', ?)", port.ToString(CultureInfo.InvariantCulture));
                if (bound.Length == 0 && machineCode != null && machineCode.Trim().Length > 0)
                    _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('master_mc', ?)", machineCode.Trim());
            });
        }

        /// <summary>是否启局域网服务(主机 GS / 单机 LS)。</summary>
        public bool ServerEnabled()
        {
            // Single and master modes both serve, and only slave mode does not.
            return !ModeSlave.Equals(AppMode());
        }

        /// <summary>监听地址：主机 0.0.0.0，其它 127.0.0.1。</summary>
        public string ListenAddress()
        {
            // A master listens on all interfaces so that slaves can reach it. Single and slave
            // modes bind to loopback only.
            return ModeMaster.Equals(AppMode()) ? "0.0.0.0" : "127.0.0.1";
        }

        /// <summary>
        /// Unlike SaveRun, this leaves api_port and master_mc untouched and stores masterIp without
        /// trimming.
        /// </summary>
        public void SetMode(string mode, string masterIp)
        {
            if (!IsValidMode(mode)) throw new ArgumentException("非法模式: " + mode);
            _db.InTransaction(delegate
            {
                // A key absent from config is inserted, an existing one is overwritten.
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('app_mode', ?)", mode);
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('master_ip', ?)", masterIp == null ? "" : masterIp);
            });
        }

        /// <summary>把端口、模式写一起，避免界面或配置流程出现半截配置。</summary>
        public void SaveRun(string mode, string masterIp, int port)
        {
            if (!IsValidMode(mode)) throw new ArgumentException("非法模式: " + mode);
            if (port < 1 || port > 65535) throw new ArgumentException("端口必须在 1-65535 之间");
            string ip = masterIp == null ? "" : masterIp.Trim();
            _db.InTransaction(delegate
            {
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('app_mode', ?)", mode);
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('master_ip', ?)", ip);
                // With no master IP, the stored fingerprint is cleared, so the next SaveMasterHost
                // can bind a new master.
                if (ip.Length == 0)
                    _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('master_mc', '')");
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('api_port', ?)", port.ToString(CultureInfo.InvariantCulture));
            });
        }

        private static bool IsValidMode(string mode)
        {
            return ModeSingle.Equals(mode) || ModeMaster.Equals(mode) || ModeSlave.Equals(mode);
        }
    }
}
