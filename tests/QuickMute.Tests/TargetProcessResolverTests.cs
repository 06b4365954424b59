/*
 * Checks that TargetProcessResolver marks the test runner itself, a user-excluded program and a
 * system-named program as protected, and leaves an ordinary program unprotected.
 */
using System;
using System.Diagnostics;
using System.IO;
using QuickMute.Core.Audio;
using QuickMute.Core.Settings;
using Xunit;

namespace QuickMute.Tests
{
    public class TargetProcessResolverTests : IDisposable
    {
        private readonly MixerFixture _processes = new();

        public void Dispose() => _processes.Dispose();

        [Fact]
        public void OwnSystemAndExcludedProcessesAreProtected()
        {
            // The exclusion is written in upper case with .exe, yet the assertion below expects it
            // to match the child named sleep.
            var resolver = new TargetProcessResolver(new AppSettings { ExcludedProcesses = { "SLEEP.exe" } });
            string lsass = Path.Combine(_processes.Folder, "lsass");
            // A copy of sleep under the name lsass gives a harmless process whose name the
            // resolver treats as a system one.
            File.Copy("/bin/sleep", lsass);

            var own = resolver.GetTarget((uint)Process.GetCurrentProcess().Id, IntPtr.Zero)!;
            var excluded = resolver.GetTarget((uint)_processes.StartChild().Id, IntPtr.Zero)!;
            var system = resolver.GetTarget((uint)_processes.StartChild(lsass).Id, IntPtr.Zero)!;
            var ordinary = resolver.GetTarget((uint)_processes.StartChild("tail", "-f /dev/null").Id, IntPtr.Zero)!;

            Assert.True(own.IsProtected);
            Assert.Equal(ProtectionReason.UserExclusion, excluded.ProtectionReason);
            Assert.Equal(ProtectionReason.SystemSecurity, system.ProtectionReason);
            Assert.Equal(("tail", false), (ordinary.ProcessName, ordinary.IsProtected));
        }
    }
}
