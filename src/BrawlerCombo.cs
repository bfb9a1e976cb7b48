/*
 * Preview picks the step an attack would use, and Commit binds that step to the attack together
 * with the current epoch. An attack already bound in this epoch keeps its step. Reset starts a new
 * epoch, so older attacks are previewed afresh.
 */
namespace GuestMedic;

/// <summary>Rotates a three-hit punch combo and expires it after 3 quiet seconds.</summary>
internal sealed class BrawlerCombo
{
    private object epoch = new();
    private int step;
    private double lastHit;

    internal void Reset()
    {
        epoch = new();
        step = 0;
        lastHit = 0.0;
    }

    internal int Preview(BrawlerAttack attack, double now)
    {
        if (attack.Epoch == epoch) return attack.Step;
        // The step advances 1→2→3→1 when the last hit was at most 3 s ago: step 2 at 5.0 and now
        // 7.5 gives 3. A longer gap, a non-finite now or a time before lastHit restarts at 1.
        return step > 0 && !double.IsNaN(now) && !double.IsInfinity(now) &&
               now >= lastHit && now - lastHit <= 3.0 ? step % 3 + 1 : 1;
    }

    internal void Commit(BrawlerAttack attack, int usedStep, double now)
    {
        // Runs once per attack per epoch, and later calls for the same attack are ignored.
        if (attack.Epoch == epoch || double.IsNaN(now) || double.IsInfinity(now)) return;
        attack.Epoch = epoch;
        attack.Step = usedStep;
        step = usedStep;
        lastHit = now;
    }
}
