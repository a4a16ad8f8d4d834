using HarmonyLib;
using Unity.XR.OpenVR;
using UnityEngine;
using UnityEngine.XR;

namespace Plugin.Systems.VRCamera.Patches;

/// <summary>
/// Keeps the VR eyes on the platformer camera. After every `PlatformerMovement.Update` both eyes are parented to the
/// platformer camera and placed at their tracked offset from the head, turned by the head's rotation.
/// </summary>
[HarmonyPatch]
internal class CrashBandicrootCCP
{
	[HarmonyPostfix]
	[HarmonyPatch(typeof(PlatformerMovement), nameof(PlatformerMovement.Update))]
	static void FollowPlatformerCamera(PlatformerMovement __instance)
	{
		Transform PlatformerCamera = __instance.platformerCamera;
		// Without the platformer camera or either eye, the eyes keep their last pose for this
		// frame.
		if (PlatformerCamera == null || CameraConverterP.leftEye == null || CameraConverterP.rightEye == null)
			return;

		Quaternion ViewRot = InputTracking.GetLocalRotation(XRNode.Head);
		Vector3 HeadPos = InputTracking.GetLocalPosition(XRNode.Head);

		PlaceEye(CameraConverterP.leftEye.transform, PlatformerCamera, 
			InputTracking.GetLocalPosition(XRNode.LeftEye) - HeadPos, ViewRot);
		PlaceEye(CameraConverterP.rightEye.transform, PlatformerCamera,
			InputTracking.GetLocalPosition(XRNode.RightEye) - HeadPos, ViewRot);
		CameraConverterP.EyesPlacedFrame = Time.frameCount;
		// Stamp this frame as the one the eyes were placed in, not through portals.
		CameraConverterP.EyesThroughPortals = false;
	}

	static void PlaceEye(Transform Eye, Transform Origin, Vector3 OffsetFromHead, Quaternion HeadRot)
	{
		// Re-parent only on change. The world pose is set right after, so local values kept by
		// SetParent do not matter.
		if (Eye.parent != Origin)
			Eye.SetParent(Origin, false);
		// Both eye and head positions are in tracking space, so the offset carries head rotation.
		// For example, an eye 0.032 m left of the head lands 0.032 m along the camera's local x.
		Eye.SetPositionAndRotation(Origin.TransformPoint(OffsetFromHead), Origin.rotation * HeadRot);
	}
}
