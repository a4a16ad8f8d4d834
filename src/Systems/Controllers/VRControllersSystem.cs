using Plugin.Systems.VRCamera.Patches;
using UnityEngine;
using Valve.VR;
using VRBasePlugin.Systems.VRCamera;

namespace Plugin.Systems.Controllers;

/// <summary>
/// One controller object: follows its controller's tracked pose, placed like the eyes (the rig origin plus
/// TrackingToWorld() times the tracked pose). Early in LateUpdate, so the arms, the crosshair and the wrist
/// HUD read this frame's hands.
/// </summary>
[DefaultExecutionOrder(-100)]
internal class VRControllersSystem : MonoBehaviour
{
	public SteamVR_Input_Sources source;

	/// <summary>
	/// Makes the rig when it is missing: the two controller objects under the rig origin (the game camera's
	/// parent), each with its hand, the arm hand's VRArmsSystem and VRControllerLocations. Called when the
	/// eyes are made and by the arms before they read the hands; an existing rig only moves to the rig origin.
	/// </summary>
	public static void CreateRig()
	{
		var CC = Vars.Registered<CameraController>();
		Transform Rig = CC != null ? CC.transform.parent : null;
		if (Vars.DHC != null && Vars.NDHC != null)
		{
			Vars.DHC.transform.SetParent(Rig, false);
			Vars.NDHC.transform.SetParent(Rig, false);
			return;
		}

		bool LeftHanded = Vars.Config.Controllers.LeftHanded;
		Vars.DHC = Controller(LeftHanded ? SteamVR_Input_Sources.LeftHand : SteamVR_Input_Sources.RightHand, Rig);
		Vars.NDHC = Controller(LeftHanded ? SteamVR_Input_Sources.RightHand : SteamVR_Input_Sources.LeftHand, Rig);
		Vars.DominantHand = Child("Dominant Hand", Vars.DHC.transform);
		Vars.NonDominantHand = Child("Non-Dominant Hand", Vars.NDHC.transform);

		var Arms = Vars.NonDominantHand.AddComponent<VRArmsSystem>();
		Arms.CC = Vars.NDHC.GetComponent<VRControllersSystem>();
		Arms.GunOffset = Child("Gun Offset", Vars.NonDominantHand.transform);
		Arms.MakeCurrent();

		if (MonoSingleton<VRControllerLocations>.Instance == null) Vars.DHC.AddComponent<VRControllerLocations>();
	}

	private static GameObject Controller(SteamVR_Input_Sources Source, Transform Rig)
	{
		var GO = Child(Source + " Controller", Rig);
		GO.AddComponent<VRControllersSystem>().source = Source;
		return GO;
	}

	private static GameObject Child(string Name, Transform Parent)
	{
		var GO = new GameObject(Name);
		GO.transform.SetParent(Parent, false);
		return GO;
	}

	private void LateUpdate()
	{
		var Pose = SteamVR_Actions._default.Pose;
		// A controller out of tracking stays where it was last seen relative to the player.
		if (transform.parent == null || !Pose.GetPoseIsValid(source)) return;

		transform.SetPositionAndRotation(CameraConverterP.TrackedToWorld(transform.parent, Pose.GetLocalPosition(source)),
			CameraConverterP.TrackingToWorld() * Pose.GetLocalRotation(source));
	}
}
