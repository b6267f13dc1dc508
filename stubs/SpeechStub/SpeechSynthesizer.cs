// Stand-in for the speech engine (System.Speech's SpeechSynthesizer), which these machines lack.
// It speaks nothing: each text that would be spoken is appended, one line each with its volume,
// to the file named by GARNOVIK_SPEECH_LOG, or speech.log beside the program.
using System;
using System.IO;

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer : IDisposable
    {
        public int Volume { get; set; } = 100;

        public void SetOutputToDefaultAudioDevice() { }

        public Prompt SpeakAsync(string textToSpeak)
        {
            string log = Environment.GetEnvironmentVariable("GARNOVIK_SPEECH_LOG");
            if (string.IsNullOrEmpty(log)) log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "speech.log");
            File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss") + " [" + Volume + "] " + textToSpeak + Environment.NewLine);
            return new Prompt();
        }

        public void Dispose() { }
    }

    /// <summary>What SpeakAsync hands back; the stand-in keeps nothing in it.</summary>
    public class Prompt
    {
    }
}
