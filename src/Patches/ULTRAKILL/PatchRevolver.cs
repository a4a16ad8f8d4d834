/*
 * Moves revolver coin throws and shots onto tracked VR hands. The ThrowCoin prefix fully replaces
 * the game's method: it picks a hand, spawns the coin there, and gives it gravity matching the
 * player's own. It then launches the coin with Toss's velocity plus the player's velocity. The
 * Shoot prefix returns nothing, so the game's Shoot still runs with the barrel reassigned to the
 * dominant hand.
 */
using HarmonyLib;
using Plugin.Systems.Controllers;
using Plugin.Systems.VRCamera.Patches;
using UnityEngine;
using Vars = Plugin.Vars;
// ReSharper disable InconsistentNaming

namespace Plugin.Patches.ULTRAKILL
{
    [HarmonyPatch(typeof(Revolver))]
    internal class PatchRevolver
    {
        const float ThrowFrom = 1.5f;
        const float LiftOnThrow = 8f;

        [HarmonyPrefix]
        [HarmonyPatch(nameof(Revolver.ThrowCoin))]
        private static bool ThrowCoin(Revolver __instance)
        {
            // Coins come from the non-dominant hand when either motion option is enabled,
            // otherwise from the dominant hand.
            __instance.camObj = Vars.Config.EnableMBP || Vars.Config.MBP.CoinThrow
                ? Vars.NonDominantHand
                : Vars.DominantHand;
            
            if (__instance.punch == null || !__instance.punch.gameObject.activeInHierarchy)
                __instance.punch = MonoSingleton<FistControl>.Instance.currentPunch;
            if (__instance.punch)
                __instance.punch.CoinFlip();
            
            MonoSingleton<PlayerAnimations>.Instance?.CoinToss();
            
            var coin = Object.Instantiate(__instance.coin, __instance.camObj.transform.position, __instance.camObj.transform.rotation).GetComponent<Coin>();
            coin.sourceWeapon = __instance.gc.currentWeapon;
            
            var down = Vector3.down;
            // The coin falls along the player's custom gravity only if one exists and its mode is
            // on; the strength always equals Physics.gravity's magnitude.
            if (__instance.nmov.rb.TryGetCustomGravity(out var customDown) && __instance.nmov.rb.GetCustomGravityMode()) 
                down = customDown;
            
            coin.rb.SetCustomGravity(down.normalized * Physics.gravity.magnitude);
            coin.rb.SetCustomGravityMode(true);
            
            MonoSingleton<RumbleManager>.Instance.SetVibration(RumbleProperties.CoinToss);
            
            // VelocityChange sets the launch speed directly regardless of coin mass, and adding
            // player velocity keeps coins moving with a running player.
            coin.rb.AddForce(Toss(__instance.camObj.transform, down.normalized) + MonoSingleton<PlayerTracker>.Instance.GetPlayerVelocity(true), ForceMode.VelocityChange);
            
            __instance.pierceCharge = 0f;
            __instance.pierceReady = false;
            
            return false;
        }

        static Vector3 Toss(Transform From, Vector3 Down)
        {
            var defToss = From.forward * 20f + -Down * 15f;
            if (!Vars.Config.MBP.CoinThrow)
                return defToss;
            
            var arms = Vars.Registered<VRArmsSystem>();
            // Swings with a peak arm speed under 1.5, or no arms system, fall back to the fixed
            // forward-and-up toss.
            if (arms == null || arms.PeakVelocity.magnitude < ThrowFrom)
                return defToss;
            
            var fromWorld = CameraConverterP.TrackingToWorld() * arms.PeakVelocity;
            // Peak velocity is turned into world space, its speed scaled by 8 and clamped to
            // 20–35, then 8 upward is added: a peak of 2 gives 16, clamped to 20; a peak of 4
            // gives 32.
            return fromWorld.normalized * Mathf.Clamp(fromWorld.magnitude * LiftOnThrow, 20f, 35f) + -Down * LiftOnThrow;
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(Revolver.Shoot))]
        private static void Shoot(Revolver __instance)
            => __instance.gunBarrel = Vars.DominantHand;
    }
}
