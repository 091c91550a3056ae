using System;
using System.Security.Cryptography;
using System.Text;

namespace ElraVel.Core;

/// <summary>
/// The SSH host keys this install has accepted before, one per server, kept in the configuration.
/// A key is remembered on first use and compared on every later connection, so a changed key
/// can be reported before going on.
/// </summary>
public static class KnownSshHosts
{
    private const string Section = "KnownHosts";

    /// <summary>A host key, as OpenSSH would show it to a person, given its raw bytes.</summary>
    public static string Fingerprint(byte[] hostKey) =>
        hostKey == null || hostKey.Length == 0 ? "" :
        "SHA256:" + Convert.ToBase64String(SHA256.HashData(hostKey)).TrimEnd('=');
    public enum Verdict { Known, Unknown, Changed }

    /// <summary>What the install remembers about this host, or nothing.</summary>
    public static string Remembered(string host, int port) => ConfigManager.ReadValue(Section, Key(host, port), "");

    /// <summary>Remember a host's key fingerprint.</summary>
    public static void Remember(string host, int port, string fingerprint) =>
        ConfigManager.WriteValue(Section, Key(host, port), fingerprint);

    /// <summary>Forget a host, so the next connection starts from trust-on-first-use again.</summary>
    public static void Forget(string host, int port) => ConfigManager.DeleteValue(Section, Key(host, port));

    public static Verdict Check(string remembered, string presented)
    {
        if (string.IsNullOrEmpty(presented))
            return Verdict.Unknown;                    // No key presented.
        if (string.IsNullOrEmpty(remembered))
            return Verdict.Unknown;                    // First use.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(remembered), Encoding.UTF8.GetBytes(presented)))
            return Verdict.Changed;
        return Verdict.Known;
    }

    /// <summary>
    /// The wording for a changed key, kept out of the form so it can be exercised without
    /// reaching one.
    /// </summary>
    public static string ExplainChange(string host, string remembered, string presented) =>
        $"The identity of {host} has changed.{Environment.NewLine}{Environment.NewLine}" +
        $"Expected  {remembered}{Environment.NewLine}" +
        $"Presented {presented}{Environment.NewLine}{Environment.NewLine}" +
        "This is what an intercepted connection looks like. It is also what a rebuilt server looks " +
        "like — but you should know which of those happened before going on, because the next thing " +
        "this window does is send the server's root password." + Environment.NewLine +
        Environment.NewLine + "If the server really was rebuilt, clear its remembered identity in Settings and try again.";

    private static string Key(string host, int port) => $"{(host ?? "").Trim().ToLowerInvariant()}:{port}";
}
