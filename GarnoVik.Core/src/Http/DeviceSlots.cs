/*
 * Tracks which remote devices hold a seat by mapping each device key to its last request time in
 * epoch milliseconds. Every public method locks the dictionary and first drops entries idle longer
 * than IdleMs, so counts and snapshots only include devices seen within that window. Handle admits
 * or refreshes a device, and Release frees its seat at logout.
 */
using System;
using System.Collections.Generic;

namespace GarnoVik.Core.Http
{
    /// <summary>
    /// 站点数护栏：远端设备（按来源 IP + 机器码定键）各占一个槽，同时在线最多 max 台。
    /// 槽在登出时归还；久不活动（IdleMs）的槽自动失效。
    /// </summary>
    public sealed class DeviceSlots
    {
        public enum Outcome { Admitted, Refreshed, Denied }

        /// <summary>多久没有请求就视为离线。</summary>
        public const long IdleMs = 10 * 60 * 1000L;

        private readonly Dictionary<string, long> _lastActive = new Dictionary<string, long>();
        private readonly Func<long> _clock;

        public DeviceSlots(Func<long> clock)
        {
            // A null clock falls back to the current UTC time in epoch milliseconds. A supplied
            // clock must use the same unit, because IdleMs is compared against its values.
            _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>设备键：有机器码按机器码，没有按来源 IP。</summary>
        public static string KeyOf(string ip, string mc)
        {
            string m = mc == null ? "" : mc.Trim();
            // Example: mc " AB12 " gives "mc:AB12", and a blank mc with ip null gives "ip:".
            return m.Length > 0 ? "mc:" + m : "ip:" + (ip ?? "");
        }

        /// <summary>
        /// 占用或刷新一个槽。已在线的设备只刷新；新设备在 max 台以内（含主机，所以远端最多 max-1 台）才放行。
        /// login=false 时只刷新已在线的设备，不新占槽。
        /// </summary>
        public Outcome Handle(string key, bool login, int max)
        {
            long now = _clock();
            lock (_lastActive)
            {
                Expire(now);
                if (_lastActive.ContainsKey(key))
                {
                    _lastActive[key] = now;
                    return Outcome.Refreshed;
                }
                if (!login) return Outcome.Denied;
                // New devices are denied once Count reaches max-1. With max 3, the first and
                // second remote devices are admitted and the third is denied; max 1 or less denies
                // every new device.
                if (_lastActive.Count + 1 >= max) return Outcome.Denied;
                _lastActive[key] = now;
                return Outcome.Admitted;
            }
        }

        public void Release(string key)
        {
            lock (_lastActive) _lastActive.Remove(key);
        }

        public int OnlineCount()
        {
            lock (_lastActive)
            {
                Expire(_clock());
                return _lastActive.Count;
            }
        }

        /// <summary>在线设备及其最后活动时间（epoch 毫秒）。</summary>
        public List<KeyValuePair<string, long>> Snapshot()
        {
            lock (_lastActive)
            {
                Expire(_clock());
                return new List<KeyValuePair<string, long>>(_lastActive);
            }
        }

        private void Expire(long now)
        {
            var stale = new List<string>();
            foreach (var kv in _lastActive)
                if (now - kv.Value > IdleMs) stale.Add(kv.Key);
            foreach (string k in stale) _lastActive.Remove(k);
        }
    }
}
