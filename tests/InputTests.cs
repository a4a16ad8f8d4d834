using System;
using System.IO;
using System.Linq;
using Plugin.Prefs;
using Plugin.Systems.Input;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using WindowsInput;
using WindowsInput.Native;
using Xunit;

namespace Plugin.Tests;

/// <summary>VR buttons into game input, turning, gestures, movement multipliers, left-handed layout.</summary>
public class InputTests : Scene, IDisposable
{
    static readonly string OriginalAssetsPath = Application.streamingAssetsPath;
    const string Line = @"ActionManifestFileRelativeFilePath: StreamingAssets\SteamVR\actions";

    void IDisposable.Dispose()
    {
        Application.streamingAssetsPath = OriginalAssetsPath;
        Dispose();
    }

    static bool Down(Key K)
    {
        InputSystem.Update();
        return VirtualInput.KeyboardDevice[K].isPressed;
    }

    static void Hold(string B, bool On) => Headset.Right.Buttons[B] = On;

    static float Turned(float From) => Mathf.Repeat(InputVars.TurnOffset - From + 180f, 360f) - 180f;

    static string Manifest(string Row, bool Mirrored)
    {
        var Dir = Directory.CreateTempSubdirectory("vr-assets").FullName;
        var S = Directory.CreateDirectory(Path.Combine(Dir, "SteamVR")).FullName;
        Application.streamingAssetsPath = Dir;
        if (Mirrored) File.WriteAllText(Path.Combine(S, "actions_lefthanded.json"), "{}");
        var Asset = Path.Combine(S, "OpenVRSettings.asset");
        File.WriteAllLines(Asset, new[] { "%YAML 1.1", Row, "  MirrorView: 2" });
        return Asset;
    }

    [Fact] // Buttons reach the keys the game binds on the virtual keyboard and mouse (also unfocused); quit lets go.
    public void ButtonsReachGameInput()
    {
        Started();
        Application.isFocused = false;
        Hold("Jump", true); Hold("Shoot", true); Hold("NextWeapon", true);
        Run();
        Assert.True(Down(Key.Space));
        Assert.True(Mouse.current.leftButton.isPressed);
        Assert.Equal(120f, Mouse.current.scroll.ReadValue().y);
        Hold("Jump", false); Hold("Shoot", false); Hold("Dash", true);
        Run();
        Assert.False(Down(Key.Space));
        Assert.False(Mouse.current.leftButton.isPressed);
        Assert.True(Down(Key.LeftShift));
        // A rebind in the game is followed from the next press on.
        InputManager.Instance.Bindings["Jump"] = "<Keyboard>/j";
        Hold("Jump", true);
        Run();
        Assert.True(Down(Key.J));
        Assert.False(Down(Key.Space));
        Hold("Jump", false);
        Run();
        Assert.False(Down(Key.J));
        Loop.Quit();
        Assert.False(Down(Key.LeftShift));
        Assert.Empty(InputSimulator.KeyLog);
    }

    [Fact] // Unmapped key warns once; other devices left to the system; Windows key sender while not ready, let go at quit; move stick keys.
    public void KeySenderFallbackAndUnmappedKey()
    {
        Started();
        Assert.False(VirtualInput.SetKey(VirtualKeyCode.F13, true));
        VirtualInput.SetKey(VirtualKeyCode.F13, false);
        Assert.Single(BepInEx.Logging.Logger.Lines, L => L.Contains("F13"));
        Assert.False(InputSystem.AddDevice<Keyboard>().canRunInBackground);

        InputSystem.RemoveDevice(VirtualInput.KeyboardDevice);
        Hold("Jump", true); Hold("AltShoot", true); Hold("PreviousWeapon", true);
        Headset.Left.Axes["Move"] = new Vector2(0.5f, -0.7f);
        Run();
        Assert.Equal(new[] { VirtualKeyCode.SPACE, VirtualKeyCode.VK_D, VirtualKeyCode.VK_S }, InputSimulator.HeldKeys.Order());
        Assert.Contains(MouseButton.RightButton, InputSimulator.HeldButtons);
        Assert.Equal(-1, InputSimulator.Scrolled);
        Hold("Jump", false); Hold("AltShoot", false);
        Headset.Left.Axes["Move"] = new Vector2(0.1f, -0.1f);
        Run();
        Assert.Empty(InputSimulator.HeldKeys);
        Assert.Empty(InputSimulator.HeldButtons);
        // A bound key with no code warns once and presses nothing; quit lets go of the sender's keys.
        InputManager.Instance.Bindings["Punch"] = "<Keyboard>/numpadEnter";
        Hold("Dash", true);
        foreach (var On in new[] { true, false, true }) { Hold("Punch", On); Run(); }
        Assert.Equal(new[] { VirtualKeyCode.LSHIFT }, InputSimulator.HeldKeys);
        Assert.Single(BepInEx.Logging.Logger.Lines, L => L.Contains("numpadEnter"));
        Loop.Quit();
        Assert.Empty(InputSimulator.HeldKeys);
    }

    [Fact] // One push of the turn stick turns the eyes by SnapAngles.
    public void TurnStickTurnsView()
    {
        Started();
        Vars.Config.Controllers.SnapTurn = true;
        var Eye = Vars.MainCamera.transform.rotation;
        Headset.Right.Axes["Turn"] = new Vector2(1f, 0f);
        Run(3);
        Assert.Equal(45f, Quaternion.Angle(Eye, Vars.MainCamera.transform.rotation), 1);
    }

    [Fact] // Snap once per push, dead zone, smooth speed, no turn while paused.
    public void TurnRules()
    {
        Started();
        var C = Vars.Config.Controllers;
        C.SnapTurn = true;
        var T = InputVars.TurnOffset;
        void Stick(float X, int N = 3) { Headset.Right.Axes["Turn"] = new Vector2(X, 0f); Run(N); }
        Stick(-1f); Stick(0f); Stick(-1f);
        Assert.Equal(-90f, Turned(T), 2);
        C.SnapTurn = false;
        T = InputVars.TurnOffset;
        Stick(0.19f);
        Assert.Equal(0.19f, InputVars.TurnVector.x);
        Assert.Equal(0f, Turned(T));
        Stick(0.5f, 90);
        Assert.Equal(150f, Turned(T), 0);
        W.Pause(true);
        T = InputVars.TurnOffset;
        Stick(1f);
        Assert.Equal(0f, Turned(T));
    }

    [Fact] // Ducking on the ground holds the slide key; standing back up releases it.
    public void CrouchHoldsSlide()
    {
        Started();
        Headset.Position = new Vector3(0f, 1.3f, 0f);
        Run(2);
        Assert.True(Down(Key.LeftCtrl));
        Headset.Position = new Vector3(0f, 1.7f, 0f);
        Run(2);
        Assert.False(Down(Key.LeftCtrl));
    }

    [Fact] // Crouch hysteresis; slam start window vs heavy fall, ends when fists rise after landing; yank once per catch.
    public void GestureRules()
    {
        Started();
        bool Head(float Y) { Headset.Position = new Vector3(0f, Y, 0f); Run(); return Down(Key.LeftCtrl); }
        Assert.Equal(new[] { false, true, true, false, false }, new[] { Head(1.41f), Head(1.39f), Head(1.49f), Head(1.51f), Head(1.45f) });

        var Gc = W.Movement.gc;
        Gc.onGround = false;
        bool Fists(float Y, int N = 1)
        {
            Headset.Left.Position = new Vector3(-0.2f, Y, 0.3f);
            Headset.Right.Position = new Vector3(0.2f, Y, 0.3f);
            Run(N);
            return Down(Key.LeftCtrl);
        }
        Fists(1.2f); Fists(1.17f);
        Assert.True(Fists(1.14f));
        Assert.False(Fists(1.14f, 10));
        Gc.heavyFall = true;
        Fists(1.11f); Fists(1.08f);
        Assert.True(Fists(1.08f, 30));
        Gc.onGround = true;
        Assert.True(Fists(1.08f, 5));
        Assert.False(Fists(1.6f, 2));

        W.Whiplash.state = HookState.Caught;
        Headset.Left.Position = new Vector3(-0.6f, 1.5f, 0f);
        int Pulls()
        {
            var N = 0;
            for (var I = 0; I < 8; I++)
            {
                Headset.Left.Position += new Vector3(0.03f, 0f, 0f);
                Run();
                if (Down(Key.R)) N++;
            }
            return N;
        }
        Assert.Equal(1, Pulls());
        W.Whiplash.state = HookState.Ready;
        Run();
        W.Whiplash.state = HookState.Caught;
        Assert.Equal(1, Pulls());
    }

    [Fact] // A new player's walk speed, jump and wall-jump power are scaled once.
    public void MultipliersScaleNewPlayerOnce()
    {
        ConfigJSON.Serialize(new NewConfig { MovementMultiplier = 2f, JumpMultiplier = 1.5f });
        Started(5);
        var Second = new GameObject("P2", typeof(NewMovement)).GetComponent<NewMovement>();
        Run(3);
        foreach (var M in new[] { W.Movement, Second })
            Assert.Equal((1500f, 135f, 225f), (M.walkSpeed, M.jumpPower, M.wallJumpPower));
    }

    [Fact] // The start points the manifest line at actions_lefthanded.json, keeping its indent.
    public void LeftHandedSelectsMirroredManifest()
    {
        var Asset = Manifest("    " + Line + ".json", true);
        ConfigJSON.Serialize(new NewConfig { Controllers = { LeftHanded = true } });
        Started();
        Assert.Equal(new[] { "%YAML 1.1", "    " + Line + "_lefthanded.json", "  MirrorView: 2" }, File.ReadAllLines(Asset));
    }

    [Fact] // Unchanged line is not rewritten; no mirrored file stays right handed; missing line or asset only warns.
    public void ManifestRules()
    {
        var Asset = Manifest("\t" + Line + ".json", false);
        var Old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Asset, Old);
        Vars.Config.Controllers.LeftHanded = true;
        LeftHandedBindings.SelectManifest();
        Assert.True(Logged("actions_lefthanded.json is missing"));
        Assert.Equal(Old, File.GetLastWriteTimeUtc(Asset));
        File.WriteAllText(Asset, "%YAML 1.1");
        LeftHandedBindings.SelectManifest();
        Assert.True(Logged("no action manifest line"));
        File.Delete(Asset);
        LeftHandedBindings.SelectManifest();
        Assert.True(Logged("OpenVRSettings.asset is missing"));
    }
}
