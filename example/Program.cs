using System;
using UnityEngine;
using StandIn;

namespace Example
{
    /// <summary>
    /// Plays the host: starts the stand-in game with the plug-in loaded, runs three seconds of frames
    /// while the headset and controllers move, presses the pause menu's button through the VR pointer,
    /// and prints the plug-in's log.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            BepInEx.Logging.Logger.Echo = true;
            var W = World.Start();
            for (int Frame = 0; Frame < 270; Frame++)
            {
                // 90 frames a second: the head sways 10 cm and turns 20° each way once every two seconds.
                float T = Frame / 90f, Sway = Mathf.Sin(T * Mathf.PI);
                Headset.Position = new Vector3(0.1f * Sway, 1.7f, 0f);
                Headset.Rotation = Quaternion.Euler(0f, 20f * Sway, 0f);
                Headset.Right.Position = new Vector3(0.25f, 1.2f, 0.3f + 0.1f * Sway);
                Headset.Left.Position = new Vector3(-0.25f, 1.2f, 0.3f);
                if (Frame == 120) W.Pause(true);
                if (Frame == 150) AimAt(W.Resume.transform.position);
                Headset.Right.Buttons["Shoot"] = Frame == 152;
                Loop.Frame();
            }
            Loop.Quit();
            Console.WriteLine($"Paused after the pointer pressed CONTINUE: {W.Options.paused}; errors: {Loop.Errors.Count}.");
        }

        /// <summary>Points the right controller at a world point, through the rig's turn.</summary>
        static void AimAt(Vector3 Point)
        {
            var Hand = Plugin.Vars.DominantHand.transform;
            var Ahead = Quaternion.Inverse(Hand.rotation) * (Point - Hand.position);
            Headset.Right.Rotation = Headset.Right.Rotation * Quaternion.LookRotation(Ahead);
        }
    }
}
