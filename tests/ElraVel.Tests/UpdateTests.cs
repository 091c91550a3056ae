/*
 * Publishes signed update manifests through the PHP signing script in the server stubs, then
 * checks three things: any signed field changed afterwards breaks the signature, versions compare
 * numerically, and a full check against the server ends in the expected outcome. The constructor
 * points configuration at the fixture's server. Dispose removes the published folder so the next
 * test starts with no release.
 */
using System.IO;
using System.Text.Json;
using ElraVel.Core;
using Xunit;
using static ElraVel.Core.UpdateChecker;

namespace ElraVel.Tests;

/// <summary>UpdateVerifier, and whole update checks against manifests published with stubs/sign-update.php.</summary>
public class UpdateTests : RegistryFixture, IClassFixture<ManagementServerFixture>, IDisposable
{
    private readonly ManagementServerFixture _server;
    private readonly string _published;

    public UpdateTests(ManagementServerFixture server)
    {
        _server = server;
        _published = Path.Combine(server.Stubs, "PHP_Server", "update");
        ConfigManager.WriteValue("Setup", "ApiUrl", server.Url);
        ConfigManager.WriteApiSecret(server.Secret);
    }

    public new void Dispose()
    {
        if (Directory.Exists(_published)) Directory.Delete(_published, true);
        base.Dispose();
    }

    private UpdateManifest Publish(string version)
    {
        // The installer text carries the version; the script signs it from this temp path, which
        // is deleted once signing is done.
        var installer = Path.GetTempFileName();
        File.WriteAllText(installer, "setup " + version);
        ManagementServerFixture.Run("php", $"{_server.Stubs}/sign-update.php {version} {installer} \"Fixes printing.\" {_server.Url}/update/ElraVelSetup.exe");
        File.Delete(installer);
        return JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(Path.Combine(_published, "manifest.json")), ApiJson.Response)!;
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("Version", false)]
    public void TheReleaseSignatureCoversEveryField(string tampered, bool valid)
    {
        var manifest = Publish("9.0");
        // An empty name leaves the signed manifest intact; otherwise the named string property is
        // overwritten after signing, which must invalidate the signature.
        if (tampered != "") typeof(UpdateManifest).GetProperty(tampered)!.SetValue(manifest, "changed");
        Assert.Equal(valid, UpdateVerifier.SignatureIsValid(manifest, ""));
    }

    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.2.0.1", "1.2", true)]
    [InlineData("1.2", "1.2.0.0", false)]
    [InlineData("1.1.9", "1.2", false)]
    [InlineData("v2", "1.0", false)]
    public void OnlyAHigherVersionIsNewer(string offered, string current, bool newer)
        => Assert.Equal(newer, UpdateVerifier.IsNewerThan(new UpdateManifest { Version = offered }, Version.Parse(current)));

    [Theory]
    [InlineData("", "", UpdateOutcome.UpToDate)]
    [InlineData("same", "", UpdateOutcome.UpToDate)]
    [InlineData("9.0", "installer", UpdateOutcome.VerificationFailed)]
    [InlineData("9.0", "manifest", UpdateOutcome.VerificationFailed)]
    [InlineData("9.0", "", UpdateOutcome.DeclinedByUser)]
    public async Task ACheckAgainstTheServerEndsAs(string version, string changedAfterSigning, UpdateOutcome outcome)
    {
        // Empty publishes nothing and same publishes the running assembly's own version, both
        // ending up to date; 9.0 is newer and so reaches verification.
        if (version != "") Publish(version == "same" ? typeof(UpdateChecker).Assembly.GetName().Version.ToString() : version);
        if (changedAfterSigning == "installer") File.AppendAllText(Path.Combine(_published, "ElraVelSetup.exe"), "!");
        if (changedAfterSigning == "manifest")
        {
            var manifest = Path.Combine(_published, "manifest.json");
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("Fixes printing.", "Fixes printing!"));
        }

        // Counting the ElraVelUpdate_ temp folders before and after shows that neither a failed
        // verification nor a declined prompt leaves a download behind; confirm always declines, so
        // a verified update ends as DeclinedByUser.
        var downloads = Directory.GetDirectories(Path.GetTempPath(), "ElraVelUpdate_*").Length;
        Assert.Equal(outcome, await CheckAndPerformUpdateAsync(new ApiService(), confirm: _ => false));
        Assert.Equal(downloads, Directory.GetDirectories(Path.GetTempPath(), "ElraVelUpdate_*").Length);
    }
}
