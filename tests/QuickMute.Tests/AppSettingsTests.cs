using System;
using System.IO;
using QuickMute.Core.Settings;
using Xunit;

namespace QuickMute.Tests
{
    public class AppSettingsTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), "quickmute-settings-" + Guid.NewGuid().ToString("N"), "settings.json");

        public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path)!, true);

        [Fact]
        public void SavedSettingsLoadAgain()
        {
            var settings = AppSettings.Load(_path);
            settings.DuckPercent = 30;
            settings.MuteStages = 2;
            settings.TimeoutMinutes = 15;
            settings.ExcludedProcesses.Add("xterm");
            settings.Save();

            var loaded = AppSettings.Load(_path);
            Assert.Equal((30, 2, 15), (loaded.DuckPercent, loaded.MuteStages, loaded.TimeoutMinutes));
            Assert.Equal(new[] { "xterm" }, loaded.ExcludedProcesses);
        }

        [Fact]
        public void MissingOrBrokenFileGivesTheDefaults()
        {
            var missing = AppSettings.Load(_path);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, "{ broken");
            var broken = AppSettings.Load(_path);

            foreach (var settings in new[] { missing, broken })
            {
                Assert.Equal((50, 3, 0), (settings.DuckPercent, settings.MuteStages, settings.TimeoutMinutes));
                Assert.Empty(settings.ExcludedProcesses);
            }
        }
    }
}
