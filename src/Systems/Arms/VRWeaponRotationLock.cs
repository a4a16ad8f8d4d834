using UnityEngine;
using UnityEngine.InputSystem;
using Valve.VR;

namespace Plugin.Systems.Arms;

/// <summary>
/// Controller script for the arms when holding weapons. Locks hand rotation to the dominant controller's
/// rotation; with the revolver, only while it spins.
/// </summary>
class VRWeaponRotationLock : VRArmControllerBase
{
    private Revolver Revolver;

    public override void Start()
    {
        base.Start();

        Revolver = GetComponent<Revolver>();

        Target = Vars.DominantHand.transform;
    }

    public override void LateUpdate()
    {
        // With a revolver the hand follows the controller only while it spins. Otherwise the
        // return leaves the hand alone.
        if (Revolver != null)
        {
            if (Revolver.anim.GetBool("Spinning"))
            {
                Arm.Hand.Root.rotation = Target.rotation * Quaternion.Euler(OffsetRot);
            }

            return;
        }

        // OffsetRot is applied after the controller rotation, so it acts in the controller's
        // frame.
        Arm.Hand.Root.rotation = Target.rotation * Quaternion.Euler(OffsetRot);
    }
}
