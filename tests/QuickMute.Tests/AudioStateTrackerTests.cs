using System;
using System.IO;
using System.Linq;
using QuickMute.Core.Audio;
using Xunit;

namespace QuickMute.Tests
{
    public class AudioStateTrackerTests : IDisposable
    {
        private readonly MixerFixture _mixer = new();

        public void Dispose() => _mixer.Dispose();

        [Fact]
        public void ThreeClicksDuckThenMuteThenRestore()
        {
            var app = _mixer.StartChild();
            _mixer.SetSessions((app, 0.8f, false));
            var tracker = _mixer.NewTracker();

            var first = tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 3);
            Assert.Equal("Reduced to 40%", first.StatusMessage);
            Assert.Equal((0.4f, false), _mixer.Session(app));

            var second = tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 3);
            Assert.Equal("Muted", second.StatusMessage);
            Assert.Equal((0.4f, true), _mixer.Session(app));

            var third = tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 3);
            Assert.Equal("Restored to 80%", third.StatusMessage);
            Assert.Equal((0.8f, false), _mixer.Session(app));
        }

        [Fact]
        public void TwoStagesMuteThenRestore()
        {
            var app = _mixer.StartChild();
            _mixer.SetSessions((app, 0.6f, false));
            var tracker = _mixer.NewTracker();

            Assert.Equal(AudioCycleState.Muted, tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 2).State);
            Assert.Equal((0.6f, true), _mixer.Session(app));

            Assert.Equal("Restored to 60%", tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 2).StatusMessage);
            Assert.Equal((0.6f, false), _mixer.Session(app));
        }

        [Fact]
        public void ProtectedTargetsAreReportedAndLeftAlone()
        {
            var app = _mixer.StartChild();
            _mixer.SetSessions((app, 0.8f, false));
            var tracker = _mixer.NewTracker();

            var excluded = MixerFixture.Target(app);
            excluded.ProtectionReason = ProtectionReason.UserExclusion;
            Assert.Equal("Excluded in Settings", tracker.AdvanceCycle(excluded).StatusMessage);

            var system = MixerFixture.Target(app);
            system.IsProtected = true;
            var result = tracker.AdvanceCycle(system);
            Assert.Equal("Protected by System", result.StatusMessage);
            Assert.Equal(ProtectionReason.SystemSecurity, result.ProtectionReason);

            Assert.Equal((0.8f, false), _mixer.Session(app));
        }

        [Fact]
        public void OutsideUnmuteIsAdoptedAsTheNewBaseline()
        {
            var app = _mixer.StartChild();
            _mixer.SetSessions((app, 0.8f, false));
            var tracker = _mixer.NewTracker();
            tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 2);

            _mixer.SetSessions((app, 0.6f, false));
            tracker.CheckTimeoutsNow();

            Assert.Contains(_mixer.Events, e => e.StatusMessage == "Unmuted in Mixer");
            Assert.False(tracker.IsProcessMuted(app.ProcessName));
            Assert.Equal("Reduced to 30%", tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 3).StatusMessage);

            // An outside mute is kept by the next ticks and reported as muted.
            _mixer.SetSessions((app, 0.3f, true));
            tracker.CheckTimeoutsNow();
            tracker.CheckTimeoutsNow();
            Assert.Equal((0.3f, true), _mixer.Session(app));
            Assert.True(tracker.IsProcessMuted(app.ProcessName));
        }

        [Fact]
        public void OutsideSliderMoveWhileDuckedEndsTheCycle()
        {
            var app = _mixer.StartChild();
            _mixer.SetSessions((app, 0.8f, false));
            var tracker = _mixer.NewTracker();
            tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 3);

            _mixer.SetSessions((app, 0.7f, false));
            tracker.CheckTimeoutsNow();

            Assert.Contains(_mixer.Events, e => e.StatusMessage == "Volume Adjusted in Mixer");
            Assert.Equal("Reduced to 35%", tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 3).StatusMessage);
        }

        [Fact]
        public void TimeoutRestoresOnlyAfterTheSetMinutes()
        {
            var app = _mixer.StartChild();
            _mixer.SetSessions((app, 0.8f, false));
            var tracker = _mixer.NewTracker();
            tracker.SetTimeoutMinutes(5);
            tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 2);

            tracker.SetProcessLastModifiedForTesting(app.ProcessName, DateTime.UtcNow.AddMinutes(-4));
            tracker.CheckTimeoutsNow();
            Assert.Equal((0.8f, true), _mixer.Session(app));

            tracker.SetProcessLastModifiedForTesting(app.ProcessName, DateTime.UtcNow.AddMinutes(-5));
            tracker.CheckTimeoutsNow();
            Assert.Equal((0.8f, false), _mixer.Session(app));
        }

        [Fact]
        public void ExitedProcessIsRememberedOnDiskAndRestoredWhenItComesBack()
        {
            var app = _mixer.StartChild();
            _mixer.SetSessions((app, 0.8f, false));
            var tracker = _mixer.NewTracker();
            tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 3);

            app.Kill();
            app.WaitForExit();
            tracker.CheckTimeoutsNow();
            Assert.Equal(0.8f, new AudioStateStorage(_mixer.StatePath).UnrestoredProcesses["sleep"]);

            var again = _mixer.StartChild();
            _mixer.SetSessions((again, 0.4f, true));
            tracker.CheckTimeoutsNow();

            Assert.Equal((0.8f, false), _mixer.Session(again));
            Assert.Empty(new AudioStateStorage(_mixer.StatePath).UnrestoredProcesses);
        }

        [Fact]
        public void ResetAllRestoresEverySessionAndClearsStorage()
        {
            var app = _mixer.StartChild();
            var other = _mixer.StartChild("tail", "-f /dev/null");
            _mixer.SetSessions((app, 0.8f, false), (other, 0.5f, true));
            var tracker = _mixer.NewTracker();
            tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 3);

            tracker.ResetAll();

            Assert.Equal((0.8f, false), _mixer.Session(app));
            Assert.Equal((0.5f, false), _mixer.Session(other));
            Assert.Contains(_mixer.Events, e => e.StatusMessage == "All volumes restored");
            Assert.Empty(new AudioStateStorage(_mixer.StatePath).BaselineVolumes);
        }

        [Fact]
        public void IsProcessMutedAsksTheLiveMixerFirst()
        {
            var app = _mixer.StartChild();
            _mixer.SetSessions((app, 0.8f, true));
            var tracker = _mixer.NewTracker();
            Assert.True(tracker.IsProcessMuted("Sleep.exe"));

            _mixer.SetSessions((app, 0.8f, false));
            tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 2);
            _mixer.SetSessions((app, 0.8f, false));
            Assert.False(tracker.IsProcessMuted("sleep"));

            // Without a session the tracker's own Muted state answers.
            tracker.AdvanceCycle(MixerFixture.Target(app), 0.5f, 2);
            _mixer.SetSessions();
            Assert.True(tracker.IsProcessMuted("sleep"));
            Assert.False(tracker.IsProcessMuted("unknown"));
        }
    }

    public class AudioStateStorageTests : IDisposable
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), "quickmute-storage-" + Guid.NewGuid().ToString("N") + ".json");

        public void Dispose() => File.Delete(_path);

        [Fact]
        public void SaveAndLoadKeepOnlyAudibleLevelsUnderNormalizedNames()
        {
            var storage = new AudioStateStorage(_path);
            storage.UpdateBaseline("App.exe", 0.7f);
            storage.UpdateBaseline("quiet", 0.05f);
            storage.RecordUnrestored("Player.exe", 0.01f);
            storage.RemoveUnrestored("missing");

            var loaded = new AudioStateStorage(_path);
            Assert.Equal(0.7f, loaded.BaselineVolumes["APP"]);
            Assert.False(loaded.BaselineVolumes.ContainsKey("quiet"));
            Assert.Equal(1.0f, loaded.UnrestoredProcesses["player"]);

            File.WriteAllText(_path, "{\"BaselineVolumes\":{\"a\":0.5,\"b\":0.02},\"UnrestoredProcesses\":{}}");
            loaded.Load();
            Assert.Equal(new[] { "a" }, loaded.BaselineVolumes.Keys.ToArray());

            File.WriteAllText(_path, "{ not json");
            loaded.Load();
            Assert.Equal(0.5f, loaded.BaselineVolumes["a"]);

            loaded.Clear();
            Assert.Empty(new AudioStateStorage(_path).BaselineVolumes);
        }
    }
}
