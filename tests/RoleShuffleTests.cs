/*
 * Each test runs the host example as a separate dotnet process with the RoleShuffle mod, feeds it
 * a script file and checks the captured standard output. Host writes the script, starts the child,
 * collects all output and deletes its temp folder, so tests share no state. The scripts mix panel
 * key presses, which grant roles, with "shuffle" commands, which set the mod's role. The tests
 * check that the two role sources combine as expected for damage transfer, enemy investigation and
 * repairs.
 */
using System.Diagnostics;
using Xunit;

namespace GuestMedic.Tests;

/// <summary>The optional mod RoleShuffle stays loaded once loaded, so each test runs the host example
/// with `--mod RoleShuffle` in a child process.</summary>
public class RoleShuffleTests
{
    /// <summary>
    /// Every script starts with "players Alice Bob" and "frames 5", so both players exist before
    /// the test's commands run. The child's working directory is the temp folder, so any files it
    /// writes land there and are deleted with it.
    /// </summary>
    static string Host(params string[] commands)
    {
        string folder = Directory.CreateTempSubdirectory("guest-role").FullName, script = Path.Combine(folder, "script");
        File.WriteAllLines(script, new[] { "players Alice Bob", "frames 5" }.Concat(commands));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        // ArgumentList passes each item as its own argument, so paths with spaces need no quoting;
        // the first item is the host example's assembly, which dotnet runs.
        foreach (var arg in new[] { typeof(Host.Host).Assembly.Location, "--mod", "RoleShuffle", script }) start.ArgumentList.Add(arg);
        using var host = Process.Start(start);
        // Standard output is read to the end before WaitForExit, so the child never blocks on a
        // full output pipe while the parent waits.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Directory.Delete(folder, true);
        return output;
    }

    [Fact]
    public void BodyguardTransferDoesNotChargeATankTwice()
    {
        // F8 opens the panel, two RightArrow presses pick the Tank, DownArrow moves the grant to
        // Alice, and Return grants it. Before that, Bob is made bodyguard, absorbs the first hit,
        // and is then cleared with "shuffle None Bob".
        var run = Host("shuffle Bodyguard Bob", "hurt Host 40 enemy", "state Host", "state Bob",
            "shuffle None Bob", "shuffle Bodyguard Alice", "key F8", "key RightArrow", "key RightArrow", "key DownArrow", "key Return", "frames 5",
            "hurt Host 41 enemy", "state Host", "state Alice");
        Assert.Contains("Bodyguard Bob took 40 for Host", run);
        Assert.Contains("[State] Bob: role none; health 60/100", run);
        // Alice is the mod's bodyguard and the Tank: one Tank charge, no bodyguard charge.
        Assert.Contains("[State] Alice: role [Tank]; health 279/300", run);
        // Slicing from "Granted Tank" skips the earlier Host state line, so only the host's health
        // after the second hit is checked.
        Assert.Contains("[State] Host: role none; health 100/100", run[run.IndexOf("Granted Tank")..]);
    }

    [Fact]
    public void InvestigationSuppressionCoversTheScout()
    {
        // Six RightArrow presses pick the Scout, and DownArrow gives it to Alice rather than the
        // host.
        var scout = new[] { "key F8" }.Concat(Enumerable.Repeat("key RightArrow", 6)).Concat(new[] { "key DownArrow", "key Return", "frames 5" });
        // Enemy A still investigates Alice's step while she is only the Scout. Once the mod makes
        // her a Ninja, enemy B stays Roaming after the same step.
        var run = Host(scout.Concat(new[] { "enemy A 100 2 0 3", "step Alice", "enemystate A", "shuffle Ninja Alice", "enemy B 100 2 0 3", "step Alice", "enemystate B" }).ToArray());
        Assert.Contains("Granted Scout to Alice", run);
        Assert.Contains("[Enemy] A: health 100/100; Investigate", run);
        Assert.Contains("[Enemy] B: health 100/100; Roaming", run);
    }

    [Fact]
    public void ModRepairsNeedTheRepairExpressionAndCountAgainstTheMechanicBudget()
    {
        // One RightArrow press grants the host a panel role, and the mod then adds Mechanic. The
        // jar is bumped, and a repair only shows up after "expression Host 3". The /c chat then
        // reports that the repair limit is reached and the cooldown is running.
        var run = Host("key F8", "key RightArrow", "key Return", "frames 5", "shuffle Mechanic Host", "loot jar 1000", "bump jar 610",
            "grab Host jar", "wait 3", "value jar", "expression Host 3", "wait 6", "value jar", "chat Host /c");
        Assert.Contains("[Value] jar: 400/1000", run);
        Assert.Contains("Mechanic Host repaired jar: 50% used", run);
        Assert.Contains("[Speech] Host: Repair limit reached.", run);
        Assert.Contains("[Speech] Host: Repair cooldown: 59", run);
    }
}
