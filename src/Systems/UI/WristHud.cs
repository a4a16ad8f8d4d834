using Plugin.Systems.Controllers;
using Plugin.Systems.VRCamera.Patches;
using UnityEngine;
using UnityEngine.UI;

namespace Plugin.Systems.UI
{
    /// <summary>Claims the game's own HUD so it lives on the VR arm's wrist.
    ///
    /// A sibling behaviour that overrides only LateUpdate: the game keeps animating and
    /// repainting the panel every frame, and this re-places it afterwards and once more just
    /// before rendering.
    ///
    /// The width is fixed in world units; only the scale and the position change, so the
    /// panel's content is drawn exactly as the game lays it out.</summary>
    internal sealed class WristHud : MonoBehaviour
    {
        /// <summary>The panel's width in world units. Its height is whatever the panel's shape
        /// gives.</summary>
        private const float PanelWidth = 0.1f;
        /// <summary>
        /// Measuring walks every child graphic, so it runs once per 60 frames.
        /// </summary>
        private const int MeasureEvery = 60;

        private Vector3 ContentCenter;
        private float ContentWidth;
        private int FramesToMeasure;
        private bool WasOn;
        private readonly Vector3[] Corners = new Vector3[4];
        /* Where LateUpdate last put the panel, for the one-time log in BeforeRender. */
        private Vector3 PlacedAt;
        private bool Placed, LoggedMove;
        /* The active scene's handle, so the one-time layout log repeats once per scene instead of
        once per game start. */
        private int LoggedScene;

        public static void Attach(Component Hud)
        {
            if (Hud == null || Hud.GetComponent<WristHud>() != null) return;
            Hud.gameObject.AddComponent<WristHud>();
        }

        private void OnEnable() { Application.onBeforeRender += BeforeRender; }

        private void OnDisable() { Application.onBeforeRender -= BeforeRender; }

        /* Right before rendering the panel is placed again: the hand keeps moving after
        LateUpdate, and the game's own HUD code can undo the placement. */
        private void BeforeRender()
        {
            // 0.0025 is 5 cm squared. The log fires only once, and only for a move of more than 5
            // cm since this frame's placement.
            if (Placed && !LoggedMove && (transform.position - PlacedAt).sqrMagnitude > 0.0025f)
            {
                LoggedMove = true;
                Vars.Log.LogInfo($"Wrist HUD: moved {(transform.position - PlacedAt).magnitude * 100f:0} cm after it was placed; it is now placed again just before each frame renders.");
            }
            // The whole LateUpdate runs again, so Placed and the measure countdown are updated
            // here too.
            LateUpdate();
        }

        private void LateUpdate()
        {
            // Cleared on every pass, so BeforeRender compares only against a placement made in
            // this same pass.
            Placed = false;
            if (!Vars.Config.UIInteraction.WristHud)
            {
                if (WasOn)
                {
                    WasOn = false;
                    // Zero makes the first frame after turning back on measure at once, because
                    // the decrement takes it to -1.
                    FramesToMeasure = 0;
                    /* Back to flat: let the game put the panel where it belongs. */
                    HUDPos pos = GetComponent<HUDPos>();
                    pos?.CheckPos();
                }
                return;
            }
            WasOn = true;

            VRArmsSystem Arms = Vars.Registered<VRArmsSystem>();
            if (Arms == null) return;
            /* An arm system made before the VR hands has no controller; use one that has, and
            make it the current one. */
            if (Arms.CC == null)
            {
                Arms = null;
                foreach (VRArmsSystem candidate in Object.FindObjectsOfType<VRArmsSystem>())
                {
                    if (candidate.CC != null)
                    {
                        Arms = candidate;
                        break;
                    }
                }
                if (Arms == null) return;
                Arms.MakeCurrent();
                Vars.Log.LogWarning("Wrist HUD: the current arm system had no controller (made before the VR hands); switched to the arm hand's.");
            }
            Vector3 Head = HeadPosition();
            // Zero stands for missing eyes, so a head exactly at the world origin is skipped as
            // well.
            if (Head == Vector3.zero) return;

            // FramesToMeasure starts at zero, so the very first placed frame has measured extents.
            if (--FramesToMeasure <= 0)
            {
                Measure();
                FramesToMeasure = MeasureEvery;
            }
            /* With no visible content the width stays near zero; placing then would drive the
            scale up with nothing to draw. */
            if (ContentWidth <= 1f) return;

            Transform Target = Arms.transform;
            Vector3 Aim = Target.TransformPoint(WristOffset);
            Vector3 UpVec = CameraConverterP.TrackingToWorld() * Vector3.up;
            // Forward points from the head to the wrist point, which is how a Unity UI panel faces
            // its viewer. Up comes from tracking space, not from the arm, so the panel does not
            // roll with the wrist.
            transform.rotation = Quaternion.LookRotation(Aim - Head, UpVec);
            // A panel 400 units wide gives 0.1 / 400 = 0.00025 per unit, so it shows 0.1 m wide.
            float Unit = PanelWidth / ContentWidth;
            Vector3 ParentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            if (ParentScale.x == 0f || ParentScale.y == 0f || ParentScale.z == 0f) return;
            // Dividing by the parent's world scale makes this object's world scale come out at
            // Unit. A zero axis would divide by zero, hence the return above.
            transform.localScale = new Vector3(Unit / ParentScale.x, Unit / ParentScale.y, Unit / ParentScale.z);
            // Rotation and scale must be set first: TransformVector uses them to carry the content
            // centre, not the pivot, onto the wrist point.
            transform.position = Aim - transform.TransformVector(ContentCenter);
            PlacedAt = transform.position;
            Placed = true;

            /* Where the panel stands - once per scene. */
            int Scene = gameObject.scene.handle;
            if (LoggedScene != Scene)
            {
                LoggedScene = Scene;
                Vars.Log.LogInfo($"Wrist HUD: on {Target.name}, hand {(Target.position - Head).magnitude:0.00} m from the head, panel {(transform.position - Head).magnitude:0.00} m from the head and {(transform.position - Target.position).magnitude:0.00} m from the hand.");
            }
        }

        /// <summary>The bounds of the visible graphics, in the panel's own coordinates, taken off
        /// their rect corners. Measured every MeasureEvery frames rather than each frame; with
        /// nothing visible the previous extents are kept.</summary>
        private void Measure()
        {
            // Only x and y extents are used, so z stays zero.
            Vector3 Min = new Vector3(float.MaxValue, float.MaxValue, 0f), Max = new Vector3(float.MinValue, float.MinValue, 0f);
            bool Any = false;
            foreach (Graphic G in GetComponentsInChildren<Graphic>(false))
            {
                // Disabled or fully transparent graphics do not widen the measured content.
                if (!G.enabled || G.color.a <= 0f) continue;
                G.rectTransform.GetWorldCorners(Corners);
                foreach (Vector3 C in Corners)
                {
                    Vector3 In = transform.InverseTransformPoint(C);
                    Min = Vector3.Min(Min, In);
                    Max = Vector3.Max(Max, In);
                }
                Any = true;
            }
            if (!Any) return;
            ContentCenter = new Vector3((Min.x + Max.x) * 0.5f, (Min.y + Max.y) * 0.5f, 0f);
            ContentWidth = Max.x - Min.x;
        }

        /// <summary>The head position the panel is faced at - the middle of the eyes, or zero
        /// while either eye is missing.</summary>
        private static Vector3 HeadPosition()
        {
            Camera L = CameraConverterP.leftEye, R = CameraConverterP.rightEye;
            if (L == null || R == null) return Vector3.zero;
            return (L.transform.position + R.transform.position) * 0.5f;
        }

        /// <summary>Where the panel's content centre sits, in the arm's own frame.</summary>
        private static readonly Vector3 WristOffset = new Vector3(0f, 0.05f, -0.15f);
    }
}
