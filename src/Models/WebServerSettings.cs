/*
 * Local web server settings, which are enabled by default on port 35350.
 */
namespace DrareTia.Models
{
    public class WebServerSettings
    {
        public int Port { get; set; } = 35350;
        public bool Enabled { get; set; } = true;
    }
}
