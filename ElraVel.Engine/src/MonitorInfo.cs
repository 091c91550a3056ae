namespace ElraVel.Engine;

/// <summary>One of the host's monitors as the viewer offers it: the number to ask for, and what to call it.</summary>
public sealed record MonitorInfo(int Index, string Name);
