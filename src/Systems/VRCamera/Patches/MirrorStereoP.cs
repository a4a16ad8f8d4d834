using System.Reflection.Emit;
using HarmonyLib;
using ULTRAKILL.Portal;
using ULTRAKILL.Portal.Native;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.XR;
using static ULTRAKILL.Portal.PortalRenderV2;

namespace Plugin.Systems.VRCamera.Patches;

/// <summary>
/// "Mirror fix for VR eyes": while <see cref="Vars.Config"/>.Misc.MirrorFix is on and XR is enabled, views that are
/// in mirrored space are sheared horizontally by the eye's off-centre projection, so mirrored portals line up for
/// each stereo eye.
/// </summary>
[HarmonyPatch]
internal static class MirrorStereoP
{
	static bool CameraHooked;
	/// <summary>
	/// Set after the first exception and never cleared, so both shear paths stay off until restart.
	/// </summary>
	static bool Broken;
	static Camera ShearedCamera;
	static float ShearedK;

	static readonly int InMirroredSpaceID = Shader.PropertyToID("_InMirroredSpace");
	static readonly System.Collections.Generic.HashSet<int> Logged = new();

	static bool Enabled =>
		Vars.Config.Misc.MirrorFix && XRSettings.enabled;

	/// <summary>
	/// Horizontal shear of a portal's projection: 0 for a symmetric projection, the signed recentring offset otherwise.
	/// </summary>
	static float ShearOf(PortalRenderV2 Renderer)
	{
		Matrix4x4 P = Renderer.defaultProjectionMatrix;
		if (Mathf.Abs(P.m00) <= 1e-4f)
			return 0f;
		// The offset is -2·m02/m00. For example, m00 = 1.2 and m02 = 0.06 give K = -0.1. Near-zero
		// m00, NaN, infinite or tiny results give 0, which callers treat as no shear.
		float K = -2f * P.m02 / P.m00;
		return float.IsNaN(K) || float.IsInfinity(K) || Mathf.Abs(K) < 1e-5f ? 0f : K;
	}

	static Matrix4x4 Shear(float K)
	{
		Matrix4x4 M = Matrix4x4.identity;
		// View-space shear x' = x + K·z, leaving y, z and w alone.
		M.m02 = K;
		return M;
	}

	//before the depth prepass, shear the prepass and render-data view matrices that are in mirrored space
	[HarmonyPatch(typeof(PortalRenderV2), nameof(PortalRenderV2.DepthPrepass))]
	[HarmonyPrefix]
	static void ShearMirroredViews(PortalRenderV2 __instance)
	{
		// Prepass views are sheared only once the transpiler hooked the camera, so the prepass and
		// the portal camera agree.
		if (!Enabled || !CameraHooked || Broken || __instance.scene is null)
			return;
		float K = ShearOf(__instance);
		if (K == 0f)
			return;
		try
		{
			ShearLists(__instance, K);
		}
		catch (System.Exception E)
		{
			Broken = true;
			Vars.Log.LogError("Mirror fix for VR eyes failed and is off for this game: " + E);
		}
	}

	static void ShearLists(PortalRenderV2 Renderer, float K)
	{
		NativeList<NativePortal> Portals = Renderer.scene.nativeScene.renderPortals;
		NativeList<PrepassData> Prepass = Renderer.prepassPortals;
		NativeList<RenderData> Datas = Renderer.renderDatas;
		if (!Portals.IsCreated || !Prepass.IsCreated || !Datas.IsCreated)
			return;

		float4x4 ShearF = Shear(K);
		Matrix4x4 ShearM = Shear(K);
		bool Sheared = false;

		for (int I = 0; I < Prepass.Length; I++)
		{
			PrepassData Data = Prepass[I];
			// Entries with handleIndex -1 are sheared when their mirrored flag differs from their
			// parent portal's mirror flag. All other entries are sheared when in mirrored space.
			if (Data.handleIndex == -1 ? Data.inMirroredSpace != IsMirror(Portals, Data.parentHandleIndex) : Data.inMirroredSpace)
			{
				Data.viewMatrix = math.mul(ShearF, Data.viewMatrix);
				// PrepassData is copied out of the list, so the change must be written back.
				Prepass[I] = Data;
				Sheared = true;
			}
		}

		for (int I = 0; I < Datas.Length; I++)
		{
			RenderData Data = Datas[I];
			bool Changed = false;

			if (Data.inMirroredSpace)
			{
				Data.enterViewMatrix = ShearM * Data.enterViewMatrix;
				Changed = true;
			}
			// A parentIndex of 65535 is never looked up.
			if (Data.parentIndex != 65535 &&
				Data.inMirroredSpace != IsMirror(Portals, Data.parentIndex))
			{
				Data.parentViewMatrix = ShearM * Data.parentViewMatrix;
				Changed = true;
			}
			// This only drives logging; it counts even when nothing was changed.
			if (Data.outMirroredSpace)
				Sheared = true;

			if (Changed)
				Datas[I] = Data;
		}

		if (Sheared)
			LogOnce(Renderer, K);
	}

	static bool IsMirror(NativeList<NativePortal> Portals, int Index) =>
		Index is >= 0 && Index < Portals.Length && Portals[Index].renderData.mirror;

	/// <summary>
	/// Hooks <see cref="PortalRenderV2.Render"/> right after the portal camera is placed with
	/// `SetPositionAndRotation(renderData.viewPos, renderData.viewRot)`, so the camera of a mirrored pass can be sheared.
	/// </summary>
	[HarmonyPatch(typeof(PortalRenderV2), nameof(PortalRenderV2.Render))]
	[HarmonyTranspiler]
	static System.Collections.Generic.IEnumerable<CodeInstruction> ShearPortalCamera(
		System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
		System.Reflection.MethodBase original)
	{
		var Place = AccessTools.Method(typeof(Transform), nameof(Transform.SetPositionAndRotation), [
			typeof(Vector3), typeof(Quaternion)]);
		var Pose = AccessTools.Field(typeof(RenderData), nameof(RenderData.viewRot));
		var Code = new System.Collections.Generic.List<CodeInstruction>(instructions);

		//the renderData load sits two instructions before the SetPositionAndRotation call
		for (int I = 2; I < Code.Count; I++)
		{
			if (!Code[I].Calls(Place) || !Code[I - 1].LoadsField(Pose))
				continue;

			// PlacePortalCamera takes RenderData by value, so an address load is turned into a
			// value load.
			CodeInstruction Load = LoadByValue(Code[I - 2]);
			// For an unrecognised load, fall through to the no-match report, leaving CameraHooked
			// false.
			if (Load == null)
				break;

			// Inserted after the call, so the camera already has its new pose when sheared.
			Code.InsertRange(I + 1, new[]
			{
				new CodeInstruction(OpCodes.Ldarg_0),
				Load,
				new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MirrorStereoP), nameof(PlacePortalCamera)))
			});
			CameraHooked = true;
			// Only the first matching call is hooked.
			return Code;
		}

		Vars.NoMatch(original, "portalCam.transform.SetPositionAndRotation(renderData.viewPos, renderData.viewRot)")(null);
		return Code;
	}

	static CodeInstruction LoadByValue(CodeInstruction Load)
	{
		//renderData may be loaded by address; turn that into a load by value
		if (Load.opcode == OpCodes.Ldloca_S)
			return new CodeInstruction(OpCodes.Ldloc_S, Load.operand);
		if (Load.opcode == OpCodes.Ldloca)
			return new CodeInstruction(OpCodes.Ldloc, Load.operand);
		if (Load.opcode == OpCodes.Ldloc_S || Load.opcode == OpCodes.Ldloc ||
			Load.opcode == OpCodes.Ldloc_0 || Load.opcode == OpCodes.Ldloc_1 ||
			Load.opcode == OpCodes.Ldloc_2 || Load.opcode == OpCodes.Ldloc_3)
			return new CodeInstruction(Load.opcode, Load.operand);
		return null;
	}

	static void PlacePortalCamera(PortalRenderV2 Renderer, RenderData Data)
	{
		// Cleared first so an unsheared pass never reports the previous camera as sheared.
		ShearedCamera = null;
		Camera Cam = Renderer.portalCam;
		if (Cam == null)
			return;
		// Reset every pass so a mirrored pass's shear does not carry into the next pass.
		Cam.ResetWorldToCameraMatrix();
		if (!Data.outMirroredSpace || !Enabled || Broken)
			return;
		float K = ShearOf(Renderer);
		if (K == 0f)
			return;
		Cam.worldToCameraMatrix = Shear(K) * Cam.worldToCameraMatrix;
		ShearedCamera = Cam;
		ShearedK = K;
	}

	//every portal render starts with the mirrored-space flag off
	[HarmonyPatch(typeof(PortalRenderV2), nameof(PortalRenderV2.Render))]
	[HarmonyPrefix]
	static void StartUnmirrored()
	{
		if (Enabled)
			Shader.SetGlobalFloat(InMirroredSpaceID, 0f);
	}

	[HarmonyPatch(typeof(PortalRenderV2), nameof(PortalRenderV2.Render))]
	[HarmonyPostfix]
	static void ResetPortalCamera(PortalRenderV2 __instance)
	{
		// Don't leave the portal camera on a custom view matrix after rendering.
		if (__instance.portalCam != null)
			__instance.portalCam.ResetWorldToCameraMatrix();
		ShearedCamera = null;
	}

	//the camera's projection, with the current shear applied when this is the portal camera that was sheared
	internal static Matrix4x4 SkyProjection(Camera Cam)
	{
		if (Cam == null)
			return Matrix4x4.identity;
		if (Cam != ShearedCamera)
			return Cam.projectionMatrix;
		// Right-multiplying by the shear matches the view shear, giving P·S·V.
		return Cam.projectionMatrix * Shear(ShearedK);
	}

	static void LogOnce(PortalRenderV2 Renderer, float K)
	{
		// Each renderer is logged at most once, and no more than 17 in all.
		if (Logged.Count > 16 || !Logged.Add(Renderer.GetInstanceID()))
			return;
		bool Left = Vars.Registered<PortalManagerV2>() is { } Manager && Manager.render == Renderer;
		Vars.Log.LogInfo(
			$"Mirrors: the {(Left ? "left" : "right")} eye's projection is off-centre (P[0,2] {Renderer.defaultProjectionMatrix.m02:0.000}),"
			+ $" so its mirrored views are sheared by {K:0.000} to land where the reflection is (\"Mirror fix for VR eyes\").");
	}
}
