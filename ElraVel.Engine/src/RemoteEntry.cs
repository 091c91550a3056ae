namespace ElraVel.Engine;

/// <summary>A file or folder in a host's directory listing. Size is 0 for a folder.</summary>
public sealed record RemoteEntry(string Name, bool IsDirectory, long Size, DateTime ModifiedUtc);
