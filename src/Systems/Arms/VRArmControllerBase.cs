using UnityEngine;
using Plugin.Systems.Controllers;
using Plugin.Systems.VRAvatar;

namespace Plugin.Systems.Arms;

/// <summary>
/// Base of the scripts that put an arm model on a VR hand: finds the model's bones and turns the forearm
/// with the hand it follows. A model without its bones switches the script off.
/// </summary>
internal class VRArmControllerBase : MonoBehaviour
{
	/// <summary>The hand the arm follows, and the other controller (set by the subclass).</summary>
	public Transform Target, RawTarget;
	public Armature.Arm Arm;
	/// <summary>The root bone's place in the model, and the hand's turn in the controller's frame (Euler degrees).</summary>
	public Vector3 OffsetPos, OffsetRot;

	public virtual void Start()
	{
		// The subclasses read the hands next; an arm can start before the game's camera made the rig.
		if (Vars.DominantHand == null) VRControllersSystem.CreateRig();
		Arm = Armature.Arm.Of(transform);
		if (Arm != null) return;

		Vars.Log.LogWarning($"Arms: {name} has no Root/Forearm/Hand bones; {GetType().Name} is off.");
		enabled = false;
	}

	/// <summary>The forearm lies along the controller, the way the hand points.</summary>
	public virtual void LateUpdate()
	{
		if (Arm == null || Target == null) return;

		Arm.Forearm.rotation = Target.rotation * Quaternion.Euler(OffsetRot);
	}
}
