namespace ElraVel.Core;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The standing password that lets a viewer connect with nobody at this computer. Only a salted
/// PBKDF2-SHA256 hash of it is kept, as a machine secret, so changing it needs administrator
/// rights. A plain machine value says whether one is set, since only administrators can read
/// the secret.
/// </summary>
public static class UnattendedAccess
{
 /// <summary>No shorter than the rotating password, which only lives until the next session.</summary>
 public const int MinimumLength = SupportIdentity.PasswordLength;

 private const string SecretName = "UnattendedPassword";
 private const string EnabledName = "Host:UnattendedEnabled";
 private const string Scheme = "pbkdf2-sha256";
 private const int Iterations = 100000;

 public static bool IsEnabled => MachineStore.Read(EnabledName) == "1";

 public static bool MeetsPolicy(string password, out string reason)
 {
  reason = (password ?? "").Length < MinimumLength
   ? $"The password needs at least {MinimumLength} characters."
   : "";
  return reason.Length == 0;
 }

 /// <summary>Stores the hash as "pbkdf2-sha256$iterations$salt$hash"; false when the machine
 /// store refused it.</summary>
 public static bool Set(string password)
 {
  byte[] salt = RandomNumberGenerator.GetBytes(16);
  string record = string.Join("$", Scheme, Iterations.ToString(), Convert.ToBase64String(salt),
   Convert.ToBase64String(Derive(password, salt, Iterations, 32)));
  return MachineStore.WriteSecret(SecretName, record) && MachineStore.Write(EnabledName, "1");
 }

 public static bool Clear() => MachineStore.WriteSecret(SecretName, "") && MachineStore.Write(EnabledName, "0");

 /// <summary>
 /// Whether a presented password is the standing one. False when none is set, or when this
 /// process may not read the machine secret.
 /// </summary>
 public static bool Verify(string password)
 {
  string[] parts = MachineStore.ReadSecret(SecretName).Split('$');
  if (parts.Length != 4 || parts[0] != Scheme || !int.TryParse(parts[1], out int iterations))
  {
   return false;
  }

  try
  {
   byte[] expected = Convert.FromBase64String(parts[3]);
   byte[] actual = Derive(password, Convert.FromBase64String(parts[2]), iterations, expected.Length);
   return CryptographicOperations.FixedTimeEquals(actual, expected);
  }
  catch (FormatException)
  {
   return false;
  }
 }

 private static byte[] Derive(string password, byte[] salt, int iterations, int length)
 {
  using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? ""), salt, iterations,
   HashAlgorithmName.SHA256);
  return kdf.GetBytes(length);
 }
}
