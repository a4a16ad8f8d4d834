using System.Collections.Generic;
using System.Linq;
using Plugin.Systems.UI;
using UnityEngine;
using Valve.VR;
using WindowsInput;
using WindowsInput.Native;

namespace Plugin.Systems.Input;

/// <summary>
/// The input manager: turns the controllers' SteamVR actions into the game's own input (the keys and mouse
/// buttons the game binds, and weapon scroll), turns the view with the turn stick, and runs the menu
/// pointer. Created by Init and ticked once a frame by the start, after the movement gestures.
/// </summary>
internal static class SVRActionsManager
{
    /// <summary>
    /// A VR button (or a move stick direction) held down as the game's action Name. Key or Button is
    /// what the press went to and Windows whether it went through the Windows key sender, so the
    /// release reaches the same key the same way.
    /// </summary>
    private sealed class Bind
    {
        public SteamVR_Action_Boolean Action;
        public string Name;
        public bool Held, Windows;
        public VirtualKeyCode? Key;
        public MouseButton? Button;
    }

    private static Bind[] Binds;
    private static Bind SlideBind, WhiplashBind;
    // Forward, left, backward, right from the move stick, in that order.
    private static Bind[] Moves;
    // The mouse's control names in the Input System.
    private static readonly Dictionary<string, MouseButton> MouseButtons = new()
    {
        ["leftButton"] = MouseButton.LeftButton, ["rightButton"] = MouseButton.RightButton, ["middleButton"] = MouseButton.MiddleButton,
        ["backButton"] = MouseButton.XButton1, ["forwardButton"] = MouseButton.XButton2,
    };
    private static readonly HashSet<string> WarnedControls = new();
    private static InputSimulator Sim;

    private static bool SlideGesture;
    private static bool YankPending, Yanked;
    private static bool SnapHeld;

    public static void Init()
    {
        if (Binds != null) return;
        Sim = new InputSimulator();
        var A = SteamVR_Actions._default;
        // Each presses what the game binds its action to when it goes down.
        Binds = new[]
        {
            new Bind { Action = A.Shoot, Name = "Shoot" },
            new Bind { Action = A.AltShoot, Name = "AltShoot" },
            new Bind { Action = A.Jump, Name = "Jump" },
            new Bind { Action = A.Dash, Name = "Dash" },
            SlideBind = new Bind { Action = A.Slide, Name = "Slide" },
            new Bind { Action = A.Punch, Name = "Punch" },
            new Bind { Action = A.SwapArm, Name = "SwapArm" },
            WhiplashBind = new Bind { Action = A.Whiplash, Name = "Whiplash" },
            new Bind { Action = A.SwapVariation, Name = "SwapVariation" },
            new Bind { Action = A.Pause, Name = "Pause" },
        };
        Moves = new[] { "MoveForward", "MoveLeft", "MoveBackward", "MoveRight" }.Select(N => new Bind { Name = N }).ToArray();
    }

    /// <summary>Holds the slide input while On (a slam or a crouch), on top of the slide button.</summary>
    public static void SetSlideGesture(bool On) => SlideGesture = On;

    /// <summary>
    /// Pulls the caught whiplash: its key goes down this frame and up the next. Once per catch; false
    /// when nothing is caught or this catch was already pulled.
    /// </summary>
    public static bool YankWhiplash()
    {
        var Arm = Vars.Registered<HookArm>();
        if (Arm == null || Arm.state != HookState.Caught || Yanked) return false;
        Yanked = YankPending = true;
        return true;
    }

    public static void Tick()
    {
        Init();
        UIInteraction.Tick();
        Turn();

        var Arm = Vars.Registered<HookArm>();
        // A new catch may be yanked again.
        if (Arm == null || Arm.state != HookState.Caught) Yanked = false;
        var Yank = YankPending;
        YankPending = false;

        foreach (var B in Binds)
            Set(B, B.Action.GetState(SteamVR_Input_Sources.Any)
                || (B == SlideBind && SlideGesture) || (B == WhiplashBind && Yank));

        // The stick past the dead zone holds the matching direction: (0.5, -0.7) holds right and backward.
        var Move = SteamVR_Actions._default.Move.GetAxis(SteamVR_Input_Sources.Any);
        var Dead = Vars.Config.Controllers.Deadzone;
        var Wanted = new[] { Move.y > Dead, Move.x < -Dead, Move.y < -Dead, Move.x > Dead };
        for (var I = 0; I < 4; I++) Set(Moves[I], Wanted[I]);

        // One notch per press; up is the next weapon.
        if (SteamVR_Actions._default.NextWeapon.GetStateDown(SteamVR_Input_Sources.Any)) Scroll(1);
        if (SteamVR_Actions._default.PreviousWeapon.GetStateDown(SteamVR_Input_Sources.Any)) Scroll(-1);
    }

    /// <summary>
    /// The turn stick sets TurnVector; past the dead zone it turns the view: SnapAngles once per push
    /// with SnapTurn, else smoothly, e.g. a full push at 300 °/s turns 3.3° a frame at 90 fps.
    /// </summary>
    private static void Turn()
    {
        var C = Vars.Config.Controllers;
        InputVars.TurnVector = SteamVR_Actions._default.Turn.GetAxis(SteamVR_Input_Sources.Any);
        var X = InputVars.TurnVector.x;
        if (Mathf.Abs(X) <= C.Deadzone)
        {
            SnapHeld = false;
            return;
        }
        // The paused view stays put, so the menu stays in front of the player.
        if (Vars.IsPaused) return;
        if (C.SnapTurn)
        {
            if (SnapHeld) return;
            SnapHeld = true;
            InputVars.TurnOffset = Mathf.Repeat(InputVars.TurnOffset + Mathf.Sign(X) * C.SnapAngles, 360f);
        }
        else
        {
            InputVars.TurnOffset = Mathf.Repeat(InputVars.TurnOffset + X * C.SmoothSpeed * Time.unscaledDeltaTime, 360f);
        }
    }

    /// <summary>At quit: lets go of every key and button held, through the path that pressed it.</summary>
    public static void ReleaseAll()
    {
        if (Binds == null) return;
        foreach (var B in Binds.Concat(Moves)) Set(B, false);
    }

    // Into the game through the virtual keyboard and mouse; as Windows input while they are not ready.
    private static void Set(Bind B, bool Down)
    {
        if (Down == B.Held) return;
        B.Held = Down;
        if (Down)
        {
            B.Windows = !VirtualInput.Ready;
            (B.Key, B.Button) = Binding(B.Name);
        }
        if (B.Key is { } Code)
        {
            if (!B.Windows) VirtualInput.SetKey(Code, Down);
            else if (Down) Sim.Keyboard.KeyDown(Code);
            else Sim.Keyboard.KeyUp(Code);
        }
        else if (B.Button is { } Mb)
        {
            if (!B.Windows) VirtualInput.SetButton(Mb, Down);
            else if (Mb == MouseButton.LeftButton) { if (Down) Sim.Mouse.LeftButtonDown(); else Sim.Mouse.LeftButtonUp(); }
            else if (Mb == MouseButton.RightButton) { if (Down) Sim.Mouse.RightButtonDown(); else Sim.Mouse.RightButtonUp(); }
            else if (Mb == MouseButton.MiddleButton) { if (Down) Sim.Mouse.MiddleButtonDown(); else Sim.Mouse.MiddleButtonUp(); }
            else if (Down) Sim.Mouse.XButtonDown(Mb == MouseButton.XButton1 ? 1 : 2);
            else Sim.Mouse.XButtonUp(Mb == MouseButton.XButton1 ? 1 : 2);
        }
    }

    /// <summary>
    /// The key or mouse button the game binds Action to now: "&lt;Keyboard&gt;/space" is SPACE,
    /// "&lt;Mouse&gt;/leftButton" the left button. A key with no code warns once and is neither.
    /// </summary>
    private static (VirtualKeyCode?, MouseButton?) Binding(string Action)
    {
        var Path = InputManager.Instance.Bindings[Action];
        var Control = Path.Substring(Path.LastIndexOf('/') + 1);
        if (Path.StartsWith("<Mouse>")) return (null, MouseButtons.TryGetValue(Control, out var B) ? B : null);
        if (InputMap.Keys.TryGetValue(Control, out var Code) && Code.HasValue) return (Code, null);
        if (WarnedControls.Add(Control))
            Vars.Log.LogWarning($"The key {Control} is not on the virtual keyboard; rebind that action in the game to another key.");
        return (null, null);
    }

    private static void Scroll(int Notches)
    {
        if (!VirtualInput.Scroll(Notches)) Sim.Mouse.VerticalScroll(Notches);
    }
}
