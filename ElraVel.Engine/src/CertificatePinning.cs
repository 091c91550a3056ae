using System.Text;

namespace ElraVel.Engine;

/// <summary>
/// The viewer's decision about a host's certificate. Agents present a self-signed certificate, so what
/// makes one trustworthy is the thumbprint the server published for that host; without one, only a
/// direct connection can fall back to the certificate's name, because through the relay the relay
/// itself could be the one answering.
/// </summary>
public static class CertificatePinning
{
    /// <summary>The subject and issuer of the certificate an agent makes for itself.</summary>
    public const string SelfSignedName = "ElraVel-SelfSigned";

    public static CertificateVerdict Decide(string expectedThumbprint, string? actualThumbprint, string? subject,
        string? issuer, bool viaRelay, bool platformTrusts)
    {
        var pin = Normalize(expectedThumbprint);
        if (pin.Length > 0)
            return pin == Normalize(actualThumbprint) ? CertificateVerdict.Accepted : CertificateVerdict.Mismatch;
        if (viaRelay)
            return CertificateVerdict.UnverifiableRelayedHost;
        if (platformTrusts)
            return CertificateVerdict.Accepted;
        return subject != null && subject == issuer && NamesAgent(subject)
            ? CertificateVerdict.TrustedByName : CertificateVerdict.Untrusted;
    }

    public static bool IsAccepted(CertificateVerdict verdict)
        => verdict is CertificateVerdict.Accepted or CertificateVerdict.TrustedByName;

    /// <summary>Why a refused certificate was refused, for the person; "" when it was not refused.</summary>
    public static string Explain(CertificateVerdict verdict, string target) => verdict switch
    {
        CertificateVerdict.Mismatch =>
            $"{target} presented a certificate that does not match the one the server published for it.\n\n" +
            "Someone may be intercepting the connection, so the session was refused.",
        CertificateVerdict.UnverifiableRelayedHost =>
            $"The server has not published a certificate for {target}, so a session through the relay could not " +
            "be told apart from the relay itself, and was refused.\n\n" +
            "It will be published once that agent has sent one inventory update.",
        CertificateVerdict.Untrusted =>
            $"{target} presented a certificate that is neither trusted nor an ElraVel agent's own, so the session was refused.",
        _ => "",
    };

    private static bool NamesAgent(string subject)
    {
        foreach (var part in subject.Split(','))
            if (string.Equals(part.Trim(), "CN=" + SelfSignedName, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    // Hex digits alone, upper case, so "ab:cd" and "ABCD" are one thumbprint.
    private static string Normalize(string? thumbprint)
    {
        var hex = new StringBuilder();
        foreach (var c in thumbprint ?? "")
            if (Uri.IsHexDigit(c)) hex.Append(char.ToUpperInvariant(c));
        return hex.ToString();
    }
}
