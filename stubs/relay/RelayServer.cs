// Stand-in for the relay server: reads each hello with ElraVel.Engine.RelayProtocol, checks it with the
// shared API secret (Verify; VerifyGrant when a grant is presented), holds an agent's registration under
// its support id (Waiting), answers a viewer NotFound when no agent holds the id, or pairs the two
// (Connected to both) and copies bytes both ways until either side closes.
using System.IO;
using System.Net.Sockets;
using ElraVel.Engine;

namespace ElraVel.Relay;

public sealed class RelayServer
{
    private readonly string _secret;
    private readonly Dictionary<string, TcpClient> _agents = new();

    public RelayServer(string secret) => _secret = secret;

    /// <summary>Serves every connection <paramref name="listener"/> accepts, until it is stopped.</summary>
    public async Task ServeAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException) { return; }
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        var stream = client.GetStream();
        var writer = new BinaryWriter(stream);
        RelayProtocol.Hello hello;
        try
        {
            hello = RelayProtocol.ReadHello(new BinaryReader(stream));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            Console.WriteLine($"Refused a connection: {ex.Message}");
            client.Close();
            return;
        }

        var status = Check(hello);
        if (status != RelayStatus.Connected)
        {
            Refuse(client, writer, status, hello);
            return;
        }

        TcpClient? agent;
        lock (_agents)
        {
            if (hello.Role == RelayRole.Agent)
            {
                if (_agents.TryGetValue(hello.SupportId, out var earlier))
                    earlier.Close(); // the newer registration replaces it
                _agents[hello.SupportId] = client;
                RelayProtocol.WriteStatus(writer, RelayStatus.Waiting);
                Console.WriteLine($"Agent {hello.SupportId} registered and waiting.");
                return;
            }
            if (_agents.TryGetValue(hello.SupportId, out agent))
                _agents.Remove(hello.SupportId);
        }
        if (agent is null)
        {
            Refuse(client, writer, RelayStatus.NotFound, hello);
            return;
        }

        Console.WriteLine($"Viewer paired with agent {hello.SupportId}.");
        await PassThroughAsync(agent, client);
        Console.WriteLine($"Session with agent {hello.SupportId} ended.");
    }

    private RelayStatus Check(RelayProtocol.Hello hello)
    {
        var status = RelayProtocol.Verify(hello, _secret);
        if (status != RelayStatus.Connected || hello.Grant.Length == 0)
            return status;
        return RelayProtocol.RelayGrant.TryParse(hello.Grant, out var grant)
            ? RelayProtocol.VerifyGrant(grant, hello.Role, hello.SupportId, _secret)
            : RelayStatus.Unauthorised;
    }

    private static void Refuse(TcpClient client, BinaryWriter writer, RelayStatus status, RelayProtocol.Hello hello)
    {
        Console.WriteLine($"{hello.Role} {hello.SupportId}: {status}.");
        try { RelayProtocol.WriteStatus(writer, status); }
        catch (IOException) { }
        client.Close();
    }

    /// <summary>Tells both sides Connected, then copies each one's bytes to the other until either closes.</summary>
    private static async Task PassThroughAsync(TcpClient agent, TcpClient viewer)
    {
        try
        {
            var agentStream = agent.GetStream();
            var viewerStream = viewer.GetStream();
            RelayProtocol.WriteStatus(new BinaryWriter(agentStream), RelayStatus.Connected);
            RelayProtocol.WriteStatus(new BinaryWriter(viewerStream), RelayStatus.Connected);
            await Task.WhenAny(agentStream.CopyToAsync(viewerStream), viewerStream.CopyToAsync(agentStream));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        finally
        {
            agent.Close();
            viewer.Close();
        }
    }
}
