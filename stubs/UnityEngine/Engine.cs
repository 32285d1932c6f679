// Stand-in for Unity's player loop and its services: the frame step (EngineLoop), Time, Invoke timers,
// coroutines, deferred Destroy, Instantiate's cloning, Debug and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public static class Time
{
    public static float deltaTime { get; internal set; } = 0.02f;
    public static float time { get; internal set; }
    public static double timeAsDouble { get; internal set; }
    public static int frameCount { get; internal set; }
}

// The frame step: the host and the tests call Step once per frame.
public static class EngineLoop
{
    internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
    internal static readonly List<Timer> s_timers = new List<Timer>();
    internal static readonly List<Routine> s_routines = new List<Routine>();
    internal static readonly List<(Object obj, double due)> s_destroyQueue = new List<(Object, double)>();
    const double Slack = 1e-6;   // float delays against the double clock

    // One frame, in Unity's order: Start of scripts not yet started, Update, Invoke timers and coroutines,
    // LateUpdate, then the destruction that Destroy asked for.
    public static void Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.timeAsDouble += deltaTime;
        Time.time = (float)Time.timeAsDouble;
        Time.frameCount++;
        s_behaviours.RemoveAll(b => b.m_destroyed);
        var frame = s_behaviours.ToArray();
        foreach (var b in frame.Where(b => !b.m_started && !b.m_destroyed && b.isActiveAndEnabled))
        {
            b.m_started = true;
            Messages.Send(b, "Start");
        }
        Run(frame, "Update");
        RunTimers();
        foreach (var r in s_routines.ToArray())
        {
            if (r.m_owner.m_destroyed) r.Stop();
            else if (r.Ready()) r.Advance();
        }
        Run(frame, "LateUpdate");
        for (int pass = 0; pass < 8; pass++)
        {
            var due = s_destroyQueue.Where(Due).ToArray();
            if (due.Length == 0) break;
            s_destroyQueue.RemoveAll(Due);
            foreach (var d in due) Object.DestroyImmediate(d.obj);
        }
    }
    static bool Due((Object obj, double due) d) => d.due <= Time.timeAsDouble + Slack;

    static void Run(MonoBehaviour[] frame, string message)
    {
        foreach (var b in frame)
        {
            if (b.m_started && !b.m_destroyed && b.isActiveAndEnabled) Messages.Send(b, message);
        }
    }

    internal sealed class Timer
    {
        public MonoBehaviour m_owner;
        public string m_method;
        public double m_due;
        public float m_repeat;
    }

    internal static void AddTimer(MonoBehaviour owner, string method, float delay, float repeat)
        => s_timers.Add(new Timer { m_owner = owner, m_method = method, m_due = Time.timeAsDouble + delay, m_repeat = repeat });

    // Due timers call their method (a repeating one as often as its period fits); a destroyed owner drops them.
    static void RunTimers()
    {
        s_timers.RemoveAll(t => t.m_owner.m_destroyed);
        foreach (var t in s_timers.ToArray())
        {
            for (int n = 0; t.m_due <= Time.timeAsDouble + Slack && n < 100 && s_timers.Contains(t) && !t.m_owner.m_destroyed; n++)
            {
                if (t.m_repeat > 0f) t.m_due += t.m_repeat;
                else s_timers.Remove(t);
                if (Messages.Find(t.m_owner.GetType(), t.m_method) == null)
                {
                    Debug.LogError("Trying to Invoke method: " + t.m_owner.GetType().Name + "." + t.m_method + " couldn't be called.");
                }
                else Messages.Send(t.m_owner, t.m_method);
            }
        }
    }

    // A running coroutine: a stack of enumerators (nested ones on top) and what the top one waits for.
    internal sealed class Routine
    {
        public readonly MonoBehaviour m_owner;
        public readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        public readonly Coroutine m_handle = new Coroutine();
        int m_frame;
        double m_resumeAt;
        Coroutine m_waitFor;

        public Routine(MonoBehaviour owner, IEnumerator e)
        {
            m_owner = owner;
            m_stack.Push(e);
        }

        public bool Ready() => Time.frameCount > m_frame && Time.timeAsDouble >= m_resumeAt - Slack && (m_waitFor == null || m_waitFor.m_done);

        public void Stop()
        {
            m_handle.m_done = true;
            s_routines.Remove(this);
        }

        // Runs the top enumerator to its next yield: null waits a frame, WaitForSeconds the time, a Coroutine
        // its end, a nested enumerator runs on top.
        public void Advance()
        {
            m_waitFor = null;
            while (!m_handle.m_done)
            {
                if (m_owner.m_destroyed || m_stack.Count == 0)
                {
                    Stop();
                    return;
                }
                var top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Stop();
                    return;
                }
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                m_frame = Time.frameCount;
                if (top.Current is IEnumerator inner)
                {
                    m_stack.Push(inner);
                    continue;
                }
                if (top.Current is WaitForSeconds w) m_resumeAt = Time.timeAsDouble + w.m_Seconds;
                m_waitFor = top.Current as Coroutine;
                return;
            }
        }
    }
}

public class YieldInstruction { }
public sealed class Coroutine : YieldInstruction
{
    internal bool m_done;
}
public sealed class WaitForSeconds : YieldInstruction
{
    internal float m_Seconds;
    public WaitForSeconds(float seconds) => m_Seconds = seconds;
}

// Instantiate as Unity does: the hierarchy, each component's serialized fields, [Serializable] plain objects
// deep-copied, references into the cloned hierarchy pointed at the clones, all other references shared.
internal static class Cloner
{
    static readonly Assembly s_engine = typeof(Object).Assembly;
    static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

    /// <summary>
    /// Only a GameObject or a Component can be cloned here, and any other Object throws the
    /// null-object message, while Unity's Instantiate also copies assets such as a ScriptableObject
    /// or a Material.
    /// </summary>
    internal static GameObject Root(Object o) => o is GameObject g ? g : o is Component c ? c.gameObject
        : throw new ArgumentException("The Object you want to instantiate is null.");

    internal static Object Clone(Object original, Transform parent, Vector3 pos, Quaternion rot, bool world)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        var src = Root(original);
        var map = new Dictionary<Object, Object>();
        var root = CloneTree(src, map);
        root.name = src.name + "(Clone)";
        foreach (var pair in map.Where(p => p.Key is Component).ToArray()) CopyFields(pair.Key, pair.Value, map);
        var t = root.transform;
        if (parent) t.AttachTo(parent);
        if (world) t.SetPositionAndRotation(pos, rot);
        else (t.m_localPosition, t.localRotation) = (pos, rot);
        if (root.activeInHierarchy) root.ActivationChanged(true);
        return map[original];
    }

    // The objects and components, made without running any message yet.
    static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
    {
        var go = src.transform is RectTransform ? new GameObject(src.name, typeof(RectTransform)) : new GameObject(src.name);
        (go.m_activeSelf, go.layer, go.tag) = (src.m_activeSelf, src.layer, src.tag);
        map[src] = go;
        map[src.transform] = go.transform;
        foreach (var c in src.m_components.Where(c => !(c is Transform)))
        {
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);
            go.Attach(copy);
            map[c] = copy;
        }
        foreach (var ch in src.transform.m_children)
        {
            CloneTree(ch.gameObject, map).transform.AttachTo(go.transform);
        }
        return go;
    }

    // Fields that Unity would carry over: all native data of the engine's own types (their bookkeeping
    // is [NonSerialized]); for script types, public or [SerializeField] fields of serializable types.
    static FieldInfo[] Fields(Type type)
    {
        if (s_fields.TryGetValue(type, out var list)) return list;
        var found = new List<FieldInfo>();
        for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
#pragma warning disable SYSLIB0050 // Unity honours [NonSerialized], which the runtime keeps as this flag
                if ((f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
#pragma warning restore SYSLIB0050
                if (t.Assembly == s_engine ? !typeof(Delegate).IsAssignableFrom(f.FieldType)
                    : !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                      && Serializable(f.FieldType, true))
                {
                    found.Add(f);
                }
            }
        }
        return s_fields[type] = found.ToArray();
    }

    static bool Serializable(Type t, bool allowCollection)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        if (allowCollection && t.IsArray && t.GetArrayRank() == 1) return Serializable(t.GetElementType(), false);
        if (allowCollection && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0], false);
        if (t.IsValueType) return t.Assembly == s_engine || t.IsDefined(typeof(SerializableAttribute), false);
        return t.IsClass && !t.IsAbstract && !t.IsGenericType && t.Assembly != typeof(object).Assembly
            && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);
    }

    internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
    {
        foreach (var f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
    }

    static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
    {
        switch (v)
        {
            // A null field stays null in the clone; Unity's serializer instead gives a null field
            // of a [Serializable] class a new instance, and a null array an empty one.
            case null:
                return null;
            case Object o:
                return map != null && map.TryGetValue(o, out var c) ? c : o;
            case string _:
                return v;
            case Array a:
                var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                return arr;
            case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var list = (IList)Activator.CreateInstance(v.GetType());
                foreach (var item in l) list.Add(CopyValue(item, map, depth));
                return list;
        }
        var type = v.GetType();
        if (type.IsValueType || type.Assembly == s_engine || !Serializable(type, false)) return v;
        if (depth >= 10) return null;
        var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);
        CopyFields(v, copy, map, depth + 1);
        return copy;
    }
}

public static class Debug
{
    public static void Log(object message) => Console.Out.WriteLine("[Info   : Unity Log] " + message);
    public static void LogWarning(object message) => Console.Out.WriteLine("[Warning: Unity Log] " + message);
    public static void LogError(object message) => Console.Out.WriteLine("[Error  : Unity Log] " + message);
    public static void LogException(Exception exception) => LogError(exception);
}

public static class Resources
{
    // Every live object of the type: scene objects, prefabs and assets alike.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live().OfType<T>().ToArray();
}
