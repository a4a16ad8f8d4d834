using UnityEngine;

namespace VRTRAKILL.Utilities;

public static class Extensions
{
    public static bool HasComponent<T>(this GameObject GO) where T : Component => GO.GetComponent<T>() != null;
}

/// <summary>Small engine helpers.</summary>
public static class Unity
{
    /// <summary>Puts the object and everything under it on one layer, e.g. 5 for the UI.</summary>
    public static void RecursiveChangeLayer(GameObject GO, int Layer)
    {
        GO.layer = Layer;
        foreach (Transform Child in GO.transform) RecursiveChangeLayer(Child.gameObject, Layer);
    }

    /// <summary>Gives To what From draws with; To keeps its own pose, target and enabled state.</summary>
    public static void CopyCameraValues(Camera To, Camera From)
    {
        To.clearFlags = From.clearFlags;
        To.backgroundColor = From.backgroundColor;
        To.cullingMask = From.cullingMask;
        To.nearClipPlane = From.nearClipPlane;
        To.farClipPlane = From.farClipPlane;
        To.fieldOfView = From.fieldOfView;
        To.depth = From.depth;
        To.useOcclusionCulling = From.useOcclusionCulling;
    }
}
