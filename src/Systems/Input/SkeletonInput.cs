using System;
using UnityEngine;
using Valve.VR;

namespace Plugin.Systems.Input
{
    /// <summary>
    /// Finger tracking from SteamVR hand skeleton input: one skeleton action per hand, of which
    /// only the five finger curls are read, between 0 (straight) and 1 (fully bent).
    ///
    /// A missing action or a silent controller simply keeps the fixed hand pose; a single throw
    /// disables finger tracking for the rest of the session.
    /// </summary>
    internal static class SkeletonInput
    {
        private const string LeftPath = "/actions/default/in/SkeletonLeftHand";
        private const string RightPath = "/actions/default/in/SkeletonRightHand";
        /// <summary>
        /// -1 never equals a frame count, so the first call always updates.
        /// </summary>
        private static int UpdatedFrame = -1;

        private static SteamVR_Action_Skeleton Left;
        private static SteamVR_Action_Skeleton Right;
        /// <summary>
        /// Nothing resets Failed, so once it is set finger tracking stays off for the session.
        /// </summary>
        private static bool Failed;
        private static bool LoggedLeft;
        private static bool LoggedRight;

        private static bool EnsureCreated()
        {
            if (Failed) return false;
            // Left and Right are always set or cleared together, so Left alone tells whether both
            // exist.
            if (Left != null) return true;
            // Returns false without setting Failed, so creation is retried once SteamVR input is
            // initialized.
            if (!SteamVR_Input.initialized) return false;
            try
            {
                Left = Create(LeftPath);
                Right = Create(RightPath);
                // Both hands must resolve. A single working hand is not tracked.
                if (Left == null || Right == null)
                {
                    Failed = true;
                    Left = null;
                    Right = null;
                    Vars.Log.LogWarning("Finger tracking: SteamVR has no handle for the skeleton " +
                        "actions. Hands keep their fixed pose.");
                    return false;
                }
                Vars.Log.LogInfo("Finger tracking: skeleton actions created.");
                return true;
            }
            catch (Exception E)
            {
                Failed = true;
                Left = null;
                Right = null;
                Vars.Log.LogError("Finger tracking turned off, the skeleton actions failed: " + E.Message);
                return false;
            }
        }

        private static SteamVR_Action_Skeleton Create(string Path)
        {
            var Action = SteamVR_Action.Create<SteamVR_Action_Skeleton>(Path);
            Action.Initialize(true, false);
            // No handle means the manifest does not contain this action, there is nothing to read
            if (Action.handle == 0ul) return null;
            // Only the summary data is read, the per bone transforms are never used
            Action.onlyUpdateSummaryData = true;
            return Action;
        }

        private static void UpdateOnce()
        {
            var Frame = Time.frameCount;
            // Both hands are updated at most once per frame, so querying left and right in one
            // frame reads SteamVR only once.
            if (UpdatedFrame == Frame) return;
            UpdatedFrame = Frame;
            Left.UpdateValueWithoutEvents();
            Right.UpdateValueWithoutEvents();
        }

        /// <summary>
        /// Fills Curls (thumb, index, middle, ring, pinky, 0 straight and 1 fully bent) for one
        /// hand. Returns false whenever finger tracking is off or the controller reports no hand,
        /// the caller keeps the fixed pose in that case.
        /// </summary>
        public static bool TryGetCurls(SteamVR_Input_Sources Hand, float[] Curls)
        {
            // Needs room for five fingers. Entries past the fifth are never touched.
            if (Curls == null || Curls.Length < 5) return false;
            if (!EnsureCreated()) return false;

            var Action = Hand == SteamVR_Input_Sources.RightHand ? Right
                : Hand == SteamVR_Input_Sources.LeftHand ? Left : null;
            // Sources other than the two hands have no skeleton.
            if (Action == null) return false;

            try { UpdateOnce(); }
            catch (Exception E)
            {
                // Clearing both actions and setting Failed makes every later call return false at
                // once.
                Failed = true;
                Left = null;
                Right = null;
                Vars.Log.LogError("Finger tracking turned off, the skeleton update failed: " + E.Message);
                return false;
            }

            // No curl to follow while the action is inactive or the controller is disconnected
            if (!Action.GetActive() || !Action.GetDeviceIsConnected()) return false;
            var Source = Action.fingerCurls;
            if (Source == null || Source.Length < 5) return false;
            // Curls is written only here, so every false return leaves the caller's values
            // unchanged.
            for (var Finger = 0; Finger < 5; Finger++)
                Curls[Finger] = float.IsNaN(Source[Finger]) ? 0f : Mathf.Clamp01(Source[Finger]);
            // Logged once per hand per session, on the first successful read.
            if (Hand == SteamVR_Input_Sources.LeftHand && !LoggedLeft)
            {
                LoggedLeft = true;
                Vars.Log.LogInfo("Finger tracking: left hand skeleton data received.");
            }
            else if (Hand == SteamVR_Input_Sources.RightHand && !LoggedRight)
            {
                LoggedRight = true;
                Vars.Log.LogInfo("Finger tracking: right hand skeleton data received.");
            }
            return true;
        }
    }
}
