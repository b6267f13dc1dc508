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
    }
}
