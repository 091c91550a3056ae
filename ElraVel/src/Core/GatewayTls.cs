/*
 * Decides whether the agent should talk to a gateway, based on its TLS certificate and URL scheme.
 * Decide compares the presented thumbprint with the one the admin pinned. Matches and Fingerprint
 * compare and display thumbprints only through GatewayTls.Normalize, so differently written forms
 * of one thumbprint compare equal. TransportAllowed separately refuses plain HTTP when HTTPS is
 * required, except for loopback.
 */
using System;
using System.Text;

namespace ElraVel.Core
{
    /// <summary>
    /// The one decision the agent makes about the server's TLS certificate.
    ///
    /// Pinning is what matters in practice: the token is sent with every request, so a certificate
    /// the system trusts is not enough to stop a different host with a valid cert from being sent it.
    /// </summary>
    public static partial class GatewayTls
    {
        /// <summary>
        /// <paramref name="presentedThumbprint"/> comes from the connection rather than from the client
        /// certificate: this is a server check.
        /// </summary>
        public static GatewayVerdict Decide(string pinnedThumbprint, string presentedThumbprint, bool platformTrusts)
        {
            // A missing presented thumbprint is refused before anything else, even when the
            // platform trusts the chain.
            if (string.IsNullOrWhiteSpace(presentedThumbprint)) return GatewayVerdict.RefuseMissing;

            if (!string.IsNullOrWhiteSpace(pinnedThumbprint))
                return Matches(pinnedThumbprint, presentedThumbprint) ? GatewayVerdict.Accept : GatewayVerdict.RefuseMismatch;

            // No pin yet. A publicly trusted chain proves the server is who the name says it is, which
            // is all it can prove; anything else is genuinely ambiguous and has to be confirmed.
            return platformTrusts ? GatewayVerdict.Accept : GatewayVerdict.ConfirmFirstUse;
        }

        /// <summary>
        /// A token in cleartext leaks the credential, so a plain-HTTP gateway is refused when HTTPS
        /// is required. Loopback stays allowed for local testing.
        /// </summary>
        public static bool TransportAllowed(string gatewayUrl, bool requireHttps)
        {
            // With HTTPS not required, every URL passes.
            if (!requireHttps) return true;
            if (!Uri.TryCreate(gatewayUrl, UriKind.Absolute, out Uri parsed)) return true;
            // The scheme check is exact, so only "https" passes. A loopback host passes with any
            // scheme.
            return parsed.Scheme == Uri.UriSchemeHttps || parsed.IsLoopback;
        }

        /// <summary>Fingerprints are written differently in every place that shows one.</summary>
        public static bool Matches(string a, string b)
        {
            string left = Normalize(a);
            // If the first value normalizes to "", the result is false, so two blank thumbprints
            // never match.
            return left.Length > 0 && left == Normalize(b);
        }

        /// <summary>
        /// How a human reads a fingerprint back: colon-separated pairs, so two of them can be
        /// compared without counting forty hex digits. Pairs are two characters rather than two
        /// bytes, so an odd-length input still splits somewhere sensible.
        /// </summary>
        public static string Fingerprint(string thumbprint)
        {
            string hex = Normalize(thumbprint);
            if (hex.Length == 0) return "";
            var pairs = new StringBuilder(hex.Length + hex.Length / 2);
            // Steps two characters at a time. For example, a normalized "ABCDE" gives "AB:CD:E",
            // with the last pair cut to one character.
            for (int i = 0; i < hex.Length; i += 2)
            {
                if (i > 0) pairs.Append(':');
                pairs.Append(hex, i, Math.Min(2, hex.Length - i));
            }
            return pairs.ToString();
        }
    }
}
