namespace ElraVel.Core;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The identity of this host: a permanent 9-digit numeric SupportID generated
/// once, and a rotating 8-character password.
/// </summary>
public static class SupportIdentity
{
 private const string Alphabet = "ACDEFGHJKMNPQRTUVWXY234679";   // 26 characters without look-alikes.
 public const int PasswordLength = 8;

 private static readonly object Gate = new();
 private static string? _password;
 private static string? _passwordNonce;

 /// <summary>The 9-digit number, generated the first time it is read.</summary>
 public static string Id
 {
  get
  {
   lock (Gate)
   {
    string raw = ConfigManager.ReadValue("Host", "SupportID", "");
    if (raw.Length == 9 && long.TryParse(raw, out _))
    {
     return raw;
    }

    raw = RandomNumberGenerator.GetInt32(100000000, 1000000000).ToString();
    ConfigManager.WriteValue("Host", "SupportID", raw);
    return raw;
   }
  }
 }

 /// <summary>The current rotating password, drawn on demand.</summary>
 public static string Password
 {
  get
  {
   lock (Gate)
   {
    if (_password is null)
    {
     Draw();
    }

    return _password!;
   }
  }
 }

 /// <summary>Nonce drawn together with <see cref="Password"/>.</summary>
 public static string PasswordNonce
 {
  get
  {
   lock (Gate)
   {
    if (_password is null)
    {
     Draw();
    }

    return _passwordNonce!;
   }
  }
 }

 /// <summary>Fires after <see cref="RotatePassword"/> with the new password.</summary>
 public static event Action<string>? PasswordChanged;

 /// <summary>Regenerate the password - a rotated password stops matching a
 /// captured value, which a fixed one never does.</summary>
 public static string RotatePassword()
 {
  string fresh;
  lock (Gate)
  {
   Draw();
   fresh = _password!;
  }

  PasswordChanged?.Invoke(fresh);
  return fresh;
 }

 /// <summary>"123 456 789"-style grouping for display; the wire form has no spaces.</summary>
 public static string FormatId(string id) =>
  string.IsNullOrEmpty(id) || id.Length != 9 ? id : $"{id[..3]} {id[3..6]} {id[6..]}";

 private static void Draw()
 {
  _password = RandomNumberGenerator.GetString(Alphabet, PasswordLength);
  _passwordNonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
 }
}
