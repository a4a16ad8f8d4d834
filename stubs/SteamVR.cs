// Stand-in for the SteamVR plug-in (Valve.VR): input sources, actions (pose, boolean, vector2, skeleton,
// vibration), the generated default action set and the device property query. Every action
// reads the device stand-in (StandIn.Headset); an action whose path is not in SteamVR_Input.Known has
// handle 0 and reads nothing, as an action missing from the manifest.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;

namespace Valve.VR
{
    public enum SteamVR_Input_Sources { Any, LeftHand, RightHand }

    /// <summary>Input system state. Knobs: initialized (true once SteamVR input is up), Known (the manifest's action paths), Fault.</summary>
    public static class SteamVR_Input
    {
        public static bool initialized = true;
        /// <summary>Knob: while set, a skeleton update throws it, as a failing runtime call.</summary>
        public static Exception Fault;
        public static readonly List<string> Known = SteamVR_Input_ActionSet_default.Names
            .Select(N => "/actions/default/in/" + N).Append("/actions/default/out/Haptic").ToList();
        /// <summary>Index + 1 of the path in Known (paths compare ignoring case); 0 when unknown.</summary>
        public static ulong HandleOf(string Path) => (ulong)(Known.FindIndex(P => string.Equals(P, Path, StringComparison.OrdinalIgnoreCase)) + 1);
    }

    public abstract class SteamVR_Action
    {
        public string fullPath { get; private set; }
        public ulong handle { get; private set; }
        /// <summary>The last path segment, e.g. "Jump" for /actions/default/in/Jump: the key into the device's Buttons/Axes.</summary>
        public string ShortName { get; private set; }

        public static T Create<T>(string newActionPath) where T : SteamVR_Action, new()
        {
            var A = new T { fullPath = newActionPath, ShortName = newActionPath.Substring(newActionPath.LastIndexOf('/') + 1) };
            A.Initialize();
            return A;
        }

        public virtual void Initialize(bool createNew = false, bool throwErrors = true) => handle = SteamVR_Input.HandleOf(fullPath);
        public virtual bool GetActive(SteamVR_Input_Sources inputSource = SteamVR_Input_Sources.Any) => Hands(inputSource).Any();
        public virtual bool GetDeviceIsConnected(SteamVR_Input_Sources inputSource = SteamVR_Input_Sources.Any) => Hands(inputSource).Any();

        /// <summary>The connected controllers a source names (Any: both), none while the action is unbound.</summary>
        protected IEnumerable<Controller> Hands(SteamVR_Input_Sources S)
        {
            if (!SteamVR_Input.initialized || handle == 0) yield break;
            if (S != SteamVR_Input_Sources.RightHand && Headset.Left.Connected && (S == SteamVR_Input_Sources.Any || S == SteamVR_Input_Sources.LeftHand)) yield return Headset.Left;
            if (S != SteamVR_Input_Sources.LeftHand && Headset.Right.Connected && (S == SteamVR_Input_Sources.Any || S == SteamVR_Input_Sources.RightHand)) yield return Headset.Right;
        }
    }

    /// <summary>A button. Down/up edges compare with the state this action read on its previous frame.</summary>
    public class SteamVR_Action_Boolean : SteamVR_Action
    {
        private readonly Dictionary<SteamVR_Input_Sources, (int Frame, bool Last, bool Now)> Seen = new();

        // A reset world starts its frames at 0 again, so the reads of the last one are forgotten.
        public SteamVR_Action_Boolean() => StandIn.Loop.Resetting += Seen.Clear;

        private (bool Last, bool Now) Read(SteamVR_Input_Sources S)
        {
            var Frame = Time.frameCount;
            if (!Seen.TryGetValue(S, out var E)) E = (int.MinValue, false, false);
            if (E.Frame != Frame) Seen[S] = E = (Frame, E.Now, Hands(S).Any(C => C.Buttons.TryGetValue(ShortName, out var B) && B));
            return (E.Last, E.Now);
        }

        public bool GetState(SteamVR_Input_Sources inputSource) => Read(inputSource).Now;
        public bool GetStateDown(SteamVR_Input_Sources inputSource) { var R = Read(inputSource); return R.Now && !R.Last; }
    }

    /// <summary>A stick or pad. Any gives the longer of the two hands' vectors.</summary>
    public class SteamVR_Action_Vector2 : SteamVR_Action
    {
        public Vector2 GetAxis(SteamVR_Input_Sources inputSource)
        {
            var Best = Vector2.zero;
            foreach (var C in Hands(inputSource))
                if (C.Axes.TryGetValue(ShortName, out var V) && V.sqrMagnitude > Best.sqrMagnitude) Best = V;
            return Best;
        }
    }

    /// <summary>A tracked pose in tracking space. Any reads the right hand, or the left when the right is absent.</summary>
    public class SteamVR_Action_Pose : SteamVR_Action
    {
        private Controller One(SteamVR_Input_Sources S) => Hands(S).LastOrDefault();
        public Vector3 GetLocalPosition(SteamVR_Input_Sources inputSource) => One(inputSource)?.Position ?? Vector3.zero;
        public Quaternion GetLocalRotation(SteamVR_Input_Sources inputSource) => One(inputSource)?.Rotation ?? Quaternion.identity;
        public Vector3 GetVelocity(SteamVR_Input_Sources inputSource) => One(inputSource)?.Velocity ?? Vector3.zero;
        public bool GetPoseIsValid(SteamVR_Input_Sources inputSource) => One(inputSource) != null;
    }

    /// <summary>
    /// A hand skeleton. Its hand follows the path ("...Left..." is the left hand). fingerCurls (thumb,
    /// index, middle, ring, pinky) is the device's Curls as of the last UpdateValueWithoutEvents.
    /// </summary>
    public class SteamVR_Action_Skeleton : SteamVR_Action_Pose
    {
        public bool onlyUpdateSummaryData;
        public float[] fingerCurls { get; private set; } = new float[5];
        private SteamVR_Input_Sources Hand => ShortName.Contains("Left", StringComparison.OrdinalIgnoreCase) ? SteamVR_Input_Sources.LeftHand : SteamVR_Input_Sources.RightHand;

        public void UpdateValueWithoutEvents()
        {
            if (SteamVR_Input.Fault != null) throw SteamVR_Input.Fault;
            var C = Hands(Hand).FirstOrDefault()?.Curls;
            if (C != null) fingerCurls = (float[])C.Clone();
        }
        /// <summary>Active while bound, connected and the controller reports a hand.</summary>
        public override bool GetActive(SteamVR_Input_Sources inputSource = SteamVR_Input_Sources.Any) => Hands(Hand).Any(C => C.Curls != null);
        public override bool GetDeviceIsConnected(SteamVR_Input_Sources inputSource = SteamVR_Input_Sources.Any) => Hands(Hand).Any();
    }

    /// <summary>Haptics: each Execute appends a pulse (stamped with Time.frameCount) to each connected controller the source names.</summary>
    public class SteamVR_Action_Vibration : SteamVR_Action
    {
        public void Execute(float secondsFromNow, float durationSeconds, float frequency, float amplitude, SteamVR_Input_Sources inputSource)
        {
            foreach (var C in Hands(inputSource)) C.Haptics.Add(new HapticPulse(Time.frameCount, durationSeconds, frequency, amplitude));
        }
    }

    public class SteamVR_ActionSet
    {
        public string fullPath { get; protected set; }
    }

    /// <summary>The generated "default" set: one action per manifest entry.</summary>
    public class SteamVR_Input_ActionSet_default : SteamVR_ActionSet
    {
        /// <summary>The in-actions the device's manifest holds, by short name.</summary>
        internal static readonly string[] Names =
        {
            "Pose", "SkeletonLeftHand", "SkeletonRightHand",
            "Shoot", "AltShoot", "Punch", "SwapArm", "Whiplash", "Jump", "Dash", "Slide",
            "NextWeapon", "PreviousWeapon", "SwapVariation", "Pause", "Move", "Turn",
        };
        private static T In<T>(string Name) where T : SteamVR_Action, new() => SteamVR_Action.Create<T>("/actions/default/in/" + Name);

        public readonly SteamVR_Action_Pose Pose = In<SteamVR_Action_Pose>("Pose");
        public readonly SteamVR_Action_Boolean Shoot = In<SteamVR_Action_Boolean>("Shoot"), AltShoot = In<SteamVR_Action_Boolean>("AltShoot"),
            Punch = In<SteamVR_Action_Boolean>("Punch"), SwapArm = In<SteamVR_Action_Boolean>("SwapArm"), Whiplash = In<SteamVR_Action_Boolean>("Whiplash"),
            Jump = In<SteamVR_Action_Boolean>("Jump"), Dash = In<SteamVR_Action_Boolean>("Dash"), Slide = In<SteamVR_Action_Boolean>("Slide"),
            NextWeapon = In<SteamVR_Action_Boolean>("NextWeapon"), PreviousWeapon = In<SteamVR_Action_Boolean>("PreviousWeapon"),
            SwapVariation = In<SteamVR_Action_Boolean>("SwapVariation"), Pause = In<SteamVR_Action_Boolean>("Pause");
        public readonly SteamVR_Action_Vector2 Move = In<SteamVR_Action_Vector2>("Move"), Turn = In<SteamVR_Action_Vector2>("Turn");
        public readonly SteamVR_Action_Vibration Haptic = SteamVR_Action.Create<SteamVR_Action_Vibration>("/actions/default/out/Haptic");

        public SteamVR_Input_ActionSet_default() => fullPath = "/actions/default";
    }

    public static class SteamVR_Actions
    {
        public static readonly SteamVR_Input_ActionSet_default _default = new();
    }

    public enum ETrackedDeviceProperty
    {
        Prop_Invalid = 0, Prop_ControllerType_String = 7044,
    }
    public enum ETrackedPropertyError { TrackedProp_Success = 0, TrackedProp_UnknownProperty = 2, TrackedProp_InvalidDevice = 3 }
    public enum ETrackedControllerRole { Invalid = 0, LeftHand = 1, RightHand = 2 }

    /// <summary>The runtime's device queries. Device 0 is the headset, 1 the left controller, 2 the right one.</summary>
    public class CVRSystem
    {
        public uint GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole unDeviceType) =>
            unDeviceType == ETrackedControllerRole.LeftHand ? 1u : unDeviceType == ETrackedControllerRole.RightHand ? 2u : OpenVR.k_unTrackedDeviceIndexInvalid;

        internal static string Property(uint Device, ETrackedDeviceProperty Prop, out ETrackedPropertyError Error)
        {
            Error = ETrackedPropertyError.TrackedProp_Success;
            var Hand = Device == 1 ? Headset.Left : Device == 2 ? Headset.Right : null;
            if (Device > 2 || (Hand != null && !Hand.Connected)) { Error = ETrackedPropertyError.TrackedProp_InvalidDevice; return null; }
            switch (Prop)
            {
                case ETrackedDeviceProperty.Prop_ControllerType_String when Hand != null: return Headset.ControllerType;
                default: Error = ETrackedPropertyError.TrackedProp_UnknownProperty; return null;
            }
        }
    }

    public static class OpenVR
    {
        public const uint k_unTrackedDeviceIndex_Hmd = 0, k_unTrackedDeviceIndexInvalid = 0xFFFFFFFF;
        /// <summary>Null while no headset is active, as before the runtime starts.</summary>
        public static CVRSystem System => Headset.Active ? Runtime : null;
        private static readonly CVRSystem Runtime = new();
    }

    /// <summary>The plug-in's runtime handle; null while no headset is active.</summary>
    public class SteamVR
    {
        private static readonly SteamVR One = new();
        public static SteamVR instance => Headset.Active ? One : null;
        public string GetStringProperty(ETrackedDeviceProperty prop, uint deviceId = OpenVR.k_unTrackedDeviceIndex_Hmd) =>
            CVRSystem.Property(deviceId, prop, out _) ?? "";
    }
}
