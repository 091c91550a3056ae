using System.Net.Sockets;

namespace ElraVel.Engine;

/// <summary>
/// How a request to the relay ended: on success the connection that now passes straight through to the
/// other side; otherwise null and a sentence for the log saying why.
/// </summary>
public sealed record RelayConnectResult(bool Success, string Message, TcpClient? Connection);
