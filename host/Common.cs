// Host commands that the jobs of many roles share: a player grabs, lets go, makes an expression,
// takes an upgrade, is hurt, falls into a pit or dies, swings a melee weapon.
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>`grab NAME [TARGET]`: the player lets go of what he holds and grabs TARGET: another player
    /// (his death head when dead, his tumbling body while tumbling, else his hand), `head:PLAYER`,
    /// `held:PLAYER` (what that player holds), `drone` (the healing drone), an enemy, or an object or
    /// item by name (or the beginning of its name; spaces in an item name written as '_').</summary>
    [Command("grab")] void Grab(string[] a)
    {
        var avatar = Find(a[0]);
        var grabber = avatar.physGrabber;
        LetGo(grabber);
        if (a.Length < 2) { Frame(); return; }
        a = new[] { a[0], string.Join(' ', a.Skip(1)) };
        grabber.grabRevision++;
        if (players.TryGetValue(a[1], out var ally) && !ally.deadSet && !ally.isTumbling)
        {
            ally.GetComponentInChildren<StaticGrabObject>(true).playerGrabbing.Add(grabber);
            grabber.grabbed = true;
        }
        else
        {
            var target = GrabTarget(avatar, a[1]);
            target.GrabLinkRPC(grabber.photonView.ViewID, 0, target.transform.position, Vector3.zero, Quaternion.identity, grabber.grabRevision,
                new PhotonMessageInfo(avatar.photonView.Owner, PhotonNetwork.ServerTimestamp, target.GetComponent<PhotonView>()));
        }
        Frame();
    }

    PhysGrabObject GrabTarget(PlayerAvatar near, string target)
    {
        if (target.StartsWith("head:")) return Find(target[5..]).playerDeathHead.GetComponent<PhysGrabObject>();
        if (target.StartsWith("held:")) return Find(target[5..]).physGrabber.grabbedPhysGrabObject;
        if (players.TryGetValue(target, out var p)) return (p.deadSet ? (Component)p.playerDeathHead : p.tumble).GetComponent<PhysGrabObject>();
        if (target == "drone") return UnityEngine.Object.FindObjectsOfType<ItemDroneHeal>().Select(d => d.GetComponent<PhysGrabObject>()).First();
        var named = GameObject.Find(target);
        if (named) return named.GetComponentInParent<PhysGrabObject>() ?? named.GetComponentInChildren<PhysGrabObject>();
        var enemy = UnityEngine.Object.FindObjectsOfType<EnemyParent>().FirstOrDefault(e => e.enemyName == target);
        if (enemy) return enemy.GetComponentInChildren<EnemyRigidbody>(true).GetComponent<PhysGrabObject>();
        return UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().FirstOrDefault(p => p.name.StartsWith(target)) ?? FindItem(near, target);
    }

    static void LetGo(PhysGrabber grabber)
    {
        foreach (var socket in UnityEngine.Object.FindObjectsOfType<StaticGrabObject>()) socket.playerGrabbing.Remove(grabber);
        grabber.grabbed = false;
        grabber.ReleaseObject(-1);
    }

    /// <summary>`release NAME`: the player lets go of what he holds.</summary>
    [Command("release")] void Release(string[] a) { LetGo(Find(a[0]).physGrabber); Frame(); }

    /// <summary>`expression NAME INDEX|EXPRESSION`: the player makes an expression (by index, e.g. 3 narrowed
    /// eyes, 4 closed eyes, 6 joy, or by name, e.g. Angry); `expression NAME off [INDEX]` stops it (all without INDEX).</summary>
    [Command("expression")] void Expression(string[] a)
    {
        var avatar = Find(a[0]);
        var info = new PhotonMessageInfo(avatar.photonView.Owner, PhotonNetwork.ServerTimestamp, avatar.photonView);
        int Index(string s) => int.TryParse(s, out int i) ? i : avatar.playerExpression.expressions.FindIndex(e => string.Equals(e.expressionName, s, StringComparison.OrdinalIgnoreCase));
        if (a[1] != "off") avatar.PlayerExpressionSetRPC(Index(a[1]), 100f, info);
        else if (a.Length > 2) avatar.PlayerExpressionStopRPC(Index(a[2]), info);
        else avatar.PlayerExpressionResetRPC(info);
        Frame();
    }

    /// <summary>`upgrade NAME KIND [N]`: the player takes N upgrades of KIND (Health, Stamina, Strength, Speed,
    /// Range, Throw, Launch, or PunManager's own name, e.g. SprintSpeed, ExtraJump).</summary>
    [Command("upgrade")] void Upgrade(string[] a)
    {
        var names = new Dictionary<string, string> { ["Stamina"] = "Energy", ["Strength"] = "GrabStrength", ["Range"] = "GrabRange", ["Speed"] = "SprintSpeed", ["Throw"] = "ThrowStrength", ["Launch"] = "TumbleLaunch" };
        string kind = names.GetValueOrDefault(a[1], a[1]);
        var method = typeof(PunManager).GetMethod("UpgradePlayer" + kind) ?? typeof(PunManager).GetMethod("Upgrade" + kind) ?? throw new ArgumentException("no upgrade " + a[1]);
        method.Invoke(PunManager.instance, new object[] { Find(a[0]).steamID, a.Length > 2 ? int.Parse(a[2]) : 1 });
        Frame();
    }

    /// <summary>`hurt NAME DAMAGE [enemy|ENEMY]`: the player takes DAMAGE: from a fall, or from the hurt collider of an
    /// enemy (the named one, else the first; one appears if there is none) touching him.</summary>
    [Command("hurt")] void Hurt(string[] a)
    {
        var avatar = Find(a[0]);
        int damage = int.Parse(a[1]);
        if (a.Length < 3) { avatar.playerHealth.Hurt(damage, false); Frame(); return; }
        if (a[2] == "enemy" && !UnityEngine.Object.FindObjectOfType<EnemyParent>()) SpawnEnemy(new[] { "Enemy" });
        var enemy = (a[2] == "enemy" ? UnityEngine.Object.FindObjectOfType<EnemyParent>() : FindEnemy(a[2])).Enemy;
        var hit = new GameObject("Enemy Hurt Collider").AddComponent<HurtCollider>();
        hit.transform.position = avatar.transform.position;
        hit.enemyHost = enemy;
        hit.playerDamage = damage;
        hit.PlayerHurt(avatar);
        UnityEngine.Object.Destroy(hit.gameObject);
        Frame();
    }

    /// <summary>`pit NAME`: the player falls into a death pit, whose hurt collider kills; a dead player's death head touches it.</summary>
    [Command("pit")] void Pit(string[] a)
    {
        var avatar = Find(a[0]);
        var pit = new GameObject("Death Pit").AddComponent<HurtCollider>();
        pit.deathPit = true;
        if (avatar.deadSet) pit.CanHit(avatar.playerDeathHead.gameObject, 0.5f, false, avatar.playerDeathHead.transform.position, HurtCollider.HitType.PhysObject);
        else { pit.playerKill = true; pit.PlayerHurt(avatar); }
        UnityEngine.Object.Destroy(pit.gameObject);
        Frame();
    }

    /// <summary>`die NAME`: the player dies; his death head drops where he stood.</summary>
    [Command("die")] void Die(string[] a) { Find(a[0]).PlayerDeath(-1); Frame(); }

    /// <summary>`enemy NAME [HEALTH] [X Y Z] [KIND|-] [DIFFICULTY]`: an enemy spawns (health 100, 5 m ahead of the origin by
    /// default) with its body, health, vision, investigation and stun; KIND adds that enemy's own part (Beamer gives
    /// EnemyBeamer); DIFFICULTY is 1 to 3. `enemy NAME TYPE X Y Z [HEALTH [KIND]]` spawns one of that type; `enemy NAME`
    /// prints its health and state.</summary>
    [Command("enemy")] void SpawnEnemy(string[] a)
    {
        bool named = UnityEngine.Object.FindObjectsOfType<EnemyParent>().Any(e => e.enemyName == a[0]);
        if (a.Length == 1 && named || a.Length > 1 && !float.TryParse(a[1], out _) && Enum.TryParse<EnemyType>(a[1], true, out _)) { EnemyCommand(a); return; }
        var root = new GameObject("Enemy - " + a[0]);
        root.transform.position = a.Length >= 5 ? new Vector3(Number(a[2]), Number(a[3]), Number(a[4])) : new Vector3(0f, 0f, 5f);
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = a[0];
        if (a.Length > 6) parent.difficulty = (EnemyParent.Difficulty)(int.Parse(a[6]) - 1);
        var enemy = new GameObject("Enemy", typeof(PhotonView), typeof(EnemyHealth), typeof(EnemyVision), typeof(EnemyStateInvestigate), typeof(EnemyStateStunned), typeof(Enemy));
        enemy.transform.SetParent(root.transform, false);
        enemy.GetComponent<EnemyHealth>().health = a.Length > 1 ? int.Parse(a[1]) : 100;
        var body = new GameObject("Rigidbody", typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(EnemyRigidbody));
        body.transform.SetParent(enemy.transform, false);
        enemy.GetComponent<Enemy>().CenterTransform = body.transform;
        if (a.Length > 5 && a[5] != "-") enemy.AddComponent(typeof(Enemy).Assembly.GetType("Enemy" + a[5], true));
        Frame();
    }

    /// <summary>`swing NAME [ENEMY]`: the player swings the melee weapon he holds (a sledgehammer is put in his
    /// hands if he holds none) and its hitbox strikes ENEMY (the first enemy; one appears if there is none);
    /// prints the enemy's health.</summary>
    [Command("swing")] void Swing(string[] a)
    {
        var avatar = Find(a[0]);
        var held = avatar.physGrabber.grabbedPhysGrabObject;
        var melee = held ? held.GetComponent<ItemMelee>() : null;
        if (!melee) { melee = Spawned<ItemMelee>("Item Melee Sledge Hammer"); melee.GetComponent<PhysGrabObject>().GrabStarted(avatar.physGrabber); }
        if (a.Length < 2 && !UnityEngine.Object.FindObjectOfType<EnemyParent>()) SpawnEnemy(new[] { "Enemy" });
        var enemy = a.Length > 1 ? FindEnemy(a[1]) : UnityEngine.Object.FindObjectOfType<EnemyParent>();
        var hit = melee.GetComponentInChildren<HurtCollider>(true).transform;
        melee.GetComponent<PhysGrabObject>().Teleport(enemy.Enemy.transform.position + melee.transform.position - hit.position, melee.transform.rotation);
        melee.StateSet(ItemMelee.State.Active);
        Frames(10);
        melee.StateSet(ItemMelee.State.Idle);
        Frame();
        var health = enemy.Enemy.GetComponent<EnemyHealth>();
        Console.WriteLine($"[Enemy] {enemy.enemyName}: health {health.healthCurrent}/{health.health}");
    }
}
