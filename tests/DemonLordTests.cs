/*
 * Checks the DemonLord role (index 23, granted through HostRun.Grant) by scripting orbs,
 * expressions, grabs, deaths and enemies, then reading speech lines, enemy lines and PlayerHealth
 * values. The body starts at 1000 max health and decays, so many assertions subtract a known
 * drain. Absorbed orbs raise max health, fund a revival and, after a delay, return one power drawn
 * with the current seed. Powered builds a demon with extra orbs at chosen times, so that the
 * telekinesis, beam and Void tests each start with a specific regained power.
 */
using Xunit;

namespace GuestMedic.Tests;

public class DemonLordTests
{
    [Fact]
    public void DemonLordBodyIsHighAndDrains()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        // Grant(23) without a row gives the role to the Host, as the log line shows.
        run.Grant(23);
        Assert.Contains("Granted DemonLord to Host", run.Log);
        run.Run("wait 5");
        Assert.Equal(1000, run.Host.Local.playerHealth.maxHealth);
        // Five seconds of drain leave between 990 and 999 of the 1000.
        Assert.InRange(run.Host.Local.playerHealth.health, 990, 999);
    }

    [Fact]
    public void DemonLordAbsorbsOrbsWithTheJoyfulExpression()
    {
        using var run = new HostRun();
        run.Grant(23);
        Assert.Contains("[Speech] Host: My power has not yet returned.", run.Run("expression Host Crazy", "wait 4", "expression Host off")); // the Void is still locked
        // An enemy orb followed by expression 6 is absorbed and adds 20 max health, from 1000 to
        // 1020.
        Assert.Contains("[Speech] Host: I shall take your soul.", run.Run("enemyorb Host 0.5 1000", "expression Host 6", "wait 4"));
        Assert.Equal(1020, run.Host.Local.playerHealth.maxHealth);
    }

    [Fact]
    public void DemonLordRegainsAPowerFromAnOrbFiftySecondsAfterItsFirst()
    {
        using var run = new HostRun();
        run.Grant(23);
        string[] Absorb() => new[] { "enemyorb Host 0.5 1000", "expression Host 6", "wait 3", "expression Host off", "wait 1" };
        // Two absorptions about 4 s apart return no power yet.
        Assert.DoesNotContain("I have regained", run.Run(Absorb().Concat(Absorb()).ToArray()));
        // The power is drawn at random: "I have regained telekinesis.", "… the power of jumping.", …
        Assert.Contains("[Speech] Host: I have regained ", run.Run(new[] { "wait 50" }.Concat(Absorb()).Append("wait 8").ToArray()));
    }

    [Fact]
    public void DemonLordDrainsTheAllyItHolds()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        run.Grant(23);
        // Holding Alice for 4.5 s drains her to 60.
        Assert.Contains("[Speech] Host: I shall take your life force.", run.Run("grab Host Alice", "wait 4.5"));
        Assert.Equal(60, run.Host.Find("Alice").playerHealth.health);
    }

    [Fact]
    public void DemonLordRevivesWithWhatItAbsorbed()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        run.Grant(23);
        // After draining Alice, the demon is slain and rises again with 390 to 400 health.
        Assert.Contains("[Speech] Host: I shall not die.", run.Run("grab Host Alice", "wait 4.5", "release Host", "slay Host", "wait 8"));
        Assert.False(run.Host.Local.deadSet);
        Assert.InRange(run.Host.Local.playerHealth.health, 390, 400);
    }

    [Fact]
    public void DemonLordStaysDeadWithNothingAbsorbed()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        run.Grant(23);
        // With no drain and no orb, the slain demon stays dead.
        run.Run("wait 5", "slay Host", "wait 8");
        Assert.True(run.Host.Local.deadSet);
    }

    [Fact]
    public void DemonLordsAuraHurtsTheEnemyInFrontAndNoWeaponStaysInItsHands()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        run.Grant(23);
        // Over six seconds, the aura takes 15 from the enemy 3 m ahead.
        Assert.Contains("[Enemy] E: Roaming; health 85/100", run.Run("wait 3", "enemy E 100 0 0 3", "wait 3", "enemies"));
        // Grabbing the sledge leaves the demon holding nothing, while Alice can hold the same
        // hammer.
        Assert.Contains("[Holding] Host: nothing", run.Run("item 0 1 1 Item Melee Sledge Hammer", "grab Host Item Melee Sledge", "wait 1", "holding Host"));
        Assert.Contains("[Holding] Alice: Item Melee Sledge Hammer", run.Run("grab Alice Item Melee Sledge", "wait 1", "holding Alice"));
    }
    [Fact]
    public void DemonLordsHealthPackIsSwitchedOffAndHealsNothingWhileAnAllysHeals()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        // The second argument makes Alice the demon, as the Find on the next line shows.
        run.Grant(23, 1);
        var demon = run.Host.Find("Alice").playerHealth;
        run.Run("wait 5", "give Alice Health_Pack", "grab Alice Health_Pack");
        int health = demon.health;
        Assert.Contains(": False, -1", run.Run("interact Alice", "wait 1")); // switched back off for the others
        Assert.True(demon.health <= health);
        run.Run("hurt Host 30", "give Host Health_Pack", "grab Host Health_Pack", "interact Host", "wait 1");
        // The host, not the demon, is hurt to 70, and the pack heals 25, up to 95.
        Assert.Equal(95, run.Host.Local.playerHealth.health);
    }

    /// <summary>The Demon absorbs an orb, then one more after each wait, drawing the regained power with that seed.</summary>
    static HostRun Powered(params (float Wait, int Seed)[] orbs)
    {
        var run = new HostRun();
        run.Grant(23);
        // Each absorption takes an orb, sets the seed that draws any regained power, and holds
        // expression 6 for 3 s.
        string[] Absorb(int seed) => new[] { "enemyorb Host 0.5 1000", $"seed {seed}", "expression Host 6", "wait 3", "expression Host off", "wait 1" };
        // The first orb uses seed 0; each tuple waits its time and then absorbs with its own seed,
        // so Powered((46, 1)) absorbs a second orb 46 s after the first sequence ends.
        run.Run(Absorb(0).Concat(orbs.SelectMany(o => Absorb(o.Seed).Prepend($"wait {o.Wait}"))).ToArray());
        return run;
    }

    [Fact]
    public void DemonLordsTelekinesisPullsAndStunsAnEnemyForTwoHealthEveryThreeSeconds()
    {
        using var run = Powered((46, 1));
        run.Run("enemy E 100 0 1 4");
        int health = run.Host.Local.playerHealth.health;
        Assert.Contains("[Enemy] E: Stunned; health 80/100; stun 4.0; at 0.00 0.50 2.00", run.Run("expression Host 3", "wait 4", "enemies")); // 2 m ahead; only the aura hurts
        Assert.Contains("[Speech] Host: I have regained telekinesis.", run.Log);
        Assert.Equal(health - 4 - 2, run.Host.Local.playerHealth.health); // decay 1/s, hold 2 per 3 s
    }

    [Fact]
    public void DemonLordsBeamStrikesAndFreezesTheEnemyInFrontForTwoHealthASecond()
    {
        using var run = Powered((46, 5), (96, 2));
        // With 1000 health the enemy survives the beam: 1000 − 9×100 − 2×5 = 90.
        run.Run("enemy E 1000 0 1 6");
        int health = run.Host.Local.playerHealth.health;
        Assert.Contains("[Enemy] E: Stunned; health 90/1000; stun 1.0", run.Run("expression Host Angry", "wait 2", "enemies")); // nine beam hits of 100, two aura strikes
        Assert.Contains("[Speech] Host: I have regained the power of destruction.", run.Log);
        Assert.Equal(health - 2 - 2, run.Host.Local.playerHealth.health); // decay 1/s, beam 2/s after its first second
    }

    [Fact]
    public void DemonLordsVoidCostsTenHealthSparesTheDemonAndHitsTheEnemyEveryHalfSecond()
    {
        // Seed 2 for both later orbs, rather than seeds 5 then 2, yields the Void here.
        using var run = Powered((46, 2), (96, 2));
        run.Run("players Alice", "enemy E 1000 0 1 6", "move Host 0 0 2", "move Alice 1 0 2.5");
        int health = run.Host.Local.playerHealth.health;
        // The Void charges its 10 health within five frames, before any further wait.
        run.Run("expression Host Crazy", "frames 5");
        Assert.Equal(health - 10, run.Host.Local.playerHealth.health);
        string log = run.Run("wait 2", "enemies", "body Host", "body Alice");
        Assert.Contains("health 870/1000", log); // three hits of 40, two aura strikes of 5
        Assert.Contains("[Body] Host: standing", log); // both are within the void's 4 m; it pulls in only Alice
        Assert.Contains("[Body] Alice: tumbling", log);
        Assert.Contains("[Speech] Host: I have regained the power of the Void.", run.Log);
    }
}
