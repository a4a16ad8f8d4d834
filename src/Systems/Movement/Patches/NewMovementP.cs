/*
 * Before NewMovement's Start runs, this scales its walk speed by the movement multiplier and both
 * jump powers by the jump multiplier.
 */
using HarmonyLib;

namespace Plugin.Systems.Movement.Patches;

[HarmonyPatch(typeof(NewMovement))]
internal sealed class NewMovementP
{
	[HarmonyPrefix]
	[HarmonyPatch("Start")]
	static void Start(NewMovement __instance)
	{
		__instance.walkSpeed *= Vars.Config.MovementMultiplier;
		__instance.jumpPower *= Vars.Config.JumpMultiplier;
		__instance.wallJumpPower *= Vars.Config.JumpMultiplier;
	}
}
