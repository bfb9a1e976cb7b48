// Stand-in for Unity's player loop: keeps the live objects, calls the message methods
// (Awake/OnEnable on AddComponent, Start before the first Update, then FixedUpdate, Update,
// LateUpdate, OnGUI each frame, OnDestroy on Destroy), runs coroutines and advances Time by a
// fixed step per frame. The host example calls Engine.Frame().
using System.Collections;
using System.Reflection;

namespace UnityEngine;

public static partial class Engine
{
    internal static readonly List<Object> objects = new();
    static readonly List<MonoBehaviour> behaviours = new();
    static readonly HashSet<MonoBehaviour> started = new();
    static readonly List<(Object obj, float at)> pendingDestroy = new();
    static readonly List<Routine> routines = new();
    /// <summary>Runs after FixedUpdate in each frame: the physics step (stand-ins hook it).</summary>
    public static event Action PhysicsStep;

    public const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    static readonly Dictionary<(Type, string, int), MethodInfo> methods = new();

    internal static object Call(Object target, string method, params object[] args)
    {
        var key = (target.GetType(), method, args.Length);
        if (!methods.TryGetValue(key, out var m))
        {
            for (var type = target.GetType(); m == null && type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                m = type.GetMethods(Flags | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
            methods[key] = m;
        }
        if (m == null) return null;
        try { return m.Invoke(target, args); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
    }

    internal static void Created(Component c)
    {
        if (c.transform.root.gameObject.asset) return;
        objects.Add(c);
        if (c is not MonoBehaviour b) return;
        behaviours.Add(b);
        if (b.gameObject.activeInHierarchy) { Call(b, "Awake"); if (b.enabled && !b.destroyed) Call(b, "OnEnable"); }
    }

    internal static IEnumerable<Object> Find(Type type, bool includeInactive) => objects.Where(o => !o.destroyed && type.IsInstanceOfType(o)
        && (includeInactive || o is not Component c || c.gameObject.activeInHierarchy)).ToList();

    internal static void Destroy(Object obj, float delay)
    {
        if (obj is null || obj.destroyed) return;
        if (delay > 0f) pendingDestroy.Add((obj, Time.time + delay));
        else pendingDestroy.Add((obj, -1f));
    }

    internal static void DestroyNow(Object obj)
    {
        if (obj is null || obj.destroyed) return;
        if (obj is GameObject g)
        {
            foreach (var child in g.transform.Walk().Skip(1).Select(t => t.gameObject).ToList()) DestroyNow(child);
            foreach (var c in g.components.Skip(1).ToList()) DestroyNow(c);
            g.transform.SetParent(null, false);
            g.transform.destroyed = true;
            objects.Remove(g.transform);
        }
        else if (obj is Transform t) { DestroyNow(t.gameObject); return; }
        else if (obj is Component comp)
        {
            if (comp is MonoBehaviour b && b.gameObject.activeInHierarchy) { if (b.enabled) Call(b, "OnDisable"); Call(b, "OnDestroy"); }
            if (comp is MonoBehaviour mb) { behaviours.Remove(mb); StopAll(mb); }
            comp.gameObject?.components.Remove(comp);
        }
        obj.destroyed = true;
        objects.Remove(obj);
    }

    /// <summary>A copy of the object's hierarchy, whose references into that hierarchy point at the
    /// copy's own parts; the copies' Awake runs once all of it is there.</summary>
    internal static Object Clone(Object original, Transform parent)
    {
        if (original is Component c) return ((GameObject)Clone(c.gameObject, parent)).GetComponent(c.GetType());
        // A non-GameObject object, such as a ScriptableObject, comes back as a new instance with
        // default fields, whereas Unity copies its serialized data.
        if (original is not GameObject g) return (Object)Activator.CreateInstance(original.GetType(), true);
        var map = new Dictionary<Object, Object>();
        var copy = Copy(g, parent, map, g.name + "(Clone)");
        if (parent == null) copy.transform.SetPositionAndRotation(g.transform.position, g.transform.rotation);
        foreach (var clone in map.Values.OfType<Component>())
            for (var t = clone.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(Flags | BindingFlags.DeclaredOnly))
                    if (f.GetValue(clone) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(clone, mapped);
                    else if (f.GetValue(clone) is Events.UnityEvent e) f.SetValue(clone, e.Copy(map));
        foreach (var clone in map.Values.OfType<Component>().Where(x => x is not Transform).ToList()) Created(clone);
        return copy;
    }

    static GameObject Copy(GameObject g, Transform parent, Dictionary<Object, Object> map, string name)
    {
        var copy = new GameObject(name) { layer = g.layer, tag = g.tag };
        copy.SetActive(g.activeSelf);
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = g.transform.localPosition;
        copy.transform.localRotation = g.transform.localRotation;
        copy.transform.localScale = g.transform.localScale;
        map[g] = copy; map[g.transform] = copy.transform;
        foreach (var comp in g.components.Skip(1).ToList())
        {
            var clone = (Component)Activator.CreateInstance(comp.GetType(), true);
            for (var t = comp.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(Flags | BindingFlags.DeclaredOnly)) f.SetValue(clone, Own(f.GetValue(comp), f.GetValue(clone)));
            clone.destroyed = false;
            copy.Attach(clone);
            map[comp] = clone;
        }
        foreach (Transform child in g.transform) Copy(child.gameObject, copy.transform, map, child.name);
        return copy;
    }

    /// <summary>A copy's own collections: lists and arrays are copied, other collections start as the new instance's own.</summary>
    static object Own(object value, object fresh) => value switch
    {
        Array a => a.Clone(),
        IList l when l.GetType().IsGenericType => Activator.CreateInstance(l.GetType(), l),
        ICollection => fresh,
        _ => value,
    };

    /// <summary>Makes a GameObject an asset (a prefab): it and its parts leave the scene, so they are
    /// neither found nor run; Instantiate makes live copies.</summary>
    public static void MakeAsset(GameObject g)
    {
        foreach (var t in g.transform.Walk().ToList())
        {
            t.gameObject.asset = true;
            objects.Remove(t.gameObject);
            foreach (var c in t.gameObject.components) { objects.Remove(c); if (c is MonoBehaviour b) behaviours.Remove(b); }
        }
    }

    /// <summary>Runs one frame: Start for new behaviours, FixedUpdate, physics, Update, coroutines,
    /// LateUpdate, OnGUI, then the destroys that fell due.</summary>
    public static void Frame()
    {
        Time.Advance();
        foreach (var b in Live()) if (started.Add(b)) Call(b, "Start");
        foreach (var b in Live()) Call(b, "FixedUpdate");
        PhysicsStep?.Invoke();
        foreach (var b in Live()) Call(b, "Update");
        RunRoutines();
        foreach (var b in Live()) Call(b, "LateUpdate");
        foreach (var pass in GUI.Passes())
        {
            Event.current = pass;
            foreach (var b in Live()) { GUI.ResetState(); Call(b, "OnGUI"); }
        }
        foreach (var (obj, at) in pendingDestroy.ToList())
            if (at <= Time.time) { pendingDestroy.Remove((obj, at)); DestroyNow(obj); }
    }

    static List<MonoBehaviour> Live() => behaviours.Where(b => b.isActiveAndEnabled).ToList();

    sealed class Routine
    {
        public MonoBehaviour owner; public Coroutine handle; public Stack<IEnumerator> stack = new(); public object wait;
    }

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var r = new Routine { owner = owner, handle = new Coroutine(routine) };
        r.stack.Push(routine);
        routines.Add(r);
        Step(r);
        return r.handle;
    }
    internal static void Stop(Coroutine c) => routines.RemoveAll(r => r.handle == c);
    internal static void Stop(IEnumerator e) => routines.RemoveAll(r => r.handle.routine == e);
    internal static void StopAll(MonoBehaviour owner) => routines.RemoveAll(r => r.owner == owner);

    static void RunRoutines()
    {
        foreach (var r in routines.ToList())
        {
            if (!r.owner) { routines.Remove(r); continue; }
            if (r.wait is WaitForSeconds w && Time.time < w.until) continue;
            if (r.wait is WaitForSecondsRealtime wr && Time.realtimeSinceStartup < wr.until) continue;
            if (r.wait is CustomYieldInstruction cy && cy.keepWaiting) continue;
            if (r.wait is Coroutine inner && routines.Any(x => x.handle == inner)) continue;
            Step(r);
        }
    }

    static void Step(Routine r)
    {
        while (r.stack.Count > 0)
        {
            bool more;
            try { more = r.stack.Peek().MoveNext(); }
            catch (Exception e) { Debug.LogException(e); routines.Remove(r); return; }
            if (!more) { r.stack.Pop(); continue; }
            var current = r.stack.Peek().Current;
            if (current is IEnumerator nested) { r.stack.Push(nested); continue; }
            if (current is WaitForSeconds w) w.until = Time.time + w.seconds;
            if (current is WaitForSecondsRealtime wr) wr.until = Time.realtimeSinceStartup + wr.seconds;
            // Any other yielded value, WaitForEndOfFrame and WaitForFixedUpdate included, resumes
            // on the next frame right after Update, not at the end of the frame or after the
            // physics step as in Unity.
            r.wait = current;
            return;
        }
        routines.Remove(r);
    }

    /// <summary>Forgets every object: a new scene for the next test.</summary>
    public static void Reset()
    {
        foreach (var o in objects.ToList()) o.destroyed = true;
        objects.Clear(); behaviours.Clear(); started.Clear(); pendingDestroy.Clear(); routines.Clear();
        Time.Reset();
    }
}

public static partial class Time
{
    static int frames;
    public static float fixedStep = 0.02f;
    public static float timeScale { get; set; } = 1f;
    /// <summary>
    /// A fixed step per frame instead of measured time: with the default 0.02 and timeScale 0.5,
    /// deltaTime is 0.01 while unscaledDeltaTime stays 0.02.
    /// </summary>
    public static float deltaTime => fixedStep * timeScale;
    public static float unscaledDeltaTime => fixedStep;
    public static float fixedDeltaTime { get => fixedStep; set => fixedStep = value; }
    public static float smoothDeltaTime => deltaTime;
    public static float time => (float)timeAsDouble;
    public static double timeAsDouble { get; private set; }
    public static float unscaledTime => (float)unscaledTimeAsDouble;
    public static double unscaledTimeAsDouble { get; private set; }
    public static float fixedTime => time;
    public static double fixedTimeAsDouble => timeAsDouble;
    public static float fixedUnscaledTime => unscaledTime;
    /// <summary>
    /// Simulated time in this stub, unlike Unity, where realtimeSinceStartup follows the wall clock
    /// even when frames are slow.
    /// </summary>
    public static float realtimeSinceStartup => unscaledTime;
    public static double realtimeSinceStartupAsDouble => unscaledTimeAsDouble;
    public static float timeSinceLevelLoad => time;
    public static int frameCount => frames;
    internal static void Advance() { frames++; timeAsDouble += deltaTime; unscaledTimeAsDouble += fixedStep; }
    internal static void Reset() { frames = 0; timeAsDouble = 0; unscaledTimeAsDouble = 0; timeScale = 1f; }
}

public partial class YieldInstruction { }
public sealed partial class Coroutine : YieldInstruction { internal readonly IEnumerator routine; internal Coroutine(IEnumerator r) => routine = r; }
public sealed partial class WaitForSeconds(float seconds) : YieldInstruction { internal readonly float seconds = seconds; internal float until; }
public sealed partial class WaitForSecondsRealtime(float time) { internal readonly float seconds = time; internal float until; }
public sealed partial class WaitForEndOfFrame : YieldInstruction { }
public sealed partial class WaitForFixedUpdate : YieldInstruction { }
public abstract partial class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public void Reset() { }
}
public sealed partial class WaitUntil(Func<bool> predicate) : CustomYieldInstruction { public override bool keepWaiting => !predicate(); }
public sealed partial class WaitWhile(Func<bool> predicate) : CustomYieldInstruction { public override bool keepWaiting => predicate(); }

public static partial class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.WriteLine("Error: " + message);
    public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    /// <summary>
    /// Both draw methods do nothing here; Unity draws the line in the Scene view.
    /// </summary>
    public static void DrawLine(Vector3 a, Vector3 b, Color c = default, float d = 0f) { }
    public static void DrawRay(Vector3 a, Vector3 dir, Color c = default, float d = 0f) { }
}
