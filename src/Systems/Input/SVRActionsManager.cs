using Plugin.Systems.UI;
using UnityEngine;
using Valve.VR;
using WindowsInput;
using WindowsInput.Native;

namespace Plugin.Systems.Input;

/// <summary>
/// The input manager: turns the controllers' SteamVR actions into the game's own input (its default
/// keys, mouse buttons and weapon scroll), turns the view with the turn stick, and runs the menu
/// pointer. Created by Init and ticked once a frame by the start, after the movement gestures.
/// </summary>
internal static class SVRActionsManager
{
    /// <summary>A button held down as a game key, or a mouse button when Key is null.</summary>
    private sealed class Bind
    {
        public SteamVR_Action_Boolean Action;
        public VirtualKeyCode? Key;
        public MouseButton Button;
        public bool Held;
    }

    private static Bind[] Binds;
    private static Bind SlideBind, WhiplashBind;
    // W, A, S, D from the move stick, in that order.
    private static readonly VirtualKeyCode[] MoveKeys = { VirtualKeyCode.VK_W, VirtualKeyCode.VK_A, VirtualKeyCode.VK_S, VirtualKeyCode.VK_D };
    private static readonly bool[] MoveHeld = new bool[4];
    private static InputSimulator Sim;

    private static bool SlideGesture;
    private static bool YankPending, Yanked;
    private static bool SnapHeld;

    public static void Init()
    {
        if (Binds != null) return;
        Sim = new InputSimulator();
        var A = SteamVR_Actions._default;
        // The game's default bindings.
        Binds = new[]
        {
            new Bind { Action = A.Shoot, Button = MouseButton.LeftButton },
            new Bind { Action = A.AltShoot, Button = MouseButton.RightButton },
            new Bind { Action = A.Jump, Key = VirtualKeyCode.SPACE },
            new Bind { Action = A.Dash, Key = VirtualKeyCode.LSHIFT },
            SlideBind = new Bind { Action = A.Slide, Key = VirtualKeyCode.LCONTROL },
            new Bind { Action = A.Punch, Key = VirtualKeyCode.VK_F },
            new Bind { Action = A.SwapArm, Key = VirtualKeyCode.VK_G },
            WhiplashBind = new Bind { Action = A.Whiplash, Key = VirtualKeyCode.VK_R },
            new Bind { Action = A.SwapVariation, Key = VirtualKeyCode.VK_E },
            new Bind { Action = A.Pause, Key = VirtualKeyCode.ESCAPE },
        };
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
        {
            var Down = B.Action.GetState(SteamVR_Input_Sources.Any)
                || (B == SlideBind && SlideGesture) || (B == WhiplashBind && Yank);
            if (Down == B.Held) continue;
            B.Held = Down;
            if (B.Key.HasValue) Key(B.Key.Value, Down);
            else Button(B.Button, Down);
        }

        // The stick past the dead zone holds the matching key: (0.5, -0.7) holds D and S.
        var Move = SteamVR_Actions._default.Move.GetAxis(SteamVR_Input_Sources.Any);
        var Dead = Vars.Config.Controllers.Deadzone;
        var Wanted = new[] { Move.y > Dead, Move.x < -Dead, Move.y < -Dead, Move.x > Dead };
        for (var I = 0; I < 4; I++)
        {
            if (Wanted[I] == MoveHeld[I]) continue;
            MoveHeld[I] = Wanted[I];
            Key(MoveKeys[I], Wanted[I]);
        }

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

    // Into the game through the virtual keyboard and mouse; as Windows input while they are not ready.
    private static void Key(VirtualKeyCode Code, bool Down)
    {
        if (VirtualInput.Ready) VirtualInput.SetKey(Code, Down);
        else if (Down) Sim.Keyboard.KeyDown(Code);
        else Sim.Keyboard.KeyUp(Code);
    }

    private static void Button(MouseButton B, bool Down)
    {
        if (VirtualInput.Ready) VirtualInput.SetButton(B, Down);
        else if (B == MouseButton.LeftButton) { if (Down) Sim.Mouse.LeftButtonDown(); else Sim.Mouse.LeftButtonUp(); }
        else if (Down) Sim.Mouse.RightButtonDown();
        else Sim.Mouse.RightButtonUp();
    }

    private static void Scroll(int Notches)
    {
        if (!VirtualInput.Scroll(Notches)) Sim.Mouse.VerticalScroll(Notches);
    }
}
