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
