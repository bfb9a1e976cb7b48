/*
 * Each Observe returns the holders present now that were absent in the previous call for the same
 * source. A new source clears the history, so every current holder is reported as new.
 */
using System.Collections.Generic;

namespace GuestMedic;

/// <summary>Observed-set edge detector for Burger grab completion, including successful probes.</summary>
internal sealed class BurgerGrabRules
{
    private object? source;
    private HashSet<string> previous = new();

    internal void Reset()
    {
        source = null;
        previous.Clear();
    }

    internal HashSet<string> Observe(object? currentSource, IEnumerable<string> holders)
    {
        if (source != currentSource) Reset();
        source = currentSource;
        // Duplicate holders collapse, and the returned set is a new object separate from the
        // stored history.
        var current = new HashSet<string>(holders);
        var started = new HashSet<string>(current);
        started.ExceptWith(previous);
        previous = current;
        return started;
    }
}
