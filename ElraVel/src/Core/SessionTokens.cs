namespace ElraVel.Core;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Random per-session tokens and their hashes.
/// </summary>
public static class SessionTokens
{
 /// <summary>A token is 32 random bytes, as lower-case hex.</summary>
 public static string NewToken() =>
  Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

 /// <summary>SHA-256 of the token, as lower-case hex.</summary>
 public static string Hash(string token)
 {
  using SHA256 sha256 = SHA256.Create();
  return Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(token ?? "")))
   .ToLowerInvariant();
 }
}
