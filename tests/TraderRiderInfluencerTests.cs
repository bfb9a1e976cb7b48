/*
 * Checks the Rider and Influencer roles through HostRun sessions, comparing each role's effect
 * with the same action by an ordinary player. The Rider tests cover vehicle damage, hidden
 * stamina, cart speed and cart rams. The Influencer tests cover stamina refills from chat, enemy
 * targeting and lures through a walkie talkie. InWalkie builds the shared setup for the lure tests
 * and returns a HostRun that each caller disposes.
 */
using Xunit;

namespace GuestMedic.Tests;

public class TraderRiderInfluencerTests
{
    const int Trader = 24, Rider = 25, Influencer = 26;

    [Fact]
    public void RiderTriplesTheVehiclesEnemyDamageOnlyForTheRider()
    {
        using var run = new HostRun();
        // Alice, without a role, rides into A for 10 damage. Once the host is Rider, riding into B
        // removes 30, three times that.
        Assert.Contains("Enemy A health 90", run.Run("players Alice", "enemy A 100 0 0 5", "ride Alice A"));
        Assert.Contains("Granted Rider to Host", run.Grant(Rider));
        var log = run.Run("enemy B 100 0 0 -5", "ride Host B");
        Assert.Contains("Rider vehicle baseline: Item Vehicle Scooter(Clone); enemy damage small/medium/big=10/20/30; Rider multiplier=3.", log);
        Assert.Contains("Enemy B health 70", log);
    }

    [Fact]
    public void RiderHidesOneStaminaUpgradeOnlyWhenThereIsOne()
    {
        using var run = new HostRun();
        run.Grant(Rider);
        Assert.Contains("upgrades none", run.Run("state Host"));
        // With no Stamina upgrade nothing is hidden; after two are bought, one shows.
        Assert.Contains("upgrades Stamina 1", run.Run("upgrade Host Stamina 2", "wait 1", "state Host"));
    }

    [Fact]
    public void RiderDrivesTheCartSheRidesFaster()
    {
        using var run = new HostRun();
        // Alice's cart reaches 4 m/s; the Rider's own cart reaches 6.
        Assert.Contains("Cart speed 4.0 m/s", run.Run("players Alice", "cart Alice 0 1"));
        run.Grant(Rider);
        var log = run.Run("cart Host 0 1");
        Assert.Contains("Rider cart drive active: Cart; max=6m/s; acceleration=30m/s2; owner=Host", log);
        Assert.Contains("Cart speed 6.0 m/s", log);
    }

    [Fact]
    public void RiderCartRamHurtsAndStunsOnlyWhenFast()
    {
        using var run = new HostRun();
        run.Grant(Rider);
        // A slow ram leaves S at full health and Roaming. A fast ram takes 30 from F and stuns it.
        Assert.Contains("[Enemy] S: health 100/100; state Roaming", run.Run("enemy S 100 0 0 -19", "cart Host 0 0.1 0.5", "enemy S"));
        Assert.Contains("[Enemy] F: health 70/100; state Stunned", run.Run("enemy F 100 0 0 -12", "cart Host 0 1 2", "enemy F"));
    }

    [Fact]
    public void InfluencerChatRefillsNearbyAlliesStaminaButNotTheirOwnChat()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        // The second argument makes the grant go to Alice.
        Assert.Contains("Granted Influencer to Alice", run.Grant(Influencer, 1));
        // With stamina at 5, the host's own chat leaves it there; Alice's chat refills it to the
        // full 40.
        Assert.Contains("Stamina 5/40", run.Run("energy 5", "chat Host hi", "energy"));
        Assert.Contains("Stamina 40/40", run.Run("chat Alice hello everyone", "energy"));
    }

    [Fact]
    public void EnemiesThatSeeTheInfluencerPreferHer()
    {
        using var run = new HostRun();
        Assert.Contains("Influencer AI: 1 enemy controllers bound.", run.Log);
        run.Run("players Alice", "enemy R 100 0 0 5 Runner");
        // Before the grant, R picks the host even after seeing Alice. After Alice becomes
        // Influencer, R picks her, and no separate priority message is logged.
        Assert.Contains("Enemy R targets Host; own target nobody", run.Run("see R Alice near", "see R Host near", "target R"));
        run.Grant(Influencer, 1);
        var log = run.Run("see R Alice near", "see R Host near", "target R");
        Assert.Contains("Enemy R targets Alice; own target Alice", log);
        Assert.DoesNotContain("Influencer target priority", log);
    }

    [Fact]
    public void InfluencersWalkieThrownUpFollowsHerAndTeleportsWhenFar()
    {
        using var run = new HostRun();
        run.Grant(Influencer);
        // A plain toss of walkie 1 starts no follow; tossing walkie 2 upward does.
        Assert.DoesNotContain("Walkie floating follow started", run.Run("wait 1", "draw Host 1", "toss Host", "wait 1"));
        Assert.Contains("Walkie floating follow started for Host", run.Run("draw Host 2", "toss Host up", "wait 1"));
        // Moving 4 away lets the walkie follow; the jump to 40 makes it teleport to her.
        var log = run.Run("move Host 4 0 0", "wait 3", "move Host 40 0 0", "wait 1", "items");
        Assert.Contains("Walkie follow teleport: target=Host", log);
        Assert.Contains("Walkie Talkie at (40, 1.3, 1.7)", log); // below her eyes (1.5 m)
    }

    /// <summary>The Influencer holds walkie 1, so she is in walkie 2, left on the floor (or on a shelf) 20 m ahead.</summary>
    static HostRun InWalkie(string shelf)
    {
        var run = new HostRun();
        run.Grant(Influencer);
        // With no shelf, walkie 2 is dropped at floor height 19.5 ahead; with a shelf the host
        // drops it 2 higher. The host then returns to the origin with walkie 1, and the walker W
        // is placed at 28, beyond the dropped walkie.
        run.Run("wait 1", shelf, "move Host 0 " + (shelf == "" ? 0 : 2) + " 19.5", "draw Host 2", "release Host", "wait 1", "move Host 0 0 0", "draw Host 1", "walker W 0 0.5 28");
        return run;
    }

    [Fact]
    public void InfluencersVoiceDrawsEnemiesHerRemoteWalkieSeesToIt()
    {
        using var run = InWalkie("");
        var log = run.Run("speak Host 2", "enemies");
        // Her voice through walkie 2 sends W to investigate. W walks from 28 to 21, and after 8
        // seconds it is back to Roaming.
        Assert.Matches(@"Influencer target: Enemy - W \[\d+\] acquired", log);
        Assert.Contains("W: Investigate (0.00, 0.00, 0.00); health 100/100; stun 0.0; at 0.00 0.50 21.", log);
        Assert.Contains("W: Roaming", run.Run("wait 8", "enemies"));
    }

    [Fact]
    public void EnemiesCannotBeDrawnToAWalkieOnAShelf()
    {
        using var run = InWalkie("wall 0 1 20 2 2 2");
        var log = run.Run("speak Host 2", "enemies");
        // On a shelf, walkie 2 is out of reach, so W gets no destination and stays at 28.
        Assert.Matches(@"Enemy - W \[\d+\] walkie above or outside reachable ground", log);
        Assert.Matches(@"Enemy - W \[\d+\] no reachable destination", log);
        Assert.Contains("at 0.00 0.50 28.00", log);
    }

    [Fact]
    public void ALuredEnemyHitTwiceIsFreedAndStaysImmune()
    {
        using var run = InWalkie("");
        // The first strike leaves W lured. The second frees it, with 80 health left, and another
        // message through walkie 1 no longer draws it.
        Assert.Contains("W: Investigate", run.Run("speak Host 1", "strike Host W 10", "enemies"));
        Assert.Contains("W: Roaming; health 80/100; stun 0.0; at 0.00 0.50 24.", run.Run("strike Host W 10", "speak Host 1", "enemies"));
    }
}
