/*
 * Raises the trader's health chance after rounds without health: 10 percent plus 2 per miss, with
 * at most 45 misses, i.e. 100. A Health delivery resets misses; only completed rounds count a
 * miss, and Finish without Begin does nothing.
 */
namespace GuestMedic;

internal sealed class TraderHealthPityRules
{
    private int misses;
    private bool pending;
    private bool healthDelivered;

    internal int ChancePercent => 10 + misses * 2;

    internal void Begin()
    {
        pending = true;
        healthDelivered = false;
    }

    internal void Delivered(TraderUpgrade kind)
    {
        if (pending && kind == TraderUpgrade.Health)
        {
            healthDelivered = true;
        }
    }

    internal void Finish(bool completed)
    {
        if (!pending)
        {
            return;
        }
        pending = false;
        if (healthDelivered)
        {
            misses = 0;
        }
        else if (completed && misses < 45)
        {
            misses++;
        }
    }

    internal void Reset()
    {
        misses = 0;
        pending = healthDelivered = false;
    }
}
