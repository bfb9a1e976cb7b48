// Stand-in for the game's players: avatars, health, tumble, controller, death head, voice and text-to-speech, input, camera and chat.
using Photon.Pun;
using Strobotnik.Klattersynth;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerHealth playerHealth;
    public PlayerLocalCamera localCamera;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerExpression playerExpression;
    public PlayerCosmetics playerCosmetics;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public FlashlightController flashlightController;
    public RoomVolumeCheck RoomVolumeCheck;
    internal string steamID, playerName;
    internal bool isDisabled, deadSet, spawned, isTumbling, isGrounded, isSprinting, isCrouching, isCrawling, isSliding, voiceChatFetched;
    internal Dictionary<int, float> playerExpressions = new();
    internal PlayerDeathHead playerDeathHead;
    internal PlayerTumble tumble;
    internal PlayerVoiceChat voiceChat;
    internal PlayerHealthGrab healthGrab;
    internal PlayerPhysObjectStander physObjectStander;
    internal Collider playerCollider;
    internal Vector3 rbVelocityRaw, InputDirectionRaw;
    internal float investigateTimer, fallDamageResetTimer;
    internal bool overridePupilSizeActive;
    internal float overridePupilSizeTimer, overridePupilSizeMultiplierTarget = 1f;
    internal int overridePupilSizePrio;
    bool tumbleWingsPink, tumbleWingsOverride;
    float tumbleWingsOverrideTimer;
    bool upgradeTumbleWingsVisualsPink => tumbleWingsOverrideTimer > 0f ? tumbleWingsOverride : tumbleWingsPink;

    // The avatar prefab's parts are its children: the avatar links them in both directions.
    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (!instance && (!photonView || photonView.IsMine)) instance = this;
        playerCollider = GetComponent<Collider>();
        physGrabber = GetComponentInChildren<PhysGrabber>(true);
        playerHealth = GetComponentInChildren<PlayerHealth>(true);
        localCamera = GetComponentInChildren<PlayerLocalCamera>(true);
        PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>(true);
        playerExpression = GetComponentInChildren<PlayerExpression>(true);
        playerCosmetics = GetComponentInChildren<PlayerCosmetics>(true);
        playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
        flashlightController = GetComponentInChildren<FlashlightController>(true);
        RoomVolumeCheck = GetComponentInChildren<RoomVolumeCheck>(true);
        physObjectStander = GetComponentInChildren<PlayerPhysObjectStander>(true);
        playerDeathHead = GetComponentInChildren<PlayerDeathHead>(true);
        tumble = GetComponentInChildren<PlayerTumble>(true);
        voiceChat = GetComponentInChildren<PlayerVoiceChat>(true);
        healthGrab = GetComponentInChildren<PlayerHealthGrab>(true);
        voiceChatFetched = voiceChat;
        if (playerHealth) playerHealth.playerAvatar = this;
        if (physGrabber) physGrabber.playerAvatar = this;
        if (playerDeathHead) { playerDeathHead.playerAvatar = this; playerDeathHead.setup = true; if (playerDeathHead.gameObject != gameObject) playerDeathHead.gameObject.SetActive(false); }
        if (tumble) tumble.playerAvatar = this;
        if (physGrabber) physGrabber.playerAvatar = this;
        if (voiceChat) { voiceChat.playerAvatar = this; voiceChat.ttsVoice = GetComponentInChildren<TTSVoice>(true); }
        if (healthGrab) healthGrab.playerAvatar = this;
        if (physGrabber) physGrabber.playerAvatar = this;
        spawned = true;
    }

    void Update()
    {
        // Standing on ground: something solid other than the avatar's own parts right under the feet.
        isGrounded = Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.down, 0.2f).Any(h => !h.collider.transform.IsChildOf(transform));
        investigateTimer -= Time.deltaTime;
        fallDamageResetTimer -= Time.deltaTime;
        tumbleWingsOverrideTimer -= Time.deltaTime;
        overridePupilSizeTimer -= Time.deltaTime;
        if (GetComponent<Rigidbody>() is { } body && body) rbVelocityRaw = body.linearVelocity;
        // The local player's movement keys give the raw input direction (x right, z forward).
        if (PlayerController.instance && PlayerController.instance.playerAvatarScript == this)
            InputDirectionRaw = new Vector3((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f), 0f, (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
    }

    // Enemies within range of a noise go to investigate where it was made.
    internal void EnemyNoise(float range)
    {
        foreach (EnemyStateInvestigate enemy in FindObjectsOfType<EnemyStateInvestigate>())
            if (Vector3.Distance(enemy.transform.position, transform.position) <= range) enemy.Set(transform.position, false);
    }

    void MovementNoise(float range)
    {
        if (investigateTimer <= 0f) EnemyNoise(range);
    }

    public void Footstep() => MovementNoise(isSprinting ? 10f : isCrouching ? 2f : 5f);

    [PunRPC]
    public void LandRPC() => MovementNoise(10f);

    public void OverrideDisableEnemyInvestigate(float _time) => investigateTimer = _time;

    public void FallDamageResetSet(float _time) => fallDamageResetTimer = _time;

    public void OverrideTumbleWings(bool _pink, float _time)
    {
        tumbleWingsOverride = _pink;
        tumbleWingsOverrideTimer = _time;
    }

    public void ForceImpulse(Vector3 _force)
    {
        if (PlayerController.instance && PlayerController.instance.playerAvatarScript == this) PlayerController.instance.ForceImpulse(_force);
    }

    public void PlayerDeath(int enemyIndex)
    {
        if (!deadSet) photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex);
    }

    [PunRPC]
    public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        if (playerHealth) playerHealth.health = 0;
        if (tumble) tumble.TumbleSet(false, false, true);
        if (playerDeathHead) { playerDeathHead.transform.position = transform.position; playerDeathHead.Trigger(); }
    }

    public void Revive(bool _revivedByTruck)
    {
        if (deadSet) photonView.RPC("ReviveRPC", RpcTarget.All, _revivedByTruck);
    }

    [PunRPC]
    public void ReviveRPC(bool _revivedByTruck, PhotonMessageInfo _info)
    {
        if (!deadSet) return;
        if (playerDeathHead)
        {
            transform.position = playerDeathHead.transform.position;
            playerDeathHead.triggered = playerDeathHead.spectated = false;
            playerDeathHead.gameObject.SetActive(false);
        }
        deadSet = false;
        isDisabled = false;
        if (playerHealth) playerHealth.health = 1;
    }

    public void ChatMessageSend(string _message, string _locale = "") => photonView.RPC("ChatMessageSendRPC", RpcTarget.All, _message, _locale, true);

    [PunRPC]
    public void ChatMessageSendRPC(string _message, string _locale, bool _spoken, PhotonMessageInfo _info)
    {
        if (_spoken && voiceChat && voiceChat.ttsVoice) voiceChat.ttsVoice.StartSpeakingWithHighlight(_message);
    }

    [PunRPC]
    public void PlayerExpressionSetRPC(int _index, float _percent, PhotonMessageInfo _info) => playerExpressions[_index] = _percent;

    [PunRPC]
    public void PlayerExpressionStopRPC(int _index, PhotonMessageInfo _info) => playerExpressions.Remove(_index);

    [PunRPC]
    public void PlayerExpressionResetRPC(PhotonMessageInfo _info) => playerExpressions.Clear();
}

public partial class PlayerHealth : MonoBehaviour
{
    internal int health, maxHealth = 100;
    internal bool healthSet, godMode;
    internal float invincibleTimer;
    internal PlayerAvatar playerAvatar;
    public bool isMenuAvatar;

    void Start()
    {
        if (!healthSet) health = maxHealth;
        healthSet = true;
    }

    void Update() => invincibleTimer -= Time.deltaTime;

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (damage <= 0 || godMode || invincibleTimer > 0f || !playerAvatar || playerAvatar.deadSet) return;
        int now = Mathf.Max(savingGrace && health > 1 ? 1 : 0, health - damage);
        var view = GetComponent<PhotonView>();
        // A guest's own client applies his damage and reports it: the host's copy learns it from UpdateHealthRPC.
        if (SemiFunc.IsMultiplayer() && !view.IsMine)
            PhotonNetwork.As(view.Owner, () => { view.RPC("UpdateHealthRPC", RpcTarget.Others, now, maxHealth, true, hurtByHeal); if (now <= 0) playerAvatar.PlayerDeath(enemyIndex); });
        else if ((health = now) <= 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByHeal = false) =>
        GetComponent<PhotonView>().RPC("HurtOtherRPC", RpcTarget.All, damage, hurtPosition, savingGrace, enemyIndex, hurtByHeal);

    [PunRPC]
    public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByHeal, PhotonMessageInfo _info) =>
        Hurt(damage, savingGrace, enemyIndex, hurtByHeal);

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount > 0 && playerAvatar && !playerAvatar.deadSet) health = Mathf.Min(maxHealth, health + healAmount);
    }

    public void HealOther(int healAmount, bool effect) => Heal(healAmount, effect);

    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool hurtByHeal, PhotonMessageInfo _info)
    {
        health = healthNew;
        maxHealth = healthMax;
        healthSet = true;
    }

    public void SetMaterialRed() { }
}

public partial class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public HurtCollider hurtCollider;
    internal bool setup, isTumbling, isPlayerInputTriggered, tumbleOverride;
    internal float tumbleOverrideTimer, tumbleStunTimer, customGravityDisableTimer, lookAtCameraDisableTimer, overrideEnemyHurtTimer, impactHurtTimer;
    internal int impactHurtDamage, requestRevision;
    Rigidbody rb;

    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        hurtCollider = GetComponentInChildren<HurtCollider>(true);
        setup = true;
    }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        customGravityDisableTimer -= dt;
        lookAtCameraDisableTimer -= dt;
        overrideEnemyHurtTimer -= dt;
        impactHurtTimer -= dt;
        tumbleStunTimer -= dt;
        if (tumbleOverride && (tumbleOverrideTimer -= dt) <= 0f) { tumbleOverride = false; if (isTumbling && !isPlayerInputTriggered) TumbleSet(false, false, false); }
        if (playerAvatar) playerAvatar.isTumbling = isTumbling;
    }

    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _instant)
    {
        isTumbling = _isTumbling;
        isPlayerInputTriggered = _isTumbling && _playerInput;
        if (!_isTumbling && _instant) { tumbleOverride = false; tumbleOverrideTimer = 0f; tumbleStunTimer = 0f; }
        if (playerAvatar) playerAvatar.isTumbling = isTumbling;
    }

    public void TumbleRequest(bool _isTumbling, bool _playerInput) =>
        GetComponent<PhotonView>().RPC("TumbleRequestRPC", RpcTarget.All, _isTumbling, _playerInput, ++requestRevision);

    [PunRPC]
    public void TumbleRequestRPC(bool _isTumbling, bool _playerInput, int _revision, PhotonMessageInfo _info)
    {
        requestRevision = Mathf.Max(requestRevision, _revision);
        if (_isTumbling || !tumbleOverride) TumbleSet(_isTumbling, _playerInput, false);
    }

    public void TumbleForce(Vector3 _force) => GetComponent<PhotonView>().RPC("TumbleForceRPC", RpcTarget.All, _force);

    [PunRPC]
    public void TumbleForceRPC(Vector3 _force, PhotonMessageInfo _info)
    {
        if (rb) rb.AddForce(_force, ForceMode.Impulse);
    }

    public void TumbleTorque(Vector3 _torque) => GetComponent<PhotonView>().RPC("TumbleTorqueRPC", RpcTarget.All, _torque);

    [PunRPC]
    public void TumbleTorqueRPC(Vector3 _torque, PhotonMessageInfo _info)
    {
        if (rb) rb.AddTorque(_torque, ForceMode.Impulse);
    }

    public void TumbleOverrideTime(float _time) => GetComponent<PhotonView>().RPC("TumbleOverrideTimeRPC", RpcTarget.All, _time);

    [PunRPC]
    public void TumbleOverrideTimeRPC(float _time, PhotonMessageInfo _info)
    {
        tumbleOverride = _time > 0f;
        tumbleOverrideTimer = _time;
    }

    [PunRPC]
    public void TumbleStunTimeRPC(float _time, PhotonMessageInfo _info) => tumbleStunTimer = _time;

    public void ImpactHurtSet(float _time, int _damage) => GetComponent<PhotonView>().RPC("ImpactHurtSetRPC", RpcTarget.All, _time, _damage);

    [PunRPC]
    public void ImpactHurtSetRPC(float _time, int _damage, PhotonMessageInfo _info)
    {
        impactHurtTimer = _time;
        impactHurtDamage = _damage;
    }

    public void OverrideEnemyHurt(float _time) => overrideEnemyHurtTimer = _time;

    public void DisableCustomGravity(float _time) => customGravityDisableTimer = _time;

    public void OverrideDisableLookAtCamera(float _time) => lookAtCameraDisableTimer = _time;

    // Hitting an enemy while tumbling hurts the tumbling player too.
    public void HitEnemy()
    {
        if (playerAvatar && playerAvatar.playerHealth) playerAvatar.playerHealth.Hurt(5, true);
    }
}

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    internal float EnergyStart = 40f, EnergyCurrent;
    Rigidbody rb;

    void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
        if (!playerAvatarScript) playerAvatarScript = GetComponentInParent<PlayerAvatar>() ?? PlayerAvatar.instance;
        EnergyCurrent = EnergyStart;
    }

    // The controller moves the local player's body.
    public void ForceImpulse(Vector3 force)
    {
        var body = rb ? rb : playerAvatarScript ? playerAvatarScript.GetComponent<Rigidbody>() : null;
        if (body) body.AddForce(force, ForceMode.Impulse);
    }
}

public partial class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    internal bool setup, triggered, spectated;
    internal float triggeredTimer, spectatedJumpChargeAmount, spectatedJumpChargeAmountMax = 1f;
    internal Vector3 triggeredPosition;

    public void Trigger()
    {
        gameObject.SetActive(true);
        triggered = true;
        triggeredTimer = 2f;
        triggeredPosition = transform.position;
        spectated = playerAvatar && playerAvatar == PlayerAvatar.instance;
    }

    public void Revive()
    {
        if (triggered && playerAvatar) playerAvatar.Revive(false);
    }

    // While spectated, holding jump charges the head's hop, released as an upward push.
    void Update()
    {
        if (triggeredTimer > 0f) triggeredTimer -= Time.deltaTime;
        if (!triggered || !spectated) return;
        if (InputManager.instance && InputManager.instance.KeyHold(InputKey.Jump))
        {
            spectatedJumpChargeAmount += Time.deltaTime;
            spectatedJumpChargeAmount = Mathf.Min(spectatedJumpChargeAmount, spectatedJumpChargeAmountMax);
        }
        else if (spectatedJumpChargeAmount > 0f)
        {
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb) rb.AddForce(Vector3.up * (5f * spectatedJumpChargeAmount), ForceMode.Impulse);
            spectatedJumpChargeAmount = 0f;
        }
    }
}

public partial class PlayerVoiceChat : MonoBehaviour
{
    public TTSVoice ttsVoice;
    internal PlayerAvatar playerAvatar;
    internal float clipLoudness, clipLoudnessNoTTS, clipLoudnessTTS, overrideAddToClipLoudness, investigateTimer;

    // A loud voice makes enemies investigate, farther when loud, nearer when crouching.
    void Update()
    {
        clipLoudnessTTS = ttsVoice && ttsVoice.isSpeaking ? 0.1f : 0f;
        clipLoudness = clipLoudnessNoTTS + clipLoudnessTTS + overrideAddToClipLoudness;
        if (investigateTimer > 0f) { investigateTimer -= Time.deltaTime; return; }
        if (!playerAvatar) return;
        float range = playerAvatar.isCrouching
            ? clipLoudness > 0.05f ? 10f : clipLoudness > 0.025f ? 5f : 0f
            : clipLoudness > 0.05f ? 20f : clipLoudness > 0.025f ? 10f : 0f;
        if (range <= 0f) return;
        playerAvatar.EnemyNoise(range);
        investigateTimer = 1f;
    }

    public void OverrideDisableEnemyInvestigate(float _time) => investigateTimer = _time;
}

public partial class TTSVoice : MonoBehaviour
{
    internal bool isSpeaking;
    internal Speech[] voices;

    void Awake()
    {
        voices = GetComponents<Speech>();
        if (voices.Length == 0) voices = new[] { gameObject.AddComponent<Speech>() };
    }

    public void StartSpeakingWithHighlight(string _text)
    {
        voices[0].Schedule(_text);
        isSpeaking = true;
    }

    void Update() => isSpeaking = voices.Any(v => v && v.Busy);
}

public enum InputKey { Jump, Crouch, Sprint, Interact, Grab, Rotate, Tumble, Inventory1, Inventory2, Inventory3, Chat, Menu }

public partial class InputManager : MonoBehaviour
{
    public static InputManager instance;
    static readonly Dictionary<InputKey, KeyCode> keys = new()
    {
        [InputKey.Jump] = KeyCode.Space, [InputKey.Crouch] = KeyCode.LeftControl, [InputKey.Sprint] = KeyCode.LeftShift,
        [InputKey.Interact] = KeyCode.E, [InputKey.Grab] = KeyCode.Mouse0, [InputKey.Rotate] = KeyCode.Mouse1, [InputKey.Tumble] = KeyCode.Q,
        [InputKey.Inventory1] = KeyCode.Alpha1, [InputKey.Inventory2] = KeyCode.Alpha2, [InputKey.Inventory3] = KeyCode.Alpha3,
        [InputKey.Chat] = KeyCode.T, [InputKey.Menu] = KeyCode.Escape,
    };
    float disableTimer;
    List<InputKey> disableExcept = new();

    void Awake() => instance = this;

    void Update() => disableTimer -= Time.deltaTime;

    bool Enabled(InputKey key) => disableTimer <= 0f || disableExcept.Contains(key);

    public bool KeyDown(InputKey key) => Enabled(key) && Input.GetKeyDown(keys[key]);

    public bool KeyHold(InputKey key) => Enabled(key) && Input.GetKey(keys[key]);

    public void DisableControlsExcept(float time, List<InputKey> exceptKeys)
    {
        disableTimer = time;
        disableExcept = exceptKeys ?? new();
    }
}

public partial class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    internal float aimStopTimer;

    void Awake() => Instance = this;

    void Update() => aimStopTimer -= Time.deltaTime;

    public void OverrideAimStop() => aimStopTimer = 0.2f;
}

public partial class CameraNoise : MonoBehaviour
{
    public static CameraNoise Instance;

    void Awake() => Instance = this;
}

public partial class CursorManager : MonoBehaviour
{
    public static CursorManager instance;

    void Awake() => instance = this;
}

public partial class ChatManager : MonoBehaviour
{
    public enum ChatState { Inactive, Active }
    public static ChatManager instance;
    public ChatState chatState;

    void Awake() => instance = this;

    public bool StateIsActive() => chatState == ChatState.Active;
}

// The socket other players grab to share their health with this player.
public partial class PlayerHealthGrab : MonoBehaviour
{
    internal PlayerAvatar playerAvatar;
    StaticGrabObject staticGrabObject;
    float grabbingTimer;

    void Awake() => staticGrabObject = GetComponent<StaticGrabObject>();

    void Update()
    {
        if (!staticGrabObject || !playerAvatar || !playerAvatar.playerHealth || staticGrabObject.playerGrabbing.Count == 0) { grabbingTimer = 0f; return; }
        if ((grabbingTimer += Time.deltaTime) < 1f) return;
        grabbingTimer = 0f;
        foreach (PhysGrabber grabber in staticGrabObject.playerGrabbing)
        {
            PlayerAvatar donor = grabber ? grabber.playerAvatar : null;
            if (!donor || donor == playerAvatar || !donor.playerHealth || donor.playerHealth.health <= 10) continue;
            if (playerAvatar.playerHealth.health >= playerAvatar.playerHealth.maxHealth) break;
            donor.playerHealth.HurtOther(10, Vector3.zero, false, -1, true);
            playerAvatar.playerHealth.HealOther(10, true);
        }
    }
}

public partial class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public partial class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;

    void Awake() { if (!VisionTransform) VisionTransform = transform; }
}

public partial class PlayerExpression : MonoBehaviour
{
    public class Expression { public string expressionName; }
    public List<Expression> expressions = new();
}

public partial class PlayerCosmetics : MonoBehaviour
{
    internal List<int> cosmeticEquippedRaw = new();
}

public partial class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform bodyTopFlatTransform;
}

public partial class FlashlightController : MonoBehaviour
{
    public Transform FollowTransformClient;
    void Awake() { if (!FollowTransformClient) FollowTransformClient = transform; }
}

public partial class PlayerPhysObjectStander : MonoBehaviour
{
    internal List<PhysGrabObject> physGrabObjects = new();
}

public partial class PlayerAvatarCollision : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
}

public partial class PlayerPhysPusher : MonoBehaviour
{
    public PlayerAvatar Player;
}

public partial class PlayerTrigger : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
}

public partial class PlayerAccess : MonoBehaviour { }
