/*
 * Chooses the SteamVR action manifest by rewriting one line of OpenVRSettings.asset in the
 * streaming assets folder. The left handed path is used only when the config flag is set and that
 * manifest exists. A missing file or a missing manifest line ends the call with a warning, and any
 * exception is logged, never thrown.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.XR;
using Valve.VR;

namespace Plugin.Systems.Input
{
    internal static class LeftHandedBindings
    {
        /// <summary>
        /// Matched ordinally at the start of a line after leading whitespace; everything after it
        /// on that line is replaced.
        /// </summary>
        private const string Key = "ActionManifestFileRelativeFilePath:";
        private const string RightHanded = @"StreamingAssets\SteamVR\actions.json";
        private const string LeftHanded = @"StreamingAssets\SteamVR\actions_lefthanded.json";

        /// <summary>
        /// Points the action manifest line in SteamVR's OpenVRSettings.asset at actions.json for
        /// right handed players or at actions_lefthanded.json for left handed ones, following the
        /// "Left handed" setting. The file is only rewritten when that line changes.
        /// </summary>
        public static void SelectManifest()
        {
            try
            {
                var Streaming = Path.Combine(Application.streamingAssetsPath, "SteamVR");
                var SettingsFile = Path.Combine(Streaming, "OpenVRSettings.asset");
                if (!File.Exists(SettingsFile))
                {
                    Vars.Log.LogWarning("OpenVRSettings.asset is missing; the button layout cannot follow " +
                        "\"Left handed\".");
                    return;
                }

                // Right handed is the fallback both when the flag is off and when the left handed
                // manifest is absent.
                var Wanted = RightHanded;
                if (Vars.Config.Controllers.LeftHanded)
                {
                    if (File.Exists(Path.Combine(Streaming, "actions_lefthanded.json")))
                        Wanted = LeftHanded;
                    else
                        Vars.Log.LogWarning("actions_lefthanded.json is missing (reinstall the mod); the " +
                            "buttons stay right handed.");
                }

                var Lines = File.ReadAllLines(SettingsFile);
                // Only the first matching line is found and edited.
                var Row = Array.FindIndex(Lines, L => L.TrimStart().StartsWith(Key, StringComparison.Ordinal));
                if (Row < 0)
                {
                    Vars.Log.LogWarning("OpenVRSettings.asset has no action manifest line; the button " +
                        "layout cannot follow \"Left handed\".");
                    return;
                }

                // Only the manifest line of this file is changed.
                var Indent = Lines[Row].Substring(0, Lines[Row].IndexOf(Key, StringComparison.Ordinal));
                // Keeps the line's original indentation and puts one space after the key, so an
                // indent of two spaces yields two spaces, the key, a space, then the path.
                var Rebuilt = Indent + Key + " " + Wanted;
                // Skipping equal lines means a file already pointing at the wanted manifest is not
                // rewritten.
                if (Lines[Row] != Rebuilt)
                {
                    Lines[Row] = Rebuilt;
                    File.WriteAllLines(SettingsFile, Lines);
                }

                Vars.Log.LogInfo("Button layout: " + (Wanted == LeftHanded
                    ? "left handed (mirrored)" : "right handed") + ".");
            }
            catch (Exception E)
            {
                Vars.Log.LogWarning("The button layout cannot follow \"Left handed\": " + E.Message);
            }
        }
    }
}
