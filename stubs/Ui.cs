// Stand-in for the engine's UI (UnityEngine: RectTransform, Canvas, CanvasGroup; UnityEngine.UI;
// UnityEngine.Events; UnityEngine.EventSystems). Layout math is real: a RectTransform's rect comes from its
// anchors, pivot and sizeDelta inside its parent's rect, and a screen-space root canvas is sized to the
// Screen divided by its scale factor (from its CanvasScaler). Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>A Transform laid out in its parent's rect. anchoredPosition is the pivot's place relative to
    /// the anchors' reference point; it is kept (and the local position follows) when anchors, pivot, sizes or
    /// the parent (SetParent without keeping the world position) change, as the engine does.</summary>
    public class RectTransform : Transform
    {
        internal Vector2 Amin = new(0.5f, 0.5f), Amax = new(0.5f, 0.5f), Pv = new(0.5f, 0.5f), Sd = new(100, 100), Ap;
        // The local position Ap was last matched with; a different one means the Transform was moved directly.
        Vector3 Seen;

        static Rect RectOf(Transform Parent) => Parent is RectTransform R ? R.rect : default;
        // The anchors' reference point in the parent's local space: between the anchors by the pivot.
        Vector2 Ref(Transform Parent) { var R = RectOf(Parent); return R.position + (Amin + (Amax - Amin) * Pv) * R.size; }
        void Sync(Transform Parent) { if (Lp != Seen) { Ap = (Vector2)Lp - Ref(Parent); Seen = Lp; } }
        void Push() { var R = Ref(P); Lp = new Vector3(R.x + Ap.x, R.y + Ap.y, Lp.z); Seen = Lp; }

        /// <summary>A screen-space root canvas is as large as the screen, in its own scaled units.</summary>
        bool Driven(out Vector2 S)
        {
            S = default;
            var C = go?.GetComponent<Canvas>();
            if (C is null || C.renderMode == RenderMode.WorldSpace || !C.isRootCanvas) return false;
            S = new Vector2(Screen.width, Screen.height) / C.scaleFactor;
            return true;
        }

        /// <summary>Runs a change that moves reference points, then lays this and everything below out again.</summary>
        void Keep(Action Change, Transform Old = null)
        {
            var All = go.GetComponentsInChildren<RectTransform>(true);
            foreach (var R in All) R.Sync(R == this ? Old ?? P : R.P);
            Change();
            foreach (var R in All) R.Push();
        }

        internal override void Reparented(Transform Old, bool Stays)
        {
            if (Stays) { Seen = Lp; Ap = (Vector2)Lp - Ref(P); Keep(() => { }); }
            else Keep(() => { }, Old);
        }

        public Vector2 anchorMin { get => Amin; set => Keep(() => Amin = value); }
        public Vector2 anchorMax { get => Amax; set => Keep(() => Amax = value); }
        public Vector2 pivot { get => Pv; set => Keep(() => Pv = value); }
        public Vector2 sizeDelta { get => Driven(out var S) ? S : Sd; set => Keep(() => Sd = value); }
        public Vector2 anchoredPosition { get { Sync(P); return Ap; } set { Ap = value; Push(); } }

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * Pv;
            set { var D = value - offsetMin; sizeDelta -= D; anchoredPosition += D * (Vector2.one - Pv); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (Vector2.one - Pv);
            set { var D = value - offsetMax; sizeDelta += D; anchoredPosition += D * Pv; }
        }

        /// <summary>In local space around the pivot: size = (anchorMax - anchorMin) * parent size + sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var S = Driven(out var D) ? D : (Amax - Amin) * RectOf(P).size + Sd;
                return new Rect(-S * Pv, S);
            }
        }

        /// <summary>Bottom left, top left, top right, bottom right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var R = rect;
            fourCornersArray[0] = new(R.xMin, R.yMin); fourCornersArray[1] = new(R.xMin, R.yMax);
            fourCornersArray[2] = new(R.xMax, R.yMax); fourCornersArray[3] = new(R.xMax, R.yMin);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode Mode;
        float Sf = 1;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>Leaving screen space keeps the size the screen gave the canvas, as the engine does.</summary>
        public RenderMode renderMode
        {
            get => Mode;
            set
            {
                if (transform is RectTransform R && value == RenderMode.WorldSpace && Mode != value) R.Sd = R.sizeDelta;
                Mode = value;
            }
        }

        /// <summary>The topmost canvas above (or this one).</summary>
        public Canvas rootCanvas
        {
            get
            {
                var Root = this;
                for (var T = transform.parent; T != null; T = T.parent)
                    if (T.GetComponent<Canvas>() is Canvas C) Root = C;
                return Root;
            }
        }
        public bool isRootCanvas => rootCanvas == this;

        /// <summary>A screen-space root canvas takes it from an enabled CanvasScaler; otherwise the value set.</summary>
        public float scaleFactor
        {
            get => Mode != RenderMode.WorldSpace && GetComponent<UI.CanvasScaler>() is UI.CanvasScaler S && S.enabled && isRootCanvas ? S.Factor() : Sf;
            set => Sf = value;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>Listeners added at run time, called in order.</summary>
    public class UnityEvent
    {
        readonly List<UnityAction> Calls = new();
        public void AddListener(UnityAction call) => Calls.Add(call);
        public void Invoke() { foreach (var C in Calls.ToArray()) C(); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    /// <summary>Something drawn on a canvas.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    }

    /// <summary>A control the pointer can use; interactable only while every CanvasGroup above allows it.</summary>
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var T = transform; T != null; T = T.parent)
                foreach (var G in T.GetComponents<CanvasGroup>())
                {
                    if (G.enabled && !G.interactable) return false;
                    if (G.enabled && G.ignoreParentGroups) return true;
                }
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1;

        /// <summary>With screen size: 2 to the power of the log2 ratios of width and height mixed by
        /// matchWidthOrHeight; e.g. a 1920x1200 screen for 1920x1080 matched on height gives 1200/1080.</summary>
        internal float Factor()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float W = Screen.width / referenceResolution.x, H = Screen.height / referenceResolution.y;
            return screenMatchMode switch
            {
                ScreenMatchMode.Expand => Mathf.Min(W, H),
                ScreenMatchMode.Shrink => Mathf.Max(W, H),
                _ => MathF.Pow(2, Mathf.Lerp(MathF.Log2(W), MathF.Log2(H), matchWidthOrHeight)),
            };
        }
    }

    public class LayoutElement : UIBehaviour { }
    public class ContentSizeFitter : UIBehaviour { }
    public abstract class LayoutGroup : UIBehaviour { }
    public class Shadow : UIBehaviour { }
}
