/*
 * Holds the outcome of one audio cycle step for a process. Protection is stored only as
 * ProtectionReason, and IsProtected is derived from it.
 */
using System;

namespace QuickMute.Core.Audio
{
    public class AudioCycleResult
    {
        public AudioCycleState State { get; set; }
        public float TargetVolume { get; set; }
        public bool IsMuted { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public string StatusMessage { get; set; } = string.Empty;
        public ProtectionReason ProtectionReason { get; set; }
        public bool IsProtected
        {
            get => ProtectionReason != ProtectionReason.None;
            // Setting true keeps any existing reason and fills in SystemSecurity only when none is
            // set. Setting false resets the reason to None.
            set 
            {
                if (value && ProtectionReason == ProtectionReason.None)
                    ProtectionReason = ProtectionReason.SystemSecurity;
                else if (!value)
                    ProtectionReason = ProtectionReason.None;
            }
        }
        public nint WindowHandle { get; set; }
    }
}
