/*
 * Latches Stun once a big hit arrives or 0.5 s pass after construction, and never clears it;
 * TakePet succeeds at most once and only before Stun.
 */
namespace GuestMedic;

internal sealed class MuscleElsaHold
{
    bool petted;
    internal bool Stun { get; private set; }
    internal readonly double Started;

    internal MuscleElsaHold(double now) => Started = now;

    internal void Step(double now, bool big) => Stun |= big || now - Started >= 0.5;

    internal bool TakePet()
    {
        if (Stun || petted) return false;
        petted = true;
        return true;
    }
}
