using System.IO;
using System.Text;
using System.Text.Json;
using ElraVel.Core;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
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
        var installer = Path.GetTempFileName();
        File.WriteAllText(installer, "setup " + version);
        ManagementServerFixture.Run("php", $"{_server.Stubs}/sign-update.php {version} {installer} \"Fixes printing.\" {_server.Url}/update/ElraVelSetup.exe");
        File.Delete(installer);
        return JsonSerializer.Deserialize<UpdateManifest>(File.ReadAllText(Path.Combine(_published, "manifest.json")), ApiJson.Response)!;
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("Version", false)]
    [InlineData("Url", false)]
    [InlineData("Sha256", false)]
    [InlineData("Notes", false)]
    public void TheReleaseSignatureCoversEveryField(string tampered, bool valid)
    {
        var manifest = Publish("9.0");
        if (tampered != "") typeof(UpdateManifest).GetProperty(tampered)!.SetValue(manifest, "changed");
        Assert.Equal(valid, UpdateVerifier.SignatureIsValid(manifest, ""));
    }

    [Fact]
    public void ASignatureByAnotherKeyIsRefused()
    {
        var manifest = Publish("9.0");
        var keys = GeneratorUtilities.GetKeyPairGenerator("EC");
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 256));
        var signer = SignerUtilities.GetSigner("SHA256withECDSA");
        signer.Init(true, keys.GenerateKeyPair().Private);
        var text = Encoding.UTF8.GetBytes(string.Join("\n", "elravel-update-v1", manifest.Version, manifest.Url, manifest.Sha256, manifest.Notes));
        signer.BlockUpdate(text, 0, text.Length);
        manifest.Signature = Convert.ToBase64String(signer.GenerateSignature());

        Assert.False(UpdateVerifier.SignatureIsValid(manifest, ""));
    }

    [Theory]
    [InlineData("1.10", "1.9", true)]
    [InlineData("1.2.0.1", "1.2", true)]
    [InlineData("1.2", "1.2.0.0", false)]
    [InlineData("1.1.9", "1.2", false)]
    [InlineData("v2", "1.0", false)]
    public void OnlyAHigherVersionIsNewer(string offered, string current, bool newer)
        => Assert.Equal(newer, UpdateVerifier.IsNewerThan(new UpdateManifest { Version = offered }, Version.Parse(current)));

    [Fact]
    public void TheInstallerHashMustMatch()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "abc");
        var actual = UpdateVerifier.ComputeSha256(file);
        File.Delete(file);

        Assert.True(UpdateVerifier.HashMatches("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", actual));
        Assert.False(UpdateVerifier.HashMatches("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ae", actual));
    }

    [Theory]
    [InlineData("", "", UpdateOutcome.UpToDate)]
    [InlineData("same", "", UpdateOutcome.UpToDate)]
    [InlineData("9.0", "installer", UpdateOutcome.VerificationFailed)]
    [InlineData("9.0", "manifest", UpdateOutcome.VerificationFailed)]
    [InlineData("9.0", "", UpdateOutcome.DeclinedByUser)]
    public async Task ACheckAgainstTheServerEndsAs(string version, string changedAfterSigning, UpdateOutcome outcome)
    {
        if (version != "") Publish(version == "same" ? typeof(UpdateChecker).Assembly.GetName().Version.ToString() : version);
        if (changedAfterSigning == "installer") File.AppendAllText(Path.Combine(_published, "ElraVelSetup.exe"), "!");
        if (changedAfterSigning == "manifest")
        {
            var manifest = Path.Combine(_published, "manifest.json");
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("Fixes printing.", "Fixes printing!"));
        }

        Assert.Equal(outcome, await CheckAndPerformUpdateAsync(new ApiService(), confirm: _ => false));
    }
}
