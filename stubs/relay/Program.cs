// Stand-in for the relay server on port 5601 (RelayProtocol.DefaultPort) that pairs an agent's
// registration with a viewer's request by support id and then passes their bytes through. See RelayServer.
using System.Net;
using System.Net.Sockets;

namespace ElraVel.Relay;

public static class Program
{
    /// <summary>mono ElraVelRelay.exe &lt;port&gt; [api-secret]; without the argument, ELRAVEL_API_SECRET.</summary>
    public static int Main(string[] args)
    {
        var secret = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("ELRAVEL_API_SECRET");
        if (args.Length == 0 || !int.TryParse(args[0], out var port) || string.IsNullOrEmpty(secret))
        {
            Console.Error.WriteLine("usage: mono ElraVelRelay.exe <port> [api-secret]  (or the secret in ELRAVEL_API_SECRET)");
            return 2;
        }
        var listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        Console.WriteLine($"Relay listening on port {port}.");
        new RelayServer(secret).ServeAsync(listener).GetAwaiter().GetResult();
        return 0;
    }
}
