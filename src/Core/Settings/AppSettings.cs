using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace QuickMute.Core.Settings
{
    /// <summary>
    /// The user's settings, kept in settings.json beside audio_state.json.
    /// </summary>
    public class AppSettings
    {
        private string _filePath = string.Empty;

        public int DuckPercent { get; set; } = 50;
        public int MuteStages { get; set; } = 3;
        /// <summary>
        /// 0 means never.
        /// </summary>
        public int TimeoutMinutes { get; set; } = 0;
        public List<string> ExcludedProcesses { get; set; } = new();
        /// <summary>
        /// The release feed's address; empty until one is set.
        /// </summary>
        public string UpdateUrl { get; set; } = string.Empty;

        /// <summary>
        /// Reads the settings; a missing or unreadable file gives the defaults.
        /// </summary>
        public static AppSettings Load(string? customPath = null)
        {
            string path = !string.IsNullOrWhiteSpace(customPath)
                ? customPath!
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuickMute", "settings.json");
            AppSettings settings;
            try
            {
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
            }
            catch (Exception)
            {
                settings = new AppSettings();
            }
            settings._filePath = path;
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
