namespace ElraVel.Core.Interfaces;

/// <summary>The fleet and the access-request handshake, as the console and the agent see them.</summary>
public interface IHostRepository
{
    Task<List<HostInfo>> GetAvailableHostsAsync();
    Task<AccessDecision> RequestAccessAsync(string hostname, string reason,
        Action<string>? statusCallback = null, CancellationToken cancellationToken = default);
    Task<AccessStatus> CheckIncomingRequestAsync(string hostname);
    Task RespondToRequestAsync(string hostname, bool allow);
    Task ClearRequestAsync(string hostname);
    Task SetSupportStatusAsync(string hostname, bool isRequesting);
}
