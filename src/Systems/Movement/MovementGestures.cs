/*
 * Turns tracked headset and controller motion into movement input on each Tick. Controller
 * velocities come from position changes between frames, and then three gestures are checked
 * against them and the head. A slam holds from a fast two-fisted downward punch in the air until
 * it is dropped. A yank fires the whiplash pull when the hook arm's hand moves toward the head
 * while the hook is caught. A crouch holds while the head sits below standing height. The slam and
 * crouch states feed one shared slide flag, and all state is static and reset whenever gestures
 * can't run.
 */
using Plugin.Prefs;
using Plugin.Systems.Input;
using Plugin.Systems.VRCamera.Patches;
using UnityEngine;
using UnityEngine.XR;
using VRBasePlugin.Systems.VRCamera;

namespace Plugin.Systems.Movement;

/// <summary>
/// Motion tricks read straight off the headset and controllers.
/// </summary>
internal static class MovementGestures
{
	private const float TorsoMargin = 0.25f;
	private const float SlamStartWindow = 0.1f;
	private const float SlamImpactTime = 1f;
	private const float ToHeadMinDistanceSqr = 0.0001f;
	private const float MinStandingForCrouchSlide = 1.3f;
	private const float CrouchDepthMin = 0.15f;
	private const float CrouchDepthMax = 0.8f;
	private const float CrouchStandUpMargin = 0.1f;
	private const int LogCap = 20;

	/// <summary>
	/// The tracked head is always lowered by TestHeadDrop, and a non-null TestStandingHeight
	/// replaces the measured standing height.
	/// </summary>
	internal static float TestHeadDrop;
	internal static float? TestStandingHeight;

	private static Vector3 LastLeft, LastRight;
	private static bool HavePositions;
	private static Vector3 LeftVelocity, RightVelocity;
	private static bool Slamming;
	private static float SlamPressedAt, LandedAt;
	private static bool Crouching;
	private static int Logged;

	public static void Tick()
	{
		var Gestures = Vars.Config.Gestures;
		var Active = Gestures.SlamWithFists || Gestures.YankWhiplash || Gestures.CrouchSlide;
		var NM = Vars.Registered<NewMovement>();
		var Locations = MonoSingleton<VRControllerLocations>.Instance;
		if (!Active || NM == null || NM.dead || Locations == null || !XRSettings.isDeviceActive || Vars.IsMainMenu || Vars.IsPaused)
		{
			Release();
			// Clearing this keeps a resumed session from computing velocity across the gap.
			HavePositions = false;
			return;
		}

		var DT = Time.unscaledDeltaTime;
		var Left = Locations.leftPos;
		var Right = Locations.rightPos;
		// The first sample after a reset, or a zero frame time, gives zero velocity rather than a
		// jump or a division by zero.
		if (HavePositions && DT > 0f)
		{
			// For example, a hand moving 0.02 m down over 0.01 s gives a y velocity of −2 m/s.
			LeftVelocity = (Left - LastLeft) / DT;
			RightVelocity = (Right - LastRight) / DT;
		}
		else
		{
			LeftVelocity = RightVelocity = Vector3.zero;
		}

		LastLeft = Left;
		LastRight = Right;
		HavePositions = true;

		var Head = InputTracking.GetLocalPosition(XRNode.Head) + Vector3.down * TestHeadDrop;
		var OnGround = NM.gc != null && NM.gc.onGround;

		Slam(Gestures, NM, Head, Left, Right, OnGround);
		Yank(Gestures, Head);
		Crouch(Gestures, Head, OnGround);
		SVRActionsManager.SetSlideGesture(Slamming || Crouching);
	}

	// ---- slam: both hands punched down and the ground's there to stop them ------------

	private static void Slam(NewConfig._Gestures G, NewMovement NM, Vector3 Head, Vector3 Left, Vector3 Right, bool OnGround)
	{
		var Now = Time.unscaledTime;
		var LeftDown = Left.y < Head.y - TorsoMargin;
		var RightDown = Right.y < Head.y - TorsoMargin;
		if (!G.SlamWithFists)
		{
			Slamming = false;
			return;
		}

		if (!Slamming)
		{
			// Start: both fists already low and still driving down, and nothing under us.
			var Speed = Mathf.Min(-LeftVelocity.y, -RightVelocity.y);
			if (!OnGround && !NM.sliding && LeftDown && RightDown && Speed > G.SlamSpeed)
			{
				Slamming = true;
				SlamPressedAt = Now;
				LandedAt = -1f;
				Note($"Gesture: slam (both fists {Speed:0.0} m/s down, in the air).");
			}

			return;
		}

		// Slamming: wait for the ground.
		if (OnGround && LandedAt < 0f)
		{
			LandedAt = Now;
		}

		// If the player is still airborne 0.1 s after the start and the game reports no heavy
		// fall, the slam is dropped.
		if (Now - SlamPressedAt > SlamStartWindow && LandedAt < 0f && !NM.gc.heavyFall)
		{
			Slamming = false; // whatever the arms were doing, the plan changed
		}
		else if (LandedAt >= 0f && (!(LeftDown || RightDown) || Now - LandedAt > SlamImpactTime))
		{
			Slamming = false;
		}
	}

	// ---- yank / whiplash: pull the arm you're gripping back into your chest ----------

	private static void Yank(NewConfig._Gestures G, Vector3 Head)
	{
		if (!G.YankWhiplash)
		{
			return;
		}

		var Arm = Vars.Registered<HookArm>();
		if (Arm == null || Arm.state != HookState.Caught)
		{
			return;
		}

		// The hook follows the left hand unless the player is left-handed.
		var ArmIsLeft = !Vars.Config.Controllers.LeftHanded;
		var Hand = ArmIsLeft ? LastLeft : LastRight;
		var Velocity = ArmIsLeft ? LeftVelocity : RightVelocity;
		// Toward the head, not straight forward - yanks don't line up with the camera.
		var Pull = Head - Hand;
		// Only horizontal motion counts, so raising or lowering the hand doesn't register as a
		// yank.
		Pull.y = 0f;
		if (Pull.sqrMagnitude < ToHeadMinDistanceSqr)
		{
			return;
		}

		var Flat = Velocity;
		Flat.y = 0f;
		var Speed = Vector3.Dot(Flat, Pull.normalized);
		// YankWhiplash is only called once the speed is high enough, and a note is logged only
		// when it returns true.
		if (Speed > G.YankSpeed && SVRActionsManager.YankWhiplash())
		{
			Note($"Gesture: whiplash pulled by a yank ({Speed:0.0} m/s toward the body).");
		}
	}

	// ---- slide: duck down under the headset height -----------------------------------

	private static void Crouch(NewConfig._Gestures G, Vector3 Head, bool OnGround)
	{
		var Standing = TestStandingHeight ?? CameraConverterP.StandingHeadHeight;
		// A NaN or short standing height (under 1.3 m) disables sliding and clears any crouch.
		if (!G.CrouchSlide || float.IsNaN(Standing) || Standing < MinStandingForCrouchSlide)
		{
			Crouching = false;
			return;
		}

		// With a standing height of 1.7 and a depth of 0.3, a crouch starts below 1.4 and ends
		// above 1.5, so small bobbing doesn't toggle it.
		var Depth = Mathf.Clamp(G.CrouchDepth, CrouchDepthMin, CrouchDepthMax);
		if (!Crouching)
		{
			if (OnGround && Head.y < Standing - Depth)
			{
				Crouching = true;
				Note($"Gesture: slide (head {Standing - Head.y:0.00} m below standing).");
			}
		}
		else if (Head.y > Standing - Depth + CrouchStandUpMargin)
		{
			Crouching = false;
		}
	}

	// ---- bookkeeping ------------------------------------------------------------------

	private static void Release()
	{
		Slamming = Crouching = false;
		SVRActionsManager.SetSlideGesture(false);
	}

	private static void Note(string Text)
	{
		// The counter keeps rising past the cap, and only the first 20 notes are written.
		if (Logged++ < LogCap)
		{
			Vars.Log.LogInfo(Text);
		}
	}
}
