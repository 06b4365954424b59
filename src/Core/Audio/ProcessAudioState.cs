/*
 * Tracks one process's baseline volume and mute, its current cycle state, and its last change
 * time.
 */
using System;

namespace QuickMute.Core.Audio
{
    public class ProcessAudioState
    {
        public uint ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public float BaselineVolume { get; set; } = 1.0f;
        public bool BaselineMute { get; set; }
        public AudioCycleState CurrentState { get; set; }
        public DateTime LastModified { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// -1 marks that no ducked volume has been set yet.
        /// </summary>
        public float LastDuckedVolume { get; set; } = -1f;
    }
}
