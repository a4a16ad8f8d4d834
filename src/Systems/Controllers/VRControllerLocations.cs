using UnityEngine;
using Valve.VR;

namespace VRBasePlugin.Systems.VRCamera;

/// <summary>Where the two controllers are in tracking space, read once a frame (MovementGestures' gestures).</summary>
internal class VRControllerLocations : MonoSingleton<VRControllerLocations>
{
	public Vector3 leftPos, rightPos;

	private void Update()
	{
		var Pose = SteamVR_Actions._default.Pose;
		// A controller out of tracking stays at its last valid position.
		if (Pose.GetPoseIsValid(SteamVR_Input_Sources.LeftHand)) leftPos = Pose.GetLocalPosition(SteamVR_Input_Sources.LeftHand);
		if (Pose.GetPoseIsValid(SteamVR_Input_Sources.RightHand)) rightPos = Pose.GetLocalPosition(SteamVR_Input_Sources.RightHand);
	}
}
