/*
 * Covers how ConfigManager layers user values, machine values, policy and the credential vault,
 * using the fixture's helpers to plant values directly. Policy outranks any write, and a machine
 * write removes the user copy. The Viewer section stays per user, and migration and the API secret
 * are each checked for where values end up. Operator tokens, URLs derived from the API URL and the
 * parsing of security flags are covered too.
 */
using ElraVel.Core;
using Xunit;

namespace ElraVel.Tests;

public class ConfigManagerTests : RegistryFixture
{
    [Fact]
    public void MachineWriteWinsAndRemovesTheUserCopy()
    {
        SetUserValue("Setup:ApiUrl", "https://old.example/site");
        ConfigManager.WriteValue("Setup", "ApiUrl", "https://new.example/site");

        Assert.Null(UserValue("Setup:ApiUrl"));
        Assert.Equal("https://new.example/site", ConfigManager.ReadValue("Setup", "ApiUrl"));
        Assert.True(ConfigManager.IsConfigured());
    }

    [Fact]
    public void PolicyWinsAndIsNotOverwritten()
    {
        SetPolicy("Security:RequireConsent", "yes");
        // Policy is set to "yes", so this write changes neither the value read back nor the user
        // store.
        ConfigManager.WriteValue("Security", "RequireConsent", "no");

        Assert.Equal("yes", ConfigManager.ReadValue("Security", "RequireConsent"));
        Assert.Null(UserValue("Security:RequireConsent"));
        Assert.True(SecurityPolicy.RequireConsent);
    }

    [Fact]
    public void UserSectionsStayPerUser()
    {
        ConfigManager.WriteValue("Viewer", "Quality", "70");
        Assert.Equal("70", UserValue("Viewer:Quality"));
        // Viewer values go only to the user store.
        Assert.Null(MachineStore.Read("Viewer:Quality"));
        // A key that is missing returns the caller's fallback.
        Assert.Equal("fallback", ConfigManager.ReadValue("Viewer", "Missing", "fallback"));
    }

    [Fact]
    public void MigrationMovesUserSettingsAndTheStagedSecretUp()
    {
        SetUserValue("Setup:ApiUrl", "https://user.example/site");
        SetUserValue("Host:Name", "ALREADY-USER");
        MachineStore.Write("Host:Name", "MACHINE");
        SetUserValue("Viewer:Quality", "50");
        SetUserValue("Setup:ApiSecret", "ENC:legacy");
        CredentialVault.Save(ConfigManager.ApiSecretTarget, "staged-secret");

        // Only the API URL and the staged secret reach machine storage, which fits the count of 2.
        // Host:Name keeps the machine's existing value, the Viewer value stays per user and the
        // old encrypted user secret is not copied up.
        Assert.Equal(2, ConfigManager.MigrateUserConfigToMachine());
        Assert.Equal("https://user.example/site", MachineStore.Read("Setup:ApiUrl"));
        Assert.Equal("MACHINE", ConfigManager.ThisHostName());
        Assert.Null(MachineStore.Read("Viewer:Quality"));
        Assert.Null(MachineStore.Read("Setup:ApiSecret"));
        Assert.Equal("staged-secret", MachineStore.ReadSecret("ApiSecret"));
    }

    [Fact]
    public void ApiSecretIsAMachineSecretAndAnOldRegistryCopyIsMovedOut()
    {
        // A secret written as a plain value is readable as the API secret, but no longer as a
        // registry value; it now sits in the machine secret store.
        ConfigManager.WriteValue("Setup", "ApiSecret", "legacy");
        Assert.Equal("legacy", ConfigManager.ReadApiSecret());
        Assert.Null(ConfigManager.ReadValue("Setup", "ApiSecret", null!));
        Assert.Equal("legacy", MachineStore.ReadSecret("ApiSecret"));

        ConfigManager.WriteApiSecret("fresh");
        Assert.Equal("fresh", ConfigManager.ReadApiSecret());
        // Writing the secret directly leaves the staged vault entry empty.
        Assert.Equal("", CredentialVault.Get(ConfigManager.ApiSecretTarget));
    }

    [Fact]
    public void ApiSecretIsReadFromTheStagedCopyWhenTheMachineHasNone()
    {
        CredentialVault.Save(ConfigManager.ApiSecretTarget, "staged");
        Assert.Equal("staged", ConfigManager.ReadApiSecret());
    }

    [Fact]
    public void OperatorTokenIsSplitCheckedAndStored()
    {
        // A 16-character id and a 64-character secret; spaces around the token are trimmed and the
        // id comes back lower-case. A third part, a 17-character id, a 65-character secret and a
        // blank token are all rejected.
        var id = "ABCDEF0123456789";
        var secret = new string('a', 64);
        Assert.True(ConfigManager.TrySplitOperatorToken($" {id}:{secret} ", out var gotId, out var gotSecret));
        Assert.Equal(id.ToLowerInvariant(), gotId);
        Assert.Equal(secret, gotSecret);
        Assert.False(ConfigManager.TrySplitOperatorToken($"{id}:{secret}:x", out _, out _));
        Assert.False(ConfigManager.TrySplitOperatorToken($"{id}0:{secret}", out _, out _));
        Assert.False(ConfigManager.TrySplitOperatorToken($"{id}:{secret}0", out _, out _));
        Assert.False(ConfigManager.TrySplitOperatorToken("  ", out _, out _));

        ConfigManager.WriteOperatorToken($" {id}:{secret} ");
        Assert.Equal($"{id}:{secret}", ConfigManager.ReadOperatorToken());
        // A blank token clears the stored value to "".
        ConfigManager.WriteOperatorToken(" ");
        Assert.Equal("", ConfigManager.ReadOperatorToken());
    }

    /// <summary>
    /// The base drops a gateway path or a trailing .php page, surrounding spaces, a trailing slash
    /// and any query, even one containing ".php"; an empty URL derives empty gateway and dashboard
    /// URLs.
    /// </summary>
    [Theory]
    [InlineData("https://h/site/api/agent_gateway.php", "https://h/site")]
    [InlineData("https://h/site/index.php", "https://h/site")]
    [InlineData(" https://h/site/ ", "https://h/site")]
    [InlineData("https://h/site?x=a.php", "https://h/site")]
    [InlineData("", "")]
    public void GatewayAndDashboardAreDerivedFromTheApiUrl(string apiUrl, string expectedBase)
    {
        ConfigManager.WriteValue("Setup", "ApiUrl", apiUrl);
        Assert.Equal(expectedBase, ConfigManager.ResolveServerBaseUrl());
        Assert.Equal(expectedBase.Length == 0 ? "" : expectedBase + "/api/agent_gateway.php", ConfigManager.ResolveAgentGatewayUrl());
        Assert.Equal(expectedBase.Length == 0 ? "" : expectedBase + "/admin.php", ConfigManager.ResolveDashboardUrl());
    }

    [Fact]
    public void SecurityFlagsReadSpellingsAndFallBackToDefaults()
    {
        // Unset flags use their defaults: consent off, password rotation on.
        Assert.False(SecurityPolicy.RequireConsent);
        Assert.True(SecurityPolicy.RotatePasswordAfterSession);
        SecurityPolicy.WriteFlag("RequireConsent", true);
        Assert.True(SecurityPolicy.RequireConsent);
        ConfigManager.WriteValue("Security", "RotatePasswordAfterSession", "off");
        Assert.False(SecurityPolicy.RotatePasswordAfterSession);
        // An unrecognised spelling such as "maybe" reads as false.
        ConfigManager.WriteValue("Security", "RecordSessions", "maybe");
        Assert.False(SecurityPolicy.RecordSessions);

        ConfigManager.WriteValue("Security", "IdleSessionMinutes", "0");
        Assert.Equal(TimeSpan.Zero, SecurityPolicy.IdleSessionLimit);
        ConfigManager.WriteValue("Security", "IdleSessionMinutes", "20");
        Assert.Equal(TimeSpan.FromMinutes(20), SecurityPolicy.IdleSessionLimit);
        // 0 means no limit (TimeSpan.Zero), 20 means 20 minutes, and a value that is not a number
        // falls back to IdleTimeout.DefaultLimit.
        ConfigManager.WriteValue("Security", "IdleSessionMinutes", "x");
        Assert.Equal(ElraVel.Engine.IdleTimeout.DefaultLimit, SecurityPolicy.IdleSessionLimit);
    }
}
