// Stand-in for namespaces of the game's assembly that the plugin names in using lines
// (the game's localization and its Klattersynth speech library).
namespace Localization { public static class LocalizationKeys { } }
namespace Strobotnik.Klattersynth
{
    // A speech voice: it says its scheduled lines one after another.
    public partial class Speech : UnityEngine.MonoBehaviour
    {
        internal bool talking;
        internal Queue<string> scheduled = new();
        float talkTimer;

        internal bool Busy => talking || scheduled.Count > 0;

        // The sound a listener would hear is written to the log: "[Speech] <voice>: <text>".
        internal void Schedule(string text) { scheduled.Enqueue(text ?? ""); UnityEngine.Debug.Log($"[Speech] {name}: {text}"); }

        void Update()
        {
            if (talking && (talkTimer -= UnityEngine.Time.deltaTime) <= 0f) talking = false;
            if (talking || scheduled.Count == 0) return;
            talkTimer = 0.2f + 0.06f * scheduled.Dequeue().Length;
            talking = true;
        }
    }
}
