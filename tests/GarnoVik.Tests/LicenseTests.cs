/*
 * Covers the trial, activation, the licence server stub, trial expiry and sync decisions. Start
 * creates a Shop without sign-in on its first call and restarts it over the same data on later
 * calls, each time wrapping its API in HttpLicenseRepository. The expiry test instead drives
 * LicenseService over an in-memory store with a clock it controls. The last tests call the static
 * decision and matching helpers directly.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GarnoVik.Core.Http;
using GarnoVik.Core.License;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>The trial, activation and the licence server, as LoginForm reaches them: HttpLicenseRepository over the API AppHost.Start serves.</summary>
    public class LicenseTests : IDisposable
    {
        private Shop _shop;
        private HttpLicenseRepository _repo;

        /// <summary>Starts the shop, or starts it again over the same data; the licence reads this machine's own parts.</summary>
        private void Start()
        {
            // Later calls restart the same shop, so licence state saved earlier is read again.
            if (_shop == null) _shop = new Shop(signIn: false, device: null);
            else _shop.Start();
            _repo = new HttpLicenseRepository(_shop.Api);
        }

        public void Dispose()
        {
            // A test that never called Start has nothing to release.
            if (_shop == null) return;
            _repo.Dispose();
            _shop.Dispose();
        }

        private static string B64Url(byte[] b)
        {
            // Base64url without padding: + becomes -, / becomes _, trailing = is cut; bytes FB FF
            // BF give +/+/ in Base64 and -_-_ here.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void FreshStartIsTrialAMadeUpCodeIsRefusedAndTheMachineCodeStays()
        {
            Start();
            LicenseInfo s = _repo.Status();
            Assert.Equal("TRIAL", s.Status);
            // A fresh start gives 30 trial days and a machine code built from this machine's
            // Windows fingerprint, the same one the host reports.
            Assert.Equal(30, s.TrialDaysLeft);
            Assert.Equal(MachineCode.Of(new[] { WindowsFingerprint.Collect() }), s.MachineCode);
            Assert.Equal(s.MachineCode, _shop.Host.MachineCode);

            string payload = "{\"t\":\"LICENSE\",\"mc\":\"" + s.MachineCode + "\",\"kind\":\"PERPETUAL\"}";
            // The code has three dot-separated parts with a payload naming this machine, so it
            // passes format parsing and is refused as not issued by this system; a code without
            // that shape gets the format message.
            string code = "QD1." + B64Url(Encoding.UTF8.GetBytes(payload)) + "." + B64Url(new byte[256]);
            var ex = Assert.Throws<LicenseException>(() => _repo.Activate(code));
            Assert.Equal("授权码校验失败（非本系统签发），请联系服务商", ex.Message);
            Assert.Equal("授权码格式不正确，请核对后重新输入", Assert.Throws<LicenseException>(() => _repo.Activate("QD1-123")).Message);

            // After a restart over the same data the status stays TRIAL and the machine code is
            // unchanged.
            Start();
            LicenseInfo again = _repo.Status();
            Assert.Equal("TRIAL", again.Status);
            Assert.Equal(s.MachineCode, again.MachineCode);
        }

        [Fact]
        public void LicenceServerStandInRefusesApplyAndReset()
        {
            Start();
            using (var stub = Shop.Stub("license_server.py", out string url))
            {
                try
                {
                    // Points the repository at the stub; saving shop info then marks it as
                    // applied.
                    _repo.SetServerUrl(url);
                    LicenseInfo info = _repo.SaveShopInfo("测试店", "13800000000");
                    Assert.True(info.Applied());
                    // The stub refuses applications, and the message quotes the machine code.
                    var ex = Assert.Throws<LicenseException>(() => _repo.Apply(info.ServerUrl, "测试店", "13800000000", info.MachineCode, "", "2.4.64"));
                    Assert.StartsWith("注册申请未通过（机器码 " + info.MachineCode + "）", ex.Message);
                    ex = Assert.Throws<LicenseException>(() => _repo.ResetRequest(info.ServerUrl, "测试店", "13800000000", info.MachineCode));
                    Assert.StartsWith("密码重置申请未通过", ex.Message);
                    // Syncing against the refusing server returns false and leaves the licence in
                    // TRIAL.
                    Assert.False(LicenseSync.SyncOnce(_repo, info));
                    Assert.Equal("TRIAL", _repo.Status().Status);
                }
                finally { stub.Kill(); }
            }
        }

        /// <summary>
        /// Dictionary-backed store: missing keys read as null and Put overwrites.
        /// </summary>
        private sealed class MemKv : IKvStore
        {
            private readonly Dictionary<string, string> _d = new Dictionary<string, string>();
            public string Get(string key) { string v; return _d.TryGetValue(key, out v) ? v : null; }
            public void Put(string key, string value) { _d[key] = value; }
        }

        [Fact]
        public void TrialEndsAfterThirtyDaysAndSettingTheClockBackDoesNotRestartIt()
        {
            // Times are epoch milliseconds, and one day is 86,400,000.
            long day = 86400000L, now = 1700000000000L;
            var svc = new LicenseService(new MemKv(), () => now);
            svc.EnsureDeviceParts("test-device");
            // At 29.5 days in, the remaining half day is reported as 1 day left.
            now += 29 * day + day / 2;
            Assert.Equal(1, svc.Status().TrialDaysLeft);
            now += day / 2;
            // At exactly 30 days the trial is expired.
            Assert.Equal(LicenseStatus.TRIAL_EXPIRED, svc.Status().Status);
            // Setting the clock back 20 days leaves the status expired.
            now -= 20 * day;
            Assert.Equal(LicenseStatus.TRIAL_EXPIRED, svc.Status().Status);
        }

        [Theory]
        [InlineData("TRIAL", "", "APPROVED", "QD1.x.y", "2030-01-01", "ACTIVATE")]
        [InlineData("LICENSED", "2030-01-01", "APPROVED", "QD1.x.y", "2030-01-01", "NONE")]
        [InlineData("LICENSED", "2030-01-01", "APPROVED", "QD1.x.y", "2031-01-01", "ACTIVATE")]
        [InlineData("LICENSED", "2030-01-01", "REVOKED", "", "", "REVOKE")]
        [InlineData("REVOKED", "", "REVOKED", "", "", "NONE")]
        [InlineData("TRIAL", "", "PENDING", "", "", "NONE")]
        public void SyncDecidesFromTheServerReply(string local, string localExp, string remote, string code, string exp, string expected)
        {
            // Each row gives local status and expiry, server status, code and expiry, then the
            // expected action. ACTIVATE is expected for a trial with an approved code or for a
            // later expiry. REVOKE is expected when a licensed copy is revoked. NONE is expected
            // otherwise, including while the server is pending.
            var info = new LicenseInfo { Status = local, ExpireAt = localExp };
            var r = RemoteLicenseInfo.From(new JObject { ["status"] = remote, ["licenseCode"] = code, ["kind"] = "DATED", ["expireAt"] = exp });
            Assert.Equal(expected, LicenseSync.Decide(info, r));
        }

        [Fact]
        public void MasterDiscoveryMatchesMachineCodesLooselyButNotOtherMachines()
        {
            string mc = MachineCode.Of("test-device");
            // A lower-cased code with its dashes removed still matches, but another device's code
            // or null does not.
            Assert.True(MasterClient.Acceptable(mc.ToLowerInvariant().Replace("-", ""), mc));
            Assert.False(MasterClient.Acceptable(MachineCode.Of("other-device"), mc));
            Assert.False(MasterClient.Acceptable(null, mc));
        }
    }
}
