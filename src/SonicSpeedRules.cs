using System;

namespace GuestMedic;

/// <summary>Sonic's Speed mode: an angry-face mode limited by fatigue.</summary>
internal sealed class SonicSpeedRules
{
    /// <summary>
    /// Sprint Speed levels granted while the role lasts; kept out of the save.
    /// </summary>
    internal const int SpeedLevels = 2;
    /// <summary>
    /// Seconds of Speed mode from rested to full fatigue. Rest recovers half a second per second,
    /// so full fatigue is gone after 60 s.
    /// </summary>
    internal const double Capacity = 30.0;
    internal const double RecoveryRate = 0.5;
    private double last = double.NaN;
    private bool armed = true;

    internal double Remaining { get; private set; } = Capacity;
    internal bool Active { get; private set; }

    /// <summary>
    /// Fatigue builds while active and recovers otherwise. The mode starts on a fresh angry face
    /// with time left and lasts while the face is held, it is allowed and time remains. After it
    /// ends, the face must be released before it can start again. Returns true when Active changed.
    /// </summary>
    internal bool Step(bool angry, bool allowed, double now)
    {
        bool before = Active;
        if (double.IsNaN(now) || double.IsInfinity(now)) { Stop(); return before; }
        double elapsed = !double.IsNaN(last) && now > last ? now - last : 0.0;
        last = now;
        Remaining = Active ? Math.Max(0.0, Remaining - elapsed) : Math.Min(Capacity, Remaining + elapsed * RecoveryRate);
        if (!angry) armed = true;
        if (!angry || !allowed || Remaining <= 0.0) Active = false;
        else if (!Active && armed) { Active = true; armed = false; }
        return Active != before;
    }

    /// <summary>
    /// Ends the mode and keeps the fatigue; the face must be released before a new start.
    /// </summary>
    internal void Stop()
    {
        Active = false;
        armed = false;
        last = double.NaN;
    }

    internal void Reset()
    {
        Stop();
        armed = true;
        Remaining = Capacity;
    }
}
