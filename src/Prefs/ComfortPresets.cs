using Plugin.Systems;

namespace Plugin.Prefs;

/// <summary>
/// Named bundles that set several comfort-related settings at once. BEGINNER uses snap turning with
/// 45 degree steps, a strong vignette, no screen flashes and no weapon shake. STANDARD uses smooth
/// turning at 300, no vignette, reduced flashes and a little weapon shake. ULTRAKILL uses smooth
/// turning at 360, no vignette, full flashes and full weapon shake.
///
/// `Current()` works out which preset the live numbers match, falling back to CUSTOM as soon as
/// anything is off these exact values.
/// </summary>
internal static class ComfortPresets
{
    /// <summary>
    /// Next() steps through presets in this order. Each entry must match a case in Apply and a name
    /// returned by Current.
    /// </summary>
    public static readonly string[] Names = ["BEGINNER", "STANDARD", "ULTRAKILL"];

    public static void Apply(string Name)
    {
        NewConfig Config = Vars.Config;

        // Any other name leaves every setting unchanged.
        switch (Name)
        {
            case "BEGINNER":
                // BEGINNER leaves SmoothSpeed as it was, and the other presets leave SnapAngles as
                // it was.
                Config.Controllers.SnapTurn = true;
                Config.Controllers.SnapAngles = 45f;
                Config.Comfort.Vignette = true;
                Config.Comfort.VignetteStrength = 0.95f;
                Config.Comfort.ScreenFlashes = "Off";
                Config.Comfort.WeaponShake = 0f;
                break;

            case "STANDARD":
                Config.Controllers.SnapTurn = false;
                Config.Controllers.SmoothSpeed = 300f;
                Config.Comfort.Vignette = false;
                Config.Comfort.VignetteStrength = 0.85f;
                Config.Comfort.ScreenFlashes = "Reduced";
                Config.Comfort.WeaponShake = 0.1f;
                break;

            case "ULTRAKILL":
                Config.Controllers.SnapTurn = false;
                Config.Controllers.SmoothSpeed = 360f;
                Config.Comfort.Vignette = false;
                Config.Comfort.VignetteStrength = 0.85f;
                Config.Comfort.ScreenFlashes = "Full";
                Config.Comfort.WeaponShake = 1f;
                break;
        }
    }

    /// <summary>
    /// Whichever preset the current values exactly match, or CUSTOM if the player has tweaked anything
    /// outside a preset's footprint.
    /// </summary>
    public static string Current()
    {
        NewConfig C = Vars.Config;

        // ScreenFlashes is matched by exact, case-sensitive string comparison.
        bool Beginner = C.Controllers.SnapTurn
                    && Near(C.Controllers.SnapAngles, 45f)
                    && C.Comfort.Vignette
                    && Near(C.Comfort.VignetteStrength, 0.95f)
                    && C.Comfort.ScreenFlashes == "Off"
                    && Near(C.Comfort.WeaponShake, 0f);

        if (Beginner) return "BEGINNER";

        // SnapAngles and VignetteStrength are not compared for STANDARD or ULTRAKILL, so changing
        // only those keeps the preset name.
        bool Standard = !C.Controllers.SnapTurn
                     && Near(C.Controllers.SmoothSpeed, 300f)
                     && !C.Comfort.Vignette
                     && C.Comfort.ScreenFlashes == "Reduced"
                     && Near(C.Comfort.WeaponShake, 0.1f);

        if (Standard) return "STANDARD";

        bool Ultrakill = !C.Controllers.SnapTurn
                      && Near(C.Controllers.SmoothSpeed, 360f)
                      && !C.Comfort.Vignette
                      && C.Comfort.ScreenFlashes == "Full"
                      && Near(C.Comfort.WeaponShake, 1f);

        return Ultrakill ? "ULTRAKILL" : "CUSTOM";
    }

    /// <summary>Steps the cycle forward one preset from wherever the player currently is.</summary>
    public static string Next()
    {
        int Index = System.Array.IndexOf(Names, Current());
        // CUSTOM is not in Names, so IndexOf gives -1 and the cycle starts over at BEGINNER. From
        // ULTRAKILL, (2 + 1) % 3 = 0 also wraps to BEGINNER.
        return Names[(Index + 1) % Names.Length];
    }

    /// <summary>
    /// Floats match within 0.001 rather than exactly, so 0.1004 still counts as 0.1 but 0.102 does
    /// not.
    /// </summary>
    private static bool Near(float A, float B) => System.Math.Abs(A - B) < 0.001f;
}
