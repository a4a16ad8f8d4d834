using Valve.VR;

namespace Plugin.Systems.UI.Patches
{
    /// <summary>What controllers are in hand, as SteamVR names their type.</summary>
    internal static class ButtonPrompts
    {
        /// <summary>The controller type string, e.g. "knuckles" or "playstation_vr2_sense"; empty without a
        /// runtime or a connected controller. The right hand is asked first.</summary>
        public static string ControllerType()
        {
            if (SteamVR.instance == null || OpenVR.System == null) return "";
            foreach (var Role in new[] { ETrackedControllerRole.RightHand, ETrackedControllerRole.LeftHand })
            {
                string Type = SteamVR.instance.GetStringProperty(ETrackedDeviceProperty.Prop_ControllerType_String,
                    OpenVR.System.GetTrackedDeviceIndexForControllerRole(Role));
                if (Type != "") return Type;
            }
            return "";
        }
    }
}
