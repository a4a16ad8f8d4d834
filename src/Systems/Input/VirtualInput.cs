/*
 * Runs VR button presses through a virtual keyboard and mouse added to Unity's Input System. Init
 * adds both devices and builds a map from Windows key codes to keyboard keys. The setters then
 * queue whole-device state events from the stored KbState and MsState. Every setter returns false,
 * or does nothing, until Init has succeeded. If Init fails it tears the devices down and returns
 * false, so it can be called again.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using WindowsInput;
using WindowsInput.Native;
using MouseButton = WindowsInput.MouseButton;

namespace Plugin.Systems.Input;

/// <summary>
/// One virtual keyboard and mouse that VR buttons write into.
/// </summary>
internal static partial class VirtualInput
{
    private static Keyboard Kb;

    private static Mouse Ms;

    /// <summary>
    /// Holds every key currently down. Each queued event replaces the whole keyboard state, so
    /// without this record pressing one key would release all the others.
    /// </summary>
    private static KeyboardState KbState;

    private static MouseState MsState;

    /// <summary>
    /// Filled only in Init. When several InputMap entries share a code, the first one found wins.
    /// </summary>
    private static readonly Dictionary<VirtualKeyCode, Key> KeyOf = new();
    /// <summary>
    /// Makes each unmapped code log its warning once rather than on every press.
    /// </summary>
    private static readonly HashSet<VirtualKeyCode> WarnedKeys = new();

    public static Keyboard KeyboardDevice => Ready ? Kb : null;

    /// <summary>
    /// Requires both devices to still be added. If either is removed, the setters return false
    /// until Init runs again.
    /// </summary>
    public static bool Ready => Kb != null && Ms != null && Kb.added && Ms.added;

    public static bool Init()
    {
        if (Ready)
        {
            return true;
        }

        try
        {
            // Removing the handler first keeps a repeated Init from subscribing it twice.
            InputSystem.onDeviceCommand -= AnswerCommand;
            InputSystem.onDeviceCommand += AnswerCommand;
            Kb = InputSystem.AddDevice<Keyboard>("VRTRAKILL Keyboard");
            Ms = InputSystem.AddDevice<Mouse>("VRTRAKILL Mouse");
            KbState = new KeyboardState();
            MsState = new MouseState();

            foreach (var pair in InputMap.Keys)
            {
                // Skips entries with no code and codes already mapped. A name with no matching
                // control on the keyboard returns null and is skipped too.
                if (pair.Value.HasValue && !KeyOf.ContainsKey(pair.Value.Value))
                {
                    var control = Kb.TryGetChildControl<KeyControl>(pair.Key);
                    if (control != null)
                    {
                        KeyOf[pair.Value.Value] = control.keyCode;
                    }
                }
            }

            Vars.Log.LogInfo(
                $"VR buttons go to a virtual keyboard and mouse inside the game (background behavior {InputSystem.settings.backgroundBehavior}, " +
                $"run in background: keyboard {Kb.canRunInBackground}, mouse {Ms.canRunInBackground}).");
            return true;
        }
        catch (System.Exception e)
        {
            Vars.Log.LogWarning($"The virtual keyboard and mouse could not be added, so VR buttons are sent as Windows key presses: {e}");
            // Clears half-added devices so the next Init starts over instead of stacking extra
            // devices.
            Remove();
            return false;
        }
    }

    /// <summary>Drops half-built devices so a retry does not duplicate them.</summary>
    private static void Remove()
    {
        InputSystem.onDeviceCommand -= AnswerCommand;
        try
        { if (Kb != null && Kb.added) InputSystem.RemoveDevice(Kb); }
        catch { }
        try
        { if (Ms != null && Ms.added) InputSystem.RemoveDevice(Ms); }
        catch { }
        Kb = null;
        Ms = null;
    }

    /// <summary>
    /// Whether a key has an entry point on the virtual keyboard.
    /// </summary>
    public static bool HasKey(VirtualKeyCode Code) => KeyOf.ContainsKey(Code);

    /// <summary>
    /// Returns true when <paramref name="Code"/> has an entry point on the
    /// keyboard.
    /// </summary>
    public static bool SetKey(VirtualKeyCode Code, bool Down)
    {
        if (!Ready)
        {
            return false;
        }

        if (!KeyOf.TryGetValue(Code, out var key))
        {
            if (WarnedKeys.Add(Code))
            {
                Vars.Log.LogWarning($"The key {Code} is not on the virtual keyboard; rebind that action in the game to another key.");
            }
            return false;
        }

        // The state is changed first and then queued whole, so other held keys stay down.
        KbState.Set(key, Down);
        InputSystem.QueueStateEvent(Kb, KbState);
        return true;
    }

    public static bool SetButton(MouseButton Button, bool Down)
    {
        if (!Ready)
        {
            return false;
        }

        UnityEngine.InputSystem.LowLevel.MouseButton button;
        switch (Button)
        {
            case MouseButton.LeftButton:
                button = UnityEngine.InputSystem.LowLevel.MouseButton.Left;
                break;
            case MouseButton.RightButton:
                button = UnityEngine.InputSystem.LowLevel.MouseButton.Right;
                break;
            case MouseButton.MiddleButton:
                button = UnityEngine.InputSystem.LowLevel.MouseButton.Middle;
                break;
            // The two extra buttons become Back and Forward in that order.
            case MouseButton.XButton1:
                button = UnityEngine.InputSystem.LowLevel.MouseButton.Back;
                break;
            case MouseButton.XButton2:
                button = UnityEngine.InputSystem.LowLevel.MouseButton.Forward;
                break;
            // Any other button queues nothing and reports false.
            default:
                return false;
        }

        // WithButton returns a changed copy, so the result is stored back to keep the button held
        // in later events.
        MsState = MsState.WithButton(button, Down);
        // Clears scroll so a button event never repeats an earlier scroll.
        MsState.scroll = Vector2.zero;
        InputSystem.QueueStateEvent(Ms, MsState);
        return true;
    }

    /// <summary>Scrolls in notches; 120 units each matches a wheel detent.</summary>
    public static bool Scroll(int Notches)
    {
        if (!Ready)
        {
            return false;
        }

        Ms.MakeCurrent();
        // Scrolls on a copy, so MsState keeps zero scroll. For example, Notches = -2 queues a
        // scroll of (0, -240).
        var state = MsState;
        state.scroll = new Vector2(0f, 120f * Notches);
        InputSystem.QueueStateEvent(Ms, state);
        return true;
    }

    /// <summary>Lets go of everything, so disposing cannot leave a key held.</summary>
    public static void ReleaseAll()
    {
        if (!Ready)
        {
            return;
        }

        // Fresh states have nothing pressed, so one event per device releases every key and
        // button.
        KbState = new KeyboardState();
        MsState = new MouseState();
        InputSystem.QueueStateEvent(Kb, KbState);
        InputSystem.QueueStateEvent(Ms, MsState);
    }
}
