/*
 * Each frame, disables this object's Canvas while the player is frozen and enables it otherwise,
 * looking the Canvas up again until one is found.
 */
using UnityEngine;

namespace Plugin.Systems.UI
{
    internal class HideWhenMenuActive : MonoBehaviour
    {
        private Canvas Canvas;
        private bool ShouldHide
        {
            get
            {
                return Vars.IsPlayerFrozen;
            }
        }

        public void Update()
        {
            if (Canvas == null)
            {
                Canvas = gameObject.GetComponent<Canvas>();
            }
            if (Canvas != null)
            {
                Canvas.enabled = !ShouldHide;
            }
        }
    }
}
