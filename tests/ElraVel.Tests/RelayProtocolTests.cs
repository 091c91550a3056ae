/*
 * Checks the relay handshake and relay grants. A hello is built from a role, a support ID, the
 * shared secret and an optional grant, written and read back through a MemoryStream, and then
 * verified against the secret. Grants are signed, turned to text and parsed back, then checked
 * against role, support ID, secret and time. Each refusal has to come out as its own RelayStatus.
 */
using System.IO;
using ElraVel.Engine;
using Xunit;

namespace ElraVel.Tests;

public class RelayProtocolTests
{
    private const string Secret = "relay";

    [Fact]
    public void AHelloRoundTripsAndVerifies()
    {
        var hello = RelayProtocol.CreateHello(RelayRole.Viewer, "123456789", Secret, "grant");
        var stream = new MemoryStream();
        RelayProtocol.WriteHello(new BinaryWriter(stream), hello);
        // WriteHello leaves the position at the end of what it wrote, so the stream is rewound
        // before ReadHello starts from the first byte.
        stream.Position = 0;

        var read = RelayProtocol.ReadHello(new BinaryReader(stream));
        // The hello read back must equal the one written field for field, grant included.
        Assert.Equal(hello, read);
        Assert.Equal(RelayStatus.Connected, RelayProtocol.Verify(read, Secret));
    }

    [Fact]
    public void VerifyRefusesEachBadHello()
    {
        var hello = RelayProtocol.CreateHello(RelayRole.Agent, "123456789", Secret);
        Assert.Equal(RelayStatus.Unauthorised, RelayProtocol.Verify(hello, ""));
        Assert.Equal(RelayStatus.Unauthorised, RelayProtocol.Verify(hello, "other"));
        // The check time is one second past the allowed clock skew after the hello's own
        // timestamp, so the hello counts as stale and is refused.
        Assert.Equal(RelayStatus.Unauthorised, RelayProtocol.Verify(hello, Secret, hello.Timestamp + RelayProtocol.MaxClockSkewSeconds + 1));
        // A blank support ID with the right secret comes out as BadRequest, not Unauthorised, so a
        // malformed hello is told apart from a bad secret.
        Assert.Equal(RelayStatus.BadRequest, RelayProtocol.Verify(hello with { SupportId = " " }, Secret));
    }

    [Fact]
    public void ReadHelloRefusesForeignOrOversizedInput()
    {
        // A short run of bytes that is not a hello must raise InvalidDataException.
        Assert.Throws<InvalidDataException>(() => RelayProtocol.ReadHello(new BinaryReader(new MemoryStream(new byte[] { 1, 2, 3, 4, 1 }))));
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(RelayProtocol.Magic);
        writer.Write(RelayProtocol.Version);
        writer.Write((byte)1);
        // Only the prefix and a length one above MaxSupportIdLength are written, with no body
        // after them. Assert.Throws needs exactly InvalidDataException, not the
        // EndOfStreamException a read past the end would raise, so ReadHello must refuse on the
        // declared length alone.
        writer.Write((ushort)(RelayProtocol.MaxSupportIdLength + 1));
        stream.Position = 0;
        Assert.Throws<InvalidDataException>(() => RelayProtocol.ReadHello(new BinaryReader(stream)));
    }

    [Fact]
    public void AGrantMatchesAnIndependentVectorAndEachRefusalIsNamed()
    {
        // The grant expires one hour (3600 seconds) after the check time.
        const long now = 1700000000, expires = now + 3600;
        var signature = RelayProtocol.SignGrant(RelayRole.Agent, "123456789", expires, Secret);
        // The signature is compared with a fixed expected value, so any change to what is signed
        // or how it is signed fails here.
        Assert.Equal("010df0ca029e3ea1c98308394771abea48cfeb6f22a6cd25adaf338ac9686526", signature);
        var grant = new RelayProtocol.RelayGrant(RelayRole.Agent, "123456789", expires, signature);
        // ToString and TryParse have to round-trip to an equal grant.
        Assert.True(RelayProtocol.RelayGrant.TryParse(grant.ToString(), out var parsed));
        Assert.Equal(grant, parsed);

        Assert.Equal(RelayStatus.Connected, RelayProtocol.VerifyGrant(grant, RelayRole.Agent, "123456789", Secret, now));
        Assert.Equal(RelayStatus.Unauthorised, RelayProtocol.VerifyGrant(grant, RelayRole.Agent, "123456789", "", now));
        Assert.Equal(RelayStatus.Unauthorised, RelayProtocol.VerifyGrant(grant, RelayRole.Viewer, "123456789", Secret, now));
        Assert.Equal(RelayStatus.Unauthorised, RelayProtocol.VerifyGrant(grant, RelayRole.Agent, "987654321", Secret, now));
        // A check at exactly the expiry second gives Expired, so a grant holds only strictly
        // before its expiry.
        Assert.Equal(RelayStatus.Expired, RelayProtocol.VerifyGrant(grant, RelayRole.Agent, "123456789", Secret, expires));
        // Here the grant's remaining life is MaxGrantLifetimeSeconds plus MaxClockSkewSeconds plus
        // one second, which is longer than any grant may run, so it is refused even though it has
        // not expired.
        Assert.Equal(RelayStatus.Unauthorised, RelayProtocol.VerifyGrant(grant, RelayRole.Agent, "123456789", Secret,
            expires - RelayProtocol.MaxGrantLifetimeSeconds - RelayProtocol.MaxClockSkewSeconds - 1));
        // A signature of the right length that doesn't match is refused.
        Assert.Equal(RelayStatus.Unauthorised, RelayProtocol.VerifyGrant(grant with { Signature = new string('0', 64) }, RelayRole.Agent, "123456789", Secret, now));
        // Malformed grant text makes TryParse return false rather than throw.
        Assert.False(RelayProtocol.RelayGrant.TryParse("3.123.1.x", out _));
    }
}
