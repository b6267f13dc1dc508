/*
 * Keeps per-machine UI preferences in ui.json under the data directory, outside the database. Load
 * fills the properties from the file and resets them when the file is missing or unreadable. The
 * setters normalise values: Theme accepts only dark or light, and the nullable booleans keep null
 * as "not chosen". Save writes only the fields that are set, replacing the whole file.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.App
{
    /// <summary>
    /// 界面偏好（本机级）。落在 dataDir/ui.json，不进数据库。
    /// </summary>
    public sealed class UiPrefs
    {
        public const string IndustryFood = "food";
        public const string IndustryRetail = "retail";
        public const string ThemeDark = "dark";
        public const string ThemeLight = "light";

        readonly string _file;
        string _industry;
        string _theme;
        /// <summary>
        /// null means the user never chose, and Save then omits the key so the UI keeps its
        /// default.
        /// </summary>
        bool? _voiceAnnounce;
        bool? _navHidden;

        public UiPrefs(string dataDir)
        {
            if (string.IsNullOrWhiteSpace(dataDir)) throw new ArgumentException("dataDir 不能为空", "dataDir");
            _file = Path.Combine(Path.GetFullPath(dataDir), "ui.json");
        }

        /// <summary>行业：恒为食物模式。</summary>
        public string Industry
        {
            // The getter is fixed at food, and the setter stores food whatever it is given, null
            // included, so after Load or any assignment Save writes industry as food.
            get { return IndustryFood; }
            set { _industry = IndustryFood; }
        }

        /// <summary>只认 dark/light（不区分大小写），其余为 null。</summary>
        public string Theme
        {
            get { return _theme; }
            set
            {
                // Matching ignores case, e.g. "DARK" becomes "dark", while "blue" or null becomes
                // null.
                _theme = ThemeDark.Equals(value, StringComparison.OrdinalIgnoreCase) ? ThemeDark
                         : ThemeLight.Equals(value, StringComparison.OrdinalIgnoreCase) ? ThemeLight
                         : null;
            }
        }

        /// <summary>null = 未设置；true/false = 用户显式选择。</summary>
        public bool? VoiceAnnounce
        {
            get { return _voiceAnnounce; }
            set { _voiceAnnounce = value; }
        }

        /// <summary>null = 未设置（默认显示底部导航条）；true/false = 用户显式选择。</summary>
        public bool? NavHidden
        {
            get { return _navHidden; }
            set { _navHidden = value; }
        }

        /// <summary>读 ui.json；文件不存在或读坏时回到缺省值。</summary>
        public void Load()
        {
            try
            {
                // No file is the first-run case: industry and both booleans go back to their
                // defaults.
                if (!System.IO.File.Exists(_file)) { Industry = null; VoiceAnnounce = null; NavHidden = null; return; }
                // Malformed JSON or a value of the wrong type, such as a string where a bool is
                // expected, throws into the catch, which resets all four fields.
                JObject o = JObject.Parse(System.IO.File.ReadAllText(_file, Encoding.UTF8));
                Industry = (string)o["industry"];
                Theme = (string)o["theme"];
                // A missing key yields a null token, which converts to a null bool? rather than
                // false.
                VoiceAnnounce = (bool?)o["voice_announce"];
                NavHidden = (bool?)o["nav_hidden"];
            }
            catch (Exception) { Industry = null; Theme = null; VoiceAnnounce = null; NavHidden = null; }
        }

        public void Save()
        {
            var o = new JObject();
            if (_industry != null) o["industry"] = _industry;
            if (_theme != null) o["theme"] = _theme;
            if (_voiceAnnounce.HasValue) o["voice_announce"] = _voiceAnnounce.Value;
            if (_navHidden.HasValue) o["nav_hidden"] = _navHidden.Value;
            string dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The whole file is rewritten as UTF-8 without a byte-order mark.
            System.IO.File.WriteAllText(_file, o.ToString(), Utf8NoBom);
        }

        static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    }
}
