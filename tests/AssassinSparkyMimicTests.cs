/*
 * Xunit tests drive a scripted HostRun with text commands to check the Assassin, Sparky and Mimic
 * roles. Granted builds each run: it adds Alice and Bob, runs any setup commands, walks the F8
 * panel to the role and to Alice's row, and confirms. Assertions read either the text a Run call
 * returns or the whole run.Log, and each run is disposed by its using declaration. Time moves only
 * through the frames and wait commands, so commands take effect in the order they are listed.
 */
using Xunit;

namespace GuestMedic.Tests;

public class AssassinSparkyMimicTests
{
    /// <summary>
    /// Panel positions, counted as RightArrow presses from the first role;
    /// EachRoleHidesOneHealthUpgradeLevel also relies on Sparky and Mimic being the two slots after
    /// Assassin.
    /// </summary>
    const int Assassin = 17, Sparky = 18, Mimic = 19;

    /// <summary>Players Alice and Bob join; the host grants the role to Alice from the F8 panel.</summary>
    static HostRun Granted(int role, params string[] before)
    {
        var run = new HostRun();
        run.Run("players Alice Bob");
        // Setup runs before the panel opens, so any upgrades and items given here are already in
        // place when the role is granted; Mimicking depends on this.
        run.Run(before);
        run.Run("key F8");
        // Each RightArrow moves one role, so a role index of 17 means 17 presses from the panel's
        // first role.
        for (int i = 0; i < role; i++) run.Run("key RightArrow");
        // Row 0 is the host, so one DownArrow selects Alice before Return grants; the 60 frames
        // let the grant show up in the log before any assertion.
        run.Run("key DownArrow", "key Return", "frames 60");
        return run;
    }

    [Fact]
    public void AssassinIsSeenLaterThanOthersAndClimbsFromTheStart()
    {
        using var run = Granted(Assassin);
        Assert.Contains("Granted Assassin to Alice", run.Log);
        Assert.Contains("upgrades TumbleClimb 1", run.Run("state Alice"));
        run.Run("foe Guard 0 0 10", "foe Watcher 4 0 10");
        // Both foes see their target four times: that count turns Guard onto Bob into ChaseBegin
        // but leaves Watcher on Alice Roaming.
        string[] bob = Enumerable.Repeat("see Guard Bob", 4).ToArray(), alice = Enumerable.Repeat("see Watcher Alice", 4).ToArray();
        Assert.EndsWith("state ChaseBegin", run.Run(bob).Trim());
        Assert.EndsWith("state Roaming", run.Run(alice).Trim());
    }

    [Fact]
    public void AssassinKnifeComesOnClosedEyesIsThrownOnReleaseAndIsGoneThreeSecondsLater()
    {
        using var run = Granted(Assassin);
        // Closed eyes (expression 4) summon the knife, which is listed as a Sword item at (2, 0.5,
        // 0.8) with battery 100.
        run.Run("expression Alice 4", "frames 10");
        Assert.Contains("[Item] Sword at (2, 0.5, 0.8), battery 100", run.Run("items"));
        run.Run("grab Alice Sword", "release Alice", "wait 1");
        // One second after release the knife has moved along z from 0.8 to 4.7.
        Assert.Contains("[Item] Sword at (2, 0.5, 4.7)", run.Run("items"));
        run.Run("wait 1.9");
        // Times count from the throw: the knife is still listed at 2.9 s and gone at 3.1 s, which
        // brackets three seconds.
        Assert.Contains("[Item] Sword", run.Run("items"));
        run.Run("wait 0.2");
        Assert.DoesNotContain("[Item] Sword", run.Run("items"));
    }

    [Fact]
    public void AssassinBackstabKillsInOneHitAtThreeTimesTheEnergy()
    {
        using var run = Granted(Assassin);
        // Robe at (2, 0, 4) keeps its default facing, so the knife sent when the eyes reopen lands
        // from behind; 30 frames give it time to arrive.
        run.Run("foe Robe 2 0 4", "expression Alice 4", "frames 10", "expression Alice off 4", "frames 30");
        Assert.Contains("[Enemy] Robe: health 0/100 (dead)", run.Run("foe Robe"));
        // The knife's battery reads 79 after the kill, down from 100 when it was summoned.
        Assert.Contains("battery 79", run.Run("items"));
    }

    [Fact]
    public void AssassinHitsFromTheFrontForHalfAndBackstabsAnEliteFor200()
    {
        using var run = Granted(Assassin);
        // Turning Robe 180 makes the same throw a frontal hit, and 2000 health keeps that hit from
        // being lethal.
        run.Run("foe Robe 2 0 4 2000", "turn Robe 180", "expression Alice 4", "frames 10", "expression Alice off 4", "frames 30");
        // The frontal hit takes 25 of 2000 and stuns, and battery 93 shows the knife spent 7.
        Assert.Contains("health 1975/2000; state Stunned", run.Run("foe Robe"));
        Assert.Contains("battery 93", run.Run("items"));
        // A new knife after this one expires, thrown from behind at the enemy made elite.
        run.Run("wait 8", "turn Robe 0", "elite Robe", "expression Alice 4", "frames 10", "expression Alice off 4", "frames 30");
        // The drop from 1975 to 1775 is the 200-point backstab on the elite, which does not kill.
        Assert.Contains("health 1775/2000", run.Run("foe Robe"));
    }

    [Fact]
    public void AssassinKnifeCannotBeEquipped()
    {
        using var run = Granted(Assassin);
        run.Run("expression Alice 4", "frames 10", "equip Alice Sword 1");
        // The newline right after "holds nothing" shows that no slot was filled either, so the
        // failed equip left nothing behind.
        Assert.Contains("[Inventory] Alice: holds nothing\n", run.Run("inventory Alice"));
    }

    [Fact]
    public void EachRoleHidesOneHealthUpgradeLevel()
    {
        using var run = new HostRun();
        // Every player starts at Health level 2, so the one hidden level shows up the same way for
        // all three.
        run.Run("players Alice Bob Carol", "upgrade Alice Health 2", "upgrade Bob Health 2", "upgrade Carol Health 2");
        // A grant closes the panel, which opens again on the same role and the first row: Assassin
        // to Alice, then the next role (Sparky) to Bob, then Mimic to Carol.
        foreach (var (right, down) in new[] { (Assassin, 1), (1, 2), (1, 3) })
            run.Run(Enumerable.Repeat("key RightArrow", right).Concat(Enumerable.Repeat("key DownArrow", down)).Prepend("key F8").Append("key Return").ToArray());
        run.Run("frames 60");
        Assert.Contains("Granted Mimic to Carol", run.Log);
        foreach (var name in new[] { "Alice", "Bob", "Carol" })
            Assert.Matches(@"health 120/120; upgrades Health 1\b", run.Run("state " + name));
    }

    [Fact]
    public void SparkyProdzapIsSparkysOwnComesBackOnClosedEyesAndChargesByWalking()
    {
        using var run = Granted(Sparky);
        // Sparky starts with its Prodzap in slot 1 at battery 100.
        Assert.Contains("slot 1: Prodzap (battery 100)", run.Run("inventory Alice"));
        // Bob holds a Bolt_Zap and then tries to equip a Prodzap; "holds nothing" afterwards shows
        // that a player without the role cannot take it.
        run.Run("give Bob Bolt_Zap", "equip Bob Prodzap 1");
        Assert.Contains("[Inventory] Bob: holds nothing\n", run.Run("inventory Bob"));
        Assert.Contains("Carry a Prodzap that needs charging", run.Run("chat Alice /c"));
        // Closing and reopening the eyes puts the Prodzap in hand, and one hit with it costs 2
        // battery (100 to 98).
        run.Run("expression Alice 4", "frames 5", "expression Alice off 4", "frames 20", "hit Alice");
        Assert.Contains("holds Prodzap (battery 98)", run.Run("inventory Alice"));
        // After 3.9 units of walking the battery is still 98, and 0.2 more (4.1 in all) brings it
        // back to 100, so the charge comes at once when the distance passes a mark between those
        // two values.
        run.Run("walk Alice 3.9");
        Assert.Contains("holds Prodzap (battery 98)", run.Run("inventory Alice"));
        run.Run("walk Alice 0.2");
        Assert.Contains("holds Prodzap (battery 100)", run.Run("inventory Alice"));
    }

    [Fact]
    public void SparkyProdzapSpendingRechargesTheOtherInventoryItems()
    {
        using var run = Granted(Sparky);
        run.Run("give Alice Handgun 2 50", "expression Alice 4", "frames 5", "expression Alice off 4", "frames 20", "hit Alice");
        // The 2 the Prodzap spent reappears on the Handgun in slot 2, which goes from 50 to 52.
        Assert.Contains("holds Prodzap (battery 98); slot 2: Handgun (battery 52)", run.Run("inventory Alice"));
    }

    [Fact]
    public void SparkyFiresBoltZapBurstsOfFiveOthersSingleShots()
    {
        using var run = Granted(Sparky);
        // One pull each: Sparky's Bolt Zap drops from 100 to 37.5 while Bob's drops only to 75.
        run.Run("give Alice Bolt_Zap", "grab Alice Bolt_Zap", "pull Alice", "give Bob Bolt_Zap", "grab Bob Bolt_Zap", "pull Bob");
        Assert.Contains("holds Bolt Zap (battery 37.5)", run.Run("inventory Alice"));
        Assert.Contains("holds Bolt Zap (battery 75)", run.Run("inventory Bob"));
    }

    /// <summary>
    /// Bob gets SprintSpeed 2, GrabStrength 1, a Handgun at battery 60 in slot 1 and a Health_Pack
    /// in slot 2, while Alice keeps her own Bolt_Zap, so a copy can be told apart from a restore.
    /// </summary>
    static HostRun Mimicking() => Granted(Mimic, "upgrade Bob SprintSpeed 2", "upgrade Bob GrabStrength 1", "give Bob Handgun 1 60", "give Bob Health_Pack 2", "give Alice Bolt_Zap 1");

    [Fact]
    public void MimicJoyfulGrabOfAnAllyCopiesLevelsAndWeaponsButNoHealingItems()
    {
        using var run = Mimicking();
        // Joy (expression 6) held while grabbing an ally starts the copy.
        run.Run("expression Alice 6", "grab Alice Bob", "frames 100");
        Assert.Contains("[Speech] Alice: Copy", run.Log);
        Assert.Contains("upgrades Speed 2, Strength 1", run.Run("state Alice"));
        // Alice's Bolt Zap is replaced by Bob's Handgun, marked unchargeable, and Bob's
        // Health_Pack is not copied.
        Assert.Contains("[Inventory] Alice: holds nothing; slot 1: Handgun (battery 60, unchargeable)\n", run.Run("inventory Alice"));
        Assert.Contains("Copy ends in 899 s", run.Run("chat Alice /c"));
    }

    [Fact]
    public void MimicCopyEndsOnCrouchingAndStandingTwice()
    {
        using var run = Mimicking();
        // Crouch on, off, then on again is not yet enough to end the copy.
        run.Run("expression Alice 6", "grab Alice Bob", "frames 100", "release Alice", "crouch Alice on", "crouch Alice off", "crouch Alice on");
        Assert.DoesNotContain("Copy ended", run.Log);
        // The second stand-up ends the copy.
        run.Run("crouch Alice off", "frames 60");
        Assert.Contains("[Speech] Alice: Copy ended", run.Log);
        Assert.Contains("upgrades none", run.Run("state Alice"));
        // Once the copy ends, Alice's own Bolt Zap returns at 100 and the copied upgrades are
        // cleared.
        Assert.Contains("[Inventory] Alice: holds nothing; slot 1: Bolt Zap (battery 100)\n", run.Run("inventory Alice"));
    }

    [Fact]
    public void MimicCopiesNothingWithoutJoyOrWithoutAnAlly()
    {
        using var run = Mimicking();
        // First Bob is grabbed without joy, then an item is grabbed with joy; neither of these
        // starts a copy.
        run.Run("grab Alice Bob", "frames 20", "release Alice", "give Alice Handgun", "expression Alice 6", "grab Alice Handgun", "frames 20");
        Assert.DoesNotContain("[Speech] Alice: Copy", run.Log);
        Assert.Contains("upgrades none", run.Run("state Alice"));
    }

    [Fact]
    public void MimicCannotShareHealthWhileCopying()
    {
        using var run = Mimicking();
        // The copy starts, joy is removed, and ten seconds later Alice grabs Bob without joy,
        // which is refused with the health-sharing message.
        run.Run("expression Alice 6", "grab Alice Bob", "frames 20", "release Alice", "expression Alice off 6", "wait 10", "grab Alice Bob", "frames 60");
        Assert.Contains("[Speech] Alice: Cannot share health while copying.", run.Log);
    }
}
