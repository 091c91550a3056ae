using Microsoft.Win32;
using System;

namespace ElraVel.Core;

/// <summary>
/// Reads and writes the ONE configuration every Agent and Companion on this machine shares.
///
/// Two places, with one meaning:  HKLM\Software\Policies\Mellavo\ElraVel is what IT sets
/// by Group Policy, and it always wins.  HKLM\Software\Mellavo\ElraVel is what the console
/// writes when nobody set policy.
/// </summary>
public static class MachineStore {
    const string KeyPath       = @"Software\Mellavo\ElraVel";
    const string PolicyKeyPath = @"Software\Policies\Mellavo\ElraVel";
    const string SecretsKeyPath = @"Software\Mellavo\ElraVel\Secrets";

    static RegistryKey BaseKey =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    /// <summary>
    /// Whether this machine can be configured at all. Standard users can read HKLM but cannot
    /// write it, so the common case without elevation is that writing simply fails.
    /// </summary>
    public static bool IsWritable {
        get {
            try { using var root = BaseKey; using var key = root.CreateSubKey(KeyPath, true); return key != null; }
            catch (System.Security.SecurityException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (Exception ex) { Serilog.Log.Debug(ex, "Could not determine whether machine configuration is writable."); return false; }
        }
    }

    /// <summary>Policy wins. Returns null when nothing is set at either level.</summary>
    public static string? Read(string name) {
        var policy = ReadFrom(PolicyKeyPath, name);
        if (policy != null) return policy;
        return ReadFrom(KeyPath, name);
    }

    /// <summary>True when this particular value is being imposed by Group Policy.</summary>
    public static bool IsPolicyControlled(string name) => ReadFrom(PolicyKeyPath, name) != null;

    static string? ReadFrom(string path, string name) {
        try {
            using var root = BaseKey;
            using var key  = root.OpenSubKey(path);
            return key?.GetValue(name)?.ToString();
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "Could not read {Path} value {Name}.", path, name); return null; }
    }

    /// <summary>
    /// Returns false when the value belongs to policy and may not be changed locally, and
    /// false when HKLM is simply not writable from this process (standard user), so the
    /// caller can say "save failed" rather than believing a write that never happened.
    /// </summary>
    public static bool Write(string name, string? value) {
        if (IsPolicyControlled(name)) {
            Serilog.Log.Information("{Name} is set by Group Policy on this machine and was not changed.", name);
            return false;
        }
        try {
            using var root = BaseKey;
            using var key  = root.CreateSubKey(KeyPath, writable: true);
            if (key is null) return false;
            key.SetValue(name, value ?? "");
            return true;
        }
        catch (System.Security.SecurityException) { return false; }
        catch (UnauthorizedAccessException)        { return false; }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Could not write machine configuration value {Name}.", name); return false; }
    }

    public static void Delete(string name) {
        try {
            using var root = BaseKey;
            using var key  = root.OpenSubKey(KeyPath, writable: true);
            key?.DeleteValue(name, throwOnMissingValue: false);
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "Could not delete machine configuration value {Name}.", name); }
    }

    /// <summary>Every value at the machine level, for migration and diagnostics.</summary>
    public static string[] ValueNames() {
        try {
            using var root = BaseKey;
            using var key  = root.OpenSubKey(KeyPath);
            return key?.GetValueNames() ?? Array.Empty<string>();
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "Could not enumerate machine configuration."); return Array.Empty<string>(); }
    }

    // ---- secrets -----------------------------------------------------------

    /// <summary>Decrypts a machine-level secret. Empty when absent or not ours to read.</summary>
    public static string ReadSecret(string name) {
        try {
            using var root = BaseKey;
            using var key  = root.OpenSubKey(SecretsKeyPath);
            var raw = key?.GetValue(name)?.ToString();
            return string.IsNullOrEmpty(raw) ? "" : DataProtection.DecryptMachineString(raw);
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "Could not read the machine secret {Name}.", name); return ""; }
    }

    public static bool WriteSecret(string name, string secret) {
        try {
            using var root = BaseKey;
            using var key  = root.CreateSubKey(SecretsKeyPath, writable: true);
            if (key is null) return false;
            RestrictToAdministrators(key);
            key.SetValue(name, DataProtection.EncryptMachineString(secret ?? ""));
            return true;
        }
        catch (System.Security.SecurityException)  { return false; }
        catch (UnauthorizedAccessException)        { return false; }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Could not write the machine secret {Name}.", name); return false; }
    }

    /// <summary>
    /// Replaces the inherited access rules with an explicit pair: the machine itself and its
    /// administrators, so the standard users group inherits nothing.
    /// </summary>
    static void RestrictToAdministrators(RegistryKey key) {
        try {
            var acl = new System.Security.AccessControl.RegistrySecurity();
            acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var who in new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid,
                                        System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid }) {
                acl.AddAccessRule(new System.Security.AccessControl.RegistryAccessRule(
                    new System.Security.Principal.SecurityIdentifier(who, null),
                    System.Security.AccessControl.RegistryRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            }
            key.SetAccessControl(acl);
        }
        // Refused rights reach WriteSecret, which then stores nothing and reports the failure.
        catch (Exception ex) when (ex is not UnauthorizedAccessException and not System.Security.SecurityException) {
            Serilog.Log.Error(ex, "Could not restrict permissions on the machine secret store. " +
                              "Treat the stored secret as readable by every account on this machine.");
        }
    }
}
