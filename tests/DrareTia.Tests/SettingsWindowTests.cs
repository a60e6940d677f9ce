/*
 * Tests the settings window in several cases. A valid save registers the board with a StandIn
 * server and writes the Server and Board sections. Invalid fields stop the save with an error and
 * leave the file untouched. With no server reachable, the settings are still written, but the
 * board stays unregistered. The first-run flow connects with the saved values, and the connection
 * test reports success or failure. OpenWith shows and fills a window, and DismissMessageAsync
 * reads and closes each message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using DrareTia.Models;
using DrareTia.Services;
using DrareTia.Views;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrareTia.Tests;

public class SettingsWindowTests
{
    private static SettingsWindow OpenWith(string address, int port, string mebCode = "765432", string description = "10-B Tahtası")
    {
        var window = new SettingsWindow();
        window.Show();
        return Fill(window, address, port, mebCode, description);
    }

    private static SettingsWindow Fill(SettingsWindow window, string address, int port, string mebCode = "765432", string description = "10-B Tahtası")
    {
        window.FindControl<TextBox>("txtServerAddress")!.Text = address;
        window.FindControl<TextBox>("txtServerPort")!.Text = port.ToString();
        window.FindControl<TextBox>("txtMebCode")!.Text = mebCode;
        window.FindControl<TextBox>("txtBranch")!.Text = "B";
        window.FindControl<TextBox>("txtLocation")!.Text = "Kat 2";
        window.FindControl<TextBox>("txtDescription")!.Text = description;
        // Index 10 is stored as ClassLevel 10 and sent to the server as ClassLevelId 11.
        window.FindControl<ComboBox>("cmbClassLevel")!.SelectedIndex = 10;
        return window;
    }

    /// <summary>
    /// Waits for the window's message box, reads it and presses its button.
    /// </summary>
    private static async Task<(string Title, string Text)> DismissMessageAsync(Window owner)
    {
        Window? box = null;
        // Message boxes are found as visible owned windows titled Bilgi or Hata; the or pattern
        // applies to Title only.
        await TestHome.WaitUntil(() => (box = owner.OwnedWindows.FirstOrDefault(w => w.IsVisible && w.Title is "Bilgi" or "Hata")) != null, "a message box");
        // The box content is taken as a StackPanel with the message text first and the button
        // second.
        var panel = (StackPanel)box!.Content!;
        ((Button)panel.Children[1]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        return (box.Title!, ((TextBlock)panel.Children[0]).Text!);
    }

    [AvaloniaFact]
    public async Task SaveRegistersTheBoardAndWritesTheSettings()
    {
        await using var server = await StandIn.StartAsync();
        TestHome.Create();
        var window = OpenWith("localhost", server.Port);

        TestBoard.Click(window, "btnSave");

        Assert.Equal(("Bilgi", "Tahta başarıyla sunucuya kaydedildi!"), await DismissMessageAsync(window));
        // The save can finish after the message appears, so the flag is awaited instead of checked
        // at once.
        await TestHome.WaitUntil(() => window.SettingsSaved, "the save");
        var config = new ConfigurationService();
        var board = config.GetSection<BoardSettings>("Board");
        Assert.Equal(("localhost", server.Port), (config.GetSection<ServerSettings>("Server").Address, config.GetSection<ServerSettings>("Server").Port));
        Assert.False(board.FirstRun);
        Assert.True(board.Registered);
        Assert.NotEqual(board.GuidCommon, board.GuidPrivate);
        Assert.Equal((765432L, "10-B Tahtası", 10), (board.MebCode, board.Description, board.ClassLevel));

        var registration = (JObject)(await server.BoardsAsync())["Registrations"]!.Single();
        Assert.Equal(board.GuidPrivate, (string)registration["PrivateGuid"]!);
        Assert.Equal(765432L, (long)registration["MebCode"]!);
        Assert.Equal("10-B Tahtası", (string)registration["Description"]!);
        Assert.Equal(11, (int)registration["ClassLevelId"]!);
        Assert.Equal(("localhost", server.Port, false), ((string)registration["ServerAddress"]!, (int)registration["ServerPort"]!, (bool)registration["ServerAddressIsIp"]!));
    }

    [AvaloniaFact]
    public async Task InvalidFieldsStopTheSaveAndAServerDownStillSaves()
    {
        TestHome.Create();
        // Constructing the service writes the default settings file, giving a baseline to compare
        // against.
        new ConfigurationService();
        var before = File.ReadAllText(TestHome.SettingsPath);
        // This port was free a moment ago, so no server answers on it.
        var closedPort = TestHome.FreePort();

        // Each window fails on one field: a blank address, port 0, a five-digit MEB code or an
        // empty description. All other fields are valid.
        foreach (var (window, message) in new[]
        {
            (OpenWith(" ", closedPort), "Sunucu adresi boş olamaz!"),
            (OpenWith("localhost", 0), "Geçerli bir port numarası giriniz!"),
            (OpenWith("localhost", closedPort, mebCode: "99999"), "Geçerli bir MEB kodu giriniz! (En az 6 haneli)"),
            (OpenWith("localhost", closedPort, description: ""), "Açıklama alanı boş olamaz!"),
        })
        {
            TestBoard.Click(window, "btnSave");
            Assert.Equal(("Hata", message), await DismissMessageAsync(window));
            Assert.False(window.SettingsSaved);
            window.Close();
        }
        // None of the four refused saves changed the settings file.
        Assert.Equal(before, File.ReadAllText(TestHome.SettingsPath));

        // With no server the save still goes through, reporting the failed registration in an info
        // box.
        var offline = OpenWith("localhost", closedPort);
        TestBoard.Click(offline, "btnSave");
        var (title, text) = await DismissMessageAsync(offline);
        Assert.Equal("Bilgi", title);
        Assert.Contains("Sunucuya kayıt yapılamadı", text);
        await TestHome.WaitUntil(() => offline.SettingsSaved, "the save");
        var saved = new ConfigurationService();
        Assert.Equal(closedPort, saved.GetSection<ServerSettings>("Server").Port);
        Assert.False(saved.GetSection<BoardSettings>("Board").FirstRun);
        // Not registered, so the next start opens the settings window again.
        Assert.False(saved.GetSection<BoardSettings>("Board").Registered);
    }

    [AvaloniaFact]
    public async Task FirstRunSaveConnectsTheBoardWithTheSavedServerAndGuid()
    {
        await using var server = await StandIn.StartAsync();
        // The starting settings name a port nobody listens on. A connection to the StandIn
        // therefore proves the board used the port typed in the window.
        TestHome.Create(new { Server = new { Address = "localhost", Port = TestHome.FreePort() }, WebServer = new { Enabled = false }, Update = new { Enabled = false } });
        SettingsWindow? settings = null;
        // The class handler catches the SettingsWindow that InitializeAsync opens, since the test
        // holds no reference to it. Disposing the handle removes the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<SettingsWindow>((window, _) => settings = window);
        // Without file change notifications the settings read at start see the save only seconds
        // later, so the board must connect through the settings it reads again.
        Environment.SetEnvironmentVariable("DOTNET_USE_POLLING_FILE_WATCHER", "1");
        try
        {
            var board = new TestBoard();
            // The task is not awaited here; it completes only after the settings window below is
            // saved.
            var initialize = board.Controller.InitializeAsync();
            await TestHome.WaitUntil(() => settings != null, "the settings window");
            TestBoard.Click(Fill(settings!, "localhost", server.Port), "btnSave");
            Assert.Equal("Tahta başarıyla sunucuya kaydedildi!", (await DismissMessageAsync(settings!)).Text);
            Assert.True(await initialize);
            // StartAsync is left running, and the board's lock status reaching the server shows it
            // connected.
            _ = board.Controller.StartAsync();

            // The GUID is read back from the saved file, since it was generated during the save.
            var guid = new ConfigurationService().GetSection<BoardSettings>("Board").GuidPrivate;
            await TestHome.WaitUntil(async () => (await server.BoardsAsync())["LockStatuses"]!.Any(s => (string)s["Guid"]! == guid), "the board's lock status");
            await board.Controller.StopAsync();
        }
        finally
        {
            // Cleared so that later tests use the default file watcher again.
            Environment.SetEnvironmentVariable("DOTNET_USE_POLLING_FILE_WATCHER", null);
        }
    }

    [AvaloniaFact]
    public async Task TestSucceedsAgainstTheServerAndFailsOnAClosedPort()
    {
        await using var server = await StandIn.StartAsync();
        TestHome.Create();
        var window = OpenWith("localhost", server.Port);
        var testButton = window.FindControl<Button>("btnTest")!;

        TestBoard.Click(window, "btnTest");
        Assert.Equal(("Bilgi", "Sunucu bağlantı testi başarılı!"), await DismissMessageAsync(window));
        // The test waits for the button to be enabled again before the second test is run.
        await TestHome.WaitUntil(() => testButton.IsEnabled, "the test to finish");

        // Only the port changes, so the next connection test targets a closed port.
        window.FindControl<TextBox>("txtServerPort")!.Text = TestHome.FreePort().ToString();
        TestBoard.Click(window, "btnTest");
        var (title, text) = await DismissMessageAsync(window);
        Assert.Equal("Hata", title);
        Assert.StartsWith("Sunucuya bağlanılamadı.", text);
    }
}
