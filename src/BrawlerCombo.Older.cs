namespace GuestMedic;


// A swing inside the pending window of the last hit repeats its step;
// within the combo gap the step advances through 1..3, otherwise the
// combo starts over. An attack already committed keeps its own step.
internal sealed class BrawlerCombo
{
    object epoch = new object();
    int step;
    double lastHit;

    internal void Reset()
    {
        // A fresh epoch makes every earlier attack count as uncommitted again.
        epoch = new object();
        step = 0;
        lastHit = 0;
    }

    internal int Preview(BrawlerAttack attack, double now)
    {
        if (attack.Epoch == epoch) return attack.Step;
        if (step > 0 && now >= lastHit && now - lastHit < 0.2)
            return step;
        // Example: after step 1 at 10.0, a swing at 10.1 repeats 1, one at 11 gets 2, and one at
        // 13.5 starts over at 1.
        return step > 0 && !double.IsNaN(now) && !double.IsInfinity(now)
            && now >= lastHit
            && now - lastHit <= 3.0
                ? step % 3 + 1
                : 1;
    }

    internal void Commit(BrawlerAttack attack, int usedStep, double now)
    {
        if (attack.Epoch == epoch
            || double.IsNaN(now) || double.IsInfinity(now))
            return;

        attack.Epoch = epoch;
        attack.Step = usedStep;
        // A repeat inside the 0.2 s window keeps the earlier hit's time, so the window never
        // stretches.
        if (step > 0 && now >= lastHit
            && now - lastHit < 0.2)
            return;

        step = usedStep;
        lastHit = now;
    }
}
