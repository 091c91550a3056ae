using System;
using System.Threading;

namespace ElraVel.Engine;

/// <summary>
/// Ends an interactive session nobody is using. The session host touches it on every input from the
/// viewer and asks it now and then whether the limit has passed. A zero limit never expires.
/// </summary>
public sealed class IdleTimeout
{
    public static readonly TimeSpan DefaultLimit = TimeSpan.FromMinutes(15);

    // Ticks of the last activity, read and written from different threads.
    private long _lastActivityTicks;

    public IdleTimeout(TimeSpan limit)
    {
        Limit = limit;
        Touch();
    }

    public TimeSpan Limit { get; }

    public void Touch() => Interlocked.Exchange(ref _lastActivityTicks, DateTime.UtcNow.Ticks);

    public bool IsExpired(DateTime utcNow) =>
        Limit > TimeSpan.Zero && utcNow.Ticks - Interlocked.Read(ref _lastActivityTicks) >= Limit.Ticks;
}
