/*
 * Tones down explosions after Explosion.Start whenever FlashLimiter.Cap is below 1. It fades the
 * sphere material to 60% alpha and halves the light intensity; at a cap of 1 or more explosions
 * are left untouched.
 */
using HarmonyLib;
using Plugin.Systems.UI;
using UnityEngine;

namespace Plugin.Patches.ULTRAKILL
{
    [HarmonyPatch]
    internal static class ExplosionComfortP
    {
        const float SphereAlpha   = 0.6f;
        const float LightIntensity = 0.5f;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Explosion), "Start")]
        private static void Soften(Explosion __instance)
        {
            if (FlashLimiter.Cap >= 1f) return;

            if (__instance.mr != null && __instance.originalMaterial != null)
            {
                __instance.whiteExplosion = false;
                // The material is copied before its colour changes, so the faded alpha lands on
                // this explosion's own instance rather than on originalMaterial.
                __instance.mr.material = new Material(__instance.originalMaterial);
                __instance.materialColor.a *= SphereAlpha;
                __instance.mr.material.SetColor("_Color", __instance.materialColor);
            }

            if (__instance.light != null)
                __instance.light.intensity *= LightIntensity;
        }
    }
}
