/*
 * Tracks the last accepted lease and decides whether use is allowed now and whether a new check is
 * due. Accept records a monotonic timestamp and the wall-clock second, while Fail and Reset block
 * use until the next Accept.
 */
using System;

namespace GalbeTor.Core.Licensing;

public sealed class OnlineLicenseSession(TimeProvider? clock = null)
{
    private readonly TimeProvider clock = clock ?? TimeProvider.System;
    private long verifiedAt;
    public OnlineLicenseLease? Lease { get; private set; }
    private bool failed = true;
    private long lastSeen;

    public void Accept(OnlineLicenseLease lease)
    {
        Lease = lease;
        verifiedAt = clock.GetTimestamp();
        lastSeen = clock.GetUtcNow().ToUnixTimeSeconds();
        failed = false;
    }

    public void Fail() => failed = true;

    public void Reset()
    {
        Lease = null;
        failed = true;
        lastSeen = 0;
        verifiedAt = 0;
    }

    public bool AllowsUse
    {
        get
        {
            DateTimeOffset now = clock.GetUtcNow();
            // Use needs a session that has not failed, a lease that accepts the current time and
            // the latest time seen, and a verification under 60 seconds old by the monotonic
            // clock.
            bool allowed = !failed && Lease?.AllowsUse(now, lastSeen) == true &&
                clock.GetElapsedTime(verifiedAt).TotalSeconds < 60;
            // lastSeen only moves forward, so if the wall clock is set back, the lease is still
            // given the latest time seen.
            lastSeen = Math.Max(lastSeen, now.ToUnixTimeSeconds());
            return allowed;
        }
    }

    /// <summary>
    /// Reading AllowsUse here also advances lastSeen. A check is due when use is refused, when
    /// there is no lease or the lease reports due, or once 30 seconds have passed since
    /// verification, which is half the 60-second window.
    /// </summary>
    public bool NeedsCheck =>
        !AllowsUse || Lease?.IsDue(clock.GetUtcNow()) != false ||
        clock.GetElapsedTime(verifiedAt).TotalSeconds >= 30;
}
