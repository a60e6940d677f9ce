/*
 * Runs a small control window placed near the bottom-right of the primary screen, which offers
 * screen locking, settings and update actions. The lock button and Ctrl+Alt+W set the lock
 * window's ScreenLocked flag and hide the panel. Ctrl+Alt+X opens a modal settings dialog and, if
 * the dialog reports saved settings, asks the application controller to reload. SetReferences must
 * be called before locking or reloading can do anything, because both check their references for
 * null. ShowUpdateNotification stores the update data that the update button later passes to a
 * modal update window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Threading.Tasks;
using DrareTia.Services;
using DrareTia.Models;

namespace DrareTia.Views;

public partial class ControlPanel : Window
{
    /// <summary>
    /// Both references stay null until SetReferences runs. While the lock window is null, the lock
    /// shortcut and the lock button only log or do nothing.
    /// </summary>
    private LockWindow? _lockWindow;
    private ApplicationController? _appController;
    /// <summary>
    /// This field and _updateService are set together and cleared together by
    /// ShowUpdateNotification. ShowUpdateWindowAsync needs both of them to be non-null.
    /// </summary>
    private UpdateInfo? _pendingUpdateInfo;
    private AutoUpdateService? _updateService;

    public ControlPanel()
    {
        InitializeComponent();
        
        // Klavye kısayolları
        this.KeyDown += async (s, e) =>
        {
            // Ctrl+Alt+W - Ekranı Kilitle
            if (e.Key == Key.W && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Alt))
            {
                Console.WriteLine("[CONTROL] Lock shortcut pressed");
                if (_lockWindow != null)
                {
                    _lockWindow.ScreenLocked = true;
                    this.Hide();
                }
            }
            
            // Ctrl+Alt+X - Ayarlar
            if (e.Key == Key.X && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Alt))
            {
                Console.WriteLine("[CONTROL] Settings shortcut pressed");
                // OpenSettingsAsync catches every Exception itself, so awaiting it inside this
                // async handler does not rethrow.
                await OpenSettingsAsync();
            }
        };

        // Ekranın sağ alt köşesine konumlandır
        this.Opened += (s, e) =>
        {
            var screen = this.Screens.Primary;
            if (screen != null)
            {
                // The working area is in pixels, so the panel's size is scaled to pixels too. For
                // example, a 1920x1080 working area at 0,0 and a 280x230 panel at 100 percent give
                // x = 1920-280-20 = 1620 and y = 1080-230-60 = 790.
                var x = screen.WorkingArea.Right - (int)(this.Width * screen.Scaling) - 20;
                var y = screen.WorkingArea.Bottom - (int)(this.Height * screen.Scaling) - 60;
                this.Position = new PixelPoint(x, y);
            }
        };

        // Buton event'leri
        var updateButton = this.FindControl<Button>("btnUpdate");
        // If the markup has no control with this name, no handler is attached and the lookup fails
        // silently.
        if (updateButton != null)
        {
            updateButton.Click += async (s, e) =>
            {
                Console.WriteLine("[CONTROL] Update button clicked");
                await ShowUpdateWindowAsync();
            };
        }

        var lockButton = this.FindControl<Button>("btnLock");
        if (lockButton != null)
        {
            lockButton.Click += (s, e) =>
            {
                if (_lockWindow != null)
                {
                    Console.WriteLine("[CONTROL] Lock button clicked");
                    _lockWindow.ScreenLocked = true;
                    this.Hide();
                }
            };
        }
        
        // Pencere kapatılınca gizle
        this.Closing += (s, e) =>
        {
            // Cancelling the close means the window is never closed from here, only hidden. It can
            // then be shown again with the same references and state.
            e.Cancel = true;
            this.Hide();
        };
        
        // Versiyon bilgisini göster
        try
        {
            // Any failure while reading the configuration is swallowed by the empty catch, and the
            // version text is left unchanged.
            var configService = new ConfigurationService();
            var appSettings = configService.GetSection<ApplicationSettings>("Application");
            var versionText = this.FindControl<TextBlock>("txtVersion");
            if (versionText != null)
            {
                // For example, a Version of "1.2.0" is shown as "V. 1.2.0".
                versionText.Text = $"V. {appSettings.Version}";
            }
        }
        catch { }
    }

    public void SetReferences(LockWindow lockWindow, ApplicationController appController)
    {
        _lockWindow = lockWindow;
        _appController = appController;
    }

    private async Task OpenSettingsAsync()
    {
        try
        {
            Console.WriteLine("[CONTROL] Opening settings");
            var settingsWindow = new SettingsWindow();
            settingsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            settingsWindow.Topmost = true;
            // ShowDialog with this window as owner returns only after the settings window closes,
            // so SettingsSaved is read once the user has finished.
            await settingsWindow.ShowDialog(this);
            
            // Ayarlar kaydedildiyse yapılandırmayı yeniden yükle
            if (settingsWindow.SettingsSaved && _appController != null)
            {
                Console.WriteLine("[CONTROL] Settings saved, reloading...");
                await _appController.ReloadConfigAndReinitialize();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CONTROL] Error opening settings: {ex.Message}");
        }
    }

    public void ShowUpdateNotification(bool show, UpdateInfo? updateInfo = null, AutoUpdateService? updateService = null)
    {
        // The button and the fields are changed later on the UI thread, not before this method
        // returns.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var updateButton = this.FindControl<Button>("btnUpdate");
            if (updateButton != null)
            {
                updateButton.IsVisible = show;
                // Data is kept only when showing with non-null info. For example, show=true with
                // null info makes the button visible but clears the fields, and a click then only
                // logs "No pending update info".
                if (show && updateInfo != null)
                {
                    _pendingUpdateInfo = updateInfo;
                    _updateService = updateService;
                    Console.WriteLine($"[CONTROL] Update notification shown: {updateInfo.LatestVersion}");
                }
                else
                {
                    _pendingUpdateInfo = null;
                    _updateService = null;
                }
            }
        });
    }

    private async Task ShowUpdateWindowAsync()
    {
        if (_pendingUpdateInfo == null || _updateService == null)
        {
            Console.WriteLine("[CONTROL] No pending update info");
            return;
        }

        try
        {
            var updateWindow = new UpdateWindow();
            updateWindow.SetUpdateInfo(_pendingUpdateInfo, _updateService);
            await updateWindow.ShowDialog(this);
            
            // Güncelleme kurulduysa uygulama yeniden başlar
            if (updateWindow.UpdateInstalled)
            {
                Console.WriteLine("[CONTROL] Update installed, application will restart");
                // Returns without hiding the notification or checking MandatoryUpdate.
                return;
            }
            
            // Kullanıcı güncellemeyi reddetti
            if (updateWindow.UserDeclinedUpdate)
            {
                Console.WriteLine("[CONTROL] User declined update");
                
                // Bildirimi kapat
                ShowUpdateNotification(false);
                if (_lockWindow != null)
                {
                    _lockWindow.ShowUpdateNotification(false);
                }
            }
            // Zorunlu güncelleme kurulmadıysa uygulamayı kapat
            else if (_pendingUpdateInfo.MandatoryUpdate)
            {
                Console.WriteLine("[CONTROL] Mandatory update was not installed, exiting");
                Environment.Exit(0);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CONTROL] Error showing update window: {ex.Message}");
        }
    }
}
