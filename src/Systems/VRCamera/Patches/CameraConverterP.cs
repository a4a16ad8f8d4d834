using HarmonyLib;
using Plugin.Systems.Input;
using ULTRAKILL.Portal;
using UnityEngine;
using UnityEngine.XR;

namespace Plugin.Systems.VRCamera.Patches;

/// <summary>
/// Turns the game's camera into the headset's two eyes. They are made when the camera starts and
/// placed every frame at the rig origin (the camera's parent) plus <see cref="TrackingToWorld"/>
/// times the tracked eye poses, after the re-centre. When the head is across a portal they go through
/// it just before rendering, so every LateUpdate (StreamerView's too) still reads them on the player's
/// side.
/// </summary>
[HarmonyPatch]
internal static class CameraConverterP
{
    private const int UILayer = 5;
    // The gravity ease halves the gap every 0.1 s: a 90° change is under 1° after 0.7 s (63 frames
    // at 90 fps).
    private const float GravityHalfLife = 0.1f;

    public static Camera leftEye, rightEye;
    private static Camera UIEye;

    public static int EyesPlacedFrame = -1;
    /// <summary>A frame whose gravity change is taken at once.</summary>
    public static int InstantFrame = -1;
    /// <summary>The frame a portal travel is under way in, -1 otherwise.</summary>
    public static int TravelFrame = -1;
    /// <summary>The head was across a portal when the eyes were last placed: they render through it.</summary>
    public static bool EyesThroughPortals;
    /// <summary>The head's world rotation carried through the portal the player travels through;
    /// null when no travel is pending.</summary>
    public static Quaternion? HeadAfterTravel;
    /// <summary>The tracked head's height at the last calibration; NaN until measured.</summary>
    public static float StandingHeadHeight = float.NaN;

    private static bool Calibrate;
    // The tracking-space point that lands on the rig origin, and the head yaw the last re-centre
    // undid.
    private static Vector3 Centre;
    private static float CentreYaw;
    private static Quaternion? Gravity;
    private static int GravityFrame = -1;
    private static Portal Across;

    /// <summary>The next placement measures the standing head height and re-centres the view.</summary>
    public static void RequestHeightCalibration() => Calibrate = true;

    /// <summary>Ends a gravity ease at once: the next read takes the current gravity.</summary>
    public static void StopGravityEase() => Gravity = null;

    /// <summary>
    /// Tracking space to world: the gravity rotation (eased while Comfort.SmoothGravity is on), then
    /// the player's view yaw, the turn offset and the yaw the re-centre undid.
    /// </summary>
    public static Quaternion TrackingToWorld()
    {
        var CC = Vars.Registered<CameraController>();
        var Target = CC != null ? CC.gravityRotation : Quaternion.identity;
        var Frame = Time.frameCount;
        if (Gravity == null || !Vars.Config.Comfort.SmoothGravity || Frame == InstantFrame || Frame == TravelFrame)
            Gravity = Target;
        else if (GravityFrame != Frame)
        {
            var Eased = Quaternion.Slerp(Gravity.Value, Target, 1f - Mathf.Pow(0.5f, Time.unscaledDeltaTime / GravityHalfLife));
            // Within a tenth of a degree the ease is done.
            Gravity = Quaternion.Angle(Eased, Target) < 0.1f ? Target : Eased;
        }
        GravityFrame = Frame;
        return Gravity.Value * Quaternion.AngleAxis((CC != null ? CC.rotationY : 0f) + InputVars.TurnOffset + CentreYaw, Vector3.up);
    }

    /// <summary>Where a tracking-space point stands in the world, before any portal.</summary>
    public static Vector3 TrackedToWorld(Transform Rig, Vector3 Tracked) => Rig.position + TrackingToWorld() * (Tracked - Centre);

    [HarmonyPostfix, HarmonyPatch(typeof(CameraController), "Start")]
    private static void MakeEyes(CameraController __instance)
    {
        var Game = __instance.cam != null ? __instance.cam : __instance.GetComponent<Camera>();
        if (Game == null) return;
        foreach (var Old in new[] { leftEye, rightEye, UIEye })
            if (Old != null) Object.Destroy(Old.gameObject);

        var Rig = __instance.transform.parent;
        leftEye = MakeEye("Left Eye", Game, StereoTargetEyeMask.Left, Rig);
        rightEye = MakeEye("Right Eye", Game, StereoTargetEyeMask.Right, Rig);
        UIEye = MakeEye("UI Eye", Game, StereoTargetEyeMask.Both, Rig);
        // The eyes draw the world; the UI camera draws only the UI layer on top of it, so a menu
        // 72 units out is never hidden behind a wall.
        leftEye.cullingMask = rightEye.cullingMask = Game.cullingMask & ~(1 << UILayer);
        UIEye.cullingMask = 1 << UILayer;
        UIEye.clearFlags = CameraClearFlags.Depth;
        UIEye.depth = Game.depth + 1;
        Application.onBeforeRender -= BeforeRender;
        Application.onBeforeRender += BeforeRender;
        // The game's camera stays for the game's own use but no longer draws.
        Game.stereoTargetEye = StereoTargetEyeMask.None;
        Game.enabled = false;

        Vars.MainCamera = leftEye;
        Vars.UICamera = UIEye;
        Plugin.Systems.Controllers.VRControllersSystem.CreateRig();
        ComfortVignette.Attach(leftEye, rightEye);
        // A new camera starts from its own gravity, not an ease left over from the last scene.
        StopGravityEase();
        RequestHeightCalibration();
    }

    private static Camera MakeEye(string Name, Camera Game, StereoTargetEyeMask Eye, Transform Rig)
    {
        var Cam = new GameObject(Name, typeof(Camera)).GetComponent<Camera>();
        VRTRAKILL.Utilities.Unity.CopyCameraValues(Cam, Game);
        Cam.stereoTargetEye = Eye;
        Cam.transform.SetParent(Rig, false);
        return Cam;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(CameraController), "Update")]
    private static void Follow(CameraController __instance)
    {
        // The platformer camera carries the eyes itself (CrashBandicrootCCP).
        if (!__instance.platformerCamera)
            HandleRotationsAndPositions(__instance);
    }

    /// <summary>Places both eyes from the tracked head and stamps EyesPlacedFrame.</summary>
    public static void HandleRotationsAndPositions(CameraController CC)
    {
        var Rig = CC.transform.parent;
        if (Rig == null || leftEye == null || rightEye == null) return;
        if (Calibrate) Recentre(CC, Rig);

        // The head is across a portal when the line from the player's camera to it passes through
        // the portal's opening from the front.
        var Head = TrackedToWorld(Rig, InputTracking.GetLocalPosition(XRNode.Head));
        Across = null;
        foreach (var P in Portal.All)
            if (P != null && P.enter != null && P.exit != null && Crosses(P, CC.transform.position, Head))
            {
                Across = P;
                break;
            }
        EyesThroughPortals = Across != null;

        Place(leftEye.transform, Rig, XRNode.LeftEye);
        Place(rightEye.transform, Rig, XRNode.RightEye);
        EyesPlacedFrame = Time.frameCount;
    }

    private static void Place(Transform Eye, Transform Rig, XRNode Node)
    {
        if (Eye.parent != Rig) Eye.SetParent(Rig, false);
        Eye.SetPositionAndRotation(TrackedToWorld(Rig, InputTracking.GetLocalPosition(Node)),
            TrackingToWorld() * InputTracking.GetLocalRotation(Node));
    }

    /// <summary>
    /// After every LateUpdate, in first person and platformer mode alike: the UI camera takes the
    /// head between the eyes, on the player's side where the menus were placed in front of them,
    /// and the eyes go through the portal the head is across.
    /// </summary>
    private static void BeforeRender()
    {
        if (leftEye == null || rightEye == null || EyesPlacedFrame != Time.frameCount) return;
        Transform L = leftEye.transform, R = rightEye.transform;
        if (UIEye != null) UIEye.transform.SetPositionAndRotation((L.position + R.position) * 0.5f, Quaternion.Slerp(L.rotation, R.rotation, 0.5f));
        if (!EyesThroughPortals) return;
        MoveFromPlayerThroughPortals(L);
        MoveFromPlayerThroughPortals(R);
    }

    private static bool Crosses(Portal P, Vector3 From, Vector3 To)
    {
        var Enter = P.enter;
        float A = Vector3.Dot(From - Enter.position, Enter.forward), B = Vector3.Dot(To - Enter.position, Enter.forward);
        if (A <= 0f || B > 0f) return false;
        var Hit = From + (To - From) * (A / (A - B)) - Enter.position;
        return Mathf.Abs(Vector3.Dot(Hit, Enter.right)) <= P.size.x * 0.5f && Mathf.Abs(Vector3.Dot(Hit, Enter.up)) <= P.size.y * 0.5f;
    }

    /// <summary>Moves T through the portal the head was across when the eyes were last placed, if any.</summary>
    public static void MoveFromPlayerThroughPortals(Transform T)
    {
        if (Across == null) return;
        var Travel = Across.Details;
        T.SetPositionAndRotation(Travel.Through(T.position), Travel.Turn * T.rotation);
    }

    private static void Recentre(CameraController CC, Transform Rig)
    {
        Calibrate = false;
        var Head = InputTracking.GetLocalPosition(XRNode.Head);
        var Forward = InputTracking.GetLocalRotation(XRNode.Head) * Vector3.forward;
        StandingHeadHeight = Head.y;
        // Looking ahead afterwards is looking where the player faces.
        CentreYaw = -Mathf.Atan2(Forward.x, Forward.z) * Mathf.Rad2Deg;
        var Height = Vector3.Dot(CC.transform.position - Rig.position, CC.gravityRotation * Vector3.up);
        // A 1.75 m head, a camera 1 above the rig and +0.05: Centre.y is 0.70, so the eyes stand
        // 1.05 above the rig, right over it.
        Centre = new Vector3(Head.x, Head.y - Height - Vars.Config.HeightOffset, Head.z);
        Vars.Log.LogInfo($"View re-centred: standing head height {Head.y:0.00} m, eyes {Height + Vars.Config.HeightOffset:0.00} above the rig.");
    }

    [HarmonyPrefix, HarmonyPatch(typeof(NewMovement), nameof(NewMovement.OnTravel))]
    private static void CarryHead(PortalTravelDetails details)
    {
        HeadAfterTravel = leftEye != null && details.enter != null && details.exit != null
            ? details.Turn * TrackingToWorld() * InputTracking.GetLocalRotation(XRNode.Head)
            : null;
    }

    /// <summary>
    /// After the player travelled: the new gravity is taken at once (the head already saw the far
    /// side) and the view yaw takes up whatever turn the travel left out, so the head keeps facing
    /// where it was carried to.
    /// </summary>
    public static void ResolveTravel(CameraController CC)
    {
        if (HeadAfterTravel is not { } Carried) return;
        HeadAfterTravel = null;
        StopGravityEase();
        var Up = CC.gravityRotation * Vector3.up;
        var Now = TrackingToWorld() * InputTracking.GetLocalRotation(XRNode.Head);
        CC.rotationY += Vector3.SignedAngle(Vector3.ProjectOnPlane(Now * Vector3.forward, Up),
            Vector3.ProjectOnPlane(Carried * Vector3.forward, Up), Up);
    }
}
