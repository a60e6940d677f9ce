/*
 * Checks that the first ConfigurationService copies the shipped appsettings.json unchanged to the
 * user settings path. It also checks that Save rewrites only the named section, so the other
 * sections keep their defaults after a reload.
 */
using System;
using System.IO;
using DrareTia.Models;
using DrareTia.Services;
using Xunit;

namespace DrareTia.Tests;

public class ConfigurationServiceTests
{
    [Fact]
    public void FirstUseCopiesDefaultsAndSaveReplacesOnlyItsSection()
    {
        TestHome.Create();
        Assert.False(File.Exists(TestHome.SettingsPath));

        var config = new ConfigurationService();
        Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")), File.ReadAllText(TestHome.SettingsPath));
        Assert.True(config.GetSection<BoardSettings>("Board").FirstRun);

        // Only Server is saved; the checks below on Board, WebServer and Update show the rest of
        // the file survived.
        config.Save("Server", new ServerSettings { Address = "okul.test", Port = 5081 });

        var reloaded = new ConfigurationService();
        var server = reloaded.GetSection<ServerSettings>("Server");
        Assert.Equal("okul.test", server.Address);
        Assert.Equal(5081, server.Port);
        Assert.Equal("Pardus Demo", reloaded.GetSection<BoardSettings>("Board").Description);
        Assert.Equal(35350, reloaded.GetSection<WebServerSettings>("WebServer").Port);
        Assert.Contains("CheckUpdate", reloaded.GetSection<UpdateSettings>("Update").CheckUpdateUrl);
    }
}
