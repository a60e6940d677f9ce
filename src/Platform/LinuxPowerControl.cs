/*
 * Runs systemd's power and session commands as child processes and waits for each one to exit.
 * Every public method goes through one runner, which logs the command, reports a non-zero exit
 * code and swallows any exception. Callers' tasks therefore complete normally whether or not the
 * action happened.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DrareTia.Platform
{
    /// <summary>
    /// Power and session commands through systemd's systemctl and loginctl.
    /// </summary>
    public class LinuxPowerControl
    {
        public Task ShutdownAsync() => RunAsync("systemctl", "poweroff");

        public Task RestartAsync() => RunAsync("systemctl", "reboot");

        public Task SuspendAsync() => RunAsync("systemctl", "suspend");

        public Task HibernateAsync() => RunAsync("systemctl", "hibernate");

        public Task LockAsync() => RunAsync("loginctl", "lock-session");

        /// <summary>
        /// The session id comes from XDG_SESSION_ID; when that variable is unset, an empty string
        /// is passed as the argument.
        /// </summary>
        public Task LogoffAsync() =>
            RunAsync("loginctl", "terminate-session", Environment.GetEnvironmentVariable("XDG_SESSION_ID") ?? string.Empty);

        private static async Task RunAsync(string fileName, params string[] arguments)
        {
            var command = $"{fileName} {string.Join(" ", arguments)}";
            try
            {
                Console.WriteLine($"[POWER] Running: {command}");
                var startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false };
                foreach (var argument in arguments)
                {
                    // Arguments are added to ArgumentList one by one, so no shell splits or
                    // interprets them.
                    startInfo.ArgumentList.Add(argument);
                }

                using var process = Process.Start(startInfo)!;
                await process.WaitForExitAsync();

                if (process.ExitCode != 0)
                {
                    Console.WriteLine($"[POWER] ✗ {command} failed, exit code: {process.ExitCode}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[POWER] ✗ {command} could not run: {ex.Message}");
            }
        }
    }
}
