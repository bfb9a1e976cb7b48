// Stand-in for the game's run and level: managers (game, run, level generator, director, round, stats,
// network upgrades, shop, meta, assets), shop keeper, extraction points and the Halloween tower, helper functions.
using System.Collections;
using System.Reflection;
using System.Text.Json;
using Photon.Pun;
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 single player, 1 multiplayer.</summary>
    public int gameMode;
    public bool gameEventHalloween;
    void Awake() => instance = this;
}

public partial class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal }
    public enum LevelType { MainMenu, LobbyMenu, Lobby, Level, Shop }
    public static RunManager instance;
    public LevelType levelCurrent = LevelType.Level;
    public int moonLevel;
    bool restarting;
    bool allPlayersDeadCheckDisabled;
    void Awake() => instance = this;

    void Update()
    {
        if (allPlayersDeadCheckDisabled || restarting || !SemiFunc.RunIsLevel() || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;
        var players = SemiFunc.PlayerGetList();
        // deadSet is the avatar's own private flag.
        if (players.Count > 0 && players.All(p => (bool)typeof(PlayerAvatar).GetField("deadSet", Engine.Flags).GetValue(p))) ChangeLevel(false, true);
    }

    /// <summary>While restarting, the current level is loaded again.</summary>
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (!restarting)
        {
            if (_completedLevel && levelCurrent == LevelType.Level) StatsManager.instance.runStats["level"]++;
            levelCurrent = _levelFailed ? LevelType.LobbyMenu : levelCurrent switch { LevelType.Level => LevelType.Shop, LevelType.Shop => LevelType.Lobby, _ => LevelType.Level };
        }
        SemiFunc.OnSceneSwitch();
        StatsManager.instance.StuffNeedingResetAtTheEndOfAScene();
        UnityEngine.SceneManagement.SceneManager.SetActive(levelCurrent.ToString());
        if (LevelGenerator.Instance) Destroy(LevelGenerator.Instance.gameObject);
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Generate();
        restarting = false;
    }

    public void RestartScene()
    {
        restarting = true;
        ChangeLevel(false, false);
    }

    public void ResetProgress()
    {
        StatsManager.instance.RunStartStats();
        levelCurrent = LevelType.Level;
    }
}

public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() => Instance = this;
    /// <summary>
    /// Generation finishes at once in this stub: it builds nothing, sets Generated and moves the
    /// director straight to Main. The game's generator instead builds the level's rooms and objects
    /// procedurally and only then reports the level as generated.
    /// </summary>
    public void Generate()
    {
        Generated = true;
        if (GameDirector.instance) GameDirector.instance.currentState = GameDirector.gameState.Main;
    }
}

public partial class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End, Fail, Summary, Credits, Paused }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public bool DisableInput;
    void Awake() => instance = this;
}

public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    internal List<GameObject> extractionPointList = new();
    public int haulGoal;
    public int currentHaul;
    void Awake() => instance = this;
    void Update() => HaulCheck();
    void HaulCheck() => currentHaul = extractionPointList.Where(g => g).Sum(g => g.GetComponent<ExtractionPoint>().haulCurrent);
}

public partial class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    List<CosmeticAsset> cosmeticAssets = new();
    void Awake() => instance = this;
    /// <summary>Host: a cosmetic the game knows; its index is its position in the list.</summary>
    public int AddCosmetic(CosmeticAsset asset) { cosmeticAssets.Add(asset); return cosmeticAssets.Count - 1; }
}

public partial class CosmeticAsset : UnityEngine.Object
{
    public string assetName;
    public SemiFunc.CosmeticType type;
}

public partial class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    /// <summary>Where disabled physics objects are parked, far below the level.</summary>
    Vector3 physDisabledPosition = new(0f, -500f, 0f);
    void Awake() => instance = this;
}

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    internal SortedDictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new();
    List<string> doNotSaveTheseDictionaries = new();
    List<string> takenItemNames = new();
    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, int> runStats = new(), item = new(), itemStatBattery = new(), itemsPurchased = new(), playerHealth = new();
    public Dictionary<string, int> playerUpgradeHealth = new(), playerUpgradeStamina = new(), playerUpgradeExtraJump = new(), playerUpgradeLaunch = new(),
        playerUpgradeMapPlayerCount = new(), playerUpgradeSpeed = new(), playerUpgradeStrength = new(), playerUpgradeRange = new(), playerUpgradeThrow = new(),
        playerUpgradeTumbleWings = new(), playerUpgradeTumbleClimb = new(), playerUpgradeCrouchRest = new(), playerUpgradeDeathHeadBattery = new();
    public Dictionary<string, int> playerInventorySpot1 = new(), playerInventorySpot2 = new(), playerInventorySpot3 = new();

    void Awake()
    {
        instance = this;
        foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (f.GetValue(this) is Dictionary<string, int> d) dictionaryOfDictionaries[f.Name] = d;
    }
    void Start() => RunStartStats();

    public void RunStartStats()
    {
        runStats["level"] = 0;
        runStats["currency"] = 0;
    }

    /// <summary>Item names are taken anew in each scene.</summary>
    public void StuffNeedingResetAtTheEndOfAScene() => takenItemNames.Clear();

    public void ResetAllStats()
    {
        foreach (var d in dictionaryOfDictionaries.Values) d.Clear();
        takenItemNames.Clear();
        RunStartStats();
    }

    static string SavePath(string fileName) => Application.persistentDataPath + "/saves/" + fileName + "/" + fileName + ".es3";

    public void SaveGame(string fileName)
    {
        var saved = dictionaryOfDictionaries.Where(kv => !doNotSaveTheseDictionaries.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath(fileName)));
        File.WriteAllText(SavePath(fileName), JsonSerializer.Serialize(saved));
    }

    /// <summary>Fills each dictionary in place, so the fields keep pointing at the loaded values.</summary>
    public void LoadGame(string fileName)
    {
        if (!File.Exists(SavePath(fileName))) return;
        foreach (var (key, values) in JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(File.ReadAllText(SavePath(fileName))))
        {
            if (!dictionaryOfDictionaries.TryGetValue(key, out var d)) dictionaryOfDictionaries[key] = d = new();
            d.Clear();
            foreach (var kv in values) d[kv.Key] = kv.Value;
        }
    }

    public int GetPlayerMaxHealth(string _steamID) => playerUpgradeHealth.TryGetValue(_steamID, out int n) ? n * 20 : 0;
    public void SetPlayerHealth(string _steamID, int health, bool setInShop) => playerHealth[_steamID] = health;

    public int GetIndexThatHoldsThisItemFromItemDictionary(string itemName) => itemDictionary.Keys.ToList().IndexOf(itemName);

    /// <summary>Gives a spawned item its instance name: a saved one of its kind not yet taken, else a new one.</summary>
    public void ItemFetchName(string itemName, ItemAttributes itemAttributes, int photonViewID)
    {
        int index = GetIndexThatHoldsThisItemFromItemDictionary(itemName);
        string name = item.Keys.FirstOrDefault(k => item[k] == index && !takenItemNames.Contains(k));
        if (name == null) { ItemAdd(itemName, itemAttributes, photonViewID); return; }
        PunManager.instance.SetItemName(name, itemAttributes, photonViewID);
        takenItemNames.Add(name);
    }

    /// <summary>Registers a spawned item under a new instance name.</summary>
    public void ItemAdd(string itemName, ItemAttributes itemAttributes, int photonViewID)
    {
        int n = 1;
        while (item.ContainsKey(itemName + "/" + n)) n++;
        PunManager.instance.AddingItem(itemName + "/" + n, GetIndexThatHoldsThisItemFromItemDictionary(itemName), photonViewID, itemAttributes);
        takenItemNames.Add(itemName + "/" + n);
    }

    public void ItemRemove(string instanceName)
    {
        item.Remove(instanceName);
        itemStatBattery.Remove(instanceName);
        takenItemNames.Remove(instanceName);
    }

    public void ItemPurchase(string itemName) => itemsPurchased[itemName] = (itemsPurchased.TryGetValue(itemName, out int n) ? n : 0) + 1;

    /// <summary>Spot dictionaries hold the hash of the item's instance name; an empty name frees the spot.</summary>
    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot, bool sync)
    {
        var spots = new[] { playerInventorySpot1, playerInventorySpot2, playerInventorySpot3 };
        if (string.IsNullOrEmpty(itemName)) spots[spot].Remove(_steamID);
        else spots[spot][_steamID] = itemName.GetHashCode();
        if (sync && SemiFunc.IsMultiplayer()) PunManager.instance.photonView.RPC("UpdateStatRPC", RpcTarget.Others, "playerInventorySpot" + (spot + 1), _steamID, itemName.GetHashCode());
    }
}

public partial class PunManager : MonoBehaviour
{
    public static PunManager instance;
    internal PhotonView photonView;
    void Awake() { instance = this; photonView = GetComponent<PhotonView>(); }

    static Dictionary<string, int> Stat(string name) => StatsManager.instance.dictionaryOfDictionaries[name];
    static int Upgrade(string kind, string id, int value)
    {
        var d = Stat("playerUpgrade" + kind);
        d[id] = (d.TryGetValue(id, out int n) ? n : 0) + value;
        return d[id];
    }
    public int UpgradePlayerHealth(string _steamID, int value = 1) { UpdateHealthRightAway(_steamID, value); return Upgrade("Health", _steamID, value); }
    public int UpgradePlayerEnergy(string _steamID, int value = 1) { UpdateEnergyRightAway(_steamID, value); return Upgrade("Stamina", _steamID, value); }
    public int UpgradePlayerExtraJump(string _steamID, int value = 1) { UpdateExtraJumpRightAway(_steamID, value); return Upgrade("ExtraJump", _steamID, value); }
    public int UpgradePlayerTumbleLaunch(string _steamID, int value = 1) => Upgrade("Launch", _steamID, value);
    public int UpgradeMapPlayerCount(string _steamID, int value = 1) => Upgrade("MapPlayerCount", _steamID, value);
    public int UpgradePlayerSprintSpeed(string _steamID, int value = 1) => Upgrade("Speed", _steamID, value);
    public int UpgradePlayerGrabStrength(string _steamID, int value = 1) => Upgrade("Strength", _steamID, value);
    public int UpgradePlayerGrabRange(string _steamID, int value = 1) => Upgrade("Range", _steamID, value);
    public int UpgradePlayerThrowStrength(string _steamID, int value = 1) => Upgrade("Throw", _steamID, value);
    public int UpgradePlayerTumbleWings(string _steamID, int value = 1) => Upgrade("TumbleWings", _steamID, value);
    public int UpgradePlayerTumbleClimb(string _steamID, int value = 1) => Upgrade("TumbleClimb", _steamID, value);
    public int UpgradePlayerCrouchRest(string _steamID, int value = 1) => Upgrade("CrouchRest", _steamID, value);
    public int UpgradeDeathHeadBattery(string _steamID, int value = 1) => Upgrade("DeathHeadBattery", _steamID, value);

    /// <summary>The local player's controller takes an energy (refilled to the new maximum) or extra-jump change at once.</summary>
    void UpdateEnergyRightAway(string _steamID, int value) => LocalController(_steamID, c => { Add(c, "EnergyStart", value * 10f); c.EnergyCurrent = c.EnergyStart; });
    /// <summary>Each Health level adds 20 to the player's maximum and current health.</summary>
    void UpdateHealthRightAway(string _steamID, int value)
    {
        var health = SemiFunc.PlayerGetList().FirstOrDefault(p => p && p.steamID == _steamID)?.playerHealth;
        if (health) { health.maxHealth += 20 * value; health.health += 20 * value; }
    }
    void UpdateExtraJumpRightAway(string _steamID, int value) => LocalController(_steamID, c => Add(c, "JumpExtra", value));
    static void LocalController(string id, Action<PlayerController> apply)
    {
        var local = PlayerAvatar.instance;
        if (local && PlayerController.instance && (string)typeof(PlayerAvatar).GetField("steamID", Engine.Flags).GetValue(local) == id) apply(PlayerController.instance);
    }
    static void Add(object o, string name, float delta)
    {
        var f = o.GetType().GetField(name, Engine.Flags);
        if (f?.FieldType == typeof(float)) f.SetValue(o, (float)f.GetValue(o) + delta);
        else if (f?.FieldType == typeof(int)) f.SetValue(o, (int)f.GetValue(o) + (int)delta);
    }

    [PunRPC]
    void TesterUpgradeCommandRPC(string _steamID, string upgradeName, int upgradeNum) => Upgrade(upgradeName, _steamID, upgradeNum);

    public void UpdateStat(string dictionaryName, string key, int value)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("UpdateStatRPC", RpcTarget.All, dictionaryName, key, value);
        else UpdateStatRPC(dictionaryName, key, value);
    }
    [PunRPC]
    void UpdateStatRPC(string dictionaryName, string key, int value) => Stat(dictionaryName)[key] = value;

    public void SyncAllDictionaries()
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC("ReceiveSyncData", RpcTarget.Others, JsonSerializer.Serialize(StatsManager.instance.dictionaryOfDictionaries));
    }

    public void AddingItem(string itemName, int index, int photonViewId, ItemAttributes itemAttributes)
    {
        AddingItemLOGIC(itemName, index, photonViewId);
        SetItemName(itemName, itemAttributes, photonViewId);
    }
    void AddingItemLOGIC(string itemName, int index, int photonViewId)
    {
        StatsManager.instance.item[itemName] = index;
        StatsManager.instance.itemStatBattery[itemName] = 100;
    }

    public void SetItemName(string name, ItemAttributes itemAttributes, int photonViewId)
    {
        var view = PhotonView.Find(photonViewId);
        if (SemiFunc.IsMultiplayer() && view) view.RPC("GetItemNameRPC", RpcTarget.All, name);
        else itemAttributes.GetItemNameRPC(name);
    }

    /// <summary>Puts the first item of the list on the volume, and takes it off the list.</summary>
    public bool SpawnShopItem(ItemVolume itemVolume, List<Item> itemList, ref int spawnCount, bool isSecret = false)
    {
        var chosen = itemList.FirstOrDefault(i => i);
        if (!chosen) return false;
        itemList.Remove(chosen);
        var t = itemVolume.transform;
        if (SemiFunc.IsMultiplayer()) PhotonNetwork.InstantiateRoomObject(chosen.prefab.ResourcePath, t.position, t.rotation);
        else Instantiate(chosen.prefab.Prefab, t.position, t.rotation);
        spawnCount++;
        return true;
    }
}

public partial class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> potentialItems = new(), potentialItemConsumables = new();
    void Awake() => instance = this;
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        potentialItemConsumables.Clear();
        potentialItems.AddRange(StatsManager.instance.itemDictionary.Values);
    }
}

public partial class ShopKeeper : MonoBehaviour
{
    PhysGrabObject itemReactObject;
    PlayerAvatar itemReactPlayer;
    PlayerAvatar shotBy;
    int verdict;
    /// <summary>The keeper judges an item a player shows: 0 is a positive verdict.</summary>
    public void ItemReact(PhysGrabObject item, PlayerAvatar player)
    {
        itemReactObject = item;
        itemReactPlayer = player;
        verdict = ItemVerdictPositiveGet();
    }
    int ItemVerdictPositiveGet() => UnityEngine.Random.Range(0, 3);
    public void PlayerShotGun(PlayerAvatar player) => shotBy = player;
}

public partial class ExtractionPoint : MonoBehaviour
{
    public enum State { None, Idle, Active, Success, Warning, Cancel, Extracting, Complete, Surplus, Closed }
    State currentState = State.Idle;
    internal State CurrentState => currentState;
    State stateSetTo;
    bool settingState;
    float stateTimer;
    bool isShop;
    internal int haulCurrent;
    int haulGoal;
    bool haulGoalFetched;
    float successDelay = 1.5f;
    GameObject roomVolume, extractionArea, hurtColliders, hurtColliderMain;
    bool tubeHit;
    Transform extractionTube;
    Vector3 tubeStartPosition;

    void Start()
    {
        if (RoundDirector.instance) RoundDirector.instance.extractionPointList.Add(gameObject);
        if (extractionTube) tubeStartPosition = extractionTube.position;
    }

    /// <summary>A player presses the point's button: an idle point opens.</summary>
    public void ButtonPress() { if (currentState == State.Idle) StateSet(State.Active); }

    void StateSet(State state)
    {
        stateSetTo = state;
        settingState = true;
    }

    void Update()
    {
        if (settingState) { settingState = false; currentState = stateSetTo; stateTimer = 0f; }
        stateTimer += Time.deltaTime;
        switch (currentState)
        {
            case State.Active: StateActive(); break;
            case State.Success: StateSuccess(); break;
            case State.Surplus: StateSurplus(); break;
            case State.Warning: StateWarning(); break;
            case State.Extracting: StateExtracting(); break;
            case State.Cancel: StateSet(State.Active); break;
        }
    }

    void StateActive()
    {
        if (!haulGoalFetched && RoundDirector.instance) { haulGoal = RoundDirector.instance.haulGoal; haulGoalFetched = true; }
        HaulInternalStatsUpdate();
        if (!haulGoalFetched || haulCurrent < haulGoal || haulCurrent <= 0) { successDelay = 1.5f; return; }
        successDelay -= Time.deltaTime;
        if (successDelay <= 0f) StateSet(haulCurrent > haulGoal ? State.Surplus : State.Success);
    }

    /// <summary>The haul is the value of the valuables inside the room volume.</summary>
    void HaulInternalStatsUpdate() => haulCurrent = (int)(Inside().Sum(v => v.dollarValueCurrent) + Boxes().Sum(b => b.extractionValue));

    /// <summary>Boxes (carts) that joined the haul of a point.</summary>
    static List<ItemValuableBox> Boxes() => FindObjectsOfType<ItemValuableBox>().Where(b => b.inExtractionHaul).ToList();

    List<ValuableObject> Inside()
    {
        var room = roomVolume ? roomVolume : extractionArea;
        if (!room) return new();
        var boxes = room.GetComponentsInChildren<BoxCollider>();
        return FindObjectsOfType<ValuableObject>().Where(v => boxes.Any(b => b.bounds.Contains(v.transform.position))).ToList();
    }

    void StateSuccess() { if (stateTimer > 1f) StateSet(State.Warning); }
    void StateSurplus() { if (stateTimer > 1f) StateSet(State.Warning); }
    void StateWarning() { if (stateTimer > 2f) StateSet(State.Extracting); }

    void StateExtracting()
    {
        if (hurtColliders) hurtColliders.SetActive(true);
        if (stateTimer <= Time.deltaTime) foreach (var box in Boxes()) box.TriggerExtracting();
        tubeHit = stateTimer > 1f;
        HaulInternalStatsUpdate();
        if (haulCurrent < haulGoal) { CancelExtraction(); return; }
        if (stateTimer <= 2f) return;
        foreach (var v in Inside()) Destroy(v.gameObject);
        foreach (var box in Boxes()) box.OnExtracted();
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + haulCurrent / 1000);
        if (hurtColliders) hurtColliders.SetActive(false);
        tubeHit = false;
        StateSet(State.Complete);
    }

    bool CancelExtraction()
    {
        if (currentState != State.Extracting) return false;
        if (hurtColliders) hurtColliders.SetActive(false);
        tubeHit = false;
        StateSet(State.Cancel);
        return true;
    }
}

public partial class ExtractionHalloweenTower : MonoBehaviour
{
    public enum State { None, Idle, Blocked, Settle, Scan, Accepted, Rewarding, Rewarded, Closing, Closed, Failed, Cancelled, GoBackToNormal }
    public sealed class RewardPlacement { public Vector3 position; public Bounds bounds; }
    State currentState = State.Idle;
    ExtractionPoint extractionPoint;
    BoxCollider extractionFloor;
    ExtractionHalloweenBeams beams;
    PrefabRef smallPumpkin, mediumPumpkin, bigPumpkin;
    List<RewardPlacement> rewardPlacements = new();
    bool rewardAccepted, rewardUsed;
    float floorDetectionPadding = 0.1f;

    void Awake() => extractionPoint = GetComponent<ExtractionPoint>();
    void Update() { if (SemiFunc.GameEventIsHalloween()) StateMachine(); }

    void StateSet(State state) => currentState = state;

    /// <summary>Idle until the point opens, then scans once and accepts the reward.</summary>
    void StateMachine()
    {
        switch (currentState)
        {
            case State.Idle: if (extractionPoint && extractionPoint.CurrentState == ExtractionPoint.State.Active) StateSet(State.Scan); break;
            case State.Scan: rewardAccepted = true; StateSet(State.GoBackToNormal); break;
        }
    }

    Bounds RewardBounds(GameObject prefab, Quaternion rotation)
    {
        var colliders = prefab.GetComponentsInChildren<Collider>();
        if (colliders.Length == 0) return new Bounds(Vector3.zero, Vector3.one * 0.5f);
        var b = colliders[0].bounds;
        foreach (var c in colliders) b.Encapsulate(c.bounds);
        return new Bounds(Vector3.zero, b.size);
    }

    /// <summary>Places a reward above the floor clear of the placements already made; false when none fits.</summary>
    bool RewardPosition(GameObject prefab, Bounds bounds, Quaternion rotation)
    {
        if (!extractionFloor) return false;
        var floor = extractionFloor.bounds;
        for (float x = floor.min.x + bounds.extents.x; x <= floor.max.x - bounds.extents.x; x += bounds.size.x)
            for (float z = floor.min.z + bounds.extents.z; z <= floor.max.z - bounds.extents.z; z += bounds.size.z)
            {
                var spot = new Bounds(new Vector3(x, floor.max.y + bounds.extents.y + floorDetectionPadding, z), bounds.size);
                if (rewardPlacements.Any(p => p.bounds.Intersects(spot))) continue;
                rewardPlacements.Add(new RewardPlacement { position = spot.center, bounds = spot });
                return true;
            }
        return false;
    }
}

public partial class ExtractionHalloweenBeams : MonoBehaviour
{
    float firstLevelHeight = 1f;
    float fifteenthLevelHeight = 4f;
}

public partial class ExtractionHalloweenReward : MonoBehaviour
{
    public sealed class Pumpkin { public int size; public int value; }
    /// <summary>Rounds a bonus to whole hundreds.</summary>
    static int BonusRound(double value) => (int)Math.Round(value / 100.0) * 100;
    /// <summary>Splits a bonus into pumpkins: big ones first (size 2 from 3000, size 1 from 1000), the rest small.</summary>
    static void PumpkinsSplit(int total, int seed, List<Pumpkin> pumpkins)
    {
        var random = new System.Random(seed);
        while (total > 0)
        {
            int size = total >= 3000 ? 2 : total >= 1000 ? 1 : 0;
            int value = Math.Min(total, size == 2 ? 3000 : size == 1 ? 1000 : Math.Max(100, total));
            if (size > 0 && random.Next(2) == 0) size--;
            pumpkins.Add(new Pumpkin { size = size, value = value });
            total -= value;
        }
    }
}

public partial class ExtractionHalloweenPumpkin : MonoBehaviour
{
    int value;
    float spawnUpVelocity;
    /// <summary>In multiplayer the scale and the value come in the instantiation data.</summary>
    void Start()
    {
        var data = GetComponent<PhotonView>()?.InstantiationData;
        if (data is { Length: >= 4 }) { transform.localScale = new Vector3((float)data[0], (float)data[1], (float)data[2]); ValueSet((int)data[3]); }
        var rb = GetComponent<Rigidbody>();
        if (rb) rb.velocity = Vector3.up * spawnUpVelocity;
    }
    void ValueSet(int _value) => value = _value;
}

/// <summary>Tracks what touches a physics object: supports (touching from below) and all contacts.</summary>
public partial class ExtractionHalloweenContact : MonoBehaviour
{
    public sealed class Support { public Collider collider; public bool player; public Vector3 point; public float time; }
    Dictionary<Collider, Support> supports = new(), contacts = new();
    uint interactionVersion;

    void OnCollisionStay(Collision collision) => SupportUpdate(collision);

    void SupportUpdate(Collision collision)
    {
        if (!SemiFunc.GameEventIsHalloween() || !collision.collider) return;
        foreach (var c in collision.contacts)
        {
            var entry = new Support { collider = collision.collider, player = collision.collider.GetComponentInParent<PlayerAvatar>(), point = c.point, time = Time.time };
            if (!contacts.ContainsKey(collision.collider)) InteractionRegister();
            contacts[collision.collider] = entry;
            if (c.point.y < transform.position.y) supports[collision.collider] = entry;
        }
    }

    void InteractionRegister()
    {
        if (SemiFunc.GameEventIsHalloween()) interactionVersion++;
    }

    bool SupportIsCurrent(Support support) => support.collider && Time.time - support.time <= 0.2f;

    bool IsSettled()
    {
        var rb = GetComponent<Rigidbody>();
        return !rb || rb.velocity.sqrMagnitude <= 0.01f && rb.angularVelocity.sqrMagnitude <= 0.04f;
    }
}

/// <summary>A prefab known by its resource path.</summary>
public partial class PrefabRef
{
    public string ResourcePath { get; set; }
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

public partial class SemiFunc : MonoBehaviour
{
    public enum itemVolume { small, medium, large, large_wide, large_high, power_crystal }
    public enum CosmeticType { Head, HeadAccessory, Body }

    public static bool IsMultiplayer() => GameManager.instance && GameManager.instance.gameMode == 1;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo _info) => !IsMultiplayer() || _info.Sender == PhotonNetwork.MasterClient;
    public static bool OwnerOnlyRPC(PhotonMessageInfo _info, PhotonView _photonView) => !IsMultiplayer() || _info.Sender == _photonView.Owner;
    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo _info, PhotonView _photonView) => MasterOnlyRPC(_info) || OwnerOnlyRPC(_info, _photonView);

    static bool Level(RunManager.LevelType type) => RunManager.instance && RunManager.instance.levelCurrent == type;
    public static bool RunIsLevel() => Level(RunManager.LevelType.Level);
    public static bool RunIsShop() => Level(RunManager.LevelType.Shop);
    public static bool RunIsLobby() => Level(RunManager.LevelType.Lobby);
    public static bool MenuLevel() => Level(RunManager.LevelType.MainMenu) || Level(RunManager.LevelType.LobbyMenu);
    public static int MoonLevel() => RunManager.instance ? RunManager.instance.moonLevel : 0;
    public static bool GameEventIsHalloween() => GameManager.instance && GameManager.instance.gameEventHalloween;
    public static void OnSceneSwitch() { if (GameDirector.instance) GameDirector.instance.currentState = GameDirector.gameState.Load; }

    public static List<PlayerAvatar> PlayerGetList() => FindObjectsOfType<PlayerAvatar>().ToList();
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) => PlayerGetList().FirstOrDefault(p => p.photonView && p.photonView.ViewID == photonID);
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default) =>
        PlayerGetList().Where(p => Vector3.Distance(p.transform.position, position) <= range
            && (!doRaycastCheck || !Physics.Linecast(position, p.transform.position, layerMask))).ToList();
    public static Enemy EnemyGetFromIndex(int enemyIndex) => FindObjectsOfType<Enemy>().ElementAtOrDefault(enemyIndex);
    public static void PlayerShopKeeperShotGunHost(PlayerAvatar _player)
    {
        if (RunIsShop()) foreach (var keeper in FindObjectsOfType<ShopKeeper>()) keeper.PlayerShotGun(_player);
    }
    /// <summary>Grabbing an enemy with enough players overcharges them.</summary>
    public static bool EnemyOvercharge(PhysGrabObject _physGrabObject) => _physGrabObject.playerGrabbing.Count >= 4;

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");
    public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("Default", "PhysGrabObject");
    public static string LocaleGetCode() => UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
    /// <summary>
    /// The _time argument is ignored in this stub, and the cursor stays unlocked and visible until
    /// something locks it again. The game's version unlocks the cursor only for the given time.
    /// </summary>
    public static void CursorUnlock(float _time) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
    /// <summary>
    /// Movement here is read straight from the fixed W, A, S and D keys, giving -1, 0 or 1 on each
    /// axis. The game reads movement through its own input manager and its bindings.
    /// </summary>
    public static float InputMovementX() => (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
    public static float InputMovementY() => (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);

    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];
    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;
    public static int RunGetLevelsCompleted() => StatsManager.instance.runStats["level"];

    /// <summary>The torque that turns a body towards a rotation.</summary>
    public static Vector3 PhysFollowRotation(Transform transform, Quaternion targetRotation, Rigidbody rb, float strength)
    {
        var q = targetRotation * Quaternion.Inverse(transform.rotation);
        if (q.w < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
        float angle = 2f * MathF.Acos(Mathf.Clamp(q.w, -1f, 1f));
        var axis = new Vector3(q.x, q.y, q.z);
        if (axis.sqrMagnitude < 1e-8f) return -rb.angularVelocity;
        return axis.normalized * (angle * strength) - rb.angularVelocity;
    }
    public static Vector3 ClampDirection(Vector3 direction, Vector3 forward, float maxAngle) =>
        Vector3.Angle(forward, direction) <= maxAngle ? direction : Vector3.RotateTowards(forward, direction, maxAngle * Mathf.Deg2Rad, 0f);
}
