using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElraVel.Engine;

/// <summary>
/// A relay connection is a single TCP connection between an agent or viewer and the relay, and this is
/// everything that crosses it until the connection becomes a pass-through. Once it does, the very same
/// frames this project sends straight between two machines cross the relay unchanged, so nothing past the
/// hello is the relay's to interpret.
/// </summary>
public static class RelayProtocol
{
    public const int DefaultPort = 5601;
    public const byte Version = 1;

    // What the timestamp must stay inside, so accidental clock drift is not a login failure but a copied
    // hello cannot be useful for long. Five minutes is generous for a technician in another time zone.
    public const int MaxClockSkewSeconds = 300;

    public const int MaxSupportIdLength = 32;

    public const int MaxHelloBytes = 512;

    public static readonly byte[] Magic = { (byte)'D', (byte)'A', (byte)'R', (byte)'L' };

    public static string SignGrant(RelayRole role, string supportId, long expiresAt, string relaySecret)
    {
        var material = string.Join("\n", "relay-grant-v1", ((byte)role).ToString(), supportId, expiresAt.ToString());
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(relaySecret ?? ""));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    public static RelayStatus VerifyGrant(RelayGrant grant, RelayRole role, string supportId, string relaySecret, long? nowUnix = null)
    {
        if (string.IsNullOrEmpty(relaySecret))
            return RelayStatus.Unauthorised;
        if (grant.Role != role)
            return RelayStatus.Unauthorised;
        if (!string.Equals(grant.SupportId, supportId, StringComparison.Ordinal))
            return RelayStatus.Unauthorised;
        var now = nowUnix ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (grant.ExpiresAt <= now)
            return RelayStatus.Expired;
        // The server's own ceiling, kept in both places so a clock that drifted is told apart from a grant
        // that was simply too long.
        if (grant.ExpiresAt > now + MaxGrantLifetimeSeconds + MaxClockSkewSeconds)
            return RelayStatus.Unauthorised;
        var expected = SignGrant(grant.Role, grant.SupportId, grant.ExpiresAt, relaySecret);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(grant.Signature ?? ""))
            ? RelayStatus.Connected : RelayStatus.Unauthorised;
    }

    public const int MaxGrantLength = 256;

    public const int MaxGrantLifetimeSeconds = 3600;

    public static string Sign(RelayRole role, string supportId, long timestamp, string nonce, string secret)
    {
        // Role is part of the signed material so a viewer cannot present an agent's hello and be believed,
        // nor the reverse; the other fields simply have to be exactly what was sent.
        var material = string.Join("\n", "relay-v1", ((byte)role).ToString(), supportId, timestamp.ToString(), nonce);
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? ""));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    public static string NewNonce()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static Hello CreateHello(RelayRole role, string supportId, string secret, string grant = "")
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = NewNonce();
        return new Hello(role, supportId, timestamp, nonce, Sign(role, supportId, timestamp, nonce, secret), grant ?? "");
    }

    public static void WriteHello(BinaryWriter writer, Hello hello)
    {
        writer.Write(Magic);
        writer.Write(Version);
        writer.Write((byte)hello.Role);
        WriteText(writer, hello.SupportId);
        writer.Write(hello.Timestamp);
        WriteText(writer, hello.Nonce);
        WriteText(writer, hello.Signature);
        WriteText(writer, hello.Grant);
        writer.Flush();
    }

    public static Hello ReadHello(BinaryReader reader)
    {
        var magic = reader.ReadBytes(Magic.Length);
        if (magic.Length != Magic.Length || !magic.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("not a relay connection");
        var version = reader.ReadByte();
        if (version != Version)
            throw new InvalidDataException($"relay protocol version {version} is not supported");
        var role = reader.ReadByte();
        if ((RelayRole)role is not RelayRole.Agent and not RelayRole.Viewer)
            throw new InvalidDataException($"unknown role {role}");
        var supportId = ReadText(reader, MaxSupportIdLength, "support id");
        var timestamp = reader.ReadInt64();
        var nonce = ReadText(reader, 64, "nonce");
        var signature = ReadText(reader, 64, "signature");
        var grant = ReadText(reader, MaxGrantLength, "grant");
        return new Hello((RelayRole)role, supportId, timestamp, nonce, signature, grant);
    }

    public static RelayStatus Verify(Hello hello, string secret, long? nowUnix = null)
    {
        if (string.IsNullOrEmpty(secret))
            return RelayStatus.Unauthorised;
        if (string.IsNullOrWhiteSpace(hello.SupportId))
            return RelayStatus.BadRequest;
        var now = nowUnix ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (Math.Abs(now - hello.Timestamp) > MaxClockSkewSeconds)
            return RelayStatus.Unauthorised;
        var expected = Sign(hello.Role, hello.SupportId, hello.Timestamp, hello.Nonce, secret);
        // Not SequenceEqual on the strings: a difference one character in would take measurably
        // less time to reject.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(hello.Signature ?? ""))
            ? RelayStatus.Connected : RelayStatus.Unauthorised;
    }

    public static void WriteStatus(BinaryWriter writer, RelayStatus status)
    {
        writer.Write((byte)status);
        writer.Flush();
    }

    public static RelayStatus ReadStatus(BinaryReader reader)
    {
        var value = reader.ReadByte();
        return Enum.IsDefined(typeof(RelayStatus), value) ? (RelayStatus)value : RelayStatus.BadRequest;
    }

    public static string Explain(RelayStatus status) => status switch
    {
        RelayStatus.Connected => "Connected.",
        RelayStatus.Waiting => "Registered with the relay and waiting for a technician.",
        RelayStatus.Unauthorised => "The relay rejected our credentials. Check that this agent and the relay share the same API secret, and that the clocks agree.",
        RelayStatus.NotFound => "That machine is not registered with the relay. It may be switched off, or it may not be configured to use one.",
        RelayStatus.Busy => "The relay is at capacity. Try again shortly.",
        RelayStatus.BadRequest => "The relay could not read our request.",
        RelayStatus.Expired => "Our permission to use the relay has expired; asking the server for another.",
        _ => "The relay gave an answer we do not understand.",
    };

    private static void WriteText(BinaryWriter writer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        writer.Write((ushort)bytes.Length);
        if (bytes.Length > 0)
            writer.Write(bytes);
    }

    private static string ReadText(BinaryReader reader, int maxBytes, string what)
    {
        var length = reader.ReadUInt16();
        if (length > maxBytes)
            throw new InvalidDataException($"{what}: {length} bytes exceeds the {maxBytes} limit");
        if (length == 0)
            return "";
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
            throw new EndOfStreamException(what + ": stream ended early");
        return Encoding.UTF8.GetString(bytes);
    }

    public readonly record struct RelayGrant(RelayRole Role, string SupportId, long ExpiresAt, string Signature)
    {
        public override string ToString() => $"{(byte)Role}.{SupportId}.{ExpiresAt}.{Signature}";

        public static bool TryParse(string text, out RelayGrant grant)
        {
            grant = default;
            if (string.IsNullOrEmpty(text))
                return false;
            var parts = text.Split('.');
            if (parts.Length != 4)
                return false;
            if (!byte.TryParse(parts[0], out var role))
                return false;
            if ((RelayRole)role is not RelayRole.Agent and not RelayRole.Viewer)
                return false;
            if (!long.TryParse(parts[2], out var expiresAt))
                return false;
            if (parts[1].Length == 0 || parts[1].Length > MaxSupportIdLength)
                return false;
            if (parts[3].Length != 64)
                return false;
            grant = new RelayGrant((RelayRole)role, parts[1], expiresAt, parts[3].ToLowerInvariant());
            return true;
        }
    }

    public readonly record struct Hello(RelayRole Role, string SupportId, long Timestamp, string Nonce, string Signature, string Grant);
}

public enum RelayRole : byte
{
    Agent = 1,
    Viewer = 2,
}

public enum RelayStatus : byte
{
    // Ok after the technician is paired with a registered agent.
    Connected = 0,
    // The relay has accepted a registration and is holding it.
    Waiting = 1,
    // Bad signature or stale timestamp. Deliberately says nothing more useful to an attacker.
    Unauthorised = 2,
    // A viewer asked for an id no agent has registered.
    NotFound = 3,
    Busy = 4,
    BadRequest = 5,
    Expired = 6,
}
