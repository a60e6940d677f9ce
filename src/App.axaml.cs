/*
 * Starts the desktop app. Once the framework is up, it runs the startup sequence on the UI thread.
 * That sequence builds the application controller, the control panel and the lock window, and
 * links them to each other. It then shows the lock window as the main window, starts the periodic
 * update check and finally starts the controller. When the controller's initialization reports
 * failure, the app shuts down before any window is shown.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using DrareTia.Services;
using DrareTia.Views;

namespace DrareTia;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The first-run settings window closes before a main window exists, so only the lock
            // window's close ends the program.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // The startup sequence is posted rather than awaited, so it runs after this override
            // returns and after the base call has finished.
            Dispatcher.UIThread.Post(async () => await StartAsync(desktop));
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var controller = new ApplicationController();
        if (!await controller.InitializeAsync())
        {
            desktop.Shutdown();
            return;
        }

        var controlPanel = new ControlPanel();
        var lockWindow = new LockWindow();
        lockWindow.SetReferences(controlPanel, controller);
        controller.SetLockWindow(lockWindow);
        controlPanel.SetReferences(lockWindow, controller);

        var updateService = new AutoUpdateService(new ConfigurationService());
        updateService.UpdateAvailable += (s, info) =>
        {
            controlPanel.ShowUpdateNotification(true, info, updateService);
            lockWindow.ShowUpdateNotification(true);
        };

        desktop.MainWindow = lockWindow;
        lockWindow.Show();
        updateService.Start();
        await controller.StartAsync();
    }
}
