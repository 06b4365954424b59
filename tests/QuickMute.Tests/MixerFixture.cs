/*
 * Gives each test a private temporary folder and points the AUDIO_MIXER_FILE environment variable
 * at a mixer.json inside it. It also starts child processes whose ids stand as audio sessions.
 * Tests write volumes and mute flags with SetSessions, read them back with Session, and collect
 * tracker state changes in Events. Dispose undoes it all in order: trackers, children, then the
 * variable and the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using QuickMute.Core.Audio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickMute.Tests
{
    /// <summary>
    /// A test's own mixer file (through AUDIO_MIXER_FILE), storage path and child processes that
    /// own its sessions.
    /// </summary>
    public sealed class MixerFixture : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "quickmute-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _children = new();
        private readonly List<AudioStateTracker> _trackers = new();

        public string MixerPath => Path.Combine(Folder, "mixer.json");
        public string StatePath => Path.Combine(Folder, "audio_state.json");
        public ConcurrentQueue<AudioCycleResult> Events { get; } = new();

        public MixerFixture()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("AUDIO_MIXER_FILE", MixerPath);
        }

        public Process StartChild(string fileName = "sleep", string arguments = "600")
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false })!;
            _children.Add(process);
            // Until the child has started its program, it still carries the test runner's name.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // Only the last path segment is compared, so a child started from a full path such as
            // Folder/lsass is awaited as "lsass"; after five seconds the process is returned
            // whether or not it matched.
            while (Process.GetProcessById(process.Id).ProcessName != Path.GetFileName(fileName) && DateTime.UtcNow < deadline)
                Thread.Sleep(10);
            return process;
        }

        public static TargetProcessInfo Target(Process process) =>
            new() { ProcessId = (uint)process.Id, ProcessName = process.ProcessName };

        public void SetSessions(params (Process Process, float Volume, bool Mute)[] sessions)
        {
            var mixer = new
            {
                MasterVolume = 1.0f,
                Sessions = sessions.Select(s => new { ProcessId = (uint)s.Process.Id, s.Volume, s.Mute }).ToArray()
            };
            // The JSON goes to a side file first and is then swapped in whole, so a reader never
            // sees a half-written mixer; File.Replace needs an existing target, hence Move on the
            // first write.
            File.WriteAllText(MixerPath + ".new", JsonSerializer.Serialize(mixer));
            if (File.Exists(MixerPath)) File.Replace(MixerPath + ".new", MixerPath, null);
            else File.Move(MixerPath + ".new", MixerPath);
        }

        public (float Volume, bool Mute) Session(Process process)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(MixerPath));
            var session = doc.RootElement.GetProperty("Sessions").EnumerateArray()
                .First(s => s.GetProperty("ProcessId").GetUInt32() == (uint)process.Id);
            // Rounding to three places lets a computed value such as 0.30000001 compare equal to
            // 0.3.
            return ((float)Math.Round(session.GetProperty("Volume").GetSingle(), 3), session.GetProperty("Mute").GetBoolean());
        }

        public AudioStateTracker NewTracker()
        {
            var tracker = new AudioStateTracker(new AudioController(), new AudioStateStorage(StatePath));
            tracker.OnAudioStateChanged += Events.Enqueue;
            _trackers.Add(tracker);
            return tracker;
        }

        public void Dispose()
        {
            // Trackers are disposed while their state file and the mixer variable still exist; the
            // variable is cleared afterwards so a later test cannot reach this deleted folder.
            foreach (var tracker in _trackers) tracker.Dispose();
            foreach (var child in _children)
            {
                if (!child.HasExited) child.Kill();
                child.WaitForExit();
            }
            Environment.SetEnvironmentVariable("AUDIO_MIXER_FILE", null);
            Directory.Delete(Folder, true);
        }
    }
}
