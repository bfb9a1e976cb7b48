// The host example: does what BepInEx's loader and the game do, so that the plugin's own code runs.
// It starts as BepInEx does (config folder, a GameObject, AddComponent<Plugin>()), builds what the
// game has while a level runs (a run, a generated level in its main state, the local player as host,
// other players by name), then reads one command a line. README lists the commands.
using BepInEx;
using GuestMedic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace GuestMedic.Host;

/// <summary>A host command written in any part of Host: `name args…`; the method takes the words after the name.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandAttribute(string name) : Attribute { public string Name { get; } = name; }

/// <summary>A part of the game's world that a part of Host builds before the plugin starts (items, level objects).</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class WorldAttribute : Attribute { }

public sealed partial class Host
{
    readonly Dictionary<string, PlayerAvatar> players = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<KeyCode> held = new();
    readonly List<(KeyCode key, int until)> timed = new();
    public Plugin Plugin { get; private set; }
    public PlayerAvatar Local { get; private set; }

    public static int Main(string[] args)
    {
        var host = new Host();
        if (args.Length > 1 && args[0] == "--mod") { host.Mods.Add(args[1]); args = args[2..]; }
        host.Start();
        var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;) host.Run(line);
        return 0;
    }

    /// <summary>BepInEx's part, then the game's: a running level with the local player as host.</summary>
    public void Start(string localName = "Host")
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        Resources.Assets.Clear();
        REPOLib.Modules.Items.AllItems.Clear();
        REPOLib.Modules.Valuables.AllValuables.Clear();
        PhotonNetwork.LocalPlayer.NickName = localName;
        PhotonNetwork.CurrentRoom = new Room();
        PhotonNetwork.CurrentRoom.Players[PhotonNetwork.LocalPlayer.ActorNumber] = PhotonNetwork.LocalPlayer;
        // BepInEx loads the plugin when the game starts (after optional mods asked for); the level loads after.
        LoadMods();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        var game = new GameObject("Game");
        game.AddComponent<PhotonView>();
        foreach (var type in new[] { typeof(GameManager), typeof(RunManager), typeof(GameDirector), typeof(RoundDirector), typeof(StatsManager),
            typeof(PunManager), typeof(ShopManager), typeof(MetaManager), typeof(AssetManager), typeof(EnemyDirector), typeof(ItemManager),
            typeof(Inventory), typeof(InputManager), typeof(CameraAim), typeof(CameraNoise), typeof(CursorManager), typeof(ChatManager), typeof(PlayerController) })
            game.AddComponent(type);
        GameManager.instance.gameMode = 1;
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Generate();
        foreach (var build in Parts<WorldAttribute>()) build.Method.Invoke(this, null);
        Local = AddPlayer(localName, PhotonNetwork.LocalPlayer);
        PlayerController.instance.playerAvatarScript = Local;
    }

    /// <summary>The game closes: the plugin's OnDestroy runs, then every object is gone.</summary>
    public void Stop()
    {
        UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
        Engine.Reset();
    }

    PlayerAvatar AddPlayer(string name, Player owner)
    {
        var root = new GameObject("Player " + name);
        root.transform.position = new Vector3(players.Count * 2f, 0f, 0f);
        root.AddComponent<Rigidbody>().useGravity = false;
        root.AddComponent<CapsuleCollider>().center = Vector3.up;
        root.AddComponent<PhotonView>().OwnerActorNr = owner.ActorNumber;
        root.AddComponent<PlayerHealth>();
        Child(root, "Grabber", typeof(PhotonView), typeof(PhysGrabber)).GetComponent<PhotonView>().OwnerActorNr = owner.ActorNumber;
        Child(root, "Camera", typeof(PlayerLocalCamera));
        Child(root, "Vision", typeof(PlayerVisionTarget)).transform.localPosition = Vector3.up * 1.5f; // the eyes
        var expression = Child(root, "Expression", typeof(PlayerExpression)).GetComponent<PlayerExpression>();
        // The plugin reads slot 3 as narrowed eyes, 4 as closed eyes and 6 as joy; wide eyes ("Crazy") and Angry by name.
        foreach (var n in new[] { "Angry", "Sad", "Crazy", "Narrowed", "Closed", "Tongue", "Happy" }) expression.expressions.Add(new PlayerExpression.Expression { expressionName = n });
        Child(root, "Cosmetics", typeof(PlayerCosmetics));
        Child(root, "Visuals", typeof(PlayerAvatarVisuals));
        // The flashlight (the hand that fires) is at chest height.
        Child(root, "Flashlight", typeof(FlashlightController)).transform.localPosition = Vector3.up;
        Child(root, "Room Check", typeof(RoomVolumeCheck));
        Child(root, "Stander", typeof(PlayerPhysObjectStander));
        var tumble = Child(root, "Tumble", typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject));
        tumble.GetComponent<PhotonView>().OwnerActorNr = owner.ActorNumber;
        Child(tumble, "Hurt Collider", typeof(HurtCollider)).SetActive(false);
        tumble.AddComponent<PlayerTumble>();
        Child(root, "Tumble Wings", typeof(ItemUpgradePlayerTumbleWingsLogic));
        Child(root, "Death Head", typeof(PhotonView), typeof(Rigidbody), typeof(SphereCollider), typeof(PhysGrabObject), typeof(PhysGrabObjectImpactDetector), typeof(PlayerDeathHead));
        Child(root, name, typeof(TTSVoice));
        Child(root, "Voice", typeof(PlayerVoiceChat));
        Child(root, "Health Grab", typeof(StaticGrabObject), typeof(PlayerHealthGrab));
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.steamID = owner.UserId;
        avatar.playerName = name;
        avatar.spawned = true;
        players[name] = avatar;
        return avatar;
    }

    static GameObject Child(GameObject root, string name, params Type[] types)
    {
        var go = new GameObject(name, types);
        go.transform.SetParent(root.transform, false);
        return go;
    }

    static IEnumerable<(System.Reflection.MethodInfo Method, T Attribute)> Parts<T>() where T : Attribute =>
        typeof(Host).GetMethods(Engine.Flags).Select(m => (m, m.GetCustomAttributes(typeof(T), false).OfType<T>().FirstOrDefault())).Where(p => p.Item2 != null);

    public PlayerAvatar Find(string name) => players.TryGetValue(name, out var p) ? p : throw new ArgumentException("no player " + name);

    /// <summary>One frame of the game: the keys held now, then the engine's frame, on the host's own client.</summary>
    public void Frame()
    {
        timed.RemoveAll(t => t.until < Time.frameCount + 1);
        Input.SetHeld(held.Concat(timed.Select(t => t.key)));
        held.Clear();
        PhotonNetwork.As(PhotonNetwork.LocalPlayer, Engine.Frame);
    }

    public void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

    /// <summary>Runs one command; '#' starts a comment.</summary>
    public void Run(string line)
    {
        int hash = line.IndexOf('#');
        var words = (hash >= 0 ? line[..hash] : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string rest = string.Join(' ', words.Skip(2));
        switch (words[0])
        {
            case "players":
                foreach (var name in words.Skip(1)) AddPlayer(name, PhotonNetwork.CurrentRoom.AddPlayer(name));
                break;
            case "frames": Frames(int.Parse(words[1])); break;
            case "wait": Frames((int)Math.Ceiling(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture) / Time.fixedDeltaTime)); break;
            case "key": held.Add(Enum.Parse<KeyCode>(words[1], true)); Frame(); Frame(); break;
            case "hold":
                timed.Add((Enum.Parse<KeyCode>(words[1], true), Time.frameCount + (int)Math.Ceiling(float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture) / Time.fixedDeltaTime)));
                break;
            case "click": GUI.Click(float.Parse(words[1]), float.Parse(words[2])); Frame(); break;
            case "chat": Chat(Find(words[1]), rest); break;
            case "screen": foreach (var text in GUI.Drawn) Console.WriteLine("[Screen] " + text); break;
            case "state": State(Find(words[1])); break;
            default:
                var command = Parts<CommandAttribute>().FirstOrDefault(p => p.Attribute.Name == words[0]).Method;
                if (command == null) Console.WriteLine("Unknown command: " + words[0]);
                // What a guest does runs on his own client: its RPCs reach the host as sent by him.
                else PhotonNetwork.As(words.Length > 1 && players.TryGetValue(words[1], out var actor) ? actor.photonView.Owner : PhotonNetwork.LocalPlayer,
                    () => command.Invoke(this, new object[] { words.Skip(1).ToArray() }));
                break;
        }
    }

    /// <summary>A chat line typed by a player: the local one sends it, another one's arrives by RPC.</summary>
    void Chat(PlayerAvatar avatar, string text)
    {
        if (avatar == Local) avatar.ChatMessageSend(text);
        else avatar.ChatMessageSendRPC(text, "", true, new PhotonMessageInfo(avatar.photonView.Owner, PhotonNetwork.ServerTimestamp, avatar.photonView));
        Frame();
    }

    void State(PlayerAvatar avatar)
    {
        var stats = StatsManager.instance;
        var upgrades = string.Join(", ", stats.dictionaryOfDictionaries.Where(d => d.Key.StartsWith("playerUpgrade"))
            .Select(d => (Name: d.Key["playerUpgrade".Length..], Level: d.Value.GetValueOrDefault(avatar.steamID))).Where(u => u.Level != 0).Select(u => $"{u.Name} {u.Level}"));
        // The panel's own row label names the player's role.
        string role = (string)typeof(Plugin).GetMethod("GrantedRoles", Engine.Flags).Invoke(Plugin, new object[] { avatar });
        Console.WriteLine($"[State] {avatar.playerName}: role{(role.Length > 0 ? role : " none")}; health {avatar.playerHealth.health}/{avatar.playerHealth.maxHealth}"
            + (avatar.deadSet ? " (dead)" : "") + "; upgrades " + (upgrades.Length > 0 ? upgrades : "none"));
    }
}
