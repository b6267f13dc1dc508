using System;
using System.Globalization;
using System.IO;
using System.Net;
using GarnoVik.Core.App;
using GarnoVik.Core.Upgrade;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarnoVik.Tests
{
    public class UpgradeTests
    {
        private static JObject Manifest(int code, int force)
        {
            return new JObject { ["versionCode"] = code, ["versionName"] = "v" + code, ["changelog"] = "c" + code,
                                 ["force"] = force, ["baseUrl"] = "http://127.0.0.1:9" };
        }

        [Theory]
        [InlineData(20465, 0, true, false)]        // newer
        [InlineData(20464, 0, false, false)]       // equal: up to date
        [InlineData(20465, 20464, true, true)]     // local within the force threshold
        [InlineData(20465, 20463, true, false)]    // local above it
        public void ChooseComparesProdWithTheLocalCode(int latest, int force, bool need, bool forced)
        {
            ManifestInfo mi = UpgradeManifest.Choose(Manifest(latest, force), Manifest(29999, 29999), 20464);
            Assert.True(mi.Checked);
            Assert.Equal(need, mi.NeedUpdate);
            Assert.Equal(forced, mi.Force);
            Assert.Equal("v" + latest, mi.LatestName);
            Assert.Equal("c" + latest, mi.Changelog);
            Assert.Equal("http://127.0.0.1:9/upgrade/prod/setup.exe", mi.DownloadUrl);
        }

        [Fact]
        public void ChooseFallsBackToTestOnlyWithoutProd()
        {
            ManifestInfo mi = UpgradeManifest.Choose(null, Manifest(20470, 0), 20464);
            Assert.True(mi.NeedUpdate);
            Assert.Equal("http://127.0.0.1:9/upgrade/test/setup.exe", mi.DownloadUrl);
            Assert.False(UpgradeManifest.Choose(null, null, 20464).Checked);
        }

        [Fact]
        public void CheckReadsTheManifestOnTheLicenceServerAndDownloadsThePackage()
        {
            using (var shop = new Shop(signIn: false))
            using (var stub = Shop.Stub("license_server.py", out string url, upgradeDir: shop.Dir))
            {
                try
                {
                    string dir = shop.Dir;
                    Directory.CreateDirectory(Path.Combine(dir, "prod"));
                    File.WriteAllText(Path.Combine(dir, "prod", "version.json"),
                            "{\"versionCode\":20465,\"versionName\":\"2.4.65\",\"changelog\":\"修复打印\"}");
                    File.WriteAllBytes(Path.Combine(dir, "prod", "setup.exe"), new byte[] { (byte)'M', (byte)'Z', 1, 2 });
                    ApiClient api = shop.Api;
                    Assert.True(api.Post("/api/license/server-url", new JObject { ["serverUrl"] = url + "/" }).Ok);

                    JObject r = (JObject)api.Get("/api/upgrade/login-check?versionCode=20464").Data;
                    Assert.True((bool)r["checked"] && (bool)r["needUpdate"]);
                    Assert.Equal("2.4.65", (string)r["latestName"]);
                    Assert.Equal("修复打印", (string)r["changelog"]);
                    Assert.Equal(url + "/upgrade/prod/setup.exe", (string)r["downloadUrl"]);
                    string setup = Path.Combine(dir, "setup.exe");
                    using (var wc = new WebClient()) wc.DownloadFile((string)r["downloadUrl"], setup);
                    Assert.Equal(4, new FileInfo(setup).Length);
                    string script = UpgradeInstaller.WriteFinisherScript(setup, "GarnoVik.exe", false);
                    Assert.Contains("set \"SETUP=" + setup + "\"", File.ReadAllText(script));
                    File.Delete(script);

                    r = (JObject)api.Get("/api/upgrade/login-check?versionCode=20465").Data;
                    Assert.True((bool)r["checked"] && !(bool)r["needUpdate"]);

                    // test 通道没有发布信息 → 前台预检改用 prod；/check 的 test 通道另需口令
                    shop.SignIn();
                    Assert.True(api.Post("/api/settings/upgrade-channel", new JObject { ["channel"] = "test",
                            ["password"] = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) }).Ok);
                    Assert.Equal("prod", (string)api.Get("/api/upgrade/front-check?versionCode=20464").Data["channel"]);
                    Assert.False(api.Get("/api/upgrade/check?channel=test&versionCode=20464").Ok);

                    stub.Kill();
                    stub.WaitForExit();
                    r = (JObject)api.Get("/api/upgrade/login-check?versionCode=20464").Data;
                    Assert.False((bool)r["checked"] || (bool)r["needUpdate"]);
                }
                finally
                {
                    if (!stub.HasExited) stub.Kill();
                }
            }
        }
    }
}
