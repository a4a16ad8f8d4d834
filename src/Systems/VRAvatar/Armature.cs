// VRArmController.cs reads `Arm.ArmType.Sword` where `Arm` is its property of this type: the alias makes
// the name also mean the type there.
global using Arm = Plugin.Systems.VRAvatar.Armature.Arm;
using UnityEngine;

namespace Plugin.Systems.VRAvatar
{
    /// <summary>
    /// The player's arm models as bones. Every arm model carries a "Root" bone, a "Forearm" under it and a
    /// "Hand" under that (the finger bones hang below the hand); they are found by name anywhere in the model.
    /// </summary>
    internal class Armature
    {
        /// <summary>The feedbacker (blue) arm.</summary>
        public Arm FeedbackerB;

        public Armature(Transform Player)
        {
            foreach (Punch P in Player.GetComponentsInChildren<Punch>(true))
            {
                Arm A = Arm.Of(P.transform);
                if (A != null && A.Type == Arm.ArmType.Feedbacker) { FeedbackerB = A; break; }
            }
        }

        public class Hand
        {
            public Transform Root;
        }

        public class Arm
        {
            public enum ArmType { Feedbacker, Knuckleblaster, Whiplash, Sandbox, Sword, Weapon }

            /// <summary>The model itself; VRArmController puts it on the hand.</summary>
            public Transform GameObject;
            public Transform Root, Forearm;
            public Hand Hand = new Hand();
            public ArmType Type;

            /// <summary>The arm of a model, or null when the model lacks one of the three bones.</summary>
            public static Arm Of(Transform Model)
            {
                Arm A = new Arm { GameObject = Model, Root = Find(Model, "Root"), Forearm = Find(Model, "Forearm") };
                A.Hand.Root = Find(Model, "Hand");
                if (A.Root == null || A.Forearm == null || A.Hand.Root == null) return null;

                // A model whose name says "Sword" is a sword whatever arm carries it.
                Punch P = Model.GetComponent<Punch>();
                if (Model.name.Contains("Sword")) A.Type = ArmType.Sword;
                else if (P != null) A.Type = P.type == FistType.Heavy ? ArmType.Knuckleblaster : ArmType.Feedbacker;
                else if (Model.GetComponent<HookArm>() != null) A.Type = ArmType.Whiplash;
                else if (Model.GetComponent<Sandbox.Arm.SandboxArm>() != null) A.Type = ArmType.Sandbox;
                else A.Type = ArmType.Weapon;
                return A;
            }

            /// <summary>Depth-first, the first match wins.</summary>
            private static Transform Find(Transform Parent, string Name)
            {
                foreach (Transform C in Parent)
                {
                    if (C.name == Name) return C;
                    Transform F = Find(C, Name);
                    if (F != null) return F;
                }
                return null;
            }
        }
    }

    /// <summary>The player's arms as one rig, for the patches that place things on a bone (the jackhammer on
    /// the feedbacker's forearm). Sits on the object that holds the arm models (FistControl's).</summary>
    internal class VRigController : MonoBehaviour
    {
        /// <summary>Null until a rig with the feedbacker arm is found.</summary>
        public static VRigController Instance;
        public Armature Rig;

        private void Start()
        {
            Rig = new Armature(transform);
            if (Rig.FeedbackerB != null) Instance = this;
            else Vars.Log.LogWarning("Arms: no feedbacker arm with Root/Forearm/Hand bones under " + name + "; the rig stays off.");
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
