// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform): a destroyed object equals null and is false in `if (obj)`;
// AddComponent calls Awake and OnEnable, Destroy calls OnDestroy. Frames run in Engine.cs.
using System.Collections;
using System.Reflection;

namespace UnityEngine;

public partial class Object
{
    static int nextId;
    readonly int id = ++nextId;
    internal bool destroyed;
    string objectName;
    public virtual string name { get => objectName ?? GetType().Name; set => objectName = value; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;
    public override int GetHashCode() => id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
    public override string ToString() => $"{name} ({GetType().Name})";
    static bool Alive(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b)
    {
        if (a is null || b is null || a.destroyed || b.destroyed) return !Alive(a) && !Alive(b);
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => Alive(o);

    public static void Destroy(Object obj) => Engine.Destroy(obj, 0f);
    public static void Destroy(Object obj, float delay) => Engine.Destroy(obj, delay);
    public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
    /// <summary>
    /// Does nothing in this stub; in Unity it keeps the object from being destroyed when a new
    /// scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object obj) { }
    public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        var copy = Engine.Clone(original, null);
        var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
        if (t) { t.position = position; t.rotation = rotation; }
        return (T)copy;
    }
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent);
    public static Object Instantiate(Object original) => Engine.Clone(original, null);
    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
    public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
    public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
    public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find(typeof(T), false).Cast<T>().ToArray();
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).Cast<T>().ToArray();
    public static Object[] FindObjectsOfType(Type type) => Engine.Find(type, false).ToArray();
    /// <summary>
    /// The sort mode is ignored here, so InstanceID does not sort the result as it does in Unity.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
}

public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
public enum FindObjectsSortMode { None, InstanceID }
public enum FindObjectsInactive { Exclude, Include }
public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

public sealed partial class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool asset;
    bool active = true;
    public GameObject() : this("New Game Object") { }
    public GameObject(string name, params Type[] types)
    {
        this.name = name;
        Engine.objects.Add(this);
        var t = new Transform();
        Attach(t);
        foreach (var type in types) AddComponent(type);
    }
    public Transform transform => (Transform)components[0];
    public GameObject gameObject => this;
    /// <summary>
    /// Always the active scene here, whereas Unity gives the scene the object belongs to.
    /// </summary>
    public UnityEngine.SceneManagement.Scene scene => UnityEngine.SceneManagement.SceneManager.GetActiveScene();
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool CompareTag(string t) => tag == t;
    public bool activeSelf => active;
    public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        // Unlike Unity, this calls OnEnable or OnDisable on every Behaviour, even disabled ones,
        // and never on those of child objects.
        foreach (var b in components.OfType<Behaviour>().ToList()) Engine.Call(b, value ? "OnEnable" : "OnDisable");
    }
    internal void Attach(Component c) { c.owner = this; components.Add(c); }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        Engine.Created(c);
        return c;
    }
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (component as Object); }
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    /// <summary>
    /// Inactive objects are searched too here, unlike Unity, which skips them by default.
    /// </summary>
    public Component GetComponentInChildren(Type type) => transform.Walk().Select(t => t.gameObject.GetComponent(type)).FirstOrDefault(c => c);
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive)
    {
        // includeInactive is ignored and inactive parents are searched, while Unity skips inactive
        // objects by default.
        for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null && (c as Object)) return c; }
        return default;
    }
    /// <summary>
    /// Inactive objects are included here; Unity leaves them out by default.
    /// </summary>
    public T[] GetComponentsInParent<T>() { var list = new List<T>(); for (var t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>()); return list.ToArray(); }
    public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
    {
        // The options are ignored, so no error is reported when nothing receives the message,
        // unlike RequireReceiver in Unity.
        foreach (var c in components.OfType<MonoBehaviour>().ToList()) Engine.Call(c, method, value == null ? Array.Empty<object>() : new[] { value });
    }
    /// <summary>
    /// Inactive objects can be found here, and the name is not read as a path, unlike Unity.
    /// </summary>
    public static GameObject Find(string name) => Engine.objects.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.name == name);
    /// <summary>
    /// Inactive objects are found too, whereas Unity returns only active ones.
    /// </summary>
    public static GameObject FindWithTag(string tag) => Engine.objects.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.tag == tag);
    public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.objects.OfType<GameObject>().Where(g => !g.destroyed && g.tag == tag).ToArray();
}

public partial class Component : Object
{
    internal GameObject owner;
    public GameObject gameObject => owner;
    public Transform transform => owner?.transform;
    public override string name { get => owner?.name ?? base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
    public string tag { get => owner.tag; set => owner.tag = value; }
    public bool CompareTag(string t) => owner.CompareTag(t);
    public T GetComponent<T>() => owner.GetComponent<T>();
    public Component GetComponent(Type type) => owner.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
    public T[] GetComponents<T>() => owner.GetComponents<T>();
    public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>();
    public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => owner.SendMessage(method, value, options);
}

public partial class Behaviour : Component
{
    bool on = true;
    public bool enabled
    {
        get => on;
        set { if (on == value) return; on = value; if (owner != null && owner.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable"); }
    }
    public bool isActiveAndEnabled => on && !destroyed && owner != null && owner.activeInHierarchy;
}

public partial class MonoBehaviour : Behaviour
{
    public bool useGUILayout { get; set; } = true;
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
    public void StopCoroutine(Coroutine routine) => Engine.Stop(routine);
    public void StopCoroutine(IEnumerator routine) => Engine.Stop(routine);
    public void StopAllCoroutines() => Engine.StopAll(this);
    public void Invoke(string method, float delay) => Engine.Start(this, Delayed(method, delay));
    /// <summary>
    /// Makes the same call as StopAllCoroutines, so it also stops coroutines, and StopAllCoroutines
    /// also cancels Invoke; in Unity the two are separate.
    /// </summary>
    public void CancelInvoke() => Engine.StopAll(this);
    IEnumerator Delayed(string method, float delay) { yield return new WaitForSeconds(delay); Engine.Call(this, method); }
    public static void print(object message) => Debug.Log(message);
}

public partial class Transform : Component, IEnumerable
{
    Transform parentTransform;
    readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent { get => parentTransform; set => SetParent(value); }
    public Transform root => parentTransform == null ? this : parentTransform.root;
    public int childCount => children.Count;
    public Transform GetChild(int i) => children[i];
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        var pos = position; var rot = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = p;
        p?.children.Add(this);
        if (worldPositionStays) { position = pos; rotation = rot; }
    }
    public void DetachChildren() { foreach (var c in children.ToList()) c.SetParent(null); }
    public Vector3 position
    {
        get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }
    public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var s = lossyScale; var v = Quaternion.Inverse(rotation) * (p - position);
        return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public void Translate(Vector3 d) => position += rotation * d;
    public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
    public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
    public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
    public void LookAt(Transform target) => LookAt(target.position);
    /// <summary>
    /// Matches direct children by name only; Unity also accepts a slash-separated path.
    /// </summary>
    public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentTransform) if (t == p) return true; return false; }
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    internal IEnumerable<Transform> Walk() { yield return this; foreach (var c in children.ToList()) foreach (var d in c.Walk()) yield return d; }
}

[AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrderAttribute(int order) : Attribute { public int order { get; } = order; }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent(Type type) : Attribute { public Type m_Type0 { get; } = type; }
[AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute(string tooltip) : Attribute { public string tooltip { get; } = tooltip; }
[AttributeUsage(AttributeTargets.Field)] public sealed class SpaceAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute(string header) : Attribute { public string header { get; } = header; }

public partial class UnityException : Exception { public UnityException() { } public UnityException(string message) : base(message) { } }
public partial class MissingComponentException : Exception { public MissingComponentException() { } public MissingComponentException(string message) : base(message) { } }
public partial class MissingReferenceException : Exception { public MissingReferenceException() { } public MissingReferenceException(string message) : base(message) { } }
