using HarmonyLib;
using Plugin.Systems.Feedback;
using Plugin.Systems.VRCamera;
using Plugin.Systems.VRCamera.Patches;
using UnityEngine;

namespace Plugin.Patches.ULTRAKILL
{
    /// <summary>
    /// Aims each parry by the eyes when asked, and stamps it for the streamer overlay: from where the
    /// projectile was to where it is sent.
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
            // A gaze no older than the overlay's 0.15 s, turned into the world by the left eye as the
            // overlay's ring is, replaces the game's aim.
            Camera Left = CameraConverterP.leftEye;
            StreamerOverlay.LastParryByEyes = false;
            if (Vars.Config.MBP.ParryAim == "Eyes" && Left != null && Psvr2Toolkit.TryGetGaze(0.15f, out Vector3 Eye))
            {
                proj.transform.forward = Left.transform.rotation * Eye;
                StreamerOverlay.LastParryByEyes = true;
            }
            Vector3 Ahead = proj.transform.forward;
            StreamerOverlay.LastParryTime = Time.unscaledTime;
            StreamerOverlay.LastParryFrom = __state;
            // The path ends on the first wall along the new heading, or 100 m out.
            StreamerOverlay.LastParryTo = Physics.Raycast(__state, Ahead, out RaycastHit Hit, Reach,
                LayerMaskDefaults.Get(LMD.EnvironmentAndBig), QueryTriggerInteraction.Ignore)
                ? Hit.point : __state + Ahead * Reach;
        }
    }
}
