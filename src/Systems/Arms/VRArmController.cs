/*
 * Attaches the game's arm model to a VR hand: Start picks which hand transform to follow, and
 * LateUpdate copies that hand's pose onto the arm before applying the position and rotation
 * offsets.
 */
using UnityEngine;
using VRTRAKILL.Utilities;

namespace Plugin.Systems.Arms;

internal class VRArmController : VRArmControllerBase
{
	public new Transform RawTarget { get; set; }
	private bool IsHookArm;

	public override void Start()
	{
		base.Start();
		IsHookArm = gameObject.HasComponent<HookArm>();

		if (gameObject.HasComponent<Sandbox.Arm.SandboxArm>())
		{
			Target = Vars.DominantHand.transform;
			RawTarget = Vars.NDHC.transform;
		}
		else
		{
			Target = Vars.NonDominantHand.transform;
			RawTarget = Vars.DHC.transform;
		}
	}

	public override void LateUpdate()
	{
		if (Vars.IsMainMenu || Arm == null)
		{
			return;
		}

		if (!IsHookArm)
		{
			base.LateUpdate();
		}

		Arm.GameObject.position = Target.position;
		Arm.GameObject.rotation = Target.rotation;


		Arm.Root.localPosition = OffsetPos;
		Arm.Hand.Root.rotation = Target.rotation * Quaternion.Euler(OffsetRot);


		if (Arm.Type == Arm.ArmType.Sword)
		{
			// This is applied after the offset rotation, so sword arms get an extra 90° yaw on top
			// of it.
			Arm.Hand.Root.rotation *= Quaternion.Euler(0, 90, 0);
		}
	}
}
