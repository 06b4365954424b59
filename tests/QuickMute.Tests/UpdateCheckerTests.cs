/*
 * Tests UpdateChecker against a JSON feed written to a temporary file and passed as a file URI, so
 * no network is used. The tests pin the result for newer, equal, older, missing, unreadable and
 * malformed feeds.
 */
using System;
using System.IO;
using QuickMute.Core.Settings;
using QuickMute.Core.Updates;
using Xunit;

namespace QuickMute.Tests
{
    public class UpdateCheckerTests : IDisposable
    {
        private readonly string _feed = Path.Combine(Path.GetTempPath(), "quickmute-feed-" + Guid.NewGuid().ToString("N") + ".json");

        public void Dispose() => File.Delete(_feed);

        private (bool UpdateAvailable, string Message, string Url) CheckFeed(string json)
        {
            File.WriteAllText(_feed, json);
            return new UpdateChecker(new AppSettings { UpdateUrl = new Uri(_feed).AbsoluteUri }).Check();
        }

        [Fact]
        public void FeedVersionIsComparedWithTheProgramsOwn()
        {
            Assert.Equal((true, "Version 9.9.0 is available.", "http://localhost/get"), CheckFeed("{\"version\": \"9.9.0\", \"url\": \"http://localhost/get\"}"));
            // The equal case shows the program's own version is taken as 1.0.0, and a feed without
            // url gives an empty link.
            Assert.Equal((false, "You have the latest version (1.0.0).", ""), CheckFeed("{\"version\": \"1.0.0\"}"));
            Assert.False(CheckFeed("{\"version\": \"0.9\"}").UpdateAvailable);
        }

        [Fact]
        public void MissingUnreadableOrMalformedFeedsSayWhich()
        {
            Assert.StartsWith("No update feed is set", new UpdateChecker(new AppSettings()).Check().Message);
            // xUnit builds a new instance per test, so this feed path has not been written yet and
            // reading it fails.
            Assert.StartsWith("The update feed could not be read", new UpdateChecker(new AppSettings { UpdateUrl = new Uri(_feed).AbsoluteUri }).Check().Message);
            Assert.Equal("The update feed holds no valid version.", CheckFeed("{ not json").Message);
            Assert.Equal("The update feed holds no valid version.", CheckFeed("{\"version\": \"soon\"}").Message);
        }
    }
}
