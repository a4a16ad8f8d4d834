using HarmonyLib;
using Plugin.Systems.Arms;
using Plugin.Systems.UI;
using Plugin.Systems.VRAvatar;
using Plugin.Systems.VRCamera;
using UnityEngine;
using UnityEngine.UI;

namespace Plugin.Patches.ULTRAKILL
{
    /// <summary>
    /// Puts the plug-in's parts on the game's objects as the game makes them, each once: the menus
    /// and HUD into VR, the arms and weapons on the hands, the flash limits.
    /// </summary>
    [HarmonyPatch]
    internal static class AttachP
    {
        /// <summary>Adds a T unless the object has one; true when this call added it.</summary>
        private static bool Add<T>(Component On, out T It) where T : Component
        {
            It = On.GetComponent<T>();
            if (It != null) return false;
            It = On.gameObject.AddComponent<T>();
            return true;
        }

        /// <summary>The topmost canvas above T (inactive objects included), or null.</summary>
        private static Canvas RootCanvas(Transform T)
        {
            Canvas Root = null;
            for (; T != null; T = T.parent)
                if (T.GetComponent<Canvas>() is { } C && C != null) Root = C;
            return Root;
        }

        /// <summary>Puts the screen canvas holding T into the world, floating before the view. Canvases
        /// the game already has in the world stay as they are.</summary>
        private static Canvas Convert(Component T)
        {
            Canvas C = T != null ? RootCanvas(T.transform) : null;
            if (C != null && C.renderMode != RenderMode.WorldSpace) UIConverter.ConvertCanvas(C, false, false);
            return C;
        }

        private static void Flash(Image I)
        {
            if (I == null) return;
            Convert(I);
            FlashLimiter.Attach(I);
            StreamerView.AddScreenEffect(I);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(OptionsManager), "Start")]
        private static void Options(OptionsManager __instance)
        {
            if (__instance.pauseMenu != null) Convert(__instance.pauseMenu.transform);
            VRSettingsMenu.Attach(__instance);
        }

        /// <summary>A HUD panel: its canvas into VR; the game's HUD (any panel but the style meter's) on
        /// the wrist, shown by the HUD type and hidden with its canvas while a menu holds the player.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(HUDPos), "Start")]
        private static void Hud(HUDPos __instance)
        {
            Canvas C = Convert(__instance);
            if (__instance.GetComponentInChildren<StyleHUD>(true) != null) return;
            WristHud.Attach(__instance);
            Transform Parent = __instance.transform.parent;
            if (Parent == null) return;
            // The worker sits above the panel, since it switches the panel's object off.
            if (Add(Parent, out StandardHUDWorker W)) W.StandardHUD = __instance.gameObject;
            // Not on a canvas that also holds the pause menu: that would hide the menu itself.
            OptionsManager OM = Vars.Registered<OptionsManager>();
            if (C != null && (OM == null || OM.pauseMenu == null || !OM.pauseMenu.transform.IsChildOf(C.transform)))
                Add(C, out HideWhenMenuActive _);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Crosshair), "Start")]
        private static void Cross(Crosshair __instance)
        {
            Convert(__instance);
            Add(__instance, out CrosshairController _);
        }

        /// <summary>The player: the red hurt flash.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(NewMovement), "Start")]
        private static void Player(NewMovement __instance) => Flash(__instance.hurtScreen);

        /// <summary>The object holding the arm models becomes the rig.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(FistControl), "Start")]
        private static void Fists(FistControl __instance) => Add(__instance, out VRigController _);

        /// <summary>A fist arm (feedbacker or knuckleblaster): on the arm hand, fingers curled by the
        /// controller.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Punch), "Start")]
        private static void Fist(Punch __instance)
        {
            if (!Add(__instance, out VRArmController A)) return;
            __instance.gameObject.AddComponent<VRFingerCurl>().Setup(Armature.Arm.Of(__instance.transform), A, __instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(HookArm), "Start")]
        private static void Whiplash(HookArm __instance)
        {
            if (Add(__instance, out VRArmController _)) WhiplashAimMarker.Attach(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Sandbox.Arm.SandboxArm), "Awake")]
        private static void Sandboxed(Sandbox.Arm.SandboxArm __instance) => Add(__instance, out VRArmController _);

        /// <summary>Every weapon has its rest place; the hand holding it turns with the gun hand.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(WeaponPos), "Awake")]
        private static void Weapon(WeaponPos __instance) => Add(__instance, out VRWeaponRotationLock _);
    }
}
