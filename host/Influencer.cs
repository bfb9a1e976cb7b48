// Host commands for the Influencer's walkie-talkie jobs: a player throws what he holds, a player speaks aloud, an enemy that walks by NavMesh.
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>`toss NAME [up|down]`: the player throws what he holds, aiming up (or down; forward without either).</summary>
    [Command("toss")]
    void InfToss(string[] a)
    {
        var grabber = Find(a[0]).physGrabber;
        var held = grabber.grabbedPhysGrabObject ?? throw new ArgumentException(a[0] + " holds nothing");
        // He holds it still before him for a moment, then swings it up (or down) as he lets go.
        for (int i = 0; i < 50; i++) { grabber.physGrabPointPullerPosition = held.centerPoint + grabber.transform.forward * 0.5f; Frame(); }
        grabber.physGrabPointPullerPosition = held.centerPoint + grabber.transform.forward * 0.5f + Vector3.up * (a.Length < 2 ? 0f : a[1] == "up" ? 1f : -1f);
        held.Throw(grabber);
        LetGo(grabber);
        Frame();
    }

    /// <summary>`speak NAME SECONDS [LOUDNESS]`: the player speaks aloud into his microphone (loudness 0.1) for that long.</summary>
    [Command("speak")]
    void InfSpeak(string[] a)
    {
        var voice = Find(a[0]).voiceChat;
        float end = Time.time + Number(a[1]);
        while (Time.time < end) { voice.clipLoudnessNoTTS = a.Length > 2 ? Number(a[2]) : 0.1f; Frame(); }
        voice.clipLoudnessNoTTS = 0f;
        Frame();
    }

    /// <summary>`walker NAME X Y Z`: an enemy that walks by NavMesh (as `enemy NAME 100 X Y Z`) spawns there.</summary>
    [Command("walker")]
    void InfWalker(string[] a)
    {
        SpawnEnemy(new[] { a[0], "100", a[1], a[2], a[3] });
        var enemy = FindEnemy(a[0]).Enemy;
        enemy.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
        enemy.NavMeshAgent = enemy.gameObject.AddComponent<EnemyNavMeshAgent>();
        Frame();
    }
}
