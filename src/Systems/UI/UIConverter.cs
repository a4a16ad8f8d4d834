using UnityEngine;

namespace Plugin.Systems.UI
{
    /// <summary>Puts screen canvases into the world for the headset.</summary>
    internal static class UIConverter
    {
        internal const int UILayer = 5;

        /// <summary>
        /// Makes the canvas a world-space canvas drawn by the UI camera and the pointer's target.
        /// Unless KeepLayer it moves with everything under it to the UI layer, and unless Placed (its
        /// owner places it) it floats in front of the view with UICanvas. A canvas is converted once.
        /// </summary>
        public static void ConvertCanvas(Canvas C, bool KeepLayer, bool Placed)
        {
            if (C == null || UIInteraction.Canvases.Contains(C)) return;
            C.renderMode = RenderMode.WorldSpace;
            C.worldCamera = Vars.UICamera;
            if (!KeepLayer)
                foreach (Transform T in C.GetComponentsInChildren<Transform>(true)) T.gameObject.layer = UILayer;
            if (!Placed && C.GetComponent<UICanvas>() == null) C.gameObject.AddComponent<UICanvas>();
            UIInteraction.Canvases.Add(C);
            Vars.Log.LogInfo($"Canvas \"{C.name}\" converted for VR.");
        }
    }
}
