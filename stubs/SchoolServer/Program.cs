// Stand-in for the school server, which is another program: it hosts the board hub and the HTTP
// routes the board calls (lock page, registration, health check, updates), keeps what the boards
// send in memory, and lists it at GET /api/boards. Start it with
//   dotnet run --project stubs/SchoolServer -- --urls http://127.0.0.1:5080
// and, to offer an update: --UpdateFile pkg.deb --UpdateVersion 1.0.7.0 --UpdateNotes "..." --UpdateMandatory false
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DrareTia.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace SchoolServer;

public static class SchoolServerApp
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR().AddNewtonsoftJsonProtocol();
        builder.Services.AddSingleton<SchoolState>();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<SchoolState>();
        var hub = app.Services.GetRequiredService<IHubContext<BoardHub>>();
        var update = app.Configuration;

        app.MapHub<BoardHub>("/boardHub");

        app.MapPost("/api/command", async (HttpRequest request) =>
        {
            var command = JsonConvert.DeserializeObject<SignalRRequest>(await ReadBodyAsync(request), new StringEnumConverter());
            await hub.Clients.All.SendAsync("ReceiveCommand", command);
            return Json(new { Sent = command.Request.ToString(), command.TargetId });
        });

        app.MapGet("/api/boards", () => Json(state.Snapshot()));

        app.MapPost("/api/announcements", async (HttpRequest request) =>
        {
            var announcement = JObject.Parse(await ReadBodyAsync(request));
            lock (state) state.Announcements.Add(((string)announcement["Title"] ?? "", (string)announcement["Content"] ?? ""));
            return Results.Ok();
        });

        app.MapGet("/EtkilesimliTahtaClient/PageLock", () =>
        {
            var html = new StringBuilder("<html><body>\n");
            lock (state)
            {
                foreach (var (title, content) in state.Announcements)
                {
                    html.Append("<div class=\"card\">\n<div class=\"card-header\">\n")
                        .Append($"<h6 class=\"text-danger\">{WebUtility.HtmlEncode(title)}</h6>\n</div>\n")
                        .Append($"<div class=\"card-body\">\n<div style=\"white-space: pre-wrap\">{WebUtility.HtmlEncode(content)}</div>\n</div>\n</div>\n");
                }
            }
            return Results.Content(html.Append("</body></html>").ToString(), "text/html; charset=utf-8");
        });

        app.MapPost("/api/EtkilesimliTahta/RegisterBoard", async (HttpRequest request) =>
        {
            var registration = JObject.Parse(await ReadBodyAsync(request));
            if (string.IsNullOrEmpty((string)registration["PrivateGuid"]))
                return Results.BadRequest("PrivateGuid is required");
            lock (state) state.Registrations.Add(registration);
            return Results.Ok();
        });

        app.MapGet("/api/EtkilesimliTahta/HealthCheck", (string id) =>
            Guid.TryParse(id, out _) ? Results.Ok("OK") : Results.BadRequest("Invalid id"));

        app.MapGet("/api/EtkilesimliTahta/CheckUpdate", (string version) =>
        {
            var file = update["UpdateFile"];
            var latest = update["UpdateVersion"] ?? version;
            var available = file != null && Version.TryParse(latest, out var offered)
                && Version.TryParse(version, out var asked) && offered > asked;
            return Json(new UpdateInfo
            {
                UpdateAvailable = available,
                LatestVersion = latest,
                CurrentVersion = version,
                DownloadUrl = "",
                FileSize = file != null ? new FileInfo(file).Length : null,
                ReleaseNotes = update["UpdateNotes"] ?? "",
                MandatoryUpdate = bool.TryParse(update["UpdateMandatory"], out var mandatory) && mandatory
            });
        });

        app.MapGet("/api/EtkilesimliTahta/DownloadUpdate", (string version) =>
            update["UpdateFile"] is string file
                ? Results.File(Path.GetFullPath(file), "application/vnd.debian.binary-package", Path.GetFileName(file))
                : Results.NotFound());

        return app;
    }

    private static async Task<string> ReadBodyAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        return await reader.ReadToEndAsync();
    }

    private static IResult Json(object value) =>
        Results.Content(JsonConvert.SerializeObject(value, Formatting.Indented), "application/json");
}

/// <summary>
/// What the boards have sent, in memory only.
/// </summary>
public class SchoolState
{
    public List<JObject> Registrations { get; } = new();
    public List<object> LockStatuses { get; } = new();
    public List<SignalRResponse> Responses { get; } = new();
    public List<(string Title, string Content)> Announcements { get; } = new();

    public object Snapshot()
    {
        lock (this)
        {
            return new { Registrations = Registrations.ToList(), LockStatuses = LockStatuses.ToList(), Responses = Responses.ToList() };
        }
    }
}

public class BoardHub : Hub
{
    private readonly SchoolState _state;

    public BoardHub(SchoolState state)
    {
        _state = state;
    }

    public void UpdateLockStatus(string guid, bool isLocked)
    {
        Console.WriteLine($"[HUB] UpdateLockStatus {guid} {isLocked}");
        lock (_state) _state.LockStatuses.Add(new { Guid = guid, IsLocked = isLocked, Time = DateTime.Now });
    }

    public void SendResponse(SignalRResponse response)
    {
        Console.WriteLine($"[HUB] SendResponse {response.RequestId} {response.Message}");
        lock (_state) _state.Responses.Add(response);
    }
}
