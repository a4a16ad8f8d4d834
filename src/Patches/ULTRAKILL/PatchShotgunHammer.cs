/*
 * Runs after ShotgunHammer.LateUpdate to override the weapon's pose when a VR rig exists. It
 * places the hammer at the rig's FeedbackerB forearm and aims it at that hand's root, so it
 * follows the player's tracked arm.
 */
using HarmonyLib;
using Plugin.Systems.VRAvatar;
using UnityEngine;

// ReSharper disable InconsistentNaming

namespace Plugin.Patches.ULTRAKILL
{
    [HarmonyPatch(typeof(ShotgunHammer))]
    internal class PatchShotgunHammer
    {
        [HarmonyPostfix]
        [HarmonyPatch("LateUpdate")]
        private static void LateUpdate_AddIK(ShotgunHammer __instance)
        {
            if (VRigController.Instance != null)
            {
                __instance.transform.position = VRigController.Instance.Rig.FeedbackerB.Forearm.position;
                __instance.transform.LookAt(VRigController.Instance.Rig.FeedbackerB.Hand.Root.position);
            }
        }
    }
}
