/*
 * Keeps two case-insensitive maps from process name to volume, one for baselines and one for
 * processes not yet restored, and mirrors both to a JSON file. The constructor chooses the path
 * and loads at once. Each mutating method updates a map and then rewrites the whole file through
 * Save. Load and Save run file access under one lock, while map updates rely on
 * ConcurrentDictionary alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace QuickMute.Core.Audio
{
    /// <summary>
    /// Persists audio baseline configurations (like ducked volume levels) to disk
    /// so that they can be safely restored even after a hard crash.
    /// </summary>
    public class AudioStateStorage
    {
        /// <summary>
        /// It is static, so every instance shares it, and file access is serialized even between
        /// storages using different paths.
        /// </summary>
        private static readonly object _fileLock = new();
        private readonly string _filePath;

        /// <summary>
        /// Keys compare without regard to case, so "Player" and "player" share one entry.
        /// </summary>
        public ConcurrentDictionary<string, float> BaselineVolumes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<string, float> UnrestoredProcesses { get; } = new(StringComparer.OrdinalIgnoreCase);

        public AudioStateStorage(string? customPath = null)
        {
            if (!string.IsNullOrWhiteSpace(customPath))
            {
                _filePath = customPath;
            }
            else
            {
                // With no custom path, the file goes in a QuickMute folder under the application
                // data directory, created if absent.
                string diskFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuickMute");
                if (!Directory.Exists(diskFolder))
                {
                    Directory.CreateDirectory(diskFolder);
                }
                _filePath = Path.Combine(diskFolder, "audio_state.json");
            }

            Load();
        }

        public void Load()
        {
            lock (_fileLock)
            {
                // A missing file leaves the maps as they are, which is empty on first
                // construction.
                if (!File.Exists(_filePath)) return;

                try
                {
                    string json = File.ReadAllText(_filePath);
                    var obj = JsonSerializer.Deserialize<PersistedAudioData>(json);
                    if (obj != null)
                    {
                        // Entries replace the map contents rather than merge into them. If reading
                        // or parsing throws first, the previous contents remain.
                        BaselineVolumes.Clear();
                        foreach (var kvp in obj.BaselineVolumes)
                        {
                            if (kvp.Value > 0.05f) // Ignore corrupted near-zero baseline entries
                            {
                                BaselineVolumes[kvp.Key] = kvp.Value;
                            }
                        }
                        
                        UnrestoredProcesses.Clear();
                        foreach (var kvp in obj.UnrestoredProcesses)
                        {
                            if (kvp.Value > 0.05f)
                            {
                                UnrestoredProcesses[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Safe fallback — ignore corrupted file contents
                }
            }
        }

        public void Save()
        {
            lock (_fileLock)
            {
                try
                {
                    // Copies the concurrent maps into plain dictionaries so the serialized
                    // snapshot is fixed while other threads keep writing.
                    var data = new PersistedAudioData
                    {
                        BaselineVolumes = new Dictionary<string, float>(BaselineVolumes, StringComparer.OrdinalIgnoreCase),
                        UnrestoredProcesses = new Dictionary<string, float>(UnrestoredProcesses, StringComparer.OrdinalIgnoreCase)
                    };
                    string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                    
                    // Atomic write using a temporary file and move
                    string tmpPath = _filePath + ".tmp";
                    File.WriteAllText(tmpPath, json);
                    // File.Replace needs an existing target, so the first save moves the temp file
                    // into place instead.
                    if (File.Exists(_filePath))
                        File.Replace(tmpPath, _filePath, null);
                    else
                        File.Move(tmpPath, _filePath);
                }
                catch (Exception)
                {
                    // Safe fallback
                }
            }
        }

        public void UpdateBaseline(string processName, float baseline)
        {
            // Rejects blank names and baselines at or below 0.05. For example, 0.03 is ignored,
            // while 0.4 is stored and saved.
            if (string.IsNullOrWhiteSpace(processName) || baseline <= 0.05f) return;
            
            // Keys drop directory and extension, so C:\Apps\player.exe and player both map to
            // player.
            string key = Path.GetFileNameWithoutExtension(processName);
            BaselineVolumes[key] = baseline;
            Save();
        }

        public void RecordUnrestored(string processName, float baseline)
        {
            if (string.IsNullOrWhiteSpace(processName)) return;
            
            string key = Path.GetFileNameWithoutExtension(processName);
            // A baseline at or below 0.05 is recorded as 1.0, for example 0.0 becomes 1.0. This
            // keeps the value above the cutoff Load applies, so it survives a reload.
            UnrestoredProcesses[key] = baseline > 0.05f ? baseline : 1.0f;
            Save();
        }

        public void RemoveUnrestored(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName)) return;

            string key = Path.GetFileNameWithoutExtension(processName);
            // Saves only when a key was actually removed, so an unknown name causes no disk write.
            if (UnrestoredProcesses.TryRemove(key, out _))
            {
                Save();
            }
        }

        /// <summary>
        /// Empties both maps and persists the empty state.
        /// </summary>
        public void Clear()
        {
            BaselineVolumes.Clear();
            UnrestoredProcesses.Clear();
            Save();
        }
    }
}
