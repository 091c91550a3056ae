using System;
using System.Globalization;

namespace ElraVel.Engine;

/// <summary>
/// Where the relay is and the secret a hello is signed with. A blank host means no relay: sessions are
/// then only opened directly, on the local network. A host without a port uses <see cref="RelayProtocol.DefaultPort"/>.
/// </summary>
public sealed class RelaySettings
{
    public static readonly RelaySettings None = new RelaySettings("", 0, "");

    private RelaySettings(string host, int port, string secret)
    {
        Host = host;
        Port = port;
        Secret = secret;
    }

    public string Host { get; }

    public int Port { get; }

    public string Secret { get; }

    public bool IsConfigured => Host.Length > 0;

    /// <summary>
    /// Reads host and port as a person typed them. Both blank is valid and gives <see cref="None"/>;
    /// otherwise <paramref name="problem"/> says what to correct and <paramref name="settings"/> is <see cref="None"/>.
    /// </summary>
    public static bool TryParse(string? host, string? port, string? secret, out RelaySettings settings, out string problem)
    {
        settings = None;
        problem = "";
        var name = (host ?? "").Trim();
        var portText = (port ?? "").Trim();

        if (name.Length == 0)
        {
            if (portText.Length == 0)
                return true;
            problem = "A relay port was entered without a relay host. Enter the relay host, or clear the port.";
            return false;
        }

        if (Uri.CheckHostName(name) == UriHostNameType.Unknown)
        {
            problem = "The relay host must be a host name or IP address only, such as relay.example.com - without http:// and without a port.";
            return false;
        }

        var number = RelayProtocol.DefaultPort;
        if (portText.Length > 0 &&
            (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number > 65535))
        {
            problem = "The relay port must be a number from 1 to 65535, or blank for " + RelayProtocol.DefaultPort + ".";
            return false;
        }

        settings = new RelaySettings(name, number, secret ?? "");
        return true;
    }
}
