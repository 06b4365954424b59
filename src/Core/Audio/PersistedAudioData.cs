using System.Collections.Generic;

namespace QuickMute.Core.Audio
{
    /// <summary>
    /// What AudioStateStorage writes to and reads from audio_state.json.
    /// </summary>
    public class PersistedAudioData
    {
        public Dictionary<string, float> BaselineVolumes { get; set; } = new();
        public Dictionary<string, float> UnrestoredProcesses { get; set; } = new();
    }
}
