/*
 * Xunit tests check the Blader, Eater, Zombie and Muscle roles (panel indexes 9 to 12). Granted
 * adds Alice and Bob, runs any setup commands, grants the role to the host's own row and closes
 * the panel with Escape. Two tests call run.Grant with a row to give the role to a guest, so that
 * the host-side rules are checked for another player. Assertions compare the enemy, holding,
 * state, point and speech text from Run or run.Log.
 */
using Xunit;

namespace GuestMedic.Tests;

public class BladerEaterZombieMuscleTests
{
    /// <summary>Starts the host with Alice and Bob, runs `before`, then grants panel role `role` to the host's own player.</summary>
    static HostRun Granted(int role, params string[] before)
    {
        var run = new HostRun();
        run.Run("players Alice Bob");
        run.Run(before);
        run.Run("frames 5", "key F8");
        for (int i = 0; i < role; i++) run.Run("key RightArrow");
        // Return grants the role and Escape closes the panel; the 60 frames let the role's sword
        // spawn and equip before the test goes on.
        run.Run("key Return", "key Escape", "frames 60");
        return run;
    }

    [Fact]
    public void BladerTwinSwordsHitForLessStunAndDealOneWhenEmpty()
    {
        using var run = Granted(9);
        Assert.Contains("Blader dedicated sword spawned for Host", run.Log);
        Assert.Contains("[Holding] Host: Item Melee Sword", run.Run("holding Host"));
        // The twin swords take 40 of 100 from a Medium enemy and stun it.
        Assert.Contains("health 60/100; state Stunned", run.Run("enemy E Medium 0 1 3 100", "swing Host E", "enemy E"));
        // Each twin sword that lands deals 1.
        Assert.Matches("health 5[89]/100", run.Run("battery Host 0", "frames 60", "swing Host E", "enemy E"));
        // A type above Hidden is not stunned by the twin swords.
        Assert.Contains("health 99/100; state Roaming", run.Run("enemy C Custom 0 1 6 100", "frames 60", "swing Host C", "enemy C"));
    }

    [Fact]
    public void OnlyTheBladerCanHoldTheTwinSwords()
    {
        using var run = Granted(9);
        // held:Host aims Alice's grab at whatever the host is holding.
        Assert.Contains("[Speech] Alice: Only the Blader can hold this.", run.Run("grab Alice held:Host", "frames 5"));
        Assert.Contains("[Holding] Alice: nothing", run.Run("holding Alice"));
    }

    [Fact]
    public void AGuestBladersTwinSwordIsNotHandedToTheHost()
    {
        using var run = new HostRun();
        run.Run("players Alice Bob", "frames 5");
        // Row 1 is Alice, so the role goes to a guest.
        run.Grant(9, row: 1);
        var twins = run.Run("frames 120", "holding Host", "holding Alice");
        Assert.DoesNotContain("[Speech] Host: Only the Blader can hold this.", run.Log);
        Assert.Contains("[Holding] Host: nothing", twins);
        Assert.Contains("[Holding] Alice: Item Melee Sword", twins);
    }

    [Fact]
    public void BladerGunshotsDealLess()
    {
        using var run = Granted(9);
        // A gunshot deals 8 from the Blader and 10 from Alice.
        Assert.Contains("health 92/100", run.Run("enemy Gnu 100", "shoot Host Gnu", "enemystate Gnu"));
        Assert.Contains("health 90/100", run.Run("enemy Elk 100 10 0 5", "shoot Alice Elk", "enemystate Elk"));
    }

    [Fact]
    public void ClosingTheEyesRecallsTheDroppedSword()
    {
        using var run = Granted(9);
        // A grab with no target makes the host drop the held sword.
        run.Run("grab Host", "frames 50");
        Assert.Contains("Blader sword recalled for Host", run.Run("expression Host 4", "frames 30"));
        Assert.Contains("[Holding] Host: Item Melee Sword", run.Run("holding Host"));
    }

    [Fact]
    public void NormalSwordDealsMoreInTheBladersHands()
    {
        using var run = Granted(9);
        // A stock sword deals 60 in the Blader's hands, where the twin swords dealt 40.
        run.Run("grab Host", "spawn Stock Item_Melee_Sword 0 1 8", "grab Host Stock", "enemy E Medium 0 1 3 100", "swing Host E");
        Assert.Contains("health 40/100", run.Run("enemy E"));
    }

    /// <summary>
    /// Joy turned on and then off is the command pair that makes the Eater eat or report its stored
    /// value.
    /// </summary>
    const string Joy = "expression Host 6", JoyOff = "expression Host off 6";

    [Fact]
    public void EaterEatsASmallValuableAndCashesItInAtTheExtractionPoint()
    {
        using var run = Granted(10);
        Assert.Contains("[Speech] Host: $1,234", run.Run("valuable Vase Small 1234 0 1 1", "grab Host Vase", Joy, JoyOff, "frames 60"));
        // The point at (10, 0, 0) needs 1000; once the host walks in, the stored 1234 counts as
        // haul and completes it.
        Assert.Contains("[Point] Complete; haul 1234/1000; currency 1", run.Run("point 10 0 0 1000", "extract", "move Host 10 0 0", "frames 400", "point"));
        // After the cash-in the stored value reads $0.
        Assert.Contains("[Speech] Host: $0", run.Run("grab Host", Joy, JoyOff, "frames 5"));
    }

    [Fact]
    public void EaterLeavesLargeValuablesAndRefusesMoreThanItHolds()
    {
        using var run = Granted(10);
        // The Big piano is not eaten, so the next report still reads $0.
        run.Run("valuable Piano Big 5000 0 1 1", "grab Host Piano", Joy, JoyOff, "frames 60", "grab Host");
        Assert.Contains("[Speech] Host: $0", run.Run(Joy, JoyOff, "frames 5"));
        run.Run("valuable Gold Tiny 29000 0 1 3", "grab Host Gold", Joy, JoyOff, "frames 60");
        // With 29000 already stored, the 1234 vase is refused.
        Assert.Contains("[Speech] Host: I'm stuffed", run.Run("valuable Vase Small 1234 0 1 1", "grab Host Vase", Joy, JoyOff, "frames 20"));
    }

    [Fact]
    public void EaterDeathHalvesTheStoredValue()
    {
        using var run = Granted(10);
        run.Run("valuable Vase Small 1234 0 1 1", "grab Host Vase", Joy, JoyOff, "frames 60");
        // Death halves the stored 1234 to 617.
        Assert.Contains("Eater death: remaining stored value $617", run.Run("die Host", "frames 5"));
    }

    [Fact]
    public void EaterHidesTwoStrengthLevelsWhileTheRoleLasts()
    {
        // GrabStrength 3 shows as Strength 1 while the role lasts.
        using var run = Granted(10, "upgrade Host GrabStrength 3");
        Assert.Contains("upgrades Strength 1", run.Run("state Host"));
    }

    [Fact]
    public void ZombieHeadBatteryLastsLongerAndItsJumpChargesTwiceAsFast()
    {
        using var run = Granted(11);
        Assert.Contains("upgrades DeathHeadBattery 100", run.Run("state Host"));
        // After dying, one second of held Space charges the head's jump to 0.40.
        Assert.Contains("jump charge 0.40", run.Run("die Host", "frames 10", "hold Space 1", "frames 10", "head Host"));
    }

    [Fact]
    public void ZombieHeadHurtsEnemiesItTouchesAndStunsOnAStrongHit()
    {
        using var run = Granted(11);
        run.Run("enemy E Medium 0 1 5 100", "enemy F Medium 8 1 5 100", "enemy C Medium 16 1 5 100 EnemyBeamer");
        // Touching the head while alive does nothing.
        Assert.Contains("health 100/100", run.Run("headhit Host E 1", "enemy E"));
        // A weak touch from the dead head deals 20 and does not stun.
        Assert.Contains("health 80/100; state Roaming", run.Run("die Host", "frames 10", "headhit Host E 1", "enemy E"));
        // Another 5 follows within 2.1 s.
        Assert.Contains("health 75/100", run.Run("wait 2.1", "enemy E"));
        // A touch with strength 3 deals 30 and stuns.
        Assert.Contains("health 70/100; state Stunned", run.Run("headhit Host F 3", "enemy F"));
        // A Clown is never stunned.
        Assert.Contains("health 70/100; state Roaming", run.Run("headhit Host C 3", "enemy C"));
    }

    [Fact]
    public void AlliesHoldingTheZombieHeadTakeSmallDamage()
    {
        using var run = Granted(11);
        // Holding the dead host's head for 4.1 s costs Alice 2 health.
        Assert.Contains("Alice: role none; health 98/100", run.Run("die Host", "frames 10", "grab Alice head:Host", "wait 4.1", "state Alice"));
    }

    [Fact]
    public void MuscleHoldsAHeavyEnemyThatShakesOthersOff()
    {
        using var run = Granted(12);
        // After 5 s the host still holds H, while Alice's grab on K has come loose.
        var held = run.Run("enemy H Heavy 0 1 3 100", "enemy K Heavy 4 1 3 100", "grab Host H", "grab Alice K", "wait 5", "holding Host", "holding Alice");
        Assert.Contains("[Holding] Host: Rigidbody", held);
        Assert.Contains("[Holding] Alice: nothing", held);
    }

    [Fact]
    public void MuscleIsStrongCrushesTicksAndGnomesAndIsNotKnockedBackByOvercharge()
    {
        using var run = Granted(12);
        Assert.Contains("upgrades Strength 20", run.Run("state Host"));
        // Grabbing a Tick or a Gnome kills it within 5 frames.
        Assert.Contains("T: health 0/100 (dead)", run.Run("enemy T Tick 0 1 3 100 EnemyTick", "grab Host T", "frames 5", "enemy T"));
        Assert.Contains("G: health 0/100 (dead)", run.Run("grab Host", "enemy G Light 0 1 6 100 EnemyGnome", "grab Host G", "frames 5", "enemy G"));
        // The host is holding a Heavy enemy when it overcharges, and it stays on its feet.
        var overcharge = run.Run("grab Host", "enemy M Heavy 0 1 9 100", "grab Host M", "overcharge Host", "frames 100");
        Assert.Contains("[Tumble] Host: on their feet", overcharge);
        Assert.Contains("[Speech] Host: Mighty muscles never flinch!", overcharge);
    }

    [Fact]
    public void AGuestMuscleIsNotKnockedBackByHerOwnOvercharge()
    {
        using var run = new HostRun();
        run.Run("players Alice Bob", "frames 5");
        // Row 2 is Bob, so the guest overcharges with no enemy held.
        run.Grant(12, row: 2);
        var overcharge = run.Run("overcharge Bob", "frames 100");
        Assert.Contains("[Tumble] Bob: on their feet", overcharge);
        Assert.Contains("[Speech] Bob: Mighty muscles never flinch!", overcharge);
    }

    [Fact]
    public void AMuscleAloneOnAnEnemyOverchargesItAsFourGrabbersFromMoonTwo()
    {
        using var run = Granted(12);
        // On moon 1 a lone grab is an ordinary hold.
        var moon1 = run.Run("moon 1", "enemy M Heavy 0 1 3 100", "grab Host M", "frames 10", "holding Host");
        Assert.DoesNotContain("IMPACT received", moon1);
        Assert.Contains("[Holding] Host: Rigidbody", moon1);
        // On moon 2 the same grab triggers IMPACT and leaves the host holding nothing.
        var moon2 = run.Run("grab Host", "moon 2", "grab Host M", "frames 10", "holding Host");
        Assert.Contains("IMPACT received", moon2);
        Assert.Contains("[Holding] Host: nothing", moon2);
    }

    [Fact]
    public void HoldingHeavyObjectsTooLongTiresTheMuscleUntilItRests()
    {
        using var run = Granted(12);
        // A small valuable is not heavy.
        Assert.Contains("Fatigue 0%", run.Run("valuable Vase Small 100 0 1 4", "grab Host Vase", "wait 5", "chat Host /c", "frames 5"));
        // Fifteen seconds holding a Big valuable raises fatigue to 50%.
        Assert.Contains("Fatigue 50%", run.Run("valuable Statue Big 3000 0 1 2", "grab Host Statue", "wait 15", "chat Host /c", "frames 5"));
        // Another 27 s makes the host tired, and the Strength upgrade is removed.
        var tired = run.Run("wait 27", "state Host");
        Assert.Matches("My muscles are getting fatigued|I'm going catabolic|I'm tired", tired);
        Assert.Contains("upgrades none", tired);
        // Letting go and resting for 41 s restores Strength 20.
        var rested = run.Run("grab Host", "wait 41", "state Host");
        Assert.Matches("I'm feeling pumped!|POWERRRR!!!|Back to training.", rested);
        Assert.Contains("upgrades Strength 20", rested);
    }

    [Fact]
    public void MuscleCannotHoldRangedWeapons()
    {
        using var run = Granted(12);
        // A handgun grab is refused with a speech line, and the host ends up holding nothing.
        Assert.Contains("[Speech] Host: I don't need weapons like this.", run.Run("spawn Gun Item_Gun_Handgun 0 1 2", "grab Host Gun", "frames 50"));
        Assert.Contains("[Holding] Host: nothing", run.Run("holding Host"));
    }
}
