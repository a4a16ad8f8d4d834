/*
 * While an XR device is active, switches off the game's frame cap and vsync whenever either is on,
 * and logs their previous values the first time it does so.
 */
using ULTRAKILL.Cheats;
using UnityEngine;
using UnityEngine.XR;

namespace Plugin.Systems.VRCamera
{
    internal static class FramePacing
    {
        private static bool Logged;

        public static void Apply()
        {
            if (!XRSettings.isDeviceActive)
                return;

            // Both are already off (-1 means uncapped), so there is nothing to change or log.
            if (Application.targetFrameRate == -1 && QualitySettings.vSyncCount == 0)
                return;

            // The old values are read before being overwritten so the log can report them.
            int cap = Application.targetFrameRate;
            int vsync = QualitySettings.vSyncCount;
            Application.targetFrameRate = -1;
            QualitySettings.vSyncCount = 0;

            // Logged is static, so later calls that reset the settings again stay silent.
            if (!Logged)
            {
                Logged = true;

                Vars.Log.LogInfo(
                    $"VR frame pacing: the game's desktop frame cap ({cap}) and vsync ({vsync}) "
                    + $"are off while VR runs; the headset sets the pace."
                );
            }
        }
    }
}
