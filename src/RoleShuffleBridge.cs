using System.Reflection;
using HarmonyLib;

namespace GuestMedic;

/// <summary>
/// Joins the optional RoleShuffle mod's own Engineer and Mechanic to this plugin's roles. The mod is
/// found by assembly name at run time; without it, or without a member, its roles count as absent.
/// </summary>
internal sealed class RoleShuffleBridge : IDisposable
{
    readonly MethodInfo engineer, mechanic, used, reset;
    readonly Harmony patches;

    internal RoleShuffleBridge()
    {
        var runtime = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "RoleShuffle")
            ?.GetType("REPOJP.StageRoles.UtilityRoleRuntime");
        if (runtime == null) return;
        engineer = Query(runtime, "IsEngineer", typeof(bool));
        mechanic = Query(runtime, "IsMechanic", typeof(bool));
        used = Query(runtime, "GetMechanicRepairUsed", typeof(float));
        reset = Query(runtime, "ResetMechanicRepairUsed", typeof(void));
        // The mod's own repair runs for our Mechanic only when AllowNativeMechanicRepair agrees.
        var repair = AccessTools.Method(runtime, "TryMechanicRepair");
        var parameters = repair?.GetParameters();
        if (parameters == null || parameters.Length == 0 || parameters[0].ParameterType != typeof(PlayerAvatar)) return;
        patches = new Harmony("Guest-Role.RoleShuffleBridge");
        patches.Patch(repair, prefix: new HarmonyMethod(typeof(RoleShuffleBridge), nameof(RepairPrefix)));
    }

    /// <summary>
    /// A static method taking one PlayerAvatar, or null when it is missing or returns another type.
    /// </summary>
    static MethodInfo Query(Type runtime, string name, Type result)
    {
        var method = AccessTools.Method(runtime, name, new[] { typeof(PlayerAvatar) });
        return method != null && method.IsStatic && method.ReturnType == result ? method : null;
    }

    static bool RepairPrefix(PlayerAvatar __0) => !Plugin.Current || Plugin.Current.AllowNativeMechanicRepair(__0);

    /// <summary>
    /// True when the mod made this player its Engineer.
    /// </summary>
    internal bool NativeEngineer(PlayerAvatar player) =>
        engineer != null && player && (bool)engineer.Invoke(null, new object[] { player });

    /// <summary>
    /// True when the mod made this player its Mechanic. usage is the share of value, in percent, that
    /// the mod's repairs have restored this stage, so it counts against the same 50% budget.
    /// </summary>
    internal bool NativeMechanic(PlayerAvatar player, out double usage)
    {
        usage = 0;
        if (mechanic == null || used == null || !player || !(bool)mechanic.Invoke(null, new object[] { player })) return false;
        usage = (float)used.Invoke(null, new object[] { player });
        return true;
    }

    /// <summary>
    /// Clears the mod's repair usage for a player who is its Mechanic. True when there is nothing to
    /// clear or it was cleared; false when the mod's Mechanic cannot be reset.
    /// </summary>
    internal bool ResetNativeMechanicUsage(PlayerAvatar player)
    {
        if (!NativeMechanic(player, out _)) return true;
        if (reset == null) return false;
        reset.Invoke(null, new object[] { player });
        return true;
    }

    public void Dispose() => patches?.UnpatchSelf();
}
