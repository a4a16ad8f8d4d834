/*
 * Replaces the dual-wield pickup with a Harmony prefix that always returns false, so the game's
 * own PickedUp never runs. Nothing happens without a GunControl. Otherwise it plays the pickup
 * effect and camera shake and hides a limited-use pickup. Platformer players get three extra hits.
 * Everyone else gets a new DualWield object parented under GunControl, offset sideways and delayed
 * according to how many copies already exist.
 */
using HarmonyLib;
using UnityEngine;

// ReSharper disable InconsistentNaming
// ReSharper disable StringLiteralTypo

namespace Plugin.Patches.ULTRAKILL
{
    [HarmonyPatch(typeof(DualWieldPickup))]
    internal class DualWieldP
    {
        [HarmonyPrefix]
        [HarmonyPatch(nameof(DualWieldPickup.PickedUp))]
        static bool FixTransform(DualWieldPickup __instance)
        {
            if (!MonoSingleton<GunControl>.Instance)
                return false;
            
            Object.Instantiate(__instance.pickUpEffect, __instance.transform.position, Quaternion.identity);
            MonoSingleton<CameraController>.Instance.CameraShake(.35f);
            
            if (!__instance.infiniteUses)
                __instance.gameObject.SetActive(false);
            
            if (MonoSingleton<PlayerTracker>.Instance.playerType == PlayerType.Platformer)
            {
                MonoSingleton<PlatformerMovement>.Instance.AddExtraHit(3);
                return false;
            }
            
            var pos = new GameObject();
            pos.transform.SetParent(MonoSingleton<GunControl>.Instance.transform, true);
            pos.transform.localRotation = Quaternion.identity;
            var other = MonoSingleton<GunControl>.Instance.GetComponentsInChildren<DualWield>();
            pos.transform.localScale = Vector3.one;
            // Copies alternate sides using integer division before scaling: 0 existing gives x 0,
            // 1 gives 0.15, 2 gives -0.15 and 3 gives 0.3, so each new copy lands further out.
            pos.transform.localPosition = other.Length % 2 == 0
                ? new Vector3(other.Length / 2 * -.15f, 0f, 0f)
                : new Vector3((other.Length + 1) / 2 * .15f, 0f, 0f);
            
            var dw = pos.AddComponent<DualWield>();
            dw.delay = .05f;
            dw.juiceAmount = __instance.juiceAmount;
            
            // The count is taken before the new component is added, so it excludes itself; with 2
            // existing copies the delay becomes 0.05 + 0.1 = 0.15.
            if (other is { Length: not 0 })
                dw.delay += other.Length / 20f;

            return false;
        }
    }
}
