/*
 * Shows a modal window that displays a QR image built from the given data and collects a six-digit
 * PIN, from the keyboard or from on-screen numpad buttons. Controls are looked up and wired only
 * once the window has opened. Enter, either the Enter key or the Enter button, runs
 * ValidateAndUnlock, which passes the PIN and the board description to QRUnlockService. A valid
 * PIN closes the window with true, while Cancel or Escape closes it with false, which is the
 * result a ShowDialog caller receives.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using DrareTia.Services;
using System;
using System.Linq;

namespace DrareTia.Views;

public partial class QRUnlockDialog : Window
{
    /// <summary>
    /// Text encoded into the large QR image when the window opens.
    /// </summary>
    private readonly string _qrData;
    /// <summary>
    /// Passed with the entered PIN to ValidatePIN, so the same PIN can be judged against different
    /// boards.
    /// </summary>
    private readonly string _boardDescription;
    private readonly QRUnlockService _qrUnlockService;
    
    public QRUnlockDialog(string qrData, string boardDescription, QRUnlockService qrUnlockService)
    {
        // Loads the XAML before anything else so the named controls exist for the later
        // FindControl lookups.
        InitializeComponent();
        
        _qrData = qrData;
        _boardDescription = boardDescription;
        _qrUnlockService = qrUnlockService;
        
        InitializeUI();
    }
    
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
    
    /// <summary>
    /// Only subscribes to Opened, so all control lookup and event wiring waits until the window is
    /// shown.
    /// </summary>
    private void InitializeUI()
    {
        // Event handlers
        Opened += OnWindowOpened;
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        Console.WriteLine("[QR UNLOCK] Window opened, initializing UI...");
        
        // QR kodunu büyük göster
        var imgQRCode = this.FindControl<Image>("imgQRCodeLarge");
        if (imgQRCode != null)
        {
            // If the service returns null, the image is left without a source and the dialog still
            // works for PIN entry.
            var qrBitmap = QRUnlockService.GenerateQRBitmap(_qrData, 10);
            if (qrBitmap != null)
            {
                imgQRCode.Source = qrBitmap;
            }
        }
        
        // PIN TextBox - sadece direkt TextBox, keyboard göndermiyoruz
        var txtPIN = this.FindControl<TextBox>("txtPIN");
        if (txtPIN != null)
        {
            // PIN - sadece rakam kabul et
            txtPIN.TextInput += (s, e) =>
            {
                // Any input chunk that contains a non-digit character is marked handled as a
                // whole, so a mixed chunk such as "1a" is rejected entirely rather than only its
                // letter.
                if (e.Text != null && !e.Text.All(char.IsDigit))
                {
                    e.Handled = true;
                }
            };
            
            // ENTER tusu kontrolu
            txtPIN.KeyDown += async (s, e) =>
            {
                // This KeyDown handler and the copy/paste one below are separate subscriptions,
                // and both run for each key press.
                if (e.Key == Key.Enter)
                {
                    await ValidateAndUnlock();
                }
            };
            
            // Copy/Paste basma - guvenlik icin
            txtPIN.KeyDown += (s, e) =>
            {
                // CTRL+C, CTRL+V, SHIFT+Insert blokla
                if ((e.KeyModifiers.HasFlag(KeyModifiers.Control) && (e.Key == Key.C || e.Key == Key.V)) ||
                    (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && e.Key == Key.Insert))
                {
                    e.Handled = true;
                    Console.WriteLine("[QR UNLOCK] Copy/Paste blocked for security");
                }
            };
            
            // TextBox'a focus ver
            txtPIN.Focus();
        }
        
        // Numpad buttonlari
        SetupNumpadButtons();
        
        // Enter button
        var btnEnter = this.FindControl<Button>("btnEnter");
        if (btnEnter != null)
        {
            // Shares the same validation path as the Enter key, so both routes apply the same
            // checks.
            btnEnter.Click += async (s, e) => await ValidateAndUnlock();
        }
        
        // Cancel button
        var btnCancel = this.FindControl<Button>("btnCancel");
        if (btnCancel != null)
        {
            btnCancel.Click += (s, e) =>
            {
                Console.WriteLine("[QR UNLOCK] Dialog cancelled by user");
                Close(false);
            };
        }
        
        // ESC ile kapat
        KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Console.WriteLine("[QR UNLOCK] Dialog closed with ESC");
                Close(false);
            }
        };
        
        Console.WriteLine("[QR UNLOCK] UI initialization complete");
    }
    
    /// <summary>
    /// Checks run in order: a missing or empty box, then a length other than 6 after trimming (for
    /// example "12345" gives the length error), and only then the service call.
    /// </summary>
    private async System.Threading.Tasks.Task ValidateAndUnlock()
    {
        var txtPIN = this.FindControl<TextBox>("txtPIN");
        var txtError = this.FindControl<TextBlock>("txtError");
        
        if (txtPIN == null || string.IsNullOrEmpty(txtPIN.Text))
        {
            ShowError("Lütfen 6 haneli PIN girin");
            return;
        }
        
        string enteredPIN = txtPIN.Text.Trim();
        
        if (enteredPIN.Length != 6)
        {
            ShowError("PIN 6 haneli olmalıdır");
            return;
        }
        
        Console.WriteLine("[QR UNLOCK] Validating PIN");
        
        // The service decides validity from the PIN together with the board description; this
        // dialog only handles the outcome.
        bool isValid = _qrUnlockService.ValidatePIN(enteredPIN, _boardDescription);
        
        if (isValid)
        {
            Console.WriteLine("[QR UNLOCK] ✓ PIN is valid - Unlocking");
            if (txtError != null)
                txtError.IsVisible = false;
            // Returning true through Close tells the caller that the unlock succeeded.
            Close(true);
        }
        else
        {
            Console.WriteLine("[QR UNLOCK] ✗ PIN is invalid");
            ShowError("Geçersiz PIN! Lütfen tekrar deneyin.");
            
            // PIN'i temizle
            if (txtPIN != null)
            {
                // Clearing the box after a wrong PIN means the next attempt starts from zero
                // digits, both for typing and for the numpad limit.
                txtPIN.Text = string.Empty;
                txtPIN.Focus();
            }
        }
    }
    
    private void SetupNumpadButtons()
    {
        var txtPIN = this.FindControl<TextBox>("txtPIN");
        if (txtPIN == null)
        {
            Console.WriteLine("[QR UNLOCK] ERROR: txtPIN not found!");
            return;
        }
        
        Console.WriteLine("[QR UNLOCK] Setting up numpad buttons...");
        
        // Number buttons 0-9
        int buttonsFound = 0;
        // Looks up buttons named btn0 to btn9, wires each one that exists and logs the ones that
        // are missing.
        for (int i = 0; i <= 9; i++)
        {
            var btn = this.FindControl<Button>($"btn{i}");
            if (btn != null)
            {
                buttonsFound++;
                // Copies the loop variable because a C# for-loop variable is shared across
                // iterations; without the copy every handler would see the final value, 10.
                int num = i;
                btn.Click += (s, e) =>
                {
                    Console.WriteLine($"[QR UNLOCK] Button {num} clicked");
                    // Stops the keypad at six digits, the length ValidateAndUnlock accepts. The box
                    // starts with no text, which counts as zero digits.
                    if ((txtPIN.Text?.Length ?? 0) < 6)
                    {
                        // Numpad digits are written straight into Text, so they do not pass
                        // through the TextInput digit filter.
                        txtPIN.Text += num.ToString();
                        Console.WriteLine($"[QR UNLOCK] PIN updated: {txtPIN.Text.Length}/6 digits");
                        
                        // Hata mesajını temizle
                        var txtError = this.FindControl<TextBlock>("txtError");
                        if (txtError != null)
                            txtError.IsVisible = false;
                    }
                };
            }
            else
            {
                Console.WriteLine($"[QR UNLOCK] WARNING: btn{i} not found!");
            }
        }
        Console.WriteLine($"[QR UNLOCK] Found {buttonsFound}/10 number buttons");
        
        // Backspace button
        var btnBackspace = this.FindControl<Button>("btnBackspace");
        if (btnBackspace != null)
        {
            btnBackspace.Click += (s, e) =>
            {
                Console.WriteLine("[QR UNLOCK] Backspace clicked");
                if (!string.IsNullOrEmpty(txtPIN.Text))
                {
                    // Drops the last character, for example "1234" becomes "123", and does nothing
                    // when the box is empty.
                    txtPIN.Text = txtPIN.Text.Substring(0, txtPIN.Text.Length - 1);
                }
            };
        }
        
        // Clear button
        var btnClear = this.FindControl<Button>("btnClear");
        if (btnClear != null)
        {
            btnClear.Click += (s, e) =>
            {
                Console.WriteLine("[QR UNLOCK] Clear clicked");
                // Clears the PIN and hides any error, unlike backspace, which leaves the error
                // message visible.
                txtPIN.Text = string.Empty;
                var txtError = this.FindControl<TextBlock>("txtError");
                if (txtError != null)
                    txtError.IsVisible = false;
            };
        }
        
        Console.WriteLine("[QR UNLOCK] Numpad setup complete");
    }
    
    /// <summary>
    /// Does nothing if the error TextBlock cannot be found; otherwise it sets the message and makes
    /// it visible until a digit, Clear or a successful unlock hides it.
    /// </summary>
    private void ShowError(string message)
    {
        var txtError = this.FindControl<TextBlock>("txtError");
        if (txtError != null)
        {
            txtError.Text = message;
            txtError.IsVisible = true;
        }
    }
}
