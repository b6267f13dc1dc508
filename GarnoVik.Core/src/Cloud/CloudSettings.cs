/*
 * Reads remote-assistance settings from a key-value store and fills any gaps with built-in
 * defaults. Defaults and validation apply only in Load; the constructor stores values as given and
 * only turns null strings into empty ones.
 */
using System;
using GarnoVik.Core.License;

namespace GarnoVik.Core.Cloud
{
    /// <summary>
    /// 远程协助档案。未配置时默认「启用远程协助」，并采用默认中转地址。
    /// </summary>
    public sealed class CloudSettings
    {
        public const string KeyEnabled = "cloud_enabled";
        public const string KeySaas = "cloud_saas_url";
        public const string KeyRelayHost = "cloud_relay_host";
        public const string KeyRelayPort = "cloud_relay_port";

        /// <summary>默认 SaaS 地址。</summary>
        public const string DefaultSaasUrl = "http://relay.example:9801";

        /// <summary>默认中转 TCP 主机。</summary>
        public const string DefaultRelayHost = "relay.example";

        /// <summary>默认中转 TCP 端口。</summary>
        public const int DefaultRelayPort = 9876;

        public readonly bool Enabled;
        public readonly string SaasBaseUrl;
        public readonly string RelayHost;
        public readonly int RelayPort;

        public CloudSettings(bool enabled, string saasBaseUrl, string relayHost, int relayPort)
        {
            Enabled = enabled;
            SaasBaseUrl = saasBaseUrl ?? "";
            RelayHost = relayHost ?? "";
            RelayPort = relayPort;
        }

        /// <summary>
        /// 读取远程档案；库里未配置时仍为「启用远程协助」且填充默认中转地址。
        /// </summary>
        public static CloudSettings Load(IKvStore kv)
        {
            string en = kv == null ? null : kv.Get(KeyEnabled);
            // Missing, blank or exactly "1" after trimming means enabled; any other text, such as
            // "0" or "true", disables it.
            bool enabled = en == null || en.Trim().Length == 0 || "1".Equals(en.Trim());

            string saas = Text(kv, KeySaas);
            if (saas.Length == 0) saas = DefaultSaasUrl;

            string host = Text(kv, KeyRelayHost);
            if (host.Length == 0) host = DefaultRelayHost;

            int port = DefaultRelayPort;
            string ps = kv == null ? null : kv.Get(KeyRelayPort);
            if (ps != null && ps.Trim().Length > 0)
            {
                int x;
                // Non-numeric text or a value outside 1..65535 falls back to the default, e.g.
                // "70000" yields 9876.
                port = int.TryParse(ps.Trim(), out x) ? x : DefaultRelayPort;
                if (port < 1 || port > 65535) port = DefaultRelayPort;
            }

            while (saas.EndsWith("/")) saas = saas.Substring(0, saas.Length - 1);
            return new CloudSettings(enabled, saas, host, port);
        }

        private static string Text(IKvStore kv, string key)
        {
            // A null store makes every text lookup empty, so Load returns all defaults with remote
            // assistance enabled.
            if (kv == null) return "";
            string v = kv.Get(key);
            return v == null ? "" : v.Trim();
        }
    }
}
