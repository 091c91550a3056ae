namespace ElraVel.Engine;

/// <summary>
/// The host's answer to a listing request: the folder it listed ("" for the list of drives), or why it
/// could not.
/// </summary>
public sealed record DirectoryListing(string Path, bool IsOk, string Message, IReadOnlyList<RemoteEntry> Entries);
