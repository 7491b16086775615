using System;
using System.IO;
using Newtonsoft.Json;

namespace BraroRix.Services
{
    /// <summary>
    /// The user's settings, kept in one JSON file under the application data folder
    /// </summary>
    public class SettingsService
    {
        public static SettingsService Instance { get; } = new SettingsService();

        private readonly string _settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraroRix", "settings.json");
        private readonly Settings _settings;

        private class Settings
        {
            public string? RememberedEmail { get; set; }
            public bool CaptureProtectionEnabled { get; set; } = true;
            public string? SelectedDisplay { get; set; }
        }

        private SettingsService()
        {
            try
            {
                _settings = File.Exists(_settingsPath)
                    ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(_settingsPath)) ?? new Settings()
                    : new Settings();
            }
            catch (Exception)
            {
                _settings = new Settings();
            }
        }

        public string? GetRememberedEmail() => _settings.RememberedEmail;

        public void SetRememberedEmail(string? email)
        {
            _settings.RememberedEmail = email;
            Save();
        }

        public bool IsCaptureProtectionEnabled() => _settings.CaptureProtectionEnabled;

        public void SetCaptureProtectionEnabled(bool enabled)
        {
            _settings.CaptureProtectionEnabled = enabled;
            Save();
        }

        /// <summary>
        /// The device name of the display chosen on DisplaySelectionPage
        /// </summary>
        public string? GetSelectedDisplay() => _settings.SelectedDisplay;

        public void SetSelectedDisplay(string? deviceName)
        {
            _settings.SelectedDisplay = deviceName;
            Save();
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            File.WriteAllText(_settingsPath, JsonConvert.SerializeObject(_settings, Formatting.Indented));
        }
    }
}
