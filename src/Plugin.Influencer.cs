using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Fills influencerControllers with every enemy controller of the game that has an enum
    /// currentState, a state transition (UpdateState, SetState or StateSet), a state RPC, an Idle
    /// state, an investigate state named as for the Trapper's lure, and its own Update. Each gets
    /// the lure hooks on Update and on the transition; Enemy.SetChaseTarget and
    /// EnemyNavMeshAgent.Update are hooked once. A missing shared target throws.
    /// </summary>
    private void InitializeInfluencerAI()
    {
        influencerControllers.Clear();
        foreach (Type type in typeof(Enemy).Assembly.GetTypes())
        {
            if (type.IsAbstract || type.IsGenericTypeDefinition || !typeof(Component).IsAssignableFrom(type) ||
                !type.Name.StartsWith("Enemy", StringComparison.Ordinal)) continue;
            FieldInfo state = AccessTools.Field(type, "currentState");
            MethodInfo update = AccessTools.DeclaredMethod(type, "Update", Type.EmptyTypes);
            if (state == null || !state.FieldType.IsEnum || update == null) continue;
            string walk = type.Name == "EnemyHunter" ? "InvestigateWalk" : type.Name == "EnemyElsa" ? "InvestigateSmall" : "Investigate";
            if (!Enum.IsDefined(state.FieldType, walk) || !Enum.IsDefined(state.FieldType, "Idle")) continue;
            MethodInfo transition = new[] { "UpdateState", "SetState", "StateSet" }
                .Select(n => AccessTools.Method(type, n, new[] { state.FieldType })).FirstOrDefault(m => m != null);
            // The RPC takes the state, or its int, and the message info.
            MethodInfo rpc = new[] { "UpdateStateRPC", "SetStateRPC", "StateSetRPC" }.SelectMany(n =>
                    new[] { AccessTools.Method(type, n, new[] { state.FieldType, typeof(PhotonMessageInfo) }), AccessTools.Method(type, n, new[] { typeof(int), typeof(PhotonMessageInfo) }) })
                .FirstOrDefault(m => m != null);
            if (transition == null || rpc == null) continue;
            influencerControllers[type] = new InfluencerController
            {
                Type = type, State = state, Transition = transition, Rpc = rpc,
                Walk = Enum.Parse(state.FieldType, walk), Idle = Enum.Parse(state.FieldType, "Idle")
            };
            influencerPatches.Patch(update, prefix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerUpdateBefore)));
            influencerPatches.Patch(update, prefix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerControllerBefore)));
            influencerPatches.Patch(transition, prefix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerStateBefore)));
        }
        influencerPatches.Patch(AccessTools.Method(typeof(Enemy), "SetChaseTarget") ?? throw new MissingMethodException(nameof(Enemy), "SetChaseTarget"),
            prefix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerChaseBefore)));
        influencerPatches.Patch(AccessTools.Method(typeof(EnemyNavMeshAgent), "Update") ?? throw new MissingMethodException(nameof(EnemyNavMeshAgent), "Update"),
            postfix: new HarmonyMethod(typeof(Plugin), nameof(InfluencerNavAfter)));
        Logger.LogInfo("Influencer AI: " + influencerControllers.Count + " enemy controllers bound.");
    }
}
