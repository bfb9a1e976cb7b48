/*
 * Runs in-process HostRun sessions for the Scout (role 6), Trapper (role 7) and Bomber (role 8),
 * asserting on returned output, the accumulated log and live game objects. Each test builds its
 * own HostRun inside a using block. Grant starts the session with a second player and picks the
 * role from the host panel. Later Run calls drive enemies, items and timers; some asserts query
 * Unity objects or StatsManager directly.
 */
using Xunit;

namespace GuestMedic.Tests;

public class ScoutTrapperBomberTests
{
    /// <summary>Alice joins; the host opens the panel, picks the role (RightArrow × role) and grants it to itself.</summary>
    static string[] Grant(int role) =>
        new[] { "players Alice", "frames 5", "key F8", "frames 1" }
            .Concat(Enumerable.Repeat(new[] { "key RightArrow", "frames 1" }, role).SelectMany(k => k))
            .Concat(new[] { "key Return", "frames 30" }).ToArray();

    [Fact]
    public void ScoutTrackerNamesTheNearestEnemyAndInteractSwitchesToValuables()
    {
        using var run = new HostRun();
        run.Run(Grant(6));
        // Duck and Gnome differ only in their first coordinate, 9 against 3, so the tracker should
        // name the nearer Gnome.
        run.Run("enemy Duck 100 9 0 0", "enemy Gnome 100 3 0 0", "frames 60");
        Assert.Contains("[Speech] Host: Gnome", run.Run("draw Host 1", "frames 60"));
        Assert.Contains("[Speech] Host: Switching to valuable detection", run.Run("interact Host", "frames 60"));
        Assert.Contains("[Speech] Host: Switching to enemy detection", run.Run("interact Host", "frames 60"));
        // run.Log holds every line of the session, so this checks that Duck was never named at any
        // point.
        Assert.DoesNotContain("Duck", run.Log);
    }

    [Fact]
    public void AnotherPlayerGrabbingTheScoutTrackerIsToldOffAndLetGo()
    {
        using var run = new HostRun();
        run.Run(Grant(6));
        Assert.Contains("[Speech] Alice: Only the Scout can hold this.", run.Run("frames 60", "draw Host 1", "grab Alice ItemTrackerValuable", "frames 5"));
    }

    [Fact]
    public void ScoutUnseenHitsDealHalfAgainAsMuchAndSeenHitsDoNot()
    {
        using var run = new HostRun();
        run.Run(Grant(6));
        run.Run("enemy Gnome 100 3 0 0");
        // An unseen 10-point strike removes 15 (100 to 85). After "spot" the Gnome is chasing, and
        // the same strike removes a plain 10 (85 to 75).
        Assert.Contains("Gnome: Roaming; health 85/100", run.Run("strike Host Gnome 10", "enemies"));
        Assert.Contains("Gnome: ChaseBegin; health 75/100", run.Run("spot Gnome Host", "strike Host Gnome 10", "enemies"));
    }

    [Fact]
    public void ScoutSpeechDrawsNoEnemyWhileAnotherPlayersDoes()
    {
        using var run = new HostRun();
        run.Run(Grant(6));
        run.Run("enemy Duck 100 5 0 0");
        Assert.Contains("Duck: Roaming", run.Run("chat Host hello there", "frames 5", "enemies"));
        Assert.Contains("Duck: Investigate", run.Run("chat Alice hello there", "frames 5", "enemies"));
    }

    [Fact]
    public void ScoutHidesOneSpeedLevelUntilTheRoleIsCleared()
    {
        using var run = new HostRun();
        run.Run(Grant(6));
        // Two Speed upgrades are bought but only one shows while the host is Scout. After
        // Backspace in the panel clears the role, both show.
        Assert.Contains("upgrades Speed 1", run.Run("upgrade Host Speed", "upgrade Host Speed", "frames 5", "state Host"));
        Assert.Contains("Cleared Guest-Role role from Host", run.Run("key F8", "frames 2", "key Backspace", "frames 5"));
        Assert.Contains("upgrades Speed 2", run.Run("state Host"));
    }

    [Fact]
    public void TrapperLookingDownAndCrouchingPlacesACopyAndAnnouncesTheRest()
    {
        using var run = new HostRun();
        run.Run(Grant(7));
        // Looking down 80 and crouching places a copy; the "5" speech is the count that follows
        // this first placement.
        var placed = run.Run("give Host ItemMineExplosive 1", "look Host 80", "crouch Host on", "wait 1");
        Assert.Contains("[Speech] Host: 5", placed);
        Assert.Contains("Trapper placed armed inventory mine for Host", placed);
    }

    [Fact]
    public void TrapperSixthCopyUsesUpTheOriginal()
    {
        using var run = new HostRun();
        run.Run(Grant(7));
        run.Run("give Host ItemMineExplosive 1", "look Host 80");
        // Each round releases the crouch and waits 5 frames, so every crouch starts a new
        // placement. After six rounds, the countdown must have reached 0 and the original mine be
        // used up.
        for (int i = 0; i < 6; i++) run.Run("crouch Host on", "wait 1", "crouch Host off", "frames 5");
        Assert.Contains("[Speech] Host: 1", run.Log);
        Assert.Contains("[Speech] Host: 0", run.Log);
        // These two asserts check that no equippable item is still equipped and that the host's
        // first inventory slot is empty.
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ItemEquippable>(), e => e.IsEquipped());
        Assert.Empty(StatsManager.instance.playerInventorySpot1);
    }

    [Fact]
    public void TrapperWithNoTrapInTheInventoryPlacesNothing()
    {
        using var run = new HostRun();
        run.Run(Grant(7));
        Assert.DoesNotContain("Trapper placed", run.Run("look Host 80", "crouch Host on", "wait 1"));
    }

    [Fact]
    public void TrapperPlacedCopyLuresANearbyEnemyThatThenIgnoresThePlayer()
    {
        using var run = new HostRun();
        run.Run(Grant(7));
        run.Run("enemy Gnome 100 4 0 0", "give Host ItemMineExplosive 1", "look Host 80", "crouch Host on", "wait 1", "frames 10");
        // Even after the Gnome spots the host, it keeps investigating the point near the placed
        // mine instead of chasing.
        Assert.Contains("Gnome: Investigate (0.00, 0.04, 0.30)", run.Run("spot Gnome Host", "enemies"));
    }

    [Fact]
    public void TrapperWithNoTrapGetsOneFromTheTruck()
    {
        using var run = new HostRun();
        run.Run(Grant(7));
        // Stocking the truck with a stun mine is enough for the Trapper, who has none, to be
        // handed one within 2 seconds.
        Assert.Contains("Trapper transferred truck stock to Host.", run.Run("truck ItemMineStun", "wait 2"));
        Assert.Contains("Trapper placed armed inventory mine for Host; mine=ItemMineStun", run.Run("look Host 80", "crouch Host on", "wait 1"));
    }

    [Fact]
    public void TrapperGunHitsDealSlightlyLessThanAnotherPlayers()
    {
        using var run = new HostRun();
        run.Run(Grant(7));
        run.Run("enemy Gnome 100 3 0 0");
        // The same 20-point gun strike removes 18 for the Trapper (100 to 82) but the full 20 for
        // Alice (82 to 62).
        Assert.Contains("health 82/100", run.Run("strike Host Gnome 20 gun", "enemies"));
        Assert.Contains("health 62/100", run.Run("strike Alice Gnome 20 gun", "enemies"));
    }

    [Fact]
    public void BomberWithNoGrenadeAnywhereGetsOneDeliveredAfter300Seconds()
    {
        using var run = new HostRun();
        run.Run(Grant(8));
        // Nothing arrives by 290 seconds, and the delivery appears by 320, bracketing the
        // 300-second mark.
        Assert.DoesNotContain("supply delivered", run.Run("wait 290"));
        Assert.Contains("Bomber 300-second supply delivered to Host.", run.Run("wait 30"));
    }

    [Fact]
    public void BomberAngryFaceCountsDownExplodesAndAKillRevivesThem()
    {
        using var run = new HostRun();
        run.Run(Grant(8));
        // Gnome and Ox sit on either side of the host; Ox's 1000 health lets it survive the blast
        // and show the damage taken.
        run.Run("enemy Gnome 100 1 0 0", "enemy Ox 1000 -1 0 0");
        var blast = run.Run("expression Host Angry", "wait 4", "enemies");
        Assert.Contains("[Speech] Host: Self-destruct in 3", blast);
        // One blast of 410 (full health) hits each enemy once.
        Assert.Contains("Ox: Roaming; health 590/1000", blast);
        Assert.Contains("Bomber explosion killed an enemy; revival scheduled in 2 seconds.", blast);
        Assert.Contains("Gnome: Despawn; health 0/100 (dead)", blast);
        // The revival is due 2 seconds after the kill, so waiting 3 seconds covers it.
        Assert.Contains("Bomber automatic revival: Host; count=1; hp=100", run.Run("wait 3"));
        Assert.Contains("health 100/100", run.Run("state Host"));
    }

    [Fact]
    public void BomberKilledByAnEnemySetsItOffAndTakesMoreDamage()
    {
        using var run = new HostRun();
        run.Run(Grant(8));
        // A 10-point hit leaves 88, so the Bomber takes 12.
        Assert.Contains("health 88/100", run.Run("hurt Host 10", "state Host"));
        run.Run("enemy Gnome 100 1 0 0");
        // A lethal 200-point hit from the Gnome sets off the Bomber, and the explosion kills the
        // Gnome.
        Assert.Contains("Bomber explosion killed an enemy", run.Run("hurt Host 200 Gnome", "frames 5"));
    }
}
