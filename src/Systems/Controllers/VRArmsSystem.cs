using System.Collections.Generic;
using UnityEngine;
using Valve.VR;

namespace Plugin.Systems.Controllers;

/// <summary>
/// The arm hand (where the fists are): its controller, the point the arm aims from, and the hand's fastest
/// recent swing for throws.
/// </summary>
internal class VRArmsSystem : MonoBehaviour
{
	/// <summary>Swings older than this no longer count: a toss released 0.15 s after the flick still has it.</summary>
	private const float PeakWindow = 0.15f;

	public VRControllersSystem CC;
	/// <summary>The arm aims from here, along its forward.</summary>
	public GameObject GunOffset;
	/// <summary>The fastest controller velocity of the last PeakWindow seconds, in tracking space (m/s).</summary>
	public Vector3 PeakVelocity;

	private readonly List<(float Time, Vector3 Velocity)> Samples = new();

	public void MakeCurrent() => Vars.Register(this);

	private void Update()
	{
		if (CC == null) return;

		// Unscaled, so a swing during hit-stop still counts.
		var Now = Time.unscaledTime;
		Samples.Add((Now, SteamVR_Actions._default.Pose.GetVelocity(CC.source)));
		Samples.RemoveAll(S => Now - S.Time > PeakWindow);

		PeakVelocity = Vector3.zero;
		foreach (var S in Samples)
			if (S.Velocity.sqrMagnitude > PeakVelocity.sqrMagnitude) PeakVelocity = S.Velocity;
	}
}
