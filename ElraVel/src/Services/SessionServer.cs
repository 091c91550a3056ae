using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using ElraVel.Core;
using ElraVel.Engine;

namespace ElraVel.Services;

/// <summary>
/// Where incoming sessions arrive: the TCP listener on the session port, and - with a relay
/// configured - a standing registration with the relay under this computer's support id. Each
/// connection, direct or paired by the relay, is handed over on a thread of its own.
/// </summary>
public sealed class SessionServer : IDisposable
{
    public const int DefaultPort = 5600;
    private static readonly TimeSpan RelayRetryDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PortRetryDelay = TimeSpan.FromSeconds(3);

    private readonly Action<TcpClient, bool> _accepted;
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;

    /// <param name="accepted">Called with each connection and whether the relay paired it.</param>
    public SessionServer(int port, Action<TcpClient, bool> accepted)
    {
        Port = port;
        _accepted = accepted;
    }

    public int Port { get; }

    /// <summary>True while the port is held, so this computer can be reached.</summary>
    public bool IsListening { get; private set; }

    /// <summary>False when the port is taken; while another program holds it, it is tried again in the background.</summary>
    public bool Start()
    {
        try
        {
            Listen();
            return true;
        }
        catch (SocketException ex)
        {
            Log.Error(ex, "Cannot listen for remote sessions on port {Port}.", Port);
            if (ex.SocketErrorCode != SocketError.AddressAlreadyInUse) return false;
            Log.Information("Waiting for port {Port} to be free.", Port);
            _ = Task.Run(WaitForThePortAsync);
            return false;
        }
    }

    private async Task WaitForThePortAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PortRetryDelay, _cts.Token).ConfigureAwait(false);
                Listen();
                return;
            }
            catch (SocketException) { } // still held: try again after the pause
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Takes the port, then accepts connections and, with a relay configured, registers with it.</summary>
    private void Listen()
    {
        var listener = new TcpListener(IPAddress.Any, Port);
        listener.Start();
        _listener = listener;
        IsListening = true;
        Log.Information("Listening for remote sessions on port {Port}.", Port);
        _ = Task.Run(AcceptLoopAsync);

        var relay = ConfigManager.ResolveRelaySettings();
        if (relay.IsConfigured)
            _ = Task.Run(() => RelayLoopAsync(relay, _cts.Token));
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                Hand(await _listener!.AcceptTcpClientAsync().ConfigureAwait(false), false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                if (!_cts.IsCancellationRequested) Log.Error(ex, "The session listener stopped.");
                IsListening = false;
                return;
            }
        }
    }

    /// <summary>
    /// One registration waits for one viewer; once the relay pairs it, register again for the
    /// next. A refused or unreachable relay is tried again after a pause.
    /// </summary>
    private async Task RelayLoopAsync(RelaySettings relay, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                string id = SupportIdentity.Id;
                string grant = await new ApiService().GetRelayGrantAsync("agent", id).ConfigureAwait(false);
                var result = await RelayClient.RegisterAsAgentAsync(relay, id, grant, token).ConfigureAwait(false);
                if (result.Success)
                {
                    Log.Information("The relay at {Host} paired a viewer with this computer.", relay.Host);
                    Hand(result.Connection!, true);
                    continue;
                }
                Log.Warning("The relay at {Host} did not take this computer's registration: {Message}", relay.Host, result.Message);
                await Task.Delay(RelayRetryDelay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void Hand(TcpClient client, bool viaRelay)
    {
        new Thread(() => _accepted(client, viaRelay)) { IsBackground = true, Name = "ElraVel incoming session" }.Start();
    }

    public void Dispose()
    {
        _cts.Cancel();
        IsListening = false;
        _listener?.Stop();
    }
}
