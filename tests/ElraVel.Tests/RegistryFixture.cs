/*
 * Gives every deriving test class an empty settings state at its start and end. It deletes
 * ElraVel's machine, policy and current-user registry keys and its two stored credentials. Helpers
 * let tests set a Group Policy value and read or write the current-user value.
 */
using Microsoft.Win32;
using Xunit;

// Settings live in process-wide stores (the registry and the credential stand-in), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElraVel.Tests;

/// <summary>Starts and ends each test with no ElraVel settings in either registry store.</summary>
public abstract class RegistryFixture : IDisposable
{
    /// <summary>
    /// The same path is used under both LocalMachine and CurrentUser.
    /// </summary>
    protected const string MachineKey = @"Software\Mellavo\ElraVel";
    protected const string PolicyKey = @"Software\Policies\Mellavo\ElraVel";

    /// <summary>
    /// xunit creates a new instance for each test and disposes it afterwards, so Clear runs before
    /// and after every test.
    /// </summary>
    protected RegistryFixture() => Clear();

    public void Dispose() => Clear();

    private static void Clear()
    {
        // The 64-bit view is opened explicitly, so the same keys are deleted whatever the process
        // bitness.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Passing false makes a missing key a no-op instead of an error.
        machine.DeleteSubKeyTree(MachineKey, false);
        machine.DeleteSubKeyTree(PolicyKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(MachineKey, false);
        // Credentials are kept outside the registry, so they are deleted by their target names.
        ElraVel.Core.CredentialVault.Delete(ElraVel.Core.ConfigManager.ApiSecretTarget);
        ElraVel.Core.CredentialVault.Delete(ElraVel.Core.ConfigManager.OperatorTokenTarget);
    }

    protected static void SetPolicy(string name, string value)
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.CreateSubKey(PolicyKey);
        key.SetValue(name, value);
    }

    /// <summary>
    /// Returns null when either the key or the value is absent.
    /// </summary>
    protected static string? UserValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(MachineKey);
        return key?.GetValue(name)?.ToString();
    }

    protected static void SetUserValue(string name, string value)
    {
        // CreateSubKey opens the key if it already exists.
        using var key = Registry.CurrentUser.CreateSubKey(MachineKey);
        key.SetValue(name, value);
    }
}
