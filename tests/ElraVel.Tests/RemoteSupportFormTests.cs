/*
 * Drives the remote support dialog through its controls against the management-server fixture. The
 * constructor points the agent's settings at the fixture and registers a fresh partner host with a
 * random support ID and password. Each test types an ID and password into the form, clicks connect
 * and pumps messages until the form closes or the button is enabled again. A refusal must show the
 * server's own message and open no viewer. Success must open exactly one RemoteViewerForm that
 * holds the session token, IP and ID, and closing that viewer must make the server stop accepting
 * the token.
 */
using System.Reflection;
using ElraVel.Core;
using Xunit;
using static ElraVel.Tests.FormPump;

namespace ElraVel.Tests;

/// <summary>Remote support by ID and password against the management-server stand-in.</summary>
public class RemoteSupportFormTests : RegistryFixture, IClassFixture<ManagementServerFixture>
{
    private readonly ApiService _api;
    private readonly HostSystemInfo _partner;

    public RemoteSupportFormTests(ManagementServerFixture server)
    {
        ConfigManager.WriteValue("Setup", "ApiUrl", server.Url);
        ConfigManager.WriteApiSecret(server.Secret);
        ConfigManager.WriteOperatorToken(server.OperatorToken);
        _api = new ApiService();
        // The GUID's first eight hex digits give the host name and, through mod 900000000 plus
        // 100000000, a nine-digit support ID in 100000000..999999999; for example 0000000a is 10,
        // which gives 100000010. The next eight digits become the password.
        var id = Guid.NewGuid().ToString("N");
        // Nothing in the tests listens on this machine's port 5600: the viewer opens and keeps trying,
        // which is all this needs.
        _partner = new HostSystemInfo
        {
            Hostname = "PC-" + id[..8],
            IPAddress = "127.0.0.1",
            SupportID = (Convert.ToUInt32(id[..8], 16) % 900000000 + 100000000).ToString(),
            SupportPassword = id[8..16]
        };
        // Blocks until the partner is registered, so the server knows its ID and password before
        // any test connects.
        Assert.True(_api.SyncHostInfoAsync(_partner).Result);
    }

    /// <summary>
    /// Asks the server directly with the same ID and password, so the label can be compared with
    /// the server's wording without hard-coding it.
    /// </summary>
    private string ServersAnswer(string password) => _api.ConnectAsync(_partner.SupportID, password).Result.Message;

    private bool Valid(string token) => _api.VerifySessionTokenAsync(token, _partner.Hostname).Result.Valid;

    /// <summary>
    /// Reads a private instance field by name. If the field is renamed, GetField returns null and
    /// this line fails with a NullReferenceException.
    /// </summary>
    private static object Field(RemoteViewerForm viewer, string name)
        => typeof(RemoteViewerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(viewer);

    private static RemoteSupportForm Connect(string id, string password)
    {
        var form = Open(new RemoteSupportForm(null));
        // The ID goes in formatted, as a person would type it.
        Find<TextBox>(form, "_partnerId").Text = SupportIdentity.FormatId(id);
        Find<TextBox>(form, "_password").Text = password;
        var connect = Find<Button>(form, "_connect");
        connect.PerformClick();
        // A disposed form means the dialog closed after a success. The connect button enabled
        // again means the attempt ended, as it does on a refusal.
        PumpUntil(() => form.IsDisposed || connect.Enabled);
        return form;
    }

    [Fact]
    public void ARefusalShowsTheServersMessageAndOpensNothing()
    {
        // The form stays open after a refusal, so the test has to dispose it.
        using var form = Connect(_partner.SupportID, "WRONGPW1");

        Assert.Equal(ServersAnswer("WRONGPW1"), Find<Label>(form, "_status").Text);
        Assert.Empty(Application.OpenForms.OfType<RemoteViewerForm>());
    }

    [Fact]
    public void TheViewerGetsTheSessionAndClosingItEndsTheSession()
    {
        // The form closes itself on success, which is why no using is needed here.
        var form = Connect(_partner.SupportID, _partner.SupportPassword);
        var viewer = Application.OpenForms.OfType<RemoteViewerForm>().Single();
        var token = (string)Field(viewer, "_sessionToken");

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal((_partner.IPAddress, _partner.SupportID), (Field(viewer, "_targetIp"), Field(viewer, "_partnerSupportId")));
        Assert.True(Valid(token));

        viewer.Close();
        // Ending the session is asynchronous, so the server is polled until it refuses the token.
        PumpUntil(() => !Valid(token));
    }
}
