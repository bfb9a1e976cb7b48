// Host commands and world parts for the Sonic, Gunslinger and Shaman jobs: expressions, sprinting,
// tumbling, enemies that appear and hurt, the Human Gun, the truck's charging station, enemy orbs.
using Photon.Pun;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>`expr NAME EXPRESSION [off]`: the player makes (or stops) the expression, by name (Angry, Closed, Crazy, …) or index.</summary>
    [Command("expr")]
    void SgsExpression(string[] args)
    {
        var avatar = Find(args[0]);
        int index = int.TryParse(args[1], out int i) ? i : avatar.playerExpression.expressions.FindIndex(e => string.Equals(e.expressionName, args[1], StringComparison.OrdinalIgnoreCase));
        if (args.Length > 2 && args[2] == "off") avatar.PlayerExpressionStopRPC(index, default);
        else avatar.PlayerExpressionSetRPC(index, 100f, default);
        Frame();
    }

    /// <summary>`sprint NAME SECONDS [SPEED]`: the player sprints forward (+z) that long at SPEED m/s (8).</summary>
    [Command("sprint")]
    void SgsSprint(string[] args)
    {
        var avatar = Find(args[0]);
        var body = avatar.GetComponent<Rigidbody>();
        Vector3 velocity = Vector3.forward * (args.Length > 2 ? float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 8f);
        avatar.isSprinting = true;
        body.linearVelocity = avatar.rbVelocityRaw = velocity;
        Frames((int)Math.Ceiling(float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) / Time.fixedDeltaTime));
        avatar.isSprinting = false;
        body.linearVelocity = avatar.rbVelocityRaw = Vector3.zero;
        Frame();
    }

    /// <summary>`tumble NAME [SPEED|off]`: the player tumbles, rolling forward (+z) at SPEED m/s (0); `off` gets up.</summary>
    [Command("tumble")]
    void SgsTumble(string[] args)
    {
        var avatar = Find(args[0]);
        var tumble = avatar.tumble;
        var body = tumble.GetComponent<Rigidbody>();
        // The tumbling body is a physics object of its own.
        if (!tumble.GetComponent<PhysGrabObject>()) tumble.gameObject.AddComponent<PhysGrabObject>();
        // The body tumbles from where the player stands; no floor lies under the host's players,
        // so it keeps that height.
        body.useGravity = false;
        tumble.transform.position = avatar.transform.position;
        bool off = args.Length > 1 && args[1] == "off";
        tumble.TumbleRequest(!off, true);
        body.linearVelocity = off ? Vector3.zero : Vector3.forward * (args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 0f);
        Frame();
    }

    /// <summary>`monster NAME DISTANCE [HEALTH]`: an enemy (100 health) appears DISTANCE m ahead (+z) of the player.</summary>
    [Command("monster")]
    void SgsMonster(string[] args)
    {
        var avatar = Find(args[0]);
        var parent = new GameObject("Enemy - Monster " + (UnityEngine.Object.FindObjectsOfType<EnemyParent>().Length + 1));
        parent.transform.position = avatar.transform.position + Vector3.forward * float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture);
        parent.AddComponent<EnemyParent>().enemyName = "Monster";
        var enemy = new GameObject("Enemy", typeof(Enemy), typeof(EnemyHealth), typeof(EnemyStateStunned), typeof(BoxCollider));
        enemy.transform.SetParent(parent.transform, false);
        enemy.GetComponent<EnemyHealth>().health = args.Length > 2 ? int.Parse(args[2]) : 100;
        enemy.GetComponent<Enemy>().CenterTransform = enemy.transform;
        var body = new GameObject("Rigidbody", typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(EnemyRigidbody));
        body.transform.SetParent(parent.transform, false);
        body.GetComponent<Rigidbody>().useGravity = false;
        Frame();
    }

    /// <summary>`monsters`: prints each enemy's health.</summary>
    [Command("monsters")]
    void SgsMonsters(string[] args)
    {
        foreach (var health in UnityEngine.Object.FindObjectsOfType<EnemyHealth>())
            Console.WriteLine($"[Enemy] {health.transform.parent.name}: health {health.healthCurrent}/{health.health}" + (health.dead ? " (dead)" : ""));
    }

    /// <summary>`harm NAME DAMAGE`: an enemy hurts the player.</summary>
    [Command("harm")]
    void SgsHarm(string[] args)
    {
        Find(args[0]).playerHealth.Hurt(int.Parse(args[1]), false, 0);
        Frame();
    }
}
