using Plugin.Systems.Controllers;
using UnityEngine;

namespace Plugin.Systems.UI
{
    /// <summary>A small ring at the arm's aim point while the whiplash is armed, in the pitch of
    /// every other reticle in the game: cyan. Mesh-free on purpose - four points at a constant
    /// angular size, laid in the hand's own frame, so the ring stays upright while the player
    /// pitches the gun.</summary>
    internal sealed class WhiplashAimMarker : MonoBehaviour
    {
        /// <summary>
        /// A translucent cyan; the alpha lets what lies behind the ring show through.
        /// </summary>
        private static readonly Color MarkerColor = new Color(0.35f, 0.8f, 1f, 0.85f);
        private readonly Vector3[] Points = new Vector3[4];
        private HookArm Hook;
        private LineRenderer LR;
        private Material Mat;

        /// <summary>
        /// Does nothing while the marker option is off. The ring is a child of the hook's
        /// transform, so it goes when the hook goes.
        /// </summary>
        public static void Attach(HookArm hook)
        {
            if (!Vars.Config.CBS.WhiplashMarker || hook == null) return;
            GameObject go = new GameObject("VRTRAKILL Whiplash Aim Marker") { layer = 2 };
            go.transform.SetParent(hook.transform, false);
            WhiplashAimMarker marker = go.AddComponent<WhiplashAimMarker>();
            marker.Hook = hook;
        }

        private void Awake()
        {
            LR = gameObject.AddComponent<LineRenderer>();
            LR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            LR.receiveShadows = false;
            LR.allowOcclusionWhenDynamic = false;
            LR.useWorldSpace = true;
            // Looping joins the last point back to the first, so the four points draw a closed
            // diamond.
            LR.loop = true;
            LR.positionCount = Points.Length;
            LR.sortingLayerName = "AlwaysOnTop";
            LR.material = Mat = new Material(Shader.Find("GUI/Text Shader"));
            LR.startColor = LR.endColor = MarkerColor;
            LR.enabled = false;
        }

        // The material was made for this ring alone.
        private void OnDestroy() => Destroy(Mat);

        private void LateUpdate()
        {
            VRArmsSystem arms = Visible() ? Vars.Registered<VRArmsSystem>() : null;
            Transform Aim = arms != null && arms.GunOffset != null ? arms.GunOffset.transform : null;
            // Hidden whenever the marker should not show or there is no gun offset to aim from.
            if (Aim == null) { LR.enabled = false; return; }

            float Dist = Vars.Config.CBS.CrosshairDistance;
            Vector3 Center = Aim.position + Aim.forward * Dist;
            /* Sized in proportion to the distance, so the ring keeps its angular size. */
            float Size = 0.012f * Dist;
            // At a distance of 5 the points sit 0.06 from the centre, and the line is 0.015 wide.
            Vector3 Up = Aim.up * Size, Right = Aim.right * Size;
            Points[0] = Center + Up;
            Points[1] = Center + Right;
            Points[2] = Center - Up;
            Points[3] = Center - Right;
            LR.SetPositions(Points);
            LR.startWidth = LR.endWidth = Size * 0.25f;
            LR.enabled = true;
        }

        private bool Visible()
        {
            if (Hook == null || !Hook.equipped || Hook.state != HookState.Ready) return false;
            if (Vars.IsMainMenu || Vars.IsPaused || Vars.IsPlayerFrozen || Vars.IsPlayerUsingShop) return false;
            FistControl fc = Vars.Registered<FistControl>();
            return fc != null && fc.activated && !fc.shopping;
        }
    }
}
