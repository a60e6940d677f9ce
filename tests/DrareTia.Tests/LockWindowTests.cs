/*
 * Tests several parts of the lock screen. The unlock dialog's PIN, derived from its own QR data,
 * unlocks the screen, and short or wrong PINs are refused. The control panel locks the screen
 * again, and announcements posted to a StandIn server are shown. QRUnlockService's checks on board
 * id, hash and age are also covered. The helpers reach the private _qrData and GenerateHash by
 * reflection, so renaming either breaks these tests at run time, not at build.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using DrareTia.Services;
using DrareTia.Views;
using Xunit;

namespace DrareTia.Tests;

public class LockWindowTests
{
    private static async Task<QRUnlockDialog> OpenUnlockDialogAsync(TestBoard board)
    {
        TestBoard.Click(board.Window, "btnUnlock");
        // WaitUntil runs queued UI jobs, so a dialog shown through the dispatcher gets the chance
        // to appear.
        await TestHome.WaitUntil(() => board.Window.OwnedWindows.OfType<QRUnlockDialog>().Any(d => d.IsVisible), "the PIN dialog");
        return board.Window.OwnedWindows.OfType<QRUnlockDialog>().Single();
    }

    private static string PinFor(QRUnlockDialog dialog)
    {
        // The PIN is computed from the dialog's own QR data with GeneratePINFromQR, so no fixed
        // PIN is needed.
        var qrData = (string)typeof(QRUnlockDialog).GetField("_qrData", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)!;
        Assert.StartsWith("FENRARIO:PIN:", qrData);
        return QRUnlockService.GeneratePINFromQR(qrData);
    }

    private static void Type(QRUnlockDialog dialog, string digits)
    {
        foreach (var digit in digits) TestBoard.Click(dialog, "btn" + digit);
    }

    [AvaloniaFact]
    public async Task PinFromTheDialogsQrUnlocksAndTheControlPanelLocksAgain()
    {
        TestHome.CreateRegistered(TestHome.FreePort());
        var board = new TestBoard();
        // Setting ScreenLocked directly locks the window without a controller start or a server.
        board.Window.ScreenLocked = true;

        var dialog = await OpenUnlockDialogAsync(board);
        Type(dialog, PinFor(dialog));
        TestBoard.Click(dialog, "btnEnter");

        await TestHome.WaitUntil(() => !board.Window.ScreenLocked, "unlock");
        Assert.False(dialog.IsVisible);
        // After unlock the lock window hides and the control panel shows; btnLock below reverses
        // both.
        Assert.False(board.Window.IsVisible);
        Assert.True(board.Panel.IsVisible);

        TestBoard.Click(board.Panel, "btnLock");
        Assert.True(board.Window.ScreenLocked);
        Assert.True(board.Window.IsVisible);
        Assert.False(board.Panel.IsVisible);
    }

    [AvaloniaFact]
    public async Task ShortAndWrongPinsAreRefused()
    {
        TestHome.CreateRegistered(TestHome.FreePort());
        var board = new TestBoard();
        board.Window.ScreenLocked = true;
        var dialog = await OpenUnlockDialogAsync(board);
        var pin = PinFor(dialog);
        var pinBox = dialog.FindControl<TextBox>("txtPIN")!;
        var error = dialog.FindControl<TextBlock>("txtError")!;

        // Five digits hit the length check before any PIN comparison.
        Type(dialog, pin[..5]);
        TestBoard.Click(dialog, "btnEnter");
        Assert.True(error.IsVisible);
        Assert.Equal("PIN 6 haneli olmalıdır", error.Text);

        // Adding 5 modulo 10 always changes the last digit (7 becomes 2). The box then holds six
        // digits, the five kept from before plus this one.
        Type(dialog, ((pin[5] - '0' + 5) % 10).ToString());
        Assert.Equal(6, pinBox.Text!.Length);
        TestBoard.Click(dialog, "btnEnter");
        Assert.Equal("Geçersiz PIN! Lütfen tekrar deneyin.", error.Text);
        // A wrong PIN clears the box but leaves the dialog open and the screen locked.
        Assert.Equal(string.Empty, pinBox.Text);
        Assert.True(dialog.IsVisible);
        Assert.True(board.Window.ScreenLocked);
    }

    [AvaloniaFact]
    public async Task AnnouncementsPostedToTheServerAreShown()
    {
        await using var server = await StandIn.StartAsync();
        TestHome.CreateRegistered(server.Port);
        await server.PostAsync("/api/announcements", new { Title = "Veli Toplantısı", Content = "Cuma 14:00 <salon>" });
        await server.PostAsync("/api/announcements", new { Title = "Bilim Fuarı", Content = "Gelecek hafta" });
        var board = new TestBoard();

        board.Window.NavigateToLockPage();

        var panel = board.Window.FindControl<StackPanel>("pnlAnnouncements")!;
        string[] Texts() => panel.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsVisible).Select(t => t.Text ?? "").ToArray();
        await TestHome.WaitUntil(() => Texts().Contains("Gelecek hafta"), "the announcements");
        // Titles and contents appear in posting order, and the angle brackets in the content come
        // through as plain text.
        Assert.Equal(new[] { "Veli Toplantısı", "Cuma 14:00 <salon>", "Bilim Fuarı", "Gelecek hafta" }, Texts());
    }

    [Fact]
    public void UnlockCodesAreCheckedForBoardHashAndAge()
    {
        var service = new QRUnlockService();
        Assert.True(service.ValidateQRCode(QRUnlockService.GenerateQRCode("tahta-1"), "tahta-1"));
        // A code made without a board id is also accepted for tahta-1, while one made for tahta-2
        // is not.
        Assert.True(service.ValidateQRCode(QRUnlockService.GenerateQRCode(), "tahta-1"));
        Assert.False(service.ValidateQRCode(QRUnlockService.GenerateQRCode("tahta-2"), "tahta-1"));

        var code = QRUnlockService.GenerateQRCode("tahta-1");
        // Swapping the second-to-last character between A and B changes the hash but keeps its
        // length.
        var tampered = code[..^2] + (code[^2] == 'A' ? "B" : "A") + code[^1];
        Assert.False(service.ValidateQRCode(tampered, "tahta-1"));

        var hash = typeof(QRUnlockService).GetMethod("GenerateHash", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Builds codes with chosen timestamps in the layout FENRARIO:UNLOCK:timestamp:board:hash,
        // using the private GenerateHash.
        string CodeAt(long timestamp) => $"FENRARIO:UNLOCK:{timestamp}:tahta-1:{hash.Invoke(null, new object[] { timestamp, "tahta-1" })}";
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A code 240 seconds old passes, while one 400 seconds old fails. The age limit therefore
        // lies between those two values, and a code 120 seconds in the future is refused.
        Assert.True(service.ValidateQRCode(CodeAt(now - 240), "tahta-1"));
        Assert.False(service.ValidateQRCode(CodeAt(now - 400), "tahta-1"));
        Assert.False(service.ValidateQRCode(CodeAt(now + 120), "tahta-1"));
    }
}
