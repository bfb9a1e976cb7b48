using Xunit;

namespace GuestMedic.Tests;

public class BladerEaterZombieMuscleTests
{
    /// <summary>Starts the host with Alice and Bob and grants panel role `role` to the host's own player.</summary>
    static HostRun Granted(int role)
    {
        var run = new HostRun();
        run.Run("players Alice Bob", "frames 5", "key F8");
        for (int i = 0; i < role; i++) run.Run("key RightArrow");
        run.Run("key Return", "key Escape", "frames 60");
        return run;
    }

    [Fact]
    public void BladerTwinSwordsHitForLessStunAndDealOneWhenEmpty()
    {
        using var run = Granted(9);
        Assert.Contains("Blader dedicated sword spawned for Host", run.Log);
        Assert.Contains("[Holding] Host: Item Melee Sword", run.Run("holding Host"));
        Assert.Contains("health 60/100; state Stunned", run.Run("enemy E Medium 0 1 3 100", "swing Host E", "enemy E"));
        Assert.Contains("health 59/100", run.Run("battery Host 0", "frames 60", "swing Host E", "enemy E"));
        // A type above Hidden is not stunned by the twin swords.
        Assert.Contains("health 99/100; state Roaming", run.Run("enemy C Custom 0 1 6 100", "frames 60", "swing Host C", "enemy C"));
    }

    [Fact]
    public void OnlyTheBladerCanHoldTheTwinSwords()
    {
        using var run = Granted(9);
        Assert.Contains("[Speech] Alice: Only the Blader can hold this.", run.Run("grab Alice held:Host", "frames 5"));
        Assert.Contains("[Holding] Alice: nothing", run.Run("holding Alice"));
    }

    [Fact]
    public void ClosingTheEyesRecallsTheDroppedSword()
    {
        using var run = Granted(9);
        run.Run("grab Host", "frames 50");
        Assert.Contains("Blader sword recalled for Host", run.Run("expression Host 4", "frames 30"));
        Assert.Contains("[Holding] Host: Item Melee Sword", run.Run("holding Host"));
    }

    [Fact]
    public void NormalSwordDealsMoreInTheBladersHands()
    {
        using var run = Granted(9);
        run.Run("grab Host", "spawn Stock Item_Melee_Sword 0 1 8", "grab Host Stock", "enemy E Medium 0 1 3 100", "swing Host E");
        Assert.Contains("health 40/100", run.Run("enemy E"));
    }
}
