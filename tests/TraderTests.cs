using Xunit;

namespace GuestMedic.Tests;

public class TraderTests
{
    /// <summary>Grants the Trader (place 24 of the panel's list) to the host, takes the bridge out, extends it and
    /// lays a valuable worth VALUE on its deck.</summary>
    static HostRun Start(int value)
    {
        var run = new HostRun();
        var keys = new List<string> { "players Alice", "key F8" };
        keys.AddRange(Enumerable.Repeat("key RightArrow", 24));
        keys.AddRange(new[] { "key Return", "key Escape", "wait 2", "draw Host 1", "use Host", "release Host", "wait 1", "valuable " + value + " 0 1 0.6" });
        Assert.Contains("Granted Trader to Host", run.Run(keys.ToArray()));
        return run;
    }

    static readonly string[] GrabTwice = { "grab Host Item Phase Bridge", "release Host", "grab Host Item Phase Bridge", "release Host", "wait 3", "items" };

    [Fact]
    public void GrabbingTheBridgeTwiceTradesItsValuablesForUpgrades()
    {
        using var run = Start(5000);
        string log = run.Run(GrabTwice);
        Assert.Contains("[Trader] PREPARE owner=Host value=5000 goods=1 upgrades=Strength spent=3000", log);
        Assert.Contains("[Speech] Host: Traded $5000 for 1 upgrades.", log);
        Assert.Contains("[Item] Grab Strength Upgrade at (0, 0.5, 0.5)", log);
    }

    [Fact]
    public void ValuablesBelowTheMinimumAreNotTraded()
    {
        using var run = Start(2000);
        string log = run.Run(GrabTwice);
        Assert.Contains("[Speech] Host: At least $3000 is required to trade.", log);
        Assert.DoesNotContain("[Trader] PREPARE", log);
        Assert.DoesNotContain("Upgrade at", log);
    }
}
