/*
 * Checks the stereo camera rig: eye placement from headset pose and turn offset, height
 * calibration, eased gravity changes, portal travel and eyes leaning through portals, the
 * platformer camera, mirror shearing of portal passes, frame pacing and the comfort vignette. Each
 * test starts the scene, sets headset pose, config or game state, advances frames with Run and
 * reads the eyes through the leftEye and rightEye transforms. The portal and mirror tests build
 * minimal PortalManagerV2 and PortalRenderV2 setups by hand so the plugin's patched render path
 * runs on known matrices.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Plugin.Systems.Input;
using Plugin.Systems.VRCamera;
using Plugin.Systems.VRCamera.Patches;
using StandIn;
using ULTRAKILL.Cheats;
using ULTRAKILL.Portal;
using ULTRAKILL.Portal.Native;
using Unity.Collections;
using UnityEngine;
using Xunit;
using static ULTRAKILL.Portal.PortalRenderV2;

namespace Plugin.Tests;

/// <summary>The VR camera.</summary>
public class CameraTests : Scene
{

    /// <summary>
    /// Left eye is the main camera. The eyes sit 0.032 either side of the head, so rotations can be
    /// traced from that half-spacing.
    /// </summary>
    static Transform L => CameraConverterP.leftEye.transform;
    static Transform R => CameraConverterP.rightEye.transform;
    static void Near(Vector3 Want, Vector3 Got) => Assert.True(Vector3.Distance(Want, Got) < 1e-3f, $"{Want} vs {Got}");
    static void Same(Quaternion Want, Quaternion Got) => Assert.True(Quaternion.Angle(Want, Got) < 0.1f, $"{Want} vs {Got}");

    // Enter faces the player (-z), exit turned 90°.
    static Portal Gate(Vector3 In, Vector3 Out)
    {
        // Both ends have their y rotation fixed, so any position carried through the gate turns by
        // 90° about y.
        var P = new GameObject("Portal").AddComponent<Portal>();
        P.enter = new GameObject("In").transform;
        P.enter.SetPositionAndRotation(In, Quaternion.Euler(0f, 180f, 0f));
        P.exit = new GameObject("Out").transform;
        P.exit.SetPositionAndRotation(Out, Quaternion.Euler(0f, 90f, 0f));
        return P;
    }

    [Fact]
    public void EyesFollowHeadsetAndTurnAboutRig()
    {
        Started();
        Assert.Same(CameraConverterP.leftEye, Vars.MainCamera);
        Assert.NotNull(Vars.UICamera);
        Assert.NotNull(L.GetComponent<ComfortVignette>());
        // At rest the left eye is 0.032 to the left of the default 1.5 head height.
        Near(new Vector3(-0.032f, 1.5f, 0f), L.position);
        Headset.Position += new Vector3(0.3f, 0f, 0f);
        Headset.Rotation = Quaternion.Euler(0f, 90f, 0f);
        Run();
        Assert.Equal(Time.frameCount, CameraConverterP.EyesPlacedFrame);
        // Yawing the headset 90° carries the eye offset from -x to +z and -z, around the head at x
        // 0.3.
        Near(new Vector3(0.3f, 1.5f, 0.032f), L.position);
        Near(new Vector3(0.3f, 1.5f, -0.032f), R.position);
        Same(Headset.Rotation, L.rotation);
        // A 90° turn offset spins the whole tracked space about the rig: (0.3, 1.5, 0.032) goes to
        // (0.032, 1.5, -0.3) and the view yaw becomes 180°.
        InputVars.TurnOffset = 90f;
        Run();
        Near(new Vector3(0.032f, 1.5f, -0.3f), L.position);
        Same(Quaternion.Euler(0f, 180f, 0f), L.rotation);
    }

    [Fact]
    public void CalibrationMeasuresHeightAndRecentresWithOffset()
    {
        // NaN marks the height as unmeasured, so Started takes it from the headset's 1.8.
        CameraConverterP.StandingHeadHeight = float.NaN;
        Headset.Position = new Vector3(0.2f, 1.8f, -0.1f);
        Started();
        Assert.Equal(1.8f, CameraConverterP.StandingHeadHeight, 3);
        Vars.Config.HeightOffset = 0.1f;
        Headset.Position = new Vector3(-0.4f, 1.6f, 0.5f);
        Headset.Rotation = Quaternion.Euler(0f, 60f, 0f);
        Run();
        // Moving the head later does not re-measure. Only RequestHeightCalibration does, and it
        // also recentres: the eye midpoint goes back over the origin at 1.6 with the yaw cleared.
        Assert.Equal(1.8f, CameraConverterP.StandingHeadHeight, 3);
        CameraConverterP.RequestHeightCalibration();
        Run();
        Assert.Equal(1.6f, CameraConverterP.StandingHeadHeight, 3);
        Near(new Vector3(0f, 1.6f, 0f), (L.position + R.position) / 2f);
        Same(Quaternion.identity, L.rotation);
        Assert.True(Logged("View re-centred"));
    }

    [Fact]
    public void GravityChangeEasesTheView()
    {
        Started();
        W.Camera.gravityRotation = Quaternion.Euler(0f, 0f, 90f);
        Run();
        // One frame after gravity turns 90° about z, the view is still more than 60° from the new
        // up.
        Assert.True(Vector3.Angle(Vector3.left, L.up) > 60f);
        // After 90 frames the ease has reached the new up.
        Run(90);
        Near(Vector3.left, L.up);
    }

    /// <summary>
    /// The view snaps straight to the new gravity when smoothing is off, on checkpoint respawn, on
    /// the teleport cheat, and on an absolute-rotation teleport; a relative-rotation teleport keeps
    /// easing.
    /// </summary>
    [Theory]
    [InlineData("on", false)]
    [InlineData("off", true)]
    [InlineData("respawn", true)]
    [InlineData("cheat", true)]
    [InlineData("absolute", true)]
    [InlineData("relative", false)]
    public void GravityEaseEndsOnlyWhenOffOrMovedAbsolutely(string Case, bool Instant)
    {
        Started();
        Vars.Config.Comfort.SmoothGravity = Case != "off";
        W.Camera.gravityRotation = Quaternion.Euler(0f, 0f, 90f);
        Run();
        var T = new GameObject("Target").transform;
        T.eulerAngles = new Vector3(0f, 45f, 0f);
        if (Case == "respawn") T.gameObject.AddComponent<CheckPoint>().OnRespawn();
        if (Case == "cheat") new TeleportCheat().Teleport(T);
        if (Case is "absolute" or "relative")
        {
            var P = T.gameObject.AddComponent<TeleportPlayer>();
            P.affectRotation = true;
            P.notRelativeRotation = Case == "absolute";
            P.PerformTheTeleport(T);
        }
        Run();
        Assert.Equal(Instant, Vector3.Angle(W.Camera.gravityRotation * Vector3.up, CameraConverterP.TrackingToWorld() * Vector3.up) < 0.1f);
    }

    [Fact]
    public void TravelEndsEaseAndReplacesEyesOnFarSide()
    {
        Started();
        Gate(new Vector3(0f, 0f, 1f), new Vector3(10f, 0f, 0f));
        var G = W.Camera.gravityRotation = Quaternion.Euler(0f, 0f, 20f);
        Run();
        // The player steps 0.1 past the entry plane at z 1, so the rig lands 0.1 beyond the exit
        // at x 10.1. Travel state is cleared: the head is null and the frame is -1.
        W.Player.transform.position = new Vector3(0f, 0f, 1.1f);
        Run();
        Assert.Null(CameraConverterP.HeadAfterTravel);
        Assert.Equal(-1, CameraConverterP.TravelFrame);
        Near(new Vector3(10.1f, 0f, 0f), W.Rig.transform.position);
        // The eye is placed again at the exit: the standing eye offset is turned by the exit's 90°
        // yaw and then by the current gravity.
        Near(W.Rig.transform.position + G * Quaternion.Euler(0f, 90f, 0f) * new Vector3(-0.032f, 1.5f, 0f), L.position);
    }

    [Fact]
    public void EyesGoThroughPortalTheHeadLeansInto()
    {
        Started();
        Gate(new Vector3(0f, 1.5f, 0.2f), new Vector3(10f, 1.5f, 0f));
        // Leaning 0.4 forward takes the head through the entry plane at z 0.2, so the eyes render
        // from the exit side while the body stays behind.
        Headset.Position += new Vector3(0f, 0f, 0.4f);
        // 60 frames: the streamer view's smoothing has settled.
        Run(60);
        Assert.True(CameraConverterP.EyesThroughPortals);
        Near(new Vector3(10.2f, 1.5f, 0.032f), L.position);
        Same(Quaternion.Euler(0f, 90f, 0f), L.rotation);
        Near((L.position + R.position) / 2f, StreamerView.WorldCamera.transform.position);
        var T = new GameObject("Streamer").transform;
        T.position = new Vector3(0f, 1.5f, 0.5f);
        // Any transform can be carried through the same portals: a point 0.3 past the entry comes
        // out 0.3 along x from the exit.
        CameraConverterP.MoveFromPlayerThroughPortals(T);
        Near(new Vector3(10.3f, 1.5f, 0f), T.position);
        Headset.Position -= new Vector3(0f, 0f, 0.4f);
        Run();
        Assert.False(CameraConverterP.EyesThroughPortals);
    }

    [Fact]
    public void PlatformerCameraCarriesEyesAtTrackedOffsets()
    {
        Started();
        W.Camera.platformerCamera = true;
        var Pm = new GameObject("Platformer").AddComponent<PlatformerMovement>();
        Pm.transform.position = new Vector3(5f, 0f, 5f);
        var C = Pm.platformerCamera = new GameObject("Platformer Camera").transform;
        Headset.Rotation = Quaternion.Euler(0f, 90f, 0f);
        Run();
        Assert.Same(C, L.parent);
        Near(C.TransformPoint(new Vector3(0f, 0f, 0.032f)), L.position);
        Near(C.TransformPoint(new Vector3(0f, 0f, -0.032f)), R.position);
        Same(C.rotation * Headset.Rotation, R.rotation);
        Near((L.position + R.position) / 2f, Vars.UICamera.transform.position);
        Same(R.rotation, Vars.UICamera.transform.rotation);
    }

    // Eye 0/1: that eye's lens projection, 2: a centred one. Sheared: m02 of P·shear is -P.m02.
    void Mirror(bool Fix, int Eye, bool Mirrored, bool Sheared)
    {
        Started();
        Vars.Config.Misc.MirrorFix = Fix;
        // Eye 2 uses a symmetric projection whose m02 is zero, so shearing leaves it unchanged.
        var P = Eye == 2 ? Matrix4x4.Perspective(90f, 1f, 0.1f, 100f) : CameraConverterP.leftEye.GetStereoProjectionMatrix((Camera.StereoscopicEye)Eye);
        var V = Matrix4x4.TRS(new Vector3(1f, 2f, 3f), Quaternion.Euler(10f, 20f, 0f), Vector3.one);
        var Mgr = new GameObject("Portals").AddComponent<PortalManagerV2>();
        var Rd = Mgr.render = Mgr.gameObject.AddComponent<PortalRenderV2>();
        Rd.portalCam = new GameObject("Portal Camera").AddComponent<Camera>();
        Rd.defaultProjectionMatrix = P;
        // The native list is allocated persistently and is never disposed in this helper.
        Mgr.scene.nativeScene.renderPortals = new NativeList<NativePortal>(Allocator.Persistent);
        Mgr.scene.nativeScene.renderPortals.Add(new NativePortal { renderData = new NativePortalRenderData { mirror = Mirrored } });
        Rd.prepassPortals.Add(new PrepassData { viewMatrix = V, inMirroredSpace = Mirrored });
        Rd.prepassPortals.Add(new PrepassData { viewMatrix = V, handleIndex = -1 });
        Rd.renderDatas.Add(new RenderData { viewPos = new Vector3(1f, 2f, 3f), viewRot = Quaternion.Euler(0f, 30f, 0f), enterViewMatrix = V, parentIndex = 65535, inMirroredSpace = Mirrored, outMirroredSpace = Mirrored });
        // Pass 1 drops both mirrored flags and is the only pass expected to keep the unsheared
        // m02. Pass 2 copies pass 0.
        Rd.renderDatas.Add(Rd.renderDatas[0] with { inMirroredSpace = false, outMirroredSpace = false });
        Rd.renderDatas.Add(Rd.renderDatas[0]);
        Run();
        // Multiplying by the inverse of the plain view isolates the shear the plugin added, so
        // only the sign of m02 separates sheared from unsheared.
        float Want = (Sheared ? -1f : 1f) * P.m02;
        float M02(Matrix4x4 Seen, Matrix4x4 Plain) => (P * Seen * Plain.inverse).m02;
        Assert.Equal(Want, M02(Rd.PrepassViews[0], V), 3);
        Assert.Equal(Want, M02(Rd.PrepassViews[1], V), 3);
        Assert.Equal(Want, M02(Rd.renderDatas[0].enterViewMatrix, V), 3);
        for (int I = 0; I < 3; I++)
            Assert.Equal(I == 1 ? P.m02 : Want, M02(Rd.Passes[I].Item3, Rd.portalCam.worldToCameraMatrix), 3);
    }

    [Fact]
    public void MirrorFixShearsMirroredPassesAndLogsNoMatch()
    {
        Mirror(true, 0, true, true);
        // The transpiler is given an empty instruction list, so its pattern cannot match and it
        // logs that it found nothing.
        var T = typeof(MirrorStereoP).GetMethod("ShearPortalCamera", BindingFlags.NonPublic | BindingFlags.Static);
        T.Invoke(null, new object[] { new List<CodeInstruction>(), T });
        Assert.True(Logged("no match for portalCam.transform.SetPositionAndRotation"));
        // A null camera gives the identity sky projection.
        Assert.Equal(Matrix4x4.identity, MirrorStereoP.SkyProjection(null));
    }

    [Theory]
    [InlineData(true, 1, true, true)]
    [InlineData(false, 0, true, false)]
    [InlineData(true, 2, true, false)]
    [InlineData(true, 0, false, false)]
    public void MirrorShearSignAndNoShearCases(bool Fix, int Eye, bool Mirrored, bool Sheared) => Mirror(Fix, Eye, Mirrored, Sheared);

    [Fact]
    public void FramePacingUncapsWithHeadsetAndLogsOnce()
    {
        // The once-only log flag is static and is reset so that this test sees the first message.
        typeof(FramePacing).GetField("Logged", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Application.targetFrameRate = 144;
        Started();
        // With the headset active the frame cap is removed (-1) and vsync is turned off. A cap the
        // game sets again later is undone on the next frame.
        Assert.Equal(-1, Application.targetFrameRate);
        Assert.Equal(0, QualitySettings.vSyncCount);
        Application.targetFrameRate = 60;
        Run();
        Assert.Equal(-1, Application.targetFrameRate);
        Assert.Single(BepInEx.Logging.Logger.Lines, X => X.Contains("VR frame pacing"));
        // Only one line is logged, and it records the cap found at start, 144.
        Assert.Contains("(144)", BepInEx.Logging.Logger.Lines.First(X => X.Contains("VR frame pacing")));
        // Once the headset is inactive, the game's own cap of 60 is left alone.
        Headset.Active = false;
        Application.targetFrameRate = 60;
        Run();
        Assert.Equal(60, Application.targetFrameRate);
    }

    [Fact]
    public void BoostClosesTheView()
    {
        Started();
        Vars.Config.Comfort.Vignette = true;
        W.Movement.boost = true;
        Run(30);
        // A boost held for 30 frames brings the vignette to 0.85. The ring's alpha is that amount
        // squared, 0.7225.
        Assert.Equal(0.85f, ComfortVignette.Amount, 3);
        Assert.True(ComfortVignette.Ring.enabled);
        Assert.Equal(new Color(0f, 0f, 0f, 0.85f * 0.85f), ComfortVignette.Ring.sharedMaterial.color);
    }

    // Want: 0 clear, 1 black, 2 red.
    [Theory]
    [InlineData(false, 100, 0f, false, 0)]
    [InlineData(false, 5, 0f, false, 2)]
    [InlineData(true, 5, 0f, false, 1)]
    [InlineData(false, 100, 0.5f, false, 1)]
    [InlineData(false, 100, 0.1f, false, 0)]
    [InlineData(false, 100, 1f, true, 0)]
    public void VignetteRedOrBlack(bool Boost, int Hp, float Turn, bool Snap, int Want)
    {
        // In the rows, low health (5) gives red, but boosting gives black in its place. A 0.5 turn
        // input gives black while 0.1 stays clear, and snap turning leaves even a full turn input
        // clear.
        Started();
        Vars.Config.Comfort.Vignette = true;
        Vars.Config.Controllers.SnapTurn = Snap;
        W.Movement.boost = Boost;
        W.Movement.hp = Hp;
        Headset.Right.Axes["Turn"] = new Vector2(Turn, 0f);
        Run(60);
        Assert.Equal(Want > 0, ComfortVignette.Ring.enabled);
        Assert.Equal(Want == 2, ComfortVignette.Ring.sharedMaterial.color.r > 0f);
    }
}
