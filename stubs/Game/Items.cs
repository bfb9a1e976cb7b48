// Stand-in for the game's items: attributes, batteries, equippables, inventory, weapons, mines, trackers, vehicles, upgrades, charging station.
using System.Collections;
using Photon.Pun;
using UnityEngine;

public partial class Item : MonoBehaviour
{
    public enum ItemKind { item, cart, pocket_cart, melee, staff, gun, grenade, mine, trap, launcher, throwable, weapon }
    public string itemName;
    public ItemKind itemType;
    public SemiFunc.itemVolume itemVolume;
    public PrefabRef prefab;
}

public partial class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    void Awake() => instance = this;
}

public partial class ItemAttributes : MonoBehaviour
{
    public Item item;
    public bool shopItem;
    internal string instanceName;
    string cachedItemName;
    void Start()
    {
        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMasterClientOrSingleplayer() && StatsManager.instance) StatsManager.instance.ItemFetchName(item ? item.name : name, this, view ? view.ViewID : -1);
    }
    [PunRPC]
    public void GetItemNameRPC(string _name) => instanceName = _name;
    internal int value;
    [PunRPC]
    public void GetValueRPC(int _value) => value = _value;
    void ShowingInfo() => cachedItemName = item ? item.itemName : name;
}

public partial class Inventory : MonoBehaviour
{
    public static Inventory instance;
    readonly List<InventorySpot> spots = new();
    void Awake()
    {
        instance = this;
        for (int i = 0; i < 3; i++)
        {
            var spot = new GameObject("Inventory Spot " + (i + 1)).AddComponent<InventorySpot>();
            spot.transform.SetParent(transform, false);
            spots.Add(spot);
        }
    }
    public List<InventorySpot> GetAllSpots() => spots;
    public InventorySpot GetSpotByIndex(int index) => spots[index];
}

public partial class InventorySpot : MonoBehaviour
{
    public ItemEquippable CurrentItem;
    public bool IsOccupied() => CurrentItem;
}

public partial class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 4;
    public bool isUnchargable;
    public float batteryDrainRate = 1f;
    int batteryLifeInt = 4;
    float smallDeductionTimer;
    ItemAttributes itemAttributes;
    void Awake() => itemAttributes = GetComponent<ItemAttributes>();
    void Start() => StartCoroutine(BatteryInit());
    public IEnumerator BatteryInit()
    {
        yield return null;
        BatteryFullPercentChange(BatteryBarsGet());
    }
    void Update()
    {
        if (smallDeductionTimer > 0f) smallDeductionTimer -= Time.deltaTime;
        // Items on the shop's shelves show a full battery.
        if (SemiFunc.RunIsShop()) batteryLife = 100f;
        int bars = BatteryBarsGet();
        if (bars != batteryLifeInt) BatteryFullPercentChange(bars);
    }
    int BatteryBarsGet() => batteryLife <= 0f ? 0 : Mathf.Clamp(Mathf.CeilToInt(batteryLife / (100f / batteryBars)), 1, batteryBars);
    void BatteryFullPercentChange(int bars, bool charge = false, bool effects = true) => batteryLifeInt = bars;
    public void SetBatteryLife(int percent)
    {
        batteryLife = Mathf.Clamp(percent, 0, 100);
        BatteryFullPercentChange(BatteryBarsGet());
    }
    public void RemoveFullBar(int _bars)
    {
        if (_bars <= 0) return;
        batteryLife = Mathf.Max(0f, batteryLife - _bars * (100f / batteryBars));
        BatteryFullPercentChange(BatteryBarsGet());
    }
    public void DrainContinuous(float amount) => batteryLife = Mathf.Max(0f, batteryLife - amount * batteryDrainRate * Time.deltaTime);
    public float ReceiveCharge(float amount)
    {
        if (isUnchargable || amount <= 0f) return 0f;
        float accepted = Mathf.Min(amount, 100f - batteryLife);
        batteryLife += accepted;
        return accepted;
    }
    public void ChargeBattery(float amount)
    {
        ReceiveCharge(amount);
        BatteryFullPercentChange(BatteryBarsGet(), true);
    }
    public void TriggerSmallBatteryDeduction(float time) => smallDeductionTimer = time;
}

public partial class ItemEquippable : MonoBehaviour
{
    public enum ItemState { Idle, Equipping, Equipped, Unequipping }
    public float unequipTime = 0.2f;
    ItemState currentState;
    bool isEquipping, isUnequipping, isForceUnequipping;
    float stateTimer;
    int inventorySpotIndex = -1;
    InventorySpot equippedSpot;
    PlayerAvatar ownerPlayer;
    public bool IsEquipped() => currentState == ItemState.Equipped;
    void Update()
    {
        if (currentState != ItemState.Unequipping || (stateTimer -= Time.deltaTime) > 0f) return;
        currentState = ItemState.Idle;
        isUnequipping = false;
        ownerPlayer = null;
    }
    public PlayerAvatar GetOwnerPlayerAvatar() => ownerPlayer;
    public void RequestEquip(int spot, int physGrabberPhotonViewID)
    {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("RPC_RequestEquip", RpcTarget.MasterClient, spot, physGrabberPhotonViewID);
        else RPC_RequestEquip(spot, physGrabberPhotonViewID);
    }
    public void RequestUnequip() => SendState(ItemState.Unequipping, -1, ownerPlayer ? ownerPlayer.photonView.ViewID : -1);
    public void ForceUnequip(Vector3 position, int physGrabberPhotonViewID)
    {
        isForceUnequipping = true;
        SendState(ItemState.Unequipping, -1, physGrabberPhotonViewID);
        transform.position = position;
        isForceUnequipping = false;
    }
    public void ForceGrab() => isUnequipping = false;
    [PunRPC]
    void RPC_RequestEquip(int spotIndex, int physGrabberPhotonViewID)
    {
        if (currentState != ItemState.Idle) return;
        SendState(ItemState.Equipped, spotIndex, physGrabberPhotonViewID);
    }
    void SendState(ItemState state, int spot, int player)
    {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("RPC_UpdateItemState", RpcTarget.All, (int)state, spot, player);
        else RPC_UpdateItemState((int)state, spot, player);
    }
    [PunRPC]
    public void RPC_UpdateItemState(int state, int spotIndex, int physGrabberPhotonViewID)
    {
        // The owner's inventory record (saved stats) follows the item in and out of its spot.
        if (inventorySpotIndex >= 0 && ownerPlayer && StatsManager.instance) StatsManager.instance.PlayerInventoryUpdate(ownerPlayer.steamID, "", inventorySpotIndex, false);
        currentState = (ItemState)state;
        isEquipping = currentState == ItemState.Equipping;
        isUnequipping = currentState == ItemState.Unequipping;
        if (equippedSpot && equippedSpot.CurrentItem == this) equippedSpot.CurrentItem = null;
        equippedSpot = null;
        // An item in an inventory is out of the world: no collisions, held still; it comes back at its owner's hands.
        var body = GetComponent<Rigidbody>();
        bool stored = currentState == ItemState.Equipped;
        if (body && body.isKinematic != stored && ownerPlayer && !stored) transform.position = ownerPlayer.transform.position + Vector3.up + ownerPlayer.transform.forward * 0.5f;
        if (body) body.isKinematic = stored;
        foreach (var collider in GetComponentsInChildren<Collider>(true)) collider.enabled = !stored;
        if (currentState == ItemState.Idle) { ownerPlayer = null; inventorySpotIndex = -1; return; }
        var view = PhotonView.Find(physGrabberPhotonViewID);
        if (view) ownerPlayer = view.GetComponent<PlayerAvatar>();
        // An item taken out of the inventory lands in its owner's free hand; a forced unequip only drops it.
        if (currentState == ItemState.Unequipping && !isForceUnequipping && ownerPlayer && ownerPlayer.physGrabber && !ownerPlayer.physGrabber.grabbed && GetComponent<PhysGrabObject>() is { } phys && phys) phys.GrabStarted(ownerPlayer.physGrabber);
        if (currentState == ItemState.Unequipping) { inventorySpotIndex = -1; stateTimer = unequipTime; return; }
        inventorySpotIndex = spotIndex;
        // The host records an equipped item in the owner's inventory spot by its instance name.
        var attributes = GetComponent<ItemAttributes>();
        if (currentState == ItemState.Equipped && spotIndex >= 0 && ownerPlayer && attributes && SemiFunc.IsMasterClientOrSingleplayer() && StatsManager.instance)
            StatsManager.instance.PlayerInventoryUpdate(ownerPlayer.steamID, attributes.instanceName, spotIndex, true);
        if (spotIndex >= 0 && ownerPlayer && ownerPlayer == PlayerAvatar.instance && Inventory.instance)
        {
            equippedSpot = Inventory.instance.GetSpotByIndex(spotIndex);
            equippedSpot.CurrentItem = this;
        }
    }
}

public partial class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    internal int playerTogglePhotonID = -1;
    public void ToggleItem(bool toggle, int player = -1)
    {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("ToggleItemRPC", RpcTarget.All, toggle, player);
        else ToggleItemLogic(toggle, player);
    }
    [PunRPC]
    void ToggleItemRPC(bool toggle, int player, PhotonMessageInfo _info) => ToggleItemLogic(toggle, player);
    void ToggleItemLogic(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}

public partial class ItemMine : MonoBehaviour
{
    public enum States { Disarmed, Armed, Triggering, Triggered }
    public enum MineType { Explosive, Shockwave, Stun }
    States state;
    MineType mineType;
    PlayerAvatar activatorPlayerAvatar;
    public bool triggeredByForces = true;
    public float triggerVelocity = 2f;
    public float triggeringTime = 1f;
    float stateTimer;
    bool wasTriggeredByPlayer, wasTriggeredByEnemy, wasTriggeredByRigidBody;
    PlayerAvatar triggeredPlayerAvatar;
    PhysGrabObject triggeredPhysGrabObject;
    void Start() => stateTimer = 0f;
    void Update()
    {
        if (state == States.Disarmed)
        {
            var toggle = GetComponent<ItemToggle>();
            if (toggle && toggle.toggleState) StateSet(States.Armed);
        }
        else if (state == States.Armed) StateArmed();
        else if (state == States.Triggering && (stateTimer -= Time.deltaTime) <= 0f) StateSet(States.Triggered);
    }
    void StateArmed()
    {
        var body = GetComponent<Rigidbody>();
        if (triggeredByForces && body && body.linearVelocity.magnitude > triggerVelocity)
        {
            wasTriggeredByRigidBody = true;
            StateSet(States.Triggering);
        }
    }
    void StateSet(States _state)
    {
        state = _state;
        if (_state == States.Triggering) stateTimer = triggeringTime;
    }
    void SetActivator(PlayerAvatar _player)
    {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("SetActivatorRPC", RpcTarget.All, _player.photonView.ViewID);
        else activatorPlayerAvatar = _player;
    }
    [PunRPC]
    void SetActivatorRPC(int _playerID, PhotonMessageInfo _info) => activatorPlayerAvatar = SemiFunc.PlayerAvatarGetFromPhotonID(_playerID);
    internal void Trigger(PhysGrabObject physGrabObject, PlayerAvatar player, bool enemy)
    {
        if (state != States.Armed) return;
        triggeredPhysGrabObject = physGrabObject;
        triggeredPlayerAvatar = player;
        wasTriggeredByPlayer = player;
        wasTriggeredByEnemy = enemy;
        StateSet(States.Triggering);
    }
}

public partial class ItemMineTrigger : MonoBehaviour
{
    void OnTriggerStay(Collider other)
    {
        if (PassesTriggerChecks(other)) TryAcquireTarget(other);
    }
    bool PassesTriggerChecks(Collider other)
    {
        var mine = GetComponentInParent<ItemMine>();
        return other && mine && !other.transform.IsChildOf(mine.transform);
    }
    void TryAcquireTarget(Collider other)
    {
        var controller = other.GetComponentInParent<PlayerController>();
        LockOnTarget(other, other.GetComponentInParent<PhysGrabObject>(), other.GetComponentInParent<PlayerAvatar>(), controller);
    }
    void LockOnTarget(Collider other, PhysGrabObject physGrabObject, PlayerAvatar playerAvatar, PlayerController playerController)
    {
        var mine = GetComponentInParent<ItemMine>();
        if (mine) mine.Trigger(physGrabObject, playerAvatar ? playerAvatar : playerController ? playerController.playerAvatarScript : null, other.GetComponentInParent<Enemy>());
    }
}

public partial class ItemMineStun : MonoBehaviour
{
    public float stunTime;
    void FixedUpdate()
    {
        if (stunTime > 0f) stunTime -= Time.fixedDeltaTime;
    }
}

public partial class ItemGrenade : MonoBehaviour
{
    PlayerAvatar activatorPlayerAvatar;
    bool isActive;
    void Update()
    {
        var toggle = GetComponent<ItemToggle>();
        if (isActive || !toggle || !toggle.toggleState) return;
        isActive = true;
        activatorPlayerAvatar = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
    }
}
public partial class ItemGrenadeHuman : MonoBehaviour { }
public partial class ItemGrenadeDuctTaped : MonoBehaviour { }
public partial class ItemGrenadeExplosive : MonoBehaviour { }
public partial class ItemGrenadeShockwave : MonoBehaviour { }
public partial class ItemGrenadeStun : MonoBehaviour { }

public partial class ItemMelee : MonoBehaviour
{
    public enum State { Broken, Idle, Active, ActiveAuthority, Misused }
    public State currentState = State.Idle;
    public ParticleSystem particleSystemSwing;
    public bool swingLogicOnly;
    public bool usesBatteryLogic = true;
    public bool hasBrokenMesh;
    public float durabilityDrainOnEnemiesAndPVP = 5f;
    float durabilityDrain = 2f;
    bool newSwing;
    float hitTimer;
    Transform forceGrabPoint, meshHealthy, meshBroken;
    public bool IsSwinging() => currentState == State.Active || currentState == State.ActiveAuthority;
    public void StateSet(State _state)
    {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("StateSetRPC", RpcTarget.All, (int)_state);
        else StateSetRPC((int)_state);
    }
    [PunRPC]
    void StateSetRPC(int _state)
    {
        currentState = (State)_state;
        if (IsSwinging()) newSwing = true;
        else foreach (var hurt in GetComponentsInChildren<HurtCollider>(true)) hurt.gameObject.SetActive(false);
    }
    void FixedUpdate()
    {
        if (hitTimer > 0f) hitTimer -= Time.fixedDeltaTime;
        if (IsSwinging()) ActivateHitbox();
        else foreach (var hurt in GetComponentsInChildren<HurtCollider>()) hurt.gameObject.SetActive(false);
        BatteryCheckLogic();
    }
    void ActivateHitbox()
    {
        if (swingLogicOnly || hitTimer > 0f || !newSwing) return;
        newSwing = false;
        hitTimer = 0.2f;
        foreach (var hurt in GetComponentsInChildren<HurtCollider>(true)) hurt.gameObject.SetActive(true);
    }
    void EnemySwingHit(Enemy enemy) => SwingHitRPC(true);
    [PunRPC]
    void SwingHitRPC(bool durabilityLoss)
    {
        var battery = GetComponent<ItemBattery>();
        if (durabilityLoss && usesBatteryLogic && battery) battery.batteryLife = Mathf.Max(0f, battery.batteryLife - durabilityDrain);
    }
    void BatteryCheckLogic()
    {
        var battery = GetComponent<ItemBattery>();
        if (usesBatteryLogic && battery && battery.batteryLife <= 0f && currentState != State.Broken) MeleeBreak();
    }
    void MeleeBreak()
    {
        StateBroken();
        MeleeBreakRPC();
    }
    void StateBroken() => currentState = State.Broken;
    [PunRPC]
    void MeleeBreakRPC()
    {
        if (!hasBrokenMesh || !meshHealthy || !meshBroken) return;
        meshHealthy.gameObject.SetActive(false);
        meshBroken.gameObject.SetActive(true);
    }
    [PunRPC]
    void MeleeFixRPC()
    {
        if (!hasBrokenMesh || !meshHealthy || !meshBroken) return;
        meshHealthy.gameObject.SetActive(true);
        meshBroken.gameObject.SetActive(false);
    }
    [PunRPC]
    void DinkRPC(int photonViewID) => hitTimer = 0.2f;
    void GrabVerticalPositionOverride()
    {
        if (forceGrabPoint) forceGrabPoint.localPosition = Vector3.zero;
    }
    void ResetForFreshUnequip()
    {
        hitTimer = 0f;
        newSwing = false;
        currentState = State.Idle;
    }
}

public partial class ItemMeleeInflatableHammer : MonoBehaviour
{
    public float explosionSize = 1f;
    [PunRPC]
    public void ExplosionRPC()
    {
        var hurt = new GameObject("Inflatable Hammer Explosion").AddComponent<HurtCollider>();
        hurt.transform.position = transform.position;
        Destroy(hurt.gameObject, 0.2f);
    }
}

public partial class ItemGun : MonoBehaviour
{
    public enum State { Idle, OutOfAmmo, Buildup, Shooting, Cooldown }
    public float batteryDrain = 25f;
    public float gunRange = 50f;
    Transform gunMuzzle;
    float shootCooldown = 0.5f, shootTime = 0.1f, buildUpTime, gunRecoilForce = 1f;
    float stateTimer;
    bool prevToggleState;
    State stateCurrent;
    HurtCollider hurtCollider;
    Vector3 aimTarget;
    void Awake() => gunMuzzle = transform;
    void Update()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) UpdateMaster();
        AimTargetUpdate();
        if (stateTimer > 0f) stateTimer -= Time.deltaTime;
    }
    void UpdateMaster()
    {
        var battery = GetComponent<ItemBattery>();
        if (stateCurrent == State.OutOfAmmo)
        {
            if (battery && battery.batteryLife > 0f) stateCurrent = State.Idle;
            return;
        }
        if (stateCurrent == State.Idle) ShootLogic();
    }
    void AimTargetUpdate()
    {
        if (stateCurrent == State.OutOfAmmo || !gunMuzzle) return;
        aimTarget = gunMuzzle.position + gunMuzzle.forward * gunRange;
    }
    // Each idle frame: a pull of the trigger fires once the gun has cooled down.
    void ShootLogic()
    {
        var toggle = GetComponent<ItemToggle>();
        bool pulled = toggle && toggle.toggleState != prevToggleState;
        if (toggle) prevToggleState = toggle.toggleState;
        if (!pulled || stateTimer > 0f) return;
        var battery = GetComponent<ItemBattery>();
        if (battery && battery.batteryLife <= 0f) { stateCurrent = State.OutOfAmmo; return; }
        StateShooting();
    }
    void StateShooting()
    {
        stateCurrent = State.Shooting;
        Shoot();
        stateCurrent = State.Idle;
    }
    // A shot is taken only after the cooldown of the last one.
    bool Shoot()
    {
        if (!gunMuzzle || stateTimer > 0f) return false;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("ShootRPC", RpcTarget.All);
        else ShootRPC();
        stateTimer = shootCooldown;
        return true;
    }
    [PunRPC]
    void ShootRPC()
    {
        var battery = GetComponent<ItemBattery>();
        if (battery) battery.batteryLife = Mathf.Max(0f, battery.batteryLife - batteryDrain);
        var body = GetComponent<Rigidbody>();
        if (body) body.AddForce(-gunMuzzle.forward * gunRecoilForce, ForceMode.Impulse);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // The shot passes through the gun's own colliders.
        RaycastHit info = Physics.RaycastAll(gunMuzzle.position, gunMuzzle.forward, gunRange).FirstOrDefault(h => !h.collider.transform.IsChildOf(transform));
        bool hit = info.collider;
        ShootBullet(hit ? info.point : gunMuzzle.position + gunMuzzle.forward * gunRange, hit, false);
    }
    public void ShootBullet(Vector3 _endPosition, bool _hit, bool _wildShot)
    {
        var toggle = GetComponent<ItemToggle>();
        int shooter = toggle ? toggle.playerTogglePhotonID : -1;
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("ShootBulletRPC", RpcTarget.All, _endPosition, _hit, shooter, _wildShot);
        else ShootBulletRPC(_endPosition, _hit, shooter, _wildShot, default);
    }
    [PunRPC]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit, int _shooterPhotonID, bool _wildShot, PhotonMessageInfo _info)
    {
        var bullet = new GameObject("Bullet").AddComponent<ItemGunBullet>();
        bullet.transform.position = gunMuzzle ? gunMuzzle.position : transform.position;
        bullet.hitPosition = _endPosition;
        bullet.bulletHit = _hit && !_wildShot;
        bullet.ActivateAll();
        if (bullet.hurtCollider) hurtCollider = bullet.hurtCollider;
    }
}

public partial class ItemGunBullet : MonoBehaviour
{
    public Vector3 hitPosition;
    public bool bulletHit;
    public HurtCollider hurtCollider;
    // The bullet carries its hurt collider (a trigger), off until a hit turns it on at the hit point.
    void Awake()
    {
        hurtCollider = new GameObject("Bullet Hurt Collider", typeof(SphereCollider)).AddComponent<HurtCollider>();
        hurtCollider.transform.SetParent(transform, false);
        hurtCollider.GetComponent<SphereCollider>().isTrigger = true;
        hurtCollider.gameObject.SetActive(false);
    }
    public void ActivateAll()
    {
        if (bulletHit)
        {
            hurtCollider.transform.position = hitPosition;
            hurtCollider.gameObject.SetActive(true);
        }
        Destroy(gameObject, 0.5f);
    }
}

public partial class ItemGunRevolver : MonoBehaviour
{
    float recoverTime = 0.3f, indexTime = 0.15f, settleTime = 0.1f;
    int loadedChambers, previousBatteryRounds = -1;
    void Update() => BatteryUpdate();
    void BatteryUpdate()
    {
        var battery = GetComponent<ItemBattery>();
        int rounds = battery ? Mathf.Clamp(Mathf.CeilToInt(battery.batteryLife / (100f / 6f) - 0.001f), 0, 6) : 0;
        if (rounds == previousBatteryRounds) return;
        previousBatteryRounds = rounds;
        loadedChambers = (1 << rounds) - 1;
    }
    public void TriggerPull()
    {
        if (loadedChambers == 0) return;
        loadedChambers &= loadedChambers - 1;
        SnapshotSend(RpcTarget.Others);
    }
    void SnapshotSend(RpcTarget target)
    {
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("SnapshotRPC", target, loadedChambers);
    }
    [PunRPC]
    void SnapshotRPC(int chambers) => loadedChambers = chambers;
}

public partial class ItemGunLaser : MonoBehaviour { public SemiLaser semiLaser; }
public partial class ItemGunTranq : MonoBehaviour { }
public partial class ItemCartLaser : MonoBehaviour
{
    public SemiLaser semiLaser;
    void StateGoingBack() { }
}
public partial class ItemCartCannon : MonoBehaviour { void ShootLogic() { } }
public partial class ItemStunBaton : MonoBehaviour { }
public partial class ItemOrbBattery : MonoBehaviour { }
public partial class ItemDroneBattery : MonoBehaviour { }
public partial class ItemStaffTorque : MonoBehaviour { public PrefabRef projectilePrefab; }
public partial class ItemStaffZeroGravity : MonoBehaviour { public PrefabRef projectilePrefab; }
public partial class ItemStaffVoid : MonoBehaviour
{
    public PrefabRef projectilePrefab;
    public PrefabRef prefabToInstantiateOnHit;
}

public partial class ItemLeafBlower : MonoBehaviour
{
    bool blowing;
    HurtCollider hurtCollider;
    void Update()
    {
        var toggle = GetComponent<ItemToggle>();
        blowing = toggle && toggle.toggleState;
        if (hurtCollider) hurtCollider.gameObject.SetActive(blowing);
    }
}

public partial class ItemWalkieTalkie : MonoBehaviour
{
    PlayerAvatar inThisWalkie;
    Transform cameraPosition;
    bool disabled;
    ItemWalkieTalkie otherWalkie;
    PhysGrabObject physGrabObject;
    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        cameraPosition = transform;
    }
    void FixedUpdate()
    {
        if (!physGrabObject || disabled || !otherWalkie) return;
        // The player holding this walkie is in the other one: he sees through its camera and speaks out of it.
        var holder = physGrabObject.playerGrabbing.Count > 0 ? physGrabObject.playerGrabbing[0].playerAvatar : null;
        if (holder != otherWalkie.inThisWalkie) otherWalkie.UpdateInThisWalkiePlayer(holder);
    }
    void UpdateInThisWalkiePlayer(PlayerAvatar player) => inThisWalkie = player;
    internal void Link(ItemWalkieTalkie other) => otherWalkie = other;
}

public partial class ItemWalkieBox : MonoBehaviour
{
    public GameObject walkieTalkiePrefab;
    void OutOfStore()
    {
        var pair = new ItemWalkieTalkie[2];
        for (int i = 0; i < 2; i++)
        {
            var obj = walkieTalkiePrefab ? Instantiate(walkieTalkiePrefab, transform.position + Vector3.right * (i - 0.5f) * 0.3f, transform.rotation) : new GameObject("Walkie Talkie");
            pair[i] = obj.GetComponent<ItemWalkieTalkie>() ?? obj.AddComponent<ItemWalkieTalkie>();
        }
        pair[0].Link(pair[1]);
        pair[1].Link(pair[0]);
        Destroy(gameObject);
    }
}

public partial class ItemValuableBox : MonoBehaviour
{
    public float absorbTime = 0.5f;
    List<PhysGrabObject> activeAbsorptions = new();
    List<GameObject> storedMeshes = new();
    Transform insidePoint;
    float valueLimit = 10000f, currentValue;
    internal float extractionValue;
    internal bool inExtractionHaul;
    PhysGrabObjectComponentInsideBoxChecker boxChecker;
    PhotonView photonView;
    void Awake()
    {
        insidePoint = transform;
        photonView = GetComponent<PhotonView>();
        boxChecker = GetComponentInChildren<PhysGrabObjectComponentInsideBoxChecker>(true);
    }
    void Update()
    {
        UpdateAbsorptions();
        ExtractionPointCheck();
    }
    public void OnObjectsFound(List<PhysGrabObject> found)
    {
        foreach (var phys in found) if (phys && phys.GetComponent<ValuableObject>()) StartAbsorb(phys);
    }
    void StartAbsorb(PhysGrabObject phys)
    {
        if (!phys || activeAbsorptions.Contains(phys) || currentValue >= valueLimit) return;
        activeAbsorptions.Add(phys);
    }
    void UpdateAbsorptions()
    {
        foreach (var phys in activeAbsorptions.ToList())
        {
            activeAbsorptions.Remove(phys);
            if (!phys) continue;
            var valuable = phys.GetComponent<ValuableObject>();
            float value = valuable ? (float)typeof(ValuableObject).GetField("dollarValueCurrent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(valuable) : 0f;
            storedMeshes.Add(phys.gameObject);
            phys.gameObject.SetActive(false);
            UpdateValue(Mathf.Min(valueLimit, currentValue + value));
        }
    }
    public void UpdateValue(float newValue)
    {
        currentValue = newValue;
        if (inExtractionHaul) extractionValue = newValue;
    }
    public void ExtractionPointCheck()
    {
        var point = FindObjectsOfType<ExtractionPoint>().FirstOrDefault(p => Vector3.Distance(p.transform.position, transform.position) < 3f);
        if (point && !inExtractionHaul) AddToExtractionHaul();
        else if (!point && inExtractionHaul) RemoveFromExtractionHaul();
    }
    void AddToExtractionHaul()
    {
        inExtractionHaul = true;
        extractionValue = currentValue;
    }
    void RemoveFromExtractionHaul()
    {
        inExtractionHaul = false;
        extractionValue = 0f;
    }
    [PunRPC] void AddToExtractionHaulRPC() => AddToExtractionHaul();
    [PunRPC] void RemoveFromExtractionHaulRPC() => RemoveFromExtractionHaul();
    // The point starts extracting the haul this box is in: its value is what the point takes.
    public void TriggerExtracting()
    {
        if (inExtractionHaul) extractionValue = currentValue;
    }
    internal void OnExtracted()
    {
        foreach (var mesh in storedMeshes) if (mesh) Destroy(mesh);
        storedMeshes.Clear();
        currentValue = extractionValue = 0f;
    }
}

public partial class ItemTracker : MonoBehaviour
{
    public enum TrackerType { Valuable, Enemy }
    public TrackerType trackerType;
    Transform currentTarget;
    bool hasTarget;
    PhysGrabObject currentTargetPhysGrabObject;
    ValuableObject currentTargetValuable;
    Component currentTargetValuableCustom;
    Transform nozzleTransform;
    void Awake() => nozzleTransform = transform;
    void Update()
    {
        var toggle = GetComponent<ItemToggle>();
        if (toggle && toggle.toggleState && !hasTarget) FindATarget();
    }
    public void FindATarget()
    {
        if (trackerType == TrackerType.Valuable) ValuableTarget();
    }
    void ValuableTarget()
    {
        var valuable = FindObjectsOfType<ValuableObject>().OrderBy(v => Vector3.Distance(v.transform.position, transform.position)).FirstOrDefault();
        currentTargetValuable = valuable;
        currentTarget = valuable ? valuable.transform : null;
        currentTargetPhysGrabObject = valuable ? valuable.GetComponent<PhysGrabObject>() : null;
        hasTarget = valuable;
    }
    [PunRPC]
    void SetTargetRPC(int photonViewID)
    {
        var view = PhotonView.Find(photonViewID);
        currentTarget = view ? view.transform : null;
        currentTargetPhysGrabObject = view ? view.GetComponent<PhysGrabObject>() : null;
        CurrentTargetUpdate(view);
    }
    [PunRPC]
    void CurrentTargetUpdateRPC(bool _hasTarget) => CurrentTargetUpdate(_hasTarget);
    void CurrentTargetUpdate(bool _hasTarget)
    {
        hasTarget = _hasTarget;
        if (!_hasTarget) currentTarget = null;
    }
}

public partial class ItemVehicle : MonoBehaviour
{
    public partial class VehicleSeat
    {
        public PlayerAvatar seatedPlayer;
        public float mountFinishTimer;
        public bool reachedFirstMount;
        public Transform firstMountTransform;
    }
    static List<ItemVehicle> allActiveVehicles = new();
    internal VehicleSeat[] seats = { new VehicleSeat() };
    internal HurtCollider hurtColliderSmall, hurtColliderMedium, hurtColliderBig;
    void OnEnable() => allActiveVehicles.Add(this);
    void OnDisable() => allActiveVehicles.Remove(this);
    void Update()
    {
        foreach (var seat in seats) if (seat.seatedPlayer && seat.mountFinishTimer > 0f) seat.mountFinishTimer -= Time.deltaTime;
    }
}

public partial class ItemLadder : MonoBehaviour
{
    Transform colliderPivot;
    int extensionIndex;
    bool animate, flickering, justGrabbed;
    Vector3 staticPosition;
    Quaternion staticRotation = Quaternion.identity;
    float staticLerp, staticResetTimer;
    void Awake() => colliderPivot = transform;
    void FixedUpdate()
    {
        var toggle = GetComponent<ItemToggle>();
        int wanted = toggle && toggle.toggleState ? 1 : 0;
        animate = wanted != extensionIndex;
        extensionIndex = wanted;
        foreach (var part in colliderPivot.GetComponentsInChildren<Collider>()) if (part.transform != colliderPivot) part.enabled = wanted == 1; // the extension's deck
        if (staticResetTimer > 0f) staticResetTimer -= Time.fixedDeltaTime;
    }
}

public partial class ItemHealthPack : MonoBehaviour
{
    public int healAmount = 25;
    bool used;
    void Update()
    {
        var toggle = GetComponent<ItemToggle>();
        if (used || !toggle || !toggle.toggleState || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var player = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
        if (!player) return;
        used = true;
        player.playerHealth.HealOther(healAmount, true);
    }
}

public partial class ItemDrone : MonoBehaviour
{
    GameObject teleportParticles;
    void TeleportEffect(Vector3 from, Vector3 to)
    {
        if (!teleportParticles) return;
        Instantiate(teleportParticles, from, Quaternion.identity);
        Instantiate(teleportParticles, to, Quaternion.identity);
    }
}

// The healing drone's part: while switched on and charged it drains its battery and heals the players near it once a second.
public partial class ItemDroneHeal : MonoBehaviour
{
    public float healRadius = 4f, drainRate = 2f;
    public int healAmount = 10;
    float healTimer;
    void Update()
    {
        var toggle = GetComponent<ItemToggle>();
        var battery = GetComponent<ItemBattery>();
        if (!toggle || !toggle.toggleState || !battery || battery.batteryLife <= 0f || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        battery.DrainContinuous(drainRate);
        if ((healTimer -= Time.deltaTime) > 0f) return;
        healTimer = 1f;
        foreach (var player in SemiFunc.PlayerGetList())
            if (Vector3.Distance(player.transform.position, transform.position) <= healRadius) player.playerHealth.HealOther(healAmount, true);
    }
}

public partial class ItemUpgrade : MonoBehaviour
{
    /// <summary>The steam id of the player who used (toggled) the upgrade item.</summary>
    internal static string User(Component item) => SemiFunc.PlayerAvatarGetFromPhotonID(item.GetComponent<ItemToggle>().playerTogglePhotonID)?.steamID;
}
public partial class ItemUpgradePlayerHealth : MonoBehaviour { public int upgrades; public void Upgrade() { upgrades++; PunManager.instance.UpgradePlayerHealth(ItemUpgrade.User(this)); } }
public partial class ItemUpgradePlayerSprintSpeed : MonoBehaviour { public int upgrades; public void Upgrade() { upgrades++; PunManager.instance.UpgradePlayerSprintSpeed(ItemUpgrade.User(this)); } }
public partial class ItemUpgradePlayerGrabStrength : MonoBehaviour { public int upgrades; public void Upgrade() { upgrades++; PunManager.instance.UpgradePlayerGrabStrength(ItemUpgrade.User(this)); } }
public partial class ItemUpgradePlayerEnergy : MonoBehaviour { public int upgrades; public void Upgrade() { upgrades++; PunManager.instance.UpgradePlayerEnergy(ItemUpgrade.User(this)); } }
public partial class ItemUpgradePlayerGrabRange : MonoBehaviour { }
public partial class ItemUpgradeDeathHeadBattery : MonoBehaviour { }
public partial class ItemUpgradePlayerTumbleLaunch : MonoBehaviour { }
public partial class ItemUpgradePlayerExtraJump : MonoBehaviour { }
public partial class ItemUpgradePlayerCrouchRest : MonoBehaviour { }

public partial class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    bool fetchComplete, lateStartDone;
    float tumbleWingTimer = 1f;
    void Start()
    {
        if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
        fetchComplete = playerAvatar;
        lateStartDone = true;
    }
    void FixedUpdate()
    {
        if (fetchComplete && lateStartDone && tumbleWingTimer > 0f) tumbleWingTimer = Mathf.Max(0f, tumbleWingTimer - Time.fixedDeltaTime);
    }
}

public partial class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
}

public partial class ChargingStation : MonoBehaviour
{
    public static ChargingStation instance;
    public float chargeRate = 10f;
    float chargeFloat = 1f, batteryChargeCost = 0.01f;
    int chargeTotal = 100, chargeSegments = 10, chargeSegmentCurrent = 10, lastSentSegment = 10;
    List<Transform> crystals = new();
    void Awake() => instance = this;
    void Start()
    {
        chargeFloat = chargeTotal / 100f;
        CrystalsItShouldHave();
    }
    void Update() => ChargeItems();
    void ChargeItems()
    {
        foreach (var battery in FindObjectsOfType<ItemBattery>())
        {
            if (chargeFloat <= 0f || Vector3.Distance(battery.transform.position, transform.position) > 1.5f) continue;
            chargeFloat = Mathf.Max(0f, chargeFloat - battery.ReceiveCharge(chargeRate * Time.deltaTime) * batteryChargeCost);
        }
        chargeSegmentCurrent = Mathf.CeilToInt(chargeFloat * chargeSegments);
        if (chargeSegmentCurrent == lastSentSegment) return;
        lastSentSegment = chargeSegmentCurrent;
        CrystalsItShouldHave();
    }
    [PunRPC]
    void ChargingStationSegmentChangedRPC(byte segment)
    {
        chargeSegmentCurrent = segment;
        CrystalsItShouldHave();
    }
    void CrystalsItShouldHave()
    {
        for (int i = 0; i < crystals.Count; i++) if (crystals[i]) crystals[i].gameObject.SetActive(i < chargeSegmentCurrent);
    }
}

public partial class ValuableWizardStaff : MonoBehaviour
{
    public float laserTimeMin = 1f, laserTimeMax = 3f;
    Transform laserTransform;
    SemiLaser semiLaser;
    float laserTimer;
    void Awake() => laserTransform = transform;
    void Update()
    {
        if (laserTimer > 0f) laserTimer -= Time.deltaTime;
    }
    void FixedUpdate()
    {
        var body = GetComponent<Rigidbody>();
        if (laserTimer > 0f && body) body.AddForce(-laserTransform.forward, ForceMode.Force);
    }
    void StaffLaser()
    {
        float duration = UnityEngine.Random.Range(laserTimeMin, laserTimeMax);
        if (SemiFunc.IsMultiplayer()) GetComponent<PhotonView>().RPC("StaffLaserRPC", RpcTarget.All, duration);
        else StaffLaserRPC(duration);
    }
    [PunRPC]
    void StaffLaserRPC(float _duration) => laserTimer = _duration;
}
