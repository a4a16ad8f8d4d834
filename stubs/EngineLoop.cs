// Stand-in for the game engine's player loop: the host or a test drives frames with StandIn.Loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.XR;
using Object = UnityEngine.Object;

namespace StandIn;

/// <summary>The engine's frame loop and object bookkeeping: messages, deferred destroy, Instantiate, find.</summary>
public static class Loop
{
    static readonly List<MonoBehaviour> Behaviours = new();
    static readonly List<(Object O, float At)> Doomed = new();
    static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
    static readonly Dictionary<Type, int> Orders = new();
    static int NextSeq;
    /// <summary>Exceptions thrown by behaviour messages (the engine logs them and goes on).</summary>
    public static readonly List<Exception> Errors = new();
    /// <summary>Every Debug line, "Type: message".</summary>
    public static readonly List<string> Log = new();
    /// <summary>Raised by Reset, so other stand-ins can put their state back too.</summary>
    public static event Action Resetting;

    /// <summary>Runs one frame: time, Start, Update, LateUpdate, onBeforeRender, camera renders, end-of-frame destroys.</summary>
    public static void Frame(float DeltaTime = 1f / 90f)
    {
        Time.unscaledDeltaTime = DeltaTime; Time.deltaTime = DeltaTime * Time.timeScale;
        Time.time += Time.deltaTime; Time.unscaledTime += DeltaTime; Time.realtimeSinceStartup += DeltaTime; Time.frameCount++;
        // No FixedUpdate message is sent and no physics step runs, although Time.fixedDeltaTime
        // exists. Unity calls FixedUpdate at that fixed step ahead of Update.
        var List = Ordered();
        foreach (var m in List) if (Runs(m) && !m.Started) { m.Started = true; Call(m, "Start"); }
        foreach (var m in List) if (Runs(m) && m.Started) Call(m, "Update");
        foreach (var m in List) if (Runs(m) && m.Started) Call(m, "LateUpdate");
        Application.BeforeRender();
        foreach (var c in Camera.allCameras.OrderBy(c => c.depth)) c.Render();
        for (int i = 0; i < Doomed.Count; i++) if (Doomed[i].At <= Time.time) { var o = Doomed[i].O; Doomed.RemoveAt(i--); if (o) Kill(o); }
    }

    /// <summary>OnApplicationQuit on every behaviour, then Application.quitting.</summary>
    public static void Quit() { foreach (var m in Ordered()) Call(m, "OnApplicationQuit"); Application.Quitting(); }

    /// <summary>Destroys every object at once and puts time, screen, XR and the headset back to start.</summary>
    public static void Reset()
    {
        foreach (var g in Object.All.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) if (g) Kill(g);
        foreach (var o in Object.All) o.Dead = true;
        Object.All.Clear(); Behaviours.Clear(); Doomed.Clear(); Errors.Clear(); lock (Log) Log.Clear();
        Time.Reset(); Screen.Reset(); XRSettings.Reset(); Physics.gravity = new Vector3(0, -9.81f, 0); Application.Reset(); QualitySettings.vSyncCount = 1; Input.Reset(); UnityEngine.SceneManagement.SceneManager.Reset(); Unity.XR.OpenVR.OpenVRSettings.Reset();
        RenderTexture.active = null; Shader.Reset(); Headset.Reset(); Resetting?.Invoke();
    }

    static bool Runs(MonoBehaviour m) => !m.Dead && m.On;
    static int Order(Type t) { if (!Orders.TryGetValue(t, out var o)) Orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0; return o; }
    static List<MonoBehaviour> Ordered() { Behaviours.RemoveAll(m => m.Dead); return Behaviours.OrderBy(m => Order(m.GetType())).ThenBy(m => m.Seq).ToList(); }

    internal static void Call(MonoBehaviour m, string Name)
    {
        var Key = (m.GetType(), Name);
        if (!Messages.TryGetValue(Key, out var Method))
        {
            for (var t = m.GetType(); Method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                Method = t.GetMethod(Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[Key] = Method;
        }
        if (Method == null) return;
        try { Method.Invoke(m, null); }
        catch (TargetInvocationException e) { Errors.Add(e.InnerException); Debug.LogException(e.InnerException); Console.Error.WriteLine($"{m.GetType().Name}.{Name}: {e.InnerException}"); }
    }

    internal static void Added(MonoBehaviour m) { Register(m); if (m.gameObject.activeInHierarchy) Wake(m); }
    static void Register(MonoBehaviour m) { m.Seq = ++NextSeq; Behaviours.Add(m); }
    static void Wake(MonoBehaviour m)
    {
        if (m.Dead) return;
        if (!m.Awoken) { m.Awoken = true; Call(m, "Awake"); }
        if (m.En && !m.Dead && m.gameObject.activeInHierarchy) Enable(m);
    }
    internal static void Enable(MonoBehaviour m) { if (!m.On) { m.On = true; Call(m, "OnEnable"); } }
    internal static void Disable(MonoBehaviour m) { if (m.On) { m.On = false; Call(m, "OnDisable"); } }
    internal static void Activate(GameObject g, bool On)
    {
        foreach (var x in g.Tree(!On).ToArray()) foreach (var m in x.Parts.OfType<MonoBehaviour>().ToArray()) if (On) Wake(m); else Disable(m);
    }

    internal static void DestroyLater(Object o, float At) { if (!Doomed.Any(d => ReferenceEquals(d.O, o))) Doomed.Add((o, At)); }
    internal static void Kill(Object o)
    {
        if (o.Dead) return;
        if (o is Transform t) o = t.gameObject;
        if (o is GameObject g)
        {
            foreach (var c in g.Parts.ToArray()) if (c is not Transform) Kill(c);
            foreach (var k in g.transform.Kids.ToArray()) Kill(k.gameObject);
            g.transform.parent?.Kids.Remove(g.transform);
            g.transform.Dead = true; Object.All.Remove(g.transform);
        }
        else if (o is Component c)
        {
            if (c is MonoBehaviour m) { Disable(m); if (m.Awoken) Call(m, "OnDestroy"); }
            c.gameObject.Parts.Remove(c);
        }
        o.Dead = true; Object.All.Remove(o);
    }

    internal static IEnumerable<Object> Find(Type t, bool Inactive) => Object.All.Where(o => !o.Dead && t.IsInstanceOfType(o) &&
        (o is Component c ? Inactive || c.gameObject.activeInHierarchy : o is not GameObject g || Inactive || g.activeInHierarchy)).ToList();
    internal static IEnumerable<Object> FindAll(Type t) => Object.All.Where(o => !o.Dead && t.IsInstanceOfType(o)).ToList();

    static readonly HashSet<Type> Core = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };
    internal static Object Clone(Object Original, Transform Parent, bool Stays, (Vector3 P, Quaternion R)? Pose)
    {
        if (Original is not GameObject && Original is not Component) { var c = Original.Copy(); c.name = Original.name + "(Clone)"; return c; }
        var Src = Original as GameObject ?? ((Component)Original).gameObject;
        var Map = new Dictionary<Object, Object>();
        var Root = Dup(Src, Map);
        foreach (var o in Map.Values.OfType<Component>()) Remap(o, Map);
        Root.name = Src.name + "(Clone)";
        var T = Root.transform; var St = Src.transform;
        T.SetParent(Parent, false);
        if (Pose is { } p) T.SetPositionAndRotation(p.P, p.R);
        else if (Stays || Parent == null) T.SetPositionAndRotation(St.position, St.rotation);
        foreach (var m in Map.Values.OfType<MonoBehaviour>()) Register(m);
        if (Root.activeInHierarchy) Activate(Root, true);
        return Original is GameObject ? Root : Map[Original];
    }
    static GameObject Dup(GameObject g, Dictionary<Object, Object> Map)
    {
        var n = (GameObject)g.Copy(); n.Parts = new(); Map[g] = n;
        foreach (var c in g.Parts.Where(c => !c.Dead))
        {
            // Every field is copied, private and unserialized ones included, and reference values
            // other than engine objects, arrays and Lists stay shared with the original. Unity's
            // Instantiate copies only serialized fields.
            var x = (Component)c.Copy(); x.go = n; n.Parts.Add(x); Map[c] = x;
            if (x is Behaviour b) b.Awoken = b.On = b.Started = false;
            if (x is Transform t) { t.Kids = new(); t.P = null; n.Tr = t; }
        }
        foreach (var k in g.transform.Kids) { var d = Dup(k.gameObject, Map).transform; d.P = n.Tr; n.Tr.Kids.Add(d); }
        return n;
    }
    static void Remap(Component c, Dictionary<Object, Object> Map)
    {
        for (var t = c.GetType(); t != null && !Core.Contains(t); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var v = f.GetValue(c);
                if (v is Object o) { if (Map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                else if (v is Array a && f.FieldType.IsArray) { var b = (Array)a.Clone(); for (int i = 0; i < b.Length; i++) if (b.GetValue(i) is Object e && Map.TryGetValue(e, out var n)) b.SetValue(n, i); f.SetValue(c, b); }
                else if (v is System.Collections.IList l && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                { var b = (System.Collections.IList)Activator.CreateInstance(f.FieldType); foreach (var e in l) b.Add(e is Object eo && Map.TryGetValue(eo, out var n) ? n : e); f.SetValue(c, b); }
            }
    }
}
