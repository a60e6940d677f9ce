/*
 * Tests how a running board handles commands posted to a StandIn server. Lock and unlock change
 * the lock window and are answered. Commands for another board or another MEB code are dropped,
 * and a command to the common GUID is carried out unanswered. The board also reconnects after the
 * server returns. SendAsync posts each command with a fresh RequestId, and the response helpers
 * poll the server's Responses for that id.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrareTia.Tests;

public class RemoteCommandTests
{
    /// <summary>
    /// This matches the GuidCommon that TestHome.CreateRegistered writes for every board.
    /// </summary>
    private const string CommonGuid = "11111111-1111-1111-1111-111111111111";

    /// <summary>
    /// No test here writes a MEB code, so the default must match the board's configured one.
    /// </summary>
    private static async Task<Guid> SendAsync(StandIn server, string target, string request, long mebCode = 634419)
    {
        var requestId = Guid.NewGuid();
        await server.PostAsync("/api/command", new { RequestId = requestId, TargetId = target, SenderId = Guid.NewGuid(), MebCode = mebCode, Request = request });
        return requestId;
    }

    private static async Task<JObject?> ResponseAsync(StandIn server, Guid requestId) =>
        (await server.BoardsAsync())["Responses"]!.Children<JObject>().FirstOrDefault(r => (Guid)r["RequestId"]! == requestId);

    private static async Task<JObject> WaitForResponseAsync(StandIn server, Guid requestId)
    {
        JObject? response = null;
        // The assignment inside the condition keeps the response that ended the wait.
        await TestHome.WaitUntil(async () => (response = await ResponseAsync(server, requestId)) != null, "response " + requestId);
        return response!;
    }

    [AvaloniaFact]
    public async Task LockAndUnlockForThisBoardChangeTheScreenAndAreAnswered()
    {
        await using var server = await StandIn.StartAsync();
        var guid = TestHome.CreateRegistered(server.Port);
        var board = new TestBoard();
        await board.StartAsync();
        // A freshly started registered board begins locked.
        Assert.True(board.Window.ScreenLocked);

        var unlock = await SendAsync(server, guid, "UnlockScreen");
        var response = await WaitForResponseAsync(server, unlock);
        Assert.False(board.Window.ScreenLocked);
        Assert.True((bool)response["RequestSuccessful"]!);
        // The board answers with its own private GUID as SenderId.
        Assert.Equal(guid, (string)response["SenderId"]!);

        var lockRequest = await SendAsync(server, guid, "LockScreen");
        await WaitForResponseAsync(server, lockRequest);
        Assert.True(board.Window.ScreenLocked);

        // LockStatuses keeps every report. The last entry is locked after LockScreen and the third
        // from last is unlocked; the entry between them is not checked.
        var statuses = (await server.BoardsAsync())["LockStatuses"]!.Select(s => ((string)s["Guid"]!, (bool)s["IsLocked"]!)).ToList();
        Assert.Equal((guid, false), statuses[^3]);
        Assert.Equal((guid, true), statuses[^1]);
        await board.Controller.StopAsync();
    }

    [AvaloniaFact]
    public async Task CommandsAreFilteredByTargetAndMebCode()
    {
        await using var server = await StandIn.StartAsync();
        var guid = TestHome.CreateRegistered(server.Port);
        var board = new TestBoard();
        await board.StartAsync();

        // Another board's command and a wrong MEB code are dropped without an answer.
        var otherBoard = await SendAsync(server, Guid.NewGuid().ToString(), "UnlockScreen");
        var otherSchool = await SendAsync(server, guid, "UnlockScreen", mebCode: 111111);
        // This LockStatusUpdate is sent after the two dropped commands. Waiting for its answer
        // gives them time to be handled, and Message "True" shows the screen stayed locked.
        var status = await WaitForResponseAsync(server, await SendAsync(server, guid, "LockStatusUpdate"));
        Assert.Equal("True", (string)status["Message"]!);
        Assert.True(board.Window.ScreenLocked);
        Assert.Null(await ResponseAsync(server, otherBoard));
        Assert.Null(await ResponseAsync(server, otherSchool));

        // long.MaxValue matches every school.
        await WaitForResponseAsync(server, await SendAsync(server, guid, "UnlockScreen", mebCode: long.MaxValue));
        Assert.False(board.Window.ScreenLocked);

        // A command to the common GUID is carried out without an answer.
        var common = await SendAsync(server, CommonGuid, "LockScreen");
        // A common-GUID command gets no answer, so the test waits on the lock itself.
        await TestHome.WaitUntil(() => board.Window.ScreenLocked, "lock through the common GUID");
        // An answered later command shows the common one had time to answer before checking that
        // it did not.
        await WaitForResponseAsync(server, await SendAsync(server, guid, "LockStatusUpdate"));
        Assert.Null(await ResponseAsync(server, common));

        await WaitForResponseAsync(server, await SendAsync(server, guid, "Restart"));
        // The command log shows Restart ran systemctl reboot through the command found first on
        // PATH.
        Assert.Contains("systemctl reboot", File.ReadAllText(TestHome.CommandLog));
        await board.Controller.StopAsync();
    }

    [AvaloniaFact]
    public async Task TheBoardReconnectsWhenTheServerIsBackAfterAFailedRetry()
    {
        // This server is not declared with using, as the test stops it and starts another on the
        // same port.
        var server = await StandIn.StartAsync();
        var guid = TestHome.CreateRegistered(server.Port);
        var board = new TestBoard();
        await board.StartAsync();
        var status = board.Window.FindControl<TextBlock>("txtConnectionStatus")!;

        await server.DisposeAsync();
        await TestHome.WaitUntil(() => status.Text == "○ Sunucu bağlantısı yok", "the disconnect");
        // The first retry, five seconds after the disconnect, finds no server.
        await Task.Delay(6500);
        await using var restarted = await StandIn.StartAsync(server.Port);

        // A lock status with this board's GUID on the new server shows that it reconnected.
        await TestHome.WaitUntil(async () => (await restarted.BoardsAsync())["LockStatuses"]!.Any(s => (string)s["Guid"]! == guid), "the reconnect");
        await WaitForResponseAsync(restarted, await SendAsync(restarted, guid, "LockStatusUpdate"));
        await board.Controller.StopAsync();
    }
}
