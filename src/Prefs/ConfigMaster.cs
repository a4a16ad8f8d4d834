using UnityEngine;

namespace Plugin.Prefs;

/// <summary>Desktop hot-keys, read by StreamerView each frame; null turns a key off.</summary>
public static class ConfigMaster
{
    public static KeyCode? ToggleStreamerView = KeyCode.F9;
    public static KeyCode? CycleComparison = KeyCode.F10;
}
