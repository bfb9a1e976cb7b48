/*
 * Keeps per-player money balances for the eater, each capped at Capacity. Object ids are
 * remembered across all players, so each object is credited once. The class also detects edges on
 * the expression input and offers small predicates for absorb, report and crush decisions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GuestMedic;

// Eater-specific accounting with a per-player balance.
internal sealed class EaterRules
{
    internal const int Capacity = 30000;
    private readonly Dictionary<string, int> balances = new();
    private readonly HashSet<int> eaten = new();
    private bool expression;

    /// <summary>
    /// A NaN settle time never becomes ready.
    /// </summary>
    internal static bool RevivalReady(double settledAt, double now, bool safe)
        => safe && !double.IsNaN(settledAt) && now >= settledAt + 1;
    internal bool Released { get; private set; }
    internal int Balance(string? id)
        => id != null && balances.TryGetValue(id, out int value) ? value : 0;
    internal static bool ShouldAbsorb(bool joyful, bool canAct, bool emptyHands,
        int activeAbsorptions)
        => joyful && canAct && !emptyHands && activeAbsorptions == 0;
    internal static bool ShouldReportBalance(bool expressionRise, bool canAct, bool emptyHands)
        => expressionRise && canAct && emptyHands;
    internal static string BalanceText(int value)
        => "$" + value.ToString("N0", CultureInfo.InvariantCulture);
    internal bool Press(bool active)
    {
        // Press returns true only on the call where the input rises, and Released is true only on
        // the call where it falls.
        bool rising = active && !expression;
        Released = !active && expression;
        expression = active;
        return rising;
    }
    internal void ResetInput(bool active = false)
    {
        expression = active;
        Released = false;
    }
    internal static bool Fits(int volume) => volume is 0 or 1;
    internal static bool HaulState(int state) => state is >= 2 and <= 6 or 8;
    /// <summary>
    /// The long sum keeps a balance near int.MaxValue from wrapping, and reaching exactly 30000 is
    /// allowed.
    /// </summary>
    internal bool ExceedsCapacity(string? id, int value)
        => value >= 0 && (long)Balance(id) + value > Capacity;
    internal bool CanCredit(string? id, int objectId, int value)
        => id != null && value >= 0 && !eaten.Contains(objectId) && !ExceedsCapacity(id, value);
    internal bool Credit(string? id, int objectId, int value)
    {
        if (!CanCredit(id, objectId, value)) return false;
        eaten.Add(objectId);
        balances[id!] = Balance(id) + value;
        return true;
    }
    internal bool Settle(string? id, int amount)
    {
        if (id == null || amount < 0 || amount > Balance(id)) return false;
        balances[id] = Balance(id) - amount;
        return true;
    }
    internal bool ApplyDeath(string? id, bool wasDead, bool isDead)
    {
        if (id == null || wasDead || !isDead) return false;
        int current = Balance(id);
        if (current <= 0) return false;
        // The balance is halved once per transition into death, rounding down, so 7 becomes 3.
        balances[id] = current / 2;
        return true;
    }
    internal void Reset()
    {
        balances.Clear();
        // Clearing eaten lets previously credited objects be credited again.
        eaten.Clear();
        ResetInput();
    }

    /// <summary>
    /// Within the parentheses, &amp;&amp; binds first: either the danger is active, or it ended
    /// less than 1.5 s ago with a non-negative timer.
    /// </summary>
    internal static bool CrushCandidate(int enemyIndex, bool inside, bool dangerous, double sinceDanger)
        => enemyIndex < 0 && inside && (dangerous || sinceDanger >= 0 && sinceDanger < 1.5);

}
