// Stand-in for the engine's new Input System (UnityEngine.InputSystem, .Controls, .LowLevel): devices,
// a keyboard and a mouse with their controls, state events and device commands.
// State events take effect as the real system does: at the start of the next frame (read lazily on the
// first read after Time.frameCount moved on), or at once with InputSystem.Update().
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    /// <summary>One named control on a device; names match case-insensitively, as control paths do.</summary>
    public class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public override string ToString() => GetType().Name + ":/" + device?.name + (device == this ? "" : "/" + name);
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    /// <summary>A device; its controls are made with it. Commands go first to InputSystem.onDeviceCommand.</summary>
    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> Controls = new();
        internal bool? Enabled, Background;
        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        public InputDevice() { device = this; }

        /// <summary>Asked of the device once (QueryEnabledStateCommand); a failed query counts as enabled.</summary>
        public bool enabled
        {
            get
            {
                if (Enabled == null) { var C = QueryEnabledStateCommand.Create(); Enabled = ExecuteCommand(ref C) < 0 || C.isEnabled; }
                return Enabled.Value;
            }
        }

        /// <summary>Asked of the device once (QueryCanRunInBackground); a failed query counts as no.</summary>
        public bool canRunInBackground
        {
            get
            {
                if (Background == null) { var C = QueryCanRunInBackground.Create(); Background = ExecuteCommand(ref C) >= 0 && C.canRunInBackground; }
                return Background.Value;
            }
        }

        public virtual void MakeCurrent() { }

        public InputControl TryGetChildControl(string path) =>
            Controls.Find(C => string.Equals(C.name, path, StringComparison.OrdinalIgnoreCase));

        /// <summary>Null when no control has the name; throws when it has another type, as the real one does.</summary>
        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
        {
            var C = TryGetChildControl(path);
            if (C == null) return null;
            return C as TControl ?? throw new InvalidOperationException($"Expected control '{path}' to be of type '{typeof(TControl).Name}' but is of type '{C.GetType().Name}' instead");
        }

        public unsafe long ExecuteCommand<TCommand>(ref TCommand command) where TCommand : struct, IInputDeviceCommandInfo
        {
            fixed (byte* P = &Unsafe.As<TCommand, byte>(ref command))
                return ExecuteCommand((InputDeviceCommand*)P);
        }

        /// <summary>Every onDeviceCommand handler in turn; the first non-null answer wins. No native device
        /// stands behind these, so an unanswered command fails.</summary>
        protected internal unsafe long ExecuteCommand(InputDeviceCommand* command)
        {
            foreach (var H in InputSystem.CommandHandlers.ToArray())
                if (H(this, command) is long R) return R;
            return InputDeviceCommand.GenericFailure;
        }

        internal T Add<T>(T C, string Name) where T : InputControl
        {
            C.name = Name; C.displayName = Name; C.device = this;
            Controls.Add(C);
            return C;
        }

        // A state the device has no layout for is logged and ignored, as the engine does.
        internal virtual void Apply(object State, int Frame) => Debug.LogError($"State format {((IInputStateTypeInfo)State).format} does not match device '{name}'");
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }
        readonly KeyControl[] Keys = new KeyControl[(int)Key.OEM5 + 1];

        public Keyboard()
        {
            for (var K = Key.Space; K <= Key.OEM5; K++)
            {
                // Control names as the real layout has them: "space", "leftShift", "a", "1" for Digit1, "numpad1".
                var N = K.ToString();
                N = K >= Key.Digit1 && K <= Key.Digit0 ? N.Substring(5) : K >= Key.OEM1 ? N : char.ToLowerInvariant(N[0]) + N.Substring(1);
                Keys[(int)K] = Add(new KeyControl { keyCode = K }, N);
            }
        }

        public KeyControl this[Key key] => key > Key.None && key <= Key.OEM5 ? Keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));
        public override void MakeCurrent() => current = this;
        internal static void Forget(InputDevice D) { if (current == D) current = null; }

        internal override void Apply(object State, int Frame)
        {
            if (State is not KeyboardState S) { base.Apply(State, Frame); return; }
            for (var K = Key.Space; K <= Key.OEM5; K++) Keys[(int)K].Set(S.Get(K) ? 1f : 0f, Frame);
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; private set; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public DeltaControl scroll { get; }

        public Mouse()
        {
            position = Add(new Vector2Control(), "position");
            delta = Add(new DeltaControl(), "delta");
            scroll = Add(new DeltaControl(), "scroll");
            leftButton = Add(new ButtonControl(), "leftButton");
            rightButton = Add(new ButtonControl(), "rightButton");
            middleButton = Add(new ButtonControl(), "middleButton");
            forwardButton = Add(new ButtonControl(), "forwardButton");
            backButton = Add(new ButtonControl(), "backButton");
        }

        public override void MakeCurrent() => current = this;
        internal static void Forget(InputDevice D) { if (current == D) current = null; }

        internal override void Apply(object State, int Frame)
        {
            if (State is not MouseState S) { base.Apply(State, Frame); return; }
            var B = new[] { leftButton, rightButton, middleButton, forwardButton, backButton };
            for (int i = 0; i < B.Length; i++) B[i].Set((S.buttons & (1 << i)) != 0 ? 1f : 0f, Frame);
            position.Set(S.position, Frame);
            delta.Set(S.delta, Frame);
            scroll.Set(S.scroll, Frame);
        }
    }

    public class InputSettings
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, ResetAndDisableAllDevices, IgnoreFocus }
        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    /// <summary>The device list, state events and command hooks.</summary>
    public static class InputSystem
    {
        static readonly List<InputDevice> Devices = new();
        static readonly Queue<(InputDevice Device, object State, int Frame)> Events = new();
        internal static readonly List<InputDeviceCommandDelegate> CommandHandlers = new();
        static int NextId = 1;

        public static InputSettings settings { get; set; } = new();

        public static event InputDeviceCommandDelegate onDeviceCommand
        {
            add { if (value != null) CommandHandlers.Add(value); }
            remove { CommandHandlers.Remove(value); }
        }

        /// <summary>Adds a device and makes it current, as the real system does.</summary>
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var D = new TDevice { name = name ?? typeof(TDevice).Name, deviceId = NextId++ };
            D.displayName = D.name;
            D.added = true;
            Devices.Add(D);
            D.MakeCurrent();
            return D;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Device '{device}' has not been added");
            Devices.Remove(device);
            device.added = false;
            Keyboard.Forget(device);
            Mouse.Forget(device);
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Cannot queue state event for device '{device}' because device has not been added to system");
            Events.Enqueue((device, state, Time.frameCount));
        }

        /// <summary>Processes every queued event now.</summary>
        public static void Update() => Flush(true);

        /// <summary>Events queued in an earlier frame count from the frame after they were queued. Events for
        /// a removed or disabled device are dropped, and while the application is not focused so are those the
        /// background behaviour holds back (by default: devices that cannot run in background). A device that
        /// gets an event becomes current.</summary>
        internal static void Flush(bool Now)
        {
            while (Events.Count > 0 && (Now || Events.Peek().Frame != Time.frameCount))
            {
                var E = Events.Dequeue();
                if (!E.Device.added || !E.Device.enabled || !Application.isFocused && settings.backgroundBehavior switch
                    { InputSettings.BackgroundBehavior.IgnoreFocus => false, InputSettings.BackgroundBehavior.ResetAndDisableAllDevices => true, _ => !E.Device.canRunInBackground })
                    continue;
                E.Device.Apply(E.State, Now ? Time.frameCount : E.Frame + 1);
                E.Device.MakeCurrent();
            }
        }

        // StandIn.Loop.Reset starts over with no devices, events or command handlers.
        static InputSystem() => StandIn.Loop.Resetting += () =>
        {
            foreach (var D in Devices.ToArray()) RemoveDevice(D);
            Events.Clear();
            CommandHandlers.Clear();
            settings = new();
        };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float Value;
        public override float ReadValue() { InputSystem.Flush(false); return Value; }
        internal void Set(float V, int At) => Value = V;
    }

    public class ButtonControl : AxisControl
    {
        public float pressPoint = 0.5f;
        public bool isPressed => ReadValue() >= pressPoint;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 Value;
        public override Vector2 ReadValue() { InputSystem.Flush(false); return Value; }
        internal virtual void Set(Vector2 V, int At) => Value = V;
    }

    /// <summary>A delta (scroll, mouse movement): events in one frame add up, and it reads zero in any later frame.</summary>
    public class DeltaControl : Vector2Control
    {
        int Frame = -1;
        public override Vector2 ReadValue() { InputSystem.Flush(false); return Frame == Time.frameCount ? Value : Vector2.zero; }
        internal override void Set(Vector2 V, int At)
        {
            Value = At == Frame ? Value + V : V;
            Frame = At;
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public unsafe delegate long? InputDeviceCommandDelegate(InputDevice device, InputDeviceCommand* command);

    /// <summary>Four characters packed into an int, the first in the highest byte.</summary>
    public struct FourCC : IEquatable<FourCC>
    {
        int m_Code;
        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ') { m_Code = (a << 24) | (b << 16) | (c << 8) | d; }
        public static bool operator ==(FourCC a, FourCC b) => a.m_Code == b.m_Code;
        public static bool operator !=(FourCC a, FourCC b) => a.m_Code != b.m_Code;
        public bool Equals(FourCC o) => m_Code == o.m_Code;
        public override string ToString() => $"{(char)(m_Code >> 24)}{(char)((m_Code >> 16) & 0xff)}{(char)((m_Code >> 8) & 0xff)}{(char)(m_Code & 0xff)}";
    }

    public interface IInputStateTypeInfo { FourCC format { get; } }
    public interface IInputDeviceCommandInfo { }

    /// <summary>The 8-byte header every command starts with: its type and its full size.</summary>
    [StructLayout(LayoutKind.Explicit, Size = kBaseCommandSize)]
    public unsafe struct InputDeviceCommand : IInputDeviceCommandInfo
    {
        public const int kBaseCommandSize = 8;
        public const long GenericFailure = -1, GenericSuccess = 1;
        [FieldOffset(0)] public FourCC type;
        [FieldOffset(4)] public int sizeInBytes;
        public InputDeviceCommand(FourCC type, int payloadSize = 0) { this.type = type; sizeInBytes = kBaseCommandSize + payloadSize; }
    }

    [StructLayout(LayoutKind.Explicit, Size = kSize)]
    public struct QueryEnabledStateCommand : IInputDeviceCommandInfo
    {
        public static FourCC Type => new('Q', 'E', 'N', 'B');
        internal const int kSize = InputDeviceCommand.kBaseCommandSize + 1;
        [FieldOffset(0)] public InputDeviceCommand baseCommand;
        [FieldOffset(8)] public bool isEnabled;
        public static QueryEnabledStateCommand Create() => new() { baseCommand = new InputDeviceCommand(Type, 1) };
    }

    [StructLayout(LayoutKind.Explicit, Size = kSize)]
    public struct QueryCanRunInBackground : IInputDeviceCommandInfo
    {
        public static FourCC Type => new('Q', 'R', 'I', 'B');
        internal const int kSize = InputDeviceCommand.kBaseCommandSize + 1;
        [FieldOffset(0)] public InputDeviceCommand baseCommand;
        [FieldOffset(8)] public bool canRunInBackground;
        public static QueryCanRunInBackground Create() => new() { baseCommand = new InputDeviceCommand(Type, 1) };
    }

    /// <summary>A bit per Key, Key.None unused.</summary>
    public struct KeyboardState : IInputStateTypeInfo
    {
        ulong Lo, Hi;
        public FourCC format => new('K', 'E', 'Y', 'S');
        public void Set(Key key, bool state)
        {
            int I = (int)key;
            ref ulong W = ref (I < 64 ? ref Lo : ref Hi);
            ulong Bit = 1UL << (I & 63);
            W = state ? W | Bit : W & ~Bit;
        }
        public bool Get(Key key) { int I = (int)key; return ((I < 64 ? Lo : Hi) & (1UL << (I & 63))) != 0; }
    }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position, delta, scroll;
        /// <summary>A bit per MouseButton.</summary>
        public ushort buttons;
        public FourCC format => new('M', 'O', 'U', 'S');
        public MouseState WithButton(MouseButton button, bool state = true)
        {
            var S = this;
            S.buttons = (ushort)(state ? buttons | (1 << (int)button) : buttons & ~(1 << (int)button));
            return S;
        }
    }
}
