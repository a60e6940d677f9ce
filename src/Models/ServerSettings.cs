/*
 * Server address and port settings, with port defaulting to HTTP's 80.
 */
namespace DrareTia.Models
{
    public class ServerSettings
    {
        public string Address { get; set; } = "web.example";
        public int Port { get; set; } = 80;
    }
}
