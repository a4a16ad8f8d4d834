using System.Collections.Generic;
using System.Linq;
using Example;
using Plugin.Prefs;
using Plugin.Systems.VRCamera;
using StandIn;
using TMPro;
using Unity.XR.OpenVR;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Plugin.Tests;

/// <summary>The streamer view and its overlay on the monitor.</summary>
public class StreamerTests : Scene
{
    static StreamerOverlay Overlay => Object.FindObjectOfType<StreamerOverlay>();
    static T Part<T>(string Name, string Parent = null) where T : Component =>
        Overlay.GetComponentsInChildren<T>(true).First(C => C.name == Name && (Parent == null || C.transform.parent.name == Parent));
    static bool CanvasOn => Overlay.GetComponent<Canvas>().enabled;
    static int Dots => Overlay.GetComponentsInChildren<Image>().Count(I => I.name == "Marker" && I.enabled);

    static void Parry(World W)
    {
        var Shot = new GameObject("Shot", typeof(Projectile));
        Shot.transform.position = new Vector3(0f, 1.5f, 5f);
        W.Feedbacker.ParryProjectile(Shot.GetComponent<Projectile>());
    }

    // 1920x1080 picture, overlay on with the player's hp, parry path for 0.8 s, overlay kept alive.
    [Fact]
    public void OverlayShowsHpAndParryPathAndIsKeptAlive()
    {
        var W = Started();
        W.Movement.hp = 73;
        Run(5);
        Assert.Equal((1920, 1080), (StreamerView.Picture.width, StreamerView.Picture.height));
        Assert.True(CanvasOn);
        Assert.Equal("73", Part<TMP_Text>("Number").text);
        // The screen takes the game's face, not the default one its own texts are born with.
        var Face = new TMP_FontAsset();
        Part<TMP_Text>("Number").font = new TMP_FontAsset();
        Object.FindObjectsOfType<TMP_Text>().First(T => T.name == "Health").font = Face;
        Run(1);
        Assert.Same(Face, Part<TMP_Text>("Number").font);

        Parry(W);
        Run(70);
        Assert.Equal(25, Dots);
        // A dot fills its 16-pixel sprite: white 4.5 pixels from the centre (7.5, 7.5).
        var Dot = Overlay.GetComponentsInChildren<Image>().First(I => I.name == "Marker" && I.enabled).sprite.texture;
        Assert.Equal(Color.white, Dot.GetPixel(7, 12));
        Run(5);
        Assert.Equal(0, Dots);

        var Old = Overlay;
        Object.Destroy(Old.gameObject);
        Run(3);
        Assert.True(Old == null);
        Assert.NotNull(Overlay);
        Assert.True(CanvasOn);
        Assert.Same(StreamerView.Picture, Part<RawImage>("Picture").texture);
        Assert.Empty(Loop.Errors);
    }

    // F9 turns the view off, F10 cycles the comparison; both are saved.
    [Fact]
    public void HotKeysToggleAndCycleAndSave()
    {
        Started();
        UnityEngine.Input.SetKey(KeyCode.F9, true);
        Run(2);
        Assert.False(Vars.Config.StreamerView.On);
        Assert.False(CanvasOn);
        ConfigJSON.Load();
        Assert.False(Vars.Config.StreamerView.On);
        UnityEngine.Input.SetKey(KeyCode.F10, true);
        Run(1);
        Assert.Equal("Corner", Vars.Config.StreamerView.Comparison);
        ConfigJSON.Load();
        Assert.Equal("Corner", Vars.Config.StreamerView.Comparison);
    }

    // The headset's own mirror is off while the overlay shows and comes back as it was.
    [Fact]
    public void MirrorViewOffWhileShowing()
    {
        var S = OpenVRSettings.GetSettings();
        S.SetMirrorViewMode(OpenVRSettings.MirrorViewModes.Left);
        Started(4);
        Assert.Equal(OpenVRSettings.MirrorViewModes.None, S.GetMirrorViewMode());
        Headset.Active = false;
        Run(2);
        Assert.False(CanvasOn);
        Assert.Equal(OpenVRSettings.MirrorViewModes.Left, S.GetMirrorViewMode());
    }

    // The viewer picture leaves out the vignette, screen effects and an own style panel; the headset picture keeps them.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ViewerPictureHidesHeadsetOnlyParts(bool SharedCanvas)
    {
        var W = Started();
        var Panel = new GameObject("Style", typeof(RectTransform), typeof(Canvas));
        Panel.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        var Meter = new GameObject("Meter", typeof(RectTransform), typeof(StyleHUD));
        Meter.transform.SetParent(Panel.transform, false);
        Panel.AddComponent<HUDPos>();
        if (SharedCanvas) Meter.AddComponent<HUDPos>();
        Vars.Config.StreamerView.Comparison = "Corner";
        ComfortVignette.TestAmount = 1f;
        var Seen = new List<(bool, bool, bool, bool)>();
        Camera.onPreRender = C =>
        {
            if (C == StreamerView.WorldCamera)
                Seen.Add((C.targetTexture == StreamerView.Picture, W.Movement.hurtScreen.enabled,
                    ComfortVignette.Ring.enabled, Panel.transform.position.y < -1000f));
        };
        try { Run(6); }
        finally { Camera.onPreRender = null; ComfortVignette.TestAmount = null; }
        Assert.Contains((true, false, false, !SharedCanvas), Seen);
        Assert.Contains((false, true, true, false), Seen);
        Assert.DoesNotContain((true, true, true, false), Seen);
        Assert.True(W.Movement.hurtScreen.enabled && ComfortVignette.Ring.enabled && Panel.transform.position.y == 0f);
    }

    // On 90 Hz frames jittering by 0.5 ms every third draws (30 a second; 0 draws every frame); a stall gives at most one extra draw.
    [Theory]
    [InlineData(30, 30, 2)]
    [InlineData(0, 90, 3)]
    public void DrawCadence(int Rate, int PerSecond, int AfterStall)
    {
        Started();
        Vars.Config.StreamerView.FrameRate = Rate;
        Run(3);
        var Cam = StreamerView.WorldCamera;
        int Before = Cam.RenderCount;
        var Draws = new List<int>();
        for (int I = 0; I < 90; I++)
        {
            Run(1, 1f / 90f + 0.0005f * Mathf.Sin(I * 2.3f));
            if (Cam.RenderCount > Before) Draws.Add(I);
            Before = Cam.RenderCount;
        }
        Assert.Equal(PerSecond, Draws.Count);
        Assert.All(Draws.Zip(Draws.Skip(1)), P => Assert.Equal(90 / PerSecond, P.Second - P.First));
        Before = Cam.RenderCount;
        Run(1, 0.5f);
        Run(2);
        Assert.Equal(AfterStall, Cam.RenderCount - Before);
    }

    // The picture keeps 16:9 inside the 1080-unit canvas: bars at the sides or above and below.
    [Theory]
    [InlineData(2560, 1080, 1920f, 1080f)]
    [InlineData(1920, 1200, 1728f, 972f)]
    public void Letterbox(int Width, int Height, float X, float Y)
    {
        Started();
        Screen.width = Width;
        Screen.height = Height;
        Run(1);
        var Size = Part<RawImage>("Picture").rectTransform.rect.size;
        Assert.Equal(X, Size.x, 1);
        Assert.Equal(Y, Size.y, 1);
    }

    // Corner, Side by side, Off, then back; anything else becomes Corner. Each layout shows its frames.
    [Fact]
    public void ComparisonCycle()
    {
        Started();
        foreach (var (Want, Frames) in new[] { ("Corner", 1), ("Side by side", 2), ("Off", 0) })
        {
            StreamerView.CycleComparison();
            Run(4);
            Assert.Equal(Want, Vars.Config.StreamerView.Comparison);
            Assert.Equal(Frames, Overlay.GetComponentsInChildren<RectTransform>().Count(R => R.name.EndsWith(" frame")));
            Assert.Equal(Frames > 0 ? 540 : 0, StreamerView.HeadsetPicture?.height ?? 0);
            Assert.Equal(Frames == 2 ? Color.clear : Color.white, Part<RawImage>("Picture").color);
        }
        Vars.Config.StreamerView.Comparison = "Sideways";
        StreamerView.CycleComparison();
        Assert.Equal("Corner", Vars.Config.StreamerView.Comparison);
    }

    // Labels fade: the eye parry label over 0.8 s, the PARRY warning over 0.3 s, a trigger label after 1.5 s over 0.4 s.
    [Fact]
    public void LabelsFade()
    {
        var W = Started();
        var Label = Part<TMP_Text>("Text", "Parry");
        var Warn = Part<TMP_Text>("Text", "Warning");
        Parry(W);
        StreamerOverlay.LastParryByEyes = true;
        try
        {
            StreamerOverlay.LastWarningTime = Time.unscaledTime;
            Run(14);
            Assert.Equal("EYE-AIMED PARRY", Label.text);
            Assert.Equal(1f - 14f / 72f, Label.color.a, 2);
            Assert.Equal("PARRY", Warn.text);
            Assert.Equal(1f - 14f / 27f, Warn.color.a, 2);
            Run(14);
            Assert.False(Warn.enabled);
            Run(45);
            Assert.False(Label.enabled);
        }
        finally { StreamerOverlay.LastParryByEyes = false; }

        var Recent = typeof(StreamerOverlay).GetMethod("Recent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        float Fade(string Now, string Was, float At)
            => (float)Recent.Invoke(null, new object[] { Now, Was, 0f, At });
        Assert.Equal(1f, Fade("READY", "READY", 1.4f));
        Assert.Equal(0.5f, Fade("READY", "READY", 1.7f), 3);
        Assert.Equal(0f, Fade("READY", "READY", 1.9f), 3);
        Assert.Equal(1f, Fade("LOCKED", "READY", 5f));
    }
}
