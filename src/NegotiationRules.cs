/*
 * Runs one negotiation at a time, once per point. Begin marks a point used and starts an 8-second
 * wait, Complete ends it once the wait has passed, and ResetStage forgets all used points. Static
 * helpers parse the chat command, map rolls to outcomes and scale values.
 */
namespace GuestMedic;

internal sealed class NegotiationRules
{
    readonly HashSet<int> used = new();
    double readyAt;
    internal bool Pending { get; private set; }
    internal int Point { get; private set; }
    internal bool Used(int point) => used.Contains(point);
    /// <summary>
    /// Fails while a negotiation is pending, for an already used point, or for a non-finite time.
    /// </summary>
    internal bool Begin(int point, double now)
    {
        if (Pending || Used(point) || double.IsNaN(now) || double.IsInfinity(now)) return false;
        used.Add(point);
        Point = point;
        readyAt = now + 8.0;
        Pending = true;
        return true;
    }
    internal bool Complete(double now)
    {
        if (!Pending || double.IsNaN(now) || double.IsInfinity(now) || now < readyAt) return false;
        Pending = false;
        return true;
    }
    /// <summary>
    /// The point stays used, so it cannot be retried until ResetStage.
    /// </summary>
    internal void CancelPending() => Pending = false;
    internal void ResetStage()
    {
        CancelPending();
        used.Clear();
    }
    /// <summary>
    /// The input is trimmed; the English word ignores case, while the Japanese one must match
    /// exactly.
    /// </summary>
    internal static bool Command(string text) => text != null &&
        (text.Trim() == "交渉" || string.Equals(text.Trim(), "negotiate", StringComparison.OrdinalIgnoreCase));
    internal static NegotiationOutcome Roll(int roll)
    {
        if (roll is < 0 or >= 100) throw new ArgumentOutOfRangeException(nameof(roll));
        // Rolls 0-32 succeed, 33-66 leave the value unchanged and 67-99 fail, which is 33, 34 and
        // 33 of the 100 values.
        return roll < 33 ? NegotiationOutcome.Success : roll < 67 ? NegotiationOutcome.Unchanged : NegotiationOutcome.Failure;
    }
    internal static bool ShopSuccess(int roll)
    {
        if (roll is < 0 or >= 100) throw new ArgumentOutOfRangeException(nameof(roll));
        return roll < 50;
    }
    internal static string ShopResultSpeech(bool ja, bool success)
    {
        if (!success) return ja ? "これだけみたいだ" : "Looks like that's all.";
        return ja ? "悪くない" : "Not bad.";
    }
    internal static float Scale(float value, NegotiationOutcome result)
    {
        if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            throw new ArgumentOutOfRangeException(nameof(value));
        if (result == NegotiationOutcome.Unchanged) return value;
        // Rounds down after scaling by 1.1 or 0.9, so 999 becomes 1098 on success and 899 on
        // failure. Results reaching int.MaxValue throw.
        double scaled = Math.Floor(value * (result == NegotiationOutcome.Success ? 1.1 : 0.9));
        return scaled >= int.MaxValue
            ? throw new OverflowException("Negotiated value exceeds native haul range.")
            : (float)scaled;
    }
    internal static string StartSpeech(bool ja) => ja
        ? "これらの貴重品はもっと価値があるはずだ"
        : "These valuables should be worth more.";
    internal static string ResultSpeech(bool ja, NegotiationOutcome result) => result switch
    {
        NegotiationOutcome.Success => ja ? "交渉成立だ" : "We have a deal.",
        NegotiationOutcome.Unchanged => ja ? "だんまりか" : "No answer, huh.",
        _ => ja ? "交渉決裂か" : "Negotiations have broken down.",
    };
}
