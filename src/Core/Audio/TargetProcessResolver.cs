using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QuickMute.Core.Native;
using QuickMute.Core.Settings;

namespace QuickMute.Core.Audio
{
    /// <summary>
    /// Finds the process whose window is under the mouse and marks it protected where it must be
    /// left alone.
    /// </summary>
    public class TargetProcessResolver
    {
        private static readonly string[] SystemProcesses =
        {
            "csrss", "winlogon", "lsass", "services", "smss", "wininit", "dwm", "LogonUI", "consent", "LockApp"
        };

        private readonly AppSettings _settings;

        public TargetProcessResolver(AppSettings settings)
        {
            _settings = settings;
        }

        public TargetProcessInfo? GetTargetUnderMouse()
        {
            IntPtr window = NativeMethods.WindowFromPoint(Cursor.Position);
            if (window == IntPtr.Zero) return null;
            NativeMethods.GetWindowThreadProcessId(window, out uint processId);
            return processId == 0 ? null : GetTarget(processId, window);
        }

        /// <summary>
        /// The target for a process, or null when there is no such process.
        /// </summary>
        public TargetProcessInfo? GetTarget(uint processId, IntPtr window)
        {
            Process process;
            try
            {
                process = Process.GetProcessById((int)processId);
            }
            catch (ArgumentException)
            {
                return null;
            }

            using (process)
            {
                var target = new TargetProcessInfo
                {
                    ProcessId = processId,
                    ProcessName = process.ProcessName,
                    WindowHandle = window,
                    MainWindowTitle = process.MainWindowTitle
                };

                string name = Path.GetFileNameWithoutExtension(target.ProcessName);
                if (processId == (uint)Process.GetCurrentProcess().Id)
                    target.IsProtected = true;
                else if (SystemProcesses.Contains(name, StringComparer.OrdinalIgnoreCase))
                    target.ProtectionReason = ProtectionReason.SystemSecurity;
                else if (_settings.ExcludedProcesses.Any(excluded => string.Equals(Path.GetFileNameWithoutExtension(excluded), name, StringComparison.OrdinalIgnoreCase)))
                    target.ProtectionReason = ProtectionReason.UserExclusion;
                return target;
            }
        }
    }
}
