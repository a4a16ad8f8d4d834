using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Plugin.Systems.UI
{
    /// <summary>
    /// Keeps a canvas floating in front of the camera. It follows the gaze while the player is not
    /// frozen. While frozen it stays level, and moves to the view only when its active children
    /// change.
    /// </summary>
    internal sealed class UICanvas : MonoBehaviour
    {
        /// <summary>
        /// The offset from the camera to the canvas. It is set at length Distance and may be
        /// shorter once projected level.
        /// </summary>
        private Vector3 LastCamFwd = Vector3.zero;
        private int LastChildren;
        private const float Distance = 72f;
        private const float LookAwayMargin = 10f;       // past the edge, not just at it
        private const float MaxEdge = 30f;

        private bool RecenterNext = true;               // first change after unfreezing: move it to the view

        private readonly HashSet<int> WasActive = new HashSet<int>();   // children active at the last check

        private static int ChangesLogged;
        private const int MaxChangeLogs = 40;           // per run
        private static float Scale {
            get { return Vars.Config.UIInteraction.UISize; }
        }

        // follow the camera: in front of it, facing the same way
        private void UpdatePos()
        {
            LastCamFwd = Vars.MainCamera.transform.forward * Distance;
            transform.rotation = Vars.MainCamera.transform.rotation;
        }

        // keep the placement level with the floor (gravity up) and face along it
        private void ResetPos()
        {
            // Up follows the gravity rotation, falling back to world up when no CameraController
            // is registered.
            Vector3 Up = Vars.Registered<CameraController>() is CameraController CC
                ? CC.gravityRotation * Vector3.up : Vector3.up;
            LastCamFwd = Vector3.ProjectOnPlane(LastCamFwd, Up);
            // A zero projection keeps the previous rotation rather than passing a zero vector to
            // LookRotation.
            if (LastCamFwd != Vector3.zero)
            {
                transform.rotation = Quaternion.LookRotation(LastCamFwd, Up);
            }
        }

        // move to the current gaze, projected onto the floor plane
        private void Recenter()
        {
            UpdatePos();

            Vector3 Up = Vars.Registered<CameraController>() is CameraController CC
               ? CC.gravityRotation * Vector3.up : Vector3.up;
            Vector3 Fwd = Vector3.ProjectOnPlane(LastCamFwd, Up);

            // looking nearly straight up or down: the projected forward is too short to trust,
            // so use the camera's up, turned according to the look's direction
            if (Fwd.sqrMagnitude < 324f)
            {
                // Looking down, the camera's up leans along the view; looking up, it leans
                // backwards, so it is flipped.
                float DownTurned = Vector3.Dot(LastCamFwd, Up) < 0f ? 1f : -1f;
                Fwd = Vector3.ProjectOnPlane(Vars.MainCamera.transform.up * DownTurned, Up);
            }

            if (Fwd != Vector3.zero)
            {
                LastCamFwd = Fwd.normalized * Distance;
            }
        }

        // hash of the active direct children
        private int ActiveChildren()
        {
            int H = 17;
            for (int I = 0; I < transform.childCount; I++)
            {
                Transform C = transform.GetChild(I);
                // A different set or order of active children gives a different hash, which is how
                // changes are detected.
                if (C.gameObject.activeSelf) { H = H * 31 + C.GetInstanceID(); }
            }
            return H;
        }

        public void Start()
        {
            transform.localScale = Vector3.one * Scale;

            Canvas CV = GetComponent<Canvas>();
            // Sizing the rect to the reference resolution gives a scaled root canvas a fixed world
            // size.
            if (CV != null && CV.isRootCanvas)
            {
                CanvasScaler CS = GetComponent<CanvasScaler>();
                if (CS != null && CS.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize)
                {
                    RectTransform RT = (RectTransform)transform;
                    RT.sizeDelta = CS.referenceResolution;
                    RT.pivot = new Vector2(0.5f, 0.5f);           // scale around the middle
                }
            }

            LastCamFwd = Vector3.back * Distance;
            UpdatePos();
            LastChildren = ActiveChildren();
            RememberActive();
        }

        // whether the gaze is past the canvas edge plus a margin; Off and Edge are in degrees
        private bool LookingAway(out float Off, out float Edge)
        {
            Vector3 Up = Vars.Registered<CameraController>() is CameraController CC
               ? CC.gravityRotation * Vector3.up : Vector3.up;
            Vector3 Look = Vector3.ProjectOnPlane(Vars.MainCamera.transform.forward, Up);
            Vector3 Placed = Vector3.ProjectOnPlane(LastCamFwd, Up);

            RectTransform RT = transform as RectTransform;
            float HalfWide = RT != null
                ? RT.rect.width * Mathf.Abs(transform.lossyScale.x) * 0.5f
                : 0f;
            // Example: half-width 36 at distance 72 gives atan(0.5) ≈ 26.6°, so looking away needs
            // more than 36.6°. A zero, NaN or missing width uses 30°.
            Edge = HalfWide > 0.01f && !float.IsNaN(HalfWide) && !float.IsInfinity(HalfWide)
                ? Mathf.Min(Mathf.Atan2(HalfWide, Distance) * Mathf.Rad2Deg, MaxEdge)
                : MaxEdge;

            // A degenerate projection counts as fully away.
            Off = Look.sqrMagnitude < 0.0001f || Placed.sqrMagnitude < 0.0001f
                ? 180f : Vector3.Angle(Look, Placed);
            return Off > Edge + LookAwayMargin;
        }

        // instance IDs of the active children, compared against at the next change
        private void RememberActive()
        {
            WasActive.Clear();
            for (int I = 0; I < transform.childCount; I++)
            {
                if (transform.GetChild(I).gameObject.activeSelf)
                {
                    WasActive.Add(transform.GetChild(I).GetInstanceID());
                }
            }
        }

        // names the children that turned on or off since the last check, and counts those removed
        private string ChangedChildren()
        {
            List<string> On = new List<string>(), Off = new List<string>();
            HashSet<int> Active = new HashSet<int>(), Present = new HashSet<int>();
            for (int I = 0; I < transform.childCount; I++)
            {
                Transform C = transform.GetChild(I);
                int Id = C.GetInstanceID();
                bool Now = C.gameObject.activeSelf;
                Present.Add(Id);
                if (Now) Active.Add(Id);
                if (Now != WasActive.Contains(Id))
                {
                    (Now ? On : Off).Add(C.name);
                }
            }
            int Left = 0;
            // IDs no longer among the children were destroyed or reparented.
            foreach (int Id in WasActive) if (!Present.Contains(Id)) Left++;

            // Refreshing the snapshot means the next call reports only newer changes.
            WasActive.Clear();
            WasActive.UnionWith(Active);
            return "on: " + Names(On) + "; off: " + Names(Off) + (Left > 0 ? string.Format("; {0} removed", Left) : "");
        }

        private static string Names(List<string> L)
        {
            return L.Count == 0 ? "-" : string.Join(", ", L.Count > 6 ? L.GetRange(0, 6) : L)
                + (L.Count > 6 ? string.Format(" and {0} more", L.Count - 6) : "");
        }

        public void LateUpdate()
        {
            int Now = ActiveChildren();
            // The limit is shared by all canvases. Once reached, the snapshot is no longer
            // refreshed either.
            bool MayLog = ChangesLogged < MaxChangeLogs;

            if (!Vars.IsPlayerFrozen)
            {
                UpdatePos();
                RecenterNext = true;
                // This keeps the snapshot current, so the first frozen log shows only the change
                // that triggered it.
                if (Now != LastChildren && MayLog) RememberActive();
            }
            else
            {
                if (Now != LastChildren)
                {
                    // move to the view when looking away, or on the first change since unfreezing
                    bool Away = LookingAway(out float Off, out float Edge);
                    bool FirstChange = RecenterNext;
                    RecenterNext = false;
                    if (Away || FirstChange) Recenter();

                    if (MayLog)
                    {
                        ChangesLogged++;
                        // ChangedChildren also refreshes the snapshot. Off and Edge describe the
                        // placement from before Recenter.
                        Vars.Log.LogInfo($"Menu \"{name}\" changed ({ChangedChildren()}); the gaze is {Off:0} deg from its middle, its edge at {Edge:0} deg: "
                            + (FirstChange ? "first change, moved to the view." : Away ? "moved to the view." : "stays where it is."));
                    }
                }
                // The canvas is re-levelled every frozen frame, even without a change.
                ResetPos();
            }

            LastChildren = Now;

            // Position is reapplied every frame, so the canvas follows head movement at a fixed
            // offset.
            transform.position = Vars.MainCamera.transform.position + LastCamFwd;
            // This picks up changes to UISize at runtime.
            if (transform.localScale.x != Scale) transform.localScale = Vector3.one * Scale;
        }
    }
}
