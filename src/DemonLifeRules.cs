/*
 * Tracks one pending revival for the demon. Absorb banks tokens, and Death opens a revival whose
 * health and due time depend on invincibility and a recent pit. Pit can re-time that revival or
 * convert it. The caller polls CanRequest, then calls Request and finally Complete. Times are
 * absolute seconds, which is why WorldReset drops them while Reset also clears tokens.
 */
using System;

namespace GuestMedic;

// Pure lifecycle rules for the demon's revival window.
internal sealed class DemonLifeRules
{
    private bool corrective;
    private double lastPit = double.NegativeInfinity;
    internal int Absorbed { get; private set; }
    internal bool Token => Absorbed > 0;

    internal bool Pending { get; private set; }
    internal bool Requested { get; private set; }
    internal int Health { get; private set; }
    internal double Due { get; private set; }
    internal double Deadline { get; private set; }
    internal double InvincibleUntil { get; private set; }
    internal bool Invincible(double now) => now < InvincibleUntil;
    internal void Earn(double now) => InvincibleUntil = now + 10.0;
    internal void Absorb(int amount)
    {
        // Tokens are frozen while a revival is pending, and the long sum saturates at int.MaxValue
        // instead of wrapping.
        if (amount > 0 && !Pending) Absorbed = (int)Math.Min(int.MaxValue, (long)Absorbed + amount);
    }

    private int Consume()
    {
        // Each token is worth 10 health, so 3 tokens give 30, and all tokens are spent at once.
        int value = (int)Math.Min(int.MaxValue, 10L * Absorbed);
        Absorbed = 0;
        return value;
    }

    // A confirmed pit never sponsors a corrective shield from a death that
    // bracketed it.
    internal void Pit(double now)
    {
        lastPit = now;
        if (Pending && !Requested)
        {
            // A pit landing on a pending invincibility revival turns it into a token-paid one, or
            // cancels it when no token is banked.
            if (corrective)
            {
                if (!Token)
                {
                    Complete();
                    return;
                }
                Health = Consume();
                corrective = false;
            }
            Due = now + 10.0;
            Deadline = Due + 8.0;
        }
    }

    internal void Death(double now, int before, bool nearPit)
    {
        if (Pending)
        {
            if (corrective) Health = Math.Max(Health, before);
            return;
        }
        // A death within 1 s after a recorded pit counts as a pit death; for example, a pit at
        // 99.4 and a death at 100.0 give Due 109.4 and Deadline 117.4.
        bool pit = nearPit || now - lastPit < 1.0;
        if (Invincible(now) && !pit && before > 0)
        {
            corrective = true;
            Health = before;
            Due = now + 0.5;
        }
        else
        {
            if (!Token) return;
            corrective = false;
            Health = Consume();
            Due = pit
                ? (now - lastPit < 1.0 ? lastPit : now) + 10.0
                : now + 2.0;
        }
        Pending = true;
        Requested = false;
        Deadline = Due + 8.0;
    }

    internal bool CanRequest(double now) => Pending && !Requested && now >= Due && now <= Deadline;
    internal void Request() => Requested = true;
    internal void Complete()
    {
        Pending = false;
        Requested = false;
        corrective = false;
    }
    // Drop all absolute-second deadlines; keep absorbed tokens.
    internal void WorldReset()
    {
        Complete();
        InvincibleUntil = 0;
        lastPit = double.NegativeInfinity;
    }
    internal void Reset()
    {
        WorldReset();
        Absorbed = 0;
    }

    internal static int Drain(int hp) => Math.Min(20, Math.Max(0, hp));
}
