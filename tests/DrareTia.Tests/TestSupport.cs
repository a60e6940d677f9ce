extern alias stub;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DrareTia.Services;
using DrareTia.Views;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(DrareTia.Tests.TestApp))]
// HOME, PATH and the stand-in log are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrareTia.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// A fresh HOME (ConfigurationService reads and writes under it), stubs/bin first on PATH and a
/// fresh stand-in command log.
/// </summary>
public static class TestHome
{
    public static readonly string StubsBin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));

    public static string CommandLog { get; private set; } = "";

    public static string SettingsPath => Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".config/fenrario-interactive-board/appsettings.json");

    /// <summary>
    /// Points HOME at a new folder; with sections given, writes the user settings file from the
    /// shipped defaults with those sections merged in.
    /// </summary>
    public static void Create(object? sections = null)
    {
        var home = Directory.CreateTempSubdirectory("board-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(StubsBin)) Environment.SetEnvironmentVariable("PATH", StubsBin + ":" + path);
        CommandLog = Path.Combine(home, "commands.log");
        Environment.SetEnvironmentVariable("STUB_COMMAND_LOG", CommandLog);

        if (sections == null) return;
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        settings.Merge(JObject.FromObject(sections));
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, settings.ToString());
    }

    /// <summary>
    /// A registered board at the given server, with a private GUID of its own and no web server.
    /// </summary>
    public static string CreateRegistered(int serverPort, object? extra = null)
    {
        var guid = Guid.NewGuid().ToString();
        var sections = JObject.FromObject(new
        {
            Server = new { Address = "localhost", Port = serverPort },
            Board = new { GuidPrivate = guid, GuidCommon = "11111111-1111-1111-1111-111111111111", FirstRun = false, Registered = true, Description = "Test Tahtası" },
            WebServer = new { Enabled = false },
            Update = new { Enabled = false }
        });
        if (extra != null) sections.Merge(JObject.FromObject(extra));
        Create(sections);
        return guid;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Lets the UI thread run until the condition holds, or fails after ten seconds.
    /// </summary>
    public static Task WaitUntil(Func<bool> condition, string what) => WaitUntil(() => Task.FromResult(condition()), what);

    public static async Task WaitUntil(Func<Task<bool>> condition, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!await condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "Timed out waiting for: " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// The school-server stand-in, run in this process on a free loopback port.
/// </summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    public int Port { get; }
    public HttpClient Http { get; }

    private StandIn(WebApplication app, int port)
    {
        _app = app;
        Port = port;
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public static Task<StandIn> StartAsync(params string[] options) => StartAsync(TestHome.FreePort(), options);

    public static async Task<StandIn> StartAsync(int port, params string[] options)
    {
        var app = stub::SchoolServer.SchoolServerApp.Build(new[] { "--urls", $"http://127.0.0.1:{port}" }.Concat(options).ToArray());
        await app.StartAsync();
        return new StandIn(app, port);
    }

    public async Task PostAsync(string path, object body)
    {
        var response = await Http.PostAsync(path, new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    public async Task<JObject> BoardsAsync() => JObject.Parse(await Http.GetStringAsync("/api/boards"));

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>
/// The controller, control panel and lock window, joined as App joins them.
/// </summary>
public sealed class TestBoard
{
    public ApplicationController Controller { get; } = new ApplicationController();
    public ControlPanel Panel { get; } = new ControlPanel();
    public LockWindow Window { get; } = new LockWindow();

    public TestBoard()
    {
        Window.SetReferences(Panel, Controller);
        Controller.SetLockWindow(Window);
        Panel.SetReferences(Window, Controller);
        Window.Show();
    }

    public async Task StartAsync()
    {
        Assert.True(await Controller.InitializeAsync());
        await Controller.StartAsync();
    }

    public static void Click(Window window, string buttonName) =>
        window.FindControl<Button>(buttonName)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
