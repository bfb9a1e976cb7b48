/*
 * Exercises the Medic (role 0), Mechanic (1) and Tank (2) by granting them through the F8 panel
 * and scripting deaths, pits, drones, valuables, traps and enemy hits, then matching speech,
 * screen, state, drone and value lines. Granted sets up Alice and Bob and grants one role, with
 * optional commands that run before the players join. Most tests compare health or value numbers
 * against the role's multiplier, limit or cooldown. The last test grants all three roles in one
 * run to show that each ten-minute cooldown ends with its own notice.
 */
using Xunit;

namespace GuestMedic.Tests;

public class MedicMechanicTankTests
{
    /// <summary>Starts with Alice and Bob (and the commands `first`), then grants role 0/1/2 from the F8 panel to the player in row `row` (0 = Host).</summary>
    static HostRun Granted(int role, int row = 0, params string[] first)
    {
        var run = new HostRun();
        // Commands in first run before the players join, which the Tank test uses to buy Speed 3
        // first.
        var keys = new List<string>(first) { "players Alice Bob", "frames 5", "key F8" };
        // Role and row use separate arrows, with a frame between presses; here row 0 is the Host,
        // unlike CoreTests, where the Host is row 1.
        for (int i = 0; i < role; i++) keys.AddRange(new[] { "key RightArrow", "frames 1" });
        for (int i = 0; i < row; i++) keys.AddRange(new[] { "key DownArrow", "frames 1" });
        keys.AddRange(new[] { "key Return", "frames 5" });
        run.Run(keys.ToArray());
        return run;
    }

    [Fact]
    public void MedicRevivesAnAllyWhoseDeathHeadSheHoldsForTwoAndAHalfSeconds()
    {
        using var run = Granted(0);
        // A living ally's head cannot be used.
        Assert.DoesNotContain("Native revive issued", run.Run("grab Host Alice", "wait 3", "release Host"));
        // Alice dies and the host holds her head; 2 s falls short of the 2.5 s hold, so she stays
        // dead.
        run.Run("die Alice", "grab Host Alice", "wait 2");
        Assert.Contains("health 0/100 (dead)", run.Run("state Alice"));
        // One more second passes 2.5 s and revives her at 50 of 100.
        var revived = run.Run("wait 1", "state Alice", "screen");
        Assert.Contains("Native revive issued: Host -> Alice; requestedHP=50; additionalHealing=49", revived);
        Assert.Contains("[Speech] Host: Revived an ally.", revived);
        Assert.Contains("[Screen] Host revived Alice. Revival ready again in 10 minutes.", revived);
        Assert.Contains("[State] Alice: role none; health 50/100;", revived);
    }

    [Fact]
    public void APitContactBlocksRevivalFiveSecondsAndTheOneStockThenCoolsDown()
    {
        using var run = Granted(0);
        // The head fell into a pit: no revive until 5 s after, then the 2.5 s hold.
        run.Run("die Alice", "pit Alice", "grab Host Alice", "wait 6");
        Assert.Contains("health 0/100 (dead)", run.Run("state Alice"));
        // Eight seconds in total pass the 5 s block plus the 2.5 s hold.
        Assert.Contains("Native revive issued: Host -> Alice", run.Run("wait 2"));
        // The single stock is used up, so Bob stays dead.
        run.Run("die Bob", "grab Host Bob", "wait 3");
        Assert.Contains("health 0/100 (dead)", run.Run("state Bob"));
        // Contains checks only the prefix 59, so any remaining count in the 590s passes.
        Assert.Contains("[Speech] Host: Revival cooldown: 59", run.Run("chat Host /c"));
    }

    [Fact]
    public void MedicsDroneComesToHerHandsOnClosedEyesAndHealsNearbyAlliesAtThreeQuartersDrain()
    {
        using var run = Granted(0);
        Assert.Contains("in inventory of Host", run.Run("wait 1", "drone"));
        // Expression 4 recalls the drone to her hands within 20 frames.
        Assert.Contains("Medic drone recall requested by Host", run.Run("expression Host 4", "frames 20"));
        Assert.Contains("held by Host", run.Run("drone"));
        // Both allies drop from 100 to 60, then use switches the held drone on for 3 s.
        run.Run("expression Host off", "hurt Alice 40", "hurt Bob 40", "use Host", "wait 3");
        // Alice stands 2 m away, Bob 4 m; the native drain of 2/s for 3 s costs 4.5.
        var after = run.Run("state Alice", "state Bob", "drone");
        // Alice, within reach, gains 30; Bob, at 4 m, gains nothing.
        Assert.Contains("Alice: role none; health 90/100", after);
        Assert.Contains("Bob: role none; health 60/100", after);
        // 2 × 3 × 0.75 = 4.5, leaving the battery at 95.5 of 100.
        Assert.Contains("[Drone] battery 95.5; on True; held by Host", after);
    }

    [Fact]
    public void AGuestMedicSwitchesHerDroneOnAndItHealsAllies()
    {
        // Row 1 makes Alice the Medic; she recalls and uses the drone on her own side, healing the
        // host from 60 to 90.
        using var run = Granted(0, row: 1);
        run.Run("wait 1", "expression Alice 4", "frames 20", "expression Alice off", "hurt Host 40", "use Alice", "wait 3");
        Assert.Contains("Host: role none; health 90/100", run.Run("state Host"));
    }

    [Fact]
    public void OnlyTheMedicCanHoldTheDrone()
    {
        using var run = Granted(0);
        run.Run("expression Host 4", "frames 20", "release Host");
        // After the Medic lets go, Alice's grab is refused and the drone has no holder.
        var denied = run.Run("grab Alice drone", "frames 2", "drone");
        Assert.Contains("[Speech] Alice: Only the Medic can hold this.", denied);
        Assert.Contains("held by ;", denied);
    }

    [Fact]
    public void MedicsMeleeDamageToEnemiesIsCutToEightyPercent()
    {
        using var run = Granted(0);
        // A bat swing by the Medic leaves the target at 84, a hit of 16; Alice's swing then takes
        // 20, down to 64, so 16 is 80% of 20.
        Assert.Contains("health 84/100", run.Run("grab Host bat", "swing Host"));
        Assert.Contains("health 64/100", run.Run("release Host", "grab Alice bat", "swing Alice"));
    }

    [Fact]
    public void MechanicRepairsAHeldDamagedValuableOnlyWithTheRepairExpression()
    {
        using var run = Granted(1);
        // Expression 3 without holding the vase repairs nothing, so it stays at 970.
        run.Run("loot vase 1000", "bump vase 40", "expression Host 3", "wait 2");
        Assert.Contains("[Value] vase: 970/1000", run.Run("value vase"));
        // Holding the vase without the expression repairs nothing either.
        run.Run("expression Host off", "grab Host vase", "wait 2");
        Assert.Contains("[Value] vase: 970/1000", run.Run("value vase"));
        // Only holding and the expression together restore the full value.
        Assert.Contains("[Value] vase: 1000/1000", run.Run("expression Host 3", "wait 3", "value vase"));
    }

    [Fact]
    public void MechanicSaysRepairingOnceForEachHeldValuableSheRepairs()
    {
        using var run = Granted(1);
        var first = run.Run("loot vase 1000", "loot jar 1000", "bump vase 100", "bump jar 100", "grab Host vase", "expression Host 3", "wait 3");
        // During 3 s of repair, the speech appears on exactly one output line.
        Assert.Single(first.Split('\n'), l => l.Contains("[Speech] Host: Repairing."));
        // Switching to the damaged jar brings the speech again.
        Assert.Contains("[Speech] Host: Repairing.", run.Run("release Host", "grab Host jar", "wait 1"));
    }

    [Fact]
    public void RepairStopsAtHalfTheValuePerStageThenCoolsDown()
    {
        using var run = Granted(1);
        // The badly damaged jar is held with the repair expression for 30 s, until the allowance
        // of 50% of its value runs out.
        var spent = run.Run("loot jar 1000", "bump jar 610", "grab Host jar", "expression Host 3", "wait 30", "value jar", "screen");
        Assert.Contains("[Speech] Host: Repair limit reached.", spent);
        Assert.Contains("[Value] jar: 900/1000", spent);
        Assert.Contains("[Screen] Mechanic repair exhausted: 50% used; replenishes in 10 minutes.", spent);
        // Contains matches only the prefix 5 of the remaining count.
        Assert.Contains("[Speech] Host: Repair cooldown: 5", run.Run("chat Host /c"));
    }

    [Fact]
    public void EngineerKeepsAHeldTrapInertAndHeldValuablesBreakLess()
    {
        using var run = Granted(1);
        run.Run("loot vase 1000", "loot jar 1000", "grab Host vase");
        // While held, a bump of 110 costs the vase 67; loose, the same bump costs the jar 100.
        Assert.Contains("[Value] vase: 933/1000", run.Run("bump vase 110"));
        Assert.Contains("[Value] jar: 900/1000", run.Run("bump jar 110"));
        // A trap that lay 3 s on the ground and is then held stays inactive when triggered, and
        // the Mechanic keeps full health.
        Assert.Contains("[Trap] held: active False", run.Run("release Host", "wait 3", "trap held", "grab Host held", "trigger held"));
        Assert.Contains("health 100/100", run.Run("state Host"));
        // Once released, the trap is active again, and triggering it costs the Mechanic 27 health.
        Assert.Contains("[Trap] loose: active True", run.Run("release Host", "wait 1", "trap loose", "trigger loose"));
        Assert.Contains("health 73/100", run.Run("state Host"));
    }

    [Fact]
    public void MechanicTakesTenPercentMoreDamage()
    {
        using var run = Granted(1);
        // An enemy hit of 20 costs the Mechanic 22, 10% more, while Alice takes 20.
        Assert.Contains("Host: role [Mechanic]; health 78/100", run.Run("hurt Host 20 enemy", "state Host"));
        Assert.Contains("Alice: role none; health 80/100", run.Run("hurt Alice 20 enemy", "state Alice"));
        // A guest's own client reports the hit; the host adds the extra damage.
        using var guest = Granted(1, row: 1);
        // Alice as a guest Mechanic also loses 22.
        Assert.Contains("Alice: role [Mechanic]; health 78/100", guest.Run("hurt Alice 20 enemy", "state Alice"));
    }

    [Fact]
    public void TankHasRaisedHealthAndTwoSpeedLevelsHiddenUntilTheRoleEnds()
    {
        // Speed 3 is bought before the grant; the Tank shows Speed 1, with two levels hidden, and
        // Health 10 for a maximum of 300.
        using var run = Granted(2, 0, "upgrade Host Speed 3");
        Assert.Contains("[State] Host: role [Tank]; health 300/300; upgrades Health 10, Speed 1", run.Run("wait 1", "state Host"));
        // F8, then Backspace on the Host row, then F8 again to close; the role ends, and Speed 3
        // and 100 health return.
        Assert.Contains("[State] Host: role none; health 100/100; upgrades Speed 3", run.Run("key F8", "key Backspace", "key F8", "frames 3", "state Host"));
    }

    [Fact]
    public void TankTakesHalfOfAnEnemyHitOnANearbyAllyWhoKeepsTheHealth()
    {
        using var run = Granted(2, row: 1);
        // Alice, the Tank, takes 21 of the 41 enemy hit on the host (half is 20.5), and the host
        // loses nothing.
        var covered = run.Run("hurt Host 41 enemy", "state Host", "state Alice");
        Assert.Contains("[State] Host: role none; health 100/100", covered);
        Assert.Contains("[State] Alice: role [Tank]; health 279/300", covered);
        // A fall is no enemy damage: the ally keeps the loss.
        Assert.Contains("[State] Host: role none; health 70/100", run.Run("hurt Host 30", "state Host"));
    }

    [Fact]
    public void AGuestTankLearnsHitsFromTheGuestsHealthReports()
    {
        using var run = Granted(2, row: 1);
        // Bob's report of 40 enemy damage moves to Alice: she loses 20 and he keeps 100.
        var covered = run.Run("hurt Bob 40 enemy", "state Bob", "state Alice");
        Assert.Contains("[State] Bob: role none; health 100/100", covered);
        Assert.Contains("[State] Alice: role [Tank]; health 280/300", covered);
        // Angry makes Alice invincible, so a hit of 50 leaves her at 280.
        Assert.Contains("health 280/300", run.Run("expression Alice Angry", "wait 1", "hurt Alice 50 enemy", "state Alice"));
    }

    [Fact]
    public void AngryTankIsInvincibleForTenSecondsThenWaitsTenMinutes()
    {
        using var run = Granted(2);
        // One second after Angry, a 50 enemy hit costs nothing, and /c shows 599 s of cooldown.
        var invincible = run.Run("expression Host Angry", "wait 1", "hurt Host 50 enemy", "state Host", "chat Host /c");
        Assert.Contains("[Speech] Host: Invincible", invincible);
        Assert.Contains("health 300/300", invincible);
        Assert.Contains("[Speech] Host: Invincibility cooldown: 599 s", invincible);
        // The end notice comes ten seconds later, with the expression already off.
        Assert.Contains("[Speech] Host: Invincible ended", run.Run("expression Host off", "wait 10"));
        // Angry again while cooling down: no invincibility; the hit is taken (15% direct-hit resistance).
        var cooling = run.Run("expression Host Angry", "wait 1", "hurt Host 50 enemy", "state Host");
        Assert.DoesNotContain("[Speech] Host: Invincible\n", cooling);
        // 50 × 0.85 = 42.5; the Tank falls from 300 to 257, a loss of 43.
        Assert.Contains("health 257/300", cooling);
    }

    [Fact]
    public void InvincibilityEndsWithItsNoticeWhenTheTankRoleMovesToAnAlly()
    {
        using var run = Granted(2);
        Assert.Contains("[Speech] Host: Invincible", run.Run("expression Host Angry", "wait 1"));
        // The panel keeps Tank selected and restarts at the Host row, so one DownArrow and Return
        // move Tank to Alice.
        var moved = run.Run("key F8", "key DownArrow", "key Return", "key Escape", "wait 3");
        Assert.Contains("Granted Tank to Alice", moved);
        Assert.Contains("[Speech] Host: Invincible ended", moved);
    }

    [Fact]
    public void RevivalRepairAndInvincibilityAreBackAfterTenMinutes()
    {
        using var run = Granted(0);
        // The panel keeps the last role: one RightArrow from Medic gives Mechanic, and one
        // DownArrow picks Alice.
        run.Run("key F8", "key RightArrow", "frames 1", "key DownArrow", "key Return", "frames 5");
        // From Mechanic, one RightArrow gives Tank; the row cursor restarts at the Host, so two
        // DownArrows pick Bob.
        run.Run("key F8", "key RightArrow", "frames 1", "key DownArrow", "frames 1", "key DownArrow", "key Return", "frames 5");
        Assert.Contains("Alice: role [Mechanic]", run.Run("state Alice"));
        Assert.Contains("Bob: role [Tank]", run.Run("state Bob"));
        // Alice spends her whole repair allowance on the jar.
        Assert.Contains("[Speech] Alice: Repair limit reached.", run.Run("loot jar 1000", "bump jar 610", "grab Alice jar", "expression Alice 3", "wait 30"));
        Assert.Contains("[Speech] Bob: Invincible", run.Run("expression Alice off", "release Alice", "expression Bob Angry", "wait 1", "expression Bob off"));
        // The host revives Alice, spending the single revival stock.
        Assert.Contains("Native revive issued: Host -> Alice", run.Run("die Alice", "grab Host Alice", "wait 3", "release Host"));
        // Ten minutes of waiting bring all three abilities back, each with its notice.
        var back = run.Run("wait 600");
        Assert.Contains("[Speech] Host: Revival ready.", back);
        Assert.Contains("Mechanic repair allowance fully restored: player=Alice", back);
        Assert.Contains("[Speech] Alice: Repair available", back);
        Assert.Contains("[Speech] Bob: Invincible available", back);
    }
}
