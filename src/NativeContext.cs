/*
 * Reads and writes non-public player and death-head state through reflection. The constructor
 * resolves each field and the Photon room properties once and throws if any is missing or has
 * another type, so the accessors can cast without checks. The revive checks combine these reads to
 * confirm that a dead player is fully set up with a grabbable death head. Room hands scene and
 * room facts to SessionRules to resolve.
 */
using System.Reflection;
using UnityEngine;

namespace GuestMedic;

internal sealed class NativeContext
{
    readonly FieldInfo steamId, playerName, disabled, dead, spawned, expressions, deathHead;
    readonly FieldInfo headSetup, headTriggered, health, maxHealth;
    readonly PropertyInfo room, inRoom;
    readonly SessionRules sessions = new();

    internal NativeContext()
    {
        var network = Type.GetType("Photon.Pun.PhotonNetwork, PhotonUnityNetworking", true);
        room = network.GetProperty("CurrentRoom", BindingFlags.Public | BindingFlags.Static);
        inRoom = network.GetProperty("InRoom", BindingFlags.Public | BindingFlags.Static);
        if (room is null || inRoom is null) throw new MissingMemberException("Photon room API changed.");
        steamId = NeedField(typeof(PlayerAvatar), "steamID", typeof(string));
        playerName = NeedField(typeof(PlayerAvatar), "playerName", typeof(string));
        disabled = NeedField(typeof(PlayerAvatar), "isDisabled", typeof(bool));
        dead = NeedField(typeof(PlayerAvatar), "deadSet", typeof(bool));
        spawned = NeedField(typeof(PlayerAvatar), "spawned", typeof(bool));
        expressions = NeedField(typeof(PlayerAvatar), "playerExpressions", typeof(Dictionary<int, float>));
        deathHead = NeedField(typeof(PlayerAvatar), "playerDeathHead", typeof(PlayerDeathHead));
        headSetup = NeedField(typeof(PlayerDeathHead), "setup", typeof(bool));
        headTriggered = NeedField(typeof(PlayerDeathHead), "triggered", typeof(bool));
        health = NeedField(typeof(PlayerHealth), "health", typeof(int));
        maxHealth = NeedField(typeof(PlayerHealth), "maxHealth", typeof(int));
    }

    /// <summary>
    /// The declared type must match exactly, not just be assignable, so a changed field type fails
    /// here rather than at a later cast.
    /// </summary>
    static FieldInfo NeedField(Type type, string name, Type expected)
    {
        var field = type.GetField(name,
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (field is null || field.FieldType != expected) throw new MissingFieldException(type.Name, name);
        return field;
    }
    /// <summary>
    /// The &amp;&amp; relies on Unity's object truth test, which is false for null or destroyed
    /// objects, so these return false, null or 0 instead of throwing.
    /// </summary>
    internal bool IsDead(PlayerAvatar avatar) => avatar && (bool)dead.GetValue(avatar);
    internal PlayerDeathHead Head(PlayerAvatar avatar) =>
        avatar ? (PlayerDeathHead)deathHead.GetValue(avatar) : null;
    internal int Health(PlayerAvatar avatar) =>
        avatar && avatar.playerHealth ? (int)health.GetValue(avatar.playerHealth) : 0;
    internal int MaxHealth(PlayerAvatar avatar) =>
        avatar && avatar.playerHealth ? (int)maxHealth.GetValue(avatar.playerHealth) : 0;
    /// <summary>
    /// Both values are written as given, with no clamping.
    /// </summary>
    internal void SetHealthFields(PlayerAvatar avatar, int hp, int maximum)
    {
        health.SetValue(avatar.playerHealth, hp);
        maxHealth.SetValue(avatar.playerHealth, maximum);
    }

    /// <summary>
    /// The medic must pass CanUse, and the head must be active and belong to a different player.
    /// That player must be dead, disabled and spawned, and its registered head must be this same
    /// object. The head must also be set up, triggered and carry a PhysGrabObject, and the target
    /// must be at 0 health with a positive maximum.
    /// </summary>
    internal bool CanRevive(PlayerAvatar medic, PlayerDeathHead head) =>
        medic && head && CanUse(medic) && head.gameObject.activeInHierarchy &&
        head.playerAvatar is { } target && target && target != medic && target.playerHealth &&
        IsDead(target) && (bool)disabled.GetValue(target) && (bool)spawned.GetValue(target) &&
        Head(target) == head && (bool)headSetup.GetValue(head) &&
        (bool)headTriggered.GetValue(head) && Health(target) == 0 && MaxHealth(target) > 0 &&
        head.GetComponent<PhysGrabObject>();

    /// <summary>
    /// Applies the same target checks as CanRevive without a medic, taking the head from the target
    /// instead of the caller.
    /// </summary>
    internal bool CanAutoRevive(PlayerAvatar target)
    {
        var head = Head(target);
        return target && target.playerHealth && IsDead(target) && (bool)disabled.GetValue(target) &&
            (bool)spawned.GetValue(target) && head && head.gameObject.activeInHierarchy &&
            head.playerAvatar == target && (bool)headSetup.GetValue(head) &&
            (bool)headTriggered.GetValue(head) && Health(target) == 0 && MaxHealth(target) > 0 &&
            head.GetComponent<PhysGrabObject>();
    }

    /// <summary>
    /// InRoom is read first so CurrentRoom is only queried while in a room; otherwise null is
    /// passed.
    /// </summary>
    internal object Room => sessions.Resolve((bool)GameManager.instance,
        GameManager.instance && SemiFunc.IsMultiplayer(),
        (bool)inRoom.GetValue(null) ? room.GetValue(null) : null,
        RunManager.instance, RunManager.instance && SemiFunc.MenuLevel());

    /// <summary>
    /// In single player every live avatar counts as local.
    /// </summary>
    internal static bool IsLocal(PlayerAvatar player) =>
        player && (!SemiFunc.IsMultiplayer() || player.photonView.IsMine);
    internal string Id(PlayerAvatar avatar) => avatar ? (string)steamId.GetValue(avatar) : null;
    /// <summary>
    /// Newlines become spaces and the result is cut to 64 characters; a null name becomes "Player".
    /// </summary>
    internal string Name(PlayerAvatar avatar)
    {
        string value = ((string)playerName.GetValue(avatar) ?? "Player")
            .Replace('\n', ' ').Replace('\r', ' ');
        return value.Length <= 64 ? value : value[..64];
    }
    internal bool CanUse(PlayerAvatar avatar) => avatar && avatar.gameObject.activeInHierarchy &&
        (bool)spawned.GetValue(avatar) && !(bool)disabled.GetValue(avatar) &&
        !(bool)dead.GetValue(avatar) && Health(avatar) > 0;
    /// <summary>
    /// Active only when the expression's weight is 100 within 0.001; a missing dictionary or index
    /// counts as inactive.
    /// </summary>
    internal bool ExpressionActive(PlayerAvatar avatar, int index = 3)
    {
        var values = (Dictionary<int, float>)expressions.GetValue(avatar);
        return values != null && values.TryGetValue(index, out float value) && Math.Abs(value - 100f) < 0.001f;
    }
}
