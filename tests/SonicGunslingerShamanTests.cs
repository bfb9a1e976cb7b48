using Xunit;

namespace GuestMedic.Tests;

public class SonicGunslingerShamanTests
{
    const int Sonic = 20, Gunslinger = 21, Shaman = 22;

    /// <summary>Grants the role at that place of the panel's list to the player on that row (Host, then the others).</summary>
    static string Grant(HostRun run, int role, int row = 0)
    {
        var keys = new List<string> { "key F8" };
        keys.AddRange(Enumerable.Repeat("key RightArrow", role));
        keys.AddRange(Enumerable.Repeat("key DownArrow", row));
        keys.AddRange(new[] { "key Return", "key Escape", "frames 20" });
        return run.Run(keys.ToArray());
    }

    static int Health(string enemy) => UnityEngine.Object.FindObjectsOfType<EnemyParent>().First(e => e.enemyName == enemy).GetComponentInChildren<EnemyHealth>().healthCurrent;

    [Fact]
    public void SonicSprintsFasterFromTheStartButNotInTheSave()
    {
        using var run = new HostRun();
        Assert.Contains("Granted Sonic to Host", Grant(run, Sonic));
        Assert.Contains("upgrades Speed 2", run.Run("state Host"));
        StatsManager.instance.SaveGame("sonic");
        Assert.Contains("\"playerUpgradeSpeed\":{\"Host\":0}", File.ReadAllText(Directory.GetFiles(UnityEngine.Application.persistentDataPath, "sonic*", SearchOption.AllDirectories)[0]));
    }

    [Fact]
    public void SonicSpeedModeSprintHitsEnemiesAndBuildsFatigue()
    {
        using var run = new HostRun();
        Grant(run, Sonic);
        run.Run("enemy A 100 0 0 3", "walk Host 1 sprint");
        Assert.Equal(100, Health("A"));
        Assert.Contains("Sonic Speed mode started for Host", run.Run("expression Host 0", "enemy B 100 0 0 8", "walk Host 1 sprint"));
        Assert.Equal(80, Health("B"));
        Assert.Matches(@"\[Speech\] Host: Fatigue [1-9]\d*%", run.Run("chat Host /c"));
        Assert.Contains("Sonic Speed mode ended for Host", run.Run("expression Host off 0"));
    }

    [Fact]
    public void SonicSpinHitsOnlyWhenTheTumbleMoves()
    {
        using var run = new HostRun();
        Grant(run, Sonic);
        run.Run("enemy A 100 0 0 3", "roll Host", "wait 1", "roll Host off");
        Assert.Equal(100, Health("A"));
        run.Run("roll Host 5", "wait 1");
        Assert.Equal(80, Health("A"));
    }

    [Fact]
    public void SonicTakesSlightlyMoreDamage()
    {
        using var run = new HostRun();
        Grant(run, Sonic);
        run.Run("hurt Host 20");
        Assert.Equal(78, run.Host.Local.playerHealth.health);
    }

    [Fact]
    public void ShamanIsToldOfAnAllysDeathAndOfTheHeadNearby()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        Grant(run, Shaman);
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
        Grant(run, Shaman);
        Assert.Contains("upgrades none", run.Run("goto Alice 0 50", "slay Alice", "wait 1", "state Alice"));
        Assert.Contains("upgrades DeathHeadBattery 50", run.Run("goto Host 0 30", "wait 1", "state Alice"));
        Assert.Contains("upgrades none", run.Run("goto Host 0 -10", "wait 1", "state Alice"));
    }

    [Fact]
    public void ShamanBindsTheOrbSheHeldSoOnlyAnEnemyBreaksIt()
    {
        using var run = new HostRun();
        Grant(run, Shaman);
        run.Run("enemyorb Host 1 5", "wall Host 3", "fling Host 20");
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ValuableObject>());
        Assert.Contains("[Speech] Host: I have bound this orb.", run.Run("enemyorb Host 1 5", "grasp Host", "drop Host", "wall Host 3", "fling Host 20"));
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ValuableObject>());
        run.Run("enemy A 100 0 0 25", "fling Host 20");
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ValuableObject>());
        Assert.Equal(60, Health("A"));
    }

    [Fact]
    public void ShamanAbsorbsATouchedOrbWithClosedEyesToHeal()
    {
        using var run = new HostRun();
        Grant(run, Shaman);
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
        Grant(run, Shaman);
        Assert.DoesNotContain("Souls, burst!", run.Run("moon 3", "enemyorb Host 0", "expression Host 6", "wait 1", "expression Host off 6"));
        Assert.Contains("[Speech] Host: Souls, burst!", run.Run("moon 4", "expression Host 6", "wait 1"));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ValuableObject>());
    }

    [Fact]
    public void ShamanHidesOneStaminaLevel()
    {
        using var run = new HostRun();
        Grant(run, Shaman);
        Assert.Contains("upgrades Stamina 1", run.Run("upgrade Host Energy 2", "wait 1", "state Host"));
    }
}
