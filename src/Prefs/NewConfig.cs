namespace Plugin.Prefs;

/// <summary>
/// Every setting the plug-in reads, saved as one JSON file by ConfigJSON. The defaults are the
/// STANDARD comfort preset (smooth turning at 300, no vignette, reduced flashes, a little shake).
/// </summary>
public class NewConfig
{
    public _Controllers Controllers = new();
    public _Comfort Comfort = new();
    public _Gestures Gestures = new();
    public _UIInteraction UIInteraction = new();
    public _CBS CBS = new();
    public _MBP MBP = new();
    public _Misc Misc = new();
    public _StreamerView StreamerView = new();

    // Punching by swinging the arm instead of the button.
    public bool EnableMBP = false;
    public float MovementMultiplier = 1f;
    public float JumpMultiplier = 1f;
    // Metres added to the measured standing height, e.g. 0.05 puts the eyes 5 cm higher.
    public float HeightOffset = 0f;

    public class _Controllers
    {
        public bool SnapTurn = false;
        public float SnapAngles = 45f;
        // Degrees a second with the stick fully over.
        public float SmoothSpeed = 300f;
        public float Deadzone = 0.2f;
        public bool LeftHanded = false;
        public bool EnableHaptics = true;
        public float RumbleStrength = 1f;
        public bool FingerTracking = true;
        public bool ParryWarning = true;
        public bool AdaptiveTriggers = true;
    }

    public class _Comfort
    {
        public bool Vignette = false;
        public float VignetteStrength = 0.85f;
        // "Full", "Reduced" or "Off".
        public string ScreenFlashes = "Reduced";
        public float WeaponShake = 0.1f;
        public bool SmoothGravity = true;
        public bool LowHealthWarning = true;
    }

    public class _Gestures
    {
        public bool SlamWithFists = true;
        public bool YankWhiplash = true;
        public bool CrouchSlide = true;
        // Hand speeds in m/s; a brisk punch down or pull back is about 2.
        public float SlamSpeed = 1.5f;
        public float YankSpeed = 1.5f;
        // Metres below the standing head height that start a slide (0.15 to 0.8).
        public float CrouchDepth = 0.3f;
    }

    public class _UIInteraction
    {
        public bool ControllerBased = true;
        // 0.04 shows as 100% in the settings column.
        public float UISize = 0.04f;
        public bool WristHud = true;
    }

    public class _CBS
    {
        // Metres along the aim where the crosshair and the whiplash ring rest.
        public float CrosshairDistance = 5f;
        public bool WhiplashMarker = true;
    }

    public class _MBP
    {
        public bool CoinThrow = true;
        // "Eyes" aims parries by the PSVR2 gaze.
        public string ParryAim = "Eyes";
    }

    public class _Misc
    {
        public bool MirrorFix = true;
    }

    public class _StreamerView
    {
        public bool On = true;
        // "Always", "Parries" or "Off".
        public string Overlay = "Always";
        // "Corner", "Side by side" or "Off".
        public string Comparison = "Off";
        // Pixel height of the 16:9 picture: 1080 gives 1920x1080.
        public int Height = 1080;
        // Pictures a second; 0 draws every frame.
        public int FrameRate = 30;
        // Horizontal degrees.
        public float FieldOfView = 90f;
        // "Off", "Small" or "Large" (anything else is normal size).
        public string Hud = "Small";
        // "Off", "Low" or "High" (anything else is in between).
        public string TurnSmoothing = "Low";
        // 0 keeps the head's roll, 1 levels it fully.
        public float LevelHorizon = 1f;
    }
}
