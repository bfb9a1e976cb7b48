/*
 * Runs the shaman role's handling of enemy orbs, its hidden stamina upgrade and the negotiator's
 * shop restock. Orbs get a contact component or are grabbed; either path calls MarkShamanOrb,
 * which feeds shamanDetonation, and TickShamanDetonation later explodes what it pulses out. A
 * Harmony transpiler on the impact detector's OnCollisionStay reroutes its protection gate and its
 * enemy Hurt call, and a finalizer then breaks orbs that damaged an enemy. A ledger takes one
 * stamina level from the selected shaman and gives it back when stopped, and the save hooks write
 * values without the shaman adjustments. Shop patches record shelf slots and the item pool during
 * spawning, and the negotiation uses them after a timed wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Loops over a copy of the keys so ReleaseShamanBattery may change the dictionary. Every
        /// player is tried even after a failure, and only the last exception is rethrown once all
        /// are done.
        /// </summary>
        void ReleaseShamanBatteries()
        {
            Exception error = null;
            foreach (string player in shamanBatteries.Keys.ToArray())
            {
                try { ReleaseShamanBattery(player); }
                catch (Exception exception) { error = exception; }
            }
            if (error != null) throw error;
        }

        /// <summary>
        /// The match is by reference to this StatsManager's battery dictionary, so a bonus bound to
        /// another stats instance does not count.
        /// </summary>
        bool ShamanSaveActive(StatsManager stats) => shamanBatteries.Values.Any(b => ReferenceEquals(b.Values, stats.playerUpgradeDeathHeadBattery));

        /// <summary>
        /// Removes shaman bonuses from the saved death-head battery values and clamps at zero. With
        /// saved 3 and bonus 2 the result is 1; with saved 1 and bonus 2 it is 0. A copy without
        /// that key is left as is.
        /// </summary>
        void AddShamanSaveValues(StatsManager stats, SortedDictionary<string, Dictionary<string, int>> copy)
        {
            if (!copy.TryGetValue("playerUpgradeDeathHeadBattery", out var saved)) return;
            // Writes go to a new dictionary, which then replaces the entry, so the dictionary that
            // was in copy is never edited.
            var authority = new Dictionary<string, int>(saved);
            foreach (var bonus in shamanBatteries.Values)
                if (ReferenceEquals(bonus.Values, stats.playerUpgradeDeathHeadBattery) &&
                    authority.TryGetValue(bonus.Player, out var value))
                    authority[bonus.Player] = Math.Max(0, value - bonus.Amount);
            copy["playerUpgradeDeathHeadBattery"] = authority;
        }

        /// <summary>
        /// Only the selected, usable shaman starts tracking, and only on a live enemy-valuable orb
        /// that has not already been consumed.
        /// </summary>
        void MarkShamanOrb(PlayerAvatar owner, PhysGrabObject phys)
        {
            if (!ShamanReady || !native.CanUse(owner) || native.Id(owner) != shamanSelected ||
                !phys || !phys.GetComponentInChildren<EnemyValuable>(true) || FieldValue<bool>(phys, "dead") ||
                shamanConsumed.Contains(phys.GetInstanceID())) return;
            shamanDetonation.Touch(phys, Time.timeAsDouble);
        }

        /// <summary>
        /// shamanDetonating is filled and cleared only inside TickShamanDetonation, so this is true
        /// only during its destroy loop.
        /// </summary>
        bool ShamanForcing(Component component)
        {
            var target = component ? component.GetComponentInParent<PhysGrabObject>() : null;
            return target && shamanDetonating.Contains(target);
        }

        void TickShamanDetonation(PlayerAvatar owner, bool canAct)
        {
            // With no value from RoleWideEyes, the detonator is synced with true and nothing
            // explodes this tick.
            bool? night = RoleWideEyes(owner);
            if (!night.HasValue) { shamanDetonation.Sync(true); return; }
            // Detonation is allowed only when canAct is true and the moon level is at least 4.
            var ready = shamanDetonation.Pulse(night.Value, canAct && SemiFunc.MoonLevel() >= 4, Time.timeAsDouble);
            if (ready.Length == 0) return;
            var victims = new List<PhysGrabObject>();
            foreach (var target in ready)
            {
                if (!target || FieldValue<bool>(target, "dead") || shamanConsumed.Contains(target.GetInstanceID())) continue;
                var valuable = target.GetComponentInChildren<EnemyValuable>(true);
                var effect = valuable ? FieldValue<GameObject>(valuable, "enemyValuableExplosion") : null;
                var impact = valuable ? FieldValue<PhysGrabObjectImpactDetector>(valuable, "impactDetector") : null;
                // Orbs without an explosion, effect or impact detector are skipped before they are
                // marked consumed, so a later pulse can offer them again.
                if (!valuable || !FieldValue<bool>(valuable, "hasExplosion") || !effect || !impact) continue;
                var hurts = effect.GetComponentsInChildren<HurtCollider>(true);
                if (hurts.Length == 0) continue;
                foreach (var hurt in hurts)
                {
                    // Each hurt collider in the orb's explosion effect has its enemy damage scaled
                    // by the rules and is stamped with the owner as an explosive drawback source
                    // and as the player causing the hurt.
                    hurt.enemyDamage = ShamanDetonationRules<PhysGrabObject>.Damage(hurt.enemyDamage);
                    StampDrawbackSource(hurt, owner, DrawbackAttackKind.Explosive, false);
                    SetFieldValue(hurt, "playerCausingHurtOverride", owner);
                }
                // Consumption is keyed by instance ID, so an orb detonates at most once until
                // StopShamanWorld clears the set.
                shamanConsumed.Add(target.GetInstanceID());
                shamanDetonating.Add(target);
                victims.Add(target);
            }
            if (victims.Count == 0) return;
            int exploded = 0;
            try
            {
                foreach (var target in victims)
                {
                    if (!target) continue;
                    // An orb that is already dead counts as exploded, and DestroyObject is not
                    // called on it.
                    if (FieldValue<bool>(target, "dead")) { exploded++; continue; }
                    var valuable = target.GetComponentInChildren<EnemyValuable>(true);
                    var impact = valuable ? FieldValue<PhysGrabObjectImpactDetector>(valuable, "impactDetector") : null;
                    if (!impact) continue;
                    // Afterwards a target that Unity reports as destroyed, or that is flagged
                    // dead, counts as exploded.
                    CallMethod(impact, "DestroyObject", true, true);
                    if (!target || FieldValue<bool>(target, "dead")) exploded++;
                }
            }
            finally
            {
                // The finally block makes ShamanForcing go back to false even when DestroyObject
                // throws.
                shamanDetonating.Clear();
            }
            if (exploded > 0)
            {
                // The shaman's next speech is pushed two seconds past unscaled time, and the
                // line's language follows ExplanationJapanese.
                shamanNextSpeech = Time.unscaledTime + 2f;
                SendRoleSpeech(owner, ShamanDetonationRules<PhysGrabObject>.Speech(ExplanationJapanese),
                    ExplanationJapanese ? "ja-JP" : "en-US");
            }
        }

        /// <summary>
        /// Looks up, before patching, the fields the hooks read by name. The transpiler rewrites
        /// OnCollisionStay, and the finalizer runs after it.
        /// </summary>
        void InitializeShamanImpactBreak()
        {
            RequiredField(typeof(EnemyHealth), "healthCurrent");
            RequiredField(typeof(PhysGrabObjectImpactDetector), "isIndestructible");
            shamanPatches.Patch(RequiredMethod(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay"),
                transpiler: new HarmonyMethod(typeof(Plugin), nameof(ShamanImpactTranspiler)),
                finalizer: new HarmonyMethod(typeof(Plugin), nameof(ShamanImpactFinished)));
        }

        /// <summary>
        /// Two rewrites. A load of isIndestructible, found four instructions after the
        /// enemyInteractionTimer reference, becomes a static call that takes the same detector
        /// already on the stack. Each EnemyHealth.Hurt(int, Vector3) call becomes ldarg_0 followed
        /// by the wrapper, which adds the detector as a fourth argument after enemy, damage and
        /// direction.
        /// </summary>
        static IEnumerable<CodeInstruction> ShamanImpactTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var hurt = AccessTools.Method(typeof(EnemyHealth), nameof(EnemyHealth.Hurt),
                new[] { typeof(int), typeof(Vector3) });
            var wrapper = AccessTools.Method(typeof(Plugin), nameof(ShamanOrbImpactHurt));
            var indestructible = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "isIndestructible");
            var interaction = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "enemyInteractionTimer");
            int count = 0, gates = 0;
            for (int index = 0; index < code.Count; index++)
            {
                var instruction = code[index];
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld &&
                    Equals(instruction.operand, indestructible) && index >= 4 &&
                    Equals(code[index - 4].operand, interaction))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Plugin), nameof(ShamanEnemyImpactIndestructible));
                    gates++;
                }
                if ((instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt ||
                    instruction.opcode == System.Reflection.Emit.OpCodes.Call) &&
                    Equals(instruction.operand, hurt))
                {
                    // The original instruction object is reused, so its labels now sit on ldarg_0
                    // and branches that went to the call still land at the start of the
                    // replacement.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
                    instruction.operand = null;
                    yield return instruction;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, wrapper);
                    count++;
                    continue;
                }
                yield return instruction;
            }
            // These checks run only after every instruction has been yielded. They fail the patch
            // unless each pattern appeared exactly once.
            if (count != 1) throw new InvalidOperationException("Shaman orb impact hook expected one native enemy damage call; found " + count);
            if (gates != 1) throw new InvalidOperationException("Shaman orb impact hook expected one native enemy protection gate; found " + gates);
        }

        /// <summary>
        /// Keeps the native flag, but reads false when this plugin holds shaman authority and the
        /// detector belongs to a protected orb, even though ShamanGrab made that orb
        /// indestructible.
        /// </summary>
        static bool ShamanEnemyImpactIndestructible(PhysGrabObjectImpactDetector source)
        {
            var plugin = Current;
            return FieldValue<bool>(source, "isIndestructible") && (!plugin || !plugin.ShamanAuthority || !plugin.ShamanProtected(source));
        }

        /// <summary>
        /// Calls Hurt as the native code would. For a protected source it compares enemy health
        /// before and after, and marks the detector to break later, after OnCollisionStay returns,
        /// instead of during the collision.
        /// </summary>
        static void ShamanOrbImpactHurt(EnemyHealth enemy, int damage, Vector3 direction,
            PhysGrabObjectImpactDetector source)
        {
            var plugin = Current;
            bool protectedSource = plugin && plugin.ShamanAuthority && source && plugin.ShamanProtected(source);
            // Health is read only for protected sources with an enemy; otherwise before stays 0.
            int before = protectedSource && enemy ? FieldValue<int>(enemy, "healthCurrent") : 0;
            enemy.Hurt(damage, direction);
            if (protectedSource && ShamanImpactRules.Damaged(before, enemy ? FieldValue<int>(enemy, "healthCurrent") : 0))
                plugin.shamanImpactBreakPending.Add(source);
        }

        static void ShamanImpactFinished(PhysGrabObjectImpactDetector __instance)
        {
            var plugin = Current;
            // Remove returns false when nothing is pending, so each recorded hit breaks the orb at
            // most once.
            if (!plugin || !plugin.shamanImpactBreakPending.Remove(__instance)) return;
            plugin.ShamanSafely(() => plugin.BreakShamanImpactOrb(__instance));
        }

        /// <summary>
        /// The orb is handled only if it was still protected. Its protection and detonation
        /// tracking are dropped before destruction, and an orb that is already dead is not
        /// destroyed again.
        /// </summary>
        void BreakShamanImpactOrb(PhysGrabObjectImpactDetector impact)
        {
            if (!ShamanAuthority || !impact) return;
            var phys = impact.GetComponentInParent<PhysGrabObject>();
            if (!phys || !shamanProtectedOrbs.Remove(phys)) return;
            shamanDetonation.Remove(phys);
            phys.ResetIndestructible();
            if (FieldValue<bool>(phys, "dead")) return;
            CallMethod(impact, "DestroyObject", true, true);
        }

        void RegisterExistingShamanOrbs()
        {
            // Scans once per world, because StopShamanWorld resets shamanScanned.
            if (shamanScanned) return;
            shamanScanned = true;
            foreach (var orb in UnityEngine.Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None))
                RegisterShamanOrb(orb);
        }

        /// <summary>
        /// The dictionary keeps it to one contact per PhysGrabObject. The Touch callback always
        /// forwards to DemonOrbTouch first; then, guarded by ShamanSafely, it marks the orb when
        /// the shaman player touches it and tries to absorb it if the tongue-out expression is
        /// active.
        /// </summary>
        void RegisterShamanOrb(EnemyValuable orb)
        {
            if (!orb) return;
            var phys = orb.GetComponentInParent<PhysGrabObject>();
            if (!phys || shamanOrbContacts.ContainsKey(phys)) return;
            var contact = phys.gameObject.AddComponent<ShamanOrbContact>();
            shamanOrbContacts.Add(phys, contact);
            contact.Touch = other =>
            {
                DemonOrbTouch(other, phys);
                ShamanSafely(() =>
                {
                    var player = ShamanPlayer();
                    if (!ShamanReady || !native.CanUse(player)) return;
                    if (other.GetComponentInParent<PlayerAvatar>() == player)
                    {
                        MarkShamanOrb(player, phys);
                        if (native.ExpressionActive(player, NativeState.TongueOut))
                            TryShamanAbsorb(player, phys);
                    }
                });
            };
        }

        void ShamanGrab(PlayerAvatar owner, PhysGrabObject phys, bool grabEvent = false)
        {
            // Dead is read through the required-field reflection here, not through FieldValue.
            if (!ShamanReady || !native.CanUse(owner) || native.Id(owner) != shamanSelected ||
                !phys || (bool)RequiredField(typeof(PhysGrabObject), "dead").GetValue(phys)) return;
            var ev = phys.GetComponentInChildren<EnemyValuable>(true);
            if (!ev) return;
            RegisterShamanOrb(ev);
            MarkShamanOrb(owner, phys);
            shamanLastHeld = phys;
            // shamanProtectedOrbs is a set, so first is true only on the orb's first protection.
            // That limits the Bound notice to new orbs, and only when the rules allow it at this
            // unscaled time.
            bool first = shamanProtectedOrbs.Add(phys);
            // Called with 1f here; MaintainShamanOrbs renews protected orbs with 0.5f on each
            // call.
            phys.OverrideIndestructible(1f);
            if (first && shamanRules.CanBindNotice(Time.unscaledTime))
                QueueShamanSpeech(null, SoulNotice.Bound, false);
            if (native.ExpressionActive(owner, NativeState.TongueOut)) TryShamanAbsorb(owner, phys);
        }

        bool ShamanProtected(Component component)
        {
            var phys = component ? component.GetComponentInParent<PhysGrabObject>() : null;
            return phys && shamanProtectedOrbs.Contains(phys);
        }

        /// <summary>
        /// Dropping an orb from the protected set and resetting its indestructible override stops
        /// maintenance from renewing it.
        /// </summary>
        void ReleaseShamanOrbForPit(PhysGrabObject phys)
        {
            if (!phys || !shamanProtectedOrbs.Remove(phys)) return;
            phys.ResetIndestructible();
        }

        /// <summary>
        /// Removes a contact when its orb or the component has been destroyed. Touch is cleared
        /// first so the captured callback cannot run again. Then destroyed orbs are purged and
        /// every remaining protected orb gets its override renewed.
        /// </summary>
        void MaintainShamanOrbs()
        {
            foreach (var pair in shamanOrbContacts.ToArray())
            {
                if (pair.Key && pair.Value) continue;
                if (pair.Value) { pair.Value.Touch = null; UnityEngine.Object.Destroy(pair.Value); }
                shamanOrbContacts.Remove(pair.Key);
            }
            shamanProtectedOrbs.RemoveWhere(p => !p);
            foreach (var phys in shamanProtectedOrbs) phys.OverrideIndestructible(0.5f);
        }

        /// <summary>
        /// Clears all per-world orb state. Contacts are destroyed with their callbacks cleared, and
        /// the next RegisterExistingShamanOrbs call scans again.
        /// </summary>
        void StopShamanWorld()
        {
            shamanImpactBreakPending.Clear();
            foreach (var c in shamanOrbContacts.Values)
                if (c) { c.Touch = null; UnityEngine.Object.Destroy(c); }
            shamanOrbContacts.Clear();
            shamanProtectedOrbs.Clear();
            shamanConsumed.Clear();
            shamanScanned = false;
            shamanDetonation.Reset();
            shamanDetonating.Clear();
        }

        /// <summary>
        /// The ledger counts as current only while it is still bound, by reference, to the present
        /// StatsManager and its playerUpgradeStamina dictionary.
        /// </summary>
        bool ShamanStaminaLedgerCurrent => shamanStamina != null && shamanStaminaStats &&
            ReferenceEquals(shamanStaminaStats, StatsManager.instance) &&
            ReferenceEquals(shamanStamina.Values, shamanStaminaStats.playerUpgradeStamina);

        /// <summary>
        /// Missing members raise MissingMemberException, which FailShamanStamina handles. The
        /// RestartScene prefix stops the ledger before a scene restart, and the ready flag gates
        /// TickShamanStamina.
        /// </summary>
        void InitializeShamanStamina()
        {
            if (shamanError != null) return;
            try
            {
                if (agentUpgradeRestarting == null || upgradeRecipientSpawned == null ||
                    AccessTools.Method(typeof(PunManager), nameof(PunManager.UpgradePlayerEnergy),
                        new[] { typeof(string), typeof(int) }) == null)
                    throw new MissingMemberException("Shaman stamina API changed.");
                shamanStaminaPatches = new Harmony("Guest-Role.ShamanStamina");
                shamanStaminaPatches.Patch(AccessTools.Method(typeof(RunManager), nameof(RunManager.RestartScene)),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(ShamanStaminaScenePrefix)));
                shamanStaminaReady = true;
            }
            catch (Exception error) { FailShamanStamina(error); }
        }

        void TickShamanStamina()
        {
            if (!shamanStaminaReady) return;
            try
            {
                // Active requires shaman authority, no recorded error, a room, a selected player,
                // all managers, no upgrade restart, no menu level, a generated level, and the Main
                // or Summary state.
                bool active = ShamanAuthority && shamanError == null && native.Room != null &&
                    shamanSelected != null && StatsManager.instance && PunManager.instance &&
                    RunManager.instance && !(bool)agentUpgradeRestarting.GetValue(RunManager.instance) &&
                    !SemiFunc.MenuLevel() && GameDirector.instance && LevelGenerator.Instance &&
                    LevelGenerator.Instance.Generated &&
                    (GameDirector.instance.currentState == GameDirector.gameState.Main ||
                        GameDirector.instance.currentState == GameDirector.gameState.Summary);
                var avatar = active ? SemiFunc.PlayerGetList().FirstOrDefault(p => p &&
                    native.Id(p) == shamanSelected && (bool)upgradeRecipientSpawned.GetValue(p)) : null;
                // The implicit Unity bool conversion makes a missing or unspawned avatar count as
                // inactive.
                active &= avatar;
                // && binds tighter than ||, so the binding checks apply only while a ledger
                // exists. Any change of stats, room, player, avatar or level stops the ledger,
                // which restores what it hid.
                if (!active || shamanStamina != null && (!ShamanStaminaLedgerCurrent ||
                    shamanStaminaRoom != native.Room || shamanStamina.Player != shamanSelected ||
                    shamanStaminaAvatar != avatar || shamanStaminaStage != LevelGenerator.Instance))
                {
                    StopShamanStamina();
                    if (!active) return;
                }
                // Stopping clears shamanStaminaAvatar, so any new avatar or level starts a 0.5
                // second wait before the ledger is created.
                if (shamanStaminaAvatar != avatar || shamanStaminaStage != LevelGenerator.Instance)
                {
                    shamanStaminaAvatar = avatar;
                    shamanStaminaStage = LevelGenerator.Instance;
                    shamanStaminaReadyAt = Time.timeAsDouble + 0.5;
                }
                if (Time.timeAsDouble < shamanStaminaReadyAt) return;
                if (shamanStamina == null)
                {
                    shamanStaminaStats = StatsManager.instance;
                    shamanStaminaRoom = native.Room;
                    shamanStamina = new AgentUpgradeLedger(shamanSelected, "Stamina",
                        shamanStaminaStats.playerUpgradeStamina);
                }
                // A level is removed only while nothing is hidden and the player has at least one
                // level, so later ticks skip until a stop restores it.
                if (shamanStamina.Hidden == 0 && shamanStamina.Current > 0)
                    ChangeShamanStamina(-1);
            }
            catch (Exception error) { FailShamanStamina(error); }
        }

        /// <summary>
        /// Inside this method, native is the caught exception, not the plugin's field. The native
        /// call's failure is held back so that the ledger and the sync still run, and it is
        /// rethrown at the end.
        /// </summary>
        void ChangeShamanStamina(int delta)
        {
            var ledger = shamanStamina;
            int before = ledger.Current;
            Exception native = null;
            try { PunManager.instance.UpgradePlayerEnergy(ledger.Player, delta); }
            catch (Exception caught) { native = caught; }
            // Removals record a negative saving and restorations a positive one. In multiplayer,
            // other clients get the tester upgrade with that amount and the stat's new current
            // value.
            int saving = delta < 0 ? -ledger.RecordRemoved(before) : ledger.RecordRestored(before);
            if (saving != 0 && SemiFunc.IsMultiplayer())
            {
                var view = PunManager.instance.GetComponent<PhotonView>();
                if (!view || view.ViewID <= 0) throw new InvalidOperationException("Shaman stamina sync view unavailable.");
                view.RPC("TesterUpgradeCommandRPC", RpcTarget.Others,
                    ledger.Player, "Stamina", saving);
                view.RPC("UpdateStatRPC", RpcTarget.Others, ledger.Stat, ledger.Player, ledger.Current);
            }
            if (native != null) throw native;
        }

        /// <summary>
        /// Hidden levels are given back through the network only when the ledger is still current,
        /// this client is master or single player, and the room is unchanged. Errors are logged,
        /// and the finally block always restores the dictionary and unbinds the ledger.
        /// </summary>
        void StopShamanStamina(bool dispose = false)
        {
            var ledger = shamanStamina;
            try
            {
                if (ledger != null && ledger.Hidden > 0)
                {
                    if (ShamanStaminaLedgerCurrent && native != null && GameManager.instance &&
                        SemiFunc.IsMasterClientOrSingleplayer() &&
                        shamanStaminaRoom == native.Room && PunManager.instance)
                        ChangeShamanStamina(ledger.Hidden);
                }
            }
            catch (Exception error)
            {
                Logger.LogError("Shaman stamina restoration: " + error);
            }
            finally
            {
                ledger?.RestoreDictionaryOnly();
                shamanStamina = null;
                shamanStaminaStats = null;
                shamanStaminaRoom = null;
                shamanStaminaStage = null;
                shamanStaminaAvatar = null;
            }
            // Dispose also disables the feature and removes its RestartScene patch.
            if (dispose)
            {
                shamanStaminaReady = false;
                shamanStaminaPatches?.UnpatchSelf();
            }
        }

        bool ShamanStaminaSaveActive(StatsManager stats) => ShamanStaminaLedgerCurrent &&
            ReferenceEquals(stats, shamanStaminaStats) && shamanStamina.Hidden > 0;

        void AddShamanStaminaSaveValues(StatsManager stats, SortedDictionary<string, Dictionary<string, int>> copy)
        {
            // Only while levels are hidden on this same stats instance is the stamina entry
            // replaced with the ledger's save form of the copied values.
            if (ShamanStaminaSaveActive(stats))
                copy[nameof(StatsManager.instance.playerUpgradeStamina)] = shamanStamina.ForSave(copy[nameof(StatsManager.instance.playerUpgradeStamina)]);
        }

        /// <summary>
        /// Shuts the stamina feature down for good, then reports the error through ShamanSafely.
        /// </summary>
        void FailShamanStamina(Exception e)
        {
            StopShamanStamina(true);
            ShamanSafely(() => throw e);
        }

        static void ShamanStaminaScenePrefix()
        {
            var plugin = Current;
            if (plugin && plugin.shamanStaminaReady) plugin.StopShamanStamina();
        }

        bool ShopNegotiationReady => SemiFunc.RunIsShop() && ShopManager.instance && LevelGenerator.Instance &&
            LevelGenerator.Instance.Generated && GameDirector.instance &&
            GameDirector.instance.currentState == GameDirector.gameState.Main;

        void InitializeShopNegotiation()
        {
            negotiatorPatches.Patch(AccessTools.Method(typeof(ShopManager), nameof(ShopManager.GetAllItemsFromStatsManager)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(CaptureRestockPoolPostfix)));
            negotiatorPatches.Patch(AccessTools.Method(typeof(PunManager), nameof(PunManager.SpawnShopItem)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(CaptureRestockSlotPrefix)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(CaptureRestockSlotPostfix)));
        }

        /// <summary>
        /// Master client or single player only, inside a shop. Each time the item pool is rebuilt,
        /// earlier slots and keys are discarded and the pool is refilled with shelf items from both
        /// potential lists.
        /// </summary>
        static void CaptureRestockPoolPostfix(ShopManager __instance)
        {
            var plugin = Current;
            if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsShop()) return;
            plugin.restockSlots.Clear();
            plugin.restockShop = __instance;
            plugin.restockPool.Clear();
            plugin.restockExisting.Clear();
            plugin.restockPool.AddRange(__instance.potentialItems.Where(RestockShelfItem));
            plugin.restockPool.AddRange(__instance.potentialItemConsumables.Where(RestockShelfItem));
        }

        /// <summary>
        /// __0 is the slot volume, __1 the list being drawn from, and __3 a flag that skips capture
        /// when true. A snapshot of the list is taken before spawning, for shelf volumes drawn from
        /// either potential list.
        /// </summary>
        static void CaptureRestockSlotPrefix(ItemVolume __0, List<Item> __1,
            bool __3, out RestockSlot __state)
        {
            __state = null;
            var plugin = Current;
            var shop = ShopManager.instance;
            if (!plugin || !shop || plugin.restockShop != shop || !__0 || __3 ||
                !RestockShelfVolume(__0.itemVolume) ||
                !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsShop() ||
                (!ReferenceEquals(__1, shop.potentialItems) && !ReferenceEquals(__1, shop.potentialItemConsumables))) return;
            __state = new RestockSlot
            {
                Position = __0.transform.position,
                Rotation = __0.transform.rotation,
                Volume = __0.itemVolume,
                Before = new List<Item>(__1)
            };
        }

        static void CaptureRestockSlotPostfix(bool __result, List<Item> __1, RestockSlot __state)
        {
            var plugin = Current;
            if (!plugin || !__result || __state == null) return;
            // Finds the first item whose count fell during the spawn. With Before [A, A, B] and
            // after [A, B], A fell from 2 to 1, so extra is A. Before is then cleared to drop the
            // copy.
            var extra = __state.Before.FirstOrDefault(i => i && __1.Count(x => x == i) < __state.Before.Count(x => x == i));
            __state.Before = null;
            if (!RestockShelfItem(extra)) return;
            plugin.restockExisting.Add(RestockKey(extra));
            plugin.restockSlots.Add(__state);
        }

        /// <summary>
        /// Returns false only when the shop is not ready. Otherwise it returns true, with or
        /// without a replacement line. A negotiation that is begun remembers the player and
        /// language and holds negotiator speech for 14 seconds.
        /// </summary>
        bool TryBeginShopNegotiation(PlayerAvatar player, out string replacement, out string locale)
        {
            bool japanese = ExplanationJapanese;
            replacement = null; locale = japanese ? "ja-JP" : "en-US";
            if (!ShopNegotiationReady) return false;
            if (shopNegotiation.Pending) return true;
            if (shopNegotiation.Used(NegotiatedGoal.Stock))
            { replacement = japanese ? "この店では交渉済みだ" : "I've already negotiated at this shop."; return true; }
            if (restockShop != ShopManager.instance || restockSlots.Count == 0 || restockPool.Count == 0)
            { replacement = japanese ? "今は追加の商品を確認できない" : "I can't check for extra stock right now."; return true; }
            if (!shopNegotiation.Begin(NegotiatedGoal.Stock, Time.timeAsDouble)) return true;
            shopNegotiationPlayer = player; shopNegotiationJapanese = japanese; negotiatorSpeech.Clear();
            negotiationSpeechUntil = Time.timeAsDouble + 14;
            replacement = japanese ? "まだ棚に出してない商品があるな" : "You have some stock that isn't on the shelves yet.";
            return true;
        }

        /// <summary>
        /// A pending negotiation is cancelled if the shop, the player or the restock shop changes.
        /// It finishes only while time is running and the rules report it complete.
        /// </summary>
        void TickShopNegotiation(PlayerAvatar player)
        {
            if (!shopNegotiation.Pending) return;
            if (!ShopNegotiationReady || !player || player != shopNegotiationPlayer ||
                restockShop != ShopManager.instance)
            { shopNegotiation.CancelPending(); shopNegotiationPlayer = null; return; }
            if (Time.timeScale <= 0f || !shopNegotiation.Complete(Time.timeAsDouble)) return;
            bool japanese = shopNegotiationJapanese; shopNegotiationPlayer = null;
            try
            {
                // Range(0, 100) gives 0 to 99. Success also requires that RestockNegotiatedShop
                // adds at least one item.
                bool success = NegotiationRules.ShopSuccess(UnityEngine.Random.Range(0, 100));
                if (success) success = RestockNegotiatedShop() > 0;
                negotiationSpeechUntil = Time.timeAsDouble + 6;
                SendRoleSpeech(player, NegotiationRules.ShopResultSpeech(japanese, success),
                    japanese ? "ja-JP" : "en-US");
            }
            catch (Exception error)
            {
                Logger.LogError("Negotiator extra stock failed: " + error);
                SendRoleSpeech(player, japanese ? "商品の確認に失敗した" : "I couldn't check the extra stock.",
                    japanese ? "ja-JP" : "en-US");
            }
        }

        /// <summary>
        /// Six shelf volumes qualify; slots of any other volume are never captured.
        /// </summary>
        static bool RestockShelfVolume(SemiFunc.itemVolume volume)
        {
            return volume == SemiFunc.itemVolume.small || volume == SemiFunc.itemVolume.medium ||
                volume == SemiFunc.itemVolume.large || volume == SemiFunc.itemVolume.large_wide ||
                volume == SemiFunc.itemVolume.large_high || volume == SemiFunc.itemVolume.power_crystal;
        }

        /// <summary>
        /// Restock items are keyed by prefab resource path, or null when the item or its prefab is
        /// missing.
        /// </summary>
        static string RestockKey(Item item) => item && item.prefab != null ? item.prefab.ResourcePath : null;
    }
}
