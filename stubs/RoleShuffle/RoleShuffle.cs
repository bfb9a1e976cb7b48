// Stand-in for the optional mod RoleShuffle: the namespaces the plugin names and the role
// runtimes that it looks up by name (REPOJP.StageRoles.EventRoleRuntime, UtilityRoleRuntime).
// The mod gives players its own roles (Bodyguard, Mechanic, Engineer, Ninja); its plugin hooks
// PlayerHealth.Hurt for the bodyguard and runs its roles each frame.
using BepInEx;
using HarmonyLib;
using REPOJP.StageRoles;
using UnityEngine;

namespace RoleShuffle
{
    public static class RoleShuffleInfo { public const string Guid = "REPOJP.RoleShuffle"; }

    [BepInPlugin(RoleShuffleInfo.Guid, "RoleShuffle", "1.0.0")]
    public sealed class RoleShufflePlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        float nextRepair;

        void Awake()
        {
            Log = Logger;
            new Harmony(RoleShuffleInfo.Guid).Patch(AccessTools.Method(typeof(PlayerHealth), nameof(PlayerHealth.Hurt)),
                prefix: new HarmonyMethod(typeof(RoleShufflePlugin), nameof(HurtPrefix)), postfix: new HarmonyMethod(typeof(RoleShufflePlugin), nameof(HurtPostfix)));
        }

        static void HurtPrefix(PlayerHealth __instance, out int __state) => __state = __instance.health;

        static void HurtPostfix(PlayerHealth __instance, int damage, int __state) =>
            EventRoleRuntime.ApplyBodyguardTransfer(__instance.GetComponent<PlayerAvatar>(), __state, __instance.health, damage);

        /// <summary>Ninjas are never investigated; a Mechanic repairs what it holds once a second.</summary>
        void Update()
        {
            bool repair = Time.time >= nextRepair;
            if (repair) nextRepair = Time.time + 1f;
            foreach (var (player, role) in UtilityRoleRuntime.Roles.ToArray())
            {
                if (!player) continue;
                if (role == "Ninja") UtilityRoleRuntime.SuppressPlayerInvestigations(player);
                if (role == "Mechanic" && repair) UtilityRoleRuntime.TryMechanicRepair(player);
            }
        }
    }
}
namespace RoleShuffle.Logic { public static class RoleLogic { } }
namespace REPOJP.StageRoles
{
    public static class EventRoleRuntime
    {
        /// <summary>The bodyguard takes a hurt player's loss: the player gets the health back.</summary>
        public static void ApplyBodyguardTransfer(PlayerAvatar victim, int previousHealth, int currentHealth, int incomingDamage)
        {
            var guard = UtilityRoleRuntime.Roles.FirstOrDefault(r => r.Value == "Bodyguard").Key;
            if (!guard || !victim || victim == guard || currentHealth >= previousHealth || incomingDamage <= 0) return;
            victim.playerHealth.Heal(previousHealth - currentHealth);
            guard.playerHealth.Hurt(incomingDamage, true);
            RoleShuffle.RoleShufflePlugin.Log.LogInfo($"Bodyguard {guard.playerName} took {incomingDamage} for {victim.playerName}");
        }
    }

    public static class UtilityRoleRuntime
    {
        /// <summary>The mod's role of each player.</summary>
        public static readonly Dictionary<PlayerAvatar, string> Roles = new();
        static readonly Dictionary<PlayerAvatar, float> repairUsed = new();

        public static bool IsEngineer(PlayerAvatar player) => Roles.GetValueOrDefault(player) == "Engineer";
        public static bool IsMechanic(PlayerAvatar player) => Roles.GetValueOrDefault(player) == "Mechanic";
        /// <summary>The share of value, in percent, this Mechanic's repairs restored.</summary>
        public static float GetMechanicRepairUsed(PlayerAvatar player) => repairUsed.GetValueOrDefault(player);
        public static void ResetMechanicRepairUsed(PlayerAvatar player) => repairUsed.Remove(player);

        /// <summary>Restores 10% of the original value of the damaged valuable the Mechanic holds.</summary>
        public static bool TryMechanicRepair(PlayerAvatar player)
        {
            var held = player.physGrabber ? player.physGrabber.grabbedPhysGrabObject : null;
            var valuable = held ? held.GetComponent<ValuableObject>() : null;
            if (!valuable || valuable.dollarValueCurrent >= valuable.dollarValueOriginal) return false;
            float before = valuable.dollarValueCurrent;
            valuable.dollarValueCurrent = Mathf.Min(valuable.dollarValueOriginal, before + valuable.dollarValueOriginal * 0.1f);
            repairUsed[player] = GetMechanicRepairUsed(player) + (valuable.dollarValueCurrent - before) / valuable.dollarValueOriginal * 100f;
            RoleShuffle.RoleShufflePlugin.Log.LogInfo($"Mechanic {player.playerName} repaired {valuable.name}: {repairUsed[player]:0}% used");
            return true;
        }

        public static void SuppressPlayerInvestigations(PlayerAvatar player) => player.OverrideDisableEnemyInvestigate(0.5f);
        public static bool ShouldDelayNinjaVision(PlayerAvatar player) => Roles.GetValueOrDefault(player) == "Ninja";
    }
}
