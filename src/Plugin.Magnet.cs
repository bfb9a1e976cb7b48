using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Iron weapons by MagnetWeaponRules, from the item type, the object and item names and the
    /// component type names. Anything that is not an item is never one.
    /// </summary>
    private static bool MagnetForbiddenWeapon(PhysGrabObject target)
    {
        if (!target) return false;
        ItemAttributes attributes = target.GetComponent<ItemAttributes>();
        Item item = attributes ? attributes.item : null;
        return MagnetWeaponRules.Forbidden(item ? item.itemType.ToString() : null,
            new[] { target.name, item ? item.name : null, item ? item.itemName : null },
            target.GetComponents<Component>().Where(c => c).Select(c => c.GetType().Name).ToArray());
    }

    /// <summary>
    /// Putting an iron weapon into the Magnet's inventory gets the same notice as holding one.
    /// </summary>
    private void InitializeMagnetInventoryNotices()
    {
        magnetPatches.Patch(AccessTools.Method(typeof(ItemEquippable), "RPC_RequestEquip") ?? throw new MissingMethodException(nameof(ItemEquippable), "RPC_RequestEquip"),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(MagnetInventoryPostfix)));
    }

    private static void MagnetInventoryPostfix(ItemEquippable __instance, int __1)
    {
        Plugin plugin = Current;
        if (!plugin || !__instance || !plugin.MagnetFieldAllowed) return;
        try
        {
            PlayerAvatar player = SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance;
            plugin.NoticeMagnetWeapon(player, __instance.GetComponent<PhysGrabObject>());
        }
        catch (Exception e) { plugin.FailMagnet(e); }
    }

    private void TickMagnetWeaponsSafely()
    {
        try
        {
            if (!MagnetFieldAllowed || magnetSelected == null) return;
            PlayerAvatar player = SemiFunc.PlayerGetList().FirstOrDefault(p => p && native.Id(p) == magnetSelected);
            PhysGrabber grabber = player ? player.physGrabber : null;
            if (grabber && grabber.grabbed) NoticeMagnetWeapon(player, burgerHeld.GetValue(grabber) as PhysGrabObject);
        }
        catch (Exception e) { FailMagnet(e); }
    }

    /// <summary>
    /// Says "This weapon doesn't suit me." once per weapon name in a room and once per object in a
    /// stage, at most every 3 s; a throttled notice is said later.
    /// </summary>
    private void NoticeMagnetWeapon(PlayerAvatar player, PhysGrabObject weapon)
    {
        if (!player || native.Id(player) != magnetSelected || !native.CanUse(player) || !MagnetForbiddenWeapon(weapon)) return;
        magnetWeaponNotices.Scope(session, LevelGenerator.Instance);
        ItemAttributes attributes = weapon.GetComponent<ItemAttributes>();
        string name = attributes && attributes.item ? attributes.item.name : weapon.name;
        if (magnetWeaponNotices.Seen(magnetSelected, name, weapon) || Time.timeAsDouble < magnetWeaponNoticeAt) return;
        magnetWeaponNotices.Record(magnetSelected, name, weapon);
        magnetWeaponNoticeAt = Time.timeAsDouble + 3d;
        bool japanese = ExplanationJapanese;
        SendRoleSpeech(player, MagnetWeaponRules.DeniedText(japanese), japanese ? "ja-JP" : "en-US");
    }
}
