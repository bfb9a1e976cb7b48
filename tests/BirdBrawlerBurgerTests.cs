/*
 * Xunit tests check the Bird, Brawler and Burger roles through scripted HostRun commands. Granted
 * adds Alice, walks the F8 panel to the role and confirms it on the host's own row, since it
 * presses no DownArrow. Each check compares the body, state, enemy or save text that Run returns
 * with the role's effect, and many tests run the same command on Alice to show that a player
 * without the role keeps the usual behaviour.
 */
using Xunit;

namespace GuestMedic.Tests;

public class BirdBrawlerBurgerTests
{
    /// <summary>
    /// Panel positions, counted as RightArrow presses from the first role.
    /// </summary>
    const int Bird = 3, Brawler = 4, Burger = 5;

    /// <summary>Starts with Alice in the room and grants the role to the host from the F8 panel.</summary>
    static HostRun Granted(int role)
    {
        var run = new HostRun();
        var keys = new List<string> { "players Alice", "frames 5", "key F8", "frames 1" };
        // Each key is followed by one frame, so every press is read on its own frame.
        for (int i = 0; i < role; i++) keys.AddRange(new[] { "key RightArrow", "frames 1" });
        keys.AddRange(new[] { "key Return", "frames 5" });
        run.Run(keys.ToArray());
        return run;
    }

    [Fact]
    public void BirdGetsAnExtraJumpAndWingsThatNeverReachTheSave()
    {
        using var run = Granted(Bird);
        // The role adds ExtraJump 1 and TumbleWings 56 on top of the host's empty upgrades.
        Assert.Contains("[State] Host: role [Bird]; health 100/100; upgrades ExtraJump 1, TumbleWings 56", run.Run("state Host"));
        // The save shows no upgrades while the state still lists them, so role upgrades live only
        // in the run.
        Assert.Contains("[Save] Host: upgrades none", run.Run("save"));
        Assert.Contains("upgrades ExtraJump 1, TumbleWings 56", run.Run("state Host"));
    }

    [Fact]
    public void BirdTumblingInMidAirFliesWithoutGravityForFifteenSecondsSteeredByInput()
    {
        using var run = Granted(Bird);
        var flying = run.Run("tumble Host", "hold W 0.5", "frames 30", "body Host");
        // The regex needs gravity off and a forward z velocity that starts between 0.1 and 0.9.
        Assert.Matches(@"\[Body\] Host: tumbling, airborne, gravity off, velocity [-0-9.]+ [-0-9.]+ 0\.[1-9]", flying);
        Assert.Contains("gravity off", run.Run("wait 14", "body Host"));
        // Gravity is still off after about 14.5 s and back on at about 16 s, which brackets the
        // fifteen-second flight.
        Assert.Contains("gravity on", run.Run("wait 1.5", "body Host"));
        // Without forward input a tumble never opens the flight.
        using var still = Granted(Bird);
        Assert.Contains("gravity on", still.Run("tumble Host", "frames 30", "body Host"));
    }

    [Fact]
    public void BirdSteersInTheAirTowardTheInputKeepingItsSpeed()
    {
        using var run = Granted(Bird);
        // The jump launches along z at 5, and holding D turns the motion so it reads 4.9x along x,
        // 0 vertical and under 1 along z: the speed is kept while the direction follows the input.
        Assert.Matches(@"moving 4\.9\d 0\.00 0\.\d\d", run.Run("jump Host 0 0 5", "hold D 0.6", "frames 30", "body Host"));
    }

    [Fact]
    public void BirdTumbleExitIsDroppedWhileSteeringAndReplayedWhenStill()
    {
        using var run = Granted(Bird);
        run.Run("tumble Host", "hold W 1", "frames 10");
        // The untumble request comes while W is still held, so the body is still tumbling 20
        // frames later.
        Assert.Contains("Host: tumbling", run.Run("untumble Host", "frames 20", "body Host"));
        Assert.Contains("Host: tumbling", run.Run("frames 30", "untumble Host", "frames 5", "body Host"));
        // The request made after the hold takes effect a few frames later, and the host is
        // standing.
        Assert.Contains("Host: standing", run.Run("frames 10", "body Host"));
    }

    [Fact]
    public void BirdTakesNoFallDamageButAPitStillKills()
    {
        using var run = Granted(Bird);
        // The same 30-unit landing costs the Bird nothing and Alice 30, and a pit kills the Bird
        // anyway.
        Assert.Contains("health 100/100", run.Run("land Host 30", "state Host"));
        Assert.Contains("health 70/100", run.Run("land Alice 30", "state Alice"));
        Assert.Contains("health 0/100 (dead)", run.Run("pit Host", "state Host"));
    }

    [Fact]
    public void BirdTakesTenPercentMoreDamage()
    {
        using var run = Granted(Bird);
        // The same 20 damage costs the Bird 22 and Alice 20.
        Assert.Contains("health 78/100", run.Run("hurt Host 20", "state Host"));
        Assert.Contains("health 80/100", run.Run("hurt Alice 20", "state Alice"));
    }

    [Fact]
    public void BrawlerTumbleChainRaisesEachHitAndStunsWithoutSelfDamageAtTheTop()
    {
        using var run = Granted(Brawler);
        run.Run("enemy Duck 1000", "tumble Host");
        // The first chain hit deals 35 and stuns for 2.0 s, and it costs the host 5 health.
        Assert.Contains("[Enemy] Duck: health 965/1000; Stunned 2.0s", run.Run("tumblehit Host Duck", "enemystate Duck"));
        Assert.Contains("health 95/100", run.Run("state Host"));
        // The second hit deals 40 and stuns for 3.0 s.
        Assert.Contains("health 925/1000; Stunned 3.0s", run.Run("wait 1", "tumblehit Host Duck", "enemystate Duck"));
        run.Run("wait 1", "tumblehit Host Duck", "wait 1", "tumblehit Host Duck", "wait 1", "tumblehit Host Duck");
        // Hits three to five take a further 195 in all, and the stun stops rising at 4.0 s.
        Assert.Contains("health 730/1000; Stunned 4.0s", run.Run("enemystate Duck"));
        // The sixth hit deals 100; the host ends at 80, so later hits stop costing health.
        Assert.Contains("health 630/1000", run.Run("wait 1", "tumblehit Host Duck", "enemystate Duck"));
        Assert.Contains("health 80/100", run.Run("state Host"));
    }

    [Fact]
    public void TumbleHitsOfOthersAndOnBeamersFollowTheNativeRules()
    {
        using var run = Granted(Brawler);
        run.Run("enemy Duck 1000", "tumble Alice");
        // Alice's tumble hit deals the usual 10 and does not stun.
        Assert.Contains("[Enemy] Duck: health 990/1000; Roaming", run.Run("tumblehit Alice Duck", "enemystate Duck"));
        run.Run("enemy Beam 1000 0 0 9 Beamer", "tumble Host");
        // On a Beamer the Brawler's hit still deals 35 but leaves the enemy Roaming.
        Assert.Contains("[Enemy] Beam: health 965/1000; Roaming", run.Run("tumblehit Host Beam", "enemystate Beam"));
    }

    [Fact]
    public void BrawlerMeleeComboAddsTenTwentyThirtyAndLapsesAfterThreeSeconds()
    {
        using var run = Granted(Brawler);
        run.Run("enemy Ox 1000");
        var hits = run.Run("swing Host Ox", "swing Host Ox", "swing Host Ox", "swing Host Ox");
        Assert.Equal(new[] { "970", "930", "880", "850" }, System.Text.RegularExpressions.Regex.Matches(hits, @"health (\d+)/").Select(m => m.Groups[1].Value));
        // After a four-second pause the combo has lapsed, so the next hit adds 10 again (850 to
        // 820).
        Assert.Contains("health 820/1000", run.Run("wait 4", "swing Host Ox"));
        Assert.Contains("health 980/1000", run.Run("enemy Elk 1000 10 0 5", "swing Alice Elk"));
    }

    [Fact]
    public void BrawlerGunshotsDealEightyPercent()
    {
        using var run = Granted(Brawler);
        // A gunshot deals 8 from the Brawler and 10 from Alice.
        Assert.Contains("health 992/1000", run.Run("enemy Gnu 1000", "shoot Host Gnu", "enemystate Gnu"));
        Assert.Contains("health 990/1000", run.Run("enemy Elk 1000 10 0 5", "shoot Alice Elk", "enemystate Elk"));
    }

    [Fact]
    public void BurgerWithoutTheHeadCosmeticGetsNoBatteryAndHealsNobody()
    {
        using var run = Granted(Burger);
        // Alice at 20 grabs the tumbling host, but without the cosmetic nothing happens in 2.5 s.
        run.Run("hurt Alice 80", "tumble Host", "grab Alice Host", "wait 2.5");
        Assert.Contains("[State] Host: role [Burger]; health 100/100; upgrades none", run.Run("state Host"));
        Assert.Contains("health 20/100", run.Run("state Alice"));
    }

    [Fact]
    public void BurgerHeldWhileTumblingHealsAlliesAtItsOwnCostWithOneInstantHealAStage()
    {
        using var run = Granted(Burger);
        // Wearing the Burger cosmetic adds DeathHeadBattery 30.
        Assert.Contains("upgrades DeathHeadBattery 30", run.Run("wear Host Burger", "state Host"));
        run.Run("hurt Alice 80", "tumble Host", "grab Alice Host");
        // The instant heal on grabbing gives Alice 50 (20 to 70) and costs the host 15 (100 to
        // 85).
        Assert.Contains("health 85/100", run.Run("state Host"));
        Assert.Contains("health 70/100", run.Run("state Alice"));
        run.Run("wait 2.5");
        // Over 2.5 s of holding, Alice gains 20 more (to 90) and the host pays 6 more (to 79).
        Assert.Contains("health 79/100", run.Run("state Host"));
        Assert.Contains("health 90/100", run.Run("state Alice"));
        run.Run("release Alice", "hurt Alice 50", "grab Alice Host", "frames 5");
        // A second grab in the same stage gives no instant heal, so Alice stays at 40.
        Assert.Contains("health 40/100", run.Run("state Alice"));
        // The cosmetic's battery upgrade is not saved, and taking the cosmetic off removes it.
        Assert.Contains("[Save] Host: upgrades none", run.Run("save"));
        Assert.Contains("upgrades none", run.Run("unwear Host Burger", "state Host"));
    }

    [Fact]
    public void BurgerTooWeakToPaySaysSoAndHealsNobody()
    {
        using var run = Granted(Burger);
        // The host is left at 3 health, too little to pay for a heal.
        var said = run.Run("wear Host Burger", "hurt Alice 80", "hurt Host 97", "tumble Host", "grab Alice Host", "wait 2.5");
        Assert.Contains("[Speech] Host: Not enough health", said);
        Assert.Contains("health 3/100", run.Run("state Host"));
        Assert.Contains("health 20/100", run.Run("state Alice"));
    }

    [Fact]
    public void DeadBurgerHeadHealsItsHoldersThreeASecondForFree()
    {
        using var run = Granted(Burger);
        // The host is dead and Alice starts at 50; 3.1 s of holding brings her to 59, three heals
        // of 3 each, and the dead head pays nothing.
        run.Run("wear Host Burger", "hurt Host 200", "hurt Alice 50", "grab Alice Host", "wait 3.1");
        Assert.Contains("health 0/100 (dead)", run.Run("state Host"));
        Assert.Contains("health 59/100", run.Run("state Alice"));
    }
}
