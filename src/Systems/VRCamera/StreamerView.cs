/*
 * Renders a flat 16:9 picture of the VR player's view into a render texture, apart from the
 * headset, after the eye cameras for the frame are placed. Each LateUpdate it rebuilds a world
 * camera and a child UI camera whenever the left eye camera changes. It then smooths the head pose
 * in rig-local space, throttles to the configured frame rate, and renders world then UI into the
 * target. For the viewer picture it hides the comfort vignette, the style panel and registered
 * screen effects during rendering, then restores them. When comparison is on, a headset-matched
 * picture goes into a second texture.
 */
using Plugin.Prefs;
using Plugin.Systems.VRCamera.Patches;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using VRTRAKILL.Utilities;

namespace Plugin.Systems.VRCamera;

// Runs after everything else in LateUpdate, so the copy holds the finished cameras.
[DefaultExecutionOrder(1000)]
internal sealed class StreamerView : MonoBehaviour
{
    /// <summary>
    /// Set only by Create, and only while no instance exists; the static accessors below return
    /// null until then.
    /// </summary>
    public static StreamerView Instance { get; private set; }

    public static Camera WorldCamera => Instance == null ? null : Instance.World;
    internal static RenderTexture Picture => Instance == null ? null : Instance.Target;

    /// <summary>
    /// Null unless the comparison mode is active, even if a texture remains from an earlier
    /// comparison.
    /// </summary>
    internal static RenderTexture HeadsetPicture =>
        Instance == null || !Comparing ? null : Instance.HeadsetTarget;

    /// <summary>
    /// Exact string match; any other value, including "Off", turns the comparison off.
    /// </summary>
    private static bool Comparing =>
        Plugin.Vars.Config.StreamerView.Comparison == "Corner" ||
        Plugin.Vars.Config.StreamerView.Comparison == "Side by side";

    /// <summary>
    /// The target exists only after the first due draw, so this stays false for the first drawn
    /// frame's wait.
    /// </summary>
    public static bool Showing =>
        Instance != null && Instance.Target != null && Plugin.Vars.Config.StreamerView.On && XRSettings.isDeviceActive;

    public static void Create(GameObject Host)
    {
        // The first call wins; the overlay is still created on every call.
        if (Instance == null) Instance = Host.AddComponent<StreamerView>();
        StreamerOverlay.Create(Host);
    }

    public static void Toggle()
    {
        Plugin.Vars.Config.StreamerView.On = !Plugin.Vars.Config.StreamerView.On;
        // A failed save is only logged; the flipped setting stays in effect for this session.
        try
        {
            ConfigJSON.Serialize(ConfigJSON.Instance);
        }
        catch (System.Exception E)
        {
            Plugin.Vars.Log.LogWarning("The streamer view setting could not be saved: " + E.Message);
        }
        Plugin.Vars.Log.LogInfo("Streamer view " + (Plugin.Vars.Config.StreamerView.On ? "on." : "off."));
    }

    public static void CycleComparison()
    {
        var S = Plugin.Vars.Config.StreamerView;
        // Cycles Corner, Side by side, Off, then Corner again; an unrecognized value goes to
        // Corner.
        S.Comparison = S.Comparison == "Corner" ? "Side by side" : S.Comparison == "Side by side" ? "Off" : "Corner";
        try
        {
            ConfigJSON.Serialize(ConfigJSON.Instance);
        }
        catch (System.Exception E)
        {
            Plugin.Vars.Log.LogWarning("The headset comparison setting could not be saved: " + E.Message);
        }
        Plugin.Vars.Log.LogInfo("Streamer view headset comparison: " + S.Comparison + ".");
    }

    /// <summary>
    /// MadeFor is the left eye camera these cameras were built from, so a replaced eye camera
    /// triggers a rebuild.
    /// </summary>
    private Camera World;
    private Camera UI;
    private Camera MadeFor;
    private RenderTexture Target;
    private RenderTexture HeadsetTarget;

    /// <summary>
    /// Smoothed false makes the next Place snap. LocalPos and LocalRot are the filtered rig-local
    /// head pose, Rig is the filtered tracking-to-world rotation, and LastLocalTarget is last
    /// frame's unfiltered rotation, used for turn speed.
    /// </summary>
    private bool Smoothed;
    private Vector3 LocalPos;
    private Quaternion LocalRot;
    private Quaternion Rig;
    private Quaternion LastLocalTarget;
    /// <summary>
    /// Unscaled seconds carried between draws by Due.
    /// </summary>
    private float Accumulated;

    /// <summary>
    /// Style panel cache. The lookup is retried at most once per second, and one log message is
    /// written per StyleHUD seen.
    /// </summary>
    private StyleHUD StyleSource;
    private Transform StyleCanvas;
    private float StyleCheckedAt;
    private bool StyleLogged;

    internal static readonly System.Collections.Generic.List<Image> ScreenEffects = new();
    /// <summary>
    /// Holds only the effects this draw actually disabled, so effects that were already off are not
    /// switched on afterwards.
    /// </summary>
    private static readonly System.Collections.Generic.List<Image> HiddenEffects = new();

    private void Update()
    {
        // Each hotkey is optional; a null key skips the check.
        if (Plugin.Prefs.ConfigMaster.ToggleStreamerView is { } K && UnityEngine.Input.GetKeyDown(K))
            Toggle();
        if (Plugin.Prefs.ConfigMaster.CycleComparison is { } C && UnityEngine.Input.GetKeyDown(C))
            CycleComparison();
    }

    private void LateUpdate()
    {
        StreamerOverlay.KeepAlive();

        if (!Plugin.Vars.Config.StreamerView.On || !XRSettings.isDeviceActive)
        {
            // Forces a snap on re-enable, instead of gliding from a stale pose.
            Smoothed = false;
            return;
        }

        var L = CameraConverterP.leftEye;
        var R = CameraConverterP.rightEye;
        if (L == null || R == null) return;

        if (MadeFor != L || World == null) MakeCameras(L);

        // Skips when the eyes were not placed this frame or the one before. At frame 500, a placed
        // frame of 498 returns, while 499 or 500 proceeds.
        if (Time.frameCount - CameraConverterP.EyesPlacedFrame > 1) return;

        // Runs on every eligible frame, even when no draw is due, so the filters keep integrating
        // real time steps.
        Place(L, R);

        if (!Due()) return;

        // Reallocates here, so a changed height takes effect on the next draw.
        MakeTarget();
        Draw(L, Target, ForViewers: true);

        if (Comparing) DrawHeadset(L, R);
    }

    private void DrawHeadset(Camera L, Camera R)
    {
        // Half the configured height, clamped to 360–1080; a height of 1080 gives 540×960. Only a
        // height change reallocates, since width follows height.
        var Height = Mathf.Clamp(Plugin.Vars.Config.StreamerView.Height / 2, 360, 1080);
        var Width = Mathf.RoundToInt(Height * (16f / 9f));
        if (HeadsetTarget == null || HeadsetTarget.height != Height)
        {
            if (HeadsetTarget != null)
            {
                HeadsetTarget.Release();
                Object.Destroy(HeadsetTarget);
            }
            HeadsetTarget = new RenderTexture(Width, Height, 24) { name = "VRTRAKILL Streamer Headset Comparison" };
            HeadsetTarget.Create();
        }

        // The world camera borrows the left eye's exact pose. The finally block restores the
        // smoothed pose, even if rendering throws.
        var T = World.transform;
        var SavedPos = T.position;
        var SavedRot = T.rotation;
        T.SetPositionAndRotation(L.transform.position, L.transform.rotation);
        // For a symmetric projection, m00 is the reciprocal of the tangent of half the horizontal
        // angle; 50° is used when it is implausibly small. With m00 = 1, HalfX = 1 (90° across),
        // and the 16:9 vertical angle is 2·atan(0.5625) ≈ 58.7°.
        var P = L.GetStereoProjectionMatrix(Camera.StereoscopicEye.Left);
        var HalfX = P.m00 > 0.1f ? 1f / P.m00 : Mathf.Tan(50f * Mathf.Deg2Rad);
        var Vertical = 2f * Mathf.Atan(HalfX * 9f / 16f) * Mathf.Rad2Deg;
        try
        {
            Draw(L, HeadsetTarget, Vertical, ForViewers: false);
        }
        finally
        {
            T.SetPositionAndRotation(SavedPos, SavedRot);
        }
    }

    private void MakeCameras(Camera L)
    {
        // Also destroys the UI camera, which is parented to it.
        if (World != null) Destroy(World.gameObject);
        MadeFor = L;

        World = new GameObject("VRTRAKILL Streamer Camera", typeof(Camera)).GetComponent<Camera>();
        VRTRAKILL.Utilities.Unity.CopyCameraValues(World, L);
        World.transform.SetParent(L.transform.parent, false);
        World.stereoTargetEye = StereoTargetEyeMask.None;
        // Disabled, so it renders only through the explicit Render calls in Draw.
        World.enabled = false;
        World.allowMSAA = false;

        UI = new GameObject("VRTRAKILL Streamer UI Camera", typeof(Camera)).GetComponent<Camera>();
        UI.transform.SetParent(World.transform, false);
        UI.stereoTargetEye = StereoTargetEyeMask.None;
        UI.enabled = false;
        // Clears depth only, so the UI draws over the world image already in the texture.
        UI.clearFlags = CameraClearFlags.Depth;
        UI.allowMSAA = false;
        UI.useOcclusionCulling = false;

        Smoothed = false;
    }

    private void MakeTarget()
    {
        // Clamped to 360–2160; a height of 1080 gives a 1920×1080 texture, kept until either size
        // changes.
        var Height = Mathf.Clamp(Plugin.Vars.Config.StreamerView.Height, 360, 2160);
        var Width = Mathf.RoundToInt(Height * (16f / 9f));
        if (Target != null && Target.width == Width && Target.height == Height) return;

        if (Target != null)
        {
            Target.Release();
            Object.Destroy(Target);
        }
        Target = new RenderTexture(Width, Height, 24) { name = "VRTRAKILL Streamer View" };
        Target.Create();
    }

    /// <summary>
    /// A frame rate of zero or below draws every frame. At 30 FPS on 90 Hz frames of 0.0111 s, the
    /// third frame reaches 0.0333. The 2 ms tolerance keeps rounding from pushing the draw to a
    /// fourth frame. The carry is capped at one gap so a stall cannot cause a burst.
    /// </summary>
    private bool Due()
    {
        var FPS = Plugin.Vars.Config.StreamerView.FrameRate;
        if (FPS <= 0) return true;
        var Gap = 1f / FPS;
        Accumulated += Time.unscaledDeltaTime;
        if (Accumulated + 0.002f < Gap) return false;
        Accumulated = Mathf.Min(Accumulated - Gap, Gap);
        return true;
    }

    internal static void AddScreenEffect(Image I)
    {
        // Prunes destroyed images first, then adds only a new, non-null one.
        ScreenEffects.RemoveAll(E => E == null);
        if (I != null && !ScreenEffects.Contains(I)) ScreenEffects.Add(I);
    }

    // The dedicated camera draws the world, then the UI camera adds the UI on top.
    // VerticalFov draws at a narrower angle for the headset picture;
    // zero or below means the configured field of view.
    private void Draw(Camera L, RenderTexture Into, float VerticalFov = -1f, bool ForViewers = true)
    {
        // Copied on every draw so changes to the eye camera's settings are followed.
        World.nearClipPlane = L.nearClipPlane;
        World.farClipPlane = L.farClipPlane;
        World.backgroundColor = L.backgroundColor;
        World.clearFlags = L.clearFlags;
        World.cullingMask = L.cullingMask;

        // One angle for both cameras, so the world and the UI share a scale.
        var Vertical = VerticalFov > 0f ? VerticalFov : 2f * Mathf.Atan(
            Mathf.Tan(Mathf.Clamp(Plugin.Vars.Config.StreamerView.FieldOfView, 30f, 150f) * 0.5f * Mathf.Deg2Rad) * 9f / 16f) * Mathf.Rad2Deg;
        // With FieldOfView 90, the horizontal half tangent is 1, giving 2·atan(0.5625) ≈ 58.7°
        // vertical; the setting is clamped to 30–150.
        World.fieldOfView = UI.fieldOfView = Vertical;
        World.aspect = UI.aspect = 16f / 9f;

        // Without the game's UI camera, the UI camera keeps its previous mask and far plane.
        if (Vars.UICamera != null)
        {
            UI.cullingMask = Vars.UICamera.cullingMask;
            UI.farClipPlane = Vars.UICamera.farClipPlane;
        }
        UI.nearClipPlane = 0.1f;

        World.targetTexture = UI.targetTexture = Into;

        // The headset picture keeps the vignette; the viewer picture hides it and restores its
        // prior enabled state.
        var Ring = ForViewers ? ComfortVignette.Ring : null;
        var RingOn = Ring != null && Ring.enabled;
        if (Ring != null) Ring.enabled = false;

        var Style = ForViewers && Plugin.Vars.Config.StreamerView.Hud != "Off" ? StylePanel() : null;
        var StyleAt = Style != null ? Style.position : Vector3.zero;
        // Moved far below the view rather than disabled, and put back in the finally block.
        if (Style != null) Style.position = StyleAt + Vector3.down * 100000f;

        HiddenEffects.Clear();
        if (ForViewers)
            foreach (var Effect in ScreenEffects)
                if (Effect != null && Effect.enabled)
                {
                    Effect.enabled = false;
                    HiddenEffects.Add(Effect);
                }

        // The finally block restores the vignette, panel and effects even if a render throws.
        try
        {
            World.Render();
            UI.Render();
        }
        finally
        {
            if (Ring != null) Ring.enabled = RingOn;
            if (Style != null) Style.position = StyleAt;
            foreach (var Effect in HiddenEffects)
                if (Effect != null) Effect.enabled = true;
            HiddenEffects.Clear();
        }
    }

    private Transform StylePanel()
    {
        var Style = Vars.Registered<StyleHUD>();
        // A changed registered StyleHUD, including none, resets the cache, and StyleCheckedAt of
        // -10 makes the next lookup immediate.
        if (Style != StyleSource)
        {
            StyleSource = Style;
            StyleCanvas = null;
            StyleCheckedAt = -10f;
            StyleLogged = false;
        }
        // Returns the cached canvas, or null between lookups spaced one second apart.
        if (Style == null || StyleCanvas != null || Time.unscaledTime - StyleCheckedAt < 1f) return StyleCanvas;
        StyleCheckedAt = Time.unscaledTime;
        var Canvas = Style.GetComponentInParent<Canvas>();
        Canvas = Canvas != null ? Canvas.rootCanvas : null;
        // Only a world-space root canvas can be hidden; any other render mode keeps the panel in
        // the picture.
        if (Canvas == null || Canvas.renderMode != RenderMode.WorldSpace) return null;

        // Hidden only when the root canvas itself carries HUDPos and is the sole HUDPos in its
        // hierarchy, inactive ones included. Otherwise StyleCanvas stays null and is rechecked
        // each second.
        var Own = Canvas.GetComponent<HUDPos>() != null && Canvas.GetComponentsInChildren<HUDPos>(true).Length == 1;
        if (Own) StyleCanvas = Canvas.transform;
        if (!StyleLogged)
        {
            StyleLogged = true;
            Vars.Log.LogInfo(Own
                ? "Streamer view: the game's style panel (" + Canvas.name + ") is left out of the picture; the monitor HUD shows the rank and bonuses."
                : "Streamer view: the game's style panel stays in the picture (its canvas " + Canvas.name + " holds other UI).");
        }
        return StyleCanvas;
    }

    // Half life to per-frame fraction (framerate independent). Half life zero or below means
    // immediate.
    private static float Alpha(float Dt, float HalfLife)
        => HalfLife <= 0f ? 1f : 1f - Mathf.Pow(0.5f, Dt / HalfLife);

    /// <summary>
    /// Any unrecognized value uses 0.09 s. At 90 Hz with 0.09 s, Alpha gives 1 − 0.5^0.122 ≈ 0.081
    /// per frame.
    /// </summary>
    private float TurnHalfLife() => Plugin.Vars.Config.StreamerView.TurnSmoothing switch
    {
        "Off" => 0f,
        "Low" => 0.05f,
        "High" => 0.15f,
        _ => 0.09f,
    };

    // Follows the eye midpoint's rig-local position and the left eye's rig-local orientation,
    // each filtered, then put back on the rig.
    private void Place(Camera L, Camera R)
    {
        var Controller = Vars.Registered<CameraController>();
        // Without a controller parent the camera keeps its last pose.
        if (Controller == null || Controller.transform.parent == null) return;

        var Center = (L.transform.position + R.transform.position) * 0.5f;
        var Orientation = L.transform.rotation;

        var Current = CameraConverterP.TrackingToWorld();
        var Parent = Controller.transform.parent.position;
        // Removing the rig's rotation and position lets head motion be filtered apart from rig
        // turns, which are filtered separately in Rig.
        var HeadPos = Quaternion.Inverse(Current) * (Center - Parent);
        var HeadRot = Quaternion.Inverse(Current) * Orientation;

        var Dt = Time.unscaledDeltaTime;
        // Snaps on first use or when the head jumps more than 1 m from the filtered position.
        if (!Smoothed || (HeadPos - LocalPos).sqrMagnitude > 1f)
        {
            LocalPos = HeadPos;
            LocalRot = HeadRot;
            Rig = Current;
            LastLocalTarget = HeadRot;
            Smoothed = true;
        }

        // Fast turns shorten the half life so the view keeps up; slow motions get the full
        // smoothing.
        var Rate = Dt > 0f ? Quaternion.Angle(LastLocalTarget, HeadRot) / Dt : 0f;
        LastLocalTarget = HeadRot;
        // At 100°/s or less the full half life applies, and at 400°/s or more only 0.3 of it. At
        // 250°/s the factor is 0.65, so the default becomes 0.0585 s.
        var Turn = TurnHalfLife() * Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(400f, 100f, Rate));

        LocalRot = Quaternion.Slerp(LocalRot, HeadRot, Alpha(Dt, Turn));
        // Fixed half lives: 0.06 s for position, 0.05 s for the rig rotation.
        LocalPos = Vector3.Lerp(LocalPos, HeadPos, Alpha(Dt, 0.06f));
        Rig = Quaternion.Slerp(Rig, Current, Alpha(Dt, 0.05f));

        var Look = Rig * LocalRot;

        // Unless the gaze aims close to straight up or down, level the roll toward the horizon.
        var Up = Rig * Vector3.up;
        var Gaze = Look * Vector3.forward;
        // Degrees above or below the rig's horizon.
        var Elevation = 90f - Vector3.Angle(Gaze, Up);
        // The leveling factor is full at or below 70° elevation and reaches zero at 85°. At 77.5°
        // with LevelHorizon 1, the factor is 0.5.
        var Level = Mathf.Clamp01(Plugin.Vars.Config.StreamerView.LevelHorizon) *
                    Mathf.InverseLerp(85f, 70f, Mathf.Abs(Elevation));
        // LookRotation keeps the gaze but rebuilds roll from the rig's up.
        if (Level > 0f) Look = Quaternion.Slerp(Look, Quaternion.LookRotation(Gaze, Up), Level);

        World.transform.SetPositionAndRotation(Parent + Rig * LocalPos, Look);
        // When the eyes were carried through portals, the streamer camera follows; a null
        // reference leaves it at the pose set above.
        if (CameraConverterP.EyesThroughPortals)
        {
            try { CameraConverterP.MoveFromPlayerThroughPortals(World.transform); }
            catch (System.NullReferenceException) { }
        }
    }

    private void OnDestroy()
    {
        // Each texture is released from the GPU, then its object is destroyed.
        if (Target != null)
        {
            Target.Release();
            Object.Destroy(Target);
        }
        if (HeadsetTarget != null)
        {
            HeadsetTarget.Release();
            Object.Destroy(HeadsetTarget);
        }
    }
}
