/*
 * Wraps Windows DPAPI to turn strings into Base64 ciphertext and back, using UTF-8 for the text.
 * EncryptString and DecryptString use the current-user scope, so only the same Windows account can
 * decrypt. The machine-string pair uses the local-machine scope through one Transform helper,
 * which returns "" on any failure. ConfigManager uses DecryptString to read "ENC:"-prefixed API
 * secrets from the older registry layout.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Serilog;

namespace ElraVel.Core
{
    public static class DataProtection
    {
        private static readonly DataProtectionScope Scope = DataProtectionScope.CurrentUser;

        public static string EncryptString(string plainText)
        {
            // Null or empty input gives "" without calling DPAPI.
            if (string.IsNullOrEmpty(plainText)) return string.Empty;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                byte[] encrypted = ProtectedData.Protect(data, null, Scope);
                return Convert.ToBase64String(encrypted);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Encryption failed.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Machine-scope DPAPI, for a secret that has to be readable by other accounts on this machine.
        /// Keep this apart from <see cref="EncryptString"/>: never widen the per-user scope
        /// to make a secret work.
        /// </summary>
        public static string EncryptMachineString(string plainText)
        {
            return Transform(plainText, DataProtectionScope.LocalMachine, protect: true);
        }

        public static string DecryptMachineString(string encryptedText)
        {
            return Transform(encryptedText, DataProtectionScope.LocalMachine, protect: false);
        }

        private static string Transform(string input, DataProtectionScope scope, bool protect)
        {
            // Null or empty input gives "" in both directions. Any failure also gives "", so
            // callers cannot tell an empty secret from a failed one.
            if (string.IsNullOrEmpty(input)) return string.Empty;
            try
            {
                if (protect)
                {
                    byte[] data = Encoding.UTF8.GetBytes(input);
                    return Convert.ToBase64String(ProtectedData.Protect(data, null, scope));
                }
                // Expects the Base64 text produced by the protect branch. Input that is not Base64
                // throws inside the try and returns "".
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(input), null, scope));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Machine-scope {Direction} failed.", protect ? "encryption" : "decryption");
                return string.Empty;
            }
        }

        public static string DecryptString(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText)) return string.Empty;
            try
            {
                // Expects Base64 from EncryptString. Text that is not Base64 reaches the general
                // catch below and returns "".
                byte[] data = Convert.FromBase64String(encryptedText);
                byte[] decrypted = ProtectedData.Unprotect(data, null, Scope);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch (CryptographicException cryptoEx)
            {
                // A different user, a different machine or corrupt bytes all end up here, logged
                // as a warning, and return "".
                Log.Warning("Decryption failed (CryptographicException). The key might be from a different user/machine or the data is corrupted. Error: {Message}", cryptoEx.Message);
                return string.Empty;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error during decryption.");
                return string.Empty;
            }
        }
    }
}
