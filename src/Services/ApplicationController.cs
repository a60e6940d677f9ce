/*
 * Coordinates the client program: it owns the configuration, a SignalR client, power control, a
 * local web server and a reference to the lock window, and routes hub commands to the window or to
 * power actions. The expected order is constructor, then InitializeAsync, which may run first-run
 * settings and rebuild the configuration and client. SetLockWindow follows, then StartAsync, which
 * starts the web server, locks the screen, connects, reports lock status and loads the lock page.
 * Whenever _signalRClient is replaced, the three event handlers must be moved to the new instance
 * and the lock window passed to it again. Dropped connections are retried every five seconds while
 * _isRunning holds.
 */
using System;
using System.Threading.Tasks;
using DrareTia.Models;
using DrareTia.Platform;
using DrareTia.WebServer;
using DrareTia.Views;

namespace DrareTia.Services
{
    public class ApplicationController
    {
        /// <summary>
        /// Both fields are reassigned on first run and on reload; handlers read them at call time,
        /// so they always use the newest configuration and client.
        /// </summary>
        private ConfigurationService _config;
        private SignalRClientService _signalRClient;
        private readonly LinuxPowerControl _powerControl;
        private readonly LocalWebServer _webServer;
        private LockWindow? _lockWindow;
        /// <summary>
        /// Gates StartAsync and automatic reconnects. It starts true, is cleared only by StopAsync,
        /// and is set again by InitializeAsync and by a successful reload.
        /// </summary>
        private bool _isRunning = true;

        /// <summary>
        /// Handlers are attached before the connection is created so no event from the client is
        /// missed. Cancelling CancelKeyPress keeps the process running when Ctrl+C is pressed.
        /// </summary>
        public ApplicationController()
        {
            _config = new ConfigurationService();
            _signalRClient = new SignalRClientService(_config);
            _powerControl = new LinuxPowerControl();
            _webServer = new LocalWebServer();

            _signalRClient.Connected += OnSignalRConnected;
            _signalRClient.Disconnected += OnSignalRDisconnected;
            _signalRClient.CommandReceived += OnCommandReceived;
            
            // Ctrl+C ile kapatılmayı engelle
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true; // Her zaman iptal et
                Console.WriteLine("[APP] Ctrl+C blocked - Application cannot be closed with keyboard interrupt");
            };

            // SignalR connection'ı create et ama henüz bağlanma
            _signalRClient.CreateConnection();

            Console.WriteLine("[APP] ApplicationController initialized");
        }

        /// <summary>
        /// The settings window is shown when FirstRun is set or Registered is not. Returns false
        /// when the user closes it without saving or when any step throws; true otherwise.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            try
            {
                var boardSettings = _config.GetSection<BoardSettings>("Board");
                
                // İlk açılış kontrolü
                if (boardSettings.FirstRun || !boardSettings.Registered)
                {
                    Console.WriteLine("[APP] First run detected, showing settings window");
                    var settingsWindow = new SettingsWindow();
                    // No owner window exists before the lock window, and ShowDialog refuses a null
                    // owner, so the window is shown on its own and its Closed event is awaited.
                    var settingsClosed = new TaskCompletionSource();
                    settingsWindow.Closed += (s, e) => settingsClosed.TrySetResult();
                    settingsWindow.Show();
                    await settingsClosed.Task;
                    
                    // Settings kaydedilmediyse exit
                    if (!settingsWindow.SettingsSaved)
                    {
                        Console.WriteLine("[APP] Settings not saved, exiting");
                        return false;
                    }
                    
                    Console.WriteLine("[APP] Settings saved, reloading configuration...");
                    // The half-second wait comes before the configuration is reread, so the
                    // settings written by the window are what gets loaded.
                    await Task.Delay(500);
                    
                    // A fresh ConfigurationService is created so the values written by the
                    // settings window are read, and the SignalR client is rebuilt on it.
                    _config = new ConfigurationService();
                    boardSettings = _config.GetSection<BoardSettings>("Board");
                    _signalRClient = new SignalRClientService(_config);
                    _signalRClient.Connected += OnSignalRConnected;
                    _signalRClient.Disconnected += OnSignalRDisconnected;
                    _signalRClient.CommandReceived += OnCommandReceived;
                    
                    Console.WriteLine($"[APP] Configuration reloaded - FirstRun: {boardSettings.FirstRun}, Registered: {boardSettings.Registered}, GuidPrivate: {boardSettings.GuidPrivate}");
                }
                
                // SignalR connection oluştur
                _signalRClient.CreateConnection();
                _isRunning = true;
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Initialization error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The SignalR client keeps its own reference to the window. Any code that replaces the
        /// client must pass the window again, as the reload path does.
        /// </summary>
        public void SetLockWindow(LockWindow lockWindow)
        {
            _lockWindow = lockWindow;
            _signalRClient.SetLockWindow(lockWindow);
        }

        /// <summary>
        /// Failures are only logged, so a failed status update never stops StartAsync from going on
        /// to load the lock page.
        /// </summary>
        public async Task SendLockStatusUpdateAsync(bool isLocked)
        {
            try
            {
                Console.WriteLine($"[APP] Lock status changed to: {isLocked}, sending to SignalR...");
                await _signalRClient.UpdateLockStatusAsync(isLocked);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[APP] Failed to send lock status update: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the new client connects. On any failure the disconnect handler is
        /// invoked, which schedules retries only while _isRunning is true.
        /// </summary>
        public async Task<bool> ReloadConfigAndReinitialize()
        {
            try
            {
                Console.WriteLine("[APP] Reloading configuration...");
                
                // Save tam tamamlanmasını garanti et
                await Task.Delay(500);
                
                // Configuration dosyasını yeniden load et
                _config = new ConfigurationService();
                var boardSettings = _config.GetSection<BoardSettings>("Board");
                
                Console.WriteLine($"[APP] Configuration reloaded - FirstRun: {boardSettings.FirstRun}, Registered: {boardSettings.Registered}, GuidPrivate: {boardSettings.GuidPrivate}");

                // SignalR client'ı TAMAMEN YENİDEN CREATE ET (NEW GUID ile)
                Console.WriteLine("[APP] Recreating SignalRClient with new configuration...");
                // A new instance is built because the client takes its configuration at
                // construction; this one reads the new GuidPrivate. The old one is detached and
                // stopped first.
                _signalRClient.Connected -= OnSignalRConnected;
                _signalRClient.Disconnected -= OnSignalRDisconnected;
                _signalRClient.CommandReceived -= OnCommandReceived;
                await _signalRClient.DisconnectAsync();
                _signalRClient = new SignalRClientService(_config);
                
                // Event'leri bağla
                _signalRClient.Connected += OnSignalRConnected;
                _signalRClient.Disconnected += OnSignalRDisconnected;
                _signalRClient.CommandReceived += OnCommandReceived;
                
                // Yeni connection create et
                _signalRClient.CreateConnection();
                
                // LockWindow ref'i tekrar SignalR'a ver
                if (_lockWindow != null)
                {
                    _signalRClient.SetLockWindow(_lockWindow);
                    Console.WriteLine("[APP] LockWindow reference restored to SignalR");
                }
                // A connect failure here jumps to the catch, which reports it as a disconnect.
                await _signalRClient.ConnectAsync();
                
                Console.WriteLine("[APP] SignalR client recreated with NEW GUID successfully");
                _isRunning = true;
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[APP] Reload error: " + ex.Message);
                // A failed connect is retried as a dropped connection is.
                OnSignalRDisconnected(ex);
                return false;
            }
        }

        /// <summary>
        /// Any exception waits 15 seconds and reruns the whole sequence, including starting the web
        /// server again. Each retry checks _isRunning at entry, so calling StopAsync ends the retry
        /// chain.
        /// </summary>
        public async Task StartAsync()
        {
            if (!_isRunning)
            {
                Console.WriteLine("[APP] Not running, skipping start");
                return;
            }
            
            try
            {
                Console.WriteLine("========================================");
                Console.WriteLine("[APP] STARTING APPLICATION...");
                Console.WriteLine("========================================");
                
                // Window'un tamamen render olmasını bekle
                Console.WriteLine("[APP] Waiting for window to fully render...");
                await Task.Delay(500);
                Console.WriteLine("[APP] ✓ Window render complete");
                
                // Local web server'ı başlat
                Console.WriteLine("[WEB] Starting local web server...");
                await _webServer.StartAsync();
                Console.WriteLine("[WEB] ✓ Web server started successfully");
                
                // Lock window'unu LOCKED olarak initialize et (HEMEN SignalR'dan ÖNCE)
                if (_lockWindow != null)
                {
                    // The screen is locked before the hub connection is tried, so the device shows
                    // the locked screen even when connecting fails or is slow.
                    _lockWindow.ScreenLocked = true;
                    Console.WriteLine("[LOCK] Screen set to LOCKED on startup (BEFORE SignalR)");
                }
                
                // SignalR'a connect et
                Console.WriteLine("[SIGNALR] Connecting to SignalR hub...");
                await _signalRClient.ConnectAsync();
                Console.WriteLine("[SIGNALR] ✓ SignalR connected successfully");
                
                // SignalR'a initial lock status'ü gönder
                if (_lockWindow != null)
                {
                    Console.WriteLine($"[APP] Force sending initial lock status: {_lockWindow.ScreenLocked}");
                    // Sent only once ConnectAsync has returned, so the server gets the state set
                    // just above.
                    await SendLockStatusUpdateAsync(_lockWindow.ScreenLocked);
                }

                // Lock page'ı yükle
                Console.WriteLine("[UI] Loading lock page...");
                // Navigation happens last, after connecting and reporting status; if an earlier
                // step throws, the page is not loaded until a retry succeeds.
                _lockWindow?.NavigateToLockPage();
                Console.WriteLine("[UI] ✓ Lock page loaded");

                Console.WriteLine("========================================");
                Console.WriteLine("[APP] ✓ APPLICATION STARTED SUCCESSFULLY");
                Console.WriteLine("========================================");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] Start error: " + ex.Message);
                Console.WriteLine("[ERROR] Stack trace: " + ex.StackTrace);
                Console.WriteLine("[APP] Retrying in 15 seconds...");
                await Task.Delay(15000);
                await StartAsync();
            }
        }

        /// <summary>
        /// The flag is cleared first, so any disconnect reported while stopping schedules no
        /// reconnect.
        /// </summary>
        public async Task StopAsync()
        {
            _isRunning = false;
            await _webServer.StopAsync();
            await _signalRClient.DisconnectAsync();
        }

        /// <summary>
        /// Only updates the window's connection indicator; it is a no-op before SetLockWindow.
        /// </summary>
        private void OnSignalRConnected()
        {
            Console.WriteLine("[SIGNALR] ✓ Connected to server");
            _lockWindow?.UpdateConnectionStatus(true);
        }

        /// <summary>
        /// The delayed lambda reads _signalRClient when the timer fires, so it connects whichever
        /// client is current by then. If that attempt faults, this method runs again with the inner
        /// exception, which updates the indicator and waits another five seconds. The chain ends
        /// once a connect succeeds or _isRunning is false.
        /// </summary>
        private void OnSignalRDisconnected(Exception? error)
        {
            Console.WriteLine("[SIGNALR] ✗ Disconnected: " + error?.Message);
            _lockWindow?.UpdateConnectionStatus(false);
            
            if (_isRunning)
            {
                Console.WriteLine("[SIGNALR] Auto-reconnecting in 5 seconds...");
                // Reconnects only while running. A failed reconnect comes back here and is tried
                // again.
                Task.Delay(5000).ContinueWith(_ => _signalRClient.ConnectAsync()).Unwrap()
                    .ContinueWith(t => OnSignalRDisconnected(t.Exception!.InnerException), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Runs as an async void event handler, so every exception must be caught here. A command
        /// is processed only if its TargetId equals this board's private or common GUID, and its
        /// MebCode equals the configured one or is long.MaxValue, which every board accepts. A GUID
        /// string in the configuration that cannot be parsed throws before filtering and lands in
        /// the catch.
        /// </summary>
        private async void OnCommandReceived(SignalRRequest request)
        {
            Console.WriteLine($"[SIGNALR] ← Command received: {request.Request} (TargetId: {request.TargetId})");
            
            try
            {
                var boardSettings = _config.GetSection<BoardSettings>("Board");
                var myGuidPrivate = Guid.Parse(boardSettings.GuidPrivate);
                var myGuidCommon = Guid.Parse(boardSettings.GuidCommon);
                
                // Check if command is for us
                if (request.TargetId != myGuidPrivate && request.TargetId != myGuidCommon)
                {
                    Console.WriteLine("[SIGNALR] Command not for us, ignoring");
                    return;
                }
                
                // MebCode filtering - deviceManagement'tan gönderilen MebCode ile kontrol et
                if (request.MebCode != boardSettings.MebCode && request.MebCode != long.MaxValue)
                {
                    Console.WriteLine($"[SIGNALR] MebCode mismatch, ignoring (Expected: {boardSettings.MebCode}, Got: {request.MebCode})");
                    return;
                }
                
                Console.WriteLine($"[SIGNALR] Processing command: {request.Request}");

                // Defaults to success; individual cases overwrite the flag or message before the
                // reply is sent.
                var response = new SignalRResponse
                {
                    RequestId = request.RequestId,
                    SenderId = myGuidPrivate,
                    TargetId = request.SenderId,
                    RequestSuccessful = true,
                    Message = "OK"
                };

                switch (request.Request)
                {
                    // The window state is set first and the new state is then reported to the
                    // server.
                    case RequestType.LockScreen:
                        if (_lockWindow != null) _lockWindow.ScreenLocked = true;
                        await _signalRClient.UpdateLockStatusAsync(true);
                        break;

                    case RequestType.UnlockScreen:
                        if (_lockWindow != null) _lockWindow.ScreenLocked = false;
                        await _signalRClient.UpdateLockStatusAsync(false);
                        break;

                    case RequestType.LockStatusUpdate:
                        // Return current lock status
                        response.Message = (_lockWindow?.ScreenLocked ?? false).ToString();
                        break;

                    case RequestType.NavigateWebPage:
                        if (request.Parameters != null)
                        {
                            var url = request.Parameters.ToString() ?? "";
                            Console.WriteLine($"Navigate to: {url}");
                        }
                        break;

                    case RequestType.LockPageRefresh:
                        // Geçerli lock page'i yenile
                        _lockWindow?.RefreshLockPage();
                        Console.WriteLine("[UI] Lock page refreshed");
                        break;

                    case RequestType.LockPageRefreshEnabled:
                        // Parameters must hold a boxed bool; any other type throws
                        // InvalidCastException and produces an error reply.
                        var enabled = request.Parameters != null && (bool)request.Parameters;
                        Console.WriteLine($"[UI] Lock page auto-refresh: {enabled}");
                        break;

                    case RequestType.ExitApplication:
                        // The reply goes out before the hub connection is stopped. The web server
                        // and hub connection are stopped before the window closes, so no reconnect
                        // is scheduled meanwhile.
                        if (request.TargetId == myGuidPrivate) await _signalRClient.SendResponseAsync(response);
                        await StopAsync();
                        _lockWindow?.Close();
                        // Returning here skips the shared reply block below, so the reply already
                        // sent above is not sent twice.
                        return;

                    case RequestType.Shutdown:
                        // The reply is sent only after the power call returns; an exception from
                        // it becomes a failed reply through the catch.
                        await _powerControl.ShutdownAsync();
                        break;

                    case RequestType.Restart:
                        await _powerControl.RestartAsync();
                        break;

                    case RequestType.Sleep:
                        await _powerControl.SuspendAsync();
                        break;

                    case RequestType.Hibernate:
                        await _powerControl.HibernateAsync();
                        break;

                    case RequestType.Lock:
                        await _powerControl.LockAsync();
                        break;

                    case RequestType.Logoff:
                        await _powerControl.LogoffAsync();
                        break;

                    default:
                        // An unrecognised RequestType is still answered, as a failure naming the
                        // value.
                        response.RequestSuccessful = false;
                        response.Message = $"Unknown command: {request.Request}";
                        Console.WriteLine($"[SIGNALR] Unknown command: {request.Request}");
                        break;
                }

                // Send response only for specific commands
                if (request.TargetId == myGuidPrivate)
                {
                    Console.WriteLine($"[SIGNALR] → Sending response for RequestId: {request.RequestId}");
                    await _signalRClient.SendResponseAsync(response);
                }
                else
                {
                    Console.WriteLine($"[SIGNALR] Broadcast command, not sending response");
                }
            }
            catch (Exception ex)
            {
                // Unlike the success path, the error reply is sent whether the command targeted
                // the private or the common GUID.
                Console.WriteLine($"[ERROR] Command processing error: {ex.Message}");
                
                // Send error response
                try
                {
                    var boardSettings = _config.GetSection<BoardSettings>("Board");
                    var response = new SignalRResponse
                    {
                        RequestId = request.RequestId,
                        SenderId = Guid.Parse(boardSettings.GuidPrivate),
                        TargetId = request.SenderId,
                        RequestSuccessful = false,
                        Message = ex.Message
                    };
                    // The inner catch discards failures here, such as an unparsable GuidPrivate or
                    // a closed connection, so the handler never throws.
                    await _signalRClient.SendResponseAsync(response);
                }
                catch { }
            }
        }
    }
}
