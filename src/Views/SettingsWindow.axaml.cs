/*
 * Lets the user edit and save this board's server address and board details, and test the server
 * connection. The constructor loads the stored values into the form and wires the three buttons.
 * Saving validates the input, makes sure the board has its own GUID, tries to register with the
 * server, and then writes both config sections whether or not registration worked. Testing checks
 * server health using the stored private GUID. The two async handlers share _isProcessing, so a
 * click on one is ignored while the other is running. Every message appears as a small modal
 * window built in code.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DrareTia.Models;
using DrareTia.Services;

namespace DrareTia.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Shared by loading, saving and testing. The web client is built on this same instance.
        /// </summary>
        private readonly ConfigurationService _config;
        private readonly WebClientService _webClient;
        /// <summary>
        /// Set only after validation passes and cleared in each handler's finally block. While it
        /// is true, both click handlers return at once.
        /// </summary>
        private bool _isProcessing = false;

        /// <summary>
        /// Callers read this after the window closes. It becomes true only after both config
        /// sections have been written; cancelling or closing the window any other way leaves it
        /// false.
        /// </summary>
        public bool SettingsSaved { get; private set; } = false;

        public SettingsWindow()
        {
            // Must run before any FindControl call so that the named controls from the markup
            // exist.
            InitializeComponent();
            
            _config = new ConfigurationService();
            _webClient = new WebClientService(_config);
            
            // Fills the form before the handlers are attached. Any control that is not found is
            // skipped rather than failing.
            LoadSettings();

            var btnSave = this.FindControl<Button>("btnSave");
            var btnCancel = this.FindControl<Button>("btnCancel");
            var btnTest = this.FindControl<Button>("btnTest");

            if (btnSave != null)
                btnSave.Click += BtnSave_Click;
            if (btnCancel != null)
                btnCancel.Click += BtnCancel_Click;
            if (btnTest != null)
                btnTest.Click += BtnTest_Click;
        }

        private void LoadSettings()
        {
            var server = _config.GetSection<ServerSettings>("Server");
            var board = _config.GetSection<BoardSettings>("Board");

            var txtServerAddress = this.FindControl<TextBox>("txtServerAddress");
            var txtServerPort = this.FindControl<TextBox>("txtServerPort");
            var txtMebCode = this.FindControl<TextBox>("txtMebCode");
            var txtBranch = this.FindControl<TextBox>("txtBranch");
            var txtLocation = this.FindControl<TextBox>("txtLocation");
            var txtDescription = this.FindControl<TextBox>("txtDescription");
            var cmbClassLevel = this.FindControl<ComboBox>("cmbClassLevel");

            if (txtServerAddress != null)
                txtServerAddress.Text = server.Address;
            if (txtServerPort != null)
                txtServerPort.Text = server.Port.ToString();
            if (txtMebCode != null)
                txtMebCode.Text = board.MebCode.ToString();
            if (txtBranch != null)
                txtBranch.Text = board.Branch;
            if (txtLocation != null)
                txtLocation.Text = board.Location;
            if (txtDescription != null)
                txtDescription.Text = board.Description;
            // The stored ClassLevel is used directly as the combo index, and saving writes
            // SelectedIndex back, so the value round-trips unchanged.
            if (cmbClassLevel != null)
                cmbClassLevel.SelectedIndex = board.ClassLevel;
        }

        private async void BtnSave_Click(object? sender, RoutedEventArgs e)
        {
            if (_isProcessing)
                return;

            var txtServerAddress = this.FindControl<TextBox>("txtServerAddress");
            var txtServerPort = this.FindControl<TextBox>("txtServerPort");
            var txtMebCode = this.FindControl<TextBox>("txtMebCode");
            var txtBranch = this.FindControl<TextBox>("txtBranch");
            var txtLocation = this.FindControl<TextBox>("txtLocation");
            var txtDescription = this.FindControl<TextBox>("txtDescription");
            var cmbClassLevel = this.FindControl<ComboBox>("cmbClassLevel");
            var btnSave = this.FindControl<Button>("btnSave");

            // Checks run in order and stop at the first failure: one message is shown, then the
            // handler returns before the flag is set, so nothing is sent or saved.
            if (string.IsNullOrWhiteSpace(txtServerAddress?.Text))
            {
                await ShowErrorAsync("Sunucu adresi boş olamaz!");
                return;
            }

            // Accepts only integers from 1 to 65535. For example, "0", "65536" and "abc" are all
            // rejected.
            if (!int.TryParse(txtServerPort?.Text, out int port) || port <= 0 || port > 65535)
            {
                await ShowErrorAsync("Geçerli bir port numarası giriniz!");
                return;
            }

            // The code only needs to be at least 100000. "99999" is rejected and "100000" is
            // accepted; non-numeric text fails the parse.
            if (!long.TryParse(txtMebCode?.Text, out long mebCode) || mebCode < 100000)
            {
                await ShowErrorAsync("Geçerli bir MEB kodu giriniz! (En az 6 haneli)");
                return;
            }

            // Branch and location may be left blank and are saved as empty strings. The
            // description is required.
            if (string.IsNullOrWhiteSpace(txtDescription?.Text))
            {
                await ShowErrorAsync("Açıklama alanı boş olamaz!");
                return;
            }

            _isProcessing = true;
            // On success the window closes with this button still disabled; it is re-enabled only
            // in the outer catch.
            if (btnSave != null) btnSave.IsEnabled = false;

            ProgressWindow? progressWindow = null;

            try
            {
                // Show progress
                progressWindow = new ProgressWindow(ProgressWindow.MessageType.SendingToWebService);
                progressWindow.Show(this);

                // Get existing GUID from config, or generate new one
                var board = _config.GetSection<BoardSettings>("Board");
                
                // Equal values mean the board still carries the shared GUID, so a fresh one is
                // created. Once a different value has been saved, later saves reuse it.
                if (board.GuidPrivate == board.GuidCommon)
                {
                    // Still using COMMON GUID - generate new unique GUID
                    board.GuidPrivate = Guid.NewGuid().ToString();
                    Console.WriteLine($"[SETTINGS] Generated NEW GUID: {board.GuidPrivate}");
                }
                else
                {
                    Console.WriteLine($"[SETTINGS] Using EXISTING GUID: {board.GuidPrivate}");
                }
                
                // Guid.Parse throws if the stored GuidPrivate is not a valid GUID. The outer catch
                // then shows the error, and neither section is saved.
                var registrationRequest = new BoardRegistrationRequest
                {
                    PrivateGuid = Guid.Parse(board.GuidPrivate),
                    ServerAddress = txtServerAddress!.Text!.Trim(),
                    ServerPort = port,
                    ServerAddressIsIp = IsIpAddress(txtServerAddress.Text.Trim()),
                    MebCode = mebCode,
                    ClassLevelId = (cmbClassLevel?.SelectedIndex ?? 0) + 1,
                    Branch = txtBranch?.Text?.Trim() ?? "",
                    Location = txtLocation?.Text?.Trim() ?? "",
                    Description = txtDescription!.Text!.Trim(),
                    LocationIsClass = !string.IsNullOrWhiteSpace(txtBranch?.Text),
                    EducationType = EducationType.AllDay
                };

                // A registration failure is only logged. The local settings below are still saved,
                // so the board can work without the server, but it stays unregistered and the
                // settings window opens again at the next start.
                bool registrationSuccess = false;
                // Any exception from registration is swallowed here, so the flow continues to the
                // local save below.
                try
                {
                    await _webClient.RegisterBoardAsync(registrationRequest);
                    registrationSuccess = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Server registration failed: {ex.Message}");
                }
                finally
                {
                    // Runs on both outcomes, so the progress window is gone before either message
                    // box opens.
                    progressWindow?.Close();
                }

                if (registrationSuccess)
                {
                    // The message is awaited, so the config is written only after the user
                    // dismisses it.
                    await ShowInfoAsync("Tahta başarıyla sunucuya kaydedildi!");
                }
                else
                {
                    await ShowInfoAsync("Ayarlar kaydedildi.\n\n" +
                                  "Not: Sunucuya kayıt yapılamadı ama local olarak çalışabilirsiniz.");
                }

                // Save to local config
                var serverSettings = new ServerSettings
                {
                    Address = txtServerAddress!.Text!.Trim(),
                    Port = port
                };
                // The server section is written first. If saving the board section then throws,
                // this section is already stored while SettingsSaved stays false.
                _config.Save("Server", serverSettings);

                // Update board settings (keep the GUID that was generated/loaded)
                board.MebCode = mebCode;
                board.Branch = txtBranch?.Text?.Trim() ?? "";
                board.Location = txtLocation?.Text?.Trim() ?? "";
                board.Description = txtDescription!.Text!.Trim();
                // The raw index is stored here, while the request sends the index plus one. Index
                // 2 gives ClassLevelId 3, and no selection (-1) gives 0 in the request.
                board.ClassLevel = cmbClassLevel?.SelectedIndex ?? 0;
                board.FirstRun = false;
                // Records whether the server accepted the registration, separately from FirstRun,
                // which is cleared either way.
                board.Registered = registrationSuccess;
                
                Console.WriteLine($"[SETTINGS] BEFORE Save - GuidPrivate: {board.GuidPrivate}");
                // This also persists a GUID generated above, even when registration failed. The
                // next save then finds GuidPrivate different from GuidCommon and keeps it.
                _config.Save("Board", board);
                Console.WriteLine($"[SETTINGS] AFTER Save - GuidPrivate saved to config");

                SettingsSaved = true;
                // SettingsSaved is set before closing so the owner sees true once the window is
                // gone.
                Close();
            }
            catch (Exception ex)
            {
                // Covers failures outside the inner try, such as Guid.Parse or a config save, when
                // the progress window may still be open.
                progressWindow?.Close();
                await ShowErrorAsync($"Kayıt işlemi sırasında hata oluştu:\n{ex.Message}");
                if (btnSave != null) btnSave.IsEnabled = true;
            }
            finally
            {
                // Cleared on every path so either button works again if the window stays open.
                _isProcessing = false;
            }
        }

        private void BtnCancel_Click(object? sender, RoutedEventArgs e)
        {
            // Cancelling writes nothing to the config.
            SettingsSaved = false;
            Close();
        }

        private async void BtnTest_Click(object? sender, RoutedEventArgs e)
        {
            if (_isProcessing)
                return;

            var txtServerAddress = this.FindControl<TextBox>("txtServerAddress");
            var txtServerPort = this.FindControl<TextBox>("txtServerPort");
            var btnTest = this.FindControl<Button>("btnTest");

            if (string.IsNullOrWhiteSpace(txtServerAddress?.Text))
            {
                await ShowErrorAsync("Sunucu adresi boş olamaz!");
                return;
            }

            if (!int.TryParse(txtServerPort?.Text, out int port) || port <= 0 || port > 65535)
            {
                await ShowErrorAsync("Geçerli bir port numarası giriniz!");
                return;
            }

            _isProcessing = true;
            if (btnTest != null) btnTest.IsEnabled = false;

            ProgressWindow? progressWindow = null;

            try
            {
                // Show progress
                progressWindow = new ProgressWindow(ProgressWindow.MessageType.Testing);
                progressWindow.Show(this);

                var board = _config.GetSection<BoardSettings>("Board");
                // Uses the address and port currently typed in the form, even if unsaved, together
                // with the private GUID read from the stored config.
                var isHealthy = await _webClient.HealthCheckServerAsync(txtServerAddress!.Text!.Trim(), port, board.GuidPrivate);
                
                // Closed before the result message so only the message box remains in front of the
                // window.
                progressWindow?.Close();

                if (isHealthy)
                {
                    await ShowInfoAsync("Sunucu bağlantı testi başarılı!");
                }
                else
                {
                    await ShowErrorAsync("Sunucuya bağlanılamadı. Lütfen sunucu adresini ve port numarasını kontrol edin.");
                }
            }
            catch (Exception ex)
            {
                progressWindow?.Close();
                await ShowErrorAsync($"Bağlantı testi sırasında hata oluştu: {ex.Message}");
            }
            finally
            {
                _isProcessing = false;
                // Unlike the save button, the test button is re-enabled on every outcome.
                if (btnTest != null) btnTest.IsEnabled = true;
            }
        }

        private bool IsIpAddress(string address)
        {
            return System.Net.IPAddress.TryParse(address, out _);
        }

        private async System.Threading.Tasks.Task ShowErrorAsync(string message)
        {
            await ShowMessageBoxAsync("Hata", message);
        }

        private async System.Threading.Tasks.Task ShowInfoAsync(string message)
        {
            await ShowMessageBoxAsync("Bilgi", message);
        }

        private async System.Threading.Tasks.Task ShowMessageBoxAsync(string title, string message)
        {
            // Shown as a dialog owned by this window and centred over it. Its size is fixed at 400
            // by 180.
            var msgBox = new Window
            {
                Title = title,
                Width = 400,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };

            var content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                    },
                    new Button
                    {
                        Content = "Tamam",
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        Margin = new Avalonia.Thickness(0, 20, 0, 0),
                        Width = 100
                    }
                }
            };

            msgBox.Content = content;

            // Index 1 is the button because it is the second child added to the panel above.
            var okButton = content.Children[1] as Button;
            if (okButton != null)
            {
                okButton.Click += (s, e) => msgBox.Close();
            }

            // Returns when the dialog closes, either through the button or the title bar, so
            // callers can await the user's acknowledgement.
            await msgBox.ShowDialog(this);
        }
    }
}
