// Stand-in for the game engine's core (UnityEngine): objects, components, GameObject, Transform hierarchy,
// behaviours (their messages are driven by StandIn.Loop), Time, Debug, Application, KeyCode, LayerMask.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class UnityException : Exception { public UnityException(string m) : base(m) { } }
public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
[AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) => this.order = order; }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) => m_Type0 = t; }

/// <summary>Base of every engine object: an instance id, a name, and equal to null once destroyed.</summary>
public class Object
{
    static int NextId;
    internal static readonly List<Object> All = new();
    internal int Id = ++NextId;
    internal bool Dead;
    internal string N = "";
    public Object() { All.Add(this); }
    public HideFlags hideFlags { get; set; }
    public string name { get => this is Component c && c.go != null ? c.go.N : N; set { if (this is Component c && c.go != null) c.go.N = value; else N = value; } }
    public int GetInstanceID() => Id;
    static bool Alive(Object o) => o is not null && !o.Dead;
    public static bool operator ==(Object a, Object b) => a is null ? !Alive(b) : b is null ? !Alive(a) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => Alive(o);
    /// <summary>Destroyed at the end of the frame (after t seconds of game time).</summary>
    public static void Destroy(Object o, float t = 0f) { if (Alive(o)) Loop.DestroyLater(o, Time.time + t); }
    public static void DestroyImmediate(Object o) { if (Alive(o)) Loop.Kill(o); }
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object => (T)Loop.Clone(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object => (T)Loop.Clone(original, parent, true, (position, rotation));
    public static T FindObjectOfType<T>() where T : Object => (T)Loop.Find(typeof(T), false).FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object => Loop.Find(typeof(T), false).Cast<T>().ToArray();
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Loop.Find(typeof(T), includeInactive).Cast<T>().ToArray();
    internal Object Copy() { var c = (Object)MemberwiseClone(); c.Id = ++NextId; All.Add(c); return c; }
}

/// <summary>A part of a GameObject.</summary>
public class Component : Object
{
    internal GameObject go;
    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public void GetComponents<T>(List<T> l) => go.GetComponents(l);
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
}

/// <summary>A component that can be switched on and off.</summary>
public class Behaviour : Component
{
    internal bool En = true, Awoken, On, Started;
    public bool enabled { get => En; set { if (En == value) return; En = value; if (this is MonoBehaviour m && go != null && go.activeInHierarchy && Awoken) { if (value) Loop.Enable(m); else Loop.Disable(m); } } }
    public bool isActiveAndEnabled => En && go != null && go.activeInHierarchy;
}

/// <summary>A scripted behaviour: the loop calls its messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) by name.</summary>
public class MonoBehaviour : Behaviour { internal int Seq; }

/// <summary>An object in the scene: a Transform, components, a layer, a tag and an active flag.</summary>
public sealed class GameObject : Object
{
    internal List<Component> Parts = new();
    internal bool Self = true;
    internal Transform Tr;
    public GameObject(string name = "New Game Object") { N = name; Tr = new Transform { go = this }; Parts.Add(Tr); }
    public GameObject(string name, params Type[] components) : this(name) { foreach (var c in components) AddComponent(c); }
    public Transform transform => Tr;
    /// <summary>
    /// Any int is accepted here, while Unity rejects a layer outside 0 to 31 with an error.
    /// </summary>
    public int layer { get; set; }
    /// <summary>
    /// Every object reports the active scene in this stub. In Unity an object reports the scene it
    /// belongs to, which can differ once several scenes are loaded.
    /// </summary>
    public Scene scene => SceneManager.GetActiveScene();
    public bool activeSelf => Self;
    public bool activeInHierarchy => Self && (Tr.P == null || Tr.P.go.activeInHierarchy);
    public void SetActive(bool v) { if (Self == v) return; var Was = activeInHierarchy; Self = v; if (Was != activeInHierarchy) Loop.Activate(this, !Was); }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    /// <summary>Adds a component (a Transform subtype replaces the Transform); a behaviour wakes at once when the object is active.</summary>
    public Component AddComponent(Type t)
    {
        if (typeof(Transform).IsAssignableFrom(t))
        {
            if (t.IsInstanceOfType(Tr)) return Tr;
            var Nt = (Transform)Activator.CreateInstance(t); Nt.Take(Tr); Tr.Dead = true; All.Remove(Tr);
            Nt.go = this; Parts[0] = Nt; return Tr = Nt;
        }
        foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true)) if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
        var c = (Component)Activator.CreateInstance(t); c.go = this; Parts.Add(c);
        if (c is MonoBehaviour m) Loop.Added(m);
        return c;
    }
    IEnumerable<Component> Live => Parts.Where(c => !c.Dead);
    public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type t) => Live.FirstOrDefault(t.IsInstanceOfType);
    public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
    public void GetComponents<T>(List<T> l) { l.Clear(); l.AddRange(Live.OfType<T>()); }
    internal IEnumerable<GameObject> Tree(bool Inactive) => !Inactive && !activeInHierarchy ? Enumerable.Empty<GameObject>() : Tr.Kids.ToArray().SelectMany(k => k.go.Tree(Inactive)).Prepend(this);
    IEnumerable<GameObject> Up(bool Inactive) { for (var t = Tr; t != null; t = t.P) if (Inactive || t.go.activeInHierarchy) yield return t.go; }
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Live.OfType<T>()).ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Live.OfType<T>()).FirstOrDefault();
    public T GetComponentInParent<T>(bool includeInactive = false) => Up(includeInactive).SelectMany(g => g.Live.OfType<T>()).FirstOrDefault();
}

/// <summary>Position, rotation and scale of an object relative to its parent, and its place in the hierarchy.</summary>
public class Transform : Component, IEnumerable
{
    internal Transform P;
    internal List<Transform> Kids = new();
    internal Vector3 Lp, Ls = Vector3.one;
    internal Quaternion Lr = Quaternion.identity;
    /// <summary>Called after SetParent, for a subtype that lays itself out against its parent.</summary>
    internal virtual void Reparented(Transform Old, bool Stays) { }
    internal void Take(Transform o) { P = o.P; Kids = o.Kids; Lp = o.Lp; Lr = o.Lr; Ls = o.Ls; foreach (var k in Kids) k.P = this; if (P != null) P.Kids[P.Kids.IndexOf(o)] = this; }
    public Transform parent { get => P; set => SetParent(value, true); }
    public Transform root => P == null ? this : P.root;
    public int childCount => Kids.Count;
    public Transform GetChild(int i) => Kids[i];
    public IEnumerator GetEnumerator() => Kids.ToList().GetEnumerator();
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.P) if (t == p) return true; return false; }
    /// <summary>A descendant by name or by path, e.g. "Arm/Hand".</summary>
    public Transform Find(string n) { var t = this; foreach (var s in n.Split('/')) if ((t = t.Kids.FirstOrDefault(k => k.name == s)) == null) return null; return t; }
    /// <summary>Moves under p; with worldPositionStays the world pose and scale stay, else the local ones.</summary>
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == P || (p != null && p.IsChildOf(this))) return;
        Vector3 Wp = position, Ws = lossyScale; var Wr = rotation; var Was = go.activeInHierarchy; var Old = P;
        P?.Kids.Remove(this); P = p; p?.Kids.Add(this);
        if (worldPositionStays) { rotation = Wr; position = Wp; var Ps = p == null ? Vector3.one : p.lossyScale; Ls = new(Ws.x / Ps.x, Ws.y / Ps.y, Ws.z / Ps.z); }
        Reparented(Old, worldPositionStays);
        if (Was != go.activeInHierarchy) Loop.Activate(go, !Was);
    }
    public Vector3 localPosition { get => Lp; set => Lp = value; }
    public Quaternion localRotation { get => Lr; set => Lr = value.normalized; }
    public Vector3 localScale { get => Ls; set => Ls = value; }
    public Vector3 localEulerAngles { get => Lr.eulerAngles; set => Lr = Quaternion.Euler(value); }
    public Vector3 position { get => P == null ? Lp : P.TransformPoint(Lp); set => Lp = P == null ? value : P.InverseTransformPoint(value); }
    public Quaternion rotation { get => P == null ? Lr : P.rotation * Lr; set => Lr = (P == null ? value : Quaternion.Inverse(P.rotation) * value).normalized; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    /// <summary>World scale as the product of the scales up the hierarchy (exact without skew).</summary>
    public Vector3 lossyScale => P == null ? Ls : Vector3.Scale(P.lossyScale, Ls);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
    public Vector3 TransformPoint(Vector3 p) { var q = Lp + Lr * Vector3.Scale(Ls, p); return P == null ? q : P.TransformPoint(q); }
    public Vector3 InverseTransformPoint(Vector3 p) { var q = Quaternion.Inverse(Lr) * ((P == null ? p : P.InverseTransformPoint(p)) - Lp); return new(q.x / Ls.x, q.y / Ls.y, q.z / Ls.z); }
    public Vector3 TransformVector(Vector3 v) { var q = Lr * Vector3.Scale(Ls, v); return P == null ? q : P.TransformVector(q); }
    public Vector3 InverseTransformVector(Vector3 v) { var q = Quaternion.Inverse(Lr) * (P == null ? v : P.InverseTransformVector(v)); return new(q.x / Ls.x, q.y / Ls.y, q.z / Ls.z); }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public void LookAt(Vector3 p) => LookAt(p, Vector3.up);
    public void LookAt(Vector3 p, Vector3 up) { var d = p - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, up); }
}

/// <summary>Frame time; StandIn.Loop.Frame advances it.</summary>
public static class Time
{
    /// <summary>
    /// All these times advance only when StandIn.Loop.Frame runs, and only by the step it is given.
    /// In Unity they follow the real clock, and realtimeSinceStartup keeps counting even between
    /// frames.
    /// </summary>
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static float time { get; internal set; }
    public static float unscaledTime { get; internal set; }
    public static float realtimeSinceStartup { get; internal set; }
    public static int frameCount { get; internal set; }
    public static float timeScale { get; set; } = 1f;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    internal static void Reset() { deltaTime = unscaledDeltaTime = time = unscaledTime = realtimeSinceStartup = 0; frameCount = 0; timeScale = 1; fixedDeltaTime = 0.02f; }
}

/// <summary>Engine log; every line goes to StandIn.Loop.Log.</summary>
public static class Debug
{
    /// <summary>
    /// Lines go only into StandIn.Loop.Log, never to a console or log file as in Unity.
    /// </summary>
    static void W(string t, object m) { lock (Loop.Log) Loop.Log.Add($"{t}: {m}"); }
    public static void LogError(object m) => W("Error", m);
    public static void LogException(Exception e) => W("Exception", e);
}

/// <summary>The running application; frame rate, focus and the streaming-assets folder are host knobs.</summary>
public static class Application
{
    public static int targetFrameRate { get; set; } = -1;
    public static bool isFocused { get; set; } = true;
    public static string streamingAssetsPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Game_Data", "StreamingAssets");
    public static event Action onBeforeRender, quitting;
    internal static void BeforeRender() => onBeforeRender?.Invoke();
    internal static void Quitting() => quitting?.Invoke();
    internal static void Reset() { onBeforeRender = null; quitting = null; targetFrameRate = -1; isFocused = true; }
}

public struct LayerMask
{
    public int value;
    public static implicit operator int(LayerMask m) => m.value;
    public static implicit operator LayerMask(int v) => new() { value = v };
}

/// <summary>A data object that lives outside the scene.</summary>
public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }

public enum KeyCode { None = 0, F9 = 290, F10 }
