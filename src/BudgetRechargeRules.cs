/*
 * Observe runs a 600 s refill timer that starts when the budget is spent to within 1e-6, and
 * returns true once the timer runs out. The caller then calls Refilled, which raises
 * NoticePending. ReserveNotice claims that notice once for a non-empty holder when ready. Changing
 * room or stage clears both the timer and the notice.
 */
using System;

namespace GuestMedic;

/// <summary>Debounces natural refills and reserves exactly one notice per finished spend cycle.</summary>
internal sealed class BudgetRechargeRules
{
    internal const double DelaySeconds = 600.0;
    private object? room, stage;
    private double? due;
    private double lastTime;

    internal bool NoticePending { get; private set; }
    /// <summary>
    /// Before any timer starts, the full 600 s is reported.
    /// </summary>
    internal double RemainingCooldown(double now) => due is { } at ? Math.Max(0, at - now) : DelaySeconds;

    internal bool Observe(object? currentRoom, object? currentStage, double used,
        double remaining, double limit, double now)
    {
        if (room != currentRoom || stage != currentStage)
        {
            room = currentRoom; stage = currentStage; due = default; NoticePending = false; lastTime = now;
        }
        // Non-finite inputs, a non-positive limit or nothing used clear the timer. A pending
        // notice survives only while room, stage and limit are still valid.
        if (room == null || stage == null || !Finite(now) || !Finite(used) || !Finite(remaining) ||
            !Finite(limit) || limit <= 0 || used <= 0)
        {
            due = default;
            if (limit <= 0 || room == null || stage == null) NoticePending = false;
            return false;
        }
        // Any remaining budget cancels the timer, so the next exhaustion starts a full 600 s
        // again.
        if (remaining > 1e-6) { due = default; lastTime = now; return false; }
        // A new exhaustion drops an unclaimed notice from the previous cycle.
        NoticePending = false;
        // A clock that goes backwards restarts the timer. Exhaustion at 100 s makes Observe return
        // true from 700 s.
        if (due == null || now < lastTime) due = now + DelaySeconds;
        lastTime = now;
        // Keeps returning true on each call until Refilled clears the timer.
        return now >= due.Value;
    }

    internal void Refilled()
    {
        due = default;
        NoticePending = true;
    }

    internal bool ReserveNotice(string holder, bool ready)
    {
        if (!NoticePending || !ready || string.IsNullOrEmpty(holder)) return false;
        NoticePending = false;
        return true;
    }

    private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
}
