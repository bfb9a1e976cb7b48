using System.Collections.Generic;

namespace GuestMedic;

/// <summary>Which of Sonic's contacts with enemies deal damage.</summary>
internal sealed class SonicContactRules
{
    internal const int Damage = 20;
    /// <summary>
    /// A tumble counts as a spin when the body moves at least 2 m/s horizontally within 0.5 s of
    /// its start.
    /// </summary>
    internal const float MovingSpeed = 2f;
    internal const double RollWindowSeconds = 0.5;
    /// <summary>
    /// Each enemy is hit at most once a second, by sprint or spin.
    /// </summary>
    internal const double EnemyCooldownSeconds = 1.0;
    private readonly HashSet<long> touching = new HashSet<long>();
    private readonly Dictionary<int, double> enemyReady = new Dictionary<int, double>();

    internal bool Hit(int enemy, double now)
    {
        if (double.IsNaN(now) || enemyReady.TryGetValue(enemy, out double ready) && now < ready) return false;
        enemyReady[enemy] = now + EnemyCooldownSeconds;
        return true;
    }

    /// <summary>
    /// A spin contact hits when the collider pair starts touching and the enemy is off cooldown;
    /// staying in contact does not hit again.
    /// </summary>
    internal bool Contact(long pair, int enemy, double now) => touching.Add(pair) && Hit(enemy, now);

    internal void Exit(long pair) => touching.Remove(pair);

    internal void Reset()
    {
        touching.Clear();
        enemyReady.Clear();
    }
}
