using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NAudio.CoreAudioApi;

namespace QuickMute.Core.Audio
{
    /// <summary>
    /// The tracker's view of the Windows volume mixer: the audio sessions of the default render
    /// endpoint, read anew on each call.
    /// </summary>
    public class AudioController
    {
        private readonly MMDeviceEnumerator _enumerator = new MMDeviceEnumerator();

        public (float CurrentVolume, bool IsMuted)? GetCurrentState(TargetProcessInfo target)
        {
            var sessions = GetSessions();
            var session = sessions.FirstOrDefault(s => s.ProcessId == target.ProcessId).Session
                ?? sessions.FirstOrDefault(s => SameName(s.ProcessName, target.ProcessName)).Session;
            return StateOf(session);
        }

        public (float CurrentVolume, bool IsMuted)? GetCurrentStateByProcessName(string processName)
        {
            return StateOf(GetSessions().FirstOrDefault(s => SameName(s.ProcessName, processName)).Session);
        }

        public void SetMute(TargetProcessInfo target, bool mute)
        {
            foreach (var s in GetSessions().Where(s => s.ProcessId == target.ProcessId))
                s.Session.SimpleAudioVolume.Mute = mute;
        }

        public void SetVolume(TargetProcessInfo target, float volume)
        {
            foreach (var s in GetSessions().Where(s => s.ProcessId == target.ProcessId))
                s.Session.SimpleAudioVolume.Volume = volume;
        }

        public void SetMuteByProcessName(string processName, bool mute)
        {
            foreach (var s in GetSessions().Where(s => SameName(s.ProcessName, processName)))
                s.Session.SimpleAudioVolume.Mute = mute;
        }

        public void SetVolumeByProcessName(string processName, float volume)
        {
            foreach (var s in GetSessions().Where(s => SameName(s.ProcessName, processName)))
                s.Session.SimpleAudioVolume.Volume = volume;
        }

        public float GetMasterVolume()
        {
            return DefaultDevice().AudioEndpointVolume.MasterVolumeLevelScalar;
        }

        public void UnmuteAllSessions()
        {
            foreach (var s in GetSessions())
                s.Session.SimpleAudioVolume.Mute = false;
        }

        private MMDevice DefaultDevice() => _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

        private List<(AudioSessionControl Session, uint ProcessId, string ProcessName)> GetSessions()
        {
            var manager = DefaultDevice().AudioSessionManager;
            manager.RefreshSessions();
            var sessions = manager.Sessions;
            var list = new List<(AudioSessionControl, uint, string)>();
            for (int i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                uint pid = session.GetProcessID;
                try
                {
                    using var process = Process.GetProcessById((int)pid);
                    list.Add((session, pid, process.ProcessName));
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
                {
                    // The session's process is gone.
                }
            }
            return list;
        }

        private static (float CurrentVolume, bool IsMuted)? StateOf(AudioSessionControl? session)
        {
            if (session == null) return null;
            return (session.SimpleAudioVolume.Volume, session.SimpleAudioVolume.Mute);
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(Path.GetFileNameWithoutExtension(a), Path.GetFileNameWithoutExtension(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}
