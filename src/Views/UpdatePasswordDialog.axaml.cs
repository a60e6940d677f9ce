/*
 * Prompts for a password in a window. The constructor finds named controls from the XAML and wires
 * Continue to reject blank input with an error message, or else to set Password and IsConfirmed
 * and close. Cancel clears both and closes. Enter and Escape in the text box raise the buttons'
 * Click events, so keys and clicks follow one path. Callers read Password and IsConfirmed once the
 * window has closed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace DrareTia.Views;

public partial class UpdatePasswordDialog : Window
{
    /// <summary>
    /// Assigned before validation, so after a rejected blank entry it holds that text while
    /// IsConfirmed stays false.
    /// </summary>
    public string Password { get; private set; } = null;
    public bool IsConfirmed { get; private set; } = false;

    public UpdatePasswordDialog()
    {
        InitializeComponent();

        // Lookups return null for a missing name, hence the null checks around every handler.
        var continueButton = this.FindControl<Button>("continueButton");
        var cancelButton = this.FindControl<Button>("cancelButton");
        var passwordInput = this.FindControl<TextBox>("passwordInput");
        var errorText = this.FindControl<TextBlock>("errorText");

        if (continueButton != null)
        {
            continueButton.Click += (s, e) =>
            {
                if (passwordInput != null)
                {
                    Password = passwordInput.Text;
                    
                    // Şifre boş olmamalı
                    if (string.IsNullOrWhiteSpace(Password))
                    {
                        if (errorText != null)
                        {
                            errorText.Text = "Lütfen şifrenizi girin.";
                            errorText.IsVisible = true;
                        }
                        return;
                    }
                    
                    IsConfirmed = true;
                    Close();
                }
            };
        }

        if (cancelButton != null)
        {
            cancelButton.Click += (s, e) =>
            {
                IsConfirmed = false;
                Password = null;
                Close();
            };
        }

        if (passwordInput != null)
        {
            passwordInput.KeyDown += (s, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Enter)
                {
                    // Raising a synthetic Click runs the same blank check as a mouse click.
                    continueButton?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
                else if (e.Key == Avalonia.Input.Key.Escape)
                {
                    cancelButton?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            };
            
            // Focus password input when dialog opens
            this.Opened += (s, e) => passwordInput.Focus();
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
