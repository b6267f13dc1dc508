using System;
using System.IO;
using System.Threading;
using GarnoVik.Core;
using Xunit;

namespace GarnoVik.Tests
{
    /// <summary>Announcements go through Voice to the speech engine; here the stand-in records them.</summary>
    public class VoiceTests
    {
        [Fact]
        public void CallsAndPaymentsAreSpokenOnlyWhileVoiceIsOn()
        {
            string log = Path.Combine(Path.GetTempPath(), "gv_speech_" + Guid.NewGuid().ToString("N") + ".log");
            Environment.SetEnvironmentVariable("GARNOVIK_SPEECH_LOG", log);
            try
            {
                Voice.Enabled = false;
                Voice.AnnounceCall("7");
                Voice.Enabled = true;
                Voice.Volume = 150;
                Voice.AnnounceCall("8");
                Voice.AnnouncePay(32.5, "微信");
                for (int i = 0; i < 150 && (!File.Exists(log) || File.ReadAllLines(log).Length < 2); i++) Thread.Sleep(100);

                string text = File.ReadAllText(log);
                Assert.Contains("[100] 请8号取餐", text);
                Assert.Contains("微信收款32.5元", text);
                Assert.DoesNotContain("7号", text);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GARNOVIK_SPEECH_LOG", null);
                File.Delete(log);
            }
        }

        [Fact]
        public void CallScreensVoiceSwitchIsRememberedForTheNextStart()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gv_prefs_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Voice.Enabled = true;
            try
            {
                using (var screen = new GarnoVik.App.CallScreenForm(null, new GarnoVik.Core.App.Session(), dir))
                {
                    var prefs = new GarnoVik.Core.App.UiPrefs(dir);
                    screen.SetVoiceOnForTest(false);
                    prefs.Load();
                    Assert.False(prefs.VoiceAnnounce);
                    screen.SetVoiceOnForTest(true);
                    prefs.Load();
                    Assert.True(prefs.VoiceAnnounce);
                }
            }
            finally
            {
                Voice.Enabled = true;
                Directory.Delete(dir, true);
            }
        }
    }
}
