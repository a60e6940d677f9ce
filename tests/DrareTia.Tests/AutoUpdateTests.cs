/*
 * Tests the update check and install of AutoUpdateService against a StandIn server that offers a
 * .deb built with dpkg-deb. CheckAsync sets up a fresh registered HOME at that server, creates the
 * service and records whether UpdateAvailable fired. The install test first fails with a wrong
 * password, then succeeds. The command log set up by TestHome then shows which install ran.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DrareTia.Models;
using DrareTia.Services;
using Xunit;

namespace DrareTia.Tests;

public class AutoUpdateTests
{
    /// <summary>
    /// Builds a small real .deb with dpkg-deb, so the stand-in dpkg can read its name and version.
    /// </summary>
    private static string BuildPackage(string version)
    {
        // Each call gets its own temporary folder, so packages of different versions do not
        // overwrite each other.
        var root = Directory.CreateTempSubdirectory("board-deb-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "pkg/DEBIAN"));
        File.WriteAllText(Path.Combine(root, "pkg/DEBIAN/control"),
            $"Package: fenrario-board\nVersion: {version}\nArchitecture: all\nMaintainer: Test <test@example.com>\nDescription: test package\n");
        var deb = Path.Combine(root, "fenrario-board.deb");
        using var process = Process.Start("dpkg-deb", new[] { "--build", Path.Combine(root, "pkg"), deb })!;
        process.WaitForExit();
        // Failing here points at the package build rather than at a later, less clear update
        // error.
        Assert.Equal(0, process.ExitCode);
        return deb;
    }

    /// <summary>
    /// The returned raised is read only after the awaited check completes, so it reflects an event
    /// fired during that check.
    /// </summary>
    private static async Task<(AutoUpdateService Service, UpdateInfo? Info, bool Raised)> CheckAsync(StandIn server)
    {
        // Writing a new registered HOME on each call makes the service read this StandIn's port.
        TestHome.CreateRegistered(server.Port);
        var service = new AutoUpdateService(new ConfigurationService());
        var raised = false;
        service.UpdateAvailable += (s, info) => raised = true;
        return (service, await service.CheckForUpdateAsync(), raised);
    }

    [Fact]
    public async Task CheckFindsOnlyANewerVersion()
    {
        var deb = BuildPackage("1.0.7.0");
        await using (var newer = await StandIn.StartAsync("--UpdateFile", deb, "--UpdateVersion", "1.0.7.0", "--UpdateNotes", "Hata düzeltmeleri"))
        {
            var (_, info, raised) = await CheckAsync(newer);
            Assert.True(raised);
            Assert.True(info!.UpdateAvailable);
            Assert.Equal(("1.0.7.0", "1.0.6.0", "Hata düzeltmeleri"), (info.LatestVersion, info.CurrentVersion, info.ReleaseNotes));
            Assert.Equal(new FileInfo(deb).Length, info.FileSize);
        }

        await using var same = await StandIn.StartAsync("--UpdateFile", deb, "--UpdateVersion", "1.0.6.0");
        var (_, sameInfo, sameRaised) = await CheckAsync(same);
        Assert.False(sameRaised);
        Assert.False(sameInfo!.UpdateAvailable);
    }

    [Fact]
    public async Task InstallRunsOnlyWithTheRightPassword()
    {
        await using var server = await StandIn.StartAsync("--UpdateFile", BuildPackage("1.0.7.0"), "--UpdateVersion", "1.0.7.0");
        var (service, info, _) = await CheckAsync(server);
        // The right-password case below uses this same value.
        Environment.SetEnvironmentVariable("STUB_SUDO_PASSWORD", "gizli-parola");
        var progress = new List<int>();
        service.DownloadProgressChanged += (s, percent) => progress.Add(percent);

        Assert.False(await service.DownloadAndInstallUpdateAsync(info!, "yanlış"));
        // With the wrong password the install returns false and nothing is logged, so no dpkg
        // command ran.
        Assert.False(File.Exists(TestHome.CommandLog));

        Assert.True(await service.DownloadAndInstallUpdateAsync(info!, "gizli-parola"));
        // The last progress report must be 100, the finished download.
        Assert.Equal(100, progress[^1]);
        Assert.Equal("dpkg -i fenrario-board 1.0.7.0\n", File.ReadAllText(TestHome.CommandLog));
    }
}
