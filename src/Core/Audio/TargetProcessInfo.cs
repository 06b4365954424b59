/*
 * Holds a target process's id, name, window handle and title, along with a protection reason from
 * which the IsProtected flag is derived.
 */
using System;

namespace QuickMute.Core.Audio
{
    /// <summary>
    /// Represents a mapped target process and active window under mouse.
    /// </summary>
    public class TargetProcessInfo
    {
        public uint ProcessId { get; set; }
        public string ProcessName { get; set; } = string.Empty;
        public IntPtr WindowHandle { get; set; }
        public string MainWindowTitle { get; set; } = string.Empty;
        public ProtectionReason ProtectionReason { get; set; } = ProtectionReason.None;
        public bool IsProtected 
        { 
            get => ProtectionReason != ProtectionReason.None; 
            set
            {
                // Setting true keeps any reason already set and only falls back to SystemSecurity
                // when the reason is None; setting false always resets it to None.
                if (value && ProtectionReason == ProtectionReason.None)
                    ProtectionReason = ProtectionReason.SystemSecurity;
                else if (!value)
                    ProtectionReason = ProtectionReason.None;
            }
        }
    }
}
