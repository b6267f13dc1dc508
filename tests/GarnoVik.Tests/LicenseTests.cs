using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using GarnoVik.Core.App;
using GarnoVik.Core.License;
using Xunit;

namespace GarnoVik.Tests
{
    public class LicenseTests
    {
        private sealed class MemKv : IKvStore
        {
            private readonly Dictionary<string, string> _d = new Dictionary<string, string>();
            public string Get(string key) { string v; return _d.TryGetValue(key, out v) ? v : null; }
            public void Put(string key, string value) { _d[key] = value; }
        }

        private static string B64Url(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void FreshStartIsTrialAndMadeUpCodeIsRefused()
        {
            var kv = new MemKv();
            long now = 1700000000000L;
            var svc = new LicenseService(kv, () => now);
            svc.EnsureDeviceParts(WindowsFingerprint.Collect());
            var s = svc.Status();
            Assert.Equal(LicenseStatus.TRIAL, s.Status);
            Assert.Equal(30, s.TrialDaysLeft);
            Assert.Equal(MachineCode.Of(new[] { WindowsFingerprint.Collect() }), s.MachineCode);

            string payload = "{\"t\":\"LICENSE\",\"mc\":\"" + s.MachineCode + "\",\"kind\":\"PERPETUAL\"}";
            string code = "QD1." + B64Url(Encoding.UTF8.GetBytes(payload)) + "." + B64Url(new byte[256]);
            var ex = Assert.Throws<LicenseException>(() => svc.Activate(code));
            Assert.Equal("授权码校验失败（非本系统签发），请联系服务商", ex.Message);
            Assert.Equal(LicenseStatus.TRIAL, svc.Status().Status);
        }

        [Fact]
        public void LicenceServerStandInRefusesApplyAndReset()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "license_server.py"))) dir = Path.GetDirectoryName(dir);
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "license_server.py") + "\" 0")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var stub = Process.Start(psi))
            using (var repo = new HttpLicenseRepository(new ApiClient("http://127.0.0.1:9")))
            {
                try
                {
                    string url = stub.StandardOutput.ReadLine().Substring("listening on ".Length);
                    var ex = Assert.Throws<LicenseException>(() => repo.Apply(url, "店", "13800000000", "AAAA-BBBB", "", "2.4.64"));
                    Assert.StartsWith("注册申请未通过（机器码 AAAA-BBBB）", ex.Message);
                    ex = Assert.Throws<LicenseException>(() => repo.ResetRequest(url, "店", "13800000000", "AAAA-BBBB"));
                    Assert.StartsWith("密码重置申请未通过", ex.Message);
                    var applied = new LicenseInfo { MachineCode = "AAAA-BBBB", AppliedAt = "2024-01-01T00:00:00", ServerUrl = url };
                    Assert.False(LicenseSync.SyncOnce(repo, applied));
                }
                finally { stub.Kill(); }
            }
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
            var info = new LicenseInfo { Status = local, ExpireAt = localExp };
            var r = RemoteLicenseInfo.From(new Newtonsoft.Json.Linq.JObject
            { ["status"] = remote, ["licenseCode"] = code, ["kind"] = "DATED", ["expireAt"] = exp });
            Assert.Equal(expected, LicenseSync.Decide(info, r));
        }
    }
}
