/*
 * Runs the full-screen lock screen. Locking shows it full screen and hides the control panel, and
 * unlocking does the reverse. Each change is reported to the server through the application
 * controller handed in by SetReferences. Announcements are fetched from the configured lock page
 * URL, optionally on a timer, and rebuilt as cards on the UI thread. The unlock button opens a
 * QR/PIN dialog built from the board description, and only a true result from that dialog unlocks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using DrareTia.Models;
using DrareTia.Services;

namespace DrareTia.Views;

/// <summary>
/// Full-screen lock screen: the board's description, the school's announcements and the PIN
/// unlock. Unlocking hides it and shows the control panel.
/// </summary>
public partial class LockWindow : Window
{
    /// <summary>
    /// Settings are read through GetSection at each use rather than copied into fields.
    /// </summary>
    private readonly ConfigurationService _config = new ConfigurationService();
    private readonly AnnouncementService _announcementService = new AnnouncementService();
    private ControlPanel? _controlPanel;
    private ApplicationController? _appController;
    private DispatcherTimer? _refreshTimer;
    private bool _screenLocked;

    public LockWindow()
    {
        InitializeComponent();

        var unlockButton = this.FindControl<Button>("btnUnlock");
        if (unlockButton != null)
        {
            unlockButton.Click += async (s, e) => await ShowUnlockDialogAsync();
        }

        ShowDescription();
    }

    /// <summary>
    /// Call this before the screen is locked or unlocked, so the control panel and the server
    /// follow.
    /// </summary>
    public void SetReferences(ControlPanel controlPanel, ApplicationController appController)
    {
        _controlPanel = controlPanel;
        _appController = appController;
    }

    /// <summary>
    /// True shows this window full screen and hides the control panel; false does the reverse.
    /// Each change is reported to the server.
    /// </summary>
    public bool ScreenLocked
    {
        // SignalRClientService.ConnectAsync reads this value after each connect to resend the
        // current state.
        get => _screenLocked;
        set
        {
            // Every assignment runs the whole sequence and sends a status, even when the value
            // does not change.
            _screenLocked = value;
            Console.WriteLine($"[LOCK] Screen {(value ? "locked" : "unlocked")}");
            if (value)
            {
                ShowDescription();
                Show();
                WindowState = WindowState.FullScreen;
                _controlPanel?.Hide();
            }
            else
            {
                Hide();
                _controlPanel?.Show();
            }

            if (_appController != null)
            {
                // The status is sent fire-and-forget, so the setter does not wait for the server.
                // Before SetReferences is called, no status is sent and the control panel is
                // neither shown nor hidden.
                _ = _appController.SendLockStatusUpdateAsync(value);
            }
        }
    }

    public void UpdateConnectionStatus(bool connected)
    {
        // Posted to the UI thread, so connection events raised on any thread can call this method.
        Dispatcher.UIThread.Post(() =>
        {
            var status = this.FindControl<TextBlock>("txtConnectionStatus");
            if (status != null)
            {
                status.Text = connected ? "● Sunucuya bağlı" : "○ Sunucu bağlantısı yok";
                status.Foreground = connected ? Brushes.LightGreen : new SolidColorBrush(Color.Parse("#FCD34D"));
            }
        });
    }

    public void ShowUpdateNotification(bool show)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var notice = this.FindControl<Border>("pnlUpdateNotice");
            if (notice != null)
            {
                notice.IsVisible = show;
            }
        });
    }

    /// <summary>
    /// Loads the lock page and, when LockPage.RefreshTimerEnabled is set, reloads it every
    /// RefreshInterval milliseconds.
    /// </summary>
    public void NavigateToLockPage()
    {
        var lockPage = _config.GetSection<LockPageSettings>("LockPage");
        // The previous timer is stopped first, so repeated calls leave at most one timer running.
        _refreshTimer?.Stop();
        _refreshTimer = null;
        if (lockPage.RefreshTimerEnabled)
        {
            // The interval is in milliseconds: a RefreshInterval of 60000 reloads once a minute.
            _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(lockPage.RefreshInterval) };
            _refreshTimer.Tick += (s, e) => RefreshLockPage();
            _refreshTimer.Start();
            Console.WriteLine($"[LOCK] Lock page refresh every {lockPage.RefreshInterval} ms");
        }

        // The first load happens right away, whether or not the timer is on.
        RefreshLockPage();
    }

    public void RefreshLockPage()
    {
        _ = LoadAnnouncementsAsync();
    }

    private async Task LoadAnnouncementsAsync()
    {
        var server = _config.GetSection<ServerSettings>("Server");
        var board = _config.GetSection<BoardSettings>("Board");
        // The lock page URL takes {0} the server address, {1} the port, {2} the board guid and {3}
        // this assembly's version, followed by the last value below.
        var lockPage = _config.GetSection<LockPageSettings>("LockPage");
        // The last value says whether this is Windows 7, which it never is here.
        var url = string.Format(lockPage.Url, server.Address, server.Port, board.GuidPrivate,
            ApplicationSettings.GetAssemblyVersion(), false);

        Console.WriteLine($"[LOCK] Loading lock page: {url}");
        var announcements = await _announcementService.GetAnnouncementsAsync(url);
        // ShowAnnouncements touches controls, so it runs through the UI dispatcher whatever thread
        // the await resumed on.
        await Dispatcher.UIThread.InvokeAsync(() => ShowAnnouncements(announcements));
    }

    private void ShowAnnouncements(List<Announcement> announcements)
    {
        var panel = this.FindControl<StackPanel>("pnlAnnouncements");
        var noAnnouncements = this.FindControl<TextBlock>("txtNoAnnouncements");
        // Without the panel nothing is shown, and the count is not logged either.
        if (panel == null) return;

        // Clearing also removes the placeholder text, so it is added back first. It stays at the
        // top and is visible only when the list is empty.
        panel.Children.Clear();
        if (noAnnouncements != null)
        {
            panel.Children.Add(noAnnouncements);
            noAnnouncements.IsVisible = announcements.Count == 0;
        }

        foreach (var announcement in announcements)
        {
            // Each announcement becomes a rounded card with its title above its content, both
            // wrapping.
            panel.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#2563EB")),
                CornerRadius = new Avalonia.CornerRadius(8),
                Padding = new Avalonia.Thickness(15),
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = announcement.Title,
                            FontSize = 20,
                            FontWeight = FontWeight.Bold,
                            Foreground = new SolidColorBrush(Color.Parse("#FCA5A5")),
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = announcement.Content,
                            FontSize = 16,
                            Foreground = Brushes.White,
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                }
            });
        }

        Console.WriteLine($"[LOCK] {announcements.Count} announcements shown");
    }

    private void ShowDescription()
    {
        var description = this.FindControl<TextBlock>("txtDescription");
        if (description != null)
        {
            // Read from the Board section at each call; locking calls this method again.
            description.Text = _config.GetSection<BoardSettings>("Board").Description;
        }
    }

    private async Task ShowUnlockDialogAsync()
    {
        try
        {
            Console.WriteLine("[LOCK] Unlock button clicked");
            var description = _config.GetSection<BoardSettings>("Board").Description;
            // The QR data and the dialog are both built from the Board description, and the dialog
            // decides whether the PIN is accepted.
            var qrData = QRUnlockService.GenerateQRDataForPIN(description);
            var dialog = new QRUnlockDialog(qrData, description, new QRUnlockService());

            // Any result other than true keeps the screen locked.
            if (await dialog.ShowDialog<bool>(this))
            {
                Console.WriteLine("[LOCK] PIN accepted, unlocking");
                ScreenLocked = false;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LOCK] Unlock dialog error: {ex.Message}");
        }
    }
}
