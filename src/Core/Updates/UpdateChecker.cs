using System;
using System.Net;
using System.Text;
using System.Text.Json;
using QuickMute.Core.Settings;

namespace QuickMute.Core.Updates
{
    /// <summary>
    /// Reads the release feed at AppSettings.UpdateUrl, JSON such as {"version": "1.2.0", "url": "..."},
    /// and compares its version with the program's own.
    /// </summary>
    public class UpdateChecker
    {
        private readonly AppSettings _settings;

        public UpdateChecker(AppSettings settings)
        {
            _settings = settings;
        }

        public (bool UpdateAvailable, string Message, string Url) Check()
        {
            if (string.IsNullOrWhiteSpace(_settings.UpdateUrl))
                return (false, "No update feed is set (UpdateUrl in settings.json).", string.Empty);

            string feed;
            try
            {
                using var client = new WebClient { Encoding = Encoding.UTF8 };
                feed = client.DownloadString(_settings.UpdateUrl);
            }
            catch (Exception e) when (e is WebException || e is NotSupportedException || e is UriFormatException)
            {
                return (false, "The update feed could not be read: " + e.Message, string.Empty);
            }

            string? version = null;
            string url = string.Empty;
            try
            {
                using var doc = JsonDocument.Parse(feed);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String)
                        version = v.GetString();
                    if (doc.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                        url = u.GetString() ?? string.Empty;
                }
            }
            catch (JsonException)
            {
            }
            if (!Version.TryParse(version, out var latest))
                return (false, "The update feed holds no valid version.", string.Empty);

            var current = typeof(UpdateChecker).Assembly.GetName().Version;
            if (Normalize(latest) > Normalize(current))
                return (true, $"Version {version} is available.", url);
            return (false, $"You have the latest version ({current.ToString(3)}).", string.Empty);
        }

        private static Version Normalize(Version v) => new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
