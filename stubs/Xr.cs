// Stand-in for the game engine's XR layer (UnityEngine.XR) and the OpenVR XR plug-in's settings (Unity.XR.OpenVR):
// both read the device stand-in, StandIn.Headset.
using StandIn;
using UnityEngine;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }
    public enum GameViewRenderMode { None, LeftEye, RightEye, BothEyes, OcclusionMesh }

    /// <summary>XR state: on while the headset stand-in is active.</summary>
    public static class XRSettings
    {
        static bool Off;
        public static bool enabled { get => Headset.Active && !Off; set => Off = !value; }
        public static bool isDeviceActive => Headset.Active;
        public static GameViewRenderMode gameViewRenderMode { get; set; } = GameViewRenderMode.LeftEye;
        internal static void Reset() { Lens.Reset(); Off = false; gameViewRenderMode = GameViewRenderMode.LeftEye; }
    }

    /// <summary>Tracked poses in tracking space; each eye sits half the IPD left or right of the head.</summary>
    public static class InputTracking
    {
        public static Vector3 GetLocalPosition(XRNode n) => n switch
        {
            XRNode.LeftEye => Headset.Position + Headset.Rotation * new Vector3(-Headset.Ipd / 2, 0, 0),
            XRNode.RightEye => Headset.Position + Headset.Rotation * new Vector3(Headset.Ipd / 2, 0, 0),
            XRNode.Head or XRNode.CenterEye => Headset.Position,
            XRNode.LeftHand => Headset.Left.Position, XRNode.RightHand => Headset.Right.Position,
            _ => Vector3.zero
        };
        public static Quaternion GetLocalRotation(XRNode n) => n switch
        {
            XRNode.LeftEye or XRNode.RightEye or XRNode.Head or XRNode.CenterEye => Headset.Rotation,
            XRNode.LeftHand => Headset.Left.Rotation, XRNode.RightHand => Headset.Right.Rotation,
            _ => Quaternion.identity
        };
    }
}

namespace StandIn
{
    /// <summary>Host knob: the headset lens's half-angle tangents per eye (outer side, toward the nose, up, down).</summary>
    public static class Lens
    {
        public static float Outer = 1.39f, Inner = 1.24f, Up = 1.47f, Down = 1.47f;
        internal static void Reset() { Outer = 1.39f; Inner = 1.24f; Up = Down = 1.47f; }
    }
}

namespace Unity.XR.OpenVR
{
    /// <summary>The OpenVR XR plug-in's settings: how the desktop window mirrors the headset.</summary>
    public class OpenVRSettings : ScriptableObject
    {
        public enum MirrorViewModes { None, Left, Right, OpenVR }
        static OpenVRSettings Instance;
        public MirrorViewModes MirrorView = MirrorViewModes.Right;
        public static OpenVRSettings GetSettings(bool create = true) { if (!Instance && create) Instance = CreateInstance<OpenVRSettings>(); return Instance; }
        internal static void Reset() => Instance = null;
        public MirrorViewModes GetMirrorViewMode() => MirrorView;
        public void SetMirrorViewMode(MirrorViewModes m) => MirrorView = m;
    }
}
