// Stand-in for the game's physics objects and hazards: grab objects, grabbers, impact detection, hurt colliders, carts, room volumes, explosions, traps and valuables.
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public partial class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public List<PhysGrabber> playerGrabbing = new();
    public bool grabbed, isMelee, isEnemy, isPlayer;
    public Vector3 centerPoint, midPoint, midPointOffset;
    public Transform forceGrabPoint;
    internal bool spawned = true, dead, frozen, ridingDisabled;
    internal float frozenTimer, grabbedTimer;
    internal PlayerAvatar lastPlayerGrabbing;
    float deactivateTimer, kinematicTimer, indestructibleTimer, zeroGravityTimer, grabDisableTimer, dragTimer, angularDragTimer, trackerTimer, verticalTimer;
    float drag, angularDrag, grabVerticalPosition;
    void Awake() { rb = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>(); }
    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        midPoint = transform.TransformPoint(midPointOffset); centerPoint = rb ? rb.worldCenterOfMass : transform.position;
        if (kinematicTimer > 0f && (kinematicTimer -= dt) <= 0f) rb.isKinematic = false;
        if (zeroGravityTimer > 0f && (zeroGravityTimer -= dt) <= 0f) rb.useGravity = true;
        if (dragTimer > 0f) { rb.drag = drag; dragTimer -= dt; }
        if (angularDragTimer > 0f) { rb.angularDrag = angularDrag; angularDragTimer -= dt; }
        if (deactivateTimer > 0f && (deactivateTimer -= dt) <= 0f) OverrideDeactivateReset();
        indestructibleTimer -= dt; grabDisableTimer -= dt; trackerTimer -= dt; verticalTimer -= dt; frozenTimer -= dt;
        playerGrabbing.RemoveAll(g => !g);
        grabbed = playerGrabbing.Count > 0;
        if (grabbed) { grabbedTimer = 0.5f; PhysicsGrabbingManipulation(); } else grabbedTimer -= dt;
    }
    public void OverrideKinematic(float time = 0.1f) { kinematicTimer = time; rb.isKinematic = true; }
    public void OverrideIndestructible(float time = 0.1f) { indestructibleTimer = time; }
    public void ResetIndestructible() { indestructibleTimer = 0f; }
    internal bool Indestructible => indestructibleTimer > 0f;
    public void OverrideZeroGravity(float time = 0.1f) { zeroGravityTimer = time; rb.useGravity = false; }
    public void OverrideGrabDisable(float time = 0.1f) { grabDisableTimer = time; foreach (var g in playerGrabbing.ToArray()) if (g) g.ReleaseObject(-1, time); }
    public void OverrideDrag(float value, float time = 0.1f) { drag = value; dragTimer = time; }
    public void OverrideAngularDrag(float value, float time = 0.1f) { angularDrag = value; angularDragTimer = time; }
    public void OverrideGrabVerticalPosition(float position) { grabVerticalPosition = position; verticalTimer = 0.1f; }
    public void NetworkTrackerOverride(float time) { trackerTimer = time; }
    public void PhysRidingDisabledSet(bool disabled) { ridingDisabled = disabled; }
    // Deactivated objects are parked out of play (hidden, kinematic) until the timer runs out.
    public void OverrideDeactivate(float time = 0.1f) { deactivateTimer = time; rb.isKinematic = true; foreach (var r in GetComponentsInChildren<Collider>(true)) r.enabled = false; }
    public void OverrideDeactivateReset() { deactivateTimer = 0f; rb.isKinematic = kinematicTimer > 0f; foreach (var r in GetComponentsInChildren<Collider>(true)) r.enabled = true; }
    public void Teleport(Vector3 position, Quaternion rotation) { transform.SetPositionAndRotation(position, rotation); rb.linearVelocity = rb.angularVelocity = Vector3.zero; }
    [PunRPC] public void SetPositionRPC(Vector3 position, Quaternion rotation) => Teleport(position, rotation);
    public void DestroyPhysGrabObject() { foreach (var g in playerGrabbing.ToArray()) if (g) g.ReleaseObject(-1, 0f); dead = true; Destroy(gameObject); }
    public float GrabForceScaleGet() => 1f / Mathf.Max(rb.mass, 0.1f) * (playerGrabbing.Count > 0 ? 1f : 0f) * 10f;
    public Vector3 GrabTorqueGet(PhysGrabber grabber, Quaternion current)
    {
        Quaternion target = grabber.physGrabPoint ? grabber.physGrabPoint.rotation : current;
        Quaternion error = target * Quaternion.Inverse(current);
        if (error.w < 0f) error = new Quaternion(-error.x, -error.y, -error.z, -error.w);
        return new Vector3(error.x, error.y, error.z) * 2f * GrabForceScaleGet();
    }
    public void PhysicsGrabbingManipulation()
    {
        foreach (PhysGrabber grabber in playerGrabbing)
        {
            if (!grabber || !grabber.physGrabPoint) continue;
            Vector3 pull = grabber.physGrabPointPullerPosition - grabber.physGrabPoint.position;
            if (verticalTimer > 0f) pull.y += grabVerticalPosition;
            Vector3 force = pull * GrabForceScaleGet();
            force = Vector3.Lerp(grabber.currentGrabForce, force, 0.5f);
            grabber.currentGrabForce = force;
            rb.AddForce(Vector3.ClampMagnitude(force, grabber.forceMax), ForceMode.Acceleration);
            rb.AddTorque(GrabTorqueGet(grabber, rb.rotation), ForceMode.Acceleration);
        }
    }
    public void GrabStarted(PhysGrabber player)
    {
        // An item stored in an inventory slot is out of the world: nobody can take hold of it.
        if (!player || grabDisableTimer > 0f || dead || GetComponent<ItemEquippable>() is { } stored && stored && stored.IsEquipped()) return;
        if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player);
        grabbed = true; lastPlayerGrabbing = player.playerAvatar;
        player.grabbed = true; player.grabbedPhysGrabObject = this; player.grabbedObjectTransform = transform;
    }
    public void GrabEnded(PhysGrabber player)
    {
        if (!player) return;
        playerGrabbing.Remove(player); grabbed = playerGrabbing.Count > 0;
        if (player.grabbedPhysGrabObject == this) { player.grabbed = false; player.grabbedPhysGrabObject = null; player.grabbedObjectTransform = null; }
    }
    public void Throw(PhysGrabber player) { if (player && rb) rb.AddForce(player.transform.forward * 5f, ForceMode.Impulse); GrabEnded(player); }
    static PhysGrabber Grabber(int photonViewID) { var view = PhotonView.Find(photonViewID); return view ? view.GetComponent<PhysGrabber>() : null; }
    [PunRPC] public void GrabStartedRPC(int playerPhotonID, PhotonMessageInfo _info = default) => GrabStarted(Grabber(playerPhotonID));
    [PunRPC] public void GrabEndedRPC(int playerPhotonID, PhotonMessageInfo _info = default) => GrabEnded(Grabber(playerPhotonID));
    [PunRPC] public void GrabLinkRPC(int playerPhotonID, int colliderID, Vector3 point, Vector3 cameraRelativePosition, Quaternion rotation, int grabRevision, PhotonMessageInfo _info = default)
    {
        var grabber = Grabber(playerPhotonID); if (!grabber) return;
        grabber.grabRevision = grabRevision; grabber.localGrabPosition = transform.InverseTransformPoint(point);
        GrabStarted(grabber);
    }
    [PunRPC] public void GrabPlayerAddRPC(int photonViewID, PhotonMessageInfo _info = default) { var g = Grabber(photonViewID); if (g) playerGrabbing.Add(g); }
    [PunRPC] public void GrabPlayerRemoveRPC(int photonViewID, PhotonMessageInfo _info = default) { var g = Grabber(photonViewID); if (g) playerGrabbing.Remove(g); }
}

public partial class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public bool grabbed, isRotating;
    public Transform grabbedObjectTransform, physGrabPoint;
    public PhysGrabObject grabbedPhysGrabObject;
    public Vector3 physGrabPointPullerPosition;
    internal Vector3 currentGrabForce, localGrabPosition, mouseTurningVelocity;
    internal float forceMax = 4f;
    internal int grabRevision;
    internal bool isPushing, isPulling;
    internal Transform overrideGrabPointTransform;
    float releaseTimer;
    void Awake() { if (!instance) instance = this; photonView = GetComponent<PhotonView>(); playerAvatar = GetComponentInParent<PlayerAvatar>(); }
    void Update() { releaseTimer -= Time.deltaTime; PushingPullingChecker(); if (grabbedPhysGrabObject) physGrabPointPullerPosition += transform.forward * ((isPushing ? 1f : 0f) - (isPulling ? 1f : 0f)) * Time.deltaTime; }
    void FixedUpdate() { if (grabbed && isRotating) ObjectTurning(); }
    void PushingPullingChecker() { float scroll = Input.mouseScrollDelta.y; isPushing = scroll > 0f; isPulling = scroll < 0f; }
    public void ObjectTurning()
    {
        if (!grabbedPhysGrabObject) return;
        Transform view = transform;
        Quaternion turn = Quaternion.AngleAxis(-mouseTurningVelocity.x, view.up) * Quaternion.AngleAxis(mouseTurningVelocity.y, view.right);
        float strength = Mathf.Clamp01(mouseTurningVelocity.magnitude);
        if (strength <= 0f) return;
        Quaternion step = Quaternion.SlerpUnclamped(Quaternion.identity, turn, Time.fixedDeltaTime * 50f * strength);
        grabbedPhysGrabObject.rb.MoveRotation(step * grabbedPhysGrabObject.rb.rotation);
    }
    public void ReleaseObject(int photonViewID, float disableTimer = 0.1f)
    {
        releaseTimer = disableTimer;
        var view = grabbedPhysGrabObject ? grabbedPhysGrabObject.GetComponent<PhotonView>() : null;
        if (view && photonView && SemiFunc.IsMultiplayer()) view.RPC("GrabEndedRPC", RpcTarget.MasterClient, photonView.ViewID);
        else if (grabbedPhysGrabObject) grabbedPhysGrabObject.GrabEnded(this);
        grabbed = false; grabbedPhysGrabObject = null; grabbedObjectTransform = null;
    }
    public void OverrideGrabRelease(int photonViewID, float disableTimer = 0.1f)
    {
        var view = grabbedPhysGrabObject ? grabbedPhysGrabObject.GetComponent<PhotonView>() : null;
        if (photonViewID == -1 || view && view.ViewID == photonViewID) ReleaseObject(photonViewID, disableTimer);
    }
    // An overcharged grab throws the holder off: the object is let go and the player tumbles.
    [PunRPC] public void PhysGrabOverChargeImpactRPC(PhotonMessageInfo _info = default) { ReleaseObject(-1, 0.5f); if (playerAvatar && playerAvatar.tumble) playerAvatar.tumble.TumbleRequest(true, false); }
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting) { stream.SendNext(isPushing); stream.SendNext(isPulling); }
        else { isPushing = (bool)stream.ReceiveNext(); isPulling = (bool)stream.ReceiveNext(); }
    }
}

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool canHurtLogic = true;
    internal float breakForce = 10f, enemyInteractionTimer;
    internal bool isIndestructible, inCart;
    internal Vector3 previousPreviousVelocityRaw;
    internal PhotonView photonView;
    internal ValuableObject valuableObject;
    PhysGrabObject physGrabObject;
    float impactDisabledTimer;
    void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); photonView = GetComponent<PhotonView>(); valuableObject = GetComponent<ValuableObject>(); }
    void FixedUpdate() { enemyInteractionTimer -= Time.fixedDeltaTime; impactDisabledTimer -= Time.fixedDeltaTime; if (physGrabObject && physGrabObject.rb) previousPreviousVelocityRaw = physGrabObject.rb.linearVelocity; }
    public void ImpactDisable(float time) { impactDisabledTimer = time; }
    public void OnCollisionStay(Collision collision)
    {
        if (collision == null || !collision.collider || impactDisabledTimer > 0f || !canHurtLogic) return;
        float force = collision.relativeVelocity.magnitude;
        EnemyHealth enemy = collision.collider.GetComponentInParent<EnemyHealth>();
        if (enemy && enemyInteractionTimer <= 0f && !isIndestructible)
        {
            int damage = Mathf.RoundToInt(force * 2f);
            Vector3 direction = -collision.relativeVelocity.normalized;
            if (damage > 0) enemy.Hurt(damage, direction);
            enemyInteractionTimer = 0.5f;
        }
        // breakForce scales how hard an impact strikes the object (10 is normal); impacts above 10 take value.
        float impact = force * breakForce / 10f;
        if (impact > 10f && !isIndestructible && !(physGrabObject && physGrabObject.Indestructible)) Break(impact - 10f, collision.collider.transform.position);
    }
    public void Break(float valueLost, Vector3 contactPoint)
    {
        if (!valuableObject) return;
        valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
        if (valuableObject.dollarValueCurrent <= 0f) DestroyObject(true, true);
    }
    public void DestroyObject(bool effects = true, bool unclaimed = true)
    {
        // An enemy orb that has an explosion sets it off where it breaks; the blast outlasts the orb for a moment.
        var orb = GetComponentInChildren<EnemyValuable>(true);
        if (orb && orb.hasExplosion && orb.enemyValuableExplosion) { var blast = orb.enemyValuableExplosion; blast.transform.SetParent(null, true); blast.SetActive(true); Destroy(blast, 0.2f); }
        if (physGrabObject) physGrabObject.DestroyPhysGrabObject(); else Destroy(gameObject);
    }
    void HealLogic(float healAmount, Vector3 healingPoint)
    {
        if (!valuableObject) return;
        valuableObject.dollarValueCurrent = Mathf.Min(valuableObject.dollarValueOriginal, valuableObject.dollarValueCurrent + healAmount);
    }
    [PunRPC] public void HealRPC(float healAmount, Vector3 healingPoint) => HealLogic(healAmount, healingPoint);
    [PunRPC] public void InCartRPC(bool _inCart) { inCart = _inCart; }
}

public partial class HurtCollider : MonoBehaviour
{
    public enum HitType { Player, Enemy, PhysObject }
    public bool playerLogic = true, playerKill, enemyLogic = true, enemyKill, enemyStun, physLogic = true, physDestroy, deathPit;
    public int playerDamage = 10, enemyDamage = 10;
    public float enemyStunTime, enemyFreezeTime, enemyHitForce, enemyHitTorque;
    public bool enemyImpact;
    public EnemyType enemyStunType;
    public Enemy enemyHost;
    public List<PlayerAvatar> ignorePlayers = new();
    public List<PhysGrabObject> ignoreObjects = new();
    internal PlayerAvatar playerCausingHurt, playerCausingHurtOverride;
    internal bool detectionOnly, ignoreLocalPlayer, playerRayCast;
    internal Vector3 applyForce, applyTorque;
    internal Collider Collider;
    internal float playerDamageCooldown = 0.25f, hitSpread = 45f, playerTumbleTime, playerStunTime, playerTumbleForce, playerHitForce;
    readonly Dictionary<GameObject, float> hitTimes = new();
    void OnEnable() { Collider = GetComponent<Collider>(); hitTimes.Clear(); }
    void Update()
    {
        if (!Collider && !(Collider = GetComponent<Collider>())) return;
        var bounds = Collider.bounds;
        foreach (var other in Physics.OverlapBox(bounds.center, bounds.extents, transform.rotation))
        {
            if (!other || other.transform.IsChildOf(transform)) continue;
            var player = other.GetComponentInParent<PlayerAvatar>();
            if (player && playerLogic) { if (CanHit(player.gameObject, playerDamageCooldown, playerRayCast, player.transform.position, HitType.Player)) PlayerHurt(player); continue; }
            var enemy = other.GetComponentInParent<Enemy>();
            if (!enemy && other.GetComponentInParent<EnemyRigidbody>() is { } body) enemy = body.enemy;
            if (enemy && enemyLogic) { if (CanHit(enemy.gameObject, 0.5f, false, enemy.transform.position, HitType.Enemy)) EnemyHurt(enemy); continue; }
            var phys = other.GetComponentInParent<PhysGrabObject>();
            if (phys && physLogic && CanHit(phys.gameObject, 0.5f, false, phys.transform.position, HitType.PhysObject)) PhysObjectHurt(phys);
        }
    }
    public bool CanHit(GameObject hitObject, float cooldown, bool raycast, Vector3 hitPosition, HitType hitType)
    {
        if (!hitObject || hitTimes.TryGetValue(hitObject, out float until) && Time.time < until) return false;
        hitTimes[hitObject] = Time.time + cooldown;
        return true;
    }
    public Vector3 HitForceGet(Vector3 direction, float speed) => direction.normalized * speed;
    public void PlayerHurt(PlayerAvatar player)
    {
        if (!player || detectionOnly || ignorePlayers.Contains(player) || !player.playerHealth) return;
        playerCausingHurt = playerCausingHurtOverride;
        int enemyIndex = enemyHost && EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemyHost.EnemyParent) : -1;
        if (playerKill || playerDamage > 0) player.playerHealth.Hurt(playerKill ? 999 : playerDamage, false, enemyIndex);
    }
    public bool EnemyHurt(Enemy enemy)
    {
        if (!enemy || enemy == enemyHost || detectionOnly) return false;
        var health = enemy.GetComponent<EnemyHealth>();
        if (health && (enemyDamage > 0 || enemyKill)) health.Hurt(enemyKill ? 9999 : enemyDamage, applyForce.normalized);
        if (enemyStun && enemy.Type <= enemyStunType && enemy.StateStunned) enemy.StateStunned.Set(enemyStunTime);
        var body = enemy.GetComponentInChildren<Rigidbody>();
        if (body) { body.AddForce(applyForce + transform.forward * enemyHitForce, ForceMode.Impulse); body.AddTorque(applyTorque + Vector3.up * enemyHitTorque, ForceMode.Impulse); }
        return true;
    }
    public bool PhysObjectHurt(PhysGrabObject physGrabObject)
    {
        if (!physGrabObject || ignoreObjects.Contains(physGrabObject) || detectionOnly) return false;
        if (physDestroy || deathPit) { physGrabObject.DestroyPhysGrabObject(); return true; }
        var detector = physGrabObject.GetComponent<PhysGrabObjectImpactDetector>();
        if (detector) detector.Break(playerDamage, physGrabObject.transform.position);
        return true;
    }
}

public partial class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
}

public partial class PhysGrabCart : MonoBehaviour
{
    internal Transform inCart;
    PhysGrabObject physGrabObject;
    void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); }
    void FixedUpdate() { if (physGrabObject && physGrabObject.grabbed && physGrabObject.rb) physGrabObject.rb.angularVelocity = Vector3.zero; }
}

public partial class RoomVolume : MonoBehaviour
{
    public bool Truck, Extraction;
}

public partial class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new();
    internal bool inTruck;
    internal LayerMask Mask = ~0;
    internal Vector3 currentSize, CheckPosition;
    void Start() { CheckSet(); }
    public void CheckSet()
    {
        Vector3 size = currentSize == Vector3.zero ? transform.localScale : currentSize;
        CurrentRooms = Physics.OverlapBox(transform.position + transform.rotation * CheckPosition, size / 2f, transform.rotation, Mask, QueryTriggerInteraction.Collide)
            .Select(c => c ? c.GetComponentInParent<RoomVolume>() : null).Where(r => r).Distinct().ToList();
        inTruck = CurrentRooms.Any(r => r.Truck);
    }
    bool TryGetPlayerCapsule(out Vector3 point0, out Vector3 point1, out float radius)
    {
        point0 = point1 = Vector3.zero; radius = 0f;
        var capsule = GetComponentInParent<CapsuleCollider>();
        if (!capsule) return false;
        radius = capsule.radius; Vector3 half = Vector3.up * Mathf.Max(0f, capsule.height / 2f - radius);
        point0 = capsule.transform.position + half; point1 = capsule.transform.position - half;
        return true;
    }
}

public partial class ParticlePrefabExplosion : MonoBehaviour
{
    public HurtCollider HurtCollider;
    internal PlayerAvatar playerCausingHurt;
    // The blast lasts a moment, shorter than a hurt collider's cooldown (it hits each one once), then the effect is gone.
    void Start() => Destroy(gameObject, 0.2f);
}

public partial class ExplosionPreset
{
}

public partial class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPreset explosionPreset;
    internal GameObject explosionPrefab;
    internal PlayerAvatar playerCausingHurtOverride;
    internal bool playerHitFullRuckusOverride;
    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f, bool onlyParticleEffect = false, bool disableSound = false, float shakeMultiplier = 1f, float hurtColliderSizeMultiplier = 0f)
    {
        GameObject obj = explosionPrefab ? Instantiate(explosionPrefab, position, Quaternion.identity) : new GameObject("Explosion");
        obj.transform.position = position;
        var explosion = obj.GetComponent<ParticlePrefabExplosion>() ?? obj.AddComponent<ParticlePrefabExplosion>();
        explosion.playerCausingHurt = playerCausingHurtOverride;
        if (!explosion.HurtCollider) explosion.HurtCollider = obj.GetComponentInChildren<HurtCollider>() ?? obj.AddComponent<HurtCollider>();
        var hurt = explosion.HurtCollider;
        hurt.playerDamage = damage; hurt.enemyDamage = enemyDamage; hurt.playerCausingHurtOverride = playerCausingHurtOverride;
        if (onlyParticleEffect) hurt.enabled = false;
        if (!hurt.GetComponent<Collider>()) hurt.gameObject.AddComponent<SphereCollider>().radius = size;
        return explosion;
    }
}

public partial class SemiAffectZeroGravity : MonoBehaviour
{
    internal float driftForce = 1f, driftDrag = 1f, driftAngularDrag = 1f;
}

public partial class SemiAreaOfEffect : MonoBehaviour
{
    public PrefabRef semiAffectPrefab;
    public float affectTimeMin, affectTimeMax, enemyHighestDifficultyTimeMin, enemyHighestDifficultyTimeMax, enemyLowestDifficultyTimeMin, enemyLowestDifficultyTimeMax;
}

public partial class SemiLaser : MonoBehaviour
{
}

public partial class GrabForce : UnityEngine.Object
{
    public float amount;
}

public partial class PhysGrabObjectCollider : MonoBehaviour
{
}

public partial class PhysGrabObjectBoxCollider : MonoBehaviour
{
    public bool unEquipCollider;
}

public partial class PhysGrabObjectComponentInsideBoxChecker : MonoBehaviour
{
}

public partial class SyncedEventTimer : MonoBehaviour
{
    public UnityEvent onTimerEnd = new();
    [PunRPC]
    void EndTimerRPC() => onTimerEnd.Invoke();
}

public partial class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}

public partial class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public float dollarValueCurrent;
    internal float dollarValueOriginal;
    internal bool dollarValueSet, discovered, halloweenTowerRewarded;
    internal PhotonView photonView;
    internal RoomVolumeCheck roomVolumeCheck;
    void Awake() { photonView = GetComponent<PhotonView>(); roomVolumeCheck = GetComponent<RoomVolumeCheck>() ?? gameObject.AddComponent<RoomVolumeCheck>(); }
    [PunRPC] public void DollarValueSetRPC(float value) { dollarValueOriginal = dollarValueCurrent = value; dollarValueSet = true; }
    [PunRPC] public void DiscoverRPC() { discovered = true; }
}

public partial class Trap : MonoBehaviour
{
    public bool trapStart, trapActive, trapTriggered, enemyInvestigate;
    public void TrapStart() { trapStart = true; }
    public void TrapActivateSync() { if (!trapTriggered) { trapTriggered = true; TrapActivate(); } }
    public void TrapStop() { trapActive = false; }
    protected virtual void TrapActivate() { trapActive = true; enemyInvestigate = true; }
}

public partial class PropaneTankTrap : Trap
{
    internal ParticleSystem fireParticleSystem;
    internal HurtCollider hurtCollider;
    void FixedUpdate() { if (trapActive && hurtCollider) hurtCollider.enabled = true; }
    void Explode() { trapActive = false; if (fireParticleSystem) fireParticleSystem.Stop(); var phys = GetComponent<PhysGrabObject>(); if (phys) phys.DestroyPhysGrabObject(); }
    protected override void TrapActivate() { base.TrapActivate(); if (fireParticleSystem) fireParticleSystem.Play(); }
}

public partial class ClownTrap : Trap
{
    public Transform Center;
    void Update() { }
    void TouchNose() => TrapActivateSync();
}

public partial class ChompBookTrap : Trap
{
    internal Transform targetTransform;
    void FixedUpdate() { if (trapActive && targetTransform) Attack(); }
    void Attack() { var player = targetTransform.GetComponentInParent<PlayerAvatar>(); targetTransform = null; if (player) GetComponentInChildren<HurtCollider>()?.PlayerHurt(player); }
}

public partial class TrapColliderScript : MonoBehaviour
{
    void OnTriggerEnter(Collider other) { var trap = GetComponentInParent<Trap>(); if (trap && other && other.GetComponentInParent<PlayerAvatar>()) trap.TrapActivateSync(); }
}

public partial class ValuableStarWand : MonoBehaviour
{
    public PrefabRef bulletPrefab;
    void Update() { }
    void CastSpell() { }
}

public partial class ValuableDesertEnergyCrystalChunk : MonoBehaviour
{
    internal bool chargeCloud;
    [PunRPC] public void ChargeCloudStartRPC() { chargeCloud = true; }
}

public partial class ValuableBoombox : MonoBehaviour
{
}

public partial class ValuableDesertBirdCage : MonoBehaviour
{
    internal int state;
    void StateSet(int _state) { state = _state; }
}

// Valuables and hazards that the plugin finds only by name: frame methods and activations.
public partial class CrystalBallValuable : MonoBehaviour { void Update() { } }
public partial class FireExtinguisherValuable : MonoBehaviour { void Update() { } void GrabTrigger() { } }
public partial class FlamethrowerValuable : MonoBehaviour { void Update() { } void GrabTrigger() { } }
public partial class JackhammerValuable : MonoBehaviour { void Update() { } }
public partial class MapValuable : MonoBehaviour { void Update() { } }
public partial class MusicalValuableLogic : MonoBehaviour { void Update() { } void MusicKeyPressed() { } }
public partial class PhoneValuable : MonoBehaviour { void Update() { } void PickUp() { } }
public partial class PowerCrystalValuable : MonoBehaviour { void Update() { } void Explode() { } }
public partial class ScreamDollValuable : MonoBehaviour { void Update() { } }
public partial class UraniumScript : MonoBehaviour { void Update() { } }
public partial class ValuableCauldronBox : MonoBehaviour { void Update() { } void TrapActivate() { } }
public partial class ValuableEyeOfOrpigox : MonoBehaviour { void Update() { } }
public partial class ValuableLevitationPotion : MonoBehaviour { void Update() { } void ActivateSphere() { } }
public partial class ValuableLovePotion : MonoBehaviour { void Update() { } }
public partial class ValuablePills : MonoBehaviour { void Update() { } }
public partial class ValuableSawBlade : MonoBehaviour { void Update() { } }
public partial class ValuableScale : MonoBehaviour { void Update() { } }
public partial class ValuableSpiderPotion : MonoBehaviour { void Update() { } }
public partial class ValuableTeethBot : MonoBehaviour { void Update() { } }
public partial class ValuableWizardTimeGlass : MonoBehaviour { void Update() { } }
public partial class ValuableDesertExplosiveTower : MonoBehaviour { void Update() { } void StateExplode() { } }
public partial class ValuableDesertExplosiveTowerDynamite : MonoBehaviour { void Explode() { } }
public partial class ValuableHorseOnWheels : MonoBehaviour { void Update() { } void TurnHorse() { } }
public partial class ValuableMusicInstrument : MonoBehaviour { void Update() { } void EnemySetInvestigate() { } void MouthHarpPluck() { } }
public partial class IceSawValuable : MonoBehaviour { void Update() { } }
public partial class BlenderValuable : MonoBehaviour { void Update() { } }
public partial class ValuableCar : MonoBehaviour { void Update() { } }
public partial class ValuablePlane : MonoBehaviour { void Update() { } }
public partial class TrafficLightValuable : MonoBehaviour { void Update() { } }
public partial class ValuableCamera : MonoBehaviour { void Explosion() { } }
public partial class ValuableShootingCowboy : MonoBehaviour { void Shoot() { } void FireBullet() { } void LoseValue() { } }
public partial class SnakeInACanValuable : MonoBehaviour { void SnakeOut() { } }
public partial class ValuableDesertPopcornStand : MonoBehaviour { void InvestigateLogic() { } }
public partial class ValuableDesertZeroGravCrystal : MonoBehaviour { void AffectSpawnLogic() { } void AffectRenewLogic() { } }
