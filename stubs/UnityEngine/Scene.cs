// Stand-in for the engine's frame loop and globals: EngineLoop (host-facing), Time, Random, Debug, LayerMask, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class EngineLoop
{
    public const float DeltaTime = 0.05f;
    public static event Action Resetting;

    public static void Step()
    {
        World.Frame++;
        World.Objects.RemoveAll(g => g.destroyed);
        World.Behaviours.RemoveAll(b => b.destroyed);
        var all = World.Behaviours.ToArray();
        foreach (var b in all)
            if (!b.started && Runs(b) && (b.started = true) && b.Send("Start") is IEnumerator e) b.StartCoroutine(e);
        // FixedUpdate runs exactly once per Step here, before Update, unlike Unity, which runs it
        // zero or more times per frame to keep its own fixed timestep.
        Call(all, "FixedUpdate");
        Call(all, "Update");
        foreach (var c in World.Routines.ToArray()) if (!c.done && c.frame < World.Frame) c.Run();
        World.Routines.RemoveAll(c => c.done);
        Call(all, "LateUpdate");
    }
    static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;
    static void Call(MonoBehaviour[] all, string message) { foreach (var b in all) if (b.started && Runs(b)) b.Send(message); }

    // Destroys everything silently and clears all state, then lets the other stand-ins clear theirs.
    public static void Reset()
    {
        foreach (var g in World.Objects) foreach (var c in g.components) c.destroyed = g.destroyed = true;
        World.Objects.Clear();
        World.Behaviours.Clear();
        World.Routines.Clear();
        World.Version++;
        World.Frame = 0;
        SceneManagement.SceneManager.active = "";
        Random.InitState(0);
        Resetting?.Invoke();
    }
}

// Registries of the live scene. Code in this assembly may call World.Find<T>(false) for a shared array (do not modify it).
internal static class World
{
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<MonoBehaviour> Behaviours = new();
    internal static readonly List<Coroutine> Routines = new();
    internal static int Version, Frame;
    static int cached = -1;
    static readonly Dictionary<Type, Array>[] caches = { new(), new() };
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    // Components of type T (or GameObjects) of active objects, or of all objects; cached until the scene changes.
    internal static T[] Find<T>(bool inactive) where T : class
    {
        if (cached != Version) { Objects.RemoveAll(g => g.destroyed); caches[0].Clear(); caches[1].Clear(); cached = Version; }
        var cache = caches[inactive ? 1 : 0];
        if (cache.TryGetValue(typeof(T), out var found)) return (T[])found;
        var list = new List<T>();
        foreach (var g in Objects)
            if (inactive || g.activeInHierarchy)
            {
                if (g is T x) list.Add(x);
                foreach (var c in g.components) if (c is T t) list.Add(t);
            }
        return (T[])(cache[typeof(T)] = list.ToArray());
    }

    internal static MethodInfo Message(Type type, string name)
    {
        if (messages.TryGetValue((type, name), out var m)) return m;
        for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
            m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return messages[(type, name)] = m;
    }

    internal static void Kill(GameObject g)
    {
        g.dying = true;
        bool active = g.activeInHierarchy;
        foreach (var c in g.components.ToArray()) KillComponent(c, active);
        foreach (var t in g.transform.children.ToArray()) Kill(t.gameObject);
        g.destroyed = true;
        Version++;
    }

    internal static void KillComponent(Component c, bool active)
    {
        c.dying = true;
        if (c is MonoBehaviour b && b.awoken) { if (active) b.Activate(false); b.Send("OnDestroy"); }
        c.destroyed = true;
    }

    // Copies a GameObject hierarchy (or a component's GameObject) the way Instantiate does.
    internal static T Clone<T>(T original, Transform parent, bool world, Vector3 position, Quaternion rotation) where T : Object
    {
        var src = original as GameObject ?? (original as Component)?.gameObject;
        if (!Object.Alive(src)) throw new ArgumentException("Instantiate needs a live GameObject or component");
        var map = new Dictionary<Object, Object>();
        var root = Copy(src, null, map);
        root.activeSelf = false; root.name = src.name + "(Clone)";
        foreach (var (a, b) in map) if (a is Component c && c is not Transform) CopyMembers(c, b, map);
        foreach (var (a, b) in map)
            if (a is Transform s && b is Transform d) { d.localPosition = s.localPosition; d.localRotation = s.localRotation; d.localScale = s.localScale; }
        root.transform.SetParent(parent, false);
        if (world) root.transform.SetPositionAndRotation(position, rotation);
        root.activeSelf = src.activeSelf;
        if (root.activeInHierarchy) root.Notify(true);
        return (T)map[original];
    }

    static GameObject Copy(GameObject src, Transform parent, Dictionary<Object, Object> map)
    {
        var g = new GameObject(src.name) { layer = src.layer, activeSelf = src.activeSelf };
        map[src] = g; map[src.transform] = g.transform;
        if (parent is not null) { g.transform.p = parent; parent.children.Add(g.transform); }
        foreach (var c in src.components)
            if (c is not Transform) { var n = (Component)Activator.CreateInstance(c.GetType(), true); g.Attach(n); map[c] = n; }
        foreach (var t in src.transform.children) Copy(t.gameObject, g.transform, map);
        return g;
    }

    // Public fields; for this assembly's types also public settable properties but material(s), mesh, and a singular with a plural.
    static void CopyMembers(Object s, Object d, Dictionary<Object, Object> map)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        for (var t = s.GetType(); t != typeof(Component); t = t.BaseType)
        {
            foreach (var f in t.GetFields(flags))
                if (!f.IsInitOnly && Serial(f.FieldType) && !f.IsDefined(typeof(NonSerializedAttribute))) f.SetValue(d, Remap(f.GetValue(s), map));
            if (t.Assembly == typeof(World).Assembly)
                foreach (var p in t.GetProperties(flags))
                    if (p.GetSetMethod() != null && p.GetGetMethod() != null && p.GetIndexParameters().Length == 0 && Serial(p.PropertyType)
                        && p.Name is not ("material" or "materials" or "mesh") && t.GetProperty(p.Name + "s") == null)
                        try { p.SetValue(d, Remap(p.GetValue(s), map)); } catch (TargetInvocationException) { }
        }
    }

    // As the engine serializes: no delegates, and of generic types only List<T>.
    static bool Serial(Type t) => !typeof(Delegate).IsAssignableFrom(t) && (!t.IsGenericType || t.GetGenericTypeDefinition() == typeof(List<>));

    // References into the copied hierarchy point at the copies; arrays and lists are copied.
    static object Remap(object v, Dictionary<Object, Object> map)
    {
        if (v is Object o) return map.TryGetValue(o, out var copy) ? copy : o;
        if (v is Array a)
        {
            var n = (Array)a.Clone();
            for (int i = 0; i < n.Length; i++) n.SetValue(Remap(n.GetValue(i), map), i);
            return n;
        }
        if (v is not IList l) return v;
        var list = (IList)Activator.CreateInstance(v.GetType());
        foreach (var e in l) list.Add(Remap(e, map));
        return list;
    }
}

public static class Resources
{
    /// <summary>
    /// Only objects in the scene registry are returned, inactive ones included, unlike Unity, which
    /// also returns loaded assets such as prefabs. The cached array is cloned, so callers may
    /// change their copy.
    /// </summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => (T[])World.Find<T>(true).Clone();
}

public static class Time
{
    /// <summary>
    /// Time advances a fixed 0.05 s per Step here, so 20 steps give 1 s, unlike Unity, where
    /// unscaledTime follows real elapsed time.
    /// </summary>
    public static float unscaledTime => (float)(World.Frame * (double)EngineLoop.DeltaTime);
    public static int frameCount => World.Frame;
}

public static class Random
{
    static ulong state;
    public static void InitState(int seed) => state = (uint)seed;
    static ulong Next()
    {
        ulong z = state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
    public static float value => (Next() >> 40) / (float)0xFFFFFF;
    public static float Range(float min, float max) => min + (max - min) * value;
}

public static class Debug
{
    /// <summary>
    /// Messages go to standard output here, unlike Unity, which sends them to its console and log
    /// with a stack trace.
    /// </summary>
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.WriteLine("Error: " + message);
}

public static class LayerMask
{
    /// <summary>
    /// Layer names come from this fixed table, unlike Unity, where they come from the project's
    /// layer settings.
    /// </summary>
    static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Terrain", "Map", "Character" };
    public static int NameToLayer(string name) => name == null ? -1 : Array.IndexOf(names, name);
    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var n in layerNames) if (NameToLayer(n) is int l and >= 0) mask |= 1 << l;
        return mask;
    }
}
