using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Security;

namespace ElraVel.Core;

/// <summary>
/// Decides whether an <see cref="UpdateManifest"/> may be acted on: signed by the release key,
/// newer than the running build, and naming the installer's exact SHA-256.
///
/// The signature is ECDSA P-256 with SHA-256 (DER, base64) over the UTF-8 text
/// "elravel-update-v1", Version, Url, Sha256, Notes -- joined by "\n", fields exactly as in the manifest.
///
/// PHP port (stubs/sign-update.php): openssl_sign(implode("\n", [
///     'elravel-update-v1', $version, $url, $sha256, $notes
/// ]), $signature, $privateKey, OPENSSL_ALGO_SHA256);
/// </summary>
public static class UpdateVerifier
{
    /// <summary>The release key's public half (SubjectPublicKeyInfo DER, base64).</summary>
    public const string ReleasePublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJXM8xo+T0JrLgWlMx4KSk6mGDo6Cj8kxE0qelzOeG9blN7YWqrUSoj2dGtx8ovPVaQu/BxX84j8FqqoPPuxjsw==";

    public static bool IsSigningConfigured => ReleasePublicKeyBase64.Length > 0;

    /// <param name="expectedUrl">The only installer address accepted; empty accepts the one the signature covers.</param>
    public static bool SignatureIsValid(UpdateManifest manifest, string expectedUrl)
    {
        if (expectedUrl.Length > 0 && manifest.Url != expectedUrl) return false;

        var text = Encoding.UTF8.GetBytes(string.Join("\n", "elravel-update-v1", manifest.Version, manifest.Url, manifest.Sha256, manifest.Notes));
        var verifier = SignerUtilities.GetSigner("SHA256withECDSA");
        verifier.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(ReleasePublicKeyBase64)));
        verifier.BlockUpdate(text, 0, text.Length);
        try { return verifier.VerifySignature(Convert.FromBase64String(manifest.Signature)); }
        catch (FormatException) { return false; }
    }

    /// <summary>Missing version parts count as 0, so "1.2" equals 1.2.0.0; an unreadable version is never newer.</summary>
    public static bool IsNewerThan(UpdateManifest manifest, Version current)
        => Version.TryParse(manifest.Version, out var offered) && Full(offered) > Full(current);

    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>SHA-256 of the file, as lower-case hex.</summary>
    public static string ComputeSha256(string path)
    {
        using var sha = SHA256.Create();
        using var file = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(file)).ToLowerInvariant();
    }

    public static bool HashMatches(string expected, string actual)
        => string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
}
