// Stand-in for the game engine's scenes (UnityEngine.SceneManagement), its legacy keyboard input (UnityEngine.Input)
// and render-state enums (UnityEngine.Rendering).
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;
        public GameObject[] GetRootGameObjects() { var h = handle; return Object.All.OfType<GameObject>().Where(g => !g.Dead && g.transform.parent == null && g.scene.handle == h).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    /// <summary>The loaded scene. LoadScene destroys every root object not kept with DontDestroyOnLoad and raises sceneLoaded.</summary>
    public static class SceneManager
    {
        static int Handles = 1;
        static Scene Active = new() { name = "Main Menu", handle = 1 };
        internal static readonly Scene Kept = new() { name = "DontDestroyOnLoad", handle = -1 };
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => Active;
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var Old = Active.GetRootGameObjects(); Active = new Scene { name = name, handle = ++Handles };
            if (mode == LoadSceneMode.Single) foreach (var g in Old) Object.DestroyImmediate(g);
            sceneLoaded?.Invoke(Active, mode);
        }
        internal static void Reset() { Handles = 1; Active = new() { name = "Main Menu", handle = 1 }; sceneLoaded = null; }
    }
}

namespace UnityEngine
{
    /// <summary>The legacy input manager's keys; a host or test presses them with SetKey.</summary>
    public static class Input
    {
        static readonly Dictionary<KeyCode, (bool Down, int Frame)> Keys = new();
        /// <summary>Host knob: presses or releases a key; the change shows from the next frame.</summary>
        public static void SetKey(KeyCode k, bool down) { if (GetKey(k) != down) Keys[k] = (down, Time.frameCount + 1); }
        static (bool Down, int Frame) Of(KeyCode k) => Keys.TryGetValue(k, out var s) && s.Frame <= Time.frameCount ? s : default;
        public static bool GetKey(KeyCode k) => Of(k).Down;
        public static bool GetKeyDown(KeyCode k) { var s = Of(k); return s.Down && s.Frame == Time.frameCount; }
        public static bool GetKeyUp(KeyCode k) { var s = Of(k); return !s.Down && s.Frame == Time.frameCount && s.Frame > 0; }
        internal static void Reset() => Keys.Clear();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
