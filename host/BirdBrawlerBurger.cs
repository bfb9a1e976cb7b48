// Host commands and world parts for the Bird, Brawler and Burger jobs: the game's part only
// (a player tumbling, landing, grabbing, being hurt, wearing a cosmetic; enemies; weapons; saving).
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>The Burger head cosmetic.</summary>
    [World]
    void BuildBirdBrawlerBurger()
    {
        MetaManager.instance.AddCosmetic(new CosmeticAsset { assetName = "Burger", type = SemiFunc.CosmeticType.HeadAccessory });
    }

    static T Spawned<T>(string assetName) where T : Component =>
        UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Items/" + assetName)).GetComponent<T>();

    /// <summary>`enemystate NAME`: prints the enemy's health and state.</summary>
    [Command("enemystate")]
    void PrintEnemy(string[] args)
    {
        var enemy = FindEnemy(args[0]).Enemy;
        var health = enemy.GetComponent<EnemyHealth>();
        var stun = enemy.GetComponent<EnemyStateStunned>();
        Console.WriteLine($"[Enemy] {args[0]}: health {health.healthCurrent}/{health.health}; {enemy.CurrentState}{(stun && stun.stunTimer > 0f ? $" {stun.stunTimer:0.0}s" : "")}");
    }

    /// <summary>`tumble NAME`: the player jumps and tumbles in mid-air (tumble request by input).</summary>
    [Command("tumble")]
    void Tumble(string[] args)
    {
        var avatar = Find(args[0]);
        avatar.transform.position += Vector3.up * 2f;
        avatar.isGrounded = false;
        avatar.tumble.TumbleRequest(true, true);
        Frame();
    }

    /// <summary>`jump NAME VX VY VZ`: the player leaves the ground moving at that velocity.</summary>
    [Command("jump")]
    void Jump(string[] args)
    {
        var avatar = Find(args[0]);
        avatar.transform.position += Vector3.up * 2f;
        avatar.isGrounded = false;
        avatar.GetComponent<Rigidbody>().linearVelocity = new Vector3(float.Parse(args[1]), float.Parse(args[2]), float.Parse(args[3]));
        Frame();
    }

    /// <summary>`untumble NAME`: the player asks to leave the tumble (exit request by input).</summary>
    [Command("untumble")]
    void Untumble(string[] args) { Find(args[0]).tumble.TumbleRequest(false, true); Frame(); }

    /// <summary>`land NAME [DAMAGE]`: the player lands; a fall that deals DAMAGE hurts unless the fall-damage reset is running.</summary>
    [Command("land")]
    void Land(string[] args)
    {
        var avatar = Find(args[0]);
        avatar.transform.position = Vector3.Scale(avatar.transform.position, new Vector3(1f, 0f, 1f));
        avatar.isGrounded = true;
        if (avatar.isTumbling) avatar.tumble.TumbleSet(false, false, true);
        if (args.Length > 1 && avatar.fallDamageResetTimer <= 0f) avatar.playerHealth.Hurt(int.Parse(args[1]), false);
        Frame();
    }

    /// <summary>`body NAME`: prints the player's tumble body (tumbling, grounded, gravity, velocity), wings gauge and own velocity.</summary>
    [Command("body")]
    void PrintBody(string[] args)
    {
        var avatar = Find(args[0]);
        var rb = avatar.tumble.GetComponent<Rigidbody>();
        var move = avatar.GetComponent<Rigidbody>().linearVelocity;
        var wings = avatar.GetComponentInChildren<ItemUpgradePlayerTumbleWingsLogic>();
        float gauge = wings ? (float)typeof(ItemUpgradePlayerTumbleWingsLogic).GetField("tumbleWingTimer", Engine.Flags).GetValue(wings) : 0f;
        Console.WriteLine($"[Body] {avatar.playerName}: {(avatar.isTumbling ? "tumbling" : "standing")}, {(avatar.isGrounded ? "grounded" : "airborne")}, gravity {(rb.useGravity ? "on" : "off")}, velocity {rb.linearVelocity.x:0.00} {rb.linearVelocity.y:0.00} {rb.linearVelocity.z:0.00}, wings {gauge:0.00}; moving {move.x:0.00} {move.y:0.00} {move.z:0.00}");
    }

    /// <summary>`wear NAME COSMETIC` / `unwear NAME COSMETIC`: the player puts a cosmetic on or takes it off.</summary>
    [Command("wear")]
    void Wear(string[] args) => WearCosmetic(args, true);

    [Command("unwear")]
    void Unwear(string[] args) => WearCosmetic(args, false);

    void WearCosmetic(string[] args, bool on)
    {
        var assets = (List<CosmeticAsset>)typeof(MetaManager).GetField("cosmeticAssets", Engine.Flags).GetValue(MetaManager.instance);
        int index = assets.FindIndex(a => a.assetName == args[1]);
        var worn = Find(args[0]).playerCosmetics.cosmeticEquippedRaw;
        if (on && !worn.Contains(index)) worn.Add(index);
        if (!on) worn.Remove(index);
        Frame();
    }

    /// <summary>`tumblehit NAME ENEMY`: the tumbling player crashes into the enemy (the tumble's hurt collider strikes it).</summary>
    [Command("tumblehit")]
    void TumbleHit(string[] args)
    {
        var avatar = Find(args[0]);
        if (avatar.tumble.hurtCollider.EnemyHurt(FindEnemy(args[1]).Enemy)) avatar.tumble.HitEnemy();
        Frame();
    }

    /// <summary>`shoot NAME ENEMY`: the player shoots a handgun (spawned into their hands the first time) at the enemy from 3 m.</summary>
    [Command("shoot")]
    void Shoot(string[] args)
    {
        var avatar = Find(args[0]);
        var gun = avatar.physGrabber.grabbedPhysGrabObject ? avatar.physGrabber.grabbedPhysGrabObject.GetComponent<ItemGun>() : null;
        if (!gun) { gun = Spawned<ItemGun>("Item Gun Handgun"); gun.GetComponent<PhysGrabObject>().GrabStarted(avatar.physGrabber); }
        var target = FindEnemy(args[1]).Enemy.transform.position;
        gun.GetComponent<PhysGrabObject>().Teleport(target + Vector3.back * 3f, Quaternion.LookRotation(Vector3.forward));
        var toggle = gun.GetComponent<ItemToggle>();
        toggle.ToggleItem(!toggle.toggleState, avatar.photonView.ViewID);
        Frames(3);
    }

    /// <summary>`save [FILE]`: the game saves (to "host" by default); prints each player's upgrades as the save file holds them.</summary>
    [Command("save")]
    void Save(string[] args)
    {
        string file = args.Length > 0 ? args[0] : "host";
        StatsManager.instance.SaveGame(file);
        var saved = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(File.ReadAllText(Application.persistentDataPath + "/saves/" + file + "/" + file + ".es3"));
        foreach (var avatar in players.Values)
        {
            var upgrades = string.Join(", ", saved.Where(d => d.Key.StartsWith("playerUpgrade") && d.Value.GetValueOrDefault(avatar.steamID) != 0)
                .Select(d => $"{d.Key["playerUpgrade".Length..]} {d.Value[avatar.steamID]}"));
            Console.WriteLine($"[Save] {avatar.playerName}: upgrades {(upgrades.Length > 0 ? upgrades : "none")}");
        }
    }
}
