/*
 * Shows a dialog that offers an application update and runs it when the user asks. A caller
 * creates the window, then calls SetUpdateInfo with the update details and the service. That call
 * subscribes to the service's progress and status events and fills in the labels. Clicking the
 * update button asks for a password in a separate dialog, then awaits the service's
 * download-and-install call, while the event handlers copy progress and status onto the UI thread.
 * The update's mandatory flag hides and blocks the "later" path, and closing the window detaches
 * the handlers from the service.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using DrareTia.Models;
using DrareTia.Services;

namespace DrareTia.Views
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Both stay null until SetUpdateInfo runs; UpdateUI and the update click return early
        /// while either is null.
        /// </summary>
        private UpdateInfo? _updateInfo;
        private AutoUpdateService? _updateService;
        /// <summary>
        /// Set only after the password dialog is confirmed, so cancelling the prompt leaves the
        /// button usable; only the exception path clears it again.
        /// </summary>
        private bool _updateStarted = false; // Spam koruması - sadece bir kez başlat

        // UI elementleri - Manuel olarak tanımlıyoruz
        private TextBlock? _currentVersionText;
        private TextBlock? _newVersionText;
        private TextBlock? _releaseNotesText;
        private TextBlock? _fileSizeText;
        private Border? _mandatoryWarning;
        private StackPanel? _progressPanel;
        private TextBlock? _statusText;
        private TextBlock? _progressText;
        private ProgressBar? _downloadProgress;
        private StackPanel? _buttonPanel;
        private Button? _updateButton;
        private Button? _laterButton;

        /// <summary>
        /// True only when DownloadAndInstallUpdateAsync returned true. A failed update closes the
        /// window with both result flags still false.
        /// </summary>
        public bool UpdateInstalled { get; private set; } = false;
        public bool UserDeclinedUpdate { get; private set; } = false;

        /// <summary>
        /// The XAML must be loaded before the lookups because FindControl searches the loaded tree.
        /// A name it does not find leaves its field null, which is why every later use is
        /// null-checked.
        /// </summary>
        public UpdateWindow()
        {
            InitializeComponent();
            InitializeUIElements();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void InitializeUIElements()
        {
            // UI elementlerini bul
            _currentVersionText = this.FindControl<TextBlock>("CurrentVersionText");
            _newVersionText = this.FindControl<TextBlock>("NewVersionText");
            _releaseNotesText = this.FindControl<TextBlock>("ReleaseNotesText");
            _fileSizeText = this.FindControl<TextBlock>("FileSizeText");
            _mandatoryWarning = this.FindControl<Border>("MandatoryWarning");
            _progressPanel = this.FindControl<StackPanel>("ProgressPanel");
            _statusText = this.FindControl<TextBlock>("StatusText");
            _progressText = this.FindControl<TextBlock>("ProgressText");
            _downloadProgress = this.FindControl<ProgressBar>("DownloadProgress");
            _buttonPanel = this.FindControl<StackPanel>("ButtonPanel");

            _updateButton = this.FindControl<Button>("UpdateButton");
            _laterButton = this.FindControl<Button>("LaterButton");
        }

        /// <summary>
        /// Subscribes the window's handlers before the first UI refresh; the matching unsubscribe
        /// happens in OnClosed.
        /// </summary>
        public void SetUpdateInfo(UpdateInfo updateInfo, AutoUpdateService updateService)
        {
            _updateInfo = updateInfo;
            _updateService = updateService;

            // Event handlers
            if (_updateService != null)
            {
                _updateService.DownloadProgressChanged += OnDownloadProgressChanged;
                _updateService.UpdateStatusChanged += OnUpdateStatusChanged;
            }

            // UI'yi güncelle
            UpdateUI();
        }

        /// <summary>
        /// Queues the label changes on the UI thread instead of setting them directly, so the same
        /// code path works whichever thread calls it.
        /// </summary>
        private void UpdateUI()
        {
            if (_updateInfo == null) return;

            // UI thread'de güncelle
            Dispatcher.UIThread.Post(() =>
            {
                if (_currentVersionText != null)
                    _currentVersionText.Text = _updateInfo.CurrentVersion ?? "?";
                
                if (_newVersionText != null)
                    _newVersionText.Text = _updateInfo.LatestVersion ?? "?";

                if (_releaseNotesText != null)
                    _releaseNotesText.Text = !string.IsNullOrEmpty(_updateInfo.ReleaseNotes) 
                        ? _updateInfo.ReleaseNotes 
                        : "Bu sürüm için detaylı notlar bulunmuyor.";

                // The size label is left unchanged when FileSize is null. Example: 5,242,880 bytes
                // / 1024 / 1024 gives "5.00 MB".
                if (_fileSizeText != null && _updateInfo.FileSize.HasValue)
                {
                    var sizeMB = _updateInfo.FileSize.Value / 1024.0 / 1024.0;
                    _fileSizeText.Text = $"{sizeMB:F2} MB";
                }

                // Zorunlu güncelleme uyarısı
                if (_mandatoryWarning != null)
                    _mandatoryWarning.IsVisible = _updateInfo.MandatoryUpdate;

                // Zorunlu güncelleme ise "Daha Sonra" butonunu gizle
                if (_laterButton != null)
                    _laterButton.IsVisible = !_updateInfo.MandatoryUpdate;
            });
        }

        /// <summary>
        /// Runs the whole update: guard, password prompt, button lock, service call, then report.
        /// Because it returns before _updateStarted is set, a cancelled prompt does not lock the
        /// window.
        /// </summary>
        private async void UpdateButton_Click(object? sender, RoutedEventArgs e)
        {
            // Spam koruması - Eğer güncelleme zaten başladıysa, hiçbir şey yapma
            if (_updateStarted)
            {
                return;
            }

            if (_updateInfo == null || _updateService == null) return;

            // Şifre dialog'unu aç
            var passwordDialog = new UpdatePasswordDialog();
            // Passing this as owner makes the await last until the password dialog closes, so
            // IsConfirmed and Password hold their final values when read.
            await passwordDialog.ShowDialog(this);

            // Kullanıcı iptal etti mi?
            if (!passwordDialog.IsConfirmed || string.IsNullOrEmpty(passwordDialog.Password))
            {
                Console.WriteLine("[UPDATE UI] Update cancelled by user");
                return;
            }

            Console.WriteLine("[UPDATE UI] Password received - proceeding with update");

            // Şimdi güncelleme başladı - spam korumasını AKTIFLEŞTİR
            _updateStarted = true;

            // Butonları devre dışı bırak
            if (_updateButton != null) _updateButton.IsEnabled = false;
            if (_laterButton != null) _laterButton.IsEnabled = false;

            // Progress panel'ı göster
            if (_progressPanel != null) _progressPanel.IsVisible = true;

            try
            {
                Console.WriteLine("[UPDATE UI] Starting update with password...");
                // The entered password goes straight to the service; while this await is pending,
                // progress and status arrive through the subscribed events.
                bool success = await _updateService.DownloadAndInstallUpdateAsync(_updateInfo, passwordDialog.Password);

                if (success)
                {
                    UpdateInstalled = true;

                    // The success message is written on the UI thread, then the handler pauses for
                    // 1500 ms.
                    Console.WriteLine("[UPDATE UI] Update completed successfully");

                    // Başarı mesajı
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        if (_statusText != null)
                            _statusText.Text = "✓ Güncelleme başarıyla tamamlandı! Yeniden başlatılıyor...";
                    });

                    // Kısa bekle
                    await Task.Delay(1500);
                }
                else
                {
                    // On a false result the error dialog is built in code and shown modally on the
                    // UI thread. After it closes, this window closes too, leaving _updateStarted
                    // set and both result flags false.
                    Console.WriteLine("[UPDATE UI] Update failed");

                    // Hata mesajı - UI thread'de çalıştır
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        if (_statusText != null)
                            _statusText.Text = "Güncelleme başarısız oldu";

                        // Hata dialog'u
                        var errorDialog = new Window
                        {
                            Title = "Güncelleme Hatası",
                            Width = 400,
                            Height = 150,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            CanResize = false
                        };

                        var panel = new StackPanel
                        {
                            Margin = new Avalonia.Thickness(20),
                            Spacing = 15
                        };

                        panel.Children.Add(new TextBlock
                        {
                            Text = "Güncelleme sırasında bir hata oluştu.",
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            FontSize = 14
                        });

                        var okButton = new Button
                        {
                            Content = "Tamam",
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            Width = 100
                        };
                        // Closing the error dialog completes the awaited ShowDialog, which lets
                        // the close of this window run.
                        okButton.Click += (s, e) => errorDialog.Close();
                        panel.Children.Add(okButton);

                        errorDialog.Content = panel;
                        await errorDialog.ShowDialog(this);

                        this.Close();
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the try block, unlike a false return, keep the window open and
                // re-arm the buttons for another attempt.
                Console.WriteLine($"[UPDATE UI] Error: {ex.Message}");
                if (_statusText != null)
                    _statusText.Text = "Hata oluştu";

                // Tekrar denemeye izin ver
                _updateStarted = false;

                // Butonları tekrar aktif et (hata durumunda)
                if (_updateButton != null) _updateButton.IsEnabled = true;
                // The later button is re-enabled only for optional updates; the ?? false treats a
                // missing update info as optional.
                if (_laterButton != null && !(_updateInfo?.MandatoryUpdate ?? false))
                    _laterButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Matches the hidden button: for mandatory updates the click is ignored, so declining is
        /// impossible through this handler.
        /// </summary>
        private void LaterButton_Click(object? sender, RoutedEventArgs e)
        {
            // Zorunlu güncellemede "Daha Sonra" devre dışı
            if (_updateInfo?.MandatoryUpdate == true)
                return;

            Console.WriteLine("[UPDATE UI] User declined update");
            UserDeclinedUpdate = true;
            this.Close();
        }

        /// <summary>
        /// The service may raise this on any thread, so Post queues the change on the UI thread.
        /// The value is shown as given: 42 sets the bar to 42 and the label to "42%".
        /// </summary>
        private void OnDownloadProgressChanged(object? sender, int progress)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_downloadProgress != null)
                    _downloadProgress.Value = progress;
                
                if (_progressText != null)
                    _progressText.Text = $"{progress}%";
            });
        }

        /// <summary>
        /// The status is written as received and logged from inside the posted action, so the log
        /// line appears only once the UI thread runs it.
        /// </summary>
        private void OnUpdateStatusChanged(object? sender, string status)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_statusText != null)
                    _statusText.Text = status;
                
                Console.WriteLine($"[UPDATE UI] Status: {status}");
            });
        }

        /// <summary>
        /// Detaches both handlers so the service keeps no reference to this window after it closes
        /// and stops sending updates into it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_updateService != null)
            {
                _updateService.DownloadProgressChanged -= OnDownloadProgressChanged;
                _updateService.UpdateStatusChanged -= OnUpdateStatusChanged;
            }
            base.OnClosed(e);
        }
    }
}
