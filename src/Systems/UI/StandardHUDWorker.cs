using UnityEngine;

namespace Plugin.Systems.UI
{
    // Shows the standard HUD only while the game's HUD type preference is 1.
    internal class StandardHUDWorker : MonoBehaviour
    {
        public GameObject StandardHUD;
        public void Update()
        {
            if (StandardHUD == null) return;
            // A missing preference reads as 0, which hides the HUD. This runs every frame, so it
            // overrides any other toggling.
            if (MonoSingleton<PrefsManager>.Instance.GetInt("hudType", 0) == 1)
            {
                StandardHUD.SetActive(true);
            }
            else
            {
                StandardHUD.SetActive(false);
            }
        }
    }
}
