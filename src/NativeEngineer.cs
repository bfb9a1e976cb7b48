/*
 * Protects traps and listed valuables while players accepted by the eligible callback hold them,
 * or shortly after release, and in multiplayer hides such grabs from other clients by RPC.
 * Register and Release handle verified grab messages. They maintain hidden (object and grabber
 * view ID to the grabber whose grab was removed on other clients), grace (a 0.25-second
 * effect-suppression window after release) and protectionGrace (the two-second breakage window).
 * Reconcile prunes expired or ineligible entries, restores grabs of players who lost eligibility,
 * and hides new grabs. RestoreAll undoes every hidden grab and empties all three maps.
 * EngineerCatalog names the relevant game types as strings, which EffectMethods resolves by
 * reflection into void methods.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;

namespace GuestMedic
{
    internal sealed class NativeEngineer
    {
        /// <summary>
        /// The explicit parameter types select the RPC(string, RpcTarget, object[]) overload; Send
        /// invokes it through reflection.
        /// </summary>
        static readonly MethodInfo rpc = typeof(PhotonView).GetMethod("RPC", new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
        /// <summary>
        /// active gates every protection. eligible picks the protected players. nativeEngineer
        /// marks players whose grabs are never hidden or restored here.
        /// </summary>
        readonly System.Func<bool> active;
        readonly System.Func<PlayerAvatar, bool> eligible, nativeEngineer;
        /// <summary>
        /// Keyed by object and grabber view ID, so several hidden grabbers of one object are
        /// tracked separately.
        /// </summary>
        readonly Dictionary<(PhysGrabObject Object, int Viewer), PhysGrabber> hidden = new Dictionary<(PhysGrabObject, int), PhysGrabber>();
        readonly Dictionary<PhysGrabObject, (float Time, PlayerAvatar Player)> grace = new Dictionary<PhysGrabObject, (float, PlayerAvatar)>();
        readonly Dictionary<PhysGrabObject, (float Time, PlayerAvatar Player)> protectionGrace = new Dictionary<PhysGrabObject, (float, PlayerAvatar)>();
        internal NativeEngineer(System.Func<bool> active, System.Func<PlayerAvatar, bool> eligible, System.Func<PlayerAvatar, bool> nativeEngineer)
        { this.active = active; this.eligible = eligible; this.nativeEngineer = nativeEngineer; }
        /// <summary>
        /// True only when a GameManager exists and this client is the master client or in single
        /// player.
        /// </summary>
        static bool Authority => GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();
        static PhysGrabber Grabber(int viewId)
        {
            // An unknown view ID yields null rather than a grabber.
            PhotonView view = PhotonView.Find(viewId);
            return view ? view.GetComponent<PhysGrabber>() : null;
        }
        static bool Supported(PhysGrabObject phys)
        {
            // True when any child, inactive ones included, is a Trap or has a component type named
            // anywhere in the catalog's effect set.
            return phys && EngineerCatalog.Supports(phys.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name), phys.GetComponentInChildren<Trap>(true));
        }
        static bool HidesGrab(PhysGrabObject phys)
        {
            // Narrower than Supported: only traps and the peer-grab names qualify for hiding the
            // grab.
            return phys && EngineerCatalog.HidesGrab(phys.GetComponentsInChildren<Component>(true).Where(c => c).Select(c => c.GetType().Name), phys.GetComponentInChildren<Trap>(true));
        }
        static PhysGrabObject FindObject(Component effect)
        {
            if (!effect) return null;
            // Searches the effect's own object first, then its parents, then its children,
            // inactive ones included.
            return effect.GetComponent<PhysGrabObject>() ?? effect.GetComponentInParent<PhysGrabObject>() ?? effect.GetComponentInChildren<PhysGrabObject>(true);
        }
        // A held valuable's own local breakage/collection routines must not
        // kill it before ordinary contact resolution and bonks are visible.
        internal bool ProtectsHeldValuable(Component component)
        {
            // Requires an active object carrying both PhysGrabObject and ValuableObject, with at
            // least one non-null grabber whose avatar is eligible.
            if (!component || !active()) return false;
            PhysGrabObject phys = component.GetComponent<PhysGrabObject>() ?? component.GetComponentInParent<PhysGrabObject>();
            return phys && phys.gameObject.activeInHierarchy && phys.GetComponent<ValuableObject>() && phys.playerGrabbing.Any(g => g && eligible(g.playerAvatar));
        }
        internal bool ProtectsValuableFromBreakage(Component component)
        {
            if (ProtectsHeldValuable(component)) return true;
            if (!component || !active()) return false;
            PhysGrabObject phys = component.GetComponent<PhysGrabObject>() ?? component.GetComponentInParent<PhysGrabObject>();
            // Besides a current hold, a recorded release keeps protection until its deadline,
            // provided the releasing player is still eligible.
            return phys && phys.gameObject.activeInHierarchy && phys.GetComponent<ValuableObject>()
                && protectionGrace.TryGetValue(phys, out var pending) && Time.time < pending.Time
                && eligible(pending.Player);
        }
        internal void RecordProtectionRelease(PhysGrabObject phys, PhysGrabber grabber)
        {
            // The grabber must still be listed in playerGrabbing, so this has to run before the
            // grab is removed from the object.
            if (!active() || !phys || !phys.gameObject.activeInHierarchy || !phys.GetComponent<ValuableObject>()
                || !grabber || !phys.playerGrabbing.Contains(grabber) || !eligible(grabber.playerAvatar)) return;
            // A release at time 30 protects the valuable until 32. A later release by any eligible
            // player replaces the entry.
            protectionGrace[phys] = (Time.time + EngineerProtectionRules.ReleaseSeconds, grabber.playerAvatar);
        }
        internal bool Register(PhysGrabObject phys, int viewId, PhotonMessageInfo info)
        {
            // Grab hiding exists only in multiplayer.
            if (!SemiFunc.IsMultiplayer()) return false;
            if (viewId <= 0 || !active() || !HidesGrab(phys)) return false;
            PhysGrabber grabber = Grabber(viewId);
            // OwnerOnlyRPC ties the message sender to the owner of the grabber's view, so one
            // client cannot register another's grab.
            if (!grabber || !eligible(grabber.playerAvatar) || !SemiFunc.OwnerOnlyRPC(info, grabber.photonView)) return false;
            // The grabber is added locally if absent, so holds by hidden grabbers still count
            // here.
            if (!phys.playerGrabbing.Contains(grabber)) phys.playerGrabbing.Add(grabber);
            hidden[(phys, viewId)] = grabber;
            // The object is held again, so any pending post-release suppression window is dropped.
            grace.Remove(phys);
            return true;
        }
        internal void Release(PhysGrabObject phys, int viewId, PhotonMessageInfo info)
        {
            if (!SemiFunc.IsMultiplayer())
            {
                // In single player only the local avatar's short suppression window is recorded;
                // no grab was hidden, so there is nothing to undo.
                PlayerAvatar self = PlayerAvatar.instance;
                if (active() && self && eligible(self) && Supported(phys))
                    grace[phys] = (Time.time + 0.25f, self);
                return;
            }
            // Multiplayer releases are handled only with authority and for a real object.
            if (viewId <= 0 || !Authority || !phys) return;
            PhysGrabber grabber = Grabber(viewId);
            if (!grabber || !SemiFunc.OwnerOnlyRPC(info, grabber.photonView)) return;
            // Recorded before the grab is removed from the object, as RecordProtectionRelease
            // requires.
            RecordProtectionRelease(phys, grabber);
            if (active() && eligible(grabber.playerAvatar) && Supported(phys))
                grace[phys] = (Time.time + 0.25f, grabber.playerAvatar);
            // The grab has ended, so the hidden entry is dropped without sending a restore.
            hidden.Remove((phys, viewId));
        }
        internal bool Suppress(Component effect)
        {
            if (!effect || !active()) return false;
            PhysGrabObject phys = FindObject(effect);
            if (!Supported(phys)) return false;
            // Suppresses only when an eligible player holds the object now, or a release window is
            // still open for a still-eligible player.
            if (!phys.playerGrabbing.Any(g => g && eligible(g.playerAvatar))
                && (!grace.TryGetValue(phys, out var pending) || Time.time >= pending.Time || !eligible(pending.Player)))
                return false;
            // Clearing the trap's flags keeps it from continuing as started, active, triggered or
            // investigated once suppression ends.
            if (effect is Trap trap) { trap.trapStart = trap.trapActive = trap.trapTriggered = trap.enemyInvestigate = false; }
            return true;
        }
        internal void Reconcile()
        {
            bool enabled = active();
            // Each map is iterated over a ToArray snapshot so entries can be removed inside the
            // loop.
            foreach (var entry in hidden.ToArray())
            {
                PhysGrabObject phys = entry.Key.Item1; PhysGrabber grabber = entry.Value;
                // Entries whose object or grabber is gone, or whose grab ended, are dropped
                // without a restore.
                if (!phys || !grabber || !phys.playerGrabbing.Contains(grabber)) hidden.Remove(entry.Key);
                else if (!enabled || !eligible(grabber.playerAvatar)) { if (!nativeEngineer(grabber.playerAvatar)) Restore(entry.Key); hidden.Remove(entry.Key); }
            }
            foreach (var entry in grace.ToArray())
                if (!enabled || !entry.Key || Time.time >= entry.Value.Time || !eligible(entry.Value.Player))
                    grace.Remove(entry.Key);
            foreach (var entry in protectionGrace.ToArray())
                if (!enabled || !entry.Key || Time.time >= entry.Value.Time || !eligible(entry.Value.Player))
                    protectionGrace.Remove(entry.Key);
            // New grabs are hidden only while active and in multiplayer.
            if (!enabled || !SemiFunc.IsMultiplayer()) return;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                // Native-engineer players are skipped here, matching the restore paths, which
                // never re-add their grabs.
                if (!eligible(player) || nativeEngineer(player)) continue;
                PhysGrabber grabber = player.physGrabber;
                if (!grabber || !grabber.grabbed || !grabber.grabbedObjectTransform) continue;
                PhysGrabObject phys = grabber.grabbedObjectTransform.GetComponentInParent<PhysGrabObject>();
                if (!HidesGrab(phys) || !phys.playerGrabbing.Contains(grabber)) continue;
                // Keyed by the grabber's view ID, the same key Register uses, so a registered grab
                // is not hidden twice.
                var key = (phys, grabber.photonView.ViewID);
                if (hidden.ContainsKey(key)) continue;
                PhotonView view = phys.GetComponent<PhotonView>();
                // An object without a network view ID cannot carry the RPC.
                if (!view || view.ViewID == 0) continue;
                // Other clients are told to drop this grabber. The entry is then recorded so later
                // passes skip it until it ends or is restored.
                Send(view, "GrabPlayerRemoveRPC", key.Item2); hidden[key] = grabber;
            }
        }
        static void Restore((PhysGrabObject, int) key)
        {
            // Restoring needs authority, a live object and multiplayer; otherwise nothing is sent.
            if (!Authority || !key.Item1 || !SemiFunc.IsMultiplayer()) return;
            PhotonView view = key.Item1.GetComponent<PhotonView>();
            if (view && view.ViewID != 0) Send(view, "GrabPlayerAddRPC", key.Item2);
        }
        static void Send(PhotonView view, string method, int id)
        { rpc.Invoke(view, new object[] { method, RpcTarget.Others, new object[] { id } }); }
        internal void RestoreAll()
        {
            // Only grabs still held by non-native players are re-added. Every map is then cleared,
            // so no grace window outlives this call.
            foreach (var entry in hidden.ToArray()) if (entry.Key.Item1 && entry.Value && entry.Key.Item1.playerGrabbing.Contains(entry.Value) && !nativeEngineer(entry.Value.playerAvatar)) Restore(entry.Key);
            hidden.Clear(); grace.Clear(); protectionGrace.Clear();
        }
        /// <summary>
        /// Collects void instance methods declared directly on the listed types. A method name must
        /// be unique among a type's declared methods, since SingleOrDefault throws on more than one
        /// match.
        /// </summary>
        internal static IEnumerable<MethodBase> EffectMethods()
        {
            Assembly game = typeof(Trap).Assembly;
            var targets = new HashSet<MethodBase>();
            void Add(System.Type type, string name)
            {
                MethodInfo method = type?.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .SingleOrDefault(m => m.Name == name);
                // type?. skips names that do not resolve in the game assembly, and non-void
                // matches are discarded.
                if (method != null && method.ReturnType == typeof(void)) targets.Add(method);
            }
            // Every Trap subclass plus the frame types found by name; Distinct drops a type
            // reached both ways.
            foreach (System.Type type in game.GetTypes()
                .Where(t => typeof(Trap).IsAssignableFrom(t))
                .Concat(EngineerCatalog.FrameTypes.Select(n => game.GetType(n)).Where(t => t != null)).Distinct())
            {
                // TrapActivate is collected only on Trap-derived types.
                Add(type, "Update"); Add(type, "FixedUpdate"); Add(type, "LateUpdate"); if (typeof(Trap).IsAssignableFrom(type)) Add(type, "TrapActivate");
            }
            foreach (var activation in EngineerCatalog.Activations) Add(game.GetType(activation.Type), activation.Method);
            // DeclaredOnly excludes inherited methods, so the base Trap methods are added here
            // explicitly.
            Add(typeof(Trap), "TrapActivateSync"); Add(typeof(Trap), "TrapStart");
            return targets;
        }
    }
    internal static class EngineerCatalog
    {
        /// <summary>
        /// Types whose per-frame Update methods are collected. Each also counts as supported and
        /// hides the grab.
        /// </summary>
        internal static readonly string[] FrameTypes = {
            "CrystalBallValuable", "FireExtinguisherValuable", "FlamethrowerValuable", "JackhammerValuable",
            "MapValuable", "MusicalValuableLogic", "PhoneValuable", "PowerCrystalValuable", "ScreamDollValuable",
            "UraniumScript", "ValuableCauldronBox", "ValuableEyeOfOrpigox", "ValuableLevitationPotion",
            "ValuableLovePotion", "ValuablePills", "ValuableSawBlade", "ValuableScale", "ValuableSpiderPotion",
            "ValuableStarWand", "ValuableTeethBot", "ValuableWizardStaff", "ValuableWizardTimeGlass",
            "ValuableDesertExplosiveTower", "ValuableHorseOnWheels", "ValuableMusicInstrument",
            "IceSawValuable", "BlenderValuable", "ValuableCar", "ValuablePlane", "TrafficLightValuable",
            "ClownTrap", "PropaneTankTrap"
        };
        /// <summary>
        /// Type and method pairs collected as activation methods. Their types also count as
        /// supported.
        /// </summary>
        internal static readonly (string Type, string Method)[] Activations = {
            ("FireExtinguisherValuable", "GrabTrigger"), ("FlamethrowerValuable", "GrabTrigger"),
            ("MusicalValuableLogic", "MusicKeyPressed"), ("PhoneValuable", "PickUp"),
            ("PowerCrystalValuable", "Explode"), ("ValuableCamera", "Explosion"),
            ("ValuableCauldronBox", "TrapActivate"), ("ValuableLevitationPotion", "ActivateSphere"),
            ("ValuableStarWand", "CastSpell"), ("ValuableWizardStaff", "StaffLaser"),
            ("PropaneTankTrap", "Explode"), ("ClownTrap", "TouchNose"),
            ("ValuableDesertExplosiveTower", "StateExplode"),
            ("ValuableDesertExplosiveTowerDynamite", "Explode"), ("ValuableShootingCowboy", "Shoot"),
            ("ValuableShootingCowboy", "FireBullet"), ("ValuableShootingCowboy", "LoseValue"),
            ("SnakeInACanValuable", "SnakeOut"), ("ValuableHorseOnWheels", "TurnHorse"),
            ("ValuableMusicInstrument", "EnemySetInvestigate"), ("ValuableMusicInstrument", "MouthHarpPluck"),
            ("ValuableDesertPopcornStand", "InvestigateLogic"), ("ValuableDesertZeroGravCrystal", "AffectSpawnLogic"),
            ("ValuableDesertZeroGravCrystal", "AffectRenewLogic")
        };
        // Valuable-owned state transitions whose nonzero state performs a local
        // hazard/action. The zero state is deliberately not in this list.
        internal static readonly (string Type, string Method, int State)[] HarmfulStates = {
            ("ValuableDesertBirdCage", "StateSet", 1)
        };
        /// <summary>
        /// Copies FrameTypes and then adds one further name. Static initializers run in textual
        /// order, so FrameTypes must stay declared above this.
        /// </summary>
        static readonly HashSet<string> peerGrab = new HashSet<string>(FrameTypes, System.StringComparer.Ordinal)
        {
            "ValuableDesertZeroGravCrystal"
        };
        /// <summary>
        /// Built from FrameTypes, Activations and HarmfulStates, so it must stay declared after all
        /// three.
        /// </summary>
        static readonly HashSet<string> effects = BuildEffects();
        static HashSet<string> BuildEffects()
        {
            var types = new HashSet<string>(FrameTypes, System.StringComparer.Ordinal);
            foreach (var activation in Activations) types.Add(activation.Type);
            foreach (var state in HarmfulStates) types.Add(state.Type);
            return types;
        }
        internal static bool Supports(IEnumerable<string> components, bool hasTrap)
        {
            bool result = hasTrap;
            // A trap alone already makes the result true; otherwise any name in the effect set
            // does.
            foreach (string component in components) if (effects.Contains(component)) result = true;
            return result;
        }
        internal static bool HidesGrab(IEnumerable<string> components, bool hasTrap)
        {
            if (hasTrap) return true;
            // Stops at the first peer-grab name found.
            foreach (string component in components) if (peerGrab.Contains(component)) return true;
            return false;
        }
        internal static bool IsHarmfulState(string type, string method, int state)
        {
            // Needs an exact match of all three parts: ("ValuableDesertBirdCage", "StateSet", 0)
            // returns false.
            foreach (var candidate in HarmfulStates) if (candidate.Type == type && candidate.Method == method && candidate.State == state) return true;
            return false;
        }
    }
}
