/*
 * Loads the VR plug-in by reflection and builds a small scene around it for the plug-in to work
 * on. Start switches the headset on, then puts the plug-in class on its own Loader object, then
 * calls Build. Because of that order, the plug-in is already awake before the player, camera rig,
 * weapon arms, HUD, crosshair and pause menu exist. Build stores each part it creates in the
 * public fields, so callers can move or inspect those parts without searching the scene. Pause
 * drives the OptionsManager that Build wired to the pause menu's CONTINUE button.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The host's part: a small stand-in game world, and the plug-in loaded the way the mod loader does.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// These fields are set only by Start and Build, so they stay null on a World that was not
        /// made through Start.
        /// </summary>
        public GameObject Loader, Player, Rig;
        public NewMovement Movement;
        public CameraController Camera;
        public Revolver Revolver;
        public Punch Feedbacker;
        public HookArm Whiplash;
        public HUDPos Hud;
        public OptionsManager Options;
        public Button Resume;
        public Crosshair Crosshair;

        /// <summary>Finds the class the loader would start (a BaseUnityPlugin with its attribute) and puts it
        /// on its own object.</summary>
        public static GameObject LoadPlugin()
        {
            // Assembly.Load finds the VRPlugin assembly by name, so it must be loadable from the
            // running process. First throws InvalidOperationException when no type matches, and
            // when several match it takes whichever GetTypes lists first.
            Type Main = Assembly.Load("VRPlugin").GetTypes()
                .First(T => typeof(BaseUnityPlugin).IsAssignableFrom(T) && T.GetCustomAttribute<BepInPlugin>() != null);
            var Loader = new GameObject("Loader");
            // The Loader object is active, so adding the plug-in component runs its Awake and
            // OnEnable right here, before anything that Build creates exists.
            Loader.AddComponent(Main);
            return Loader;
        }

        /// <summary>Headset on, the plug-in loaded, then the game's scene: as at a game start.</summary>
        public static World Start()
        {
            // The headset is set active before LoadPlugin, so it already reads as active when the
            // plug-in wakes.
            StandIn.Headset.Active = true;
            var W = new World { Loader = LoadPlugin() };
            W.Build();
            return W;
        }

        /// <summary>
        /// At is a local position, because the parent is set with worldPositionStays false. With a
        /// null Parent the object stays at the scene root, where local and world positions agree.
        /// </summary>
        static GameObject Make(string Name, Transform Parent, Vector3 At, params Type[] Parts)
        {
            var G = new GameObject(Name, Parts);
            if (Parent != null) G.transform.SetParent(Parent, false);
            G.transform.localPosition = At;
            return G;
        }

        /// <summary>An arm model with the bones the rig looks for: Root, Forearm, Hand and two finger joints.</summary>
        static GameObject ArmModel(string Name, Transform Parent, params Type[] Parts)
        {
            var Model = Make(Name, Parent, Vector3.zero, Parts);
            var Root = Make("Root", Model.transform, Vector3.zero).transform;
            // The bones form one chain along z. Relative to the model, Forearm sits at 0.1, Hand
            // at 0.1 + 0.25 = 0.35, Index_01 at 0.43 and Index_02 at 0.47.
            var Forearm = Make("Forearm", Root, new Vector3(0f, 0f, 0.1f)).transform;
            var Hand = Make("Hand", Forearm, new Vector3(0f, 0f, 0.25f)).transform;
            Make("Index_02", Make("Index_01", Hand, new Vector3(0f, 0f, 0.08f)).transform, new Vector3(0f, 0f, 0.04f));
            return Model;
        }

        static Canvas ScreenCanvas(string Name)
        {
            var C = Make(Name, null, Vector3.zero, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)).GetComponent<Canvas>();
            C.renderMode = RenderMode.ScreenSpaceOverlay;
            var S = C.GetComponent<CanvasScaler>();
            S.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With ScaleWithScreenSize, the panel sizes below are in units of a 1920x1080 screen,
            // so the 1920x1080 HurtScreen spans the whole reference screen.
            S.referenceResolution = new Vector2(1920f, 1080f);
            return C;
        }

        static RectTransform Panel(string Name, Transform Parent, Vector2 Size, params Type[] Parts)
        {
            // RectTransform comes first in the list, so the object's Transform is replaced by a
            // RectTransform before the UI parts are added. GetComponent then finds that
            // RectTransform for sizeDelta.
            var R = Make(Name, Parent, Vector3.zero, new[] { typeof(RectTransform) }.Concat(Parts).ToArray()).GetComponent<RectTransform>();
            R.sizeDelta = Size;
            return R;
        }

        void Build()
        {
            // SetInt runs on the new PrefsManager at once, so hudType is already stored when the
            // player, weapon and HUD components below are added and woken.
            new GameObject("Managers", typeof(PrefsManager), typeof(RumbleManager), typeof(PlayerTracker), typeof(InputManager))
                .GetComponent<PrefsManager>().SetInt("hudType", 1);
            // The box is 1 unit tall and centred at y -0.5, so its top face lies at y 0, the
            // player's origin; it spans 100 by 100 units.
            var Floor = Make("Floor", null, new Vector3(0f, -0.5f, 0f), typeof(BoxCollider));
            Floor.layer = 8;
            Floor.GetComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);

            Player = Make("Player", null, Vector3.zero, typeof(Rigidbody), typeof(NewMovement));
            Make("GroundCheck", Player.transform, Vector3.zero, typeof(GroundCheckGroup)).GetComponent<GroundCheckGroup>().onGround = true;
            Rig = Make("Camera Rig", Player.transform, Vector3.zero);
            // The rig sits at the player's origin, so the camera starts 1.5 units above the
            // floor's top face.
            var Cam = Make("Main Camera", Rig.transform, new Vector3(0f, 1.5f, 0f), typeof(Camera), typeof(CameraController));
            Camera = Cam.GetComponent<CameraController>();
            Movement = Player.GetComponent<NewMovement>();

            var Guns = Make("Guns", Cam.transform, new Vector3(0.3f, -0.3f, 0.5f), typeof(GunControl));
            var Gun = ArmModel("Revolver", Guns.transform, typeof(WeaponPos), typeof(Animator), typeof(Revolver));
            Revolver = Gun.GetComponent<Revolver>();
            Revolver.gunBarrel = Make("Barrel", Gun.transform, new Vector3(0f, 0.05f, 0.3f));
            // The coin is created at the scene root rather than under the gun, and switched off at
            // once, so its Coin component stays disabled while Revolver.coin refers to it.
            Revolver.coin = Make("Coin", null, Vector3.zero, typeof(Rigidbody), typeof(Coin));
            Revolver.coin.SetActive(false);
            Guns.GetComponent<GunControl>().currentWeapon = Gun;

            var Fists = Make("Fists", Cam.transform, new Vector3(-0.3f, -0.3f, 0.5f), typeof(FistControl));
            Feedbacker = ArmModel("Feedbacker", Fists.transform, typeof(Animator), typeof(Punch)).GetComponent<Punch>();
            // Unlike the revolver and Feedbacker, the Whiplash arm hangs straight off the camera,
            // with no controller object between them.
            Whiplash = ArmModel("Whiplash", Cam.transform, typeof(HookArm)).GetComponent<HookArm>();

            var HudCanvas = ScreenCanvas("HUD");
            var Holder = Panel("GunPanelHolder", HudCanvas.transform, new Vector2(400f, 200f));
            var GunPanel = Panel("GunPanel", Holder, new Vector2(400f, 200f), typeof(Image), typeof(HUDPos));
            Hud = GunPanel.GetComponent<HUDPos>();
            // Health is a child of GunPanel, so it moves and scales with the panel that carries
            // HUDPos.
            Panel("Health", GunPanel, new Vector2(300f, 60f), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = "100";
            var Hurt = Panel("HurtScreen", HudCanvas.transform, new Vector2(1920f, 1080f), typeof(Image)).GetComponent<Image>();
            // The colour is red with alpha 0, so the hurt screen is present but invisible until
            // its alpha is raised.
            Hurt.color = new Color(1f, 0f, 0f, 0f);
            Movement.hurtScreen = Hurt;

            var CrossCanvas = ScreenCanvas("Crosshair Canvas");
            Crosshair = Panel("Crosshair", CrossCanvas.transform, new Vector2(32f, 32f), typeof(Image), typeof(Crosshair)).GetComponent<Crosshair>();

            var MenuCanvas = ScreenCanvas("Pause Canvas");
            var Menu = Panel("Pause Menu", MenuCanvas.transform, new Vector2(600f, 800f), typeof(Image));
            Resume = Panel("Resume", Menu, new Vector2(400f, 60f), typeof(Image), typeof(Button)).GetComponent<Button>();
            Panel("Text", Resume.transform, new Vector2(400f, 60f), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = "CONTINUE";
            Options = Make("Options", MenuCanvas.transform, Vector3.zero, typeof(OptionsManager)).GetComponent<OptionsManager>();
            Options.pauseMenu = Menu.gameObject;
            // Clicking CONTINUE calls the same UnPause that Pause(false) uses.
            Resume.onClick.AddListener(Options.UnPause);
        }

        /// <summary>The pause menu open, as the game's Escape does: paused and the player held.</summary>
        public void Pause(bool On)
        {
            if (On) Options.Pause(); else Options.UnPause();
            // frozen is assigned after Pause or UnPause returns, so it ends equal to On whatever
            // state those calls left behind.
            Options.frozen = On;
        }
    }
}
