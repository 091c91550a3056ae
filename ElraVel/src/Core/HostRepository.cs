using ElraVel.Core.Interfaces;

namespace ElraVel.Core;

/// <summary>
/// Access-request handshake against the hosts API.
///
///   Viewer: post a request → poll every 2s for 60s → had it approved with a session token and
///           the coordinator's certificate thumbprint? Proceed. Otherwise, deny.
///   Coordinator: poll for incoming requests → respond with approval or denial.
///
/// The API client is injectable, so the handshake can run without a live network connection.
/// </summary>
public class HostRepository : IHostRepository
{
    public static readonly TimeSpan AccessApprovalTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly IApiClient _api;

    public HostRepository() : this(new ApiService()) { }

    public HostRepository(IApiClient api) => _api = api;

    public Task<List<HostInfo>> GetAvailableHostsAsync() => _api.GetHostsAsync();

    public async Task<AccessDecision> RequestAccessAsync(string hostname, string reason,
        Action<string>? statusCallback = null, CancellationToken cancellationToken = default)
    {
        var viewer = Environment.MachineName + "\\" + Environment.UserName;
        var token = SessionTokens.NewToken();

        await _api.SetAccessRequestAsync(hostname, viewer, reason, SessionTokens.Hash(token)).ConfigureAwait(false);

        var deadline = DateTime.UtcNow + AccessApprovalTimeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var status = await _api.GetAccessStatusAsync(hostname).ConfigureAwait(false);
            var elapsed = (int)(AccessApprovalTimeout - (deadline - DateTime.UtcNow)).TotalSeconds;
            statusCallback?.Invoke($"Request sent. Status: {status.Status} ({elapsed}s)");

            if (status.IsApproved) return new AccessDecision(true, token, status.CertThumbprint);
            if (status.IsRejected) return AccessDecision.Denied;

            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }

        await _api.ClearAccessRequestAsync(hostname).ConfigureAwait(false);
        return AccessDecision.Denied;
    }

    /// <summary>Checks whether a viewer has requested access to this host.</summary>
    public Task<AccessStatus> CheckIncomingRequestAsync(string hostname) => _api.GetAccessStatusAsync(hostname);

    /// <summary>Approves or rejects the pending request.</summary>
    public Task RespondToRequestAsync(string hostname, bool allow) =>
        _api.SetAccessResponseAsync(hostname, allow ? "approved" : "rejected");

    /// <summary>Clears any outstanding access request without responding to it.</summary>
    public Task ClearRequestAsync(string hostname) => _api.ClearAccessRequestAsync(hostname);

    /// <summary>Announces whether this host is currently requesting support.</summary>
    public Task SetSupportStatusAsync(string hostname, bool isRequesting) => _api.SetSupportStatusAsync(hostname, isRequesting);
}
