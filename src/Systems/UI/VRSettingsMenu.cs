/*
 * Adds a column of VR settings buttons beside the game's pause menu. Attach puts the component on
 * an OptionsManager and builds it. Build copies one of the menu's labelled buttons to make a title
 * and one button per Item, sizing and placing every row from that button's rect. Each Item pairs a
 * label getter with an action that moves its setting on. A press runs the action, saves the config
 * and refreshes every label, so a label whose value another press changed is current too.
 * LateUpdate shows and hides the column by following whether the pause menu is active.
 */
using System;
using System.Collections.Generic;
using Plugin.Prefs;
using Plugin.Systems.Feedback;
using Plugin.Systems.VRCamera;
using Plugin.Systems.VRCamera.Patches;
using UnityEngine;
using UnityEngine.UI;

namespace Plugin.Systems.UI
{
    /// <summary>A VR settings column beside the game's pause menu, shown while the menu is.
    /// Each button cycles a setting in place, each press saving the config JSON.</summary>
    internal sealed class VRSettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// One row: Text builds the label from the current settings each time labels are refreshed,
        /// Next moves the setting to its next value, and Label is the copied button's text, which
        /// may be null.
        /// </summary>
        private sealed class Item
        {
            public Func<string> Text;
            public Action Next;
            public TMPro.TMP_Text Label;
        }

        private GameObject PauseMenu;
        private RectTransform Column;
        private CanvasGroup Group;
        private readonly List<Item> Items = new List<Item>();
        /* What Controllers.LeftHanded said when the mod loaded. The toggle only applies on the
        next launch; the button says so. */
        private static readonly bool LeftHandedAtStart = Vars.Config.Controllers.LeftHanded;

        /// <summary>
        /// Returns early on a missing manager or menu, and when the component is already there, so
        /// repeated calls never add a second column.
        /// </summary>
        public static void Attach(OptionsManager OM)
        {
            if (OM == null || OM.pauseMenu == null || OM.GetComponent<VRSettingsMenu>() != null) return;
            VRSettingsMenu M = OM.gameObject.AddComponent<VRSettingsMenu>();
            M.PauseMenu = OM.pauseMenu;
            try { M.Build(); }
            catch (Exception E)
            {
                Vars.Log.LogWarning("The VR settings column could not be added to the pause menu: " + E.Message);
                // A failed Build takes the component off again, so LateUpdate never runs against a
                // half-built column.
                Destroy(M);
            }
        }

        private void Build()
        {
            /* The game's own buttons: find one anywhere under the menu, since what the column is
            copied from is what it must match. */
            Button B = null;
            // Inactive children are searched too, and the first button that has a text label is
            // the one copied.
            foreach (Button C in PauseMenu.GetComponentsInChildren<Button>(true))
                if (C.GetComponentInChildren<TMPro.TMP_Text>(true) != null) { B = C; break; }
            if (B == null) throw new InvalidOperationException("no pause menu button to copy");

            RectTransform Src = (RectTransform)PauseMenu.transform, Btn = (RectTransform)B.transform;
            Column = new GameObject("VR Settings", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<RectTransform>();
            // The column is parented beside the pause menu rather than under it, so hiding the
            // menu does not hide the column; LateUpdate fades it instead. Passing false keeps the
            // local values set next.
            Column.SetParent(Src.parent, false);
            Column.gameObject.layer = PauseMenu.layer;
            Column.anchorMin = Src.anchorMin;
            Column.anchorMax = Src.anchorMax;
            Column.pivot = Src.pivot;
            Column.localScale = Vector3.one;
            Column.localRotation = Quaternion.identity;
            Group = Column.GetComponent<CanvasGroup>();

            // Must come before the sizing, since the column's height depends on Items.Count.
            AddItems();

            // Worked example: a 200 by 40 button gives H 40, gap 10 and W 270, so the column is
            // 290 wide and, with 20 items plus the title row, 50 × 21 + 10 = 1060 high.
            float H = Btn.rect.height, gap = H * 0.25f, W = Btn.rect.width * 1.35f;
            Column.sizeDelta = new Vector2(W + gap * 2f, (H + gap) * (Items.Count + 1) + gap);
            /* Beside the menu, top edges aligned: a centred column would lap over the menu. */
            Column.anchoredPosition = Src.anchoredPosition + new Vector2((Src.rect.width + Column.sizeDelta.x) * 0.5f + gap * 2f, (Src.rect.height - Column.sizeDelta.y) * 0.5f);

            // The menu's background is copied only when the menu has an Image; otherwise the
            // column has none.
            Image BG = PauseMenu.GetComponent<Image>();
            if (BG != null)
            {
                Image Copy = Column.gameObject.AddComponent<Image>();
                Copy.sprite = BG.sprite;
                Copy.type = BG.type;
                Copy.color = BG.color;
                Copy.material = BG.material;
                Copy.pixelsPerUnitMultiplier = BG.pixelsPerUnitMultiplier;
            }

            /* A title above the toggles - copied off a button's label so the font, size and
            colour are the game's. */
            TMPro.TMP_Text Banner = Instantiate(
                B.GetComponentInChildren<TMPro.TMP_Text>(true).gameObject, Column, false
            ).GetComponent<TMPro.TMP_Text>();
            // The title fills the top row, anchored to the column's top centre and one gap below
            // its edge.
            RectTransform BT = (RectTransform)Banner.transform;
            BT.anchorMin = BT.anchorMax = new Vector2(0.5f, 1f);
            BT.pivot = new Vector2(0.5f, 1f);
            BT.sizeDelta = new Vector2(W, H);
            BT.anchoredPosition = new Vector2(0f, -gap);
            BT.localScale = Vector3.one;
            // The copied label may carry behaviours of its own; everything but its Graphic is
            // removed so only the text stays.
            foreach (MonoBehaviour C in Banner.GetComponents<MonoBehaviour>())
                if (!(C is Graphic)) DestroyImmediate(C);
            Banner.text = "VR";
            Banner.alignment = TMPro.TextAlignmentOptions.Center;

            for (int n = 0; n < Items.Count; n++)
            {
                Item It = Items[n];
                // Rows are made only after AddItems has filled Items, and the column is not
                // rebuilt later, so items must all be added there.
                GameObject Toggle = Instantiate(B.gameObject, Column, false);
                Toggle.name = "VR Setting " + n;
                // The source button may have been found while inactive, so the copy is switched
                // on.
                Toggle.SetActive(true);

                /* The copied button's own behaviours would act as a second, hidden menu. */
                StripBehaviours(Toggle);
                RectTransform RT = (RectTransform)Toggle.transform;
                RT.anchorMin = RT.anchorMax = new Vector2(0.5f, 1f);
                RT.pivot = new Vector2(0.5f, 1f);
                RT.sizeDelta = new Vector2(W, H);
                // Row n sits one row below the title: with H 40 and gap 10, row 0 is at -60 and
                // row 1 at -110.
                RT.anchoredPosition = new Vector2(0f, -gap - (H + gap) * (n + 1));
                RT.localScale = Vector3.one;
                RT.localRotation = Quaternion.identity;
                // Child scales are reset as well, so a scaled child of the source button does not
                // carry over.
                for (int k = 0; k < RT.childCount; k++) RT.GetChild(k).localScale = Vector3.one;
                Button ToggleButton = Toggle.GetComponent<Button>();
                // A fresh event drops the listeners copied from the source button, so a press no
                // longer triggers the game's own action.
                ToggleButton.onClick = new Button.ButtonClickedEvent();
                // It is declared inside the loop, so each listener captures its own item. The
                // order matters: the setting changes, then is saved, then every label is redrawn.
                ToggleButton.onClick.AddListener(() => { It.Next(); Save(); Refresh(); });
                /* Interactable and selectable under the ray: the menu buttons are this
                canvas's raycast targets, which is how the ray presses them. */
                ToggleButton.interactable = true;
                // Navigation is a struct, so it is copied, changed and written back; changing the
                // copy alone would have no effect.
                Navigation Nav = ToggleButton.navigation;
                Nav.mode = Navigation.Mode.Automatic;
                ToggleButton.navigation = Nav;

                It.Label = Toggle.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (It.Label != null)
                {
                    // Long labels shrink down to half the button's original font size instead of
                    // overflowing.
                    It.Label.enableAutoSizing = true;
                    It.Label.fontSizeMax = It.Label.fontSize;
                    It.Label.fontSizeMin = It.Label.fontSize * 0.5f;
                }
            }

            // Fills every label once, since no button has been pressed yet.
            Refresh();

            UIConverter.ConvertCanvas(Column.GetComponentInParent<Canvas>(), false, false);
        }

        private void AddItems()
        {
            NewConfig._Controllers C = Vars.Config.Controllers;

            Items.Add(new Item
            {
                Text = () => "COMFORT: " + ComfortPresets.Current(),
                Next = () => ComfortPresets.Apply(ComfortPresets.Next())
            });
            // Cycles smooth, 30, 45, 90, then smooth again. The thresholds sit just below 45 and
            // 90 so float values near them still advance; a loaded angle of 60 goes to 90.
            Items.Add(new Item
            {
                Text = () => C.SnapTurn ? $"TURN: SNAP {C.SnapAngles:0}°" : "TURN: SMOOTH",
                Next = () =>
                {
                    /* Off, 30, 45, 90 degrees. */
                    if (!C.SnapTurn) { C.SnapTurn = true; C.SnapAngles = 30f; }
                    else if (C.SnapAngles < 44f) { C.SnapAngles = 45f; }
                    else if (C.SnapAngles < 89f) { C.SnapAngles = 90f; }
                    else C.SnapTurn = false;
                }
            });
            // Uses Step: 200 goes to 240, and 360 wraps back to 120.
            Items.Add(new Item
            {
                Text = () => $"TURN SPEED: {C.SmoothSpeed:0}°/S",
                Next = () => C.SmoothSpeed = Step(C.SmoothSpeed, new[] { 120f, 180f, 240f, 300f, 360f })
            });
            Items.Add(new Item
            {
                Text = () => Vars.Config.Comfort.Vignette ? "COMFORT VIGNETTE: ON" : "COMFORT VIGNETTE: OFF",
                Next = () => Vars.Config.Comfort.Vignette = !Vars.Config.Comfort.Vignette
            });
            // The label reads FlashLimiter.Cap, while a press writes the config string, cycling
            // Full, Reduced, Off and back to Full.
            Items.Add(new Item
            {
                Text = () => "SCREEN FLASHES: " + (FlashLimiter.Cap >= 1f ? "FULL" : FlashLimiter.Cap <= 0f ? "OFF" : "REDUCED"),
                Next = () => Vars.Config.Comfort.ScreenFlashes = FlashLimiter.Cap >= 1f ? "Reduced" : FlashLimiter.Cap <= 0f ? "Full" : "Off"
            });
            Items.Add(new Item
            {
                Text = () => Vars.Config.Comfort.SmoothGravity ? "GRAVITY: SMOOTH" : "GRAVITY: INSTANT",
                Next = () => Vars.Config.Comfort.SmoothGravity = !Vars.Config.Comfort.SmoothGravity
            });
            Items.Add(new Item
            {
                Text = () => Vars.Config.StreamerView.On ? "STREAMER VIEW: ON" : "STREAMER VIEW: OFF",
                Next = () => StreamerView.Toggle()
            });
            // Cycles Always, Parries, Off; any other stored value goes to Always.
            Items.Add(new Item
            {
                Text = () => "OVERLAY: " + Vars.Config.StreamerView.Overlay.ToUpperInvariant(),
                Next = () => Vars.Config.StreamerView.Overlay = Vars.Config.StreamerView.Overlay == "Always"
                    ? "Parries" : Vars.Config.StreamerView.Overlay == "Parries" ? "Off" : "Always"
            });
            NewConfig._Gestures Gest = Vars.Config.Gestures;
            // When all three gestures are on a press turns all three off; any other mix, shown as
            // CUSTOM, turns all three on.
            Items.Add(new Item
            {
                Text = () => "GESTURES: " + (Gest.SlamWithFists && Gest.YankWhiplash && Gest.CrouchSlide
                    ? "ON" : !Gest.SlamWithFists && !Gest.YankWhiplash && !Gest.CrouchSlide ? "OFF" : "CUSTOM"),
                Next = () => Gest.SlamWithFists = Gest.YankWhiplash = Gest.CrouchSlide =
                    !(Gest.SlamWithFists && Gest.YankWhiplash && Gest.CrouchSlide)
            });
            Items.Add(new Item
            {
                Text = () => "COMPARE: " + Vars.Config.StreamerView.Comparison.ToUpperInvariant(),
                Next = () => StreamerView.CycleComparison()
            });
            Items.Add(new Item
            {
                Text = () => Vars.Config.UIInteraction.WristHud ? "HUD: ON WRIST" : "HUD: FLOATING",
                Next = () => Vars.Config.UIInteraction.WristHud = !Vars.Config.UIInteraction.WristHud
            });
            NewConfig._UIInteraction UII = Vars.Config.UIInteraction;
            // The label is relative to 0.04, shown as 100%: 0.05 reads 125% and 0.0625 reads 156%.
            Items.Add(new Item
            {
                Text = () => $"UI SIZE: {UII.UISize / 0.04f * 100f:0}%",
                Next = () => UII.UISize = Step(UII.UISize, new[] { 0.03f, 0.035f, 0.04f, 0.05f, 0.0625f })
            });
            // While haptics are off the strength counts as 0, so a press from any stored strength
            // goes to 0.5; from 2 it wraps to 0, turns haptics off and stops all rumble.
            Items.Add(new Item
            {
                Text = () => C.EnableHaptics && C.RumbleStrength > 0f ? $"RUMBLE: {C.RumbleStrength * 100f:0}%" : "RUMBLE: OFF",
                Next = () =>
                {
                    /* Off, half, full, 1.5x and 2x; 0 stops every rumble, any other strength is
                    previewed with a short pulse. */
                    float V = Step(C.EnableHaptics ? C.RumbleStrength : 0f, new[] { 0f, 0.5f, 1f, 1.5f, 2f });
                    C.RumbleStrength = V;
                    C.EnableHaptics = V > 0f;
                    if (V == 0f) Haptics.StopAll(); else Haptics.Add(Haptics.Hand.Both, 0.6f, 0.12f, 160f, "rumble preview");
                }
            });
            // The stepped value is rounded to whole centimetres so float drift cannot build up:
            // 0.07 steps to 0.10 and reads "+10 CM". Each change also asks for the height to be
            // calibrated again.
            Items.Add(new Item
            {
                Text = () => $"HEIGHT: {(Vars.Config.HeightOffset >= 0f ? "+" : "")}{Vars.Config.HeightOffset * 100f:0} CM",
                Next = () => { Vars.Config.HeightOffset = Mathf.Round(Step(Vars.Config.HeightOffset, new[] { -0.20f, -0.15f, -0.10f, -0.05f, 0f, 0.05f, 0.10f, 0.15f, 0.20f }) * 100f) / 100f; CameraConverterP.RequestHeightCalibration(); }
            });
            Items.Add(new Item
            {
                Text = () => "RECENTER VIEW",
                Next = () => CameraConverterP.RequestHeightCalibration()
            });
            Items.Add(new Item
            {
                Text = () => C.AdaptiveTriggers ? "TRIGGERS: ON" : "TRIGGERS: OFF",
                Next = () => C.AdaptiveTriggers = !C.AdaptiveTriggers
            });
            Items.Add(new Item
            {
                Text = () => C.FingerTracking ? "FINGERS: ON" : "FINGERS: OFF",
                Next = () => C.FingerTracking = !C.FingerTracking
            });
            Items.Add(new Item
            {
                Text = () => Vars.Config.EnableMBP ? "PUNCH: SWING" : "PUNCH: BUTTON",
                Next = () => Vars.Config.EnableMBP = !Vars.Config.EnableMBP
            });
            // Adds "(RESTART)" whenever the value differs from the one read at load.
            Items.Add(new Item
            {
                Text = () => (C.LeftHanded ? "LEFT HANDED: ON" : "LEFT HANDED: OFF")
                    + (C.LeftHanded != LeftHandedAtStart ? " (RESTART)" : ""),
                Next = () => C.LeftHanded = !C.LeftHanded
            });
            // On the main menu the label reads "IN LEVELS" and OpenCheats returns without doing
            // anything.
            Items.Add(new Item
            {
                Text = () =>
                {
                    if (Vars.IsMainMenu) return "CHEATS: IN LEVELS";
                    CheatsController CC = Vars.Registered<CheatsController>();
                    return CC == null || !CC.cheatsEnabled ? "CHEATS: OFF" : "CHEATS MENU";
                },
                Next = OpenCheats
            });
        }

        /// <summary>Opens the game's cheat menu, or its consent screen while cheats are off,
        /// hiding the pause menu and putting the shown menu's canvas into VR. A menu that cannot
        /// show because a parent is hidden is closed again, and the pause menu stays.</summary>
        private void OpenCheats()
        {
            if (Vars.IsMainMenu) return;
            CheatsController CC = Vars.Registered<CheatsController>();
            CheatsManager CM = Vars.Registered<CheatsManager>();
            if (CC == null) return;
            GameObject Shown;
            if (!CC.cheatsEnabled)
            {
                if (CC.consentScreen == null) return;
                CC.consentScreen.SetActive(true);
                Shown = CC.consentScreen;
            }
            else
            {
                if (CM == null || CM.cheatsManagerMenu == null) return;
                CM.ShowMenu();
                Shown = CM.cheatsManagerMenu;
            }
            // Checked after the menu was switched on: a hidden parent keeps it invisible even
            // though it is active itself.
            if (!Shown.activeInHierarchy)
            {
                Shown.SetActive(false);
                Vars.Log.LogWarning($"Cheat menu: \"{Shown.name}\" cannot show here (a parent is hidden); the pause menu stays.");
                return;
            }
            // The pause menu is hidden only once the cheat menu really shows, and LateUpdate then
            // fades the column with it.
            PauseMenu.SetActive(false);
            ShowInVR(Shown);
        }

        /// <summary>Converts the root canvas of a shown cheat menu for VR when it is still
        /// Screen Space - Overlay, moves it to the UI layer, and logs what it found.</summary>
        private static void ShowInVR(GameObject Shown)
        {
            // The root canvas is the one with a render mode, so a nested canvas is walked up to
            // it.
            Canvas C = Shown.GetComponentInParent<Canvas>();
            if (C != null) C = C.rootCanvas;
            if (C == null) { Vars.Log.LogWarning($"Cheat menu: \"{Shown.name}\" has no canvas."); return; }
            RenderMode Mode = C.renderMode;
            // Only overlay canvases are converted; any other render mode is left as it is and only
            // logged.
            if (Mode == RenderMode.ScreenSpaceOverlay)
            {
                UIConverter.ConvertCanvas(C, false, false);
                VRTRAKILL.Utilities.Unity.RecursiveChangeLayer(C.gameObject, UIConverter.UILayer);
            }
            Vars.Log.LogInfo($"Cheat menu: \"{Shown.name}\" on canvas \"{C.name}\", {Mode}{(Mode == RenderMode.ScreenSpaceOverlay ? ", converted for VR" : "")}, active {Shown.activeInHierarchy}.");
        }

        /// <summary>Removes the copied behaviours that act on their own. Buttons stay - the ray
        /// presses them - and so do layout and graphic components.</summary>
        private static void StripBehaviours(GameObject G)
        {
            // Inactive children are included, so a behaviour on a hidden child of the copy is
            // removed as well.
            foreach (MonoBehaviour M in G.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (M is Button || M is Graphic || M is LayoutElement || M is Shadow ||
                    M is ContentSizeFitter || M is LayoutGroup) continue;
                DestroyImmediate(M);
            }
        }

        /// <summary>
        /// Returns the first value more than 0.001 above Current, and wraps to the first value once
        /// Current is at or past the last. With 120 to 360, a Current of 180 gives 240 and 500
        /// gives 120. Values must be in ascending order.
        /// </summary>
        private static float Step(float Current, float[] Values)
        {
            for (int n = 0; n < Values.Length; n++)
                if (Current < Values[n] - 0.001f) return Values[n];
            return Values[0];
        }

        /// <summary>
        /// Every label is rebuilt, not only the pressed one, since one setting can show in more
        /// than one label.
        /// </summary>
        private void Refresh()
        {
            foreach (Item It in Items)
                if (It.Label != null) It.Label.text = It.Text();
        }

        /// <summary>
        /// A failed save is only logged; the change stays in effect until the game closes.
        /// </summary>
        private static void Save()
        {
            try { ConfigJSON.Serialize(ConfigJSON.Instance); }
            catch (Exception E) { Vars.Log.LogWarning("VR settings could not be saved: " + E.Message); }
        }

        /// <summary>
        /// Runs each frame: the column is shown only while the pause menu is active in the
        /// hierarchy.
        /// </summary>
        private void LateUpdate()
        {
            if (Column == null) return;
            bool Up = PauseMenu != null && PauseMenu.activeInHierarchy;
            // Alpha is written only when it changes, and interactable and blocksRaycasts follow,
            // so the hidden column cannot be pressed.
            if (Group.alpha != (Up ? 1f : 0f)) Group.alpha = Up ? 1f : 0f;
            Group.interactable = Group.blocksRaycasts = Up;
        }
    }
}
