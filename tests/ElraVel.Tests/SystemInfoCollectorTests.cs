/*
 * Writes a temporary uninstall entry into the 64-bit machine registry view, runs the
 * installed-software inventory, and checks that the entry comes back as an update with its
 * publisher, its size and a System scope. The key is deleted afterwards whether or not the
 * assertions pass.
 */
using ElraVel.Core;
using Microsoft.Win32;
using Xunit;

namespace ElraVel.Tests;

public class SystemInfoCollectorTests : RegistryFixture
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ElraVelTestEntry";

    [Fact]
    public void UninstallEntriesAreReadAndClassified()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using (var key = machine.CreateSubKey(Uninstall))
        {
            key.SetValue("DisplayName", "Security Update for Contoso (KB1234567)");
            key.SetValue("Publisher", "Contoso");
            // The size is stored as a DWORD in kilobytes, so the expected byte size is 2048 * 1024
            // = 2,097,152.
            key.SetValue("EstimatedSize", 2048);
        }
        try
        {
            var row = new SystemInfoCollector().CollectInstalledSoftware()
                .First(s => s.SoftwareName == "Security Update for Contoso (KB1234567)");
            Assert.Equal("update", row.Category);
            Assert.Equal("Contoso", row.Publisher);
            Assert.Equal(2048L * 1024, row.InstallSize);
            Assert.Equal("System", row.InstallScope);
        }
        finally
        {
            machine.DeleteSubKeyTree(Uninstall, false);
        }
    }
}
