/*
 * Runs a real SessionHost on a loopback port and plays the viewer over TLS, then checks what
 * crosses the wire and what the management-server fixture records. Host starts a SessionHost whose
 * notification callback logs the calling thread, whose consent callback returns _allow, and whose
 * chat event appends to _chats. Tests change _allow or policy flags before calling Connect.
 * Connect pins the host's certificate, sends the viewer's handshake and returns a null reader when
 * the host's first byte isn't 1. Send writes values in the wire's shapes. Injected input is seen
 * through a log file, and Until polls a condition for about ten seconds.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ElraVel.Core;
using ElraVel.Engine;
using ElraVel.Relay;
using ElraVel.Services;
using Xunit;
using MouseAction = ElraVel.Engine.Input.InputSimulator.MouseAction;

namespace ElraVel.Tests;

/// <summary>The agent's session host against the viewer's side of the wire, over loopback TLS, with the gateway stand-in.</summary>
public class SessionHostTests : RegistryFixture, IClassFixture<ManagementServerFixture>
{
    private readonly ManagementServerFixture _server;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own port from FreePort.
    /// </summary>
    private readonly int _port = FreePort();
    private readonly List<string> _chats = new();
    private readonly List<int> _balloonThreads = new();
    /// <summary>
    /// Read by the consent callback in Host. Tests set it before connecting to decide whether the
    /// person at the machine allows the viewer in.
    /// </summary>
    private bool _allow = true;

    public SessionHostTests(ManagementServerFixture server)
    {
        _server = server;
        ConfigManager.WriteValue("Setup", "ApiUrl", server.Url);
        ConfigManager.WriteApiSecret(server.Secret);
        ConfigManager.WriteOperatorToken(server.OperatorToken);
    }

    [Fact]
    public void AWholeSessionCrossesAndIsAudited()
    {
        using var tray = new Form(); // the tray application's window, whose thread the session windows share
        tray.Show();
        using var host = Host(null, tray);
        var password = SupportIdentity.Password;
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The snapshot count is taken first so that afterwards exactly one new row can be
        // expected.
        var snapshots = int.Parse(_server.Sql("SELECT COUNT(*) FROM snapshots"));
        // The password is kept because the session has to rotate it, which is checked near the
        // end.
        var (reader, writer) = Connect(password, "", false, Direct());

        // Command byte 15 is the monitor list and byte 12 a tiled frame, the order in which a new
        // session has to begin.
        Assert.Equal(15, reader.ReadByte());
        Assert.NotEmpty(FrameProtocol.ReadMonitors(reader).Monitors);
        Assert.Equal(12, reader.ReadByte());
        var tiles = FrameProtocol.ReadTiled(reader);
        // Each tile has to decode to the size of its bounds.
        using (var tile = new Bitmap(new MemoryStream(tiles[0].Bytes)))
            Assert.Equal(tiles[0].Bounds.Size, tile.Size);
        using (var canvas = new FrameCanvas())
        {
            canvas.Reset(Screen.PrimaryScreen.Bounds.Size);
            canvas.ApplyTiles(tiles);
            var shown = (Bitmap)typeof(FrameCanvas).GetField("_buffer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(canvas);
            // The private canvas buffer is read through reflection. An alpha of 255 at each tile's
            // corner shows that the first tiles painted opaque pixels.
            Assert.All(tiles, t => Assert.Equal(255, shown.GetPixel(t.Bounds.X, t.Bounds.Y).A)); // the first frame fills the viewer's screen
        }

        // Only log lines written after this point are compared.
        var input = InputLog().Length;
        var screen = Screen.PrimaryScreen.Bounds.Size;
        // A mouse message with a position at half the width and a quarter of the height, a
        // left-button press and two zero ints.
        Send(writer, (byte)15, screen.Width / 2, screen.Height / 4, (int)(MouseAction.HasPosition | MouseAction.LeftDown), 0, 0);
        // A key message: byte 11, a ushort with Keys.A (0x41, which matches vk=0x41 in the log), a
        // second ushort and a byte.
        writer.Write((byte)11); writer.Write((ushort)Keys.A); writer.Write((ushort)0); writer.Write((byte)0);
        // A chat line, then a file offer (byte 6) with name, length 5 and folder, then byte 7 with
        // the text that becomes the file's five bytes of content.
        Send(writer, (byte)9, "[tester]: hello");
        Send(writer, (byte)6, "note.txt", 5L, folder);
        Send(writer, (byte)7, "hello");
        Until(() => _chats.Count == 1 && File.Exists(Path.Combine(folder, "note.txt")));
        // The position is scaled to 0..65535 across the screen: on a 1920-wide screen x 960 gives
        // 960*65535/1919, which is 32784 after integer division.
        Assert.Equal(new[] { $"mouse x={screen.Width / 2 * 65535 / (screen.Width - 1)} y={screen.Height / 4 * 65535 / (screen.Height - 1)} data=0 flags=0xc003",
            "key vk=0x41 scan=0x0 flags=0x0" }, InputLog().Skip(input));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "note.txt")));
        FrameProtocol.WriteFileAction(writer, FileAction.Delete, Path.Combine(folder, "note.txt"), "");
        Until(() => !File.Exists(Path.Combine(folder, "note.txt")));
        Directory.Delete(folder, true);

        // Closing the client's stream drops the connection, and the host must end the session and
        // record the Disconnected reason.
        writer.BaseStream.Dispose();
        Until(() => !host.HasActiveSession);
        var audit = LastAudit();
        // "tester" is the name sent in the handshake. The counts are one file of 5 bytes, one key
        // and one click.
        Assert.Equal(("tester", 1, 5, 1, 1, "Disconnected"), (audit.GetProperty("supporterPcName").GetString(),
            audit.GetProperty("filesReceived").GetInt32(), audit.GetProperty("bytesReceived").GetInt32(),
            audit.GetProperty("keysInjected").GetInt32(), audit.GetProperty("clicksInjected").GetInt32(),
            audit.GetProperty("endReason").GetString()));
        Assert.Contains("Deleted: 1" + Environment.NewLine + "  note.txt", audit.GetProperty("summary").GetString());
        // InvokeRequired false keeps only summary forms on this thread, the tray's, and pumping
        // lets the form fill in its text.
        FormPump.PumpUntil(() => Application.OpenForms.OfType<SessionSummaryForm>().Any(f => !f.InvokeRequired && f.Controls["_body"].Text.EndsWith(
            Strings.Get("Summary_DeletedItem", 1) + Environment.NewLine + "    note.txt")));
        Assert.Equal(snapshots + 1, int.Parse(_server.Sql("SELECT COUNT(*) FROM snapshots")));
        // A finished session leaves a new one-time password.
        Assert.NotEqual(password, SupportIdentity.Password);
        Assert.Equal(new[] { Environment.CurrentManagedThreadId, Environment.CurrentManagedThreadId }, _balloonThreads); // "connected" and the chat line's, on the tray's thread

        host.Dispose(); // the session windows close with the host, the application's window stays
        FormPump.PumpUntil(() => !Application.OpenForms.OfType<SessionSummaryForm>().Any(f => !f.InvokeRequired));
        Assert.Contains(tray, Application.OpenForms.Cast<Form>());
    }

    [Theory]
    [InlineData("wrong password", false)]
    [InlineData("session token", true)]
    [InlineData("standing password", true)]
    [InlineData("declined by the person here", false)]
    public async Task OnlyTheRightCredentialsGetIn(string credential, bool admitted)
    {
        using var host = Host(null);
        string password = "", token = "";
        switch (credential)
        {
            case "wrong password":
                password = "WRONGPW1";
                break;
            case "session token":
                var api = new ApiService();
                // The machine is registered first so that ConnectAsync can issue a session token
                // for it.
                Assert.True(await api.SyncHostInfoAsync(new SystemInfoCollector().Collect()));
                var connect = await api.ConnectAsync(SupportIdentity.Id, SupportIdentity.Password);
                // The thumbprint the server publishes has to match the agent certificate, since
                // Connect pins against that thumbprint.
                Assert.Equal(AgentCertificate.Current.Thumbprint, connect.CertThumbprint);
                token = connect.SessionToken;
                break;
            case "standing password":
                // Set returns true when it stores the standing password; the same text is then
                // sent as the password.
                Assert.True(UnattendedAccess.Set(password = "standing password"));
                break;
            default:
                // With consent required and the consent callback set to refuse, even the right
                // password is turned away.
                SecurityPolicy.WriteFlag("RequireConsent", true);
                _allow = false;
                password = SupportIdentity.Password;
                break;
        }

        var client = Direct();
        var (reader, _) = Connect(password, token, false, client);
        // Admission is read from whether the handshake returned a reader.
        Assert.Equal(admitted, reader != null);
        client.Dispose();
    }

    [Fact]
    public async Task ThePersonHereLetsTheViewerInWithThePromptsAllow()
    {
        SecurityPolicy.WriteFlag("RequireConsent", true);
        // No consent callback is given, so the host shows its own prompt and only a click there
        // can admit the viewer.
        using var host = new SessionHost((_, _) => { }, _port, null, null);
        Assert.True(host.Start());
        // Connect blocks until the prompt is answered, so it runs on another thread while this
        // thread finds the prompt.
        var connecting = Task.Run(() => Connect(SupportIdentity.Password, "", false, Direct()));

        IncomingRequestForm? prompt = null;
        Until(() => (prompt = Application.OpenForms.OfType<IncomingRequestForm>().FirstOrDefault()) != null);
        // The click is posted to the prompt's own thread through BeginInvoke instead of being made
        // from the test thread.
        prompt!.BeginInvoke(new Action(() => ((Button)prompt.Controls.Find("_allow", true)[0]).PerformClick()));
        Assert.NotNull((await connecting).Reader);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AChatWithoutCredentialsIsPutToThePersonHereAndCarriesChatAlone(bool allow)
    {
        using var host = Host(null);
        _allow = allow;
        var client = Direct();
        // A chat-only request with no password or token is left to the person at the machine.
        var (reader, writer) = Connect("", "", true, client);
        Assert.Equal(allow, reader != null);
        if (!allow) return;
        var input = InputLog().Length;

        // A key message is sent on a chat-only session as well, to show that the host ignores it.
        writer.Write((byte)11); writer.Write((ushort)Keys.A); writer.Write((ushort)0); writer.Write((byte)0);
        Send(writer, (byte)9, "[tester]: only chat");
        Until(() => _chats.Count == 1);

        // The pause gives a wrongly injected key time to reach the log. After it, neither input
        // nor any reply may have appeared.
        Thread.Sleep(1000);
        Assert.Equal(input, InputLog().Length);
        Assert.Equal(0, client.Available);
    }

    [Fact]
    public void AHostWhosePortIsHeldTakesItOnceItIsFree()
    {
        // Binding on every address holds the port, so the host's first Start fails.
        var holder = new TcpListener(IPAddress.Any, _port);
        holder.Start();
        using var host = new SessionHost((_, _) => { }, _port, (_, _) => true, null);
        Assert.False(host.Start());
        holder.Stop();

        TcpClient client = null!;
        // The host keeps trying after the failed Start, so the test retries until the port accepts
        // connections again.
        Until(() => { try { client = Direct(); return true; } catch (SocketException) { return false; } });
        Assert.NotNull(Connect(SupportIdentity.Password, "", false, client).Reader);
    }

    [Fact]
    public void AnIdleSessionIsEnded()
    {
        // With a one-second idle limit the host closes the connection, which ends the read loop
        // with an IOException.
        using var host = Host(TimeSpan.FromSeconds(1));
        var (reader, _) = Connect(SupportIdentity.Password, "", false, Direct());

        Action readUntilClosed = () => { while (true) reader!.ReadByte(); };
        Assert.ThrowsAny<IOException>(readUntilClosed);
        Until(() => !host.HasActiveSession);
        Assert.Equal("IdleTimeout", LastAudit().GetProperty("endReason").GetString());
    }

    [Fact]
    public async Task AViewerPairedByTheRelayIsServedLikeADirectOne()
    {
        var relayListener = new TcpListener(IPAddress.Loopback, 0);
        relayListener.Start();
        // The relay server runs in the background for the rest of the test, its task discarded.
        _ = new RelayServer(_server.Secret).ServeAsync(relayListener);
        ConfigManager.WriteRelaySettings("127.0.0.1", ((IPEndPoint)relayListener.LocalEndpoint).Port);
        using var host = Host(null);

        var grant = await new ApiService().GetRelayGrantAsync("viewer", SupportIdentity.Id);
        RelayConnectResult paired = null!;
        // The host reaches the relay on its own schedule, so pairing is retried until it succeeds.
        Until(() => (paired = RelayClient.ConnectAsViewerAsync(ConfigManager.ResolveRelaySettings(), SupportIdentity.Id, grant, default).Result).Success);
        // viaRelay goes to the pinning decision. The pin is still the agent's thumbprint, so a
        // matching certificate is accepted.
        var (reader, _) = Connect(SupportIdentity.Password, "", false, paired.Connection!, viaRelay: true);

        Assert.Equal(15, reader!.ReadByte());
        relayListener.Stop();
    }

    private SessionHost Host(TimeSpan? idleLimit, Control? uiThread = null)
    {
        // The notification callback records which thread it runs on; the thread check in the first
        // test depends on this.
        var host = new SessionHost((_, _) => _balloonThreads.Add(Environment.CurrentManagedThreadId), _port, (_, _) => _allow, idleLimit, uiThread);
        Assert.True(host.Start());
        host.ChatMessageReceived += (_, text) => _chats.Add(text);
        return host;
    }

    private TcpClient Direct() => new("127.0.0.1", _port);

    /// <summary>The viewer's handshake, the host's certificate pinned as the gateway publishes it. Null reader when refused.</summary>
    private static (BinaryReader? Reader, BinaryWriter Writer) Connect(string password, string token, bool chatOnly, TcpClient client, bool viaRelay = false)
    {
        // A stalled host fails the read after 20 seconds instead of hanging the test.
        client.ReceiveTimeout = 20000;
        // The certificate is judged by CertificatePinning against the agent's thumbprint, its
        // subject and issuer, whether the link goes through the relay, and whether the chain had
        // no policy errors.
        var ssl = new SslStream(client.GetStream(), false, (_, cert, _, errors) => CertificatePinning.IsAccepted(CertificatePinning.Decide(
            AgentCertificate.Current.Thumbprint, cert?.GetCertHashString(), cert?.Subject, cert?.Issuer, viaRelay, errors == SslPolicyErrors.None)));
        ssl.AuthenticateAsClient(CertificatePinning.SelfSignedName);
        var writer = new BinaryWriter(ssl);
        // Handshake order: viewer name, mode byte combining the chat-only flag and the protocol
        // version, password, session token.
        Send(writer, "tester", RemoteProtocol.EncodeMode((byte)(chatOnly ? 1 : 0), RemoteProtocol.Version), password, token);

        var reader = new BinaryReader(ssl);
        // Any first byte other than 1 is a refusal. The writer is still returned so the caller can
        // close the connection.
        if (reader.ReadByte() != 1)
            return (null, writer);
        // After admission the host sends its host name and user name (each at most 256), its
        // protocol version and a plausible screen size.
        Assert.NotEmpty(ProtocolReader.ReadText(reader, 256, "host"));
        Assert.NotEmpty(ProtocolReader.ReadText(reader, 256, "user"));
        Assert.Equal(RemoteProtocol.Version, reader.ReadInt32());
        Assert.True(ProtocolReader.IsPlausibleScreen(reader.ReadInt32(), reader.ReadInt32()));
        return (reader, writer);
    }

    /// <summary>Writes values as the viewer does: bytes, ints and longs as they are, texts as [length:4][UTF-8].</summary>
    private static void Send(BinaryWriter writer, params object[] values)
    {
        foreach (var value in values)
        {
            // Anything that isn't a string, long or int has to be a boxed byte, or the unboxing
            // cast throws InvalidCastException.
            if (value is string text) { writer.Write(Encoding.UTF8.GetByteCount(text)); writer.Write(Encoding.UTF8.GetBytes(text)); }
            else if (value is long number) writer.Write(number);
            else if (value is int integer) writer.Write(integer);
            else writer.Write((byte)value);
        }
        // Flushing pushes the buffered bytes through the TLS stream so the host receives them now.
        writer.Flush();
    }

    /// <summary>
    /// The newest audit row belongs to the session that just ended.
    /// </summary>
    private JsonElement LastAudit() => JsonDocument.Parse(_server.Sql("SELECT audit FROM session_audits ORDER BY id DESC LIMIT 1")).RootElement;

    internal static string[] InputLog()
    {
        var state = Environment.GetEnvironmentVariable("ELRAVEL_WIN32_STATE");
        // The log lives in ELRAVEL_WIN32_STATE when that is set, or else in .elravel-win32 under
        // HOME. A missing file reads as no lines.
        var log = Path.Combine(string.IsNullOrEmpty(state) ? Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".elravel-win32") : state, "input.log");
        return File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>();
    }

    private static void Until(Func<bool> condition)
    {
        var met = false;
        // The loop makes up to 100 checks 100 ms apart, about ten seconds, and stops at the first
        // check that holds.
        for (var i = 0; i < 100 && !(met = condition()); i++) Thread.Sleep(100);
        Assert.True(met);
    }

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and released for the host to
        // bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
