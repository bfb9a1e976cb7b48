using Xunit;

namespace GuestMedic.Tests;

public class TraderRiderInfluencerTests
{
    const int Trader = 24, Rider = 25, Influencer = 26;

    [Fact]
    public void RiderTriplesTheVehiclesEnemyDamageOnlyForTheRider()
    {
        using var run = new HostRun();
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
        Assert.Contains("upgrades Stamina 1", run.Run("upgrade Host Stamina 2", "wait 1", "state Host"));
    }

    [Fact]
    public void RiderDrivesTheCartSheRidesFaster()
    {
        using var run = new HostRun();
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
        Assert.Contains("[Enemy] S: health 100/100; state Roaming", run.Run("enemy S 100 0 0 -19", "cart Host 0 0.1 0.5", "enemy S"));
        Assert.Contains("[Enemy] F: health 70/100; state Stunned", run.Run("enemy F 100 0 0 -12", "cart Host 0 1 2", "enemy F"));
    }

    [Fact]
    public void InfluencerChatRefillsNearbyAlliesStaminaButNotTheirOwnChat()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        Assert.Contains("Granted Influencer to Alice", run.Grant(Influencer, 1));
        Assert.Contains("Stamina 5/40", run.Run("energy 5", "chat Host hi", "energy"));
        Assert.Contains("Stamina 40/40", run.Run("chat Alice hello everyone", "energy"));
    }

    [Fact]
    public void EnemiesThatSeeTheInfluencerPreferHer()
    {
        using var run = new HostRun();
        Assert.Contains("Influencer AI: 1 enemy controllers bound.", run.Log);
        run.Run("players Alice", "enemy R 100 0 0 5 Runner");
        Assert.Contains("Enemy R targets Host; own target nobody", run.Run("see R Alice near", "see R Host near", "target R"));
        run.Grant(Influencer, 1);
        var log = run.Run("see R Alice near", "see R Host near", "target R");
        Assert.Contains("Enemy R targets Alice; own target Alice", log);
        Assert.DoesNotContain("Influencer target priority", log);
    }
}
