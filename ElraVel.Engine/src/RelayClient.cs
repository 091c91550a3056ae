using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel.Engine;

/// <summary>
/// The two ways onto the relay. A viewer asks for a support id and is joined to that agent at once; an
/// agent registers its id and is held until a viewer asks for it. Either way, once the relay answers
/// Connected the TCP connection carries the session exactly as a direct one would, TLS and all.
/// </summary>
public static class RelayClient
{
    public static Task<RelayConnectResult> ConnectAsViewerAsync(RelaySettings relay, string supportId, string grant, CancellationToken cancellationToken)
        => OpenAsync(relay, RelayRole.Viewer, supportId, grant, cancellationToken);

    /// <summary>
    /// Registers this agent under <paramref name="supportId"/> and completes when a viewer is paired with
    /// it, which may be much later. One registration serves one session; register again for the next.
    /// </summary>
    public static Task<RelayConnectResult> RegisterAsAgentAsync(RelaySettings relay, string supportId, string grant, CancellationToken cancellationToken)
        => OpenAsync(relay, RelayRole.Agent, supportId, grant, cancellationToken);

    private static async Task<RelayConnectResult> OpenAsync(RelaySettings relay, RelayRole role, string supportId, string grant, CancellationToken cancellationToken)
    {
        var client = new TcpClient();
        // Closing the socket is the only way to end a pending connect or read here.
        using var cancel = cancellationToken.Register(client.Close);
        try
        {
            await client.ConnectAsync(relay.Host, relay.Port).ConfigureAwait(false);
            var stream = client.GetStream();
            RelayProtocol.WriteHello(new BinaryWriter(stream), RelayProtocol.CreateHello(role, supportId, relay.Secret, grant));

            var status = await ReadStatusAsync(stream).ConfigureAwait(false);
            if (role == RelayRole.Agent && status == RelayStatus.Waiting)
                status = await ReadStatusAsync(stream).ConfigureAwait(false);

            if (status == RelayStatus.Connected)
                return new RelayConnectResult(true, RelayProtocol.Explain(status), client);
            client.Close();
            return new RelayConnectResult(false, RelayProtocol.Explain(status), null);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            client.Close();
            cancellationToken.ThrowIfCancellationRequested();
            return new RelayConnectResult(false, $"The relay at {relay.Host}:{relay.Port} could not be reached: {ex.Message}", null);
        }
    }

    private static async Task<RelayStatus> ReadStatusAsync(Stream stream)
    {
        var status = new byte[1];
        if (await stream.ReadAsync(status, 0, 1).ConfigureAwait(false) == 0)
            throw new EndOfStreamException("The relay closed the connection.");
        return RelayProtocol.ReadStatus(new BinaryReader(new MemoryStream(status)));
    }
}
