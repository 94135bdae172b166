namespace CoilHead;

/// <summary>
/// Freeze timing. Combined look time qualifies each freeze; the first freeze starts a countdown
/// that runs on whether frozen or free, and its end releases and starts the cooldown.
/// </summary>
internal sealed class WatchTimer
{
    private double _cooldownSeconds, _releaseSeconds, _unseen, _last = double.NaN;
    internal bool Frozen { get; private set; }
    internal bool CountdownActive { get; private set; }
    internal double FreezeRemaining { get; private set; }
    internal double CooldownRemaining { get; private set; }
    internal double LookElapsed { get; private set; }
    internal double LookSeconds { get; private set; }
    internal double FreezeSeconds { get; private set; } = 20;

    internal void Configure(int freezeSeconds, int cooldownSeconds, float lookSeconds, float releaseSeconds)
    {
        FreezeSeconds = freezeSeconds; _cooldownSeconds = cooldownSeconds; LookSeconds = lookSeconds; _releaseSeconds = releaseSeconds;
    }

    internal bool Tick(bool active, bool watched, double now)
    {
        if (!active || !double.IsFinite(now)) { Reset(); return false; }
        // The first tick and time going backwards add nothing.
        double elapsed = now > _last ? now - _last : 0; _last = now;
        if (CooldownRemaining > 0) { CooldownRemaining = Math.Max(0, CooldownRemaining - elapsed); return false; }
        if (CountdownActive && (FreezeRemaining -= elapsed) <= 0)
        {
            // The countdown running out releases whatever is seen, and starts the cooldown.
            Frozen = CountdownActive = false; FreezeRemaining = LookElapsed = 0; CooldownRemaining = _cooldownSeconds;
            return false;
        }
        if (Frozen)
        {
            // Unseen for the release delay frees the player; the countdown goes on, and a later
            // freeze needs the look time again.
            _unseen = watched ? 0 : _unseen + elapsed;
            if (!watched && _unseen >= _releaseSeconds) { Frozen = false; LookElapsed = 0; }
            return Frozen;
        }
        // Look time adds up while anyone watches and pauses while unseen.
        if (!watched) return false;
        LookElapsed = Math.Min(LookSeconds, LookElapsed + elapsed);
        // No new freeze starts in the countdown's final 5 seconds.
        if (LookElapsed < LookSeconds || CountdownActive && FreezeRemaining <= 5) return false;
        if (!CountdownActive) { CountdownActive = true; FreezeRemaining = FreezeSeconds; }
        _unseen = 0;
        return Frozen = true;
    }

    internal void Reset()
    {
        Frozen = CountdownActive = false;
        FreezeRemaining = CooldownRemaining = LookElapsed = _unseen = 0; _last = double.NaN;
    }
}
