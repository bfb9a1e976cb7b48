using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using HarmonyX = HarmonyLib.Harmony;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
	private static void DriveRoleFollower(
		Rigidbody rb,
		Vector3 position,
		Quaternion rotation
	)
	{
		// Target velocity grows with distance at 18 per metre, capped at 12. A 0.5 m gap asks for
		// 9 m/s; a gap of 1 m or more asks for 12.
		var velocity = Vector3.ClampMagnitude(
			(position - rb.position) * 18f, 12f);
		// Steers the current velocity toward that target. Acceleration mode ignores mass, so the
		// sword's weight does not change how it follows; the cap of 80 limits sudden jolts.
		rb.AddForce(Vector3.ClampMagnitude(
			(velocity - rb.velocity) * 15f, 80f
		), ForceMode.Acceleration);

		var delta = rotation * Quaternion.Inverse(rb.rotation);
		delta.ToAngleAxis(out var angle, out var axis);
		// ToAngleAxis gives 0..360 degrees, so 350 becomes -10 and the blade turns the short way
		// round.
		if (angle > 180f)
			angle -= 360f;
		var desired = Vector3.zero;
		// Near-identity rotations can give a non-finite axis, so angles under 0.01 degrees ask for
		// no spin at all.
		if (Finite(axis) && Mathf.Abs(angle) > 0.01f)
			desired = Vector3.ClampMagnitude(
				axis.normalized * angle
				* Mathf.Deg2Rad * 18f, 12f
			);
		rb.AddTorque(Vector3.ClampMagnitude(
			(desired - rb.angularVelocity) * 12f, 80f
		), ForceMode.Acceleration);
	}

	/// <summary>
	/// Moves the target pose onto the secondary body's real position and rotation. Center and
	/// HitRotation keep their offsets relative to the body, so hits follow where the blade actually
	/// is.
	/// </summary>
	private BladePose BladerActualPose(BladePose target)
	{
		var body = bladerSecondary.Phys.rb;
		var rotation = body.rotation *
			Quaternion.Inverse(target.Rotation);
		target.Center = body.position +
			rotation * (target.Center - target.Position);
		target.HitRotation = rotation * target.HitRotation;
		target.Position = body.position;
		target.Rotation = body.rotation;
		return target;
	}

	private void CreateBladerDamageSource(HurtCollider original)
	{
		// Created inactive with both collider and HurtCollider disabled, so it never triggers by
		// itself. It only deals damage through the explicit enemy-hurt call in ReplayBladerAttack.
		var obj = new GameObject(
			"Guest-Role.Blader.HostDamage");
		obj.SetActive(false);
		var collider = obj.AddComponent<BoxCollider>();
		collider.enabled = false;
		bladerDamageSource = obj.AddComponent<HurtCollider>();
		bladerDamageSource.enabled = false;
		bladerDamageSource.playerLogic = false;
		bladerDamageSource.physLogic = false;
		bladerDamageSource.enemyLogic = true;
		bladerDamageSource.enemyKill = false;
		bladerDamageSource.deathPit = false;
		bladerDamageSource.enemyStun =
			original.enemyStun;
		bladerDamageSource.enemyStunTime =
			original.enemyStunTime;
		bladerDamageSource.enemyStunType =
			original.enemyStunType;
		bladerDamageSource.enemyFreezeTime =
			original.enemyFreezeTime;
		bladerDamageSource.enemyImpact =
			original.enemyImpact;
		// Force and torque are set per hit in ReplayBladerAttack, aimed away from the box.
		bladerDamageSource.enemyHitForce = 0f;
		bladerDamageSource.enemyHitTorque = 0f;
		assassinDamageOverride.SetValue(
			bladerDamageSource, bladerOwner);
	}

	private void ReplayBladerAttack(BladePose pose)
	{
		if (!bladerDamageSource ||
		    bladerPrimary?.Battery == null)
			return;
		// Keyed by enemy instance id, so an enemy caught by several sweep steps is handled once,
		// at the last box that touched it.
		var hits = new Dictionary<int,
			(Enemy, Vector3, Quaternion)>();
		var sweep = bladerHasLast &&
			bladerLast.Swing == pose.Swing;
		// Within one swing, the path since the last pose is split into steps of 0.1 m or 10
		// degrees, whichever gives more, clamped to 1..16. Moving 0.35 m and 25 degrees gives
		// max(3.5, 2.5), which rounds up to 4 steps.
		var steps = sweep ? Mathf.Clamp(
			Mathf.CeilToInt(Mathf.Max(
				Vector3.Distance(bladerLast.Center,
					pose.Center) / 0.1f,
				Quaternion.Angle(
					bladerLast.HitRotation,
					pose.HitRotation) / 10f)),
			1, 16) : 1;
		for (var step = 1; step <= steps; step++)
		{
			var fraction = step / (float)steps;
			var boxCenter = sweep
				? Vector3.Lerp(bladerLast.Center,
					pose.Center, fraction)
				: pose.Center;
			var boxRotation = sweep
				? Quaternion.Slerp(
					bladerLast.HitRotation,
					pose.HitRotation, fraction)
				: pose.HitRotation;
			var overlaps = Physics.OverlapBox(boxCenter,
				pose.HalfSize, boxRotation, ~0,
				QueryTriggerInteraction.Collide);
			foreach (var collider in overlaps)
			{
				var enemy =
					BladerEnemyFor(collider);
				if (enemy &&
				    enemy.gameObject.activeInHierarchy)
					hits[enemy.GetInstanceID()] =
						(enemy, boxCenter,
							boxRotation);
			}
		}
		// Contacts are recorded even outside a swing, which is why this comes before the Swing
		// check.
		bladerContacts.Observe(hits.Keys,
			Time.timeAsDouble);
		// A swing id of zero or less means no active swing, so nothing is damaged.
		if (pose.Swing <= 0L)
			return;
		foreach (var item in hits)
		{
			var enemy = item.Value.Item1;
			var boxCenter = item.Value.Item2;
			var boxRotation = item.Value.Item3;
			var health = bomberEnemyHealth.GetValue(enemy)
				as EnemyHealth;
			// Skips enemies that are dead, dying, at zero health, out of line of sight, still
			// blocked after a hit, or already hit in this swing within the 0.5 window.
			if (!health ||
				(bool)bomberDead.GetValue(health) ||
				(bool)bomberDying.GetValue(health) ||
				(int)bomberHealth.GetValue(health) <= 0 ||
				BladerObstructed(boxCenter, enemy) ||
				bladerContacts.IsBlocked(item.Key) ||
				!bladerHits.TryHit(pose.Swing, item.Key,
					Time.timeAsDouble, 0.5))
				continue;
			bladerDamageSource.transform
				.SetPositionAndRotation(boxCenter,
					boxRotation);
			bladerDamageSource.enemyDamage =
				BladerDepletedRules.Damage(
					bladerPrimary.Battery.batteryLife,
					bladerPrimary.OriginalEnemyDamage);
			var direction = (enemy.transform.position -
				boxCenter).normalized;
			// A zero-length direction normalizes to zero, so the push falls back to the blade's
			// forward axis.
			if (direction.sqrMagnitude < 0.01f)
				direction = boxRotation * Vector3.forward;
			bladerForce.SetValue(bladerDamageSource,
				direction
				* bladerPrimary.Hit.enemyHitForce);
			bladerTorque.SetValue(bladerDamageSource,
				Vector3.up * bladerPrimary.Hit.enemyHitTorque);
			// Energy is spent and the hit RPC sent only when the enemy-hurt call reports a hit.
			if ((bool)bladerEnemyHit.Invoke(
				bladerDamageSource, new object[] { enemy }))
			{
				bladerContacts.Block(item.Key,
					Time.timeAsDouble);
				if (BladerHasEnergy() && bladerEnergy
					.TrySecondaryCost(Time.timeAsDouble,
						bladerPrimary.EnemyEnergyCost,
						out var cost))
				{
					// Battery life never drops below zero.
					bladerPrimary.Battery.batteryLife =
						Mathf.Max(0f,
							bladerPrimary.Battery
								.batteryLife - cost);
					bladerPrimary.Battery
						.TriggerSmallBatteryDeduction(.4f);
				}
				SendBladerRpc(bladerSecondary.Object,
					"SwingHitRPC", false);
			}
		}
	}

	private bool BladerObstructed(Vector3 center, Enemy target)
	{
		// Uses the owner's eye position when there is one, otherwise 1 m above the owner's origin.
		var source = bladerOwner.PlayerVisionTarget &&
			bladerOwner.PlayerVisionTarget.VisionTransform
			? bladerOwner.PlayerVisionTarget.VisionTransform
				.position
			: bladerOwner.transform.position +
				Vector3.up;
		var ray = center - source;
		// Targets more than 5 m from the owner count as obstructed, so replayed hits cannot land
		// far from the player.
		if (ray.magnitude > 5f)
			return true;
		foreach (var hit in Physics.RaycastAll(source,
			ray.normalized, ray.magnitude,
			SemiFunc.LayerMaskGetVisionObstruct(),
			QueryTriggerInteraction.Ignore))
		{
			// Players, either blader sword and the target's own colliders do not block. Any other
			// vision-blocking hit does.
			if (hit.collider.GetComponentInParent<
					PlayerAvatar>() ||
				hit.collider.GetComponentInParent<
					PlayerController>())
				continue;
			var physObject = hit.collider
				.GetComponentInParent<PhysGrabObject>();
			if (physObject &&
			    IsBladerSword(physObject.gameObject))
				continue;
			if (BladerEnemyFor(hit.collider) != target)
				return true;
		}
		return false;
	}

	private static Enemy BladerEnemyFor(Collider collider)
	{
		var enemy = collider
			.GetComponentInParent<Enemy>();
		if (enemy)
			return enemy;
		// Some enemy colliders sit under an EnemyRigidbody instead of under the Enemy.
		var body = collider
			.GetComponentInParent<EnemyRigidbody>();
		return body == null
			? null
			: bladerEnemyBody.GetValue(body) as Enemy;
	}

	private static void SendBladerRpc(GameObject obj,
		string name, params object[] args)
	{
		NativeRoleRpc.Send(obj, name,
			RpcTarget.All, args);
	}

	private void DestroyBladerItem(ref BladeItem item)
	{
		var storedItem = item;
		// The field is cleared before cleanup, so a failure below cannot leave a stale reference
		// and a repeat call does nothing.
		item = null;
		if (storedItem == null)
			return;
		ForgetBladerSavedItem(storedItem);
		if (!storedItem.Object)
			return;
		// The inventory slot is freed and grabbers are released before destroying. A failure here
		// is logged and destruction still goes ahead.
		try
		{
			var equippable = storedItem.Object
				.GetComponent<ItemEquippable>();
			if (equippable &&
			    equippable.IsEquipped())
			{
				var owner = equippable
					.GetOwnerPlayerAvatar();
				var slot = (int)bladerInventorySlot
					.GetValue(equippable);
				if (owner && slot >= 0)
				{
					if (StatsManager.instance)
						StatsManager.instance
							.PlayerInventoryUpdate(
								native.Id(owner),
								"", slot, true);
					SendBladerRpc(storedItem.Object,
						"RPC_UpdateItemState",
						0, -1,
						owner.photonView.ViewID);
				}
			}
			if (storedItem.Phys)
				foreach (var grabber in storedItem
					.Phys.playerGrabbing.ToArray())
					if (grabber)
						grabber.OverrideGrabRelease(
							storedItem.Object
								.GetComponent<PhotonView>()
								.ViewID, 0.1f);
		}
		catch (Exception exception)
		{
			Logger.LogWarning(
				"Blader slot/grab cleanup: " +
				exception.Message);
		}
		try
		{
			// The master client destroys the object across the network; otherwise it is only
			// destroyed locally.
			if (PhotonNetwork.InRoom &&
			    SemiFunc.IsMasterClient())
				PhotonNetwork.Destroy(storedItem.Object);
			else
				Destroy(storedItem.Object);
		}
		catch (Exception exception)
		{
			Logger.LogWarning(
				"Blader object cleanup: " +
				exception.Message);
		}
	}

	private void DestroyBladerSecondary()
	{
		// Removes the secondary from the primary's ignore list before it is destroyed.
		if (bladerPrimary?.Hit)
			if (bladerSecondary?.Phys)
				bladerPrimary.Hit.ignoreObjects
					.Remove(bladerSecondary.Phys);
		DestroyBladerItem(ref bladerSecondary);
		if (bladerDamageSource)
			Destroy(bladerDamageSource.gameObject);
		bladerDamageSource = null;
		bladerHistory.Clear();
		bladerHits.Reset();
		bladerHasLast = false;
		bladerContacts.Reset();
		bladerHasFollowTarget = false;
		bladerHasCapturedPosition = false;
		bladerSway.Reset();
		bladerLateralOffset = Vector3.zero;
		ResetBladerForwardOffset();
		bladerRetryAt = 0f;
	}

	private void CleanupBlader()
	{
		// Must run before the primary is destroyed, since it reads the primary's battery.
		RememberBladerEnergy();
		bladerForceScope.Clear();
		ClearBladerContactSensors();
		bladerCombat.Clear();
		bladerRecall.Reset();
		bladerExpression.Reset();
		bladerExpressionAllowed = false;
		bladerEnergy.Reset();
		DestroyBladerSecondary();
		DestroyBladerItem(ref bladerPrimary);
		bladerOwner = null;
		bladerSwing = 0L;
	}

	private static bool BladerInventoryPrefix(
		ItemEquippable __instance, int __1)
	{
		// Returning false skips the original equip. Blader swords can only be equipped when they
		// are the primary and the equipping player is the selected one.
		var plugin = Current;
		if (!plugin || !plugin.hostReady ||
		    !plugin.IsBladerSword(__instance.gameObject))
			return true;
		var owner = SemiFunc.IsMultiplayer()
			? SemiFunc.PlayerAvatarGetFromPhotonID(__1)
			: PlayerAvatar.instance;
		return plugin.BladerActive &&
			plugin.bladerPrimary != null &&
			plugin.bladerPrimary.Object ==
				__instance.gameObject &&
			owner &&
			plugin.native.Id(owner) ==
				plugin.bladerSelected;
	}

	private static bool BladerForceGrabPrefix(
		ItemEquippable __instance)
	{
		var plugin = Current;
		// Force-grab is skipped for the secondary sword only.
		return !plugin ||
			plugin.bladerSecondary == null ||
			plugin.bladerSecondary.Object !=
				__instance.gameObject;
	}

	private bool IsBladerSwordPair(GameObject source,
		GameObject target)
	{
		if (!source || !target || !bladerPrimary?.Object ||
		    !bladerSecondary?.Object)
			return false;
		return source == bladerPrimary.Object &&
			target == bladerSecondary.Object ||
			source == bladerSecondary.Object &&
			target == bladerPrimary.Object;
	}

	private static bool BladerCanHitPrefix(
		HurtCollider __instance,
		GameObject __0,
		ref bool __result)
	{
		var plugin = Current;
		if (!plugin || !__0)
			return true;
		var source = __instance == plugin.bladerPrimary?.Hit
			? plugin.bladerPrimary.Object
			: __instance == plugin.bladerSecondary?.Hit
				? plugin.bladerSecondary.Object
				: null;
		// The paired swords never count as hitting each other.
		if (!plugin.IsBladerSwordPair(source, __0))
			return true;
		__result = false;
		return false;
	}

	private static bool BladerDinkPrefix(
		ItemMelee __instance,
		int __0)
	{
		var plugin = Current;
		if (!plugin ||
		    !plugin.IsBladerSword(__instance.gameObject))
			return true;
		var target = PhotonView.Find(__0);
		// Dinks between the two paired swords are suppressed.
		return !target || !plugin.IsBladerSwordPair(
			__instance.gameObject, target.gameObject);
	}

	private static bool BladerSwingPrefix(
		ItemMelee __instance)
	{
		var plugin = Current;
		if (plugin && plugin.BladerActive &&
		    plugin.bladerPrimary?.Melee == __instance)
			plugin.SyncBladerDepleted();
		// A new swing id is counted only when the hit timer has run out and the melee flags a new
		// swing. TryHit uses these ids to tell swings apart.
		if (plugin && plugin.BladerActive &&
		    plugin.bladerPrimary != null &&
		    plugin.bladerPrimary.Melee == __instance &&
		    !__instance.swingLogicOnly &&
		    (float)bladerHitTimer.GetValue(__instance) <=
			0f &&
		    (bool)bladerNewSwing.GetValue(__instance))
			plugin.bladerSwing++;
		return true;
	}

	private void SyncBladerContactSensors()
	{
		var heldSword = BladerActive &&
			bladerOwner &&
			native.CanUse(bladerOwner) &&
			Time.timeScale > 0f
			? BladerHeldSword(bladerOwner)
			: null;
		SyncBladerContactSensor(ref bladerHeldContact,
			heldSword);
		var followSword = heldSword && bladerPrimary != null &&
			heldSword == bladerPrimary.Phys &&
			bladerSecondary != null &&
			bladerSecondary.Ready &&
			bladerSecondary.Presented &&
			bladerSecondary.PhysicalFollowing
			? bladerSecondary.Phys
			: null;
		SyncBladerContactSensor(ref bladerFollowContact,
			followSword);
	}

	private void SyncBladerContactSensor(
		ref BladerSwordContact sensor, PhysGrabObject sword)
	{
		// The sensor is rebuilt only when the sword changes. The callback is cleared first because
		// Destroy takes effect later in the frame.
		if (sensor && sensor.Sword == sword)
			return;
		if (sensor)
		{
			sensor.Contact = null;
			Destroy(sensor);
		}
		sensor = null;
		if (!sword)
			return;
		sensor = sword.gameObject
			.AddComponent<BladerSwordContact>();
		sensor.Sword = sword;
		sensor.Contact = RecordBladerSwordContact;
	}

	private void RecordBladerSwordContact(
		PhysGrabObject sword,
		Collider other)
	{
		if (!BladerActive || !bladerOwner ||
		    !native.CanUse(bladerOwner) || !other ||
		    Time.timeScale <= 0f)
			return;
		var heldSword = BladerHeldSword(bladerOwner);
		if (!heldSword)
			return;
		var followSword = bladerPrimary != null &&
			heldSword == bladerPrimary.Phys &&
			bladerSecondary != null &&
			sword == bladerSecondary.Phys &&
			bladerSecondary.Ready &&
			bladerSecondary.Presented &&
			bladerSecondary.PhysicalFollowing;
		if (sword != heldSword && !followSword)
			return;
		var enemy = BladerEnemyFor(other);
		if (!enemy)
			return;
		var health = comboEnemyHealth.GetValue(enemy)
			as EnemyHealth;
		// Only live enemies touched by the held or following sword give protection.
		if (!health ||
		    (int)comboHealth.GetValue(health) <= 0)
			return;
		bladerCombat.Contact(enemy.GetInstanceID(),
			Time.timeAsDouble);
	}

	private void ClearBladerContactSensors()
	{
		SyncBladerContactSensor(ref bladerHeldContact,
			null);
		SyncBladerContactSensor(ref bladerFollowContact,
			null);
	}

	private void InitializeBladerCombat()
	{
		InitializeBladerKnockback();
		bladerPatches.Patch(
			AccessTools.Method(typeof(HurtCollider),
				"EnemyHurt"),
			new HarmonyMethod(typeof(BladerCombatHooks),
				"Prefix"),
			null, null,
			new HarmonyMethod(typeof(BladerCombatHooks),
				"Finalizer"));
	}

	private bool IsBladerPlayer(PlayerAvatar player)
	{
		return BladerActive &&
			player &&
			native.Id(player) == bladerSelected;
	}

	private PhysGrabObject BladerHeldSword(PlayerAvatar player)
	{
		if (!IsBladerPlayer(player) ||
		    !player.physGrabber ||
		    !player.physGrabber.grabbed)
			return null;
		var obj = burgerHeld.GetValue(player.physGrabber)
			as PhysGrabObject;
		if (!obj ||
		    !obj.GetComponent<ItemMelee>() ||
		    !obj.playerGrabbing.Contains(player.physGrabber))
			return null;
		var attributes = obj
			.GetComponent<ItemAttributes>();
		var item = attributes ? attributes.item : null;
		if (!item || item.prefab == null ||
		    !item.prefab.IsValid() || !item.prefab.Prefab ||
		    item.prefab.Prefab.name !=
			"Item Melee Sword")
			return null;
		return obj;
	}

	private bool BladerProtected(PlayerAvatar victim,
		Enemy enemy)
	{
		return enemy && BladerHeldSword(victim) &&
			bladerCombat.Protected(
				enemy.GetInstanceID(),
				Time.timeAsDouble);
	}

	private void SyncBladerDepleted()
	{
		if (bladerSyncingDepleted || !BladerActive ||
		    bladerPrimary == null ||
		    !bladerPrimary.Ready ||
		    !bladerPrimary.Battery)
			return;
		// Blocks re-entry while the state RPCs below run. The finally clears the flag even if one
		// throws.
		bladerSyncingDepleted = true;
		try
		{
			var depleted = !BladerHasEnergy();
			if (depleted)
				bladerPrimary.Battery.batteryLife = 0f;
			SyncBladerBrokenVisual(bladerPrimary,
				depleted, false);
			if (bladerSecondary != null &&
			    bladerSecondary.Ready)
				SyncBladerBrokenVisual(
					bladerSecondary, depleted, true);
		}
		finally
		{
			bladerSyncingDepleted = false;
		}
	}

	private void SyncBladerBrokenVisual(BladeItem item,
		bool depleted, bool secondary)
	{
		if (!item.Object || !item.Phys || !item.Melee ||
		    !item.Hit)
			return;
		item.Hit.enemyDamage =
			BladerDepletedRules.Damage(
				bladerPrimary.Battery.batteryLife,
				item.OriginalEnemyDamage);
		// The secondary never hurts through impact, and neither sword does while depleted.
		if (item.Impact)
			item.Impact.canHurtLogic =
				!secondary && !depleted &&
				item.OriginalImpactHurt;
		// Also resyncs when the flag matches but the visible mesh does not.
		if (item.BrokenVisual != depleted ||
		    BladerMeshMismatch(item, depleted))
		{
			// Swing particles are detached during the break/fix RPCs and restored afterwards, even
			// if a send throws.
			var particles = item.Melee
				.particleSystemSwing;
			if (particles)
				particles.Stop(true,
					ParticleSystemStopBehavior
					.StopEmittingAndClear);
			item.Melee.particleSystemSwing = null;
			try
			{
				NativeRoleRpc.Send(item.Object,
					"StateSetRPC",
					RpcTarget.AllBuffered,
					depleted ? 1 : 3);
				NativeRoleRpc.Send(item.Object,
					depleted
						? "MeleeBreakRPC"
						: "MeleeFixRPC",
					RpcTarget.AllBuffered);
			}
			finally
			{
				item.Melee.particleSystemSwing =
					particles;
			}
			item.Hit.gameObject.SetActive(false);
			NativeRoleRpc.Send(item.Object,
				"StateSetRPC", RpcTarget.AllBuffered,
				1);
			item.RemoteWind = false;
			item.BrokenVisual = depleted;
		}
		// Only the primary is kept in the melee grab setup and taken out of the Misused state.
		if (!secondary)
		{
			bladerIsMelee.SetValue(item.Phys, true);
			bladerForceGrabPoint.SetValue(item.Phys,
				item.OriginalForceGrabPoint);
			if (item.Melee.currentState ==
			    ItemMelee.State.Misused)
				item.Melee.StateSet(
					ItemMelee.State.Idle);
		}
	}

	private static bool BladerMeshMismatch(BladeItem item,
		bool depleted)
	{
		if (!item.Melee.hasBrokenMesh)
			return false;
		var healthy = bladerMeshHealthy.GetValue(item.Melee)
			as Transform;
		var broken = bladerMeshBroken.GetValue(item.Melee)
			as Transform;
		if (!healthy || !broken)
			return false;
		// Mismatch means the healthy mesh's visibility equals depleted, or the broken mesh's does
		// not.
		return healthy.gameObject.activeSelf == depleted ||
			broken.gameObject.activeSelf != depleted;
	}

	private static bool BladerBatteryCheckPrefix(
		ItemMelee __instance)
	{
		var plugin = Current;
		if (!plugin || !plugin.BladerActive ||
		    plugin.bladerPrimary == null ||
		    !plugin.bladerPrimary.Ready ||
		    plugin.bladerPrimary.Melee != __instance)
			return true;
		plugin.SyncBladerDepleted();
		return false;
	}

	private static bool BladerBrokenStatePrefix(
		ItemMelee __instance)
	{
		var plugin = Current;
		if (!plugin || !plugin.BladerActive ||
		    plugin.bladerPrimary == null ||
		    !plugin.bladerPrimary.Ready ||
		    plugin.bladerPrimary.Melee != __instance)
			return true;
		plugin.SyncBladerDepleted();
		return false;
	}

	private void RememberBladerEnergy()
	{
		if (bladerEnergySealed || bladerPrimary == null ||
		    !bladerPrimary.Ready ||
		    !bladerPrimary.Battery)
			return;
		bladerCarry.Remember(bladerSelected,
			bladerPrimary.Battery.batteryLife);
	}

	private void RestoreBladerEnergy(ItemBattery battery)
	{
		if (battery && bladerCarry.TryGet(
			    bladerSelected,
			    out var energy))
			battery.batteryLife = energy;
	}

	private static void BladerStageExitPrefix(
		RunManager __instance)
	{
		var plugin = Current;
		// Stage exits during a restart do not carry energy.
		if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer() ||
		    (bool)AccessTools.Field(typeof(RunManager),
			"restarting").GetValue(__instance))
			return;
		plugin.RememberBladerEnergy();
		// Sealing after saving stops the RememberBladerEnergy call inside CleanupBlader from
		// overwriting the stored value.
		plugin.bladerEnergySealed = true;
		plugin.CaptureBladerTransport();
		plugin.bladerLeavingStage = true;
		plugin.CleanupBlader();
	}

	private static void BladerNewRunPrefix()
	{
		var plugin = Current;
		if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer())
			return;
		plugin.bladerCarry.Clear();
		plugin.ClearBladerTransport();
		// A new run starts with no carried energy and no transport.
		plugin.bladerEnergySealed = true;
	}

	private static void BladerBatteryInitPostfix(
		ItemBattery __instance,
		ref IEnumerator __result)
	{
		// Wraps the battery's init coroutine so the blader steps run after it.
		__result = FinishBladerBatteryInit(__instance,
			__result);
	}

	private void InitializeBladerKnockback()
	{
		bladerPatches.Patch(
			AccessTools.Method(typeof(HurtCollider),
				"PlayerHurt"),
			new HarmonyMethod(typeof(BladerKnockbackHooks),
				"Prefix"),
			null, null,
			new HarmonyMethod(typeof(BladerKnockbackHooks),
				"Finalizer"));
		PatchBlader(typeof(PlayerController),
			"ForceImpulse", "BladerImpulsePrefix");
		PatchBlader(typeof(PlayerTumble), "TumbleForce",
			"BladerTumbleForcePrefix");
		PatchBlader(typeof(PlayerTumble), "TumbleTorque",
			"BladerTumbleForcePrefix");
	}

	private static void BladerImpulsePrefix(
		PlayerController __instance, ref Vector3 __0)
	{
		var plugin = Current;
		// Only impulses on the local player's controller are scaled.
		if (!plugin || !plugin.BladerActive ||
		    __instance != PlayerController.instance)
			return;
		__0 *= plugin.bladerForceScope.Multiplier(
			PlayerAvatar.instance);
	}

	private static void BladerTumbleForcePrefix(
		PlayerTumble __instance, ref Vector3 __0)
	{
		var plugin = Current;
		if (!plugin || !plugin.BladerActive ||
		    !__instance.playerAvatar ||
		    !NativeContext.IsLocal(
			    __instance.playerAvatar))
			return;
		__0 *= plugin.bladerForceScope.Multiplier(
			__instance.playerAvatar);
	}

	private BladeItem BladerItemFor(ItemAttributes attributes)
	{
		if (!attributes)
			return null;
		if (bladerPrimary != null &&
		    bladerPrimary.Object == attributes.gameObject)
			return bladerPrimary;
		if (bladerSecondary != null &&
		    bladerSecondary.Object == attributes.gameObject)
			return bladerSecondary;
		return null;
	}

	private static bool BladerFetchNamePrefix(
		StatsManager __instance,
		string itemName,
		ItemAttributes itemAttributes,
		int photonViewID)
	{
		var plugin = Current;
		if (!plugin || !SemiFunc.IsMasterClientOrSingleplayer())
			return true;
		var item = plugin.BladerItemFor(itemAttributes);
		if (item == null)
			return true;
		// The first time, the item is registered normally and its instance name is cached. Later
		// calls reuse that name, so the saved entry stays the same. The original method is always
		// skipped for blader items.
		if (string.IsNullOrEmpty(item.SavedName))
		{
			__instance.ItemAdd(itemName,
				itemAttributes,
				photonViewID);
			item.SavedName = trapperInstanceName
				.GetValue(itemAttributes) as string;
		}
		else
			PunManager.instance.SetItemName(
				item.SavedName,
				itemAttributes,
				photonViewID);
		return false;
	}
}
