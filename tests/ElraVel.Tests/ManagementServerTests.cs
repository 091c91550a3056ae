/*
 * Runs ApiService and HostRepository against the management server started by
 * ManagementServerFixture. Each test uses a freshly generated host name, so rows from other tests
 * do not interfere. A host is synced, then read back through the operator's host list, logs,
 * software, help flag, access-request handshake and session-token check.
 */
using ElraVel.Core;
using ElraVel.Engine;
using Xunit;

namespace ElraVel.Tests;

/// <summary>ApiService and HostRepository against the running management-server stand-in.</summary>
public class ManagementServerTests : RegistryFixture, IClassFixture<ManagementServerFixture>
{
    private readonly ManagementServerFixture _server;

    /// <summary>
    /// The base RegistryFixture constructor runs first and clears all settings, so each test starts
    /// from these three writes.
    /// </summary>
    public ManagementServerTests(ManagementServerFixture server)
    {
        _server = server;
        ConfigManager.WriteValue("Setup", "ApiUrl", server.Url);
        ConfigManager.WriteApiSecret(server.Secret);
        ConfigManager.WriteOperatorToken(server.OperatorToken);
    }

    private static async Task<HostSystemInfo> SyncNewHostAsync(ApiService api)
    {
        // The 32 hex digits of a GUID supply the name, support ID, password and thumbprint.
        var id = Guid.NewGuid().ToString("N");
        // SupportID maps the first eight hex digits into 100000000 to 999999999, always nine
        // digits: for 0000000a it is 10 % 900000000 + 100000000 = 100000010. The password is the
        // next eight digits, and the thumbprint is the whole GUID in upper case.
        var host = new HostSystemInfo
        {
            Hostname = "PC-" + id[..8],
            IPAddress = "10.0.0.7",
            SupportID = (Convert.ToUInt32(id[..8], 16) % 900000000 + 100000000).ToString(),
            SupportPassword = id[8..16],
            CertThumbprint = id.ToUpperInvariant()
        };
        Assert.True(await api.SyncHostInfoAsync(host));
        return host;
    }

    /// <summary>
    /// Single fails the test if the host is missing or listed twice.
    /// </summary>
    private static async Task<HostInfo> ListedAsync(HostRepository repository, string hostname)
        => (await repository.GetAvailableHostsAsync()).Single(h => h.Hostname == hostname);

    [Fact]
    public async Task ASyncedHostShowsInTheOperatorsList()
    {
        var api = new ApiService();
        var host = await SyncNewHostAsync(api);

        var listed = await ListedAsync(new HostRepository(api), host.Hostname);
        // A host that has just synced is listed as online with the fields it sent.
        Assert.Equal((host.IPAddress, host.SupportID, host.CertThumbprint, "online"),
            (listed.IPAddress, listed.SupportID, listed.CertThumbprint, listed.Status));
    }

    [Fact]
    public async Task TheHelpFlagRoundTrips()
    {
        var api = new ApiService();
        var host = await SyncNewHostAsync(api);
        var repository = new HostRepository(api);

        // Setting true and then false shows that the flag is stored both ways.
        foreach (var requesting in new[] { true, false })
        {
            await repository.SetSupportStatusAsync(host.Hostname, requesting);
            Assert.Equal(requesting, (await ListedAsync(repository, host.Hostname)).IsRequestingHelp);
        }
    }

    [Fact]
    public async Task LogsAndSoftwareRoundTrip()
    {
        var api = new ApiService();
        var hostname = "PC-" + Guid.NewGuid().ToString("N")[..8];

        Assert.True(await api.WriteLogsBatchAsync(new List<LogEntry> { new() { Hostname = hostname, Level = "ERROR", Message = "disk full", Timestamp = DateTime.UtcNow } }));
        Assert.True(await api.SyncSoftwareInventoryAsync(hostname, new List<SoftwareInfo> { new() { SoftwareName = "7-Zip", Version = "23.01" } }));

        Assert.Equal("disk full", (await api.GetLogsAsync(hostname)).Single().Message);
        Assert.Equal("23.01", (await api.GetHostSoftwareAsync(hostname)).Single(s => s.SoftwareName == "7-Zip").Version);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TheAccessRequestHandshakeEndsAsTheHostAnswers(bool allow)
    {
        var api = new ApiService();
        var host = await SyncNewHostAsync(api);
        var viewer = new HostRepository(api);
        var owner = new HostRepository(api);

        // The request is started but not awaited, because it completes only after the host
        // answers.
        var request = viewer.RequestAccessAsync(host.Hostname, "printer trouble");
        var incoming = AccessStatus.None;
        // Polls every 100 ms, at most 50 times (about five seconds), until the host side sees the
        // request as pending.
        for (var i = 0; i < 50 && !incoming.IsPending; i++)
        {
            await Task.Delay(100);
            incoming = await owner.CheckIncomingRequestAsync(host.Hostname);
        }
        Assert.Equal("printer trouble", incoming.Reason);
        await owner.RespondToRequestAsync(host.Hostname, allow);

        var decision = await request;
        // The token is checked even after a refusal, where it must come back invalid.
        var check = await api.VerifySessionTokenAsync(decision.SessionToken, host.Hostname);
        Assert.Equal(allow, decision.Approved);
        Assert.Equal(allow ? host.CertThumbprint : "", decision.CertThumbprint);
        Assert.Equal(allow ? Environment.MachineName + "\\" + Environment.UserName : "", check.Requester);
        Assert.Equal(allow, check.Valid);
    }

    [Fact]
    public async Task AnEnrolledHostSignsWithItsOwnKeyAndEnrolsOnce()
    {
        ConfigManager.WriteValue("Host", "Name", "PC-" + Guid.NewGuid().ToString("N")[..8]);
        Assert.True(await new ApiService().EnsureEnrolledAsync());

        // With a wrong shared secret the connection test still passes, because the enrolled
        // computer signs with its own agent key.
        ConfigManager.WriteApiSecret("not-the-server-secret");
        Assert.True(await new ApiService().TestConnectionAsync());

        // With the key cleared and the right secret restored, a second enrolment under the same
        // name is refused.
        ConfigManager.WriteAgentKey("");
        ConfigManager.WriteApiSecret(_server.Secret);
        Assert.False(await new ApiService().EnsureEnrolledAsync());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TestConnectionNeedsTheServersSecret(bool rightSecret)
    {
        // The connection test passes with the server's shared secret and fails with a wrong one.
        ConfigManager.WriteApiSecret(rightSecret ? _server.Secret : "not-the-server-secret");
        Assert.Equal(rightSecret, await new ApiService().TestConnectionAsync());
    }
}
