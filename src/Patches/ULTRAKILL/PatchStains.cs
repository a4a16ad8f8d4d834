/*
 * Declares a StainVoxelManager patch class that contains no patch methods.
 */
using HarmonyLib;

namespace Plugin.Patches.ULTRAKILL
{
    [HarmonyPatch(typeof(StainVoxelManager))]
    internal class PatchStains
    { 
    }
}
