/*
 * Covers the Negotiator, Magnet, Mage and King roles by granting each through panel key presses,
 * staging valuables, enemies, walls, items and shops with setup commands, and matching speech,
 * point, enemy, position, hit and state lines. Grant turns a role index and a row into an
 * arrow-key sequence. Start adds Alice, runs the setup commands and grants the role to the Host;
 * the first King test grants to Alice instead. Seeds fix random outcomes such as negotiation
 * results, shop stock and discounts.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace GuestMedic.Tests;

public class NegotiatorMagnetMageKingTests
{
    /// <summary>
    /// The number of RightArrow presses from Medic to each role.
    /// </summary>
    const int Negotiator = 13, Magnet = 14, Mage = 15, King = 16;

    /// <summary>The host opens the panel, steps right to the role, down to the player, and grants.</summary>
    static string[] Grant(int role, int row = 0) =>
        new[] { "key F8", "frames 1" }.Concat(Enumerable.Repeat(new[] { "key RightArrow", "frames 1" }, role).SelectMany(k => k))
        .Concat(Enumerable.Repeat(new[] { "key DownArrow", "frames 1" }, row).SelectMany(k => k)).Concat(new[] { "key Return", "frames 1" }).ToArray();

    static HostRun Start(int role, params string[] before)
    {
        var run = new HostRun();
        // Setup commands in before run after Alice joins and before the grant.
        run.Run(new[] { "players Alice", "frames 5" }.Concat(before).ToArray());
        run.Run(Grant(role));
        return run;
    }

    // Negotiator

    [Fact]
    public void NegotiatorInsideAFundedPointHoldsItAndAsksTheTaxman()
    {
        // Two valuables worth 600 and 500 sit in the point: 1100 against a goal of 1000.
        using var run = Start(Negotiator, "valuable 600 20 0.5 0", "valuable 500 21 0.5 1", "extract");
        string held = run.Run("move Host 20 0 0", "wait 5", "point");
        Assert.Contains("[Speech] Host: Taxman", held);
        Assert.Contains("[Point] Active; haul 1100/1000", held);
        // Leaving the point lets it start extracting.
        Assert.Contains("[Point] Extracting", run.Run("move Host 0 0 0", "wait 5", "point"));
    }

    [Fact]
    public void NegotiateChangesTheValuablesAtThePointOncePerPoint()
    {
        using var run = Start(Negotiator, "valuable 600 20 0.5 0", "valuable 500 21 0.5 1", "extract", "seed 1");
        string log = run.Run("move Host 20 0 0", "wait 1", "chat Host negotiate", "wait 9", "point");
        Assert.Contains("[Speech] Host: These valuables should be worth more.", log);
        // The seed fixes the outcome: a deal raises both by 10% (600 to 660, 500 to 550), a
        // breakdown lowers both by 10% (540, 450), and otherwise they stay.
        Assert.Contains(log.Contains("We have a deal.") ? "valuables 660, 550" : log.Contains("broken down") ? "valuables 540, 450" : "valuables 600, 500", log);
        Assert.Contains("[Speech] Host: I've already negotiated here.", run.Run("chat Host negotiate"));
    }

    [Fact]
    public void NegotiateOutsideAnExtractionPointIsPlainChat()
    {
        using var run = Start(Negotiator, "valuable 600 20 0.5 0", "extract");
        // Away from the point, the word is spoken as ordinary chat, and no negotiation line
        // appears.
        Assert.Contains("[Speech] Host: negotiate", run.Run("chat Host negotiate", "wait 9"));
        Assert.DoesNotContain("worth more", run.Log);
    }

    [Fact]
    public void NarrowedEyesAtAHighStackEarnAPumpkinBonusAfterLeaving()
    {
        // Three valuables are stacked at heights 0.34, 0.83 and 1.32 at x 40.
        using var run = Start(Negotiator, "tower", "extract", "valuable 300 40 0.34 0", "valuable 300 40 0.83 0", "valuable 300 40 1.32 0");
        Assert.Contains("[Speech] Host: Height bonus ready", run.Run("move Host 40 0 0", "expression Host 3", "wait 2"));
        // Leaving for x 45 starts a countdown that ends with 300 pumpkins.
        string log = run.Run("move Host 45 0 0", "wait 12", "point");
        Assert.Contains("[Speech] Host: Bonus arrives in", log);
        Assert.Contains("[Speech] Host: 1", log);
        Assert.Contains("[Speech] Host: Bonus received", log);
        Assert.Contains("pumpkins 300", log);
    }

    [Fact]
    public void AStackBelowTheRequiredHeightEarnsNoBonus()
    {
        // Two stacked valuables fall short of the required height.
        using var run = Start(Negotiator, "tower", "extract", "valuable 300 40 0.34 0", "valuable 300 40 0.83 0");
        string log = run.Run("move Host 40 0 0", "expression Host 3", "wait 3", "move Host 45 0 0", "wait 10", "point");
        Assert.Contains("[Speech] Host: Almost there", log);
        Assert.DoesNotContain("Bonus", log);
        // The pumpkin field of the point line stays empty.
        Assert.EndsWith("pumpkins \n", log);
    }

    [Fact]
    public void NegotiatorHidesOneStaminaLevel()
    {
        using var run = Start(Negotiator, "upgrade Host Stamina 2");
        // Two bought Stamina levels show as 1 while the role is held.
        Assert.Contains("upgrades Stamina 1", run.Run("wait 1", "state Host"));
    }

    [Fact]
    public void NegotiateInTheShopPutsExtraStockOnTheShelvesOncePerShop()
    {
        using var run = Start(Negotiator, "shop", "seed 1");
        // Seed 1 fixes the extra stock, which includes a Sledge Hammer.
        string log = run.Run("chat Host negotiate", "wait 9", "items");
        Assert.Contains("[Speech] Host: You have some stock that isn't on the shelves yet.", log);
        Assert.Contains("[Speech] Host: Not bad.", log);
        Assert.Contains("[Item] Sledge Hammer at", log);
        Assert.Contains("[Speech] Host: I've already negotiated at this shop.", run.Run("chat Host negotiate"));
    }

    [Fact]
    public void ShopKeeperGivesTheNegotiatorDiscountsMoreOften()
    {
        using var run = Start(Negotiator, "shop", "item 0 1 1 Item Staff Torque");
        // Each count resets seed 5 so that both players face the same draws, then shows the held
        // staff 60 times, releases it and counts the discount lines.
        int Discounts(string player) => Regex.Matches(run.Run(new[] { "seed 5", "grab " + player + " Item Staff Torque" }
            .Concat(Enumerable.Repeat("show " + player, 60)).Append("grab " + player).ToArray()), ": discount").Count;
        int negotiator = Discounts("Host"), other = Discounts("Alice");
        // The negotiator's band of 26 to 38 out of 60 sits above the other player's 12 to 28.
        Assert.InRange(negotiator, 26, 38);
        Assert.InRange(other, 12, 28);
    }

    // Magnet

    [Fact]
    public void MagnetNarrowedEyesPullObjectsIn()
    {
        using var run = Start(Magnet, "valuable 100 3 0.3 0");
        // A valuable 3 m away is pulled to 0.85 within 1.5 s.
        string log = run.Run("expression Host 3", "wait 1.5", "pos Valuable 100");
        Assert.Contains("[Speech] Host: Attraction", log);
        Assert.Contains("[Pos] Valuable 100: 0.85 0.30 0.00", log);
    }

    [Fact]
    public void MagnetNarrowedEyesPullAStandingAlly()
    {
        using var run = Start(Magnet);
        // Within 0.1 s Alice tumbles, with a velocity component of −1 or below.
        Assert.Matches(@"\[Body\] Alice: tumbling, .*velocity -[1-9]", run.Run("expression Host 3", "wait 0.1", "body Alice"));
    }

    [Fact]
    public void MagnetWideEyesPushObjectsAwayAndStunEnemies()
    {
        using var run = Start(Magnet, "enemy Duck 100 2 0.3 0", "valuable 100 0 0.3 2");
        // Wide eyes push the duck from 2 to at least 4 and stun it for about a second, and push
        // the valuable from 2 to at least 4.
        string log = run.Run("expression Host Crazy", "wait 0.5", "enemies", "pos Valuable 100");
        Assert.Contains("[Speech] Host: Repulsion unleashed!", log);
        Assert.Matches(@"\[Enemy\] Duck: Stunned; health 100/100; stun 1\.\d; at [4-9]\.", log);
        Assert.Matches(@"\[Pos\] Valuable 100: 0\.00 \S+ [4-9]\.", log);
    }

    [Fact]
    public void MagnetPushHurtsAnEnemyPinnedAgainstAWallEveryTwoSeconds()
    {
        using var run = Start(Magnet, "enemy Duck 100 1.5 0.3 0", "wall 3.5 0.3 0 1 4 4");
        // Pinned against the wall 3.5 m away, the duck is unhurt at 1 s, then loses 10 at 3 s and
        // 10 more at 5 s.
        string log = run.Run("expression Host Crazy", "wait 1", "enemies", "wait 2", "enemies", "wait 2", "enemies");
        Assert.Contains("[Enemy] Duck: Stunned; health 100/100", log);
        Assert.Contains("[Enemy] Duck: Stunned; health 90/100", log);
        Assert.Contains("[Enemy] Duck: Stunned; health 80/100", log);
    }

    [Fact]
    public void MagnetFieldCostsTwoHealthASecondAndGivesItBackLater()
    {
        using var run = Start(Magnet);
        // 3.1 s of field costs 6 health, 2 per second.
        Assert.Contains("health 94/100", run.Run("expression Host 3", "wait 3.1", "expression Host off", "state Host"));
        // The health is still missing 11 s after the field ends; 5 s later, all 6 are back.
        Assert.Contains("health 94/100", run.Run("wait 11", "state Host"));
        Assert.Contains("health 100/100", run.Run("wait 5", "state Host"));
    }

    [Fact]
    public void MagnetIronWeaponsDealHalfDamage()
    {
        using var run = Start(Magnet, "enemy Duck 100 0 0.3 3", "item 0 1 1 Item Melee Sledge Hammer", "item 1 1 1 Item Melee Baseball Bat");
        // An empty grab releases the held item.
        string log = run.Run("grab Host Item Melee Sledge", "hit Host Duck", "grab Host", "grab Host Item Melee Baseball", "hit Host Duck", "grab Host", "grab Alice Item Melee Sledge", "hit Alice Duck");
        Assert.Contains("[Speech] Host: This weapon doesn't suit me.", log);
        // The Magnet's sledge hit does 10, the bat does 20, and Alice's sledge does 20, so only
        // the sledge in the Magnet's hands is halved.
        Assert.Contains("[Hit] Host hits Duck: health 90", log);
        Assert.Contains("[Hit] Host hits Duck: health 70", log);
        Assert.Contains("[Hit] Alice hits Duck: health 50", log);
    }

    // Mage

    [Fact]
    public void MageChatCastsSpellsForHealthUntilManaRunsOutAndHealthReturns()
    {
        using var run = Start(Mage);
        // Three one-letter spells cost 25 health in total.
        string log = run.Run("chat Host g", "chat Host r", "chat Host s", "state Host");
        Assert.Contains("[Speech] Host: Gravity", log);
        Assert.Contains("[Speech] Host: Roll", log);
        Assert.Contains("[Speech] Host: Star", log);
        Assert.Contains("health 75/100", log);
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<SlowProjectile>().Length);
        // A fourth cast runs out of mana.
        Assert.Contains("[Speech] Host: Out of mana. Available in 30 seconds.", run.Run("chat Host g"));
        // After 13 s, five health has come back.
        Assert.Contains("health 80/100", run.Run("wait 13", "state Host"));
    }

    [Fact]
    public void MageUnknownSpellLetterIsPlainChatAndASpellNeedsMoreHealthThanItCosts()
    {
        using var run = Start(Mage);
        // An unknown letter is spoken as chat and costs nothing.
        string log = run.Run("chat Host x", "state Host");
        Assert.Contains("[Speech] Host: x", log);
        Assert.Contains("health 100/100", log);
        // At 10 health, Gravity, which costs 10, is refused: health must exceed the cost.
        log = run.Run("hurt Host 90", "chat Host g", "state Host");
        Assert.Contains("[Speech] Host: Not enough health", log);
        Assert.Contains("health 10/100", log);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<SlowProjectile>());
    }

    [Fact]
    public void MagePreparedSpellIsCastByWideEyes()
    {
        using var run = Start(Mage);
        // gs prepares Gravity at no cost; wide eyes then cast it for 10.
        string log = run.Run("chat Host gs", "state Host", "expression Host Crazy", "state Host");
        Assert.Contains("[Speech] Host: Gravity Set", log);
        Assert.Contains("health 100/100", log);
        Assert.Contains("Mage prepared cast requested: Gravity", log);
        Assert.Contains("health 90/100", log);
    }

    [Fact]
    public void StaffHeldByTheMageLastsLonger()
    {
        using var run = Start(Mage, "item 0 1 1 Item Staff Torque");
        // The staff's effect lasts 6.5 s for the Mage and 5.0 s for Alice, 30% longer.
        Assert.Contains("effect lasts 6.5 s", run.Run("grab Host Item Staff Torque", "use Host"));
        Assert.Contains("effect lasts 5.0 s", run.Run("grab Host", "grab Alice Item Staff Torque", "use Alice"));
    }

    [Fact]
    public void MageHidesOneHealthLevel()
    {
        using var run = Start(Mage, "upgrade Host Health 2");
        // Two bought Health levels show as 1, with a maximum of 120.
        Assert.Contains("health 120/120; upgrades Health 1", run.Run("wait 1", "state Host"));
    }

    // King

    [Fact]
    public void KingRaisesEveryUpgradeAndNearAlliesGetMoreStrength()
    {
        using var run = new HostRun();
        run.Run("players Alice Bob", "frames 5");
        // Row 1 makes Alice the King.
        run.Run(Grant(King, 1));
        string log = run.Run("wait 1", "state Alice", "state Bob");
        // Every upgrade rises by one for everyone, which raises max health to 120 but not current
        // health; Bob, nearby, gets one more Strength.
        Assert.Contains("[State] Alice: role [King]; health 100/120; upgrades CrouchRest 1, ExtraJump 1, Health 1, Range 1, Stamina 1, Strength 1", log);
        Assert.Contains("[State] Bob: role none; health 100/120; upgrades CrouchRest 1, ExtraJump 1, Health 1, Range 1, Stamina 1, Strength 2", log);
        // 30 m away, Bob loses the extra Strength.
        Assert.Contains("Range 1, Stamina 1, Strength 1", run.Run("move Bob 30 0 0", "wait 1", "state Bob"));
    }

    [Fact]
    public void DeadKingLowersEveryUpgrade()
    {
        using var run = Start(King, "upgrade Alice Stamina 2");
        Assert.Contains("Stamina 3", run.Run("wait 1", "state Alice"));
        // Killing the King drops Alice from 3 to 1, one below the 2 she bought.
        Assert.Contains("upgrades Stamina 1", run.Run("hurt Host 200", "wait 1", "state Alice"));
    }

    [Fact]
    public void AlliesNearTheKingDealMoreDamage()
    {
        using var run = Start(King, "enemy Duck 100 0 0.3 4", "item 1 1 1 Item Melee Baseball Bat", "grab Alice Item Melee Baseball");
        // Near the King, Alice's bat takes 22; 20 m away, it takes 20.
        Assert.Contains("[Hit] Alice hits Duck: health 78", run.Run("hit Alice Duck"));
        Assert.Contains("[Hit] Alice hits Duck: health 58", run.Run("move Alice 20 0 0", "hit Alice Duck"));
    }

    [Fact]
    public void KingWideEyesStunEnemiesInFrontByDifficulty()
    {
        using var run = Start(King, "enemy Duck 100 0 0.3 4 - 2", "enemy Crab 100 0 0.3 -4");
        // The duck ahead is stunned for 9.5 to 10 s, while the crab behind keeps roaming.
        string log = run.Run("expression Host Crazy", "enemies");
        Assert.Contains("[Speech] Host: Bow before me.", log);
        Assert.Matches(@"\[Enemy\] Duck: Stunned; health 100/100; stun (9\.[5-9]|10\.0)", log);
        Assert.Contains("[Enemy] Crab: Roaming", log);
    }

    [Fact]
    public void KingCommandAgainDuringTheCooldownIsInsolent()
    {
        using var run = Start(King, "enemy Duck 100 0 0.3 4 - 3");
        // The first command, then 6 s into the cooldown.
        run.Run("expression Host Crazy", "expression Host off", "wait 6");
        // The second command is refused, and the duck is not stunned.
        string log = run.Run("expression Host Crazy", "wait 0.5", "enemies");
        Assert.Contains("[Speech] Host: Insolent.", log);
        Assert.Contains("[Enemy] Duck: Roaming", log);
    }
}
