namespace ElraVel.Core.Interfaces;

/// <summary>
/// The gateway calls the agent's services and the console's windows make, so they can run against
/// something other than the live server.
/// </summary>
public interface IApiClient
{
    Task<bool> EnsureEnrolledAsync();
    Task<bool> SyncHostInfoAsync(HostSystemInfo info);
    Task<bool> SyncSoftwareInventoryAsync(string hostname, List<SoftwareInfo> software);
    Task<bool> WriteLogsBatchAsync(List<LogEntry> logs);
    Task<bool> SetSupportStatusAsync(string hostname, bool isRequesting);
    Task<List<HostInfo>> GetHostsAsync();
    Task<List<SoftwareInfo>> GetHostSoftwareAsync(string hostname);
    Task SetAccessRequestAsync(string hostname, string requester, string reason, string tokenHash);
    Task<AccessStatus> GetAccessStatusAsync(string hostname);
    Task SetAccessResponseAsync(string hostname, string status);
    Task ClearAccessRequestAsync(string hostname);
    Task<UpdateManifest?> GetUpdateManifestAsync();
}
