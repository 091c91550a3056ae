using ElraVel.Core;
using Xunit;
using static ElraVel.Tests.FormPump;

namespace ElraVel.Tests;

/// <summary>Connecting this computer to the management-server stand-in through the join and settings windows.</summary>
public class JoinAndSetupFormTests : RegistryFixture, IClassFixture<ManagementServerFixture>
{
    private readonly ManagementServerFixture _server;

    public JoinAndSetupFormTests(ManagementServerFixture server) => _server = server;

    [Fact]
    public void AJoinCodeSavesTheServerAndEnrolsThisComputer()
    {
        // A name of its own (set as Group Policy would, since joining saves the machine name), so
        // the shared gateway has no key for it yet.
        var host = "PC-" + Guid.NewGuid().ToString("N")[..8];
        SetPolicy("Host:Name", host);
        using var form = Open(new JoinForm());
        Find<TextBox>(form, "_txtCode").Text = JoinCode.Build(_server.Url, _server.Secret);
        var connect = Find<Button>(form, "_btnConnect");
        connect.PerformClick();
        PumpUntil(() => form.IsDisposed || connect.Enabled);

        Assert.Equal((DialogResult.OK, _server.Url, _server.Secret), (form.DialogResult, ConfigManager.ReadValue("Setup", "ApiUrl"), ConfigManager.ReadApiSecret()));
        var key = ConfigManager.ReadAgentKey();
        Assert.Equal(64, key.Length);
        Assert.Equal(key, _server.Sql($"SELECT agent_key FROM hosts WHERE hostname = '{host}'"));
    }

    [Fact]
    public void SettingsRefuseABadRelayPortThenSaveAndTestTheConnection()
    {
        using (var form = Open(new SetupForm()))
        {
            Find<TextBox>(form, "_txtApiUrl").Text = _server.Url;
            Find<TextBox>(form, "_txtApiSecret").Text = _server.Secret;
            Find<TextBox>(form, "_txtRelayHost").Text = "127.0.0.1";
            Find<TextBox>(form, "_txtRelayPort").Text = "70000";
            Find<Button>(form, "_btnSave").PerformClick();
            Assert.Equal(("The relay port must be a number from 1 to 65535, or blank for 5601.", ""),
                (Find<Label>(form, "_lblStatus").Text, ConfigManager.ReadValue("Setup", "ApiUrl")));

            Find<TextBox>(form, "_txtRelayPort").Text = "5602";
            Find<Button>(form, "_btnSave").PerformClick();
            Assert.True(form.IsDisposed);
        }
        var relay = ConfigManager.ResolveRelaySettings();
        Assert.Equal((_server.Url, _server.Secret, "127.0.0.1", 5602),
            (ConfigManager.ReadValue("Setup", "ApiUrl"), ConfigManager.ReadApiSecret(), relay.Host, relay.Port));

        // Settings opened again show what was saved, and it reaches the server.
        using var again = Open(new SetupForm());
        var test = Find<Button>(again, "_btnTestConnection");
        test.PerformClick();
        PumpUntil(() => test.Enabled);
        Assert.Equal("Connection successful.", Find<Label>(again, "_lblStatus").Text);

        // Saved while the https server cannot be reached, the certificate confirmed before stays.
        ConfigManager.SetApiCertThumbprint("AB12");
        Find<TextBox>(again, "_txtApiUrl").Text = "https://127.0.0.1:1/elravel";
        Find<Button>(again, "_btnSave").PerformClick();
        Assert.Equal(("https://127.0.0.1:1/elravel", "AB12"), (ConfigManager.ReadValue("Setup", "ApiUrl"), ConfigManager.ApiCertThumbprint));
    }
}
