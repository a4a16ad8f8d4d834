// Stand-in for the Windows key-press library: its key sender and its two enums. Nothing reaches
// Windows; every key and button sent is recorded for a host or test to read.
using System.Collections.Generic;
using WindowsInput.Native;

namespace WindowsInput.Native
{
    /// <summary>Windows virtual-key codes.</summary>
    public enum VirtualKeyCode : ushort
    {
        BACK = 0x08, TAB, RETURN = 0x0D, PAUSE = 0x13, CAPITAL,
        ESCAPE = 0x1B, SPACE = 0x20, PRIOR, NEXT, END, HOME, LEFT, UP, RIGHT, DOWN, SNAPSHOT = 0x2C, INSERT, DELETE,
        VK_0 = 0x30, VK_1, VK_2, VK_3, VK_4, VK_5, VK_6, VK_7, VK_8, VK_9,
        VK_A = 0x41, VK_B, VK_C, VK_D, VK_E, VK_F, VK_G, VK_H, VK_I, VK_J, VK_K, VK_L, VK_M,
        VK_N, VK_O, VK_P, VK_Q, VK_R, VK_S, VK_T, VK_U, VK_V, VK_W, VK_X, VK_Y, VK_Z,
        LWIN = 0x5B, RWIN, APPS,
        NUMPAD0 = 0x60, NUMPAD1, NUMPAD2, NUMPAD3, NUMPAD4, NUMPAD5, NUMPAD6, NUMPAD7, NUMPAD8, NUMPAD9,
        MULTIPLY, ADD, SUBTRACT = 0x6D, DECIMAL, DIVIDE,
        F1 = 0x70, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13,
        NUMLOCK = 0x90, SCROLL,
        LSHIFT = 0xA0, RSHIFT, LCONTROL, RCONTROL, LMENU, RMENU,
        OEM_1 = 0xBA, OEM_PLUS, OEM_COMMA, OEM_MINUS, OEM_PERIOD, OEM_2, OEM_3,
        OEM_4 = 0xDB, OEM_5, OEM_6, OEM_7,
    }
}

namespace WindowsInput
{
    public enum MouseButton { LeftButton, MiddleButton, RightButton, XButton1, XButton2 }

    /// <summary>
    /// Sends keys and mouse input. Host knobs (static, shared by every instance): KeyLog and ButtonLog
    /// (every (key, down) sent, in order), HeldKeys/HeldButtons (what is down now), Scrolled (notches,
    /// up positive), Clear().
    /// </summary>
    public class InputSimulator
    {
        public static readonly List<(VirtualKeyCode Key, bool Down)> KeyLog = new();
        public static readonly List<(MouseButton Button, bool Down)> ButtonLog = new();
        public static readonly HashSet<VirtualKeyCode> HeldKeys = new();
        public static readonly HashSet<MouseButton> HeldButtons = new();
        public static int Scrolled;

        public KeyboardSimulator Keyboard { get; }
        public MouseSimulator Mouse { get; }
        public InputSimulator() { Keyboard = new KeyboardSimulator(); Mouse = new MouseSimulator(); }

        public static void Clear()
        {
            KeyLog.Clear(); ButtonLog.Clear(); HeldKeys.Clear(); HeldButtons.Clear();
            Scrolled = 0;
        }

        internal static void Key(VirtualKeyCode Code, bool Down)
        {
            KeyLog.Add((Code, Down));
            // Held keys are a set, so a repeated down of one key adds nothing and a single up
            // clears it, however many downs came before.
            if (Down) HeldKeys.Add(Code); else HeldKeys.Remove(Code);
        }

        internal static void Button(MouseButton B, bool Down)
        {
            ButtonLog.Add((B, Down));
            if (Down) HeldButtons.Add(B); else HeldButtons.Remove(B);
        }
    }

    public class KeyboardSimulator
    {
        public KeyboardSimulator KeyDown(VirtualKeyCode Key) { InputSimulator.Key(Key, true); return this; }
        public KeyboardSimulator KeyUp(VirtualKeyCode Key) { InputSimulator.Key(Key, false); return this; }
    }

    public class MouseSimulator
    {
        public MouseSimulator LeftButtonDown() => Set(MouseButton.LeftButton, true);
        public MouseSimulator LeftButtonUp() => Set(MouseButton.LeftButton, false);
        public MouseSimulator RightButtonDown() => Set(MouseButton.RightButton, true);
        public MouseSimulator RightButtonUp() => Set(MouseButton.RightButton, false);
        public MouseSimulator MiddleButtonDown() => Set(MouseButton.MiddleButton, true);
        public MouseSimulator MiddleButtonUp() => Set(MouseButton.MiddleButton, false);
        /// <summary>ButtonId 1 is the back button (XButton1), 2 the forward one (XButton2).</summary>
        public MouseSimulator XButtonDown(int ButtonId) => Set(ButtonId == 2 ? MouseButton.XButton2 : MouseButton.XButton1, true);
        /// <summary>
        /// Any id other than 2 counts as XButton1 here; the real library passes the id on to
        /// Windows as given.
        /// </summary>
        public MouseSimulator XButtonUp(int ButtonId) => Set(ButtonId == 2 ? MouseButton.XButton2 : MouseButton.XButton1, false);
        /// <summary>
        /// Only the running total is kept, so opposite scrolls cancel out and single scroll steps
        /// are not recorded.
        /// </summary>
        public MouseSimulator VerticalScroll(int Clicks) { InputSimulator.Scrolled += Clicks; return this; }
        private MouseSimulator Set(MouseButton B, bool Down) { InputSimulator.Button(B, Down); return this; }
    }
}
