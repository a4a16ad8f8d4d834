// Stand-in for the VR hardware: the headset and the two controllers that SteamVR and the engine's
// XR layer would read. A host or test sets this state; the XR and SteamVR stand-ins read it.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    /// <summary>One tracked controller: its pose in tracking space, its buttons and what it was sent.</summary>
    public sealed class Controller
    {
        public bool Connected = true;
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public Vector3 Velocity;
        /// <summary>Boolean actions by their short name, e.g. "Jump" for /actions/default/in/Jump.</summary>
        public readonly Dictionary<string, bool> Buttons = new();
        /// <summary>Vector2 actions by their short name.</summary>
        public readonly Dictionary<string, Vector2> Axes = new();
        /// <summary>Skeleton finger curls: thumb, index, middle, ring, pinky; null when the controller reports no hand.</summary>
        public float[] Curls;
        /// <summary>Every haptic pulse the controller was sent, in order.</summary>
        public readonly List<HapticPulse> Haptics = new();
    }

    public readonly record struct HapticPulse(int Frame, float Seconds, float Frequency, float Amplitude);

    /// <summary>The headset and controllers, in tracking space.</summary>
    public static class Headset
    {
        /// <summary>A headset is present and rendering (XRSettings.isDeviceActive and XRSettings.enabled).</summary>
        public static bool Active;
        public static Vector3 Position = new(0f, 1.7f, 0f);
        public static Quaternion Rotation = Quaternion.identity;
        /// <summary>Distance between the eyes; each eye sits half of it left or right of the head.</summary>
        public static float Ipd = 0.064f;
        /// <summary>SteamVR's controller type string, e.g. "knuckles" or "playstation_vr2_sense".</summary>
        public static string ControllerType = "knuckles";
        public static readonly Controller Left = new();
        public static readonly Controller Right = new();

        public static Controller Of(bool IsLeft) => IsLeft ? Left : Right;

        /// <summary>Puts everything back as a new device has it.</summary>
        public static void Reset()
        {
            Active = false;
            Position = new Vector3(0f, 1.7f, 0f);
            Rotation = Quaternion.identity;
            Ipd = 0.064f;
            ControllerType = "knuckles";
            foreach (var C in new[] { Left, Right })
            {
                C.Connected = true;
                C.Position = Vector3.zero;
                C.Rotation = Quaternion.identity;
                C.Velocity = Vector3.zero;
                C.Buttons.Clear();
                C.Axes.Clear();
                C.Curls = null;
                C.Haptics.Clear();
            }
        }
    }
}
