using System;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using Plugin.Prefs;
using Plugin.Systems.Feedback;
using Plugin.Systems.Input;
using Plugin.Systems.VRCamera;
using Plugin.Systems.VRCamera.Patches;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests;

/// <summary>
/// Each test starts from an empty stand-in world with the default config in a fresh config folder;
/// Started() loads the plug-in and builds the example's game scene, as the host does.
/// </summary>
public abstract class Scene : IDisposable
{
    protected World W;

    protected Scene()
    {
        // Statics that outlive a world: pulses queued and stamps taken on the last world's clock.
        Haptics.StopAll();
        Loop.Reset();
        InputVars.TurnOffset = 0f;
        CameraConverterP.InstantFrame = -1;
        ComfortVignette.TestAmount = null;
        typeof(StreamerOverlay).GetField("CachedFont", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        BepInEx.Logging.Logger.Clear();
        WindowsInput.InputSimulator.Clear();
        Paths.ConfigPath = Directory.CreateTempSubdirectory("vrplugin-test").FullName;
        ConfigJSON.Instance = new NewConfig();
        // The menu's left-handed value at start is read once per process: settle it from the default config.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Plugin.Systems.UI.VRSettingsMenu).TypeHandle);
    }

    /// <summary>Loads the plug-in and the game scene, then runs a frame so everything has started.</summary>
    protected World Started(int Frames = 2)
    {
        W = World.Start();
        Run(Frames);
        return W;
    }

    protected static void Run(int Frames = 1, float Dt = 1f / 90f)
    {
        for (int I = 0; I < Frames; I++) Loop.Frame(Dt);
    }

    protected static bool Logged(string Part) => BepInEx.Logging.Logger.Lines.Any(L => L.Contains(Part));

    public void Dispose()
    {
        Loop.Reset();
    }
}
