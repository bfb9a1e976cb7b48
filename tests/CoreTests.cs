/*
 * Drives the role-assignment mod through HostRun scripts of text commands (keys, clicks, waits,
 * chat, game events) and checks either the text each Run returns or the accumulated Log. The
 * helpers turn the 1920×1080 panel layout into click points and key sequences, so a test can open
 * the panel with the menu key, move the row and role cursors, and grant. The tests cover the
 * panel's keys and clicks, random assignment, chat commands, localized speech, upgrades hidden
 * from saves, and the once-per-level notice.
 */
using Xunit;

namespace GuestMedic.Tests;

public class CoreTests
{
    // Panel points at 1920×1080: rows of the player list (1 = Host), their checkbox and "Explain role".
    static float Row(int row) => 466f + (row - 1) * 34.25f;
    const float Checkbox = 435f, RowButton = 905f, Explain = 1420f;

    /// <summary>Opens the panel, chooses the row (1 = Host) and the role by arrow keys from Medic, and grants it.</summary>
    static string Grant(HostRun run, int row, int role)
    {
        var keys = new List<string> { "key F8" };
        // Row 1 is the Host and needs no arrow, so row 2 takes one DownArrow.
        keys.AddRange(Enumerable.Repeat("key DownArrow", row - 1));
        // RightArrows are counted from Medic: role 14 lands on Magnet and role 2 on Tank, as the
        // grants below assert.
        keys.AddRange(Enumerable.Repeat("key RightArrow", role));
        keys.AddRange(new[] { "key Return", "wait 1" });
        return run.Run(keys.ToArray());
    }

    [Fact]
    public void ConfiguredMenuKeyOpensThePanel()
    {
        // Before the run starts, the callback writes a config into the config directory that
        // rebinds the menu key to F9; the first assertion shows that F8 then no longer opens the
        // panel.
        using var run = new HostRun(config =>
        {
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "Guest-Role.cfg"), "[Controls]\nHostMenuKey = F9\n");
        });
        Assert.DoesNotContain("ROLE ASSIGNMENT", run.Run("key F8", "screen"));
        Assert.Contains("ROLE ASSIGNMENT", run.Run("key F9", "screen"));
    }

    [Fact]
    public void PanelGrantsLabelsAndClearsALaterRole()
    {
        using var run = new HostRun();
        run.Run("players Alice Bob");
        var granted = Grant(run, 2, 14);
        Assert.Contains("Granted Magnet to Alice [Guest]", granted);
        Assert.Contains("2.  Alice [Guest]    [Magnet]", run.Run("key F8", "screen"));
        // On reopening, the panel starts at row 1, so one DownArrow selects Alice before Backspace
        // clears her role.
        var cleared = run.Run("key DownArrow", "key Backspace", "screen");
        Assert.Contains("Role cleared: Alice [Guest]. Stage budgets were kept.", cleared);
        Assert.Contains("2.  Alice [Guest]   [No role]", cleared);
        Assert.DoesNotContain("ROLE ASSIGNMENT", run.Run("key Escape", "screen"));
    }

    [Fact]
    public void ArrowsSkipTheRetiredSlot()
    {
        using var run = new HostRun();
        // Twenty-six RightArrows from Medic land on Influencer; the steps below show Rider just
        // before it and the list wrapping from Influencer back to Medic.
        run.Run(new[] { "key F8" }.Concat(Enumerable.Repeat("key RightArrow", 26)).ToArray());
        Assert.Contains("ASSIGN  Influencer", run.Run("screen"));
        Assert.Contains("ASSIGN  Rider", run.Run("key LeftArrow", "screen"));
        Assert.Contains("ASSIGN  Medic", run.Run("key RightArrow", "key RightArrow", "screen"));
    }

    [Fact]
    public void PanelClicksChooseRoleAndPlayerAndAssign()
    {
        using var run = new HostRun();
        // Clicking 609,361 picks Tank, as the log shows; the row button at Row(2) picks Alice, and
        // 859,710 assigns, after which the panel is closed.
        run.Run("players Alice", "key F8", "click 609 361", $"click {RowButton} {Row(2)}", "click 859 710", "frames 1");
        Assert.Contains("Granted Tank to Alice [Guest]", run.Log);
        Assert.DoesNotContain("ROLE ASSIGNMENT", run.Run("screen"));
    }

    [Fact]
    public void HoldingTheMenuKeyGivesCheckedPlayersDifferentRoles()
    {
        using var run = new HostRun();
        // seed 1 fixes the random draw; both guests are checked and the panel is closed before F8
        // is held for 1.1 s.
        run.Run("seed 1", "players Alice Bob", "key F8", $"click {Checkbox} {Row(2)}", $"click {Checkbox} {Row(3)}", "key Escape", "hold F8 1.1", "wait 1.5");
        // Collects the role name of each grant to Alice or Bob, in log order.
        var granted = System.Text.RegularExpressions.Regex.Matches(run.Log, @"Granted (\w+) to (Alice|Bob)").Select(m => m.Groups[1].Value).ToList();
        Assert.Contains("Random roles: 2 assigned. Stage budgets retained.", run.Run("screen"));
        Assert.Equal(2, granted.Count);
        Assert.NotEqual(granted[0], granted[1]);
        Assert.DoesNotContain("DemonLord", granted);
    }

    [Fact]
    public void RandomRolesNeedACheckedPlayerAndTheMainState()
    {
        using var run = new HostRun();
        // 960,754 is the point these tests click for random roles; with nobody checked, it
        // refuses.
        run.Run("players Alice", "key F8", "click 960 754", "frames 2");
        Assert.Contains("Random roles: check at least one connected player in the panel.", run.Run("screen"));
        run.Run($"click {Checkbox} {Row(2)}");
        run.Host.Run("frames 1");
        // Forcing the director into Outro makes the second attempt fail the state check, although
        // a player is checked.
        GameDirector.instance.currentState = GameDirector.gameState.Outro;
        Assert.Contains("Random roles: wait until players are ready.", run.Run("click 960 754", "frames 2", "screen"));
    }

    [Fact]
    public void RandomRolesNeverGiveDemonLordNorBurgerWithoutTheBurgerHead()
    {
        using var run = new HostRun();
        run.Run("players Alice", "key F8", $"click {Checkbox} {Row(2)}");
        // Twelve seeds give twelve draws for Alice; the trailing space in the pattern matches
        // whole role names only.
        for (int seed = 0; seed < 12; seed++) run.Run("seed " + seed, "click 960 754", "frames 2");
        Assert.Contains("Granted", run.Log);
        Assert.DoesNotMatch("Granted (DemonLord|Burger) ", run.Log);
    }

    [Fact]
    public void ChatCommandsAnswerThroughTheSendersAvatar()
    {
        using var run = new HostRun();
        run.Run("players Alice", "frames 1");
        // Upper case and a trailing space are still read as /roles, and the reply is spoken
        // through Alice's avatar.
        Assert.Contains("[Speech] Alice: You currently have no role.", run.Run("chat Alice /ROLES ", "wait 1"));
        Grant(run, 2, 2);
        Assert.Contains("[Speech] Alice: Tank. Type /self to hear about your role.", run.Run("chat Alice /roles", "wait 1"));
        Assert.Contains("[Speech] Alice: Invincibility ready", run.Run("chat Alice /c", "wait 1"));
        // This English run expects Build(2, false), while the ja run below expects Build(2, true).
        Assert.Contains("[Speech] Alice: " + RoleExplanationText.Build(2, false), run.Run("chat Alice /self", "wait 6"));
        // /quit clears the role on the host side, so the state line shows no role.
        var quit = run.Run("chat Alice /quit", "wait 2", "state Alice");
        Assert.Contains("[Speech] Alice: No role", quit);
        Assert.Contains("Cleared Guest-Role role from Alice [Guest]", quit);
        Assert.Contains("Alice: role none", quit);
    }

    [Fact]
    public void GrantIsAnnouncedAndExplainedInTheGamesLanguage()
    {
        using var run = new HostRun();
        run.Run("players Alice", "locale ja");
        Assert.Contains("[Speech] Alice: タンク", Grant(run, 2, 2));
        // Clicking the Explain column on Alice's row speaks the role explanation in Japanese.
        Assert.Contains("[Speech] Alice: " + RoleExplanationText.Build(2, true), run.Run("key F8", $"click {Explain} {Row(2)}", "wait 3"));
        run.Run("locale en");
    }

    [Fact]
    public void RoleSpeechDrawsNoEnemyButPlainChatDoes()
    {
        using var run = new HostRun();
        run.Run("players Alice", "listener Alice");
        Grant(run, 2, 2);
        Assert.Contains("[Speech] Alice: Tank", run.Log);
        // The role announcement leaves the listener roaming, while an ordinary chat line sends it
        // to Investigate within two frames.
        Assert.Contains("[Enemy] Listener: Roaming", run.Run("wait 2", "enemies"));
        Assert.Contains("[Enemy] Listener: Investigate", run.Run("chat Alice hello", "frames 2", "enemies"));
    }

    [Fact]
    public void SavesKeepPurchasedUpgradesAndAResetReleasesTheRole()
    {
        using var run = new HostRun();
        run.Run("players Alice", "upgrade Alice Speed 2");
        // Role 6 hides one Speed level: the live state shows 1 of the 2 bought.
        Grant(run, 2, 6);
        Assert.Contains("upgrades Speed 1", run.Run("state Alice"));
        // The save records the bought level 2, while the live state keeps showing 1 afterwards.
        Assert.Contains("[Save] Alice: upgrades Speed 2", run.Run("save s1"));
        Assert.Contains("upgrades Speed 1", run.Run("state Alice"));
        // resetstats releases the role.
        var reset = run.Run("upgrade Alice Speed", "resetstats", "state Alice");
        Assert.Contains("Alice: role none", reset);
    }

    [Fact]
    public void UsingAnUpgradeTheRoleHidesTellsHowManyMoreAreSwallowed()
    {
        using var run = new HostRun();
        run.Run("players Alice");
        Grant(run, 2, 2);
        // The Tank (role 2) swallows Speed with a spoken notice; the next use, Health, brings no
        // speech.
        Assert.Contains("[Speech] Alice: My role absorbed this upgrade. The next one will be absorbed too.", run.Run("useupgrade Alice Speed", "wait 4"));
        Assert.DoesNotContain("[Speech] Alice", run.Run("useupgrade Alice Health", "wait 4"));
    }

    [Fact]
    public void NewStageNoticeComesOncePerLevel()
    {
        using var run = new HostRun();
        // The notice shows within two frames of the start, is gone after nine seconds, and returns
        // only when level starts a new level.
        Assert.Contains("New stage: Medic 1 revival stock", run.Run("frames 2", "screen"));
        Assert.DoesNotContain("New stage", run.Run("wait 9", "screen"));
        Assert.Contains("New stage: Medic 1 revival stock", run.Run("level", "screen"));
    }
}
