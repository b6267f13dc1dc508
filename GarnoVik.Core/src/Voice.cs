/*
 * Speaks pickup-number calls and payment announcements through one lazily created speech
 * synthesizer without blocking or throwing to the caller. Each announcement is queued on the
 * thread pool, where Speak builds the shared engine under a lock on first use and hands it the
 * text with the current volume; any exception there is swallowed. Prepare posts a null text, which
 * only builds the engine.
 */
using System;
using System.Globalization;
using System.Speech.Synthesis;
using System.Threading;

namespace GarnoVik.Core
{
    /// <summary>
    /// 语音播报：叫号大屏报取餐号、结账报收款。用系统语音引擎（System.Speech）异步朗读，
    /// 在后台线程上进行，不阻塞界面、不向调用方抛错；关掉后一声不出。
    /// </summary>
    public static class Voice
    {
        private static readonly object Gate = new object();
        private static SpeechSynthesizer _tts;
        private static int _volume = 100;

        /// <summary>播报开关（叫号屏勾选框、ui.json 的 VoiceAnnounce）。</summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>音量 0–100。</summary>
        public static int Volume
        {
            get { return _volume; }
            // Clamps to 0–100, so 150 becomes 100 and -5 becomes 0; Speak reads it when speaking,
            // not when posting.
            set { _volume = Math.Max(0, Math.Min(100, value)); }
        }

        /// <summary>提前在后台建好语音引擎，免得第一次播报卡顿。</summary>
        public static void Prepare() { Post(null); }

        /// <summary>叫号：请 N 号取餐。</summary>
        public static void AnnounceCall(string no)
        {
            // Null or empty numbers say nothing; "12" gives 请12号取餐.
            if (Enabled && !string.IsNullOrEmpty(no)) Post("请" + no + "号取餐");
        }

        /// <summary>收款：如「微信收款 32.5 元」。</summary>
        public static void AnnouncePay(double amount, string method)
        {
            // "0.##" with the invariant culture drops trailing zeros and always uses a dot: 32.50
            // reads 32.5, 32 reads 32, 32.456 reads 32.46; a null method leaves only 收款 and the
            // amount.
            if (Enabled) Post((method ?? "") + "收款" + amount.ToString("0.##", CultureInfo.InvariantCulture) + "元");
        }

        private static void Post(string text)
        {
            // Thread-pool items carry no ordering guarantee, so two posts made close together may
            // reach Speak in either order.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Speak(text); }
                catch (Exception) { }   // 没有语音引擎也不影响收银
            });
        }

        private static void Speak(string text)
        {
            lock (Gate)
            {
                // Built once under Gate and reused afterwards, so concurrent first posts cannot
                // create two engines.
                if (_tts == null)
                {
                    _tts = new SpeechSynthesizer();
                    _tts.SetOutputToDefaultAudioDevice();
                }
                // A null text, from Prepare, stops once the engine exists.
                if (text == null) return;
                _tts.Volume = _volume;
                _tts.SpeakAsync(text);
            }
        }
    }
}
