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

    /// <summary>
    /// Each grab-and-release pair on the bridge is one grab, and the trade needs two; the wait
    /// gives it time to finish before the items listing, whose lines the tests search.
    /// </summary>
    static readonly string[] GrabTwice = { "grab Host Item Phase Bridge", "release Host", "grab Host Item Phase Bridge", "release Host", "wait 3", "items" };

    [Fact]
    public void GrabbingTheBridgeTwiceTradesItsValuablesForUpgrades()
    {
        using var run = Start(5000);
        // Seeding before the grabs fixes which upgrade kind is drawn, so the expected PREPARE line
        // can name GrabRange and spent=3000.
        string log = run.Run(GrabTwice.Prepend("seed 1").ToArray());
        Assert.Contains("[Trader] PREPARE owner=Host value=5000 goods=1 upgrades=GrabRange spent=3000", log);
        Assert.Contains("[Speech] Host: Traded $5000 for 1 upgrades.", log);
        Assert.Contains("[Item] Grab Range Upgrade at (0, 0.5, 0.5)", log);
    }

    [Fact]
    public void ValuablesBelowTheMinimumAreNotTraded()
    {
        using var run = Start(2000);
        // No seed is needed because $2000 is refused before any upgrade is drawn.
        string log = run.Run(GrabTwice);
        Assert.Contains("[Speech] Host: At least $3000 is required to trade.", log);
        Assert.DoesNotContain("[Trader] PREPARE", log);
        Assert.DoesNotContain("Upgrade at", log);
    }

    [Fact]
    public void SeededTradesDrawDifferentKinds()
    {
        using var run = Start(3500);
        // Both trades run in one session with a single seed: the first trade, a fresh $3500
        // valuable, then the second trade.
        string log = run.Run(GrabTwice.Prepend("seed 1").Append("valuable 3500 0 1 0.6").Concat(GrabTwice).ToArray());
        // Captures the upgrades field of each PREPARE line, one per completed trade.
        var kinds = System.Text.RegularExpressions.Regex.Matches(log, @"\[Trader\] PREPARE .* upgrades=(\w+) ").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(2, kinds.Length);
        Assert.NotEqual(kinds[0], kinds[1]); // GrabRange, then Strength
    }

    [Fact]
    public void ATradeWorthTwoUpgradesPlacesBothOnTheExtendedDeck()
    {
        using var run = Start(12000);
        string log = run.Run(GrabTwice.Prepend("seed 9").ToArray());
        Assert.Contains("[Speech] Host: Traded $12000 for 2 upgrades.", log);
        // Splitting on the phrase yields one more piece than its occurrences, so subtracting one
        // counts the placed upgrades.
        Assert.Equal(2, log.Split("[Item] Sprint Speed Upgrade at").Length - 1);
    }
}
