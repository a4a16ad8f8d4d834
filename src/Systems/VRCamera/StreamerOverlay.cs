using System.Collections.Generic;
using BepInEx.Logging;
using Plugin.Systems.Feedback;
using Plugin.Systems.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using Unity.XR.OpenVR;
using Plugin.Systems.VRCamera.Patches;

namespace Plugin.Systems.VRCamera
{
    /// <summary>
    /// The picture people see on the monitor: the game view, the HUD, feedback effects,
    /// trigger prompts, and the spot where the streamer is looking.
    /// </summary>
    /// <remarks>
    /// The tree is marked with <see cref="MonitorOnly"/> so its own text is never taken for
    /// the game's. It is drawn as a screen overlay, never inside the headset.
    /// </remarks>
    [DefaultExecutionOrder(1001)]
    internal sealed class StreamerOverlay : MonoBehaviour
    {
        static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        static readonly HashSet<string> Noted = new HashSet<string>();

        public static float LastParryTime = -10f;

        /// <summary>Whether the screen wants the eye-tracking gaze at all.</summary>
        public static bool WantsGaze => Plugin.Vars.Config.StreamerView.On
                                     && Plugin.Vars.Config.StreamerView.Overlay != "Off";

        /// <summary>The last parry, from wherever the blade came to where it went.</summary>
        public static Vector3 LastParryFrom, LastParryTo;
        public static bool LastParryByEyes;
        public static float LastWarningTime = -10f;

        static StreamerOverlay Instance;
        const int TrailDots = 12, PathDots = 25;
        const float TrailSeconds = 0.2f;

        Canvas Canvas;
        RawImage Picture;
        RectTransform View;
        RectTransform Hud;
        readonly RectTransform[] Stamina = new RectTransform[3];
        RectTransform Rank, RankFill, HealthFill;
        RectTransform Ring;
        Image RingImage, RankImage;
        Graphic[] AlwaysOn;
        TMP_Text HealthText, ParryText, WarningText, GunText, ArmText, FreshText, FeedText;
        Image WeaponImage;
        RectTransform RankBack;
        WeaponHUD WeaponSource;
        Image WeaponSourceIcon;
        string LaidOutFeed = "", LaidOutCompare;
        bool LaidOutFresh = true;
        string GunShown, ArmShown;
        float GunChanged = -10f, ArmChanged = -10f;
        Rect Area = new Rect(0, 0, 1, 1);
        int LoggedScene = -1, FramesInScene;
        bool FontSet;

        Vector2 Gaze;
        bool HaveGaze;
        float GazeAlpha;
        readonly Queue<(Vector2 Point, float Time)> TrailPoints = new Queue<(Vector2 Point, float Time)>();
        readonly List<Image> Trail = new List<Image>();
        readonly List<Image> Path = new List<Image>();

        bool MirrorOff;
        OpenVRSettings.MirrorViewModes SavedMirror;

        RectTransform EffectLayer;
        readonly List<Image> Effects = new List<Image>();

        RectTransform HeadsetFrame, SmoothFrame;
        RawImage HeadsetImage, SmoothImage;
        TMP_Text HeadsetLabel, SmoothLabel;

        static GameObject HostObject;

        /// <summary>Somewhere that outlives scene changes. Create again to get it back.</summary>
        public static void Create(GameObject Host)
        {
            // An overlay is never created twice: a second one would draw its own copy of the
            // HUD on top of the first.
            if (Instance != null)
                return;

            HostObject = Host;

            GameObject canvasObject = new GameObject("VRTRAKILL Streamer Screen",
                                                     typeof(RectTransform));
            canvasObject.transform.SetParent(Host.transform, false);
            // Marks the whole tree as the screen's own picture.
            canvasObject.AddComponent<MonitorOnly>();
            // Awake, and with it Build, runs inside AddComponent when the host is active, before
            // Instance is assigned.
            Instance = canvasObject.AddComponent<StreamerOverlay>();
        }

        void Awake()
        {
            try { Build(); } catch (System.Exception e) {
                Plugin.Vars.Log.LogError("Streamer screen could not be made: " + e); }
        }

        /// <summary>
        /// Brings the screen back when it was destroyed, its object turned off, or any of its
        /// components or images disabled, and says so once per cause.
        /// </summary>
        public static void KeepAlive()
        {
            if (HostObject == null)
                return;

            // Unity's == treats a destroyed overlay as null, so this also catches one destroyed by
            // a scene change or other code.
            if (Instance == null)
            {
                Create(HostObject);
                Note("gone, made again");
                return;
            }

            if (!Instance.gameObject.activeSelf)
            {
                Instance.gameObject.SetActive(true);
                Note("its object was turned off");
            }

            if (!Instance.enabled)
            {
                Instance.enabled = true;
                Note("it was disabled");
            }

            Instance.GetComponents<Behaviour>(Behaviours);
            // The Canvas is left alone: LateUpdate turns it on and off with StreamerView.Showing,
            // and forcing it on would show the screen while it is meant to be hidden.
            foreach (Behaviour bh in Behaviours)
                if (!bh.enabled && bh is not UnityEngine.Canvas)
                {
                    bh.enabled = true;
                    Note(bh.GetType().Name + " was disabled");
                }

            // AlwaysOn is null when Build threw, so there is no image list to restore.
            if (Instance.AlwaysOn == null)
                return;

            int off = 0;
            foreach (Graphic g in Instance.AlwaysOn)
                if (g != null && !g.enabled)
                {
                    g.enabled = true;
                    off++;
                }

            if (off > 0)
                Note("images", off + " of its " + Instance.AlwaysOn.Length
                     + " picture and HUD images were disabled");
        }

        /// <summary>Once per thing, so a repeated cause does not flood the log.</summary>
        static void Note(string Kind, string What = null)
        {
            // Noted is static, so each cause is logged once per process, even across recreated
            // overlays.
            if (!Noted.Add(Kind))
                return;

            Plugin.Vars.Log.LogInfo("Streamer screen: turned back on (" + (What ?? Kind) + ").");
        }

        void Build()
        {
            Canvas = gameObject.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas.sortingOrder = 32000; // over the VR UI, the fade and the dialogue

            CanvasScaler Scaler = gameObject.AddComponent<CanvasScaler>();
            Scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            Scaler.referenceResolution = new Vector2(1920, 1080);
            // Matching height keeps the canvas 1080 units tall on every display; only its width
            // follows the display's shape, and Letterbox relies on that.
            Scaler.matchWidthOrHeight = 1;
            Canvas.enabled = false; // until the first frame says the screen is on

            Box(transform, "Background", Vector2.zero, Vector2.one, Color.black);

            Picture = new GameObject("Picture", typeof(RectTransform)).AddComponent<RawImage>();
            Picture.transform.SetParent(transform, false);
            Picture.raycastTarget = false;
            View = Picture.rectTransform;
            View.anchorMin = View.anchorMax = View.pivot = new Vector2(0.5f, 0.5f);

            // The images, and the effects on top of them, are children of the picture: the
            // letterbox resizes it, and every scaled thing below keeps its relation to the image
            // rather than to the whole display.
            EffectLayer = Rect(View, "Screen effects", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            HeadsetFrame = Frame("Headset", out HeadsetImage, out HeadsetLabel);
            SmoothFrame = Frame("Streamer", out SmoothImage, out SmoothLabel);

            // Bottom-left.
            Hud = Rect(View, "HUD", new Vector2(0, 0), new Vector2(0, 0), new Vector2(30, 30), new Vector2(280, 70));
            RectTransform Bar = Box(Hud, "Health", Vector2.zero, Vector2.zero,
                                    new Color(0, 0, 0, 0.55f), new Vector2(0, 0), new Vector2(280, 30));
            HealthFill = Box(Bar, "Fill", Vector2.zero, new Vector2(1, 1), new Color(0.85f, 0.1f, 0.1f, 0.9f));
            HealthText = Text(Bar, "Number", 22f, TextAlignmentOptions.Center);

            for (int i = 0; i < 3; i++)
            {
                RectTransform S = Box(Hud, "Stamina " + i, Vector2.zero, Vector2.zero,
                                      new Color(0, 0, 0, 0.55f), new Vector2(96 * i, 38), new Vector2(88, 12));
                Stamina[i] = Box(S, "Fill", Vector2.zero, new Vector2(1, 1), new Color(0.2f, 0.6f, 1, 0.9f));
            }

            // The equipped gun, at the right end of the stamina row: a copy of the game's own
            // weapon icon, so a modded weapon carries its sprite in for free.
            WeaponImage = new GameObject("Weapon", typeof(RectTransform)).AddComponent<Image>();
            WeaponImage.transform.SetParent(Hud, false);
            RectTransform WeaponRect = WeaponImage.rectTransform;
            WeaponRect.anchorMin = WeaponRect.anchorMax = WeaponRect.pivot = Vector2.zero;
            WeaponRect.anchoredPosition = new Vector2(292, -4);
            WeaponRect.sizeDelta = new Vector2(76, 76);
            WeaponImage.preserveAspect = true;
            WeaponImage.raycastTarget = false;
            WeaponImage.enabled = false;

            // Top-right, with the freshness and the bonus rows below the meter.
            Rank = Rect(View, "Rank", Vector2.one, Vector2.one, new Vector2(-30, -30), new Vector2(260, 100));
            RankBack = Box(Rank, "Backdrop", Vector2.zero, Vector2.one, new Color(0.15f, 0.15f, 0.15f, 0.65f));
            RankImage = new GameObject("Sprite", typeof(RectTransform)).AddComponent<Image>();
            RankImage.transform.SetParent(Rank, false);
            RankImage.preserveAspect = true;
            RankImage.raycastTarget = false;
            RectTransform SpriteRect = RankImage.rectTransform;
            SpriteRect.anchorMin = new Vector2(0, 0.25f);
            SpriteRect.anchorMax = Vector2.one;
            SpriteRect.sizeDelta = Vector2.zero;
            RectTransform Meter = Box(Rank, "Meter", new Vector2(0, 0), new Vector2(1, 0),
                                      new Color(0, 0, 0, 0.55f), Vector2.zero, new Vector2(0, 10));
            RankFill = Box(Meter, "Fill", Vector2.zero, new Vector2(1, 1), new Color(1, 1, 1, 0.85f));

            // The meter's own labels, hidden while their lines are off.
            FreshText = Text(Rect(Rank, "Freshness", new Vector2(0, 0), new Vector2(1, 0),
                                  new Vector2(0, -34), new Vector2(0, 28)), "Text", 22f, TextAlignmentOptions.Right);

            // The bonus column, up to 250 units tall; what does not fit is cut off.
            FeedText = Text(Rect(Rank, "Bonuses", new Vector2(0, 0), new Vector2(1, 0),
                                 new Vector2(-40, -290), new Vector2(80, 250)), "Text", 24f,
                            TextAlignmentOptions.TopRight);
            FeedText.overflowMode = TextOverflowModes.Truncate;

            Sprite Ring64 = Sprite.Create(RingTexture(64, 21, 31), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            // Radii are given for 64 pixels: the dot's 28 is 7 of its 16.
            Sprite Dot64 = Sprite.Create(RingTexture(16, 0, 28), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));

            for (int i = 0; i < TrailDots; i++) Trail.Add(Marker(Dot64, 7));
            for (int i = 0; i < PathDots; i++) Path.Add(Marker(Dot64, 7));
            RingImage = Marker(Ring64, 42);
            Ring = RingImage.rectTransform;

            ParryText = Text(Rect(View, "Parry", new Vector2(0.5f, 0.88f), new Vector2(0.5f, 0.88f),
                                  Vector2.zero, new Vector2(900, 60)), "Text", 40f, TextAlignmentOptions.Center);
            WarningText = Text(Rect(View, "Warning", new Vector2(0.5f, 0.38f), new Vector2(0.5f, 0.38f),
                                    Vector2.zero, new Vector2(600, 50)), "Text", 34f, TextAlignmentOptions.Center);

            RectTransform Triggers = Rect(View, "Triggers", new Vector2(1, 0), new Vector2(1, 0),
                                          new Vector2(-30, 30), new Vector2(320, 64));
            GunText = Text(Rect(Triggers, "Gun", new Vector2(0, 0.5f), new Vector2(1, 1), Vector2.zero, Vector2.zero),
                           "Text", 24f, TextAlignmentOptions.Right);
            ArmText = Text(Rect(Triggers, "Arm", new Vector2(0, 0), new Vector2(1, 0.5f), Vector2.zero, Vector2.zero),
                           "Text", 24f, TextAlignmentOptions.Right);

            // Every text and marker starts switched off, so only the graphics that must always
            // be on are remembered here, apart from the rank sprite, which follows its own rule.
            List<Graphic> Rest = new List<Graphic>();
            // Inactive children are included, so the comparison frames' backdrops and pictures are
            // restored too. Effect images made later are never in this list.
            foreach (Graphic G in GetComponentsInChildren<Graphic>(true))
                if (G.enabled && G != RankImage) Rest.Add(G);
            AlwaysOn = Rest.ToArray();
        }

        void LateUpdate()
        {
            bool On = StreamerView.Showing;
            if (Canvas.enabled != On)
                Canvas.enabled = On;
            // The headset keeps the eyes' mirror switched off only while this really is on
            // screen, and restores the saved setting the next frame it is not.
            SetMirror(!On);
            // Returns only after SetMirror, so a hidden screen still gets the mirror setting
            // restored.
            if (!On) return;

            Picture.texture = StreamerView.Picture;
            Letterbox();
            UpdateComparison();
            UpdateEffects();
            Shown++;

            if (!FontSet)
            {
                TMP_FontAsset F = GameFont();
                // FontSet is only set once a font is found. Every text is made in Build, so one
                // pass reaches all of them.
                if (F != null)
                {
                    FontSet = true;
                    foreach (TMP_Text t in GetComponentsInChildren<TMP_Text>(true))
                        t.font = F;
                }
            }

            Camera Cam = StreamerView.WorldCamera;
            if (Cam == null) return;

            UpdateHud();

            int Scene = SceneManager.GetActiveScene().handle;
            // Logs once per scene, on the 61st frame the screen is shown with a world camera.
            if (LoggedScene != Scene && ++FramesInScene > 60)
            {
                LoggedScene = Scene;
                FramesInScene = 0;
                Plugin.Vars.Log.LogInfo($"Streamer screen: canvas {Canvas.renderMode}, enabled {Canvas.isActiveAndEnabled}, "
                    + $"converted to VR {GetComponent<UICanvas>() != null}, "
                    + $"picture {View.rect.width:0}x{View.rect.height:0} of {Screen.width}x{Screen.height}, "
                    + $"texture {(Picture.texture != null ? Picture.texture.width + "x" + Picture.texture.height : "none")}, "
                    + $"HUD shown {Hud.gameObject.activeInHierarchy}, "
                    + $"headset mirror {OpenVRSettings.GetSettings(true)?.GetMirrorViewMode()}, "
                    + $"Unity game view {XRSettings.gameViewRenderMode}.");
            }

            string Overlay = Plugin.Vars.Config.StreamerView.Overlay;
            bool OverlayOn = Overlay != "Off";

            float Now = Time.unscaledTime;
            // The gaze shows always in "Always" mode, and otherwise only for 1 s after a parry.
            UpdateGaze(Cam, OverlayOn && (Overlay == "Always" || Now - LastParryTime < 1f));
            // With the overlay off, an age of 10 s is passed, well past the 0.8 s fade, so the
            // path and its label stay hidden.
            UpdateParry(Cam, OverlayOn ? Now - LastParryTime : 10f);

            float WarnAge = Now - LastWarningTime;
            // The prompt fades linearly over 0.3 s after a warning and is gone after that.
            SetText(WarningText, OverlayOn && WarnAge < 0.3f ? "PARRY" : null, new Color(1, 0.85f, 0.2f, 1 - WarnAge / 0.3f));

            bool Always = Overlay == "Always";
            string Gun = Always ? AdaptiveTriggers.Describe(true) : null;
            string Arm = Always ? AdaptiveTriggers.Describe(false) : null;
            bool Left = Plugin.Vars.Config.Controllers.LeftHanded;
            SetText(GunText, Gun != null ? (Left ? "L2  " : "R2  ") + Gun : null,
                    new Color(1, 1, 1, 0.85f * Recent(Gun, ref GunShown, ref GunChanged, Now)));
            SetText(ArmText, Arm != null ? (Left ? "R2  " : "L2  ") + Arm : null,
                    new Color(1, 1, 1, 0.85f * Recent(Arm, ref ArmShown, ref ArmChanged, Now)));
        }

        /// <summary>
        /// Lays the chosen comparison layout out around the streamer view. The only thing this
        /// moves is rects: anchors and sizes, recalculated whenever the layout changes.
        /// Returns whether the two pictures sit side by side.
        /// </summary>
        bool UpdateComparison()
        {
            string Layout = Plugin.Vars.Config.StreamerView.Comparison;
            RenderTexture Headset = StreamerView.HeadsetPicture;
            bool Corner = Layout == "Corner" && Headset != null;
            bool Side = Layout == "Side by side" && Headset != null;

            HeadsetImage.texture = Headset;
            SmoothImage.texture = StreamerView.Picture;
            // Toggled only on change, so the frames' children are not activated again every frame.
            if (HeadsetFrame.gameObject.activeSelf != (Corner || Side))
                HeadsetFrame.gameObject.SetActive(Corner || Side);
            if (SmoothFrame.gameObject.activeSelf != Side)
                SmoothFrame.gameObject.SetActive(Side);

            // Side by side, the full-size picture is hidden; its copy sits in its own frame.
            Color Tint = Side ? Color.clear : Color.white;
            if (Picture.color != Tint)
                Picture.color = Tint;

            SetText(HeadsetLabel, Corner ? "HEADSET" : Side ? "HEADSET (RAW)" : null, Color.white);
            SetText(SmoothLabel, Side ? "STREAMER VIEW" : null, Color.white);

            string Key = Corner ? "Corner" : Side ? "Side" : "Off";
            // LaidOutCompare starts null, so the first frame always lays the rects out.
            if (Key != LaidOutCompare)
            {
                LaidOutCompare = Key;
                // At a 1920x1080 picture this is exactly the inner image of the side-by-side
                // streamer frame. That frame is 956x540 at the right edge; less its 4-unit border,
                // its image starts at x 968, y 274 and is 948x532 units, and 968/1920 = 0.5041667,
                // 274/1080 = 0.2537037. Markers and the centred labels are mapped into this area,
                // so it must change with those sizes.
                Area = Side ? new Rect(0.5041667f, 0.2537037f, 0.49375f, 0.4925926f)
                            : new Rect(0, 0, 1, 1);

                // The two centred labels take their position and scale from the streamer
                // picture's area, so they always sit over it.
                foreach ((TMP_Text T, float Height) in new[] { (ParryText, 0.88f), (WarningText, 0.38f) })
                {
                    RectTransform R = (RectTransform)T.transform.parent;
                    R.anchorMin = R.pivot = R.anchorMax = new Vector2(Area.x + Area.width * 0.5f,
                                                                      Area.y + Area.height * Height);
                    // In the side-by-side layout the width is about 0.49, so the labels are drawn
                    // at the 0.6 floor.
                    R.localScale = Vector3.one * Mathf.Max(0.6f, Area.width);
                }

                if (Corner) Put(HeadsetFrame, new Vector2(0, 1), new Vector2(24, -24), new Vector2(584, 332));
                if (Side)
                {
                    Put(HeadsetFrame, new Vector2(0, 0.5f), Vector2.zero, new Vector2(956, 540));
                    Put(SmoothFrame, new Vector2(1, 0.5f), Vector2.zero, new Vector2(956, 540));
                }
            }

            return Side;
        }

        static void Put(RectTransform R, Vector2 Anchor, Vector2 Position, Vector2 Size)
        {
            R.anchorMin = R.anchorMax = R.pivot = Anchor;
            R.anchoredPosition = Position;
            R.sizeDelta = Size;
        }

        RectTransform Frame(string Name, out RawImage Image, out TMP_Text Label)
        {
            RectTransform Root = Box(View, Name + " frame", new Vector2(0, 1), new Vector2(0, 1), new Color(1, 1, 1, 0.9f));
            Image = new GameObject("Picture", typeof(RectTransform)).AddComponent<RawImage>();
            Image.transform.SetParent(Root, false);
            Image.raycastTarget = false;
            RectTransform R = Image.rectTransform;
            R.anchorMin = Vector2.zero;
            R.anchorMax = Vector2.one;
            // The 4-unit inset leaves a border of the frame's own near-white backdrop around the
            // picture.
            R.offsetMin = new Vector2(4, 4);
            R.offsetMax = new Vector2(-4, -4);

            RectTransform Strip = Box(Root, "Label", new Vector2(0, 1), new Vector2(1, 1),
                                      new Color(0, 0, 0, 0.6f), new Vector2(4, -40), new Vector2(-8, 36));
            Label = Text(Strip, "Text", 24f, TextAlignmentOptions.Center);
            Root.gameObject.SetActive(false);
            return Root;
        }

        #region The frame they see

        // How many frames the screen has been shown.
        internal static int Shown;

        static float Recent(string Label, ref string Shown, ref float Changed, float Now)
        {
            if (Label != Shown)
            {
                Shown = Label;
                Changed = Now;
            }

            // Full strength for 1.5 s after the label changes, then a linear fade to nothing over
            // 0.4 s. At 1.7 s the factor is 1 - 0.2/0.4 = 0.5, and from 1.9 s on it is 0. A label
            // that goes to null and back counts as a change and shows again.
            return Mathf.Clamp01(1 - (Now - Changed - 1.5f) / 0.4f);
        }

        /// <summary>
        /// Turns the headset's mirror view off while the screen shows, and back to the saved
        /// setting once it does not.
        /// </summary>
        void SetMirror(bool Mirror)
        {
            // MirrorOff starts false, so a first call with true does nothing. The first call with
            // false saves the current mode before clearing it, and that saved mode is what comes
            // back.
            if (Mirror == !MirrorOff)
                return;

            try
            {
                OpenVRSettings Settings = OpenVRSettings.GetSettings(true);
                if (Settings == null) return;

                if (!Mirror)
                {
                    SavedMirror = Settings.GetMirrorViewMode();
                    Settings.SetMirrorViewMode(OpenVRSettings.MirrorViewModes.None);
                }
                else
                    Settings.SetMirrorViewMode(SavedMirror);
            }
            catch (System.Exception E)
            {
                Plugin.Vars.Log.LogWarning("Streamer screen: the headset mirror setting could not be changed: " + E.Message);
            }

            // This is recorded even when the setting call threw, so a failing call is logged once
            // per change of state instead of every frame. Only a missing settings object leaves
            // the state as it was, so the change is tried again next frame.
            MirrorOff = !Mirror;
        }

        // A screen destroyed while showing gives the headset its mirror back.
        void OnDestroy() => SetMirror(true);

        void Letterbox()
        {
            Rect R = ((RectTransform)transform).rect;
            if (R.width <= 0 || R.height <= 0) return;

            float Aspect = R.width / R.height;
            // The canvas is always 1080 units tall, so this compares its width against 16:9. A
            // 2560x1080 display gives a 2560x1080 canvas and a 1920x1080 picture with bars at the
            // sides. A 1920x1200 display gives a 1728x1080 canvas and a 1728x972 picture with bars
            // above and below.
            Vector2 Size = Aspect > 16f / 9f ? new Vector2(R.height * 16 / 9, R.height)
                                             : new Vector2(R.width, R.width * 9 / 16);
            if (View.sizeDelta != Size) View.sizeDelta = Size;
            View.anchoredPosition = Vector2.zero;
        }

        void UpdateHud()
        {
            float Scale = Plugin.Vars.Config.StreamerView.Hud switch
            {
                "Off" => 0,
                "Small" => 0.75f,
                "Large" => 1.35f,
                _ => 1,
            };

            NewMovement Player = Plugin.Vars.Registered<NewMovement>();
            bool Meter = Scale > 0 && Player != null && !Plugin.Vars.IsMainMenu;
            Hud.gameObject.SetActive(Meter);

            // The rank block keeps the game's own show rule.
            StyleHUD H = Meter ? Plugin.Vars.Registered<StyleHUD>() : null;
            // With the HUD off H is null, so the rank block always hides with it.
            bool Ranked = H != null && H.ranks != null && H.ranks.Count > 0 && (H.comboActive || H.forceMeterOn);
            Rank.gameObject.SetActive(Ranked);
            if (!Meter) return;

            Hud.localScale = Rank.localScale = Vector3.one * Scale;

            // Fill clamps, so an hp above 100 shows a full bar and one below 0 an empty bar.
            Fill(HealthFill, Player.hp / 100f);
            SetText(HealthText, Player.hp.ToString(), Color.white);
            for (int i = 0; i < 3; i++)
                Fill(Stamina[i], (Player.boostCharge - 100 * i) / 100f);

            UpdateWeapon();

            if (!Ranked) return;

            StyleRank Rk = H.currentRank;
            if (RankImage.sprite != Rk.sprite) RankImage.sprite = Rk.sprite;
            RankImage.enabled = Rk.sprite != null;

            // A rank with no meter maximum shows an empty meter instead of dividing by zero.
            Fill(RankFill, Rk.maxMeter > 0 ? H.currentMeter / Rk.maxMeter : 0);

            TMP_Text Fresh = H.freshnessSliderText, Info = H.styleInfo;
            SetText(FreshText, Fresh != null && Fresh.gameObject.activeInHierarchy && !string.IsNullOrEmpty(Fresh.text)
                               ? Fresh.text : null, Color.white);
            SetText(FeedText, Info != null && !string.IsNullOrEmpty(Info.text) ? Info.text : null, Color.white);

            string Feed = FeedText.enabled ? FeedText.text : null;
            // The backdrop is measured again only when the feed text or the freshness line
            // changes, not every frame.
            if (Feed != LaidOutFeed || FreshText.enabled != LaidOutFresh)
                LayoutRankBack(Feed, FreshText.enabled);
        }

        /// <summary>
        /// One backdrop behind the freshness note and all of the bonus column: its height is
        /// the column's measured height (capped like the text's) and its left side extends
        /// past the column's width by however much of it is measured.
        /// </summary>
        void LayoutRankBack(string Feed, bool Fresh)
        {
            LaidOutFeed = Feed;
            LaidOutFresh = Fresh;

            float Height = Fresh ? 36 : 4;
            float Extra = 0;
            if (Feed != null)
            {
                // The size the feed's text asks for.
                Vector2 Size = FeedText.GetPreferredValues(Feed);
                // The 250 cap matches the bonus column's height, beyond which its text is cut off.
                Height = 40 + Mathf.Min(Size.y, 250);
                Extra = Mathf.Clamp(Size.x - 260, 0, 80);
            }

            // For example, a feed measured at 300 x 120 gives Height 160 and Extra 40, so the
            // backdrop reaches from (-54, -170) to (14, 10) around the rank block. With only the
            // freshness line the height is 36; with neither line it is 4.
            RankBack.offsetMin = new Vector2(-14 - Extra, -Height - 10);
            RankBack.offsetMax = new Vector2(14, 10);
        }

        void UpdateWeapon()
        {
            WeaponHUD W = Plugin.Vars.Registered<WeaponHUD>();
            if (W != WeaponSource)
            {
                WeaponSource = W;
                WeaponSourceIcon = W != null ? W.GetComponent<Image>() : null;
            }

            GunControl Gun = Plugin.Vars.Registered<GunControl>();
            bool Equipped = Gun != null && !Gun.noWeapons && Gun.currentWeapon != null;
            Copy(WeaponImage, Equipped ? WeaponSourceIcon : null);
        }

        static void Copy(Image To, Image From)
        {
            bool Show = From != null && From.sprite != null;
            // The icon is shown only while a gun is equipped and the game's icon has a sprite.
            if (To.enabled != Show) To.enabled = Show;
            if (!Show) return;

            if (To.sprite != From.sprite) To.sprite = From.sprite;
            Color C = From.color;
            C.a = 1; // the icon's own fade animation must not dim the screen's copy
            To.color = C;
        }

        void UpdateGaze(Camera Cam, bool Show)
        {
            float Dt = Time.unscaledDeltaTime;
            float T = Time.unscaledTime;

            // The gaze ray from the midpoint between the eyes, cast where it meets the world.
            Camera Left = CameraConverterP.leftEye;
            Camera Right = CameraConverterP.rightEye;
            Vector3 Eye = Vector3.forward;
            bool Now = Left != null && Right != null
                       && Psvr2Toolkit.TryGetGaze(0.15f, out Eye);
            if (Now)
            {
                Vector3 Origin = (Left.transform.position + Right.transform.position) * 0.5f;
                // The gaze vector is taken in the left eye's frame and turned into world space by
                // its rotation.
                Vector3 Direction = Left.transform.rotation * Eye;
                // Only environment colliders stop the ray, and triggers are ignored. With no hit
                // within 300 units, a point 50 units along the ray stands in for the target.
                Vector3 Point = Physics.Raycast(Origin, Direction, out RaycastHit Hit, 300,
                                                LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore)
                                ? Hit.point : Origin + Direction * 50;
                Vector3 Port = Cam.WorldToViewportPoint(Point);
                // A point behind the camera has no place on the picture, so this frame counts as
                // having no gaze.
                if (Port.z <= 0) Now = false;
                else
                {
                    Vector2 NewGaze = new Vector2(Port.x * 1920, Port.y * 1080);
                    // The jump threshold is 0.04 x 1920 = 76.8 units of the 1920x1080 viewport.
                    if (!HaveGaze || (NewGaze - Gaze).magnitude > 1920 * 0.04f)
                        // First contact, or a real cut in the picture: adopt the point raw
                        // rather than dragging the ring across the screen.
                        Gaze = NewGaze;
                    else
                    {
                        // Half the remaining distance every 0.04 seconds, independent of the
                        // frame rate.
                        float Alpha = 1 - Mathf.Pow(0.5f, Dt / 0.04f);
                        // At 90 frames a second Dt is about 0.011, so Alpha is about 0.175 and the
                        // ring covers roughly a sixth of the gap each frame.
                        Gaze = Vector2.Lerp(Gaze, NewGaze, Alpha);
                    }

                    HaveGaze = true;
                }
            }

            // Constant-speed fade over the trail's own duration.
            GazeAlpha = Mathf.MoveTowards(GazeAlpha, Now && Show ? 1 : 0, Dt / TrailSeconds);

            // Only points still within the trail's duration survive, and never more than there
            // are dots.
            if (HaveGaze && Now) TrailPoints.Enqueue((Gaze, T));
            // Old points leave even on frames without a reading, so the trail empties within 0.2 s
            // of losing the gaze.
            while (TrailPoints.Count > 0 && T - TrailPoints.Peek().Time > TrailSeconds)
                TrailPoints.Dequeue();
            while (TrailPoints.Count > TrailDots) TrailPoints.Dequeue();

            int Live = 0;
            foreach ((Vector2 P, float At) in TrailPoints)
            {
                // A dot's alpha falls with its age. A point 0.1 s old at full GazeAlpha gets (1 -
                // 0.1/0.2) x 0.25 = 0.125.
                Place(Trail[Live], P, new Color(1, 1, 1, (1 - (T - At) / TrailSeconds) * 0.25f * GazeAlpha), 1);
                Live++;
            }
            for (; Live < TrailDots; Live++) Trail[Live].enabled = false;

            if (!HaveGaze || GazeAlpha <= 0)
            {
                RingImage.enabled = false;
                return;
            }

            float Pulse = T - LastParryTime;
            // The ring swells only after a parry made by the eyes. It is 2.2 times its size at the
            // parry, 1.6 at 0.25 s and back to 1 at 0.5 s.
            float Scale = Pulse < 0.5f && LastParryByEyes ? 1 + (1 - Pulse / 0.5f) * 1.2f : 1;
            Place(RingImage, Gaze, new Color(1, 1, 1, 0.85f * GazeAlpha), Scale);
        }

        void UpdateParry(Camera Cam, float Age)
        {
            bool Recent = Age < 0.8f;
            float Fade = 1 - Age / 0.8f;

            Vector3 A = Cam.WorldToViewportPoint(LastParryFrom);
            Vector3 B = Cam.WorldToViewportPoint(LastParryTo);
            // Both ends must be in front of the camera, otherwise the whole path is hidden rather
            // than drawn to a mirrored point.
            bool Show = Recent && A.z > 0 && B.z > 0;

            for (int i = 0; i < PathDots; i++)
            {
                if (!Show)
                {
                    Path[i].enabled = false;
                    continue;
                }

                Vector2 Where = Vector2.Lerp(new Vector2(A.x * 1920, A.y * 1080),
                                             new Vector2(B.x * 1920, B.y * 1080), i / (float)(PathDots - 1));
                Place(Path[i], Where, new Color(1, 0.55f, 0.1f, Fade * 0.9f), 1);
            }

            SetText(ParryText, Recent && LastParryByEyes ? "EYE-AIMED PARRY" : null,
                    new Color(1, 0.55f, 0.1f, Fade));
        }

        void Place(Image I, Vector2 P, Color C, float Scale)
        {
            I.enabled = C.a > 0.005f;
            if (!I.enabled) return;

            // P is in 1920x1080 units of the game's viewport; map it into the streamer
            // picture's area and scale with that area.
            RectTransform R = I.rectTransform;
            // Clamping pins a point that falls outside the viewport to the picture's edge instead
            // of drawing it over the bars.
            Vector2 V = new Vector2(Area.x + Mathf.Clamp01(P.x / 1920) * Area.width,
                                    Area.y + Mathf.Clamp01(P.y / 1080) * Area.height);
            R.anchorMin = R.anchorMax = V;
            R.anchoredPosition = Vector2.zero;
            // Same floor as the centred labels: markers never shrink below 0.6 of their size, so
            // in the side-by-side layout (width about 0.49) they are drawn at 0.6.
            R.localScale = Vector3.one * Scale * Mathf.Max(0.6f, Area.width);
            I.color = C;
        }

        static void Fill(RectTransform R, float Amount) =>
            R.anchorMax = new Vector2(Mathf.Clamp01(Amount), 1);

        #endregion

        #region Feedback effects

        /// <summary>
        /// Copies the game's own on-screen effect images onto the picture, each with its own
        /// sprite and colour; those carrying a flash limiter are capped by it.
        /// </summary>
        void UpdateEffects()
        {
            int Live = 0;
            // Only while no comparison layout is on.
            if (string.Equals(Plugin.Vars.Config.StreamerView.Comparison ?? "Off",
                              "Off", System.StringComparison.OrdinalIgnoreCase))
                foreach (Image Effect in StreamerView.ScreenEffects)
                {
                    if (Effect == null || !Effect.isActiveAndEnabled) continue;

                    Color C = Effect.color;
                    if (Effect.GetComponent<FlashLimiter>() != null)
                        C.a = Mathf.Min(C.a, FlashLimiter.Cap);
                    if (C.a <= 0.005f) continue;

                    // The pool grows to the largest number of effects seen at once and never
                    // shrinks; unused copies are disabled below.
                    if (Live >= Effects.Count)
                    {
                        Image I = new GameObject("Effect", typeof(RectTransform)).AddComponent<Image>();
                        I.transform.SetParent(EffectLayer, false);
                        RectTransform R = I.rectTransform;
                        R.anchorMin = Vector2.zero;
                        R.anchorMax = Vector2.one;
                        R.sizeDelta = Vector2.zero;
                        I.raycastTarget = false;
                        Effects.Add(I);
                    }

                    Image Mine = Effects[Live++];
                    Mine.sprite = Effect.sprite;
                    // Only sliced drawing is kept; every other image type is drawn simple,
                    // stretched over the whole picture.
                    Mine.type = Effect.type == Image.Type.Sliced ? Image.Type.Sliced : Image.Type.Simple;
                    Mine.color = C;
                    Mine.enabled = true;
                }

            for (; Live < Effects.Count; Live++) Effects[Live].enabled = false;
        }

        static void SetText(TMP_Text T, string S, Color C)
        {
            bool Show = S != null && C.a > 0.005f;
            if (T.enabled != Show) T.enabled = Show;
            if (!Show) return;

            if (T.text != S) T.text = S;
            T.color = C;
        }

        #endregion

        #region Small constructors

        Image Marker(Sprite S, float Size)
        {
            Image I = new GameObject("Marker", typeof(RectTransform)).AddComponent<Image>();
            I.transform.SetParent(View, false);
            I.sprite = S;
            I.raycastTarget = false;
            I.enabled = false;
            I.rectTransform.sizeDelta = new Vector2(Size, Size);
            return I;
        }

        static RectTransform Rect(Transform Parent, string Name, Vector2 AnchorMin, Vector2 AnchorMax,
                                  Vector2 Position, Vector2 Size)
        {
            RectTransform R = new GameObject(Name, typeof(RectTransform)).GetComponent<RectTransform>();
            R.SetParent(Parent, false);
            R.anchorMin = AnchorMin;
            R.anchorMax = AnchorMax;
            // The pivot follows the anchors, so a rectangle that fills its parent stays centred
            // instead of growing off to one side.
            R.pivot = new Vector2(AnchorMin.x == AnchorMax.x ? AnchorMin.x : 0.5f,
                                  AnchorMin.y == AnchorMax.y ? AnchorMin.y : 0.5f);
            R.anchoredPosition = Position;
            R.sizeDelta = Size;
            return R;
        }

        /// <summary>A coloured rectangle. Pass a position and size to place it by its lower
        /// left corner; leave both out and it fills its parent.</summary>
        static RectTransform Box(Transform Parent, string Name, Vector2 AnchorMin, Vector2 AnchorMax,
                                 Color C, Vector2 Position = default, Vector2 Size = default)
        {
            RectTransform R = Rect(Parent, Name, AnchorMin, AnchorMax, Position, Size);
            // Stretched boxes get a lower-left pivot and cleared offsets, so Position and Size
            // count from the lower-left corner. With no Position or Size given, the box fills its
            // parent.
            if (AnchorMin != AnchorMax)
            {
                R.pivot = Vector2.zero;
                R.offsetMin = R.offsetMax = Vector2.zero;
                R.anchoredPosition = Position;
                R.sizeDelta = Size;
            }

            Image I = R.gameObject.AddComponent<Image>();
            I.color = C;
            I.raycastTarget = false;
            return R;
        }

        static TMP_Text Text(Transform Parent, string Name, float Size, TextAlignmentOptions Align)
        {
            TextMeshProUGUI T = Rect(Parent, Name, Vector2.zero, Vector2.one,
                                     Vector2.zero, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            T.fontSize = Size;
            T.alignment = Align;
            T.fontStyle = FontStyles.Bold;
            T.raycastTarget = false;
            T.enableWordWrapping = false;
            T.enabled = false;
            return T;
        }

        // The game's own text face, picked once and cached.
        static TMP_FontAsset CachedFont;

        static TMP_FontAsset GameFont()
        {
            if (CachedFont != null)
                return CachedFont;

            foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                // Never this screen's own text, which carries the MonitorOnly mark on its canvas.
                if (t != null && t.font != null
                    && t.GetComponentInParent<MonitorOnly>(true) == null)
                    return CachedFont = t.font;

            // No game text found: fall back to TextMeshPro's default.
            return CachedFont = TMP_Settings.defaultFontAsset;
        }

        // An annulus (Inner to Outer), or a dot when Inner is 0, drawn white with a black rim
        // one and a half pixels wide.
        static Texture2D RingTexture(int Size, float Inner, float Outer)
        {
            Texture2D T = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp,
                                                                                   hideFlags = HideFlags.HideAndDontSave };
            // The centre lies between pixels for even sizes: 31.5 for a 64-pixel texture.
            float Half = (Size - 1) / 2f;
            // Inner, Outer and the rim are given for a 64-pixel texture and scaled to Size.
            float Scale = Size / 64f;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float R = new Vector2(x - Half, y - Half).magnitude;
                    float I = Inner * Scale, O = Outer * Scale, Edge = 1.5f * Scale;
                    Color C = Color.clear;
                    // For the 64-pixel ring the pixels are white from radius 22.5 to 29.5, with
                    // black rims from 21 to 22.5 and from 29.5 to 31. A dot (Inner 0) gets only
                    // the outer rim.
                    if (R >= I && R <= O)
                        C = R < I + Edge && Inner > 0 || R > O - Edge
                            ? new Color(0, 0, 0, 0.8f) : Color.white;
                    T.SetPixel(x, y, C);
                }

            T.Apply();
            return T;
        }

        #endregion
    }
}
