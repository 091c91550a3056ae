namespace ElraVel.Engine;

/// <summary>How a file action went. Path is the folder to show afterwards, "" when there is none.</summary>
public sealed record FileActionResult(bool Ok, string Message, string Path);
