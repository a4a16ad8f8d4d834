/*
 * Attach adds one limiter to an object with an Image; in LateUpdate, after other scripts have set
 * the flash's alpha that frame, the limiter lowers it to the cap from the comfort setting.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Plugin.Systems.UI
{
    // Caps the alpha of a flashing image every frame, following the screen-flash comfort setting.
    internal sealed class FlashLimiter : MonoBehaviour
    {
        private const float ReducedAlpha = 0.25f;

        private Image Img;
        public static void Attach(Component Flash)
        {
            // Skips null, Image-less and already limited objects, so repeated calls never add a
            // second limiter.
            if (Flash == null || Flash.GetComponent<Image>() == null || Flash.GetComponent<FlashLimiter>() != null) return;
            Flash.gameObject.AddComponent<FlashLimiter>();
        }

        public static float Cap
        {
            get
            {
                // A null setting counts as Reduced, and any unrecognized text also gets 0.25.
                string Mode = Vars.Config.Comfort.ScreenFlashes ?? "Reduced";
                if (Mode.Equals("Full", StringComparison.OrdinalIgnoreCase)) return 1f;
                if (Mode.Equals("Off", StringComparison.OrdinalIgnoreCase)) return 0f;
                return ReducedAlpha;
            }
        }

        private void Awake() { Img = GetComponent<Image>(); }

        private void LateUpdate()
        {
            if (Img == null) return;
            float Cap = FlashLimiter.Cap;
            Color C = Img.color;
            if (C.a > Cap) { C.a = Cap; Img.color = C; }
        }
    }
}
