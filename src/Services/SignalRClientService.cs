using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using DrareTia.Models;
using DrareTia.Views;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace DrareTia.Services
{
    /// <summary>
    /// Connection to the school server's board hub. Commands arrive through ReceiveCommand; lock
    /// status and command responses go back to the hub. Events are raised on the UI thread.
    /// </summary>
    public class SignalRClientService
    {
        private readonly ConfigurationService _config;
        private HubConnection? _connection;
        private LockWindow? _lockWindow;

        public event Action? Connected;
        public event Action<Exception?>? Disconnected;
        public event Action<SignalRRequest>? CommandReceived;

        public SignalRClientService(ConfigurationService config)
        {
            _config = config;
        }

        /// <summary>
        /// Builds the connection from the current Server settings, replacing any earlier one. It
        /// does not connect.
        /// </summary>
        public void CreateConnection()
        {
            var server = _config.GetSection<ServerSettings>("Server");
            var hubUrl = $"http://{server.Address}:{server.Port}/boardHub";

            var oldConnection = _connection;
            // Newtonsoft keeps SignalRRequest.Parameters as plain values (bool, string), which the
            // controller casts.
            _connection = new HubConnectionBuilder()
                .WithUrl(hubUrl)
                .AddNewtonsoftJsonProtocol()
                .Build();

            _connection.On<SignalRRequest>("ReceiveCommand", request =>
                Dispatcher.UIThread.Post(() => CommandReceived?.Invoke(request)));

            _connection.Closed += error =>
            {
                Dispatcher.UIThread.Post(() => Disconnected?.Invoke(error));
                return Task.CompletedTask;
            };

            if (oldConnection != null)
            {
                _ = oldConnection.DisposeAsync();
            }

            Console.WriteLine($"[SIGNALR] Connection created: {hubUrl}");
        }

        public void SetLockWindow(LockWindow lockWindow)
        {
            _lockWindow = lockWindow;
        }

        /// <summary>
        /// Throws when the hub cannot be reached, so the caller can retry.
        /// </summary>
        public async Task ConnectAsync()
        {
            // The controller calls CreateConnection before any connect.
            if (_connection!.State == HubConnectionState.Connected)
            {
                Console.WriteLine("[SIGNALR] Already connected");
                return;
            }

            await _connection.StartAsync();
            Console.WriteLine($"[SIGNALR] Connected, connection id: {_connection.ConnectionId}");
            Dispatcher.UIThread.Post(() => Connected?.Invoke());

            if (_lockWindow != null)
            {
                await UpdateLockStatusAsync(_lockWindow.ScreenLocked);
            }
        }

        public async Task DisconnectAsync()
        {
            if (_connection != null)
            {
                await _connection.StopAsync();
                Console.WriteLine("[SIGNALR] Disconnected");
            }
        }

        public async Task UpdateLockStatusAsync(bool isLocked)
        {
            if (!IsConnected("lock status")) return;

            var board = _config.GetSection<BoardSettings>("Board");
            await _connection!.InvokeAsync("UpdateLockStatus", board.GuidPrivate, isLocked);
            Console.WriteLine($"[SIGNALR] → Lock status sent: {isLocked}");
        }

        public async Task SendResponseAsync(SignalRResponse response)
        {
            if (!IsConnected("response")) return;

            await _connection!.InvokeAsync("SendResponse", response);
            Console.WriteLine($"[SIGNALR] → Response sent: {response.Message}");
        }

        private bool IsConnected(string what)
        {
            if (_connection?.State == HubConnectionState.Connected) return true;
            Console.WriteLine($"[SIGNALR] Not connected, {what} not sent");
            return false;
        }
    }
}
