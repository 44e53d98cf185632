using System;
using System.IO;
using Newtonsoft.Json;

namespace Ui.Settings
{
    public class AppSettings
    {
        /// <summary>Open the web interface when the Control Service reports it ready.</summary>
        public bool AutoOpenWeb { get; set; } = true;

        /// <summary>Open it in the launcher's own window rather than the default browser.</summary>
        public bool OpenWebInLauncher { get; set; }

        /// <summary>The Control Service's web address. Empty means nothing opens.</summary>
        public string WebUrl { get; set; } = "http://localhost:5000/";
    }

    /// <summary>
    /// Reads and writes settings.json beside the launcher.
    /// </summary>
    public static class SettingsService
    {
        private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "settings.json");

        public static AppSettings GetSettings()
        {
            if (!File.Exists(SettingsPath))
                return new AppSettings();

            return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(SettingsPath));
        }

        public static void SaveSettings(AppSettings settings)
        {
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}
