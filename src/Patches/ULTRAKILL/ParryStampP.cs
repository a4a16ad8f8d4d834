using HarmonyLib;
using Plugin.Systems.VRCamera;
using UnityEngine;

namespace Plugin.Patches.ULTRAKILL
{
    /// <summary>
    /// Stamps each parry for the streamer overlay: from where the projectile was to where it is sent.
    /// </summary>
    [HarmonyPatch(typeof(Punch), nameof(Punch.ParryProjectile))]
    internal static class ParryStampP
    {
        /// <summary>
        /// How far along its new heading the path is drawn when nothing is hit first.
        /// </summary>
        private const float Reach = 100f;

        private static void Prefix(Projectile proj, out Vector3 __state) => __state = proj != null ? proj.transform.position : Vector3.zero;

        private static void Postfix(Projectile proj, Vector3 __state)
        {
            if (proj == null) return;
            Vector3 Ahead = proj.transform.forward;
            StreamerOverlay.LastParryTime = Time.unscaledTime;
            StreamerOverlay.LastParryFrom = __state;
            // The path ends on the first wall along the new heading, or 100 m out.
            StreamerOverlay.LastParryTo = Physics.Raycast(__state, Ahead, out RaycastHit Hit, Reach,
                (int)LayerMaskDefaults.Get(LMD.EnvironmentAndBig), QueryTriggerInteraction.Ignore)
                ? Hit.point : __state + Ahead * Reach;
        }
    }
}
