// Host commands for the core jobs: the game's locale, cosmetics, a listening enemy, saves and
// stats, upgrades bought or used from an item, and a new level.
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>`locale CODE`: the game's language (en, ja).</summary>
    [Command("locale")]
    void CoreLocale(string[] args) => UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = new() { Identifier = new() { Code = args[0] } };

    /// <summary>`listener NAME`: an enemy that investigates noises stands beside the player.</summary>
    [Command("listener")]
    void CoreListener(string[] args)
    {
        var enemy = new GameObject("Listener", typeof(Enemy), typeof(EnemyStateInvestigate));
        enemy.transform.position = Find(args[0]).transform.position + Vector3.forward;
        enemy.GetComponent<Enemy>().CurrentState = EnemyState.Roaming;
        Frame();
    }

    /// <summary>`useupgrade NAME KIND`: the player uses an upgrade item (Health, Speed, Strength, Stamina).</summary>
    [Command("useupgrade")]
    void CoreUseUpgrade(string[] args)
    {
        var type = args[1] switch { "Health" => typeof(ItemUpgradePlayerHealth), "Speed" => typeof(ItemUpgradePlayerSprintSpeed), "Strength" => typeof(ItemUpgradePlayerGrabStrength), _ => typeof(ItemUpgradePlayerEnergy) };
        var item = new GameObject("Upgrade " + args[1], typeof(PhotonView), typeof(ItemToggle), type);
        item.GetComponent<ItemToggle>().ToggleItem(true, Find(args[0]).photonView.ViewID);
        type.GetMethod("Upgrade").Invoke(item.GetComponent(type), null);
        UnityEngine.Object.Destroy(item);
        Frame();
    }

    /// <summary>`load NAME` / `resetstats`: the game loads a save or resets its stats.</summary>
    [Command("load")] void CoreLoad(string[] args) { StatsManager.instance.LoadGame(args[0]); Frame(); }
    [Command("resetstats")] void CoreResetStats(string[] args) { StatsManager.instance.ResetAllStats(); Frame(); }

    /// <summary>`level`: the next level is generated and starts.</summary>
    [Command("level")]
    void CoreLevel(string[] args)
    {
        UnityEngine.Object.Destroy(LevelGenerator.Instance.gameObject);
        Frame();
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Generate();
        Frame();
    }

    /// <summary>`seed N`: the engine's random numbers start again from seed N.</summary>
    [Command("seed")] void CoreSeed(string[] args) => UnityEngine.Random.InitState(int.Parse(args[0]));
}
