// Stand-in for the game's enemies: director, enemy, health, rigidbody, stun, vision, navigation, investigation and the kinds the plugin names.
// Members the plugin reaches only by reflection are non-public; an enemy is an EnemyParent with a child holding Enemy and its parts, and an EnemyRigidbody object.
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public enum EnemyState { Spawn, Roaming, Investigate, ChaseBegin, Chase, ChaseSlow, Stunned, Despawn }
public enum EnemyType { Tick, VeryLight, Light, Medium, Heavy, VeryHeavy, Hidden, Custom }

public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();
    void Awake() => instance = this;
}

public partial class LocalizedAsset : UnityEngine.Object
{
    public Dictionary<string, string> texts = new();
    public bool IsValid() => texts.Count > 0;
    public bool ExistsForLocale(Locale locale) => texts.ContainsKey(Code(locale));
    public string GetLocalizedString(Locale locale) => texts.TryGetValue(Code(locale), out var text) ? text : null;
    static string Code(Locale locale) => (locale ?? LocalizationSettings.SelectedLocale).Identifier.Code;
}

public partial class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public LocalizedAsset enemyNameLocalized;
    internal Difficulty difficulty;
    internal Enemy Enemy;
    internal bool Spawned;
    void Start()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        if (EnemyDirector.instance && !EnemyDirector.instance.enemiesSpawned.Contains(this)) EnemyDirector.instance.enemiesSpawned.Add(this);
        Spawned = true;
        if (Enemy) { Enemy.CurrentState = EnemyState.Roaming; Enemy.gameObject.SendMessage("OnSpawn", null, SendMessageOptions.DontRequireReceiver); }
    }
    internal void Despawn()
    {
        Spawned = false;
        if (Enemy) Enemy.CurrentState = EnemyState.Despawn;
    }
}

public partial class Enemy : MonoBehaviour
{
    public EnemyType Type = EnemyType.Medium;
    public EnemyState CurrentState = EnemyState.Spawn;
    public Transform CenterTransform;
    internal EnemyParent EnemyParent;
    internal EnemyHealth Health;
    internal bool HasHealth;
    internal EnemyRigidbody Rigidbody;
    internal EnemyStateStunned StateStunned;
    internal EnemyStateInvestigate StateInvestigate;
    internal bool HasStateInvestigate;
    internal EnemyVision Vision;
    internal EnemyNavMeshAgent NavMeshAgent;
    internal PlayerAvatar TargetPlayerAvatar;
    internal int TargetPlayerViewID;
    internal float TeleportedTimer, FreezeTimer;
    void Start()
    {
        EnemyParent = GetComponentInParent<EnemyParent>();
        if (EnemyParent) EnemyParent.Enemy = this;
        Health = GetComponent<EnemyHealth>(); HasHealth = Health;
        StateStunned = GetComponent<EnemyStateStunned>();
        StateInvestigate = GetComponent<EnemyStateInvestigate>(); HasStateInvestigate = StateInvestigate;
        Vision = GetComponent<EnemyVision>();
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        Rigidbody = (EnemyParent ? EnemyParent.transform : transform).GetComponentInChildren<EnemyRigidbody>(true);
        if (Health) Health.enemy = this;
        if (StateStunned) StateStunned.enemy = this;
        if (StateInvestigate) StateInvestigate.enemy = this;
        if (Rigidbody) Rigidbody.enemy = this;
        if (Vision) { Vision.Enemy = this; if (!Vision.VisionTransform) Vision.VisionTransform = transform; Vision.onVisionTriggered.AddListener(OnVision); }
    }
    void Update()
    {
        if (TeleportedTimer > 0f) TeleportedTimer -= Time.deltaTime;
        if (FreezeTimer > 0f) FreezeTimer -= Time.deltaTime;
    }
    void OnVision() => SetChaseTarget(Vision.onVisionTriggeredPlayer);
    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        TargetPlayerAvatar = playerAvatar;
        TargetPlayerViewID = playerAvatar && playerAvatar.photonView ? playerAvatar.photonView.ViewID : 0;
        if (CurrentState is EnemyState.Roaming or EnemyState.Investigate) CurrentState = EnemyState.ChaseBegin;
    }
    public bool IsStunned() => CurrentState == EnemyState.Stunned;
    public bool CheckChase() => CurrentState is EnemyState.Chase or EnemyState.ChaseSlow;
    public void Freeze(float time) => FreezeTimer = time;
}

public partial class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    internal int healthCurrent;
    internal bool dead, deadImpulse;
    internal Enemy enemy;
    void Start() => healthCurrent = health;
    void Update()
    {
        if (!deadImpulse) return;
        deadImpulse = false; dead = true;
        if (enemy && enemy.EnemyParent) enemy.EnemyParent.Despawn();
    }
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || deadImpulse || _damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        if (healthCurrent <= 0) Death(_hurtDirection);
    }
    void Death(Vector3 _deathDirection)
    {
        healthCurrent = 0;
        deadImpulse = true;
    }
}

public partial class EnemyRigidbody : MonoBehaviour
{
    internal Enemy enemy;
    internal PhysGrabObject physGrabObject;
    internal GrabForce grabForceNeeded;
    internal float grabTimeNeeded = 0.5f, grabReleaseRequestTimer = -1f;
    internal bool hasShakeRelease;
    Rigidbody rb;
    float grabbedTimer, followPositionTimer, followRotationTimer;
    void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); rb = GetComponent<Rigidbody>(); }
    void FixedUpdate()
    {
        bool held = physGrabObject && physGrabObject.grabbed;
        grabbedTimer = held ? grabbedTimer + Time.fixedDeltaTime : 0f;
        // Held by enough players, the enemy overcharges their grabs: each holder's own client throws him off.
        if (held && SemiFunc.EnemyOvercharge(physGrabObject)) foreach (var g in physGrabObject.playerGrabbing.ToArray()) if (g && g.photonView) PhotonNetwork.As(g.photonView.Owner, () => g.photonView.RPC("PhysGrabOverChargeImpactRPC", RpcTarget.All));
        if (held && grabbedTimer >= grabTimeNeeded)
        {
            if (hasShakeRelease) GrabReleaseShake();
            else { if (grabReleaseRequestTimer < 0f) grabReleaseRequestTimer = 2f; GrabReleaseRequestTick(); }
        }
        else grabReleaseRequestTimer = -1f;
        if (followPositionTimer > 0f) followPositionTimer -= Time.fixedDeltaTime;
        if (followRotationTimer > 0f) followRotationTimer -= Time.fixedDeltaTime;
        if (rb && enemy && enemy.FreezeTimer > 0f) rb.linearVelocity = Vector3.zero;
    }
    void OnCollisionStay(Collision other) { }
    void GrabReleaseShake() => GrabRelease(SemiFunc.IsMultiplayer(), 0.5f);
    void GrabReleaseRequestTick()
    {
        grabReleaseRequestTimer -= Time.fixedDeltaTime;
        if (grabReleaseRequestTimer < 0f) GrabRelease(SemiFunc.IsMultiplayer(), 1f);
    }
    void GrabRelease(bool _sendRPC, float _releaseTime)
    {
        var view = GetComponent<PhotonView>();
        int id = view ? view.ViewID : -1;
        foreach (var grabber in physGrabObject.playerGrabbing.ToArray())
            if (_sendRPC) grabber.OverrideGrabRelease(id, _releaseTime); else grabber.ReleaseObject(id, _releaseTime);
        grabbedTimer = 0f; grabReleaseRequestTimer = -1f;
    }
    void Teleport(Vector3 _position)
    {
        transform.position = _position;
        if (rb) rb.linearVelocity = Vector3.zero;
        if (enemy) enemy.TeleportedTimer = 0.5f;
    }
    public void DisableFollowPosition(float _time, float _resetSpeed) => followPositionTimer = Mathf.Max(followPositionTimer, _time);
    public void DisableFollowRotation(float _time, float _resetSpeed) => followRotationTimer = Mathf.Max(followRotationTimer, _time);
    public void FreezeForces(Vector3 _force, Vector3 _torque)
    {
        if (!rb) return;
        rb.AddForce(_force, ForceMode.Impulse);
        rb.AddTorque(_torque, ForceMode.Impulse);
    }
}

public partial class EnemyStateStunned : MonoBehaviour
{
    internal Enemy enemy;
    internal float stunTimer, overrideDisableTimer;
    public void Set(float time)
    {
        if (overrideDisableTimer <= 0f) stunTimer = Mathf.Max(stunTimer, time);
    }
    void Update()
    {
        if (overrideDisableTimer > 0f) { overrideDisableTimer -= Time.deltaTime; stunTimer = 0f; }
        if (!enemy || enemy.CurrentState == EnemyState.Despawn) return;
        if (stunTimer > 0f) { stunTimer -= Time.deltaTime; enemy.CurrentState = EnemyState.Stunned; }
        else if (enemy.CurrentState == EnemyState.Stunned) enemy.CurrentState = EnemyState.Roaming;
    }
}

public partial class EnemyStateInvestigate : MonoBehaviour
{
    internal Enemy enemy;
    internal bool OnlyEvent;
    internal Vector3 investigatePosition;
    public void Set(Vector3 _position, bool _pathfindOnly)
    {
        investigatePosition = _position;
        if (!enemy || enemy.IsStunned()) return;
        enemy.CurrentState = EnemyState.Investigate;
        if (enemy.NavMeshAgent) enemy.NavMeshAgent.SetDestination(_position);
    }
}

public partial class EnemyVision : MonoBehaviour
{
    public int VisionsToTrigger = 4, VisionsToTriggerCrouch = 8, VisionsToTriggerCrawl = 12;
    public Dictionary<int, int> VisionsTriggered = new();
    public Dictionary<int, bool> VisionTriggered = new();
    public UnityEvent onVisionTriggered = new();
    internal Enemy Enemy;
    internal Transform VisionTransform;
    internal PlayerAvatar onVisionTriggeredPlayer;
    internal int onVisionTriggeredID;
    internal float onVisionTriggeredDistance;
    internal bool onVisionTriggeredNear, onVisionTriggeredCulled;
    public void VisionTrigger(int playerID, PlayerAvatar player, bool playerNear)
    {
        VisionsTriggered.TryGetValue(playerID, out int count);
        VisionsTriggered[playerID] = ++count;
        if (!playerNear && count < VisionsToTrigger) return;
        VisionTriggered[playerID] = true;
        onVisionTriggeredPlayer = player;
        onVisionTriggeredID = playerID;
        onVisionTriggeredDistance = Vector3.Distance((VisionTransform ? VisionTransform : transform).position, player.transform.position);
        onVisionTriggeredNear = playerNear;
        onVisionTriggeredCulled = false;
        onVisionTriggered.Invoke();
    }
}

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    internal NavMeshAgent Agent;
    internal float DisableTimer, StopTimer, DefaultSpeed, DefaultAcceleration;
    void Awake()
    {
        Agent = GetComponent<NavMeshAgent>();
        if (Agent) { DefaultSpeed = Agent.speed; DefaultAcceleration = Agent.acceleration; Agent.ResetPath(); }
    }
    void Update()
    {
        if (DisableTimer > 0f) { DisableTimer -= Time.deltaTime; if (Agent) Agent.enabled = DisableTimer <= 0f; }
        if (StopTimer > 0f) { StopTimer -= Time.deltaTime; if (Agent) Agent.isStopped = StopTimer > 0f; }
        // The agent stand-in does not move itself; the enemy walks its path here.
        if (Agent && Agent.enabled && !Agent.isStopped && Agent.hasPath)
            transform.position = Vector3.MoveTowards(transform.position, Agent.destination, Agent.speed * Time.deltaTime);
    }
    public void SetDestination(Vector3 _position)
    {
        if (Agent && Agent.enabled && DisableTimer <= 0f) Agent.SetDestination(_position);
    }
}

public partial class EnemyValuable : MonoBehaviour
{
    internal bool hasExplosion;
    internal GameObject enemyValuableExplosion;
    internal PhysGrabObjectImpactDetector impactDetector;
    void Start() => impactDetector = GetComponentInParent<PhysGrabObjectImpactDetector>();
}

public partial class SlowProjectile : MonoBehaviour
{
    public PrefabRef prefabToInstantiateOnHit;
    public float investigateRadiusOnHit = 10f, speed = 10f, lifetime = 5f;
    public GameObject hurtCollider;
    public HurtCollider areaOfEffectHurtCollider;
    internal SphereCollider hurtColliderSphereCollider;
    internal SemiAreaOfEffect areaOfEffect;
    internal GameObject spawner;
    internal PlayerAvatar playerCausingHurt;
    float flightTimer = -1f;
    public void SetSpawner(GameObject spawnerObject) => spawner = spawnerObject;
    [PunRPC]
    public void SetSpawnerRPC(int _spawnerViewID)
    {
        var view = PhotonView.Find(_spawnerViewID);
        spawner = view ? view.gameObject : null;
    }
    public void Launch(Vector3 direction)
    {
        flightTimer = lifetime;
        if (GetComponent<Rigidbody>() is { } rb && rb) { rb.useGravity = false; rb.linearVelocity = direction.normalized * speed; }
    }
    void FixedUpdate()
    {
        if (flightTimer < 0f) return;
        flightTimer -= Time.fixedDeltaTime;
        float radius = hurtColliderSphereCollider ? hurtColliderSphereCollider.radius : 0.2f;
        bool hit = Physics.OverlapSphere(transform.position, radius).Any(c => !c.isTrigger && !c.transform.IsChildOf(transform) && !(spawner && c.transform.IsChildOf(spawner.transform)));
        if (hit || flightTimer < 0f) { flightTimer = -1f; DestroyLogic(); }
    }
    void DestroyLogic()
    {
        if (SemiFunc.IsMultiplayer() && GetComponent<PhotonView>() is { } view && view) view.RPC(nameof(ExplosionRPC), RpcTarget.All);
        else ExplosionRPC();
    }
    [PunRPC]
    public void ExplosionRPC()
    {
        if (prefabToInstantiateOnHit != null && prefabToInstantiateOnHit.IsValid())
            Instantiate(prefabToInstantiateOnHit.Prefab, transform.position, Quaternion.identity);
        foreach (var enemy in FindObjectsOfType<Enemy>())
            if (enemy.StateInvestigate && Vector3.Distance(enemy.transform.position, transform.position) <= investigateRadiusOnHit)
                enemy.StateInvestigate.Set(transform.position, false);
        Destroy(gameObject);
    }
}

public partial class SlowWalkerAttack : MonoBehaviour
{
    public Enemy enemy;
    public bool autoStart;
    public float range = 4f, implosionTime = 3f;
    internal List<PlayerTumble> playerTumbles = new();
    internal List<Enemy> enemiesInRange = new();
    bool imploding, stateStart, stateFixed;
    float stateTimer;
    void Start()
    {
        if (autoStart) { imploding = true; stateStart = true; }
    }
    void Update() { stateFixed = false; if (imploding) StateImplosion(); }
    void FixedUpdate() { stateFixed = true; if (imploding) StateImplosion(); }
    void StateImplosion()
    {
        if (stateFixed)
        {
            enemiesInRange.Clear();
            foreach (var other in FindObjectsOfType<Enemy>())
                if (other != enemy && Vector3.Distance(other.transform.position, transform.position) <= range) enemiesInRange.Add(other);
            foreach (var tumble in playerTumbles) Pull(tumble);
            foreach (var other in enemiesInRange) Pull(other.Rigidbody);
            return;
        }
        if (stateStart) { stateStart = false; stateTimer = implosionTime; }
        SuckInListPlayerUpdate();
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f) { imploding = false; playerTumbles.Clear(); enemiesInRange.Clear(); Destroy(gameObject); }
    }
    void SuckInListPlayerUpdate()
    {
        playerTumbles.RemoveAll(t => !t);
        foreach (var tumble in FindObjectsOfType<PlayerTumble>())
        {
            bool near = Vector3.Distance(tumble.transform.position, transform.position) <= range;
            if (near && !playerTumbles.Contains(tumble)) { playerTumbles.Add(tumble); tumble.TumbleRequest(true, false); tumble.TumbleOverrideTime(stateTimer); }
            else if (!near && playerTumbles.Remove(tumble)) { tumble.TumbleRequest(false, false); tumble.TumbleOverrideTime(0f); }
        }
        foreach (var tumble in playerTumbles) tumble.OverrideEnemyHurt(0.5f);
    }
    void Pull(Component target)
    {
        if (target && target.GetComponent<Rigidbody>() is { } rb && rb)
            rb.AddForce((transform.position - target.transform.position).normalized * 20f, ForceMode.Acceleration);
    }
}

public partial class MuseumMegaSemiBot : MonoBehaviour
{
    public class PlayerTracker { public PlayerAvatar player; public Vector3 position; }
    public BoxCollider activationBox, botRoom;
    internal PlayerAvatar targetPlayer;
    readonly List<PlayerTracker> trackers = new();
    void Update()
    {
        if (targetPlayer && !TargetValid()) targetPlayer = null;
        trackers.RemoveAll(t => !t.player);
        foreach (var player in FindObjectsOfType<PlayerAvatar>())
            if (!trackers.Exists(t => t.player == player)) trackers.Add(new PlayerTracker { player = player, position = player.transform.position });
        foreach (var tracker in trackers)
            if (TrackerPlayerMoving(tracker) && !targetPlayer && PlayerInActivationBox(tracker.player)) targetPlayer = tracker.player;
    }
    bool PlayerInActivationBox(PlayerAvatar player) => activationBox && activationBox.bounds.Contains(player.transform.position);
    bool PlayerInBotRoom(PlayerAvatar player) => botRoom && botRoom.bounds.Contains(player.transform.position);
    bool TrackerPlayerMoving(PlayerTracker tracker)
    {
        var now = tracker.player.transform.position;
        bool moving = (now - tracker.position).sqrMagnitude > 0.0001f;
        tracker.position = now;
        return moving;
    }
    bool TargetValid() => targetPlayer && PlayerInBotRoom(targetPlayer);
}

// The enemy kinds: each holds the player it targets, set by its target RPC from a player's view ID.
public partial class EnemyDuck : MonoBehaviour
{
    internal PlayerAvatar playerTarget;
    Enemy enemy;
    void Start() => enemy = GetComponent<Enemy>();
    void Update()
    {
        if (enemy && enemy.Rigidbody && enemy.Rigidbody.physGrabObject && enemy.Rigidbody.physGrabObject.grabbed) OnGrabbed();
    }
    void OnGrabbed()
    {
        if (!enemy.IsStunned()) enemy.CurrentState = EnemyState.ChaseBegin;
    }
    [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
}

public partial class EnemyElsa : MonoBehaviour
{
    internal PlayerAvatar playerTarget;
    internal float onGrabbedTimer = 2f, onGrabbedTimerMax = 2f;
    bool big;
    Enemy enemy;
    void Start() => enemy = GetComponent<Enemy>();
    void Update()
    {
        if (enemy && enemy.Rigidbody && enemy.Rigidbody.physGrabObject && enemy.Rigidbody.physGrabObject.grabbed) OnGrabbed();
    }
    // Held too long, it grows big.
    void OnGrabbed()
    {
        onGrabbedTimer -= Time.deltaTime;
        if (onGrabbedTimer <= 0f) { big = true; onGrabbedTimer = onGrabbedTimerMax; }
    }
    bool IsBig() => big;
    [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
}

public partial class EnemyTick : MonoBehaviour
{
    public enum State { Idle, Bite, TumbleEnd, RideVehicle }
    internal State currentState;
    internal PlayerAvatar playerTarget;
    void OnEnable() => currentState = State.Idle;
    void Update()
    {
        if (currentState == State.Bite && !playerTarget) UpdateStateRPC(State.Idle);
    }
    [PunRPC] void UpdateStateRPC(State _state) => currentState = _state;
    [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
}

public partial class EnemySlowMouth : MonoBehaviour
{
    public enum State { Idle, Puke }
    internal PlayerAvatar playerTarget;
    internal State currentState;
    internal float stateTimer = 5f;
    void Update() => StateMachine(false);
    void FixedUpdate() => StateMachine(true);
    void StateMachine(bool _fixed)
    {
        if (_fixed) return;
        stateTimer -= Time.deltaTime;
        if (stateTimer <= 0f) UpdateState(currentState == State.Idle ? State.Puke : State.Idle);
    }
    void UpdateState(State _state)
    {
        currentState = _state;
        stateTimer = _state == State.Puke ? 2f : 5f;
    }
    [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
}

public partial class EnemyGnome : MonoBehaviour
{
    void OnSpawn() { }
}

public partial class EnemyAnimal : MonoBehaviour { internal PlayerAvatar playerTarget; }
public partial class EnemyBowtie : MonoBehaviour { internal PlayerAvatar playerTarget; }
public partial class EnemyTricycle : MonoBehaviour { internal PlayerAvatar playerTarget; }
public partial class EnemyBeamer : MonoBehaviour { internal PlayerAvatar playerTarget; [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyBirthdayBoy : MonoBehaviour { internal PlayerAvatar playerTarget; [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyBombThrower : MonoBehaviour { internal PlayerAvatar playerTarget; [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyHeadGrabber : MonoBehaviour { internal PlayerAvatar playerTarget; [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyHidden : MonoBehaviour { internal PlayerAvatar playerTarget; [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemySpinny : MonoBehaviour { internal PlayerAvatar playerTarget; [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyValuableThrower : MonoBehaviour { internal PlayerAvatar playerTarget; [PunRPC] void UpdatePlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => playerTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
// The runner's own state machine: it idles, roams or investigates, and leaves its investigation when the enemy stops investigating.
public partial class EnemyRunner
{
    public enum State { Idle, Roam, Investigate }
    internal State currentState;
    void Update() { var enemy = GetComponent<Enemy>(); if (currentState == State.Investigate && enemy && enemy.CurrentState != EnemyState.Investigate) UpdateState(State.Idle); }
    void UpdateState(State _state) => currentState = _state;
    [PunRPC] void UpdateStateRPC(State _state, PhotonMessageInfo _info) => UpdateState(_state);
}
public partial class EnemyCeilingEye : MonoBehaviour { internal PlayerAvatar targetPlayer; [PunRPC] void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info) => targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyFloater : MonoBehaviour { internal PlayerAvatar targetPlayer; [PunRPC] void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info) => targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyRobe : MonoBehaviour { internal PlayerAvatar targetPlayer; [PunRPC] void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info) => targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyRunner : MonoBehaviour { internal PlayerAvatar targetPlayer; [PunRPC] void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info) => targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemySlowWalker : MonoBehaviour { internal PlayerAvatar targetPlayer; [PunRPC] void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info) => targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyTumbler : MonoBehaviour { internal PlayerAvatar targetPlayer; [PunRPC] void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info) => targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyUpscream : MonoBehaviour { internal PlayerAvatar targetPlayer; [PunRPC] void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info) => targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyVirus : MonoBehaviour { internal PlayerAvatar targetPlayer; [PunRPC] void TargetPlayerRPC(int _playerID, PhotonMessageInfo _info) => targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyHeartHugger : MonoBehaviour { internal PlayerAvatar currentTarget; [PunRPC] void UpdateCurrentTargetRPC(int _playerID, PhotonMessageInfo _info) => currentTarget = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyOogly : MonoBehaviour { internal PlayerAvatar targetPlayer; [PunRPC] void SetTargetRPC(int _playerID, PhotonMessageInfo _info) => targetPlayer = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyShadow : MonoBehaviour { internal PlayerAvatar playerTarget; [PunRPC] void UpdatePlayerTargetRPC(int _playerID, bool _lost, PhotonMessageInfo _info) => playerTarget = _lost ? null : SemiFunc.PlayerAvatarGetFromPhotonID(_playerID); }
public partial class EnemyThinMan : MonoBehaviour { internal PlayerAvatar playerTarget; [PunRPC] void SetTargetRPC(int _playerID, bool _hasTarget, PhotonMessageInfo _info) => playerTarget = _hasTarget ? SemiFunc.PlayerAvatarGetFromPhotonID(_playerID) : null; }
public partial class EnemySnatcher : MonoBehaviour
{
    internal PlayerAvatar playerTarget;
    void PlayerTargetAssign(PlayerAvatar player) => playerTarget = player;
    [PunRPC] void SetPlayerTargetRPC(int _playerID, PhotonMessageInfo _info) => PlayerTargetAssign(SemiFunc.PlayerAvatarGetFromPhotonID(_playerID));
}

// Investigating: an enemy that reaches the point it investigates (within about 1.5 m) goes back to roaming.
static class EnemyInvestigation
{
    internal static Vector3 Point(Component body) { var state = body.GetComponent<EnemyStateInvestigate>(); return state ? state.investigatePosition : body.transform.position; }
    internal static Vector3 Body(Component body) { var enemy = body.GetComponent<Enemy>(); return enemy && enemy.Rigidbody ? enemy.Rigidbody.transform.position : body.transform.position; }
    internal static void Set(Component body, EnemyState state) { var enemy = body.GetComponent<Enemy>(); if (enemy && enemy.CurrentState == EnemyState.Investigate) enemy.CurrentState = state; }
}
public partial class EnemyAnimal { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyBirthdayBoy { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyBowtie { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyFloater { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyRobe { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyRunner { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemySlowMouth { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemySlowWalker { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemySpinny { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyTick { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyTumbler { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyUpscream { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyValuableThrower { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyVirus { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyElsa { void StateInvestigateSmall() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyBeamer { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f || Vector3.Distance(EnemyInvestigation.Body(this), EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemyTricycle { void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < 1.5f || Vector3.Distance(EnemyInvestigation.Body(this), EnemyInvestigation.Point(this)) < 1.5f ? EnemyState.Roaming : EnemyState.Investigate); }
public partial class EnemySnatcher { float investigateReachDistance = 1.5f; void StateInvestigate() => EnemyInvestigation.Set(this, Vector3.Distance(transform.position, EnemyInvestigation.Point(this)) < investigateReachDistance || Vector3.Distance(EnemyInvestigation.Body(this), EnemyInvestigation.Point(this)) < investigateReachDistance ? EnemyState.Roaming : EnemyState.Investigate); }
