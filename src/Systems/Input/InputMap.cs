using System.Collections.Generic;
using WindowsInput.Native;
using static WindowsInput.Native.VirtualKeyCode;

namespace Plugin.Systems.Input;

/// <summary>
/// The keyboard's control names in the Input System and the Windows key code each one stands for. A
/// null code is a key Windows cannot tell apart or has no code for.
/// </summary>
internal static class InputMap
{
    public static readonly Dictionary<string, VirtualKeyCode?> Keys = Build();

    private static Dictionary<string, VirtualKeyCode?> Build()
    {
        var Map = new Dictionary<string, VirtualKeyCode?>
        {
            ["space"] = SPACE, ["enter"] = RETURN, ["tab"] = TAB, ["backquote"] = OEM_3, ["quote"] = OEM_7,
            ["semicolon"] = OEM_1, ["comma"] = OEM_COMMA, ["period"] = OEM_PERIOD, ["slash"] = OEM_2,
            ["backslash"] = OEM_5, ["leftBracket"] = OEM_4, ["rightBracket"] = OEM_6, ["minus"] = OEM_MINUS,
            ["equals"] = OEM_PLUS, ["leftShift"] = LSHIFT, ["rightShift"] = RSHIFT, ["leftAlt"] = LMENU,
            ["rightAlt"] = RMENU, ["leftCtrl"] = LCONTROL, ["rightCtrl"] = RCONTROL, ["leftMeta"] = LWIN,
            ["rightMeta"] = RWIN, ["contextMenu"] = APPS, ["escape"] = ESCAPE, ["leftArrow"] = LEFT,
            ["rightArrow"] = RIGHT, ["upArrow"] = UP, ["downArrow"] = DOWN, ["backspace"] = BACK,
            ["pageDown"] = NEXT, ["pageUp"] = PRIOR, ["home"] = HOME, ["end"] = END, ["insert"] = INSERT,
            ["delete"] = DELETE, ["capsLock"] = CAPITAL, ["numLock"] = NUMLOCK, ["printScreen"] = SNAPSHOT,
            ["scrollLock"] = SCROLL, ["pause"] = PAUSE, ["numpadDivide"] = DIVIDE, ["numpadMultiply"] = MULTIPLY,
            ["numpadPlus"] = ADD, ["numpadMinus"] = SUBTRACT, ["numpadPeriod"] = DECIMAL,
            // Windows sends the numpad's Enter as RETURN, and has no numpad equals or OEM1-5 keys.
            ["numpadEnter"] = null, ["numpadEquals"] = null,
            ["OEM1"] = null, ["OEM2"] = null, ["OEM3"] = null, ["OEM4"] = null, ["OEM5"] = null,
        };
        // Letters, digits and F keys run in order in both: "c" is VK_A + 2, "7" is VK_0 + 7, "f3" is F1 + 2.
        for (var C = 'a'; C <= 'z'; C++) Map[C.ToString()] = (VirtualKeyCode)((int)VK_A + C - 'a');
        for (var D = 0; D <= 9; D++)
        {
            Map[D.ToString()] = (VirtualKeyCode)((int)VK_0 + D);
            Map["numpad" + D] = (VirtualKeyCode)((int)NUMPAD0 + D);
        }
        for (var F = 1; F <= 12; F++) Map["f" + F] = (VirtualKeyCode)((int)F1 + F - 1);
        return Map;
    }
}
