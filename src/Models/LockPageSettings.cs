namespace DrareTia.Models
{
    public class LockPageSettings
    {
        public bool RefreshTimerEnabled { get; set; }
        /// <summary>
        /// Format template: {0} host, {1} port, then query values in order.
        /// </summary>
        public string Url { get; set; } = "http://{0}:{1}/EtkilesimliTahtaClient/PageLock?id={2}&TahtaVersiyonu={3}&isWindows7={4}";
        /// <summary>
        /// Milliseconds: 60000 is one minute.
        /// </summary>
        public int RefreshInterval { get; set; } = 60000;
        public string HealthCheckUrl { get; set; } = "http://{0}:{1}/api/EtkilesimliTahta/HealthCheck?id={2}";
        public string RegisterBoardUrl { get; set; } = "http://{0}:{1}/api/EtkilesimliTahta/RegisterBoard";
    }
}
