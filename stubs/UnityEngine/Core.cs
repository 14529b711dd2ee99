// Stand-in for the engine's scene model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public enum FindObjectsSortMode { None, InstanceID }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent(params Type[] types) : Attribute { public readonly Type[] Types = types; }

public class Object
{
    internal bool destroyed, dying;
    public virtual string name { get; set; }
    internal static bool Alive(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : Alive(a) == Alive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => Alive(o);
    public override bool Equals(object o) => o is Object u ? this == u : o is null && !Alive(this);
    public override int GetHashCode() => base.GetHashCode();

    // Unlike the engine, Destroy acts at once.
    public static void Destroy(Object o)
    {
        if (!Alive(o) || o.dying) return;
        // A Transform is silently ignored here, whereas Unity refuses to destroy one and logs an
        // error.
        if (o is GameObject g) { g.transform.Detach(); World.Kill(g); }
        else if (o is Component c && c is not Transform) { c.gameObject.components.Remove(c); World.Version++; World.KillComponent(c, c.gameObject.activeInHierarchy); }
        else if (o is not Component) o.destroyed = true;
    }

    /// <summary>
    /// The sort mode is ignored here; Unity sorts by instance ID when InstanceID is asked for.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => (T[])World.Find<T>(false).Clone();

    public static T Instantiate<T>(T original) where T : Object
    {
        var t = (original as GameObject)?.transform ?? (original as Component)?.transform;
        return World.Clone(original, null, true, t?.position ?? default, t?.rotation ?? default);
    }
    public static T Instantiate<T>(T original, Transform parent) where T : Object => World.Clone(original, parent, false, default, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => World.Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => World.Clone(original, parent, true, position, rotation);
}

public partial class GameObject : Object
{
    internal readonly List<Component> components = new();
    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf { get; internal set; } = true;

    public GameObject(string name) { this.name = name; Attach(transform = new Transform()); World.Objects.Add(this); }

    public bool activeInHierarchy { get { for (var t = transform; t is not null; t = t.p) if (!t.gameObject.activeSelf) return false; return true; } }

    /// <summary>
    /// Only whole names match here; Unity's Find also takes a path containing '/' and walks the
    /// hierarchy with it.
    /// </summary>
    public static GameObject Find(string name)
    {
        foreach (var g in World.Objects) if (!g.destroyed && g.name == name && g.activeInHierarchy) return g;
        return null;
    }

    public void SetActive(bool value)
    {
        if (activeSelf == value) return;
        bool was = activeInHierarchy;
        activeSelf = value;
        World.Version++;
        if (was != activeInHierarchy) Notify(!was);
    }

    // Activation messages for this object and its active children.
    internal void Notify(bool on)
    {
        foreach (var c in components.ToArray()) if (c is MonoBehaviour b && !b.destroyed) b.Activate(on);
        foreach (var t in transform.children.ToArray()) if (t.gameObject.activeSelf) t.gameObject.Notify(on);
    }

    internal void Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
        World.Version++;
        if (c is MonoBehaviour b) World.Behaviours.Add(b);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var need in r.Types) if (GetComponent(need) == null) AddComponent(need);
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (c is MonoBehaviour b && activeInHierarchy) b.Activate(true);
        return c;
    }

    public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
    public Component GetComponent(Type type) { foreach (var c in components) if (type.IsInstanceOfType(c)) return c; return null; }
    public T[] GetComponents<T>() { var list = new List<T>(); foreach (var c in components) if (c is T t) list.Add(t); return list.ToArray(); }

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive) is { Length: > 0 } a ? a[0] : default;
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        if (includeInactive || activeInHierarchy) Collect(list, includeInactive);
        return list.ToArray();
    }
    void Collect<T>(List<T> list, bool inactive)
    {
        foreach (var c in components) if (c is T t) list.Add(t);
        foreach (var t in transform.children) if (inactive || t.gameObject.activeSelf) t.gameObject.Collect(list, inactive);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject?.transform;
    public override string name { get => gameObject?.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Transform : Component, IEnumerable
{
    internal Transform p;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Transform parent { get => p; set => SetParent(value); }
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public Vector3 position
    {
        get => p is null ? localPosition : p.TransformPoint(localPosition);
        set => localPosition = p is null ? value : p.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => p is null ? localRotation : p.rotation * localRotation;
        set => localRotation = p is null ? value : Quaternion.Inverse(p.rotation) * value;
    }
    public Vector3 lossyScale => p is null ? localScale : Vector3.Scale(p.lossyScale, localScale);
    public Vector3 forward => rotation * new Vector3(0, 0, 1);
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public Vector3 TransformPoint(Vector3 v)
    {
        v = localPosition + localRotation * Vector3.Scale(localScale, v);
        return p is null ? v : p.TransformPoint(v);
    }
    public Vector3 InverseTransformPoint(Vector3 v)
    {
        if (p is not null) v = p.InverseTransformPoint(v);
        return Divide(Quaternion.Inverse(localRotation) * (v - localPosition), localScale);
    }
    static Vector3 Divide(Vector3 a, Vector3 b) => new(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

    public bool IsChildOf(Transform t) => ReferenceEquals(this, t) || p is not null && p.IsChildOf(t);

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        if (!Alive(parent)) parent = null;
        if (ReferenceEquals(parent, p) || parent is not null && parent.IsChildOf(this)) return;
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        bool was = gameObject.activeInHierarchy;
        Detach();
        p = parent;
        parent?.children.Add(this);
        if (worldPositionStays)
        {
            SetPositionAndRotation(pos, rot);
            localScale = parent is null ? scale : Divide(scale, parent.lossyScale);
        }
        World.Version++;
        if (was != gameObject.activeInHierarchy) gameObject.Notify(!was);
    }
    internal void Detach() { p?.children.Remove(this); p = null; }
}

public class Behaviour : Component
{
    bool on = true;
    public bool enabled
    {
        get => on;
        set { if (on != (on = value) && this is MonoBehaviour b && b.awoken && gameObject.activeInHierarchy) b.Send(value ? "OnEnable" : "OnDisable"); }
    }
}

public sealed class Coroutine
{
    internal MonoBehaviour owner;
    internal int frame;
    internal bool done;
    internal readonly Stack<IEnumerator> stack = new();

    // Runs to the next yield; a yielded IEnumerator runs nested.
    internal void Run()
    {
        while (!done)
        {
            if (owner.destroyed || !owner.gameObject.activeInHierarchy || stack.Count == 0) { done = true; return; }
            var top = stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogError(e); done = true; return; }
            if (!more) stack.Pop();
            else if (top.Current is IEnumerator sub) stack.Push(sub);
            else return;
        }
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine not started: " + name + " is inactive"); return null; }
        var c = new Coroutine { owner = this, frame = Time.frameCount };
        c.stack.Push(routine);
        World.Routines.Add(c);
        c.Run();
        return c;
    }
    /// <summary>
    /// Only the Coroutine overload exists here; Unity can also stop a coroutine by its IEnumerator
    /// or method name.
    /// </summary>
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }

    internal void Activate(bool on)
    {
        if (on && gameObject.activeInHierarchy)
        {
            if (!awoken) { awoken = true; Send("Awake"); }
            if (enabled && !destroyed && gameObject.activeInHierarchy) Send("OnEnable");
        }
        else if (!on)
        {
            if (enabled && awoken) Send("OnDisable");
            foreach (var c in World.Routines) if (ReferenceEquals(c.owner, this)) c.done = true;
        }
    }

    // Messages are found by name whatever their access and invoked through MethodInfo (so Harmony patches run).
    internal object Send(string message)
    {
        try { return World.Message(GetType(), message)?.Invoke(this, null); }
        catch (TargetInvocationException e) { Debug.LogError(e.InnerException); return null; }
    }
}
