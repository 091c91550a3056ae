using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ElraVel.Tests;

/// <summary>
/// Runs the management-server stand-in (stubs/start-gateway.sh) on a free port once for the tests that
/// use it, with its shared secret and an operator token minted for its admin.
/// </summary>
public sealed class ManagementServerFixture : IDisposable
{
    public string Url { get; }
    public string Secret { get; }
    public string OperatorToken { get; }
    public string Stubs { get; }
    private readonly string _pid;

    public ManagementServerFixture()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var stubs = Stubs = Path.Combine(root, "stubs");

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var started = Run("sh", $"{stubs}/start-gateway.sh {port}").Split('\n');
        Url = started[0];
        _pid = started[1].Split(' ').Last();
        Secret = Run("php", $"-r \"require '{stubs}/PHP_Server/api/agent_secret.php'; echo AGENT_API_SECRET;\"");
        OperatorToken = Run("php", $"{stubs}/PHP_Server/mint_operator_token.php admin");
    }

    /// <summary>The stand-in's database answering <paramref name="query"/>, as the mysql client prints it.</summary>
    public string Sql(string query) => Run("mysql", $"-N -B -r elravel_db -e \"{query}\"");

    public static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false })!;
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} {arguments} failed: {output}");
        return output;
    }

    public void Dispose() => Run("kill", _pid);
}
