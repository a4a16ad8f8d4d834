using HarmonyLib;
using Plugin.Systems;
using Sandbox.Arm.MoveMode;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Plugin.Patches.ULTRAKILL {
    /// <summary>When the sandbox arm takes hold of an object, re-measure the hold distance and
    /// rotation offset against the dominant controller. The constructor is located by its
    /// two arguments</summary>
    [HarmonyPatch]
    static class SandboxArmP {
        private static MethodBase TargetMethod() {
            // First throws if no constructor takes two arguments.
            return AccessTools.GetDeclaredConstructors(typeof(ManipulatedObject))
                .First(C => C.GetParameters().Length == 2);
        }

        /// <summary>
        /// Runs after the constructor, so both values replace any it set.
        /// </summary>
        private static void Postfix(ManipulatedObject __instance) {
            if (Vars.DominantHand == null || __instance.target == null) return;
            Transform Beam = Vars.DominantHand.transform;
            __instance.distance = Vector3.Distance(
                Beam.position, __instance.target.position - __instance.positionOffset);
            // Chosen so Beam.rotation * rotationOffset equals the target's rotation.
            __instance.rotationOffset = Quaternion.Inverse(Beam.rotation) * __instance.target.rotation;
        }
    }
}
