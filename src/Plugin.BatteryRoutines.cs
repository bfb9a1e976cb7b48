/*
 * Wraps battery coroutines so that, after the wrapped enumerator runs to its end, the plugin
 * re-applies its own energy to the role item that uses that battery. Each wrapper yields every
 * step of the original unchanged, disposes it in a finally block, then checks the plugin's Current
 * instance and the matching item field before calling the matching restore method. The file also
 * declares small value types and enums for blades, demon holds, dragon flames and shaman deaths.
 */
using BepInEx;
using System;
using System.Collections;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Restores gun kata energy only after the original finishes normally and only if the current
    /// plugin still holds a gun using this same battery.
    /// </summary>
    static IEnumerator FinishGunKataBattery(ItemBattery battery, IEnumerator original)
    {
        try
        {
            // If the wrapper is stopped early, the finally block still disposes the original and
            // the restore below never runs.
            while (original.MoveNext())
                yield return original.Current;
        }
        finally
        {
            (original as IDisposable)?.Dispose();
        }
        if (Current && Current.gunKataGun != null && Current.gunKataGun.Battery == battery)
            Current.RestoreGunKataEnergy(Current.gunKataGun);
    }

    static IEnumerator FinishGunslingerBattery(ItemBattery battery, IEnumerator original)
    {
        try { while (original.MoveNext()) yield return original.Current; }
        finally { (original as IDisposable)?.Dispose(); }
        // Current is read only after the original finishes, so the plugin instance at that moment
        // decides whether energy is restored.
        Plugin p = Current; if (p && p.gunslingerSupply != null && p.gunslingerSupply.Battery == battery) p.RestoreGunslingerEnergy(p.gunslingerSupply);
    }

    static IEnumerator FinishJetBlowerBattery(ItemBattery battery, IEnumerator original)
    {
        try
        {
            while (original.MoveNext())
                yield return original.Current;
        }
        finally
        {
            (original as IDisposable)?.Dispose();
        }
        Plugin p = Current;
        if (p && p.jetBlowerSupply != null && p.jetBlowerSupply.Battery == battery)
            p.RestoreJetBlowerEnergy(p.jetBlowerSupply);
    }

    static IEnumerator FinishMedicEquipmentBatteryInit(ItemBattery battery, IEnumerator original)
    {
        try
        {
            while (original.MoveNext())
                yield return original.Current;
        }
        finally
        {
            (original as IDisposable)?.Dispose();
        }
        Plugin p = Current;
        if (p && p.medicEquipmentDrone != null && p.medicEquipmentDrone.Battery == battery)
            p.RestoreMedicEquipmentEnergy(p.medicEquipmentDrone);
    }

    static IEnumerator FinishScoutTrackerBattery(ItemBattery battery, IEnumerator original)
    {
        try
        {
            while (original.MoveNext())
                yield return original.Current;
        }
        finally
        {
            (original as IDisposable)?.Dispose();
        }
        Plugin p = Current;
        if (p && p.scoutTrackerItem != null && p.scoutTrackerItem.Battery == battery)
            p.RestoreScoutTrackerEnergy(p.scoutTrackerItem);
    }

    static IEnumerator FinishSparkyBattery(ItemBattery battery, IEnumerator original)
    {
        try { while (original.MoveNext()) yield return original.Current; }
        finally { (original as IDisposable)?.Dispose(); }
        Plugin p = Current; if (p && p.sparkyProdSupply != null && p.sparkyProdSupply.Battery == battery) p.RestoreSparkyEnergy(p.sparkyProdSupply);
    }

    static IEnumerator FinishTraderBattery(ItemBattery battery, IEnumerator original)
    {
        try
        {
            while (original.MoveNext())
                yield return original.Current;
        }
        finally
        {
            (original as IDisposable)?.Dispose();
        }
        Plugin p = Current;
        if (p && p.traderItem != null && p.traderItem.Battery == battery)
            p.RestoreTraderEnergy(p.traderItem);
    }

    struct BladePose
    {
        internal Vector3 Position;
        internal Vector3 Center;
        internal Vector3 HalfSize;
        internal Quaternion Rotation;
        internal Quaternion HitRotation;
        internal long Swing;
        internal bool Wind;
    }

    enum DemonHoldMode
    {
        Unselected,
        // Nothing held yet, so a player, an enemy or an object may be taken first.
        Mixed = Unselected,
        Enemies,
        Single,
        Objects
    }

    struct DragonFlameBox
    {
        internal Vector3 Center;
        internal Vector3 Half;
        internal Quaternion Rotation;
    }

    internal enum ShamanDeathKind
    {
        Ignore,
        Ordinary,
        RoleAbility
    }
}
