// Stand-in additions to the Unity engine for the game's physics and hazard classes: unclamped slerp, scroll input, persistent event listeners.
namespace UnityEngine
{
    public partial struct Quaternion
    {
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            if (Dot(a, b) < 0f) b = new(-b.x, -b.y, -b.z, -b.w);
            float cos = Math.Clamp(Dot(a, b), -1f, 1f), angle = MathF.Acos(cos), sin = MathF.Sin(angle);
            if (sin < 1e-5f) return new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t).normalized;
            float wa = MathF.Sin((1f - t) * angle) / sin, wb = MathF.Sin(t * angle) / sin;
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
        }
    }
    public static partial class Input
    {
        public static Vector2 mouseScrollDelta { get; set; }
    }
}

namespace UnityEngine.Events
{
    public partial class UnityEvent
    {
        readonly List<(Object Target, string Method)> persistent = new();
        /// <summary>Scene setup: a listener saved with the prefab, called by name on its target.</summary>
        public void AddPersistentListener(Object target, string method) => persistent.Add((target, method));
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].Target;
        public string GetPersistentMethodName(int index) => persistent[index].Method;
        /// <summary>The copy an instantiated prefab gets: its saved listeners point at the copy's own parts.</summary>
        internal UnityEvent Copy(Dictionary<Object, Object> map)
        {
            var copy = new UnityEvent();
            foreach (var (target, method) in persistent) copy.persistent.Add((target != null && map.TryGetValue(target, out var mapped) ? mapped : target, method));
            return copy;
        }
    }
}
