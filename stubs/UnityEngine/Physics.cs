// Stand-in for Unity's physics (Rigidbody, colliders, Physics queries, Collision): rigidbodies
// move by their velocity each frame (gravity when useGravity), and the queries answer from the
// positions and sizes of the colliders that exist, as axis-aligned boxes.
namespace UnityEngine;

/// <summary>
/// The numbers here run 0 to 3; in Unity Impulse is 1, VelocityChange 2 and Acceleration 5, so
/// integer casts pick other modes.
/// </summary>
public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
[Flags]
public enum RigidbodyConstraints
{
    None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
    FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
}

public partial class Rigidbody : Component
{
    public Vector3 linearVelocity { get; set; }
    public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
    public Vector3 angularVelocity { get; set; }
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float linearDamping { get => drag; set => drag = value; }
    public float angularDrag { get; set; } = 0.05f;
    public float angularDamping { get => angularDrag; set => angularDrag = value; }
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public bool detectCollisions { get; set; } = true;
    public bool freezeRotation { get; set; }
    public float maxAngularVelocity { get; set; } = 7f;
    public RigidbodyConstraints constraints { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    public Vector3 centerOfMass { get; set; }
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    /// <summary>
    /// Bodies never sleep in this stub: IsSleeping is always false and WakeUp and Sleep do nothing,
    /// unlike Unity.
    /// </summary>
    public bool IsSleeping() => false;
    public void WakeUp() { }
    public void Sleep() { }
    /// <summary>
    /// Moves the body at once, while Unity applies the move during the next physics step.
    /// </summary>
    public void MovePosition(Vector3 p) => position = p;
    public void MoveRotation(Quaternion r) => rotation = r;
    public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (isKinematic) return;
        linearVelocity += mode switch
        {
            ForceMode.Force => force * (Time.fixedDeltaTime / mass),
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / mass,
            _ => force,
        };
    }
    public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);
    /// <summary>
    /// Torque is not divided by mass or inertia here, unlike Unity.
    /// </summary>
    public void AddTorque(Vector3 torque, ForceMode mode) { if (!isKinematic) angularVelocity += mode is ForceMode.Impulse or ForceMode.VelocityChange ? torque : torque * Time.fixedDeltaTime; }
    /// <summary>
    /// The position is ignored, so no torque results, unlike Unity.
    /// </summary>
    public void AddForceAtPosition(Vector3 force, Vector3 at, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
    /// <summary>
    /// The upwards modifier is ignored here; Unity uses it to lift the direction of the force.
    /// </summary>
    public void AddExplosionForce(float force, Vector3 at, float radius, float up = 0f, ForceMode mode = ForceMode.Force)
    {
        var d = position - at; if (d.magnitude > radius) return;
        AddForce(d.normalized * force * (1f - d.magnitude / radius), mode);
    }
    /// <summary>
    /// Angular velocity is ignored, so every point gets the linear velocity, unlike Unity.
    /// </summary>
    public Vector3 GetPointVelocity(Vector3 p) => linearVelocity;
    /// <summary>The velocity the body had when it last moved, before anything stopped it (for collision messages).</summary>
    internal Vector3 collisionVelocity;
    /// <summary>
    /// Unlike Unity, drag, constraints and angular velocity are never applied, the rotation never
    /// changes, and two bodies that both have rigidbodies do not stop each other.
    /// </summary>
    internal void Step()
    {
        collisionVelocity = linearVelocity;
        if (isKinematic) return;
        if (useGravity) linearVelocity += Physics.gravity * Time.fixedDeltaTime;
        // Solid static geometry (a collider with no rigidbody) carries a falling body that lands on it, and stops
        // a body that runs into it; the body stays touching it. What the body rests on does not stop it sliding.
        var own = GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == this).ToArray();
        var solid = Object.FindObjectsOfType<Collider>().Where(c => c.enabled && !c.isTrigger && !c.attachedRigidbody).ToArray();
        Collider[] Touching() => solid.Where(c => own.Any(o => o.bounds.Intersects(c.bounds))).ToArray();
        var before = Touching();
        var from = position;
        var centre = own.Length > 0 ? own[0].bounds.center : from;
        position += linearVelocity * Time.fixedDeltaTime;
        if (linearVelocity.y < 0f) Physics.Land(this);
        var into = Touching().Where(c => !before.Contains(c) || Vector3.Dot(linearVelocity, c.bounds.ClosestPoint(centre) - centre) > 1e-4f).ToArray();
        if (into.Length == 0) return;
        if (into.Any(before.Contains)) position = from;
        linearVelocity = Vector3.zero;
    }
}

public partial class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public PhysicsMaterial material { get; set; }
    public PhysicsMaterial sharedMaterial { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    internal virtual Vector3 Size => Vector3.one;
    internal virtual Vector3 Offset => Vector3.zero;
    /// <summary>
    /// An axis-aligned box that ignores rotation, whereas Unity's bounds enclose the rotated shape;
    /// a sphere is also scaled per axis rather than by its largest axis.
    /// </summary>
    public Bounds bounds => new(transform.TransformPoint(Offset), Vector3.Scale(Size, Abs(transform.lossyScale)));
    static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
    public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
    public bool Raycast(Ray ray, out RaycastHit hit, float max) => Physics.Intersect(this, ray.origin, ray.direction, max, out hit);
}
public partial class BoxCollider : Collider
{
    public Vector3 size { get; set; } = Vector3.one;
    public Vector3 center { get; set; }
    internal override Vector3 Size => size;
    internal override Vector3 Offset => center;
}
public partial class SphereCollider : Collider
{
    public float radius { get; set; } = 0.5f;
    public Vector3 center { get; set; }
    internal override Vector3 Size => Vector3.one * (radius * 2f);
    internal override Vector3 Offset => center;
}
public partial class CapsuleCollider : Collider
{
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public Vector3 center { get; set; }
    /// <summary>
    /// The direction is ignored: Size always stands the capsule along Y.
    /// </summary>
    public int direction { get; set; } = 1;
    internal override Vector3 Size => new(radius * 2f, MathF.Max(height, radius * 2f), radius * 2f);
    internal override Vector3 Offset => center;
}
public partial class MeshCollider : Collider
{
    public bool convex { get; set; }
    public Mesh sharedMesh { get; set; }
    internal override Vector3 Size => sharedMesh?.bounds.size ?? Vector3.one;
    internal override Vector3 Offset => sharedMesh?.bounds.center ?? Vector3.zero;
}
public partial class Mesh : Object { public Bounds bounds { get; set; } = new(Vector3.zero, Vector3.one); }
public partial class PhysicsMaterial : Object { public float bounciness { get; set; } public float dynamicFriction { get; set; } public float staticFriction { get; set; } }

public partial struct Ray
{
    public Vector3 origin, direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    public Vector3 GetPoint(float d) => origin + direction * d;
}

public partial struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider?.transform;
    public Rigidbody rigidbody => collider?.attachedRigidbody;
}

public partial struct ContactPoint
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public Collider thisCollider { get; set; }
    public Collider otherCollider { get; set; }
    public float separation { get; set; }
}

public partial class Collision
{
    public Collider collider { get; set; }
    public Vector3 relativeVelocity { get; set; }
    public Vector3 impulse { get; set; }
    public ContactPoint[] contacts { get; set; } = Array.Empty<ContactPoint>();
    public int contactCount => contacts.Length;
    public ContactPoint GetContact(int i) => contacts[i];
    public GameObject gameObject => collider?.gameObject;
    public Transform transform => collider?.transform;
    public Rigidbody rigidbody => collider?.attachedRigidbody;
}

public partial struct LayerMask
{
    public int value;
    public static implicit operator int(LayerMask m) => m.value;
    public static implicit operator LayerMask(int v) => new() { value = v };
    static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
    /// <summary>
    /// An unknown name gives a number from 8 to 27 derived from its hash here, whereas Unity
    /// returns -1.
    /// </summary>
    public static int NameToLayer(string name) { int i = Array.IndexOf(layers, name); return i >= 0 ? i : (Math.Abs(name.GetHashCode()) % 20) + 8; }
    public static string LayerToName(int layer) => layer < layers.Length ? layers[layer] : "";
    public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
}

public static partial class Physics
{
    public const int DefaultRaycastLayers = -5;
    public const int AllLayers = -1;
    public const int IgnoreRaycastLayer = 4;
    public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
    static readonly HashSet<(Collider, Collider)> ignored = new();

    static readonly HashSet<(Collider, Collider)> touching = new();
    static Physics() => Engine.PhysicsStep += () => { foreach (var rb in Object.FindObjectsOfType<Rigidbody>()) rb.Step(); Contacts(); };

    /// <summary>Sends OnCollisionEnter/Stay/Exit (OnTrigger* for triggers) to both sides of each pair
    /// of overlapping colliders of which at least one has a rigidbody.</summary>
    static void Contacts()
    {
        var all = Object.FindObjectsOfType<Collider>().Where(c => c.enabled).ToArray();
        var now = new HashSet<(Collider, Collider)>();
        for (int i = 0; i < all.Length; i++)
            for (int j = i + 1; j < all.Length; j++)
            {
                Collider a = all[i], b = all[j];
                if (a.attachedRigidbody == null && b.attachedRigidbody == null || a.attachedRigidbody == b.attachedRigidbody) continue;
                if (GetIgnoreCollision(a, b) || !a.bounds.Intersects(b.bounds)) continue;
                now.Add((a, b));
            }
        // A new contact gets its Enter, and like every contact its Stay, in the same step.
        foreach (var pair in now) { if (!touching.Contains(pair)) Send(pair, "Enter"); Send(pair, "Stay"); }
        foreach (var pair in touching.Where(p => !now.Contains(p)).ToList()) Send(pair, "Exit");
        touching.Clear(); touching.UnionWith(now);
    }

    /// <summary>A falling body comes to rest on top of solid ground it reaches (an enabled, non-trigger collider without a
    /// rigidbody): its downward motion stops, its sideways motion goes on.</summary>
    internal static void Land(Rigidbody rb)
    {
        var own = rb.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == rb).ToArray();
        foreach (var ground in Object.FindObjectsOfType<Collider>().Where(g => g.enabled && !g.isTrigger && g.attachedRigidbody == null))
            foreach (var c in own)
                if (c.bounds.Intersects(ground.bounds))
                {
                    rb.position += Vector3.up * (ground.bounds.max.y - c.bounds.min.y);
                    rb.linearVelocity = new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z);
                    rb.angularVelocity = Vector3.zero;
                    return;
                }
    }

    static void Send((Collider a, Collider b) pair, string phase)
    {
        foreach (var (self, other) in new[] { (pair.a, pair.b), (pair.b, pair.a) })
        {
            if (!self || !other) continue;
            var target = self.attachedRigidbody ? self.attachedRigidbody.gameObject : self.gameObject;
            if (self.isTrigger || other.isTrigger) { target.SendMessage("OnTrigger" + phase, other); continue; }
            var point = self.bounds.ClosestPoint(other.bounds.center);
            var velocity = (other.attachedRigidbody ? other.attachedRigidbody.collisionVelocity : Vector3.zero) - (self.attachedRigidbody ? self.attachedRigidbody.collisionVelocity : Vector3.zero);
            target.SendMessage("OnCollision" + phase, new Collision
            {
                collider = other, relativeVelocity = velocity,
                contacts = new[] { new ContactPoint { point = point, normal = (self.bounds.center - point).normalized, thisCollider = self, otherCollider = other } },
            });
        }
    }

    static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) => Object.FindObjectsOfType<Collider>()
        .Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

    public static Collider[] OverlapSphere(Vector3 p, float r, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        => Colliders(mask, q).Where(c => c.bounds.SqrDistance(p) <= r * r).ToArray();
    public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        => Fill(OverlapSphere(p, r, mask, q), results);
    /// <summary>
    /// The rotation is ignored; Unity tests the oriented box.
    /// </summary>
    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion rotation = default, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        var box = new Bounds(center, halfExtents * 2f);
        return Colliders(mask, q).Where(c => c.bounds.Intersects(box)).ToArray();
    }
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion rotation = default, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        => Fill(OverlapBox(center, halfExtents, rotation, mask, q), results);
    /// <summary>
    /// Only the segment point nearest each collider's centre is tested, so a collider the capsule
    /// reaches elsewhere can be missed; Unity tests the whole capsule.
    /// </summary>
    public static Collider[] OverlapCapsule(Vector3 a, Vector3 b, float r, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        => Colliders(mask, q).Where(c => c.bounds.SqrDistance(ClosestOnSegment(a, b, c.bounds.center)) <= r * r).ToArray();
    static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p) { var d = b - a; float t = d.sqrMagnitude < 1e-9f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude); return a + d * t; }
    static int Fill(Collider[] found, Collider[] results) { int n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n; }

    internal static bool Intersect(Collider c, Vector3 origin, Vector3 dir, float max, out RaycastHit hit, float radius = 0f)
    {
        hit = default;
        var b = c.bounds; b.Expand(radius * 2f);
        dir = dir.normalized;
        float tmin = 0f, tmax = max; int axis = -1; float sign = 1f;
        for (int i = 0; i < 3; i++)
        {
            if (MathF.Abs(dir[i]) < 1e-8f) { if (origin[i] < b.min[i] || origin[i] > b.max[i]) return false; continue; }
            float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
            float s = -1f; if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
            if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
            tmax = MathF.Min(tmax, t2);
            if (tmin > tmax) return false;
        }
        // As in Unity, a cast does not detect a collider it starts inside.
        if (axis < 0) return false;
        var n = Vector3.zero; n[axis] = sign;
        hit = new RaycastHit { point = origin + dir * tmin, distance = tmin, normal = n, collider = c };
        return true;
    }

    /// <summary>
    /// Hits are sorted by distance here; Unity gives them in no set order.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        => Colliders(mask, q).Select(c => Intersect(c, origin, dir, max, out var h) ? h : (RaycastHit?)null).Where(h => h.HasValue).Select(h => h.Value).OrderBy(h => h.distance).ToArray();
    public static RaycastHit[] RaycastAll(Ray ray, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, max, mask, q);
    public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        var all = RaycastAll(origin, dir, max, mask, q); hit = all.FirstOrDefault(); return all.Length > 0;
    }
    public static bool Raycast(Vector3 origin, Vector3 dir, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(origin, dir, max, mask, q).Length > 0;
    public static bool Raycast(Ray ray, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hit, max, mask, q);
    public static bool Linecast(Vector3 a, Vector3 b, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, (b - a).magnitude, mask, q);
    public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, out hit, (b - a).magnitude, mask, q);
    /// <summary>
    /// The sphere is approximated by growing each box by the radius on every side, so corners are
    /// hit sooner than by a true sphere sweep in Unity.
    /// </summary>
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 dir, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        => Colliders(mask, q).Select(c => Intersect(c, origin, dir, max, out var h, radius) ? h : (RaycastHit?)null).Where(h => h.HasValue).Select(h => h.Value).OrderBy(h => h.distance).ToArray();
    public static RaycastHit[] SphereCastAll(Ray ray, float radius, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCastAll(ray.origin, radius, ray.direction, max, mask, q);
    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 dir, RaycastHit[] results, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        var all = SphereCastAll(origin, radius, dir, max, mask, q); int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
    }
    public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
    {
        var all = SphereCastAll(origin, radius, dir, max, mask, q); hit = all.FirstOrDefault(); return all.Length > 0;
    }
    /// <summary>
    /// Pairs set here are skipped only by the contact messages; Rigidbody.Step and Land still stop
    /// at them, whereas in Unity ignored pairs pass through each other.
    /// </summary>
    public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); } else { ignored.Remove((a, b)); ignored.Remove((b, a)); } }
    public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));
    public static void SyncTransforms() { }
}
