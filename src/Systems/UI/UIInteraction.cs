using System.Collections.Generic;
using Plugin.Systems.Controllers;
using UnityEngine;
using UnityEngine.UI;
using Valve.VR;

namespace Plugin.Systems.UI
{
    /// <summary>
    /// The menu pointer: a ray from the active hand onto the converted canvases. The active hand is
    /// the dominant one unless the other hand pulled its trigger last; a trigger pull presses the
    /// button under the ray. Ticked once a frame by the input manager.
    /// </summary>
    internal static class UIInteraction
    {
        internal static readonly List<Canvas> Canvases = new List<Canvas>();
        private static readonly Vector3[] Corners = new Vector3[4];
        private static bool OtherHand;

        public static bool HasHit { get; private set; }
        public static Vector3 HitPoint { get; private set; }

        // The hands as the rig has them: the left-handed row changes them only at the restart it asks for.
        private static SteamVR_Input_Sources Dominant => Vars.DHC != null ? Vars.DHC.GetComponent<VRControllersSystem>().source
            : Vars.Config.Controllers.LeftHanded ? SteamVR_Input_Sources.LeftHand : SteamVR_Input_Sources.RightHand;
        private static SteamVR_Input_Sources Other => Dominant == SteamVR_Input_Sources.LeftHand
            ? SteamVR_Input_Sources.RightHand : SteamVR_Input_Sources.LeftHand;

        public static SteamVR_Input_Sources ActiveHand => OtherHand ? Other : Dominant;

        public static void Tick()
        {
            bool Mine = Pulled(Dominant), Others = Pulled(Other), Press = Mine || Others;
            if (Press) OtherHand = !Mine;

            Canvases.RemoveAll(C => C == null);
            GameObject Hand = OtherHand ? Vars.NonDominantHand : Vars.DominantHand;
            HasHit = false;
            if (Hand == null) return;
            Vector3 From = Hand.transform.position, Dir = Hand.transform.forward;

            // The nearest canvas rect or button the ray meets: a button counts past its canvas's rect
            // (rays are not clipped to the canvas), and on any canvas, so one without buttons in the
            // same place (the crosshair's) does not hide it. Of buttons within 1 mm of each other,
            // the last is the one drawn on top.
            Button Under = null;
            float Nearest = float.PositiveInfinity, Pressed = float.PositiveInfinity;
            foreach (Canvas C in Canvases)
            {
                if (!C.isActiveAndEnabled || !Raycastable(C.transform)) continue;
                if (HitRect((RectTransform)C.transform, From, Dir, out float T) && T < Nearest) Nearest = T;
                foreach (Button B in C.GetComponentsInChildren<Button>())
                    if (B.IsActive() && B.IsInteractable() && Raycastable(B.transform)
                        && HitRect((RectTransform)B.transform, From, Dir, out T) && T < Pressed + 0.001f)
                    {
                        Pressed = Mathf.Min(Pressed, T);
                        Under = B;
                    }
            }
            Nearest = Mathf.Min(Nearest, Pressed);
            if (float.IsPositiveInfinity(Nearest)) return;
            HasHit = true;
            HitPoint = From + Dir * Nearest;
            if (!Press || Under == null) return;
            Vars.Log.LogInfo($"Pointer pressed \"{Under.name}\".");
            Under.onClick.Invoke();
        }

        // A trigger pulled this frame: the gun trigger or the fist trigger, whichever that hand has.
        private static bool Pulled(SteamVR_Input_Sources Hand)
        {
            return SteamVR_Actions._default.Shoot.GetStateDown(Hand) | SteamVR_Actions._default.Punch.GetStateDown(Hand);
        }

        // Whether no CanvasGroup above stops the ray, as a hidden menu column's group does.
        private static bool Raycastable(Transform T)
        {
            for (; T != null; T = T.parent)
                foreach (CanvasGroup G in T.GetComponents<CanvasGroup>())
                {
                    if (G.enabled && !G.blocksRaycasts) return false;
                    if (G.enabled && G.ignoreParentGroups) return true;
                }
            return true;
        }

        /// <summary>
        /// Where the ray meets the rect's plane (T along Dir), when that point is inside its corners.
        /// </summary>
        private static bool HitRect(RectTransform R, Vector3 From, Vector3 Dir, out float T)
        {
            T = 0f;
            R.GetWorldCorners(Corners);
            Vector3 Origin = Corners[0], Up = Corners[1] - Corners[0], Right = Corners[3] - Corners[0];
            Vector3 Normal = Vector3.Cross(Up, Right);
            float Facing = Vector3.Dot(Dir, Normal);
            // Parallel to the plane, or a rect of no size.
            if (Mathf.Abs(Facing) < 1e-9f) return false;
            T = Vector3.Dot(Origin - From, Normal) / Facing;
            if (T <= 0f) return false;
            Vector3 Local = From + Dir * T - Origin;
            // Fractions across and up the rect: both within 0 and 1 is inside.
            float U = Vector3.Dot(Local, Right) / Right.sqrMagnitude, V = Vector3.Dot(Local, Up) / Up.sqrMagnitude;
            return U >= 0f && U <= 1f && V >= 0f && V <= 1f;
        }
    }
}
