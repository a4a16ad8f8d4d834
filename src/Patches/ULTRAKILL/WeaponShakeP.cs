/*
 * Postfixes on the Update of five weapon types pull each weapon's local position back toward its
 * rest pose after the game has offset it, scaled by the comfort setting. Each postfix passes the
 * weapon's transform and its wpos.currentDefault to Calm, which does the easing.
 */
using HarmonyLib;
using Plugin.Systems;
using UnityEngine;
using UnityEngine.XR;

namespace Plugin.Patches.ULTRAKILL {
    /// <summary>Eases the small positional shake the game applies to weapons towards the held
    /// pose after it's applied, scaled by the comfort setting</summary>
    [HarmonyPatch]
    static class WeaponShakeP {
        /// <summary>
        /// Offsets longer than this are not treated as shake and are left untouched.
        /// </summary>
        private const float MaxShake = 0.1f;

        private static void Calm(Transform T, Vector3 Rest) {
            // Amount is the fraction of the offset kept: 0 snaps to rest, and 0.5 halves it, so
            // 0.04 becomes 0.02.
            float Amount = Mathf.Clamp01(Vars.Config.Comfort.WeaponShake);
            if (Amount >= 1f || !XRSettings.isDeviceActive) return;
            Vector3 Offset = T.localPosition - Rest;
            // Squared lengths are compared to avoid a square root; an offset of 0.05 gives 0.0025,
            // under 0.01, so it is eased.
            if (Offset == Vector3.zero || Offset.sqrMagnitude > MaxShake * MaxShake) return;
            T.localPosition = Rest + Offset * Amount;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Revolver), "Update")]
        private static void CalmRevolver(Revolver __instance) {
            if (__instance.wpos != null) Calm(__instance.transform, __instance.wpos.currentDefault);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Shotgun), "Update")]
        private static void CalmShotgun(Shotgun __instance) {
            if (__instance.wpos != null) Calm(__instance.transform, __instance.wpos.currentDefault);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Railcannon), "Update")]
        private static void CalmRailcannon(Railcannon __instance) {
            if (__instance.wpos != null) Calm(__instance.transform, __instance.wpos.currentDefault);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(RocketLauncher), "Update")]
        private static void CalmRocketLauncher(RocketLauncher __instance) {
            if (__instance.wpos != null) Calm(__instance.transform, __instance.wpos.currentDefault);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ShotgunHammer), "Update")]
        private static void CalmJackhammer(ShotgunHammer __instance) {
            if (__instance.wpos != null) Calm(__instance.transform, __instance.wpos.currentDefault);
            // The model transform has its own rest position, so it is calmed separately from the
            // root.
            if (__instance.modelTransform != null) Calm(__instance.modelTransform, __instance.defaultModelPosition);
        }
    }
}
