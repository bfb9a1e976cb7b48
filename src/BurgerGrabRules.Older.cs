/*
 * Returns the holders that are new since the last call for the same source. A different source
 * object clears the history, so every holder of that new source counts as added.
 */
namespace GuestMedic;

using System.Collections.Generic;


// Reports the holders added since the last observation of the same source.
internal sealed class BurgerGrabRules
{
    HashSet<string> previous = new HashSet<string>();
    object source;

    internal void Reset()
    {
        source = null;
        previous.Clear();
    }

    internal HashSet<string> Observe(object currentSource, IEnumerable<string> holders)
    {
        if (source != currentSource) Reset();
        source = currentSource;
        var current = new HashSet<string>(holders);
        var added = new HashSet<string>(current);
        added.ExceptWith(previous);
        previous = current;
        return added;
    }
}
