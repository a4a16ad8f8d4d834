using HarmonyLib;
using Plugin.Systems.Feedback;
using UnityEngine;
using Valve.VR;

// ReSharper disable InconsistentNaming

namespace Plugin.Patches.Controllers
{
    /// <summary>
    /// Controller haptics through SteamVR's vibration action, and the game's own gamepad rumble handed to
    /// Haptics (both hands get it) once the game has worked it out for the frame.
    /// </summary>
    [HarmonyPatch(typeof(RumbleManager))]
    internal class PatchControllerHaptics
    {
        public static void Vibrate(float Seconds, float Frequency, float Amplitude, SteamVR_Input_Sources Source)
            => SteamVR_Actions._default.Haptic.Execute(0f, Seconds, Frequency, Amplitude, Source);

        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        private static void Update(RumbleManager __instance)
        {
            // Scaled like the plug-in's own pulses: 0.5 at strength 1.5 gives 0.75.
            float Amp = Mathf.Clamp01(__instance.currentIntensity * Vars.Config.Controllers.RumbleStrength);
            Haptics.SetGameRumble(Amp, Amp);
        }
    }
}
