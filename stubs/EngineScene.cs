// Stand-in for the game engine's scenes (UnityEngine.SceneManagement), its legacy keyboard input (UnityEngine.Input)
// and render-state enums (UnityEngine.Rendering).
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
    }

    /// <summary>The loaded scene.</summary>
    public static class SceneManager
    {
        static Scene Active = new() { name = "Main Menu", handle = 1 };
        public static Scene GetActiveScene() => Active;
        internal static void Reset() => Active = new() { name = "Main Menu", handle = 1 };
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
        internal static void Reset() => Keys.Clear();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Always = 8 }
}
