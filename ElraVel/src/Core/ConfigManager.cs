/*
 * Reads and writes the app's settings and secrets across two stores. Sections listed in
 * MachineSections go to MachineStore first; everything else goes to per-user registry values named
 * "Section:Key". Reads prefer the machine copy, then the user copy, then the caller's default.
 * Writes try the machine store and fall back to the user key, unless Group Policy controls the
 * value. The API secret and agent key are kept as MachineStore secrets. When the machine write
 * fails, the API secret is staged in CredentialVault, and MigrateUserConfigToMachine moves it up
 * once the machine store is writable. Every server, gateway and dashboard address is derived from
 * "Setup:ApiUrl" through StripToPhpDirectory.
 */
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;

namespace ElraVel.Core
{
    public static class ConfigManager
    {
        /// <summary>
        /// Per-user key under HKEY_CURRENT_USER. Each value in it is named "Section:Key", the same
        /// name MachineStore is given.
        /// </summary>
        private const string RegistryPath = @"Software\Mellavo\ElraVel";
        /// <summary>
        /// Credential Manager target where WriteApiSecret stages the secret when the machine store
        /// refuses it.
        /// </summary>
        public const string ApiSecretTarget = "ElraVel:ApiSecret";

        // Per-machine settings live in the machine store so the elevated service can read what a user process
        // writes.
        private const string MachineSecretName = "ApiSecret";
        private const string MachineAgentKeyName = "AgentKey";
        /// <summary>
        /// Only these sections are routed to the machine store. The comparison ignores case, so
        /// "setup" and "Setup" both count; every other section is per-user only.
        /// </summary>
        private static readonly HashSet<string> MachineSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Setup", "Host", "Security", "Monitoring"
        };

        public static bool IsMachineScope(string section)
        {
            // A null section becomes "", which is not in the set, so it is treated as per-user.
            return MachineSections.Contains(section ?? "");
        }

        public static void WriteValue(string section, string key, string value)
        {
            string name = section + ":" + key;
            // If the machine write succeeds, the per-user copy is removed, so a stale user value
            // cannot reappear after the machine value is deleted. A null value is stored as "".
            if (IsMachineScope(section) && MachineStore.Write(name, value ?? ""))
            {
                DeleteUserValue(name);
                return;
            }

            // A policy-controlled name is left untouched in both stores. No per-user fallback is
            // written, because the policy value would win on read anyway.
            if (IsMachineScope(section) && MachineStore.IsPolicyControlled(name))
            {
                Log.Information("{Name} is set by Group Policy and was not changed.", name);
                return;
            }

            if (IsMachineScope(section))
                Log.Debug("Not elevated: {Name} was stored for this user only, and a machine value would override it.", name);
            // Reached for per-user sections, and for machine sections whose machine write failed.
            // ReadValue checks the machine store first, so a later machine value shadows this one.
            WriteUserValue(name, value ?? "");
        }

        public static string ReadValue(string section, string key, string defaultValue = "")
        {
            // For example, section "Setup" and key "ApiUrl" give the name "Setup:ApiUrl" in both
            // stores.
            string name = section + ":" + key;
            if (IsMachineScope(section))
            {
                string machine = MachineStore.Read(name);
                // Any non-null machine value wins, even an empty string, so an empty machine value
                // hides a non-empty user value.
                if (machine != null) return machine;
            }
            return ReadUserValue(name) ?? defaultValue;
        }

        public static void DeleteValue(string section, string key)
        {
            string name = section + ":" + key;
            // Clears both stores, so no older copy surfaces on the next ReadValue.
            if (IsMachineScope(section)) MachineStore.Delete(name);
            DeleteUserValue(name);
        }

        /// <summary>
        /// One-time move of per-user settings into the machine store, where the elevated
        /// service can see them. Anything already in the machine store wins.
        /// </summary>
        public static int MigrateUserConfigToMachine()
        {
            // Returns 0 without touching anything when the machine store cannot be written. The
            // method is safe to call on every launch.
            if (!MachineStore.IsWritable) return 0;
            int moved = 0;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key == null) return 0;
                    foreach (string name in key.GetValueNames())
                    {
                        // The section is the text before the first ':' of the value name. A name
                        // with no colon is checked whole.
                        if (!IsMachineScope(name.Split(':')[0])) continue;
                        // A legacy API secret is not a plain setting: ReadApiSecret moves it into
                        // the machine secret store.
                        if (name == "Setup:" + MachineSecretName) continue;
                        // Values already in the machine store are kept. The per-user copy is not
                        // deleted, but ReadValue will prefer the machine copy from now on.
                        if (MachineStore.Read(name) != null) continue;
                        string value = key.GetValue(name)?.ToString() ?? "";
                        if (MachineStore.Write(name, value)) moved++;
                    }
                }
            }
            catch (Exception ex) { Log.Warning(ex, "Could not migrate the per-user configuration."); }

            // Runs even if the registry pass above threw. The staged secret is moved only when the
            // machine secret is empty and the write succeeds, and it counts as one more moved
            // item.
            string staged = CredentialVault.Get(ApiSecretTarget);
            if (staged.Length > 0 && MachineStore.ReadSecret(MachineSecretName).Length == 0
                && MachineStore.WriteSecret(MachineSecretName, staged)) moved++;
            if (moved > 0) Log.Information("Migrated {Count} setting(s) to the machine store.", moved);
            return moved;
        }

        private static void WriteUserValue(string name, string value)
        {
            try
            {
                // CreateSubKey creates the key if it does not exist yet. Failures are logged and
                // swallowed, so callers never see an exception.
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key?.SetValue(name, value);
                }
            }
            catch (Exception ex) { Log.Error(ex, "Failed to write Registry value {Name}", name); }
        }

        private static string ReadUserValue(string name)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    // Returns null when the key or the value is missing, or when reading fails.
                    // ReadValue then falls through to its default.
                    return key?.GetValue(name)?.ToString();
                }
            }
            catch (Exception ex) { Log.Debug(ex, "Failed to read Registry value {Name}", name); return null; }
        }

        private static void DeleteUserValue(string name)
        {
            try
            {
                // Opened writable. A missing key or value is a silent no-op.
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath, true))
                {
                    key?.DeleteValue(name, throwOnMissingValue: false);
                }
            }
            catch (Exception ex) { Log.Debug(ex, "Failed to delete Registry value {Name}", name); }
        }

        /// <summary>
        /// Machine-wide by design: the elevated service is the worker. A machine store the process
        /// cannot write stages the secret for this user instead, to be moved to the machine store
        /// on the next elevated launch.
        /// </summary>
        public static void WriteApiSecret(string secret)
        {
            // A null secret is written as "". On failure, the same value goes to Credential
            // Manager for this user only.
            if (!MachineStore.WriteSecret(MachineSecretName, secret ?? ""))
            {
                CredentialVault.Save(ApiSecretTarget, secret ?? "");
                Log.Information("API secret stored for this user; run elevated to store it for the machine, which is what the service reads.");
            }
            else
            {
                Log.Information("API secret stored for this machine.");
            }
            // Runs on both paths. It removes any "Setup:ApiSecret" registry value from both
            // stores, so the secret no longer sits in the plain settings store.
            DeleteValue("Setup", MachineSecretName);
        }

        public static string ReadApiSecret()
        {
            // Lookup order: machine secret, then the staged Credential Manager copy, then a
            // registry value left by an older layout. The first non-empty one wins.
            string machine = MachineStore.ReadSecret(MachineSecretName);
            if (!string.IsNullOrEmpty(machine)) return machine;

            string staged = CredentialVault.Get(ApiSecretTarget);
            if (!string.IsNullOrEmpty(staged)) return staged;

            string stored = ReadValue("Setup", MachineSecretName, "");
            if (string.IsNullOrEmpty(stored)) return "";

            // A registry value prefixed "ENC:" is decrypted with per-user DPAPI. Any other value
            // is taken as is. A failed decryption gives "", so no migration happens and the
            // registry value stays.
            if (stored.StartsWith("ENC:", StringComparison.Ordinal))
                stored = DataProtection.DecryptString(stored.Substring(4));
            if (!string.IsNullOrEmpty(stored))
            {
                Log.Information("Migrating the API secret out of the registry.");
                // WriteApiSecret stores the value as a secret and deletes the registry copy. Later
                // calls are then answered by the first or second lookup.
                WriteApiSecret(stored);
            }
            return stored;
        }

        public static string ReadAgentKey()
        {
            // Machine store only, with no per-user fallback.
            return MachineStore.ReadSecret(MachineAgentKeyName);
        }

        public static bool WriteAgentKey(string key)
        {
            // Returns false when the machine store did not take the key. A null key is written as
            // "".
            return MachineStore.WriteSecret(MachineAgentKeyName, key ?? "");
        }

        /// <summary>
        /// The operator token, held in Credential Manager, where the user process can read and write it.
        /// </summary>
        public const string OperatorTokenTarget = "ElraVel:OperatorToken";

        public static string ReadOperatorToken()
        {
            return CredentialVault.Get(OperatorTokenTarget);
        }

        public static void WriteOperatorToken(string token)
        {
            // A null, empty or whitespace token deletes the credential instead of storing a blank
            // one.
            if (string.IsNullOrWhiteSpace(token))
            {
                CredentialVault.Delete(OperatorTokenTarget);
                return;
            }
            CredentialVault.Save(OperatorTokenTarget, token.Trim());
        }

        /// <summary>
        /// Splits a token into its two halves. Refuses anything that is not <c>16 characters : 64 characters</c>,
        /// so a malformed token is rejected here instead of at the gateway.
        /// </summary>
        public static bool TrySplitOperatorToken(string token, out string id, out string secret)
        {
            // The out values are filled before the length check, so they may be non-empty even
            // when the method returns false. Callers must go by the return value.
            id = "";
            secret = "";
            if (string.IsNullOrWhiteSpace(token)) return false;
            // Exactly one ':' is allowed. For example, "ABCDEF0123456789:<64 chars>" gives the id
            // "abcdef0123456789", lowercased and trimmed, plus a 64-character secret. Any other
            // length on either side returns false.
            var parts = token.Trim().Split(':');
            if (parts.Length != 2) return false;
            id = parts[0].Trim().ToLowerInvariant();
            secret = parts[1].Trim();
            return id.Length == 16 && secret.Length == 64;
        }

        /// <summary>
        /// The name this machine registers under; defaults to the machine name.
        /// </summary>
        public static string ThisHostName()
        {
            // "Host" is a machine section, so a machine-wide name overrides a per-user one. With
            // neither set, the machine name is returned.
            return ReadValue("Host", "Name", Environment.MachineName);
        }

        /// <summary>
        /// Defaults to "auto" when neither store has a value.
        /// </summary>
        public static string Language => ReadValue("Setup", "Language", "auto");
        /// <summary>
        /// Whether the app has been through setup at all, judged by whether an API URL is set.
        /// </summary>
        public static bool IsConfigured()
        {
            // A value made only of spaces counts as not configured.
            return !string.IsNullOrWhiteSpace(ReadValue("Setup", "ApiUrl", ""));
        }

        /// <summary>
        /// The site's base URL, derived from the configured API URL.
        /// </summary>
        public static string ResolveServerBaseUrl()
        {
            string raw = ReadValue("Setup", "ApiUrl", "").Trim();
            // The value is trimmed before stripping, so surrounding spaces never reach the URL
            // builders.
            return StripToPhpDirectory(raw);
        }

        /// <summary>
        /// The TLS certificate the admin pinned for this gateway, as a thumbprint.
        /// </summary>
        public static string ApiCertThumbprint =>
            ReadValue("Setup", "ApiCertThumbprint", "").Trim();

        public static void SetApiCertThumbprint(string thumbprint)
        {
            // Stored in its normalized form, so later comparisons through GatewayTls.Matches see
            // the same text. The value goes through WriteValue, so it may be stored for this user
            // only when the machine store is not writable.
            WriteValue("Setup", "ApiCertThumbprint", GatewayTls.Normalize(thumbprint));
        }

        /// <summary>
        /// The agent gateway URL, built from the server base URL.
        /// </summary>
        public static string ResolveAgentGatewayUrl()
        {
            // The base never ends in '/', because StripToPhpDirectory trims it. A base of "…/site"
            // gives "…/site/api/agent_gateway.php".
            string baseUrl = ResolveServerBaseUrl();
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                return baseUrl + "/api/agent_gateway.php";
            }
            // Empty when no API URL is configured. Callers have to treat "" as "not set up".
            return "";
        }

        public static string ResolveDashboardUrl()
        {
            string baseUrl = ResolveServerBaseUrl();
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                // Built the same way as the gateway URL, for example "…/site/admin.php".
                return baseUrl + "/admin.php";
            }
            return "";
        }

        public static string StripToPhpDirectory(string raw)
        {
            // Null, empty or whitespace input gives "". Otherwise the result has no query string
            // and no trailing slash.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Drop any query string first: a trailing ".php" inside it would otherwise be mistaken
            // for the endpoint filename.
            string clean = raw.Split('?')[0].TrimEnd('/');

            // Examples: "x/site/api/gw.php" returns "x/site"; "x/site/gw.php" returns "x/site";
            // "x/site/" returns "x/site" unchanged apart from the slash; "x/site?a=b.php" returns
            // "x/site".
            int lastSlash = clean.LastIndexOf('/');
            string filename = lastSlash >= 0 ? clean.Substring(lastSlash + 1) : clean;

            if (filename.EndsWith(".php", StringComparison.OrdinalIgnoreCase) && lastSlash > 0)
            {
                string dir = clean.Substring(0, lastSlash);
                int prevSlash = dir.LastIndexOf('/');
                // Needs a slash before the directory name, so a bare "api/gw.php" keeps "api" as
                // the base.
                if (prevSlash > 0)
                {
                    string parent = dir.Substring(prevSlash + 1);
                    // Only /api/ is auto-stripped. A site installed in a directory called something
                    // else has to use a base URL.
                    if (parent.Equals("api", StringComparison.OrdinalIgnoreCase))
                    {
                        return dir.Substring(0, prevSlash);
                    }
                }
                return dir;
            }
            return clean;
        }

        public static ElraVel.Engine.RelaySettings ResolveRelaySettings()
        {
            ElraVel.Engine.RelaySettings settings;
            // Parsing uses the API secret as well as host and port. ReadApiSecret may move an
            // older registry copy into secret storage as a side effect.
            if (!ElraVel.Engine.RelaySettings.TryParse(
                    ReadValue("Setup", "RelayHost", ""),
                    ReadValue("Setup", "RelayPort", ""),
                    ReadApiSecret(),
                    out settings,
                    out _))
                return ElraVel.Engine.RelaySettings.None;
            return settings;
        }

        public static void WriteRelaySettings(string host, int port)
        {
            WriteValue("Setup", "RelayHost", host ?? "");
            // A port of zero or less is stored as "", which clears the relay port. A null host is
            // stored as "".
            WriteValue("Setup", "RelayPort", port > 0 ? port.ToString() : "");
        }
    }
}
