/*
 * Issues and checks two kinds of time-limited unlock codes, both signed with HMAC-SHA256 under a
 * built-in key. An UNLOCK code carries a Unix timestamp and a target board, and ValidateQRCode
 * accepts it for five minutes, for that board or ALL, by recomputing the signature. A PIN code
 * carries a 180-second time block and a board description; GeneratePINFromQR checks its signature
 * and turns the block into a six-digit PIN, which ValidatePIN accepts for the current, previous or
 * next block. GenerateQRBitmap renders any such string as a QR image.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DrareTia.Services;

/// <summary>
/// QR kod ile kilit kaldırma servisi
/// Qt uygulamasındaki UnlockBoard() mantığı ile uyumlu
/// </summary>
public class QRUnlockService
{
    /// <summary>
    /// Every HMAC in this class uses this key, so any side that issues or checks codes must hold
    /// the same value, and changing it invalidates all earlier codes and PINs.
    /// </summary>
    private const string SECRET_KEY = "<SECRET_KEY>";
    private const string PIN_SECRET_KEYWORD = "<PIN_SECRET_KEYWORD>"; // PIN üretimi için gizli anahtar
    private const int QR_VALIDITY_MINUTES = 5;
    private const int PIN_TIME_BLOCK_SECONDS = 180; // 3 dakika

    /// <summary>
    /// QR kod verisi üret
    /// Format: FENRARIO:UNLOCK:{timestamp}:{target}:{hash}
    /// </summary>
    public static string GenerateQRCode(string tahtaId = null)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A null or empty board id yields target ALL, which the validator accepts on any board.
        var target = string.IsNullOrEmpty(tahtaId) ? "ALL" : tahtaId;
        var hash = GenerateHash(timestamp, target);

        return $"FENRARIO:UNLOCK:{timestamp}:{target}:{hash}";
    }

    /// <summary>
    /// QR kod verisini doğrula
    /// </summary>
    public bool ValidateQRCode(string qrContent, string tahtaId)
    {
        try
        {
            // Format kontrolü
            if (string.IsNullOrEmpty(qrContent) || !qrContent.StartsWith("FENRARIO:UNLOCK:"))
            {
                Console.WriteLine("[QR UNLOCK] Invalid format");
                return false;
            }

            // Parse: FENRARIO:UNLOCK:{timestamp}:{target}:{hash}
            var parts = qrContent.Split(':');
            if (parts.Length != 5)
            {
                Console.WriteLine("[QR UNLOCK] Invalid parts count");
                return false;
            }

            // A non-numeric timestamp throws here, and the catch below turns that into false.
            var timestamp = long.Parse(parts[2]);
            var target = parts[3];
            var hash = parts[4];

            // Timestamp kontrolü (5 dk geçerlilik)
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Age is a fractional number of minutes. A code 299 seconds old gives about 4.98 and
            // passes, while one 301 seconds old gives about 5.02 and fails. A future timestamp
            // gives a negative age and also fails.
            var age = (now - timestamp) / 60.0; // dakika cinsinden

            if (age < 0 || age > QR_VALIDITY_MINUTES)
            {
                Console.WriteLine($"[QR UNLOCK] Expired - Age: {age:F1} minutes (Max: {QR_VALIDITY_MINUTES})");
                return false;
            }

            // Target kontrolü (ALL veya bu tahtanın ID'si)
            if (target != "ALL" && target != tahtaId)
            {
                Console.WriteLine($"[QR UNLOCK] Wrong board - Expected: {target}, Got: {tahtaId}");
                return false;
            }

            // Hash doğrulama
            var expectedHash = GenerateHash(timestamp, target);
            if (hash != expectedHash)
            {
                Console.WriteLine($"[QR UNLOCK] Invalid hash");
                return false;
            }

            Console.WriteLine($"[QR UNLOCK] Valid QR code (Age: {age:F1} min, Target: {target})");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[QR UNLOCK] Validation error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// HMAC-SHA256 hash üretimi
    /// </summary>
    private static string GenerateHash(long timestamp, string targetId)
    {
        var data = $"{timestamp}:{targetId}";
        var keyBytes = Encoding.UTF8.GetBytes(SECRET_KEY);
        var dataBytes = Encoding.UTF8.GetBytes(data);

        using (var hmac = new HMACSHA256(keyBytes))
        {
            var hashBytes = hmac.ComputeHash(dataBytes);
            return Convert.ToBase64String(hashBytes);
        }
    }

    /// <summary>
    /// Validity süresi (dakika)
    /// </summary>
    public int GetValidityMinutes() => QR_VALIDITY_MINUTES;

    // ==================== KIOSK/ENTEGRASYON MODU - PIN ÜRETIMI ====================

    /// <summary>
    /// Entegrasyon modu için QR kod verisi üret
    /// Format: FENRARIO:PIN:{timeBlock}:{boardDescription}:{hash}
    /// timeBlock: 3 dakikalık zaman bloğu (Unix timestamp / 180)
    /// </summary>
    public static string GenerateQRDataForPIN(string boardDescription)
    {
        // The block goes into the QR text, so GeneratePINFromQR derives the PIN for the block in
        // which the code was issued, not the block in which it is read.
        var timeBlock = GetCurrentTimeBlock();
        var hash = GeneratePINHash(timeBlock, boardDescription);
        
        // Format: FENRARIO:PIN:{timeBlock}:{boardDescription}:{hash}
        return $"FENRARIO:PIN:{timeBlock}:{boardDescription}:{hash}";
    }

    /// <summary>
    /// QR kod verisinden 6 haneli PIN üret
    /// </summary>
    public static string GeneratePINFromQR(string qrContent)
    {
        try
        {
            // Format: FENRARIO:PIN:{timeBlock}:{boardDescription}:{hash}
            if (string.IsNullOrEmpty(qrContent) || !qrContent.StartsWith("FENRARIO:PIN:"))
            {
                throw new ArgumentException("Invalid QR format");
            }

            var parts = qrContent.Split(':');
            if (parts.Length < 5)
            {
                throw new ArgumentException("Invalid QR parts count");
            }

            var timeBlock = long.Parse(parts[2]);
            var boardDescription = parts[3];
            var hash = parts[4];

            // A bad signature throws inside GeneratePINFromHash and lands in the catch, which
            // returns "000000" instead of rethrowing.
            var pin = GeneratePINFromHash(timeBlock, boardDescription, hash);
            // D6 pads with leading zeros, so 42317 becomes "042317", which satisfies the
            // six-character check in ValidatePIN.
            return pin.ToString("D6"); // 6 haneli format (başına 0 ekleyerek)
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[QR PIN] Error generating PIN: {ex.Message}");
            return "000000";
        }
    }

    /// <summary>
    /// Kullanıcının girdiği PIN'i doğrula
    /// Zaman esnekliği ile (önceki ve sonraki 3dk blok kabul)
    /// </summary>
    public bool ValidatePIN(string enteredPin, string boardDescription)
    {
        try
        {
            if (string.IsNullOrEmpty(enteredPin) || enteredPin.Length != 6)
            {
                Console.WriteLine("[QR PIN] Invalid PIN length");
                return false;
            }

            // "042317" parses to 42317, which is the raw value CalculatePIN returns, so padding
            // does not affect the comparison.
            if (!int.TryParse(enteredPin, out int pin))
            {
                Console.WriteLine("[QR PIN] PIN is not numeric");
                return false;
            }

            var currentTimeBlock = GetCurrentTimeBlock();

            // Şimdiki, önceki ve sonraki 3dk blokları dene (toplam 9dk pencere)
            for (int offset = -1; offset <= 1; offset++)
            {
                // A PIN for block b is accepted while the current block is b-1, b or b+1, so one
                // issued in block b keeps working until block b+1 ends, between 3 and 6 minutes
                // later.
                var testTimeBlock = currentTimeBlock + offset;
                // boardDescription must be the same text that went into the QR code, because it is
                // part of the HMAC input.
                var expectedPin = CalculatePIN(testTimeBlock, boardDescription);

                if (pin == expectedPin)
                {
                    var minutes = Math.Abs(offset) * 3;
                    Console.WriteLine($"[QR PIN] Valid PIN (Time offset: {offset} blocks, {minutes} min)");
                    return true;
                }
            }

            Console.WriteLine($"[QR PIN] Invalid PIN");
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[QR PIN] Validation error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// QR kod bitmap üret (QRCoder kütüphanesi kullanarak)
    /// </summary>
    public static Avalonia.Media.Imaging.Bitmap? GenerateQRBitmap(string qrContent, int pixelsPerModule = 10)
    {
        try
        {
            using (var qrGenerator = new QRCoder.QRCodeGenerator())
            {
                // ECC level Q adds enough redundancy for the code to be read with part of the
                // symbol obscured.
                var qrCodeData = qrGenerator.CreateQrCode(qrContent, QRCoder.QRCodeGenerator.ECCLevel.Q);
                using (var qrCode = new QRCoder.PngByteQRCode(qrCodeData))
                {
                    var pngBytes = qrCode.GetGraphic(pixelsPerModule, true);
                    using (var ms = new System.IO.MemoryStream(pngBytes))
                    {
                        return new Avalonia.Media.Imaging.Bitmap(ms);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[QR PIN] Error generating QR bitmap: {ex.Message}");
            // Any failure while encoding or loading the image is logged and returned as null, so
            // callers must check for null.
            return null;
        }
    }

    /// <summary>
    /// Şimdiki zaman bloğunu al (3 dakikalık bloklar)
    /// </summary>
    private static long GetCurrentTimeBlock()
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Integer division floors the result, e.g. 1000 / 180 = 5, so all 180 seconds of a span
        // map to one block.
        return timestamp / PIN_TIME_BLOCK_SECONDS;
    }

    /// <summary>
    /// PIN hash üretimi - HMAC-SHA256(timeBlock+boardDescription+SECRET_KEYWORD, SECRET_KEY)
    /// </summary>
    private static string GeneratePINHash(long timeBlock, string boardDescription)
    {
        // The input and key match CalculatePIN, so the QR signature and the PIN come from the same
        // HMAC value for a given block and description.
        var data = $"{timeBlock}{boardDescription}{PIN_SECRET_KEYWORD}";
        var keyBytes = Encoding.UTF8.GetBytes(SECRET_KEY);
        var dataBytes = Encoding.UTF8.GetBytes(data);

        using (var hmac = new HMACSHA256(keyBytes))
        {
            var hashBytes = hmac.ComputeHash(dataBytes);
            return Convert.ToBase64String(hashBytes);
        }
    }

    /// <summary>
    /// Hash'ten PIN üret
    /// </summary>
    private static int GeneratePINFromHash(long timeBlock, string boardDescription, string hash)
    {
        // Hash doğrulama (güvenlik için)
        var expectedHash = GeneratePINHash(timeBlock, boardDescription);
        // FixedTimeEquals takes time independent of where bytes differ and returns false when
        // lengths differ, so a null or truncated hash is rejected.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(hash ?? string.Empty),
                Encoding.UTF8.GetBytes(expectedHash)))
        {
            throw new ArgumentException("Hash mismatch during PIN generation");
        }

        // The PIN depends only on the block and description; the hash text only gates whether it
        // is produced.
        return CalculatePIN(timeBlock, boardDescription);
    }

    /// <summary>
    /// PIN hesapla - deterministik
    /// </summary>
    private static int CalculatePIN(long timeBlock, string boardDescription)
    {
        var data = $"{timeBlock}{boardDescription}{PIN_SECRET_KEYWORD}";
        var keyBytes = Encoding.UTF8.GetBytes(SECRET_KEY);
        var dataBytes = Encoding.UTF8.GetBytes(data);

        using (var hmac = new HMACSHA256(keyBytes))
        {
            var hashBytes = hmac.ComputeHash(dataBytes);
            
            // Hash'ten PIN üret
            // İlk 4 byte'ı al, 0-999999 aralığına normalize et
            var hashInt = Math.Abs(BitConverter.ToInt32(hashBytes, 0));
            return hashInt % 1000000;
        }
    }
}
