// Stand-in for the Windows audio sessions (WASAPI) that NAudio.CoreAudioApi wraps: they do not
// exist off Windows. Only the types and members that AudioController calls are here, under the
// package's names. The "volume mixer" is a JSON file, at the path in AUDIO_MIXER_FILE or else
// audio-mixer.json in the temp folder:
//   {"MasterVolume": 1.0, "Sessions": [{"ProcessId": 1234, "Volume": 1.0, "Mute": false}]}
// It is read whenever the sessions or the master volume are read and written on each Volume or
// Mute set, so a person can watch and edit it. No file means master volume 1.0 and no sessions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    public class MMDeviceEnumerator
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => new MMDevice();
    }

    public class MMDevice
    {
        public AudioSessionManager AudioSessionManager { get; } = new AudioSessionManager();
        public AudioEndpointVolume AudioEndpointVolume { get; } = new AudioEndpointVolume();
    }

    public class AudioEndpointVolume
    {
        public float MasterVolumeLevelScalar => MixerFile.Read().MasterVolume;
    }

    public class AudioSessionManager
    {
        private SessionCollection? _sessions;

        public SessionCollection Sessions => _sessions ??= new SessionCollection();

        public void RefreshSessions() => _sessions = new SessionCollection();
    }

    public class SessionCollection
    {
        private readonly List<MixerFile.Session> _sessions = MixerFile.Read().Sessions;

        public int Count => _sessions.Count;

        public AudioSessionControl this[int index] => new AudioSessionControl(index, _sessions[index]);
    }

    public class AudioSessionControl
    {
        internal AudioSessionControl(int index, MixerFile.Session session)
        {
            GetProcessID = session.ProcessId;
            SimpleAudioVolume = new SimpleAudioVolume(index, session);
        }

        public uint GetProcessID { get; }
        public SimpleAudioVolume SimpleAudioVolume { get; }
    }

    public class SimpleAudioVolume
    {
        private readonly int _index;
        private readonly MixerFile.Session _session;

        internal SimpleAudioVolume(int index, MixerFile.Session session)
        {
            _index = index;
            _session = session;
        }

        public float Volume
        {
            get => _session.Volume;
            set { _session.Volume = value; MixerFile.Update(_index, _session.ProcessId, s => s.Volume = value); }
        }

        public bool Mute
        {
            get => _session.Mute;
            set { _session.Mute = value; MixerFile.Update(_index, _session.ProcessId, s => s.Mute = value); }
        }
    }

    internal class MixerFile
    {
        private static readonly object _lock = new object();

        public float MasterVolume { get; set; } = 1.0f;
        public List<Session> Sessions { get; set; } = new List<Session>();

        public class Session
        {
            public uint ProcessId { get; set; }
            public float Volume { get; set; } = 1.0f;
            public bool Mute { get; set; }
        }

        private static string FilePath =>
            Environment.GetEnvironmentVariable("AUDIO_MIXER_FILE") is string path && path.Length > 0
                ? path
                : Path.Combine(Path.GetTempPath(), "audio-mixer.json");

        public static MixerFile Read()
        {
            lock (_lock)
            {
                string path = FilePath;
                if (!File.Exists(path)) return new MixerFile();
                return JsonSerializer.Deserialize<MixerFile>(File.ReadAllText(path)) ?? new MixerFile();
            }
        }

        /// <summary>
        /// Changes the session at that index in the file as it is now, if it still belongs to the
        /// same process, and writes the file through a temporary one so no reader sees half of it.
        /// </summary>
        public static void Update(int index, uint processId, Action<Session> change)
        {
            lock (_lock)
            {
                var mixer = Read();
                if (index >= mixer.Sessions.Count || mixer.Sessions[index].ProcessId != processId) return;
                change(mixer.Sessions[index]);
                string path = FilePath;
                string tmpPath = path + ".tmp";
                File.WriteAllText(tmpPath, JsonSerializer.Serialize(mixer, new JsonSerializerOptions { WriteIndented = true }));
                // A session was read from the file, so it exists.
                File.Replace(tmpPath, path, null);
            }
        }
    }
}
