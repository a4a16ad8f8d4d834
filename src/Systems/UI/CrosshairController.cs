using UnityEngine;
using Valve.VR;

namespace Plugin.Systems.UI
{
    // In menus without controller pointing, the crosshair sits at a fixed spot in front of the camera.
    // Otherwise it rides the dominant hand's aim at the distance of whatever that hand points at,
    // scaled with that distance so it keeps its apparent size.
    internal class CrosshairController : MonoBehaviour
    {
        private const float Reach = 200f;
        private const float Closest = 0.25f;        // nearest distance it is ever placed at
        private const float EaseRate = 20f;
        private Vector3 BaseScale;
        private Vector3 Offset = new Vector3(-0.2f, -2.75f, 0f);
        private float Shown = -1f;                                  // negative = not placed yet

        public float Length
        {
            get { return Vars.Config.CBS.CrosshairDistance; }
        }

        public void LateUpdate()
        {
            // A zero scale means the base scale has not been captured yet. It is read from the
            // object on the first frame and kept after that.
            if (BaseScale == Vector3.zero) BaseScale = transform.localScale;

            bool FlatMode = Vars.IsPlayerFrozen || Vars.IsPlayerUsingShop;

            if (FlatMode && !Vars.Config.UIInteraction.ControllerBased)
            {
                transform.localScale = BaseScale;
                // Offset is added in world space, so it does not turn with the camera.
                transform.position = Vars.MainCamera.transform.position
                                     + Vars.MainCamera.transform.forward * Length * Closest
                                     + Offset;
                return;
            }

            Transform Aim = Vars.DominantHand.transform;
            float Dist = AimDistance(Aim, FlatMode);
            // This easing does not depend on frame rate. At 90 fps, dt ≈ 0.011 and T ≈ 1 − e^−0.22
            // ≈ 0.20, so about a fifth of the gap closes each frame. It uses unscaled time so it
            // keeps moving while game time is stopped.
            float T = 1f - Mathf.Exp(-EaseRate * Time.unscaledDeltaTime);
            // The first placement snaps straight to the distance instead of easing up from −1.
            Shown = Shown < 0f ? Dist : Mathf.Lerp(Shown, Dist, T);

            transform.position = Aim.position + Aim.forward * Shown;
            transform.rotation = Aim.rotation;
            // Scale grows in proportion to distance. With Length 10 and Shown 5, the crosshair is
            // half its base scale. The Max guards against dividing by zero.
            transform.localScale = BaseScale * (Shown / Mathf.Max(Length, 0.01f));
        }

        private float AimDistance(Transform Aim, bool Laser)
        {
            // while this hand's UI pointer is on a canvas, use the distance to that hit
            SteamVR_Input_Sources Hand = Vars.Config.Controllers.LeftHanded
                ? SteamVR_Input_Sources.LeftHand : SteamVR_Input_Sources.RightHand;
            if (Laser && UIInteraction.HasHit && UIInteraction.ActiveHand == Hand)
            {
                // The dot product measures the hit along the aim ray, not the straight-line
                // distance to it.
                return Mathf.Max(Closest, Vector3.Dot(UIInteraction.HitPoint - Aim.position, Aim.forward));
            }

            if (Physics.Raycast(Aim.position, Aim.forward, out RaycastHit Hit, Reach,
                    LayerMaskDefaults.Get(LMD.EnvironmentAndBig), QueryTriggerInteraction.Ignore))
            {
                return Mathf.Max(Closest, Hit.distance);
            }

            return Length;     // nothing in the way - base distance
        }
    }
}
