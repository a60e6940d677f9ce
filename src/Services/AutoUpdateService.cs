/*
 * Checks the school server for a newer version and installs the offered Debian package. Start
 * reads the Update section once and, when updates are enabled, runs an endless background loop of
 * checks; a positive answer goes out through UpdateAvailable. Installing is a separate call made
 * with the chosen UpdateInfo and a sudo password. It downloads to a temporary file while raising
 * progress events, runs dpkg through sudo, reports each stage through UpdateStatusChanged and then
 * deletes the file. Both operations catch their own exceptions and report failure as null or
 * false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using DrareTia.Models;
using Newtonsoft.Json;

namespace DrareTia.Services
{
    /// <summary>
    /// Checks the school server for a newer version and installs its .deb package with dpkg.
    /// </summary>
    public class AutoUpdateService
    {
        private readonly ConfigurationService _config;
        /// <summary>
        /// Shared by the version check and the package download.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// Download progress, 0 to 100.
        /// </summary>
        public event EventHandler<int>? DownloadProgressChanged;
        public event EventHandler<string>? UpdateStatusChanged;
        /// <summary>
        /// Raised on the thread that ran the check, which for Start's loop is a thread-pool thread.
        /// Handlers that touch controls must dispatch to the UI thread, as
        /// LockWindow.ShowUpdateNotification does.
        /// </summary>
        public event EventHandler<UpdateInfo>? UpdateAvailable;

        public AutoUpdateService(ConfigurationService config)
        {
            _config = config;
        }

        /// <summary>
        /// Starts the periodic check when updates are enabled: first at start when CheckOnStartup,
        /// then every CheckIntervalSeconds.
        /// </summary>
        public void Start()
        {
            var settings = _config.GetSection<UpdateSettings>("Update");
            if (!settings.Enabled)
            {
                Console.WriteLine("[UPDATE] Auto-update disabled");
                return;
            }

            _ = Task.Run(async () =>
            {
                // The settings were read once before the loop started, so a changed interval or a
                // disabled update takes effect only at the next Start.
                var interval = TimeSpan.FromSeconds(settings.CheckIntervalSeconds);
                if (!settings.CheckOnStartup) await Task.Delay(interval);
                while (true)
                {
                    // CheckForUpdateAsync catches its own exceptions, so a failed check does not
                    // end the loop.
                    await CheckForUpdateAsync();
                    await Task.Delay(interval);
                }
            });
        }

        /// <summary>
        /// Asks the server for the latest version and raises UpdateAvailable when it is newer.
        /// Returns null when the check fails.
        /// </summary>
        public async Task<UpdateInfo?> CheckForUpdateAsync()
        {
            try
            {
                var settings = _config.GetSection<UpdateSettings>("Update");
                var server = _config.GetSection<ServerSettings>("Server");
                // Placeholders {0}, {1} and {2} in CheckUpdateUrl take the server address, the
                // port and this assembly's version.
                var url = string.Format(settings.CheckUpdateUrl, server.Address, server.Port, ApplicationSettings.GetAssemblyVersion());
                Console.WriteLine($"[UPDATE] Checking: {url}");

                var info = JsonConvert.DeserializeObject<UpdateInfo>(await _httpClient.GetStringAsync(url));
                // A null body and a false UpdateAvailable both count as no update; the info,
                // possibly null, is still returned.
                if (info?.UpdateAvailable == true)
                {
                    Console.WriteLine($"[UPDATE] New version available: {info.LatestVersion}");
                    UpdateAvailable?.Invoke(this, info);
                }
                else
                {
                    Console.WriteLine("[UPDATE] No update");
                }
                return info;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UPDATE] ✗ Check failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Downloads the package to a temporary .deb file and installs it with `sudo -S dpkg -i`,
        /// the password going to sudo's standard input. True when the install exits with 0.
        /// </summary>
        public async Task<bool> DownloadAndInstallUpdateAsync(UpdateInfo updateInfo, string password)
        {
            // A fresh GUID in the name keeps separate downloads in separate files, and the finally
            // block removes the file whatever the outcome.
            var packagePath = Path.Combine(Path.GetTempPath(), $"fenrario-update-{Guid.NewGuid():N}.deb");
            try
            {
                var url = updateInfo.DownloadUrl;
                if (string.IsNullOrEmpty(url))
                {
                    var settings = _config.GetSection<UpdateSettings>("Update");
                    var server = _config.GetSection<ServerSettings>("Server");
                    // Without a DownloadUrl from the server, the address is built from
                    // DownloadUpdateUrl, with {0} the server address, {1} the port and {2} the
                    // offered version.
                    url = string.Format(settings.DownloadUpdateUrl, server.Address, server.Port, updateInfo.LatestVersion);
                }

                UpdateStatusChanged?.Invoke(this, "Güncelleme indiriliyor...");
                Console.WriteLine($"[UPDATE] Downloading: {url}");
                await DownloadAsync(url, packagePath, updateInfo.FileSize);

                UpdateStatusChanged?.Invoke(this, "Güncelleme kuruluyor...");
                var startInfo = new ProcessStartInfo("sudo") { UseShellExecute = false, RedirectStandardInput = true };
                foreach (var argument in new[] { "-S", "dpkg", "-i", packagePath })
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using var process = Process.Start(startInfo)!;
                // sudo -S reads the password from standard input. Closing the stream afterwards
                // gives it end of input instead of leaving it waiting for more.
                await process.StandardInput.WriteLineAsync(password);
                process.StandardInput.Close();
                await process.WaitForExitAsync();

                if (process.ExitCode != 0)
                {
                    Console.WriteLine($"[UPDATE] ✗ Install failed, exit code: {process.ExitCode}");
                    UpdateStatusChanged?.Invoke(this, "Güncelleme kurulamadı");
                    return false;
                }

                Console.WriteLine("[UPDATE] ✓ Update installed");
                UpdateStatusChanged?.Invoke(this, "Güncelleme kuruldu");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UPDATE] ✗ Update failed: {ex.Message}");
                UpdateStatusChanged?.Invoke(this, "Güncelleme indirilemedi");
                return false;
            }
            finally
            {
                // File.Delete does nothing when the file was never created, for example when the
                // request failed before File.Create.
                File.Delete(packagePath);
            }
        }

        private async Task DownloadAsync(string url, string path, long? expectedSize)
        {
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // The response's Content-Length comes first, then the size announced in UpdateInfo.
            // With neither, total is 0 and only the final 100 is reported.
            var total = response.Content.Headers.ContentLength ?? expectedSize ?? 0;

            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                if (total > 0)
                {
                    // The percentage uses integer division. With a total of 1,000,000, a first
                    // read of 81,920 bytes gives 81,920 × 100 / 1,000,000 = 8. Math.Min caps the
                    // value at 100 when more bytes arrive than were announced.
                    DownloadProgressChanged?.Invoke(this, (int)Math.Min(100, received * 100 / total));
                }
            }
            DownloadProgressChanged?.Invoke(this, 100);
        }
    }
}
