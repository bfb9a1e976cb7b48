/*
 * Checks the Sonic, Gunslinger and Shaman roles through HostRun sessions granted by role index,
 * asserting on command output, player health and enemy health read straight from the scene. The
 * Sonic tests cover speed upgrades, sprint and tumble hits, and fatigue. The Shaman tests cover
 * dead allies' souls, enemy orbs and hidden stamina. The Gunslinger tests cover her own gun,
 * firing rates, truck reloads and payment from shared money.
 */
using Xunit;

namespace GuestMedic.Tests;

public class SonicGunslingerShamanTests
{
    /// <summary>
    /// Role indexes passed to HostRun.Grant.
    /// </summary>
    const int Sonic = 20, Gunslinger = 21, Shaman = 22;

    /// <summary>
    /// First throws if no enemy has that name. Health is read from the EnemyHealth component under
    /// the enemy's parent object.
    /// </summary>
    static int Health(string enemy) => UnityEngine.Object.FindObjectsOfType<EnemyParent>().First(e => e.enemyName == enemy).GetComponentInChildren<EnemyHealth>().healthCurrent;

    [Fact]
    public void SonicSprintsFasterFromTheStartButNotInTheSave()
    {
        using var run = new HostRun();
        Assert.Contains("Granted Sonic to Host", run.Grant(Sonic));
        // The live state shows two Speed levels, yet the saved file records 0 for the host, so the
        // bonus stays out of the save.
        Assert.Contains("upgrades Speed 2", run.Run("state Host"));
        StatsManager.instance.SaveGame("sonic");
        // SaveGame writes under persistentDataPath; the recursive search takes the first file
        // whose name starts with "sonic".
        Assert.Contains("\"playerUpgradeSpeed\":{\"Host\":0}", File.ReadAllText(Directory.GetFiles(UnityEngine.Application.persistentDataPath, "sonic*", SearchOption.AllDirectories)[0]));
    }

    [Fact]
    public void SonicSpeedModeSprintHitsEnemiesAndBuildsFatigue()
    {
        using var run = new HostRun();
        run.Grant(Sonic);
        // An ordinary sprint past A leaves it at 100. After "expression Host 0" starts speed mode,
        // the same sprint past B removes 20.
        run.Run("enemy A 100 0 0 3", "walk Host 1 sprint");
        Assert.Equal(100, Health("A"));
        Assert.Contains("Sonic Speed mode started for Host", run.Run("expression Host 0", "enemy B 100 0 0 8", "walk Host 1 sprint"));
        Assert.Equal(80, Health("B"));
        // The regex accepts any nonzero fatigue; after speed mode ends and 3 seconds pass, the
        // value has to be back to 0.
        Assert.Matches(@"\[Speech\] Host: Fatigue [1-9]\d*%", run.Run("chat Host /c"));
        Assert.Contains("Sonic Speed mode ended for Host", run.Run("expression Host off 0"));
        Assert.Contains("[Speech] Host: Fatigue 0%", run.Run("wait 3", "chat Host /c"));
    }

    [Fact]
    public void SonicSpinHitsOnlyWhenTheTumbleMoves()
    {
        using var run = new HostRun();
        run.Grant(Sonic);
        // A tumble without movement leaves A untouched; "roll Host 5" makes it move, and then it
        // removes 20.
        run.Run("enemy A 100 0 0 3", "roll Host", "wait 1", "roll Host off");
        Assert.Equal(100, Health("A"));
        run.Run("roll Host 5", "wait 1");
        Assert.Equal(80, Health("A"));
    }

    [Fact]
    public void SonicTakesSlightlyMoreDamage()
    {
        using var run = new HostRun();
        run.Grant(Sonic);
        run.Run("hurt Host 20");
        // A 20-point hit leaves 78, so Sonic takes 22.
        Assert.Equal(78, run.Host.Local.playerHealth.health);
    }

    [Fact]
    public void ShamanIsToldOfAnAllysDeathAndOfTheHeadNearby()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        run.Grant(Shaman);
        // Alice dies at 50 along the last axis. The host hears of her death at once, senses her
        // soul at 30 (20 away) and is told it is right here at 47 (3 away).
        Assert.Contains("[Speech] Host: Alice's soul has left the body.", run.Run("goto Alice 0 50", "slay Alice", "wait 2"));
        Assert.Contains("[Speech] Host: I sense Alice's soul nearby.", run.Run("goto Host 0 30", "wait 2"));
        Assert.Contains("[Speech] Host: Alice's soul is right here.", run.Run("goto Host 0 47", "wait 2"));
        Assert.Contains("[Speech] Host: Wandering souls: Alice", run.Run("chat Host /c"));
    }

    [Fact]
    public void ShamanLendsDeathHeadBatteryToDeadAlliesInRange()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        run.Grant(Shaman);
        // Alice's upgrades show the lent DeathHeadBattery only while the host stands at 30 (20
        // from her). At -10 (60 away) they are back to none.
        Assert.Contains("upgrades none", run.Run("goto Alice 0 50", "slay Alice", "wait 1", "state Alice"));
        Assert.Contains("upgrades DeathHeadBattery 50", run.Run("goto Host 0 30", "wait 1", "state Alice"));
        Assert.Contains("upgrades none", run.Run("goto Host 0 -10", "wait 1", "state Alice"));
    }

    [Fact]
    public void ShamanBindsTheOrbSheHeldSoItSurvivesAWall()
    {
        using var run = new HostRun();
        run.Grant(Shaman);
        // The first orb is only carried, so the fling into the wall breaks it. The second is
        // grasped and released first, which binds it, and the same fling leaves it whole.
        run.Run("enemyorb Host 1 5", "wall 0 0 3 10 10 1", "fling Host 20");
        // A broken orb has lost its value.
        static int Whole() => UnityEngine.Object.FindObjectsOfType<ValuableObject>().Count(v => v.dollarValueCurrent > 0f);
        Assert.Equal(0, Whole());
        Assert.Contains("[Speech] Host: I have bound this orb.", run.Run("enemyorb Host 1 5", "grasp Host", "release Host", "wall 0 0 3 10 10 1", "fling Host 20"));
        Assert.Equal(1, Whole());
    }

    [Fact]
    public void ShamanAbsorbsATouchedOrbWithClosedEyesToHeal()
    {
        using var run = new HostRun();
        run.Grant(Shaman);
        // Closed eyes (expression 4) heal nothing without an orb. Touching an orb worth 3000 adds
        // 30 health (50 to 80) and removes the orb from the scene.
        run.Run("hurt Host 50", "expression Host 4", "wait 1");
        Assert.Equal(50, run.Host.Local.playerHealth.health);
        run.Run("enemyorb Host 0 3000", "wait 1");
        Assert.Equal(80, run.Host.Local.playerHealth.health);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ValuableObject>());
    }

    [Fact]
    public void ShamanSetsOffTouchedOrbsWithWideEyesFromMoonFour()
    {
        using var run = new HostRun();
        run.Grant(Shaman);
        // On moon 3 the wide-eyed expression sets nothing off, and the orb stays. On moon 4 the
        // same expression bursts it, so no valuable is left.
        Assert.DoesNotContain("Souls, burst!", run.Run("moon 3", "enemyorb Host 0", "expression Host Crazy", "wait 1", "expression Host off Crazy"));
        Assert.Contains("[Speech] Host: Souls, burst!", run.Run("moon 4", "expression Host Crazy", "wait 1"));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ValuableObject>());
    }

    [Fact]
    public void ShamanDetonationHurtsAnEnemyBesideTheOrbTwiceAsMuchAsAPlainBreak()
    {
        using var run = new HostRun();
        run.Grant(Shaman);
        // A plain break against the wall takes 10 from A (100 to 90). The Shaman's detonation
        // beside B takes 20 (100 to 80).
        run.Run("enemyorb Host 1 5", "enemy A 100 0.9 0 2", "wall 0 0 3 10 10 1", "fling Host 20");
        Assert.Equal(90, Health("A"));
        run.Run("moon 4", "enemyorb Host 0", "enemy B 100 0.9 0 0", "expression Host Crazy", "wait 1");
        Assert.Equal(80, Health("B"));
    }

    [Fact]
    public void ShamanHidesOneStaminaLevel()
    {
        using var run = new HostRun();
        run.Grant(Shaman);
        // Buying Energy twice shows only Stamina 1 for the Shaman.
        Assert.Contains("upgrades Stamina 1", run.Run("upgrade Host Energy 2", "wait 1", "state Host"));
    }

    static string Guns(HostRun run) => run.Run("guns");

    [Fact]
    public void GunslingerGetsAGunOnlySheCanEquipAndClosedEyesCallItBack()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        run.Grant(Gunslinger);
        // Her own gun is named with the GuestRoleGunslinger prefix, starts full with 6 rounds, and
        // is equipped by the host at once.
        Assert.Matches(@"\[Gun\] GuestRoleGunslinger-\w+/1: battery 100%, rounds 6, Idle, .*equipped by Host", Guns(run));
        Assert.Contains("held by Host", run.Run("expression Host 4", "wait 1", "expression Host off 4", "guns"));
        // After the host lets go, Alice tries to equip that gun close by, and she must not end up
        // equipping it.
        Assert.DoesNotContain("equipped by Alice", run.Run("release Host", "goto Alice 0 10", "equip Alice Human_Gun 1", "wait 1", "guns"));
        // While she does not hold her own gun, closing her eyes brings it back to her hand; the
        // log reports the recall.
        Assert.Contains("Gunslinger ordinary Human Gun recalled; battery retained for Host", run.Run("expression Host 4", "wait 1"));
        Assert.Contains("held by Host", Guns(run));
    }

    [Fact]
    public void GunslingerFiresAnyHumanGunFasterButNotOtherGuns()
    {
        using var run = new HostRun();
        run.Grant(Gunslinger);
        // Away from her own gun, she takes another Human Gun.
        Assert.Matches(@"\[Gun\] (?!GuestRole)[^\n]*/1: battery 25%", run.Run("goto Host 0 10", "give Host Human_Gun", "grab Host Human_Gun", "fire Host 3 0.2", "guns"));
        Assert.Matches(@"\[Item\] Handgun at .*, battery 75\n", run.Run("release Host", "give Host Handgun", "grab Host Handgun", "fire Host 3 0.2", "items"));
    }

    [Fact]
    public void GunslingerStandingStillHitsTheEnemyOffTheMuzzleLine()
    {
        using var run = new HostRun();
        run.Grant(Gunslinger);
        // The first shot follows a half-second walk and misses B, which stands 1.5 off the muzzle
        // line. The next shot, fired standing still, takes 10.
        run.Run("expression Host 4", "wait 1", "expression Host off 4", "enemy B 100 1.5 0 5", "hold W 0.5", "fire Host 1 0.2");
        Assert.Equal(100, Health("B"));
        run.Run("fire Host 1 0.2");
        Assert.Equal(90, Health("B"));
    }

    [Fact]
    public void GunslingerRapidShotsDealHalfDamageAndReloadCheaper()
    {
        using var run = new HostRun();
        run.Grant(Gunslinger);
        // Two shots 0.18 seconds apart remove 15: 10 for the first and 5 for the rapid second. The
        // reload spin then leaves the station at 75%, against 62.5% after the ordinary reload in
        // the next test.
        run.Run("expression Host 4", "wait 1", "expression Host off 4", "enemy A 100 0 0 5", "fire Host 2 0.18");
        Assert.Equal(85, Health("A"));
        Assert.Contains("[Station] charge 75%", run.Run("spin Host 1", "station"));
    }

    [Fact]
    public void GunslingerSpinsTheGunToReloadFromTheTruck()
    {
        using var run = new HostRun();
        run.Grant(Gunslinger);
        run.Run("expression Host 4", "wait 1", "expression Host off 4", "fire Host 2 0.5");
        // A 0.2-second spin does not reload (still 50% after two shots). A 1-second spin refills
        // the gun to 100% with 6 rounds, and the truck's station charge drops.
        Assert.Contains("battery 50%", run.Run("spin Host 0.2", "guns"));
        Assert.Contains("battery 100%, rounds 6", run.Run("spin Host 1", "guns"));
        Assert.Contains("[Station] charge 62.5%, segment 7", run.Run("station"));
    }

    [Fact]
    public void GunslingersEmptyGunKeepsTheIdlePose()
    {
        using var run = new HostRun();
        run.Grant(Gunslinger);
        // The gun is emptied with five shots. The host then turns 90 and fires once more, and the
        // empty gun must keep its OutOfAmmo idle aim at the earlier point.
        Assert.Contains("battery 0%, rounds 0, OutOfAmmo, aiming at (50.60, 0.00, 0.00)",
            run.Run("expression Host 4", "wait 1", "expression Host off 4", "fire Host 5 0.5", "turn Host 90", "fire Host 1 0.1", "guns"));
    }

    [Fact]
    public void GunslingerIsPaidFromTheSharedMoneyAfterACompletedStage()
    {
        using var run = new HostRun();
        run.Grant(Gunslinger);
        // A failed completion pays nothing. After the successful completions, $1000 is taken from
        // the shared money, so $50k becomes $49k.
        Assert.DoesNotContain("Gunslinger payment", run.Run("money 50", "complete failed", "wait 6"));
        run.Run("complete");
        Assert.Contains("Gunslinger payment: $1000 from shared currency.", run.Run("seed 3", "complete", "wait 6"));
        Assert.Contains("[Speech] Host: I took $1,000 as my payment.", run.Log);
        Assert.Contains("[Money] $49k", run.Run("money"));
    }
}
