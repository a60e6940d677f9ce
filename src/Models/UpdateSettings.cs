/*
 * UpdateInfo holds the result of an update check, where a null FileSize means the size is unknown.
 * UpdateSettings holds check and download URLs, which are empty by default, along with timing and
 * automation flags.
 */
namespace DrareTia.Models
{
    /// <summary>
    /// Otomatik güncelleme check'i
    /// </summary>
    public class UpdateInfo
    {
        public bool UpdateAvailable { get; set; }
        public string LatestVersion { get; set; }
        public string CurrentVersion { get; set; }
        public string DownloadUrl { get; set; }
        public long? FileSize { get; set; }
        public string ReleaseNotes { get; set; }
        public bool MandatoryUpdate { get; set; }
    }

    public class UpdateSettings
    {
        public bool Enabled { get; set; } = true;
        public string CheckUpdateUrl { get; set; } = string.Empty;
        public string DownloadUpdateUrl { get; set; } = string.Empty;
        /// <summary>
        /// This value is in seconds, so the default 3600 is one hour.
        /// </summary>
        public int CheckIntervalSeconds { get; set; } = 3600;
        public bool CheckOnStartup { get; set; } = true;
        public bool AutoDownload { get; set; } = true;
        public bool AutoInstall { get; set; }
    }
}
