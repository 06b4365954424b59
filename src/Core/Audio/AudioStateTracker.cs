using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Diagnostics;
using System.IO;

namespace QuickMute.Core.Audio
{
    /// <summary>
    /// Thread-safe manager for process volume cycle states, per-process baseline persistence,
    /// real-time mixer conflict resolution, and active process exit cleanups.
    /// </summary>
    public class AudioStateTracker : IDisposable
    {
        private readonly AudioController _controller;
        private readonly AudioStateStorage _storage;
        /// <summary>
        /// Keys are file names without extension, compared case-insensitively, so "Foo.exe" and
        /// "foo" share one state entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, ProcessAudioState> _trackedProcesses = new ConcurrentDictionary<string, ProcessAudioState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds only baselines above 5%. A muted level stored here would be restored as silence.
        /// </summary>
        private readonly ConcurrentDictionary<string, float> _baselineVolumeCache = new ConcurrentDictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Timer _cleanupTimer;
        /// <summary>
        /// 0 means no timeout. SetTimeoutMinutes clamps negative input to 0.
        /// </summary>
        private int _timeoutMinutes = 0;

        /// <summary>
        /// Event raised whenever audio state changes successfully.
        /// </summary>
        public event Action<AudioCycleResult> OnAudioStateChanged;

        /// <summary>
        /// Persistent storage manager for baseline historical states and registry safety crashes.
        /// </summary>
        public AudioStateStorage Storage => _storage;

        /// <summary>
        /// Constructs an AudioStateTracker with default or injected storage.
        /// </summary>
        public AudioStateTracker(AudioController controller, AudioStateStorage storage = null)
        {
            _controller = controller;
            _storage = storage ?? new AudioStateStorage();

            // Pre-warm baseline cache from loaded persistent baseline records
            foreach (var kvp in _storage.BaselineVolumes)
            {
                // Only cache valid baselines (never cache muted/silent 0% values)
                if (kvp.Value > 0.05f)
                {
                    // Loaded baselines at or below 0.05 are dropped here. A 0% saved level never
                    // becomes a restore target.
                    _baselineVolumeCache[kvp.Key] = kvp.Value;
                }
            }

            // Setup session memory cleanup background checker (monitors timeouts & process termination)
            _cleanupTimer = new Timer(1000);
            // The handler runs on a thread-pool thread, so every member it touches must tolerate
            // concurrent calls from the UI thread.
            _cleanupTimer.Elapsed += HandlePeriodicCleanup;
            _cleanupTimer.AutoReset = true;
            // The timer starts at 1000 ms. It drops to 250 ms while anything is muted or ducked,
            // and CheckTimeoutsNow or ResetAll raise it again.
            _cleanupTimer.Start();
            
            // Immediate timeout check on startup
            try { CheckTimeoutsNow(); } catch { }
        }

        /// <summary>
        /// Sets the configurable memory timeout threshold in minutes (0 = infinite).
        /// </summary>
        public void SetTimeoutMinutes(int minutes)
        {
            _timeoutMinutes = Math.Max(0, minutes);
        }

        /// <summary>
        /// Gets whether the process is currently muted or ducked in our tracked cycle.
        /// </summary>
        public bool IsProcessMuted(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName)) return false;
            // Normalizing the name keeps lookups matching the keys written by AdvanceCycle.
            string key = Path.GetFileNameWithoutExtension(processName);
            
            // If there is a pending unrestored snapshot on disk for a process not tracked in this
            // run, evaluate its state first. If the process is active in the live mixer, instantly
            // clear the snapshot and return false (unmuted). A tracked process's snapshot is the
            // record of its current mute.
            if (!_trackedProcesses.ContainsKey(key) && _storage.UnrestoredProcesses.TryGetValue(key, out float rawBaseline))
            {
                // A pending snapshot is only acted on once the process has a live mixer session.
                // Without one there is nothing to restore yet.
                var liveSnap = _controller.GetCurrentStateByProcessName(key);
                if (liveSnap.HasValue)
                {
                    // Process restarted or exists. Clear pending snapshot and return live unmuted state.
                    float recoveredBaseline = (rawBaseline > 0.05f) ? rawBaseline : _controller.GetMasterVolume();
                    _controller.SetMuteByProcessName(key, false);
                    _controller.SetVolumeByProcessName(key, recoveredBaseline);
                    _storage.RemoveUnrestored(key);
                    _trackedProcesses.TryRemove(key, out _);
                    return false;
                }
            }
            
            // Query actual, live mixer session active state
            var currentLive = _controller.GetCurrentStateByProcessName(key);
            // The live mixer outranks tracker memory. A mixer unmute clears our Muted state even
            // when no click happened.
            if (currentLive.HasValue)
            {
                // If process session is active and NOT muted, it is live-unmuted!
                if (!currentLive.Value.IsMuted)
                {
                    // Sync and clear any historical Muted state in tracker
                    if (_trackedProcesses.TryGetValue(key, out var st))
                    {
                        if (st.CurrentState == AudioCycleState.Muted)
                        {
                            // Within 0.04 of our ducked level counts as our own duck still
                            // applied, so the saved baseline goes back. Example: ducked 0.40, live
                            // 0.42 gives wasOurDuck true.
                            bool wasOurDuck = st.LastDuckedVolume > 0f && Math.Abs(currentLive.Value.CurrentVolume - st.LastDuckedVolume) < 0.04f;
                            float restoredBaseline = st.BaselineVolume;
                            if (wasOurDuck)
                            {
                                // Volume is only written back for our own duck. An external level
                                // is adopted instead of overwritten.
                                _controller.SetVolumeByProcessName(key, restoredBaseline);
                            }
                            else
                            {
                                // External change (if target unmuted but level is non-zero)
                                restoredBaseline = currentLive.Value.CurrentVolume > 0.05f ? currentLive.Value.CurrentVolume : st.BaselineVolume;
                            }
                            st.CurrentState = AudioCycleState.Normal;
                            st.BaselineVolume = restoredBaseline;
                            st.LastDuckedVolume = -1f;
                            _baselineVolumeCache[key] = restoredBaseline;
                            _storage.UpdateBaseline(key, restoredBaseline);
                            _storage.RemoveUnrestored(key);
                            _trackedProcesses.TryRemove(key, out _);
                        }
                    }
                    // A live session that is not muted returns false even if the tracker
                    // disagrees. The muted tracker state was already cleared above.
                    return false;
                }
                else
                {
                    // Session activity is muted
                    return true;
                }
            }
            
            // If session is not found in Windows mixer (e.g. exited)
            // Fallback to our tracker memory if it exists and is muted
            if (_trackedProcesses.TryGetValue(key, out var state) && state.CurrentState == AudioCycleState.Muted)
            {
                // Tracker memory is used only when the process has no mixer session, for example
                // after it exited.
                return true;
            }

            // Synonymous fallback for renderer process helpers mapping (steamwebhelper <-> steam)
            if (string.Equals(key, "steamwebhelper", StringComparison.OrdinalIgnoreCase))
            {
                // A mute applied to "steam" also reports "steamwebhelper" as muted, and the
                // reverse below.
                if (_trackedProcesses.TryGetValue("steam", out var steamSt) && steamSt.CurrentState == AudioCycleState.Muted)
                {
                    return true;
                }
            }

            if (string.Equals(key, "steam", StringComparison.OrdinalIgnoreCase))
            {
                if (_trackedProcesses.TryGetValue("steamwebhelper", out var swSt) && swSt.CurrentState == AudioCycleState.Muted)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Synchronizes tracked process state with live system mixer values 
        /// (instantly resolves overlapping Mixer/Right-click Unmute vs Left-click Tray conflicts).
        /// </summary>
        public void SyncWithLiveMixerState(string procKey, ProcessAudioState state, (float CurrentVolume, bool IsMuted)? live)
        {
            // Without a live session nothing is reconciled. The tracked state stays as it is until
            // the next poll.
            if (!live.HasValue) return;

            float liveVol = live.Value.CurrentVolume;
            bool isMuted = live.Value.IsMuted;

            if (state.CurrentState == AudioCycleState.Muted)
            {
                if (!isMuted)
                {
                    // External change: The user unchecked Mute in Volume Mixer (Right-click unmute)
                    bool wasOurDuck = state.LastDuckedVolume >= 0f && Math.Abs(liveVol - state.LastDuckedVolume) < 0.03f;
                    // An external unmute at 0.05 or below keeps the old baseline, so a near-zero
                    // slider is never saved as the usual volume.
                    float restoredBaseline = wasOurDuck ? state.BaselineVolume : (liveVol > 0.05f ? liveVol : state.BaselineVolume);
                    
                    // Put the baseline back over our own ducked level
                    if (wasOurDuck)
                    {
                        _controller.SetVolumeByProcessName(procKey, restoredBaseline);
                    }

                    state.CurrentState = AudioCycleState.Normal;
                    state.BaselineVolume = restoredBaseline;
                    state.LastDuckedVolume = -1f;
                    _baselineVolumeCache[procKey] = restoredBaseline;
                    // Clears the crash snapshot, saves the baseline, then drops tracking. The next
                    // click starts a fresh cycle from Normal.
                    _storage.RemoveUnrestored(procKey);
                    _storage.UpdateBaseline(procKey, restoredBaseline);
                    _trackedProcesses.TryRemove(procKey, out _);
                    
                    OnAudioStateChanged?.Invoke(new AudioCycleResult {
                        State = AudioCycleState.Normal,
                        TargetVolume = restoredBaseline,
                        IsMuted = false,
                        ProcessName = state.ProcessName,
                        StatusMessage = "Unmuted in Mixer"
                    });
                }
            }
            else if (state.CurrentState == AudioCycleState.Ducked)
            {
                if (isMuted)
                {
                    // External change: The user checked Mute in Volume Mixer while we expected ducked state
                    state.CurrentState = AudioCycleState.Muted;
                    // LastModified is refreshed, so the timeout counts from this external mute.
                    state.LastModified = DateTime.UtcNow;
                    // Records the baseline on disk so a crash while muted can still be undone on
                    // the next start.
                    _storage.RecordUnrestored(procKey, state.BaselineVolume);
                }
                else
                {
                    // External change: The user manually moved Volume Mixer sliders
                    if (state.LastDuckedVolume >= 0f && Math.Abs(liveVol - state.LastDuckedVolume) > 0.03f)
                    {
                        // A slider moved more than 0.03 away from our ducked level ends the cycle
                        // and adopts that level as the new baseline.
                        float restoredBaseline = liveVol > 0.05f ? liveVol : state.BaselineVolume;
                        state.CurrentState = AudioCycleState.Normal;
                        state.BaselineVolume = restoredBaseline;
                        state.LastDuckedVolume = -1f;
                        _baselineVolumeCache[procKey] = restoredBaseline;
                        _storage.RemoveUnrestored(procKey);
                        _storage.UpdateBaseline(procKey, restoredBaseline);
                        _trackedProcesses.TryRemove(procKey, out _);
                        
                        OnAudioStateChanged?.Invoke(new AudioCycleResult {
                            State = AudioCycleState.Normal,
                            TargetVolume = restoredBaseline,
                            IsMuted = false,
                            ProcessName = state.ProcessName,
                            StatusMessage = "Volume Adjusted in Mixer"
                        });
                    }
                }
            }
            else if (state.CurrentState == AudioCycleState.Normal)
            {
                // External changes in Normal state (user dragged mixer sliders or toggled Mute)
                if (isMuted)
                {
                    // The user checked Mute in Volume Mixer while idle in Normal state
                    // Externally muted -> force Muted state!
                    state.CurrentState = AudioCycleState.Muted;
                    state.LastModified = DateTime.UtcNow;
                    _storage.RecordUnrestored(procKey, state.BaselineVolume);
                }
                else
                {
                    // External slider drag adjusted baseline (if volume > 5%)
                    if (Math.Abs(liveVol - state.BaselineVolume) > 0.03f && liveVol > 0.05f)
                    {
                        // Only moves over 0.03 and above 0.05 update the baseline. Small jitter
                        // and near-silent levels are ignored.
                        state.BaselineVolume = liveVol;
                        _baselineVolumeCache[procKey] = liveVol;
                        _storage.UpdateBaseline(procKey, liveVol);
                    }
                }
            }
        }

        /// <summary>
        /// Executes one click/cycle on a specific process.
        /// </summary>
        public AudioCycleResult AdvanceCycle(TargetProcessInfo target, float duckPercent = 0.50f, int muteStages = 3)
        {
            // 1. Safety: Respect protected system/security processes
            if (target.IsProtected)
            {
                // A protected target with no stated reason is reported as SystemSecurity.
                var reason = target.ProtectionReason != ProtectionReason.None ? target.ProtectionReason : ProtectionReason.SystemSecurity;
                string msg = "Protected by System";
                if (string.Equals(Path.GetFileNameWithoutExtension(target.ProcessName), "quickmute", StringComparison.OrdinalIgnoreCase))
                {
                    msg = "QuickMute - Self-Mute Disabled";
                }
                else if (reason == ProtectionReason.UserExclusion)
                {
                    msg = "Excluded in Settings";
                }

                // Protected targets get a result and an event but no volume change or tracking.
                var protectedResult = new AudioCycleResult
                {
                    State = AudioCycleState.Normal,
                    ProcessName = target.ProcessName,
                    ProtectionReason = reason,
                    WindowHandle = target.WindowHandle,
                    StatusMessage = msg
                };
                OnAudioStateChanged?.Invoke(protectedResult);
                return protectedResult;
            }

            // The key is the file name without extension, matching IsProcessMuted and the storage
            // keys.
            string key = Path.GetFileNameWithoutExtension(target.ProcessName);

            // Find or create cycle state for this process key (resolving aliases to catch restarted children!)
            var state = _trackedProcesses.GetOrAdd(key, (procKey) =>
            {
                // The factory can run more than once under contention. It calls the mixer and may
                // consume a snapshot each time, but only one result is kept.
                var curr = _controller.GetCurrentState(target);
                float baselineVol = curr.HasValue ? curr.Value.CurrentVolume : 1.0f;
                
                if (_storage.UnrestoredProcesses.TryGetValue(key, out float rawUnrestored))
                {
                    // A pending crash snapshot wins over the live level, since the live level may
                    // still be our lowered one. Values of 0.15 or below become 1.0.
                    baselineVol = (rawUnrestored > 0.15f) ? rawUnrestored : 1.0f;
                    _storage.RemoveUnrestored(key); // consume pending
                }
                else if (_baselineVolumeCache.TryGetValue(key, out float cachedBaseline))
                {
                    // SELF-HEALING GUARD: Reject historically saved 0% muted volumes
                    if (cachedBaseline > 0.05f)
                    {
                        // If the live volume is clearly below the cached baseline (>10% diff),
                        // it indicates a stuck lowered state, so the cached baseline wins.
                        if (curr.HasValue && curr.Value.CurrentVolume < (cachedBaseline * 0.9f))
                        {
                            // Example: cached baseline 0.80, live 0.50. Since 0.50 < 0.72, the
                            // cached 0.80 is used.
                            baselineVol = cachedBaseline;
                        }
                    }
                }
                
                if (baselineVol <= 0.05f)
                {
                    // A baseline still at 0.05 or below after all sources falls back to the master
                    // volume.
                    baselineVol = _controller.GetMasterVolume();
                }
                
                return new ProcessAudioState
                {
                    ProcessId = target.ProcessId,
                    ProcessName = target.ProcessName,
                    BaselineVolume = baselineVol,
                    BaselineMute = false,
                    CurrentState = AudioCycleState.Normal,
                    LastModified = DateTime.UtcNow
                };
            });

            // 2. REAL-TIME MIXER SYNC & CONFLICT RESOLUTION
            var live = _controller.GetCurrentState(target);
            // The sync must run before the switch. It may move the state, for example Muted to
            // Normal after a mixer unmute, and the click then acts on the corrected state.
            SyncWithLiveMixerState(key, state, live);

            AudioCycleResult result;

            switch (state.CurrentState)
            {
                case AudioCycleState.Normal:
                    // With two stages or fewer the cycle is Normal, Muted, Normal. The Ducked step
                    // is skipped.
                    if (muteStages <= 2)
                    {
                        // Skip Ducked stage — go straight to mute
                        _controller.SetMute(target, true);
                        // Muting is set by handle and by name so sessions owned by sibling
                        // processes with the same name are also covered.
                        _controller.SetMuteByProcessName(target.ProcessName, true);
                        state.CurrentState = AudioCycleState.Muted;
                        state.LastModified = DateTime.UtcNow;
                        // Faster polling picks up a mixer unmute quickly while muted.
                        try { _cleanupTimer.Interval = 250; } catch { }

                        result = new AudioCycleResult
                        {
                            State = AudioCycleState.Muted,
                            TargetVolume = 0.0f,
                            IsMuted = true,
                            ProcessName = target.ProcessName,
                            WindowHandle = target.WindowHandle,
                            StatusMessage = "Muted"
                        };
                    }
                    else
                    {
                        // 2a. Click 1: Apply "Ducked/Dimmed" state (Reduce volume by duckPercent)
                        float baseline = state.BaselineVolume > 0.15f ? state.BaselineVolume : 1.0f;
                        // Example: baseline 0.80 at 50% gives 0.40. The clamp keeps the ducked
                        // level at 0.02 or above, so a duck never silences.
                        float duckedVol = Math.Min(Math.Max(baseline * duckPercent, 0.02f), 1.0f);
                        
                        // Clears any existing mute first, so the ducked level is audible.
                        _controller.SetMute(target, false);
                        _controller.SetMuteByProcessName(target.ProcessName, false);
                        _controller.SetVolume(target, duckedVol);
                        _controller.SetVolumeByProcessName(target.ProcessName, duckedVol);
                        
                        state.CurrentState = AudioCycleState.Ducked;
                        // The recorded ducked level lets the sync tell our level apart from a
                        // slider move by the user.
                        state.LastDuckedVolume = duckedVol;
                        state.BaselineVolume = baseline;
                        state.LastModified = DateTime.UtcNow;
                        _baselineVolumeCache[key] = baseline;
                        _storage.UpdateBaseline(key, baseline);

                        result = new AudioCycleResult
                        {
                            State = AudioCycleState.Ducked,
                            TargetVolume = duckedVol,
                            IsMuted = false,
                            ProcessName = target.ProcessName,
                            WindowHandle = target.WindowHandle,
                            StatusMessage = $"Reduced to {(int)(duckedVol * 100)}%"
                        };
                    }
                    break;

                case AudioCycleState.Ducked:
                    // 2b. Click 2: Apply full "Muted" state
                    _controller.SetMute(target, true);
                    _controller.SetMuteByProcessName(target.ProcessName, true);
                    state.CurrentState = AudioCycleState.Muted;
                    state.LastModified = DateTime.UtcNow;
                    try { _cleanupTimer.Interval = 250; } catch { }

                    result = new AudioCycleResult
                    {
                        State = AudioCycleState.Muted,
                        TargetVolume = 0.0f,
                        IsMuted = true,
                        ProcessName = target.ProcessName,
                        WindowHandle = target.WindowHandle,
                        StatusMessage = "Muted"
                    };
                    break;

                case AudioCycleState.Muted:
                default:
                    // 2c. Click 3: Unmute and restore to Normal (Reset to original baseline)
                    float restoreVol = state.BaselineVolume > 0.15f ? state.BaselineVolume : 1.0f;
                    _controller.SetMute(target, false);
                    _controller.SetMuteByProcessName(target.ProcessName, false);
                    _controller.SetVolume(target, restoreVol);
                    _controller.SetVolumeByProcessName(target.ProcessName, restoreVol);
                    
                    // Clear from both in-memory tracking and persistent storage
                    _storage.RemoveUnrestored(key);
                    // The entry is removed, not reset. The next click builds a new state from the
                    // live level.
                    _trackedProcesses.TryRemove(key, out _);
                    _baselineVolumeCache[key] = restoreVol;
                    _storage.UpdateBaseline(key, restoreVol);

                    result = new AudioCycleResult
                    {
                        State = AudioCycleState.Normal,
                        TargetVolume = restoreVol,
                        IsMuted = false,
                        ProcessName = target.ProcessName,
                        WindowHandle = target.WindowHandle,
                        StatusMessage = $"Restored to {(int)(restoreVol * 100)}%"
                    };
                    break;
            }

            // Raise state changed event
            OnAudioStateChanged?.Invoke(result);

            return result;
        }

        /// <summary>
        /// Immediately unmutes all tracked processes and restores baseline volumes.
        /// Rehydrates Volume Mixer pending crashed snapshots.
        /// </summary>
        public void ResetAll()
        {
            foreach (var state in _trackedProcesses)
            {
                try
                {
                    var target = new TargetProcessInfo
                    {
                        ProcessId = state.Value.ProcessId,
                        ProcessName = state.Value.ProcessName
                    };
                    // The master volume is read per entry and used only when the baseline is 0.05
                    // or below.
                    float masterVol = _controller.GetMasterVolume();
                    float fallbackVol = (state.Value.BaselineVolume > 0.05f) ? state.Value.BaselineVolume : masterVol;

                    _controller.SetMute(target, false);
                    _controller.SetMuteByProcessName(state.Value.ProcessName, false);
                    _controller.SetVolume(target, fallbackVol);
                    _controller.SetVolumeByProcessName(state.Value.ProcessName, fallbackVol);
                }
                catch (Exception) { }
            }

            // Also handle unrestored snapshots that might not be in memory
            foreach (var unrestored in _storage.UnrestoredProcesses)
            {
                try
                {
                    float masterVol = _controller.GetMasterVolume();
                    float fallbackVol = (unrestored.Value > 0.05f) ? unrestored.Value : masterVol;
                    _controller.SetMuteByProcessName(unrestored.Key, false);
                    _controller.SetVolumeByProcessName(unrestored.Key, fallbackVol);
                }
                catch { }
            }

            // Also restore from cached baselines (processes that were tracked but snapshot purged)
            foreach (var cached in _baselineVolumeCache)
            {
                try
                {
                    float masterVol = _controller.GetMasterVolume();
                    float fallbackVol = (cached.Value > 0.05f) ? cached.Value : masterVol;
                    _controller.SetMuteByProcessName(cached.Key, false);
                    _controller.SetVolumeByProcessName(cached.Key, fallbackVol);
                }
                catch { }
            }

            // Standard sweep passes to clear hidden muted sessions
            _controller.UnmuteAllSessions();

            _trackedProcesses.Clear();
            // Storage is cleared only after all restore passes, so a failure partway leaves the
            // snapshots for the next start.
            _storage.Clear();
            _baselineVolumeCache.Clear();
            try { _cleanupTimer.Interval = 1000; } catch { }
            
            OnAudioStateChanged?.Invoke(new AudioCycleResult
            {
                State = AudioCycleState.Normal,
                TargetVolume = 1.0f,
                IsMuted = false,
                ProcessName = "All",
                StatusMessage = "All volumes restored"
            });
        }

        /// <summary>
        /// Background timer check to auto-cleanup dead processes or exceeded memory timeouts.
        /// </summary>
        private void HandlePeriodicCleanup(object sender, ElapsedEventArgs e)
        {
            CheckTimeoutsNow();
        }

        public void CheckTimeoutsNow(DateTime? nowOverride = null)
        {
            // 0. Resolve any on-disk unrestored snapshots of untracked processes (e.g. from a
            // crashed prior QuickMute run) into active live sessions safely.
            if (!_storage.UnrestoredProcesses.IsEmpty)
            {
                // Works on a copy, since entries are removed while looping.
                var unrestored = _storage.UnrestoredProcesses.ToArray();
                foreach (var kvp in unrestored)
                {
                    string snapKey = kvp.Key;
                    float rawBaseline = kvp.Value;
                    // A tracked process's snapshot records its current mute, kept by the sync below.
                    if (_trackedProcesses.ContainsKey(snapKey)) continue;
                    
                    var liveSnap = _controller.GetCurrentStateByProcessName(snapKey);

                    if (liveSnap.HasValue)
                    {
                        float recoveredBaseline = (rawBaseline > 0.05f) ? rawBaseline : _controller.GetMasterVolume();
                        _controller.SetMuteByProcessName(snapKey, false);
                        _controller.SetVolumeByProcessName(snapKey, recoveredBaseline);
                        _storage.RemoveUnrestored(snapKey);
                        _trackedProcesses.TryRemove(snapKey, out _);
                        
                        OnAudioStateChanged?.Invoke(new AudioCycleResult
                        {
                            State = AudioCycleState.Normal,
                            TargetVolume = recoveredBaseline,
                            IsMuted = false,
                            ProcessName = snapKey,
                            StatusMessage = "Restored to Normal"
                        });
                    }
                }
            }

            // 1. Sync memory & determine if any processes are currently muted/ducked
            bool hasMutedProcesses = false;
            // The copy lets the sync remove entries while the loop runs.
            foreach (var state in _trackedProcesses.ToArray())
            {
                var live = _controller.GetCurrentStateByProcessName(state.Key);
                SyncWithLiveMixerState(state.Key, state.Value, live);
                if (state.Value.CurrentState == AudioCycleState.Muted || state.Value.CurrentState == AudioCycleState.Ducked)
                {
                    hasMutedProcesses = true;
                }
            }

            // Set interval: while processes remain muted or ducked, poll rapidly (250ms) for snappy restoration
            try {
                double requiredInterval = hasMutedProcesses ? 250 : 1000;
                // The interval is only assigned when it changes. Setting it resets the timer's
                // countdown.
                if (Math.Abs(_cleanupTimer.Interval - requiredInterval) > 1.0) {
                    _cleanupTimer.Interval = requiredInterval;
                }
            } catch { }

            // With no timeout set and nothing tracked there is nothing to expire.
            if (_timeoutMinutes <= 0 && _trackedProcesses.IsEmpty) return;

            DateTime now = nowOverride ?? DateTime.UtcNow;
            var toRemove = new List<(string Key, ProcessAudioState State, bool IsTimeout, bool IsExited)>();

            foreach (var kvp in _trackedProcesses)
            {
                bool isExited = false;
                try
                {
                    // A failed lookup, for example an ID that no longer exists, counts as exited.
                    using var proc = Process.GetProcessById((int)kvp.Value.ProcessId);
                    if (proc.HasExited)
                    {
                        isExited = true;
                    }
                }
                catch
                {
                    isExited = true;
                }

                // Example: a timeout of 5 minutes expires once 300 or more seconds have passed
                // since LastModified.
                bool isTimeout = _timeoutMinutes > 0 && (now - kvp.Value.LastModified).TotalSeconds >= (_timeoutMinutes * 60);

                if (isExited || isTimeout)
                {
                    toRemove.Add((kvp.Key, kvp.Value, isTimeout, isExited));
                }
            }

            foreach (var r in toRemove)
            {
                // TryRemove guards against a concurrent tick or click already handling this key.
                if (_trackedProcesses.TryRemove(r.Key, out var removedState))
                {
                    try
                    {
                        // Exit wins over timeout. An exited process has no session to set, so only
                        // a snapshot is kept for its next start.
                        if (r.IsExited)
                        {
                            // Process exited: keep a pending restore snapshot if it was muted or ducked
                            if (removedState.CurrentState == AudioCycleState.Muted || removedState.CurrentState == AudioCycleState.Ducked)
                            {
                                float restoredVol = (removedState.BaselineVolume > 0.15f) ? removedState.BaselineVolume : 1.0f;
                                // Values of 0.15 or below are saved as 1.0, so a later restore is
                                // never near-silent.
                                _storage.RecordUnrestored(r.Key, restoredVol);
                            }
                            
                            OnAudioStateChanged?.Invoke(new AudioCycleResult
                            {
                                State = AudioCycleState.Normal,
                                TargetVolume = removedState.BaselineVolume,
                                IsMuted = false,
                                ProcessName = removedState.ProcessName,
                                StatusMessage = "Restored to Normal"
                            });
                        }
                        else if (r.IsTimeout)
                        {
                            var target = new TargetProcessInfo { ProcessId = removedState.ProcessId, ProcessName = removedState.ProcessName };
                            float restoreVol = (removedState.BaselineVolume > 0.05f) ? removedState.BaselineVolume : _controller.GetMasterVolume();

                            _controller.SetMute(target, false);
                            _controller.SetMuteByProcessName(removedState.ProcessName, false);
                            _controller.SetVolume(target, restoreVol);
                            _controller.SetVolumeByProcessName(removedState.ProcessName, restoreVol);

                            _storage.RemoveUnrestored(r.Key);

                            // An event is raised only if the process was still lowered. A
                            // timed-out Normal entry is dropped silently.
                            if (removedState.CurrentState != AudioCycleState.Normal)
                            {
                                OnAudioStateChanged?.Invoke(new AudioCycleResult
                                {
                                    State = AudioCycleState.Normal,
                                    TargetVolume = restoreVol,
                                    IsMuted = false,
                                    ProcessName = removedState.ProcessName,
                                    StatusMessage = "Restored to Normal"
                                });
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Sets historical LastModified for testing.
        /// </summary>
        public void SetProcessLastModifiedForTesting(string processName, DateTime lastModified)
        {
            // The key is normalized the same way AdvanceCycle builds it.
            string key = Path.GetFileNameWithoutExtension(processName);
            if (_trackedProcesses.TryGetValue(key, out var state))
            {
                state.LastModified = lastModified;
            }
        }

        public void Dispose()
        {
            // The timer is stopped before ResetAll, so no tick races the final restore.
            _cleanupTimer.Stop();
            _cleanupTimer.Dispose();
            ResetAll();
        }
    }
}
