/*
 * Serves a fixed JSON answer on localhost. StartAsync reads the WebServer and Application
 * settings, encodes ProductName and Version once and starts an HttpListener. It then leaves a
 * background loop that answers requests one at a time. StopAsync closes the listener, which ends
 * that loop. Both methods finish synchronously and return completed tasks.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DrareTia.Models;
using DrareTia.Services;
using Newtonsoft.Json;

namespace DrareTia.WebServer
{
    /// <summary>
    /// Small HTTP server on localhost that answers every request with the product name and version.
    /// </summary>
    public class LocalWebServer
    {
        private HttpListener? _listener;

        public Task StartAsync()
        {
            // A second start while listening does nothing. A start that found the server disabled
            // leaves _listener null, so a later call reads the settings again.
            if (_listener != null)
            {
                Console.WriteLine("[WEB] Already listening");
                return Task.CompletedTask;
            }

            var config = new ConfigurationService();
            var settings = config.GetSection<WebServerSettings>("WebServer");
            if (!settings.Enabled)
            {
                Console.WriteLine("[WEB] Web server disabled in settings");
                return Task.CompletedTask;
            }

            var appSettings = config.GetSection<ApplicationSettings>("Application");
            // The body is built only once, so a changed version in settings appears only after
            // StopAsync and a new StartAsync.
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { appSettings.ProductName, appSettings.Version }));

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{settings.Port}/");
            // Start throws when the port cannot be taken. Because this method is not async, the
            // exception reaches the caller directly and _listener stays null.
            listener.Start();
            _listener = listener;
            Console.WriteLine($"[WEB] Listening on http://localhost:{settings.Port}/");

            _ = Task.Run(() => ServeAsync(listener, body));
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            if (_listener != null)
            {
                _listener.Close();
                _listener = null;
                Console.WriteLine("[WEB] Web server stopped");
            }
            return Task.CompletedTask;
        }

        private static async Task ServeAsync(HttpListener listener, byte[] body)
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    // Path and method are not checked: every request gets the same 200 answer.
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    // Close() ends the pending GetContextAsync; the loop then sees IsListening false.
                }
            }
        }
    }
}
