/*
 * Tests that the web server started through the controller answers with product name and version
 * as JSON. It also checks that the server stops answering after StopAsync and never starts when
 * WebServer.Enabled is false.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using DrareTia.WebServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrareTia.Tests;

public class LocalWebServerTests
{
    [AvaloniaFact]
    public async Task ControllerStartServesNameAndVersionUntilStopped()
    {
        await using var server = await StandIn.StartAsync();
        // The free port is written into the settings, as the web server takes its port from there.
        var port = TestHome.FreePort();
        TestHome.CreateRegistered(server.Port, new { WebServer = new { Enabled = true, Port = port } });
        var board = new TestBoard();
        using var http = new HttpClient();
        var url = $"http://localhost:{port}/";

        await board.StartAsync();
        // A second start, as the controller's retry does, leaves the listener as it is.
        await board.Controller.StartAsync();
        var answer = JObject.Parse(await http.GetStringAsync(url));
        Assert.Equal("Fenrario Interactive Board", (string)answer["ProductName"]!);
        Assert.Equal("1.0.6.0", (string)answer["Version"]!);

        await board.Controller.StopAsync();
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync(url));

        TestHome.CreateRegistered(server.Port, new { WebServer = new { Enabled = false, Port = port } });
        // With Enabled false the port stays closed, so the request fails just as after the stop.
        await new LocalWebServer().StartAsync();
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync(url));
    }
}
