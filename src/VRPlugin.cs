using System.Reflection;
using BepInEx;
using HarmonyLib;
using Plugin.Prefs;
using Plugin.Systems.Feedback;
using Plugin.Systems.Input;
using Plugin.Systems.Movement;
using Plugin.Systems.VRCamera;

namespace Plugin;

/// <summary>The start: the loader makes this on its GameObject. It loads the config, patches the game,
/// makes what lives for the whole run and ticks the per-frame systems.</summary>
[BepInPlugin(Id, "VR Plugin", "1.0.0")]
public class VRPlugin : BaseUnityPlugin
{
    public const string Id = "vrplugin";
    // The patches stay applied for the whole process, so a second start does not patch again.
    private static bool Patched;

    private void Awake()
    {
        Vars.Log = Logger;
        ConfigJSON.Load();
        // Before anything reads SteamVR's action manifest.
        LeftHandedBindings.SelectManifest();
        if (!Patched)
        {
            new Harmony(Id).PatchAll(Assembly.GetExecutingAssembly());
            Patched = true;
        }
        StreamerView.Create(gameObject);
        SVRActionsManager.Init();
        VirtualInput.Init();
    }

    private void Update()
    {
        FramePacing.Apply();
        Psvr2Toolkit.Tick();
        AdaptiveTriggers.Tick();
        LowHealth.Tick();
        ParryWarning.Tick();
        MovementGestures.Tick();
        SVRActionsManager.Tick();
        Haptics.Flush();
    }

    private void OnApplicationQuit()
    {
        AdaptiveTriggers.Shutdown();
        Haptics.StopAll();
        SVRActionsManager.ReleaseAll();
        VirtualInput.ReleaseAll();
    }
}
