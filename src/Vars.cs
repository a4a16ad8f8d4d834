using System;
using System.Reflection;
using BepInEx.Logging;
using Plugin.Prefs;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Plugin;

/// <summary>What every part of the plug-in shares: the config, the log, the game objects it works
/// with, the game's menu state, the cameras and the hands.</summary>
public static class Vars
{
    public static NewConfig Config { get => ConfigJSON.Instance; set => ConfigJSON.Instance = value; }
    public static ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("VRPlugin");

    // Set by the camera patch; until then the game's own camera stands in.
    private static Camera Main;
    public static Camera MainCamera
    {
        get
        {
            if (Main != null) return Main;
            var CC = Registered<CameraController>();
            return CC != null ? CC.cam : null;
        }
        set => Main = value;
    }
    public static Camera UICamera;

    // Set by the rig: the controller objects and the hands under them. The right hand is the
    // dominant (gun) hand unless Controllers.LeftHanded.
    public static GameObject DHC, NDHC, DominantHand, NonDominantHand;

    public static bool IsMainMenu => Options != null && Options.mainMenu;
    public static bool IsPaused => Options != null && Options.paused;
    // A menu (pause, options, cheats, a cutscene...) holds the player.
    public static bool IsPlayerFrozen => Options != null && Options.frozen;
    public static bool IsPlayerUsingShop => Registered<FistControl>() is var FC && FC != null && FC.shopping;

    private static OptionsManager Options => Registered<OptionsManager>();

    private static class Live<T> where T : Object
    {
        public static T Value;
        // The game's singleton accessor when T has one (MonoSingleton<T>.Instance), else null.
        public static readonly Func<T> Instance = typeof(T).GetProperty("Instance",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy) is { } P && P.PropertyType == typeof(T)
            ? (Func<T>)Delegate.CreateDelegate(typeof(Func<T>), P.GetMethod) : null;
    }

    /// <summary>Makes It the one Registered&lt;T&gt; returns while it lives.</summary>
    public static void Register<T>(T It) where T : Object => Live<T>.Value = It;

    /// <summary>The live T the plug-in works with: the registered one, else the game's singleton,
    /// else the first active one in the scene. Null when none lives.</summary>
    public static T Registered<T>() where T : Object
    {
        if (Live<T>.Value != null) return Live<T>.Value;
        if (Live<T>.Instance != null)
        {
            var It = Live<T>.Instance();
            return It != null ? It : null;
        }
        Live<T>.Value = Object.FindObjectOfType<T>();
        return Live<T>.Value != null ? Live<T>.Value : null;
    }

    /// <summary>For a transpiler that did not find its spot: the returned delegate logs it (its
    /// argument, when not null, is added to the line).</summary>
    public static Action<object> NoMatch(MethodBase original, string what) => Detail =>
        Log.LogWarning($"Patch: no match for {what} in {original?.DeclaringType?.Name}.{original?.Name}; that part is left as the game has it{(Detail != null ? " (" + Detail + ")" : "")}.");
}
