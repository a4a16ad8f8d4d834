using System.IO;
using System.Linq;
using Plugin.Prefs;
using Plugin.Systems.UI;
using Plugin.Systems.VRCamera;
using Plugin.Systems.VRCamera.Patches;
using StandIn;
using TMPro;
using UnityEngine;
using Valve.VR;
using Xunit;

namespace Plugin.Tests;

/// <summary>Menus and HUD in VR.</summary>
public class UiTests : Scene
{
    public UiTests()
    {
        // Each controller sits 0.25 m to its side, 1.2 m up and 0.3 m forward, in front of the
        // head.
        Headset.Right.Position = new Vector3(0.25f, 1.2f, 0.3f);
        Headset.Left.Position = new Vector3(-0.25f, 1.2f, 0.3f);
    }

    static Vector3 Mid(Component C)
    {
        // Unity returns the corners as bottom-left, top-left, top-right and bottom-right, so the
        // midpoint of corners 0 and 2 is the rect's centre.
        var K = new Vector3[4];
        ((RectTransform)C.transform).GetWorldCorners(K);
        return (K[0] + K[2]) / 2;
    }

    static void Near(Vector3 A, Vector3 B, float Tol = 0.01f) => Assert.True((A - B).magnitude < Tol, $"{A} vs {B}");

    // Points a controller at C's middle (the right one unless Left); with Pull, pulls its trigger for a frame.
    static void Aim(Component C, bool Left = false, bool Pull = true)
    {
        var Hand = (Left ? Vars.NonDominantHand : Vars.DominantHand).transform;
        var Pad = Headset.Of(Left);
        // The added rotation turns the hand's forward toward the target; it is worked out in the
        // hand's local frame so it composes onto the pad's current rotation.
        Pad.Rotation *= Quaternion.LookRotation(Quaternion.Inverse(Hand.rotation) * (Mid(C) - Hand.position));
        Run();
        // One frame applies the aim, one holds the button and one releases it, so each call leaves
        // the button up.
        Pad.Buttons[Left ? "Punch" : "Shoot"] = Pull;
        Run();
        Pad.Buttons[Left ? "Punch" : "Shoot"] = false;
        Run();
    }

    static void Look(float Pitch, float Yaw)
    {
        Headset.Rotation = Quaternion.Euler(Pitch, Yaw, 0f);
        Run();
    }

    Canvas Menu => W.Options.GetComponentInParent<Canvas>();
    /// <summary>
    /// Inactive rows are searched too, and the first text starting with the prefix wins, so "TURN:"
    /// and "TURN SPEED" must stay distinct prefixes.
    /// </summary>
    TMP_Text Row(string Start) => Menu.GetComponentsInChildren<TMP_Text>(true).First(T => T.text.StartsWith(Start));
    /// <summary>
    /// The text is read after the press, so it shows the row's new value.
    /// </summary>
    string Press(string Start) { var T = Row(Start); Aim(T); return T.text; }

    [Fact]
    public void MenusFloatLevelBeforeTheView()
    {
        Started();
        var C = Menu;
        Assert.Equal(RenderMode.WorldSpace, C.renderMode);
        // Layer 5 is Unity's built-in UI layer.
        Assert.Equal(5, W.Resume.gameObject.layer);
        Assert.Equal(0.04f, C.transform.localScale.x, 4);
        var Cam = Vars.MainCamera.transform;
        Look(30f, 20f);
        // Before the pause the menu sits 72 units along the camera's full forward, pitch included.
        Near(C.transform.position, Cam.position + Cam.forward * 72f);
        W.Pause(true);
        Run();
        // When paused only the 20° yaw is kept: the menu faces level along it, with world up.
        var Ahead = Quaternion.Euler(0f, 20f, 0f) * Vector3.forward;
        Near(C.transform.forward, Ahead);
        Near(C.transform.up, Vector3.up);
        // Turning the head afterwards leaves the menu where it was frozen.
        Look(0f, -10f);
        Near(C.transform.position, Cam.position + Ahead * 72f, 0.05f);
    }

    // While frozen a change moves the menu only when the gaze is past its edge (38° here); straight down turns it by the camera's up.
    [Fact]
    public void FrozenMenuRecentresOnAChangeOnlyWhenLookedAway()
    {
        Started();
        W.Pause(true);
        Run();
        var C = Menu.transform;
        var Column = C.Find("VR Settings").gameObject;
        Look(0f, 30f);
        // A 30° turn is within the 38° edge, so hiding a column leaves the menu facing forward.
        Column.SetActive(false);
        Run();
        Near(C.forward, Vector3.forward);
        Look(0f, 60f);
        // At 60° the gaze is past the edge, so the next change recentres the menu on that yaw.
        Column.SetActive(true);
        Run();
        Near(C.forward, Quaternion.Euler(0f, 60f, 0f) * Vector3.forward);
        // Looking straight down, the camera's up is world forward, which becomes the menu's new
        // heading.
        Look(90f, 0f);
        Column.SetActive(false);
        Run();
        Near(C.forward, Vector3.forward);
        Near(C.position, Vars.MainCamera.transform.position + Vector3.forward * 72f, 0.05f);
    }

    [Fact]
    public void PointerTriggerPressesTheMenuButton()
    {
        Started();
        W.Pause(true);
        Run();
        // The left-handed switch waits for the restart: the right trigger still presses where the right hand points.
        Assert.Equal("LEFT HANDED: ON (RESTART)", Press("LEFT HANDED"));
        // Pressing Resume unpauses, and the hit point lands within 0.1 of the button's centre.
        Aim(W.Resume);
        Assert.False(W.Options.paused);
        Assert.True(UIInteraction.HasHit);
        Near(UIInteraction.HitPoint, Mid(W.Resume), 0.1f);
    }

    // The hand that pulled last points; the other hand's ray no longer presses.
    [Fact]
    public void PointerFollowsTheHandUsedLast()
    {
        Started();
        W.Pause(true);
        Run();
        // A left pull both presses Resume and makes the left hand the pointer.
        Aim(W.Resume, Left: true);
        Assert.Equal(SteamVR_Input_Sources.LeftHand, UIInteraction.ActiveHand);
        Assert.False(W.Options.paused);
        W.Pause(true);
        Run();
        // Aiming without pulling still moves the hit point, so the left ray is the one being
        // traced.
        Aim(W.Resume, Left: true, Pull: false);
        Near(UIInteraction.HitPoint, Mid(W.Resume), 0.1f);
        // The right controller now points 45° upward, away from Resume; its pull takes over as
        // pointer but presses nothing, so the game stays paused.
        Headset.Right.Rotation = Quaternion.Euler(-45f, 0f, 0f);
        Run();
        Headset.Right.Buttons["Shoot"] = true;
        Run();
        Assert.Equal(SteamVR_Input_Sources.RightHand, UIInteraction.ActiveHand);
        Assert.True(W.Options.paused);
    }

    [Fact]
    public void CrosshairRidesTheAimAtTheWallDistance()
    {
        Started();
        // The wall's near face is at z 3.0: its centre is at 3.5 and it is 1 deep.
        var Wall = new GameObject("Wall", typeof(BoxCollider)) { layer = 8 };
        Wall.transform.position = new Vector3(0f, 1f, 3.5f);
        Wall.GetComponent<BoxCollider>().size = new Vector3(10f, 10f, 1f);
        Run(60);
        var Hand = Vars.DominantHand.transform;
        // D is the hand's distance to that face along z; the crosshair sits D along the hand's
        // forward, which holds while the hand points straight ahead.
        float D = 3f - Hand.position.z;
        var X = W.Crosshair.transform;
        Near(X.position, Hand.position + Hand.forward * D);
        // Scale grows with distance as D/5, so a distance of 2.5 gives 0.5.
        Assert.Equal(D / 5f, X.localScale.x, 2);
    }

    // In a menu it sits on the pointer's hit, or before the camera when the controller does not point.
    [Fact]
    public void CrosshairInMenusSitsOnTheHitOrBeforeTheCamera()
    {
        Headset.Right.Buttons["Shoot"] = true;
        Started();
        Headset.Right.Buttons["Shoot"] = false;
        W.Pause(true);
        Run();
        // The controller points at Resume without pulling, so the menu stays open and the
        // crosshair follows the hit.
        Aim(W.Resume, Pull: false);
        Run(60);
        var X = W.Crosshair.transform;
        Near(X.position, UIInteraction.HitPoint, 0.05f);
        // With controller-based interaction off, the crosshair moves to a fixed spot 1.25 along
        // the camera's forward plus a set offset, at scale 1.
        Vars.Config.UIInteraction.ControllerBased = false;
        Run();
        var Cam = Vars.MainCamera.transform;
        Near(X.position, Cam.position + Cam.forward * 1.25f + new Vector3(-0.2f, -2.75f, 0f));
        Assert.Equal(1f, X.localScale.x);
    }

    [Fact]
    public void HurtFlashIsCappedAndHandedToTheStreamer()
    {
        Started();
        W.Movement.GetHurt(10);
        Run();
        // The flash from 10 damage is held to alpha 0.25, the same cap that Reduced, unknown and
        // null settings give.
        Assert.Equal(0.25f, W.Movement.hurtScreen.color.a);
        Assert.Contains(W.Movement.hurtScreen, StreamerView.ScreenEffects);
    }

    [Theory]
    [InlineData("Full", 1f), InlineData("full", 1f), InlineData("Reduced", 0.25f), InlineData("OFF", 0f), InlineData("Bright", 0.25f), InlineData(null, 0.25f)]
    public void FlashCapFollowsTheSetting(string Mode, float Cap)
    {
        // Matching ignores case, and an unknown name or null gets the same 0.25 as Reduced.
        Vars.Config.Comfort.ScreenFlashes = Mode;
        Assert.Equal(Cap, FlashLimiter.Cap);
    }

    [Fact]
    public void HudHidesInMenusAndFollowsHudType()
    {
        Started();
        var Hud = W.Hud.GetComponentInParent<Canvas>();
        W.Pause(true);
        Run();
        Assert.False(Hud.enabled);
        Assert.True(Menu.enabled);
        W.Pause(false);
        Run();
        Assert.True(Hud.enabled);
        // The game's hudType preference switches the HUD object: 0 turns it off and 1 turns it
        // back on.
        PrefsManager.Instance.SetInt("hudType", 0);
        Run();
        Assert.False(W.Hud.gameObject.activeSelf);
        PrefsManager.Instance.SetInt("hudType", 1);
        Run();
        Assert.True(W.Hud.gameObject.activeSelf);
    }

    [Fact]
    public void WristHudStandsOnTheArmWristFacingTheHead()
    {
        // CheckPos runs before each render; W? covers renders when no world is set.
        Application.onBeforeRender += () => W?.Hud.CheckPos();
        Started();
        Headset.Left.Rotation = Quaternion.Euler(-40f, 30f, 0f);
        Run(3);
        var P = W.Hud.transform;
        // The panel's target is 5 cm up and 15 cm back in the non-dominant hand's own frame.
        var At = Vars.NonDominantHand.transform.TransformPoint(new Vector3(0f, 0.05f, -0.15f));
        // Head is the midpoint between the two eyes; the panel must face along the line from it to
        // the target.
        var Head = (CameraConverterP.leftEye.transform.position + CameraConverterP.rightEye.transform.position) / 2;
        Near(Mid(P), At);
        // 400 times the world scale must be 0.1, so the lossy scale is 0.00025.
        Assert.Equal(0.1f, 400f * P.lossyScale.x, 3);
        Near(P.forward, (At - Head).normalized);
        // Turning WristHud off restores the HUD's default local position and scale.
        Vars.Config.UIInteraction.WristHud = false;
        Run();
        Assert.Equal(W.Hud.defaultPos, P.localPosition);
        Assert.Equal(W.Hud.defaultScale, P.localScale);
    }

    [Fact]
    public void WhiplashRingShowsAtAimDistanceWhileReady()
    {
        Started();
        var Ring = W.Whiplash.GetComponentInChildren<LineRenderer>();
        Assert.True(Ring.enabled);
        var Aim = Vars.Registered<Plugin.Systems.Controllers.VRArmsSystem>().GunOffset.transform;
        // Ring points 0 and 2 are averaged as its centre, which must lie 5 m along the gun aim.
        Near((Ring.GetPosition(0) + Ring.GetPosition(2)) / 2, Aim.position + Aim.forward * 5f);
        // Throwing, or being unequipped while Ready, hides the ring.
        W.Whiplash.state = HookState.Throwing;
        Run();
        Assert.False(Ring.enabled);
        W.Whiplash.state = HookState.Ready;
        W.Whiplash.equipped = false;
        Run();
        Assert.False(Ring.enabled);
    }

    // Rows pressed through the pointer; once the cheats menu hides the pause menu, the column presses nothing.
    [Fact]
    public void VrSettingsRowsCycleSaveAndAct()
    {
        var Cheats = new GameObject("Cheats", typeof(RectTransform), typeof(Canvas));
        var Consent = new GameObject("Consent", typeof(RectTransform));
        Consent.transform.SetParent(Cheats.transform, false);
        Consent.SetActive(false);
        Cheats.AddComponent<CheatsController>().consentScreen = Consent;
        Started();
        W.Pause(true);
        Run();
        Assert.Equal("TURN: SNAP 30°", Press("TURN:"));
        // The change is written to the config file at once.
        Assert.Contains("\"SnapTurn\": true", File.ReadAllText(ConfigJSON.FilePath));
        // The BEGINNER preset also sets 45° snap turns.
        Assert.Equal("COMFORT: BEGINNER", Press("COMFORT:"));
        Assert.Equal(45f, Vars.Config.Controllers.SnapAngles);
        // Recenter takes the head height at the moment of the press.
        Headset.Position = new Vector3(0f, 1.8f, 0f);
        Press("RECENTER");
        Assert.Equal(1.8f, CameraConverterP.StandingHeadHeight, 3);
        // Raising rumble to 150% must put a pulse above 0.89 on the right controller.
        Assert.Equal("RUMBLE: 150%", Press("RUMBLE"));
        Assert.Contains(Headset.Right.Haptics, H => H.Amplitude > 0.89f);
        Press("CHEATS");
        Assert.True(Consent.activeInHierarchy);
        // Cheats hide the pause menu and use a world-space canvas; pressing TURN: afterwards
        // leaves it at 45°.
        Assert.False(W.Options.pauseMenu.activeSelf);
        Assert.Equal(RenderMode.WorldSpace, Cheats.GetComponent<Canvas>().renderMode);
        Assert.Equal("TURN: SNAP 45°", Press("TURN:"));
    }

    // Each cycle wraps past its last value; a value between steps goes to the next one up.
    [Fact]
    public void SettingRowsStepAndWrap()
    {
        Started();
        W.Pause(true);
        Run();
        // 360 is the last step, so the next press wraps to 120.
        Vars.Config.Controllers.SmoothSpeed = 360f;
        Assert.Equal("TURN SPEED: 120°/S", Press("TURN SPEED"));
        // 200 lies between steps and goes up to 240.
        Vars.Config.Controllers.SmoothSpeed = 200f;
        Assert.Equal("TURN SPEED: 240°/S", Press("TURN SPEED"));
        // A height of 0.2 m wraps to -20 cm.
        Vars.Config.HeightOffset = 0.2f;
        Assert.Equal("HEIGHT: -20 CM", Press("HEIGHT"));
        // A rumble strength of 2 wraps to OFF.
        Vars.Config.Controllers.RumbleStrength = 2f;
        Assert.Equal("RUMBLE: OFF", Press("RUMBLE"));
        // Three presses step through OFF, FULL and REDUCED in turn.
        Assert.Equal("SCREEN FLASHES: OFF", Press("SCREEN"));
        Assert.Equal("SCREEN FLASHES: FULL", Press("SCREEN"));
        Assert.Equal("SCREEN FLASHES: REDUCED", Press("SCREEN"));
    }

    [Fact]
    public void ComfortPresetsAreRecognisedAndCycle()
    {
        // Fresh settings read as STANDARD; Next gives ULTRAKILL, and after that BEGINNER.
        Assert.Equal("STANDARD", ComfortPresets.Current());
        Assert.Equal("ULTRAKILL", ComfortPresets.Next());
        ComfortPresets.Apply("ULTRAKILL");
        Assert.Equal("ULTRAKILL", ComfortPresets.Current());
        Assert.Equal("BEGINNER", ComfortPresets.Next());
        ComfortPresets.Apply("BEGINNER");
        Assert.Equal("BEGINNER", ComfortPresets.Current());
        // Any change away from a preset reads CUSTOM, and Next from CUSTOM gives BEGINNER.
        Vars.Config.Comfort.WeaponShake = 0.5f;
        Assert.Equal("CUSTOM", ComfortPresets.Current());
        Assert.Equal("BEGINNER", ComfortPresets.Next());
        ComfortPresets.Apply("STANDARD");
        // A changed SnapAngles and a WeaponShake of 0.1004 still read as STANDARD, so the match
        // tolerates both.
        Vars.Config.Controllers.SnapAngles = 90f;
        Vars.Config.Comfort.WeaponShake = 0.1004f;
        Assert.Equal("STANDARD", ComfortPresets.Current());
    }
}
