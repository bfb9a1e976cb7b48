using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Watches the two places where a Prodzap spends energy: a melee hit and the battery's own
    /// drains. A missing target throws, which stops Sparky through InitializeBattery.
    /// </summary>
    private void InitializeSparkyChargeTransfer()
    {
        batteryPatches.Patch(AccessTools.Method(typeof(ItemMelee), "SwingHitRPC") ?? throw new MissingMethodException(nameof(ItemMelee), "SwingHitRPC"),
            prefix: new HarmonyMethod(typeof(SparkyMeleeDrainHooks), nameof(SparkyMeleeDrainHooks.Prefix)),
            finalizer: new HarmonyMethod(typeof(SparkyMeleeDrainHooks), nameof(SparkyMeleeDrainHooks.Finalizer)));
        foreach (string method in new[] { "RemoveFullBar", nameof(ItemBattery.DrainContinuous) })
            batteryPatches.Patch(AccessTools.Method(typeof(ItemBattery), method) ?? throw new MissingMethodException(nameof(ItemBattery), method),
                prefix: new HarmonyMethod(typeof(SparkyBatteryDrainHooks), nameof(SparkyBatteryDrainHooks.Prefix)),
                finalizer: new HarmonyMethod(typeof(SparkyBatteryDrainHooks), nameof(SparkyBatteryDrainHooks.Finalizer)));
    }

    /// <summary>
    /// Starts watching a drain only for a Prodzap that Sparky holds or has equipped. A battery
    /// already being watched returns null, so a nested drain is counted once by the outer call.
    /// </summary>
    private SparkyDrainState BeginSparkyDrain(ItemBattery battery)
    {
        if (!battery || !battery.GetComponent<ItemStunBaton>() || sparkyDraining.Contains(battery)) return null;
        PlayerAvatar owner = SparkyOwner();
        if (!BatteryExerciseAllowed(owner)) return null;
        ItemEquippable equip = battery.GetComponent<ItemEquippable>();
        if (BatteryHeldChargeTarget(owner, true) != battery && (!equip || BatteryStoredChargeTarget(equip, owner, true) != battery)) return null;
        sparkyDraining.Add(battery);
        return new SparkyDrainState { Plugin = this, Owner = owner, Battery = battery, Before = battery.batteryLife };
    }

    /// <summary>
    /// Requires exactly one SemiFunc.RunIsShop() call in ItemBattery.Update and passes its result
    /// through SparkyShopPreview, so the shop's full-battery preview never overwrites the charge
    /// carried by Sparky's dedicated Prodzap.
    /// </summary>
    private static IEnumerable<CodeInstruction> SparkyBatteryPreviewTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var shop = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.RunIsShop));
        int[] calls = code.Select((c, i) => c.Calls(shop) ? i : -1).Where(i => i >= 0).ToArray();
        if (calls.Length != 1) throw new InvalidOperationException("Sparky battery preview expected one shop check; found " + calls.Length);
        code.InsertRange(calls[0] + 1, new[] {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Plugin), nameof(SparkyShopPreview))) });
        return code;
    }

    private static bool SparkyShopPreview(bool shop, ItemBattery battery) =>
        shop && !(Current && Current.SparkyEquipment(battery) != null);
}
