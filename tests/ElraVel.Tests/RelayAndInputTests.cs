using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ElraVel.Engine;
using ElraVel.Engine.Input;
using ElraVel.Engine.Video;
using ElraVel.Relay;
using Xunit;
using MouseAction = ElraVel.Engine.Input.InputSimulator.MouseAction;

namespace ElraVel.Tests;

public class RelayAndInputTests : IDisposable
{
    private const string Secret = "relay-secret", Id = "123456789";
    private readonly TcpListener _relay = new(IPAddress.Loopback, 0);

    public RelayAndInputTests()
    {
        _relay.Start();
        _ = new RelayServer(Secret).ServeAsync(_relay);
    }

    public void Dispose() => _relay.Stop();

    [Theory]
    [InlineData(Keys.A, false, false)]
    [InlineData(Keys.D1, false, false)]
    [InlineData(Keys.Enter, true, false)]
    [InlineData(Keys.ShiftKey, true, false)]
    [InlineData(Keys.F12, true, false)]
    [InlineData(Keys.Home, true, true)]
    [InlineData(Keys.Delete, true, true)]
    [InlineData(Keys.Left, true, true)]
    public void KeysAreClassified(Keys key, bool command, bool extended)
    {
        Assert.Equal(command, KeyClassifier.IsCommandKey((int)key));
        Assert.Equal(extended, KeyClassifier.IsExtendedKey((int)key));
    }

    [Fact]
    public unsafe void Nv12BecomesBgraByBt601()
    {
        // 4x2: the left pair has neutral chroma over white and black luma, the right pair is BT.601 red.
        var nv12 = new byte[] { 235, 16, 81, 81, 235, 16, 81, 81, 128, 128, 90, 240 };
        var bgra = new byte[4 * 4 * 2];
        fixed (byte* source = nv12)
        fixed (byte* target = bgra)
            VideoFormat.Nv12ToBgra(source, 4, 4, 2, target, 16);
        byte[] row = { 255, 255, 255, 255, 0, 0, 0, 255, 0, 0, 255, 255, 0, 0, 255, 255 };
        Assert.Equal(row.Concat(row), bgra);
    }

    [Fact]
    public void InputReachesTheDeviceThroughSendInput()
    {
        var state = Environment.GetEnvironmentVariable("ELRAVEL_WIN32_STATE");
        var log = Path.Combine(string.IsNullOrEmpty(state) ? Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".elravel-win32") : state, "input.log");
        var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

        Assert.True(InputSimulator.Mouse(new Point(100, 200), MouseAction.HasPosition | MouseAction.LeftDown, 0, 0));
        Assert.True(InputSimulator.Key((int)Keys.Home, RemoteProtocol.KeyFlags.Up | RemoteProtocol.KeyFlags.Extended));
        Assert.True(InputSimulator.Text("é"));

        Assert.Equal(new[]
        {
            "mouse x=100 y=200 data=0 flags=0xc003", // MOVE | LEFTDOWN | VIRTUALDESK | ABSOLUTE
            "key vk=0x24 scan=0x0 flags=0x3",        // EXTENDEDKEY | KEYUP
            "key vk=0x0 scan=0xe9 flags=0x4",        // UNICODE
            "key vk=0x0 scan=0xe9 flags=0x6",
        }, File.ReadAllLines(log).Skip(before));
    }

    [Fact]
    public async Task AViewerWithAGrantIsPairedWithTheRegisteredAgent()
    {
        var registration = RelayClient.RegisterAsAgentAsync(Relay(Secret), Id, Grant(RelayRole.Agent), default);
        await Task.Delay(500); // the agent is held, Waiting, until a viewer asks for its id
        Assert.False(registration.IsCompleted);

        var viewer = await RelayClient.ConnectAsViewerAsync(Relay(Secret), Id, Grant(RelayRole.Viewer), default);
        var agent = await registration;
        Assert.True(viewer.Success && agent.Success);

        using var viewerStream = viewer.Connection!.GetStream();
        using var agentStream = agent.Connection!.GetStream();
        viewerStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
        var received = new byte[3];
        Assert.Equal(3, agentStream.Read(received, 0, 3));
        Assert.Equal(new byte[] { 1, 2, 3 }, received);
        agentStream.WriteByte(9);
        Assert.Equal(9, viewerStream.ReadByte());
    }

    [Fact]
    public async Task TheRelayRefusesAWrongSecretAndAnUnknownId()
    {
        var wrongSecret = await RelayClient.ConnectAsViewerAsync(Relay("other"), Id, "", default);
        Assert.Equal(RelayProtocol.Explain(RelayStatus.Unauthorised), wrongSecret.Message);
        var unknown = await RelayClient.ConnectAsViewerAsync(Relay(Secret), "987654321", "", default);
        Assert.Equal(RelayProtocol.Explain(RelayStatus.NotFound), unknown.Message);
        Assert.False(wrongSecret.Success || unknown.Success);
    }

    private RelaySettings Relay(string secret)
    {
        RelaySettings.TryParse("127.0.0.1", ((IPEndPoint)_relay.LocalEndpoint).Port.ToString(), secret, out var settings, out _);
        return settings;
    }

    private static string Grant(RelayRole role)
    {
        var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600;
        return new RelayProtocol.RelayGrant(role, Id, expires, RelayProtocol.SignGrant(role, Id, expires, Secret)).ToString();
    }
}
