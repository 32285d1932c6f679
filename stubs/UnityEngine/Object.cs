// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject,
// with the lifecycle messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) found by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    // Every object made, in creation order (Resources.FindObjectsOfTypeAll, FindObjectsOfType); pruned now and then.
    static readonly List<Object> s_live = new List<Object>();
    static int s_nextId, s_deadCount;
    [NonSerialized] internal bool m_destroyed;
    [NonSerialized] int m_id;
    [NonSerialized] string m_name = "";

    public Object() => Register(this);
    static void Register(Object o)
    {
        o.m_id = ++s_nextId;
        s_live.Add(o);
    }
    internal static IEnumerable<Object> Live() => s_live.Where(o => !o.m_destroyed);

    public virtual string name
    {
        get => m_name;
        set => m_name = value;
    }
    public override string ToString() => name + " (" + GetType().FullName + ")";
    public override int GetHashCode() => m_id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;

    // Unity's null check: a destroyed object equals null.
    public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);

    internal void MarkDestroyed()
    {
        if (m_destroyed) return;
        m_destroyed = true;
        if (++s_deadCount > 256 && s_deadCount > s_live.Count / 2)
        {
            s_live.RemoveAll(o => o.m_destroyed);
            s_deadCount = 0;
        }
    }

    // Assets (materials, textures, meshes, scriptable objects) are copied member by member.
    protected virtual Object CloneAsset()
    {
        var copy = (Object)MemberwiseClone();
        Register(copy);
        return copy;
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => (T)Cloner.Clone(original, null, position, rotation, true);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        var t = Cloner.Root(original).transform;
        return (T)(worldPositionStays || !parent ? Cloner.Clone(original, parent, t.position, t.rotation, true)
            : Cloner.Clone(original, parent, t.localPosition, t.localRotation, false));
    }
    public static Object Instantiate(Object original)
    {
        if (original is GameObject || original is Component) return Instantiate(original, (Transform)null, true);
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        var copy = original.CloneAsset();
        copy.name = original.name + "(Clone)";
        return copy;
    }

    // Destroy is carried out at the end of the frame (or once its delay ran out), as in Unity.
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (obj) EngineLoop.s_destroyQueue.Add((obj, Time.timeAsDouble + t));
    }
    public static void DestroyImmediate(Object obj)
    {
        if (obj is GameObject go) go.DestroyHierarchy();
        else if (obj is Transform) throw new InvalidOperationException("Can't destroy Transform component of '" + obj.name + "'.");
        else if (obj is Component c) c.DestroyComponent();
        else obj?.MarkDestroyed();
    }
    // There is one scene and no scene loading: nothing to keep alive across loads.
    public static void DontDestroyOnLoad(Object target) { }

    // Scene objects: GameObjects and components on objects active in the hierarchy.
    public static T[] FindObjectsOfType<T>() where T : Object
        => Live().OfType<T>().Where(o => (o as GameObject ?? (o as Component)?.gameObject)?.activeInHierarchy == true).ToArray();
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        var so = (T)Activator.CreateInstance(typeof(T), true);
        Messages.Send(so, "Awake");
        Messages.Send(so, "OnEnable");
        return so;
    }
    // A copy carries the serialized fields, as Instantiate does in Unity.
    protected override Object CloneAsset()
    {
        var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
        Cloner.CopyFields(this, copy, null);
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new List<Component>();
    internal bool m_activeSelf = true, m_dying;
    internal Transform m_transform;
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        m_transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        Attach(m_transform);
        foreach (var t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
    }

    public Transform transform => m_transform;
    public bool activeSelf => m_activeSelf;
    public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

    internal void Attach(Component c)
    {
        c.m_gameObject = this;
        m_components.Add(c);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform) && !(m_transform is RectTransform)) return ReplaceTransform();
        if (typeof(Transform).IsAssignableFrom(type) || m_destroyed) return null;
        foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
        {
            if (!GetComponent(req.m_Type0)) AddComponent(req.m_Type0);
        }
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (activeInHierarchy) c.Activate(true);
        return c;
    }

    // UI and text components live on a RectTransform: swap the Transform for one, keeping place and children.
    RectTransform ReplaceTransform()
    {
        var old = m_transform;
        var rt = new RectTransform { m_localPosition = old.m_localPosition, m_localRotation = old.m_localRotation, m_localScale = old.m_localScale };
        rt.m_parent = old.m_parent;
        if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
        rt.m_children.AddRange(old.m_children);
        rt.m_children.ForEach(ch => ch.m_parent = rt);
        rt.m_gameObject = this;
        m_components[m_components.IndexOf(old)] = m_transform = rt;
        old.MarkDestroyed();
        return rt;
    }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
    // Parents are searched whether active or not (prefabs are kept inactive here).
    public T GetComponentInParent<T>(bool includeInactive = true) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = true)
    {
        var list = new List<T>();
        for (var t = m_transform; t != null; t = t.m_parent)
        {
            if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
        }
        return list.ToArray();
    }

    // This object and its descendants, depth first. Without includeInactive, descendants whose own active flag
    // is off are left out with their subtrees; the object searched from always counts, so prefabs (kept
    // inactive here, assets in Unity) are searched like Unity's prefab assets.
    internal IEnumerable<GameObject> Walk(bool includeInactive)
    {
        yield return this;
        foreach (var ch in m_transform.m_children.ToArray())
        {
            if (includeInactive || ch.gameObject.m_activeSelf)
            {
                foreach (var g in ch.gameObject.Walk(includeInactive)) yield return g;
            }
        }
    }

    public void SetActive(bool value)
    {
        if (m_activeSelf == value || m_destroyed) return;
        bool was = activeInHierarchy;
        m_activeSelf = value;
        if (activeInHierarchy != was) ActivationChanged(!was);
    }

    // Awake/OnEnable or OnDisable over the subtree whose activity changed; deactivation stops coroutines.
    internal void ActivationChanged(bool nowActive)
    {
        foreach (var c in m_components.ToArray()) c.Activate(nowActive);
        foreach (var ch in m_transform.m_children.ToArray())
        {
            if (ch.gameObject.m_activeSelf) ch.gameObject.ActivationChanged(nowActive);
        }
        if (!nowActive) EngineLoop.s_routines.Where(r => r.m_owner.m_gameObject == this).ToList().ForEach(r => r.Stop());
    }

    // OnDisable for the whole tree, then OnDestroy, then it is gone.
    internal void DestroyHierarchy()
    {
        if (m_destroyed || m_dying) return;
        m_dying = true;
        var all = Walk(true).ToArray();
        foreach (var b in all.SelectMany(g => g.m_components.OfType<Behaviour>()).ToArray()) b.Disable();
        foreach (var mb in all.SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToArray())
        {
            if (mb.m_awoken) Messages.Send(mb, "OnDestroy");
        }
        m_transform.DetachFromParent();
        foreach (var g in all)
        {
            g.m_components.ForEach(c => c.MarkDestroyed());
            g.MarkDestroyed();
        }
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject m_gameObject;
    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.m_transform;
    // Component names are their GameObject's.
    public override string name
    {
        get => m_gameObject?.name;
        set => m_gameObject.name = value;
    }

    internal virtual void Activate(bool active) { }

    internal void DestroyComponent()
    {
        if (m_destroyed) return;
        (this as Behaviour)?.Disable();
        if (this is MonoBehaviour mb && mb.m_awoken) Messages.Send(mb, "OnDestroy");
        m_gameObject.m_components.Remove(this);
        MarkDestroyed();
    }

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = true) => m_gameObject.GetComponentInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_enabled = true;
    [NonSerialized] internal bool m_awoken, m_enabledCalled;

    public bool isActiveAndEnabled => m_enabled && m_gameObject.activeInHierarchy;

    // Awake the first time the object is active; OnEnable/OnDisable follow "enabled and active in hierarchy".
    internal override void Activate(bool active)
    {
        if (active && !m_awoken)
        {
            m_awoken = true;
            OnAwake();
        }
        bool on = isActiveAndEnabled && !m_destroyed && !m_gameObject.m_dying;
        if (!m_awoken || on == m_enabledCalled) return;
        m_enabledCalled = on;
        if (on) OnEnabled();
        else OnDisabled();
    }
    internal void Disable()
    {
        if (!m_enabledCalled) return;
        m_enabledCalled = false;
        OnDisabled();
    }

    internal virtual void OnAwake() { }
    internal virtual void OnEnabled() { }
    internal virtual void OnDisabled() { }
}

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool m_started;

    internal override void OnAwake()
    {
        EngineLoop.s_behaviours.Add(this);
        Messages.Send(this, "Awake");
    }
    internal override void OnEnabled() => Messages.Send(this, "OnEnable");
    internal override void OnDisabled() => Messages.Send(this, "OnDisable");

    public void Invoke(string methodName, float time) => EngineLoop.AddTimer(this, methodName, time, -1f);
    public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddTimer(this, methodName, time, repeatRate);
    public bool IsInvoking(string methodName) => EngineLoop.s_timers.Any(t => t.m_owner == this && t.m_method == methodName);

    // Runs at once up to its first yield, then on the frame clock; only on an active object, as in Unity.
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (!gameObject.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
            return null;
        }
        var r = new EngineLoop.Routine(this, routine);
        EngineLoop.s_routines.Add(r);
        r.Advance();
        return r.m_handle;
    }
}

// Message methods by name over the class chain, private ones included; the most derived declaration wins.
internal static class Messages
{
    static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

    internal static MethodInfo Find(Type type, string name)
    {
        if (s_cache.TryGetValue((type, name), out var m)) return m;
        for (var t = type; t != null && m == null; t = t.BaseType)
        {
            m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethodDefinition);
        }
        return s_cache[(type, name)] = m;
    }

    // Exceptions are logged and the frame goes on, as in Unity; a Start that yields runs as a coroutine.
    internal static void Send(Object target, string name)
    {
        var m = Find(target.GetType(), name);
        try
        {
            if (m?.Invoke(target, null) is IEnumerator e && name == "Start") ((MonoBehaviour)target).StartCoroutine(e);
        }
        catch (TargetInvocationException ex)
        {
            Debug.LogException(ex.InnerException);
        }
    }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0;
    public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
}
