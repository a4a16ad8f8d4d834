/*
 * Harmony prefixes and postfixes around respawn, cheat teleport, teleports with absolute rotation,
 * and travel that update frame markers on CameraConverterP. For the first three, the prefix stamps
 * InstantFrame with the current frame and calls StopGravityEase, and the postfix calls
 * StopGravityEase again after the game method has moved the player. Travel instead sets
 * TravelFrame only while OnTravel runs, then either resolves the travel or stops the ease.
 */
using System;
using ULTRAKILL.Cheats;
using UnityEngine;
using UnityEngine.XR;
using HarmonyLib;

namespace Plugin.Systems.VRCamera.Patches;

[HarmonyPatch]
internal static class SmoothGravityP
{
    private static void Instant()
    {
        CameraConverterP.InstantFrame = Time.frameCount;
        CameraConverterP.StopGravityEase();
    }

    [HarmonyPrefix, HarmonyPatch(typeof(CheckPoint), nameof(CheckPoint.OnRespawn))]
    static void RespawnBefore() => Instant();

    [HarmonyPostfix, HarmonyPatch(typeof(CheckPoint), nameof(CheckPoint.OnRespawn))]
    static void RespawnAfter() => CameraConverterP.StopGravityEase();

    [HarmonyPrefix, HarmonyPatch(typeof(TeleportCheat), nameof(TeleportCheat.Teleport))]
    static void CheatTeleportBefore() => Instant();

    [HarmonyPostfix, HarmonyPatch(typeof(TeleportCheat), nameof(TeleportCheat.Teleport))]
    static void CheatTeleportAfter() => CameraConverterP.StopGravityEase();

    [HarmonyPrefix, HarmonyPatch(typeof(TeleportPlayer), nameof(TeleportPlayer.PerformTheTeleport), new System.Type[] { typeof(Transform) })]
    static void TeleportBefore(TeleportPlayer __instance, out bool __state)
    {
        // Only teleports with both affectRotation and notRelativeRotation true count as instant;
        // Harmony passes __state to the postfix, so both halves act on the same teleports.
        __state = __instance.affectRotation && __instance.notRelativeRotation;

        if (__state)
            Instant();
    }

    [HarmonyPostfix, HarmonyPatch(typeof(TeleportPlayer), nameof(TeleportPlayer.PerformTheTeleport), new System.Type[] { typeof(Transform) })]
    static void TeleportAfter(bool __state)
    {
        if (__state)
            CameraConverterP.StopGravityEase();
    }

    [HarmonyPrefix, HarmonyPatch(typeof(NewMovement), nameof(NewMovement.OnTravel))]
    static void TravelBefore() => CameraConverterP.TravelFrame = Time.frameCount;

    [HarmonyPostfix, HarmonyPatch(typeof(NewMovement), nameof(NewMovement.OnTravel))]
    static void TravelAfter(bool? __result)
    {
        // -1 means no travel in progress; it is cleared first so it resets even on the early
        // returns below.
        CameraConverterP.TravelFrame = -1;

        if (CameraConverterP.HeadAfterTravel == null)
            return;

        var main = Vars.Registered<CameraController>();

        // A false or null result, no registered CameraController, or a camera without a parent all
        // end the ease instead of resolving travel.
        if (__result != true || main == null || main.transform.parent == null)
        {
            CameraConverterP.StopGravityEase();
            return;
        }

        CameraConverterP.ResolveTravel(main);

        // HandleRotationsAndPositions runs again only if the eyes were placed this frame, the
        // registered controller is the singleton, and platformerCamera is off.
        if (CameraConverterP.EyesPlacedFrame == Time.frameCount
            && main == MonoSingleton<CameraController>.Instance
            && !main.platformerCamera)
        {
            CameraConverterP.HandleRotationsAndPositions(main);
        }
    }
}
