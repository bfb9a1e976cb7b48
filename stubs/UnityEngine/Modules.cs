// Stand-in for the smaller Unity modules the plugin names: Random, Resources, Application,
// scenes, navigation (NavMesh over open ground), events, localization and particle systems.
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class Random
    {
        /// <summary>
        /// The generator starts from a fixed seed, so every run gives the same sequence until
        /// InitState is called, unlike Unity, which seeds Random differently at each start.
        /// </summary>
        static System.Random rng = new(1234);
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 onUnitSphere => insideUnitSphere.normalized;
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Quaternion rotationUniform => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static partial class Resources
    {
        /// <summary>Host: objects that Resources.Load answers by path.</summary>
        public static readonly Dictionary<string, Object> Assets = new();
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var o) ? o as T : null;
        public static Object Load(string path) => Assets.TryGetValue(path, out var o) ? o : null;
        public static T[] LoadAll<T>(string path) where T : Object => Assets.Where(kv => kv.Key.StartsWith(path)).Select(kv => kv.Value).OfType<T>().ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public static partial class Application
    {
        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "persistent");
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = 50;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public partial class ParticleSystem : Component
    {
        public partial struct MainModule { public ParticleSystemScalingMode scalingMode { get; set; } }
        public MainModule main { get; } = new();
        public bool isPlaying { get; private set; }
        public bool isEmitting => isPlaying;
        public void Play() => isPlaying = true;
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => isPlaying = false;
        public void Clear() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name { get; set; }
        public int buildIndex { get; set; }
        public int handle => buildIndex;
        public bool IsValid() => name != null;
    }
    public static partial class SceneManager
    {
        static Scene active = new() { name = "Main", buildIndex = 1 };
        public static Scene GetActiveScene() => active;
        /// <summary>Host: a new scene becomes active.</summary>
        public static void SetActive(string name) => active = new Scene { name = name, buildIndex = active.buildIndex + 1 };
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public partial struct NavMeshHit { public Vector3 position { get; set; } public float distance { get; set; } public bool hit { get; set; } }
    public partial class NavMeshPath { public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid; public Vector3[] corners { get; internal set; } = Array.Empty<Vector3>(); }
    /// <summary>The stand-in's walkable surface is the open ground at y = 0 and above.</summary>
    public static partial class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var p = new Vector3(source.x, Math.Max(0f, source.y - Math.Min(maxDistance, source.y)), source.z);
            float d = Vector3.Distance(p, source);
            hit = new NavMeshHit { position = p, distance = d, hit = d <= maxDistance };
            return hit.hit;
        }
        public static bool Raycast(Vector3 a, Vector3 b, out NavMeshHit hit, int areaMask)
        {
            bool blocked = Physics.Linecast(a + Vector3.up * 0.5f, b + Vector3.up * 0.5f, out var h);
            hit = new NavMeshHit { position = blocked ? h.point : b, distance = blocked ? h.distance : Vector3.Distance(a, b), hit = blocked };
            return blocked;
        }
        public static bool CalculatePath(Vector3 a, Vector3 b, int areaMask, NavMeshPath path)
        {
            bool ok = SamplePosition(b, out _, 2f, areaMask);
            path.status = ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            path.corners = ok ? new[] { a, b } : Array.Empty<Vector3>();
            return ok;
        }
    }
    public partial class NavMeshAgent : Behaviour
    {
        public Vector3 destination { get; set; }
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        /// <summary>
        /// isOnNavMesh is fixed at true here, whereas Unity reports false for an agent that is not
        /// placed on a NavMesh.
        /// </summary>
        public bool isOnNavMesh => true;
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// hasPath here only compares the distance to the destination with stoppingDistance;
        /// Unity's hasPath tells whether the agent currently holds a computed path.
        /// </summary>
        public bool hasPath => (destination - transform.position).sqrMagnitude > stoppingDistance * stoppingDistance;
        public bool CalculatePath(Vector3 target, NavMeshPath path) => NavMesh.CalculatePath(transform.position, target, areaMask, path);
        public Vector3 velocity { get; set; }
        /// <summary>
        /// SetDestination only stores the target and always returns true, unlike Unity, which asks
        /// the NavMesh for a path and returns false when the destination cannot be requested.
        /// </summary>
        public bool SetDestination(Vector3 target) { destination = target; return true; }
        public void Warp(Vector3 p) => transform.position = p;
        public void ResetPath() => destination = transform.position;
    }
}

namespace UnityEngine.Events
{
    public partial class UnityEvent
    {
        readonly List<Action> listeners = new();
        public void AddListener(Action a) => listeners.Add(a);
        public void RemoveListener(Action a) => listeners.Remove(a);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke()
        {
            foreach (var a in listeners.ToList()) a();
            foreach (var (target, method) in persistent.ToList()) if (target) Engine.Call(target, method);
        }
    }
    public partial class UnityEvent<T>
    {
        readonly List<Action<T>> listeners = new();
        public void AddListener(Action<T> a) => listeners.Add(a);
        public void RemoveListener(Action<T> a) => listeners.Remove(a);
        public void Invoke(T v) { foreach (var a in listeners.ToList()) a(v); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Localization
{
    public partial struct LocaleIdentifier { public string Code { get; set; } }
    public partial class Locale : Object { public LocaleIdentifier Identifier { get; set; } }
}

namespace UnityEngine.Localization.Settings
{
    public static partial class LocalizationSettings
    {
        /// <summary>The game's language; the host sets "ja" for Japanese.</summary>
        public static Locale SelectedLocale { get; set; } = new() { Identifier = new LocaleIdentifier { Code = "en" } };
    }
}

namespace UnityEngine.Localization.Tables { public class StringTable : Object { } }
namespace UnityEngine.Serialization { [AttributeUsage(AttributeTargets.Field)] public sealed class FormerlySerializedAsAttribute(string oldName) : Attribute { public string oldName { get; } = oldName; } }
namespace Unity.Collections { public enum Allocator { None, Temp, TempJob, Persistent } }
