/*
 * Sends the board's registration and health-check requests to the school server over one HTTP
 * client with a 30-second timeout. Both URLs come from format strings in the LockPage settings
 * section.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DrareTia.Models;
using Newtonsoft.Json;

namespace DrareTia.Services
{
    /// <summary>
    /// HTTP calls to the school server: board registration and the health check.
    /// </summary>
    public class WebClientService
    {
        private readonly ConfigurationService _config;
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public WebClientService(ConfigurationService config)
        {
            _config = config;
        }

        /// <summary>
        /// Throws when the server does not answer with a success status.
        /// </summary>
        public async Task RegisterBoardAsync(BoardRegistrationRequest request)
        {
            var lockPage = _config.GetSection<LockPageSettings>("LockPage");
            // {0} and {1} take the address and port carried in the request itself rather than the
            // saved Server section, so registration goes to whatever server the request names.
            var url = string.Format(lockPage.RegisterBoardUrl, request.ServerAddress, request.ServerPort);
            Console.WriteLine($"[WEBCLIENT] Registering board: {url}");

            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content);
            response.EnsureSuccessStatusCode();
            Console.WriteLine("[WEBCLIENT] ✓ Board registered");
        }

        public async Task<bool> HealthCheckServerAsync(string address, int port, string guid)
        {
            var lockPage = _config.GetSection<LockPageSettings>("LockPage");
            // The placeholders take {0} the address, {1} the port and {2} the board's guid.
            var url = string.Format(lockPage.HealthCheckUrl, address, port, guid);
            // Only the request sits inside the try. An unreachable server or a timeout yields
            // false, as does any non-success status.
            try
            {
                Console.WriteLine($"[WEBCLIENT] Health check: {url}");
                var response = await _httpClient.GetAsync(url);
                Console.WriteLine($"[WEBCLIENT] Health check status: {(int)response.StatusCode}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WEBCLIENT] ✗ Health check failed: {ex.Message}");
                return false;
            }
        }
    }
}
