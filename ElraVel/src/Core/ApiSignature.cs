using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ElraVel.Core
{
    /// <summary>
    /// HMAC-SHA256 request signing for agent and dashboard calls to the gateway.
    ///
    /// The string signed is: VERSION, METHOD, UNIX_TIMESTAMP, NONCE,
    /// CANONICAL_QUERY, HEX(SHA256(BODY)) -- one per line; the signature is
    /// lower-case hex of HMAC(secret).
    ///
    /// Canonical query: parameters from the query string sorted by name then
    /// value, each RFC 3986 percent-encoded, joined "k=v" with "&".
    ///
    /// PHP port: $hmac = hash_hmac('sha256', implode("\n", [
    ///     'v2', $method, $timestamp, $nonce, $canonicalQuery,
    ///     hash('sha256', $body)
    /// ]), $secret);
    /// </summary>
    public static class ApiSignature
    {
        /// <summary>Reject requests whose timestamp is more than this many seconds away from now.</summary>
        public const int MaxClockSkewSeconds = 300;

        /// <summary>
        /// Version marker, signed as the first component.
        /// Bumping the protocol means changing this, which makes every older
        /// client fail to authenticate with a clear error instead of a skew.
        /// </summary>
        public const string Version = "v2";

        /// <param name="method">HTTP method.</param>
        /// <param name="timestamp">Unix seconds, as sent in X-Api-Timestamp.</param>
        /// <param name="nonce">Random hex string, as sent in X-Api-Nonce.</param>
        /// <param name="canonicalQuery">Output of <see cref="CanonicalQuery"/>.</param>
        /// <param name="bodySha256Hex">Lower-case hex SHA-256 of the request body (see <see cref="HashBody"/>).</param>
        /// <param name="secret">Signing key; null is treated as empty.</param>
        public static string Compute(string method, string timestamp, string nonce, string canonicalQuery, string bodySha256Hex, string secret)
        {
            var canonical = string.Join("\n", new[]
            {
                Version,
                (method ?? "").ToUpperInvariant(),
                timestamp ?? "",
                nonce ?? "",
                canonicalQuery ?? "",
                (bodySha256Hex ?? "").ToLowerInvariant()
            });

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? ""));
            var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            // Lower-case to match what the browser dashboard produces.
            return Convert.ToHexString(mac).ToLowerInvariant();
        }

        /// <summary>
        /// Canonical form of a query string: parameters sorted by name, then
        /// value, each RFC 3986 percent-encoded and joined with "&". The "?"
        /// itself is not included.
        /// </summary>
        public static string CanonicalQuery(IEnumerable<KeyValuePair<string, string>>? parameters)
        {
            if (parameters == null) return "";
            var list = new List<KeyValuePair<string, string>>(parameters);
            list.Sort((a, b) =>
            {
                var byKey = string.CompareOrdinal(a.Key, b.Key);
                return byKey != 0 ? byKey : string.CompareOrdinal(a.Value, b.Value);
            });

            var sb = new StringBuilder();
            foreach (var p in list)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(p.Key ?? "")).Append('=').Append(Uri.EscapeDataString(p.Value ?? ""));
            }
            return sb.ToString();
        }

        /// <summary>Lower-case hex SHA-256 of a request body, as the dashboard computes it.</summary>
        public static string HashBody(byte[]? body)
        {
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(body ?? Array.Empty<byte>())).ToLowerInvariant();
        }

        /// <summary>Random, single-use 32-character lower-case hex string.</summary>
        public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        /// <summary>Current Unix timestamp in seconds.</summary>
        public static string CurrentTimestamp() => DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
    }
}
