// Stand-in for the game engine's rendering side (UnityEngine): Camera with real projection and view math
// (rendering draws nothing, it only counts), Screen, QualitySettings, renderers, materials, shaders, textures,
// lights and the animator as plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.XR;

namespace UnityEngine;

public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
public enum StereoTargetEyeMask { None, Left, Right, Both }

/// <summary>A camera: projection from fieldOfView/aspect/near/far, view from its transform (both settable).</summary>
public class Camera : Behaviour
{
    public enum StereoscopicEye { Left, Right }
    public static Camera[] allCameras => Loop.Find(typeof(Camera), false).Cast<Camera>().Where(c => c.enabled).ToArray();
    public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
    public int cullingMask = -1;
    public bool useOcclusionCulling = true, allowMSAA = true;
    public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
    public Color backgroundColor = new(0.19f, 0.3f, 0.47f, 0f);
    public RenderTexture targetTexture;
    public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
    public Rect rect = new(0, 0, 1, 1);
    /// <summary>Host knob: how many times this camera rendered (each frame it is on, and each Render()).</summary>
    public int RenderCount;
    float? Aspect; Matrix4x4? Proj, View; readonly Matrix4x4?[] StereoProj = new Matrix4x4?[2];

    public float aspect { get => Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => Aspect = value; }
    public int pixelWidth => (int)((targetTexture ? targetTexture.width : Screen.width) * rect.width);
    public int pixelHeight => (int)((targetTexture ? targetTexture.height : Screen.height) * rect.height);
    public bool stereoEnabled => XRSettings.enabled && stereoTargetEye != StereoTargetEyeMask.None && targetTexture == null;
    public Matrix4x4 projectionMatrix { get => Proj ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); set => Proj = value; }
    /// <summary>World to camera space: the camera looks down -z (OpenGL convention); scale is left out.</summary>
    public Matrix4x4 worldToCameraMatrix
    {
        get => View ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        set => View = value;
    }
    public void ResetWorldToCameraMatrix() => View = null;
    /// <summary>The eye's projection: the one set for it, else the headset lens's (the outer side wider) while stereo, else the camera's.</summary>
    public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye e)
    {
        if (StereoProj[(int)e] is { } m) return m;
        if (!stereoEnabled) return projectionMatrix;
        float n = nearClipPlane, l = e == StereoscopicEye.Left ? Lens.Outer : Lens.Inner, r = e == StereoscopicEye.Left ? Lens.Inner : Lens.Outer;
        return Matrix4x4.Frustum(-l * n, r * n, -Lens.Down * n, Lens.Up * n, n, farClipPlane);
    }
    /// <summary>Viewport x, y (0..1) and the depth in front of the camera plane.</summary>
    public Vector3 WorldToViewportPoint(Vector3 p)
    {
        var v = worldToCameraMatrix.MultiplyPoint3x4(p); var c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1);
        return new(c.x / c.w * 0.5f + 0.5f, c.y / c.w * 0.5f + 0.5f, -v.z);
    }
    public delegate void CameraCallback(Camera cam);
    /// <summary>Called as any camera starts to draw.</summary>
    public static CameraCallback onPreRender;
    /// <summary>Draws nothing; counts the render.</summary>
    public void Render() { onPreRender?.Invoke(this); RenderCount++; }
}

/// <summary>The game window; width and height are host knobs.</summary>
public static class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
    internal static void Reset() { width = 1920; height = 1080; }
}

public static class QualitySettings { public static int vSyncCount { get; set; } = 1; }

public static class Resources
{
    /// <summary>Every live object of the type, active or not.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Loop.FindAll(typeof(T)).Cast<T>().ToArray();
}

/// <summary>Draws an object with materials (here it draws nothing).</summary>
public class Renderer : Component
{
    Material[] Shared = new Material[1]; bool Own;
    public bool enabled { get; set; } = true;
    public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public Material sharedMaterial { get => Shared.FirstOrDefault(); set { Shared = new[] { value }; Own = false; } }
    /// <summary>This renderer's own copies of its materials, made on first use.</summary>
    public Material[] materials { get { if (!Own) { Shared = Shared.Select(m => m ? new Material(m) : m).ToArray(); Own = true; } return (Material[])Shared.Clone(); } set { Shared = (Material[])value.Clone(); Own = true; } }
    public Material material { get => materials.FirstOrDefault(); set { Shared = new[] { value }; Own = true; } }
}
public class MeshRenderer : Renderer { }
public class MeshFilter : Component { public Mesh sharedMesh; }
public class Mesh : Object { public Vector3[] vertices; public int[] triangles; public Vector2[] uv; public Color32[] colors32; public void RecalculateBounds() { } }

/// <summary>A line through points, drawn nothing; its points and look are plain state.</summary>
public class LineRenderer : Renderer
{
    Vector3[] Points = new Vector3[2];
    public bool useWorldSpace = true, loop, allowOcclusionWhenDynamic = true;
    public float startWidth = 1, endWidth = 1;
    public Color startColor = Color.white, endColor = Color.white;
    public string sortingLayerName = "Default";
    public int positionCount { get => Points.Length; set => Array.Resize(ref Points, value); }
    public Vector3 GetPosition(int i) => Points[i];
    public void SetPositions(Vector3[] p) => Array.Copy(p, Points, Math.Min(p.Length, Points.Length));
}

/// <summary>A shader by name; property ids and global values.</summary>
public class Shader : Object
{
    static readonly List<string> Ids = new();
    static readonly Dictionary<int, object> Globals = new();
    public static Shader Find(string name) => new() { N = name };
    public static int PropertyToID(string name) { lock (Ids) { var i = Ids.IndexOf(name); if (i < 0) { Ids.Add(name); i = Ids.Count - 1; } return i; } }
    public static void SetGlobalFloat(int id, float v) => Globals[id] = v;
    internal static void Reset() => Globals.Clear();
}

/// <summary>A shader with its property values.</summary>
public class Material : Object
{
    readonly Dictionary<int, object> Props = new();
    public Shader shader;
    public int renderQueue = 2000;
    public Material(Shader shader) { this.shader = shader; N = shader ? shader.name : ""; }
    public Material(Material source) { shader = source.shader; renderQueue = source.renderQueue; N = source.N; foreach (var kv in source.Props) Props[kv.Key] = kv.Value; }
    T Get<T>(string n, T d = default) => Props.TryGetValue(Shader.PropertyToID(n), out var v) && v is T t ? t : d;
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => Get<Texture>("_MainTex"); set => Props[Shader.PropertyToID("_MainTex")] = value; }
    public void SetColor(string n, Color c) => Props[Shader.PropertyToID(n)] = c;
    public Color GetColor(string n) => Get(n, Color.white);
    public void SetFloat(string n, float v) => Props[Shader.PropertyToID(n)] = v;
    public void SetInt(string n, int v) => SetFloat(n, v);
}

public enum TextureWrapMode { Repeat, Clamp }
public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public class Texture : Object { public virtual int width { get; set; } public virtual int height { get; set; } public TextureWrapMode wrapMode { get; set; } }

/// <summary>A texture with its pixels in memory (bottom row first) until Apply makes it unreadable.</summary>
public class Texture2D : Texture
{
    readonly Color[] Px; bool Readable = true;
    Color[] R => Readable ? Px : throw new UnityException($"Texture '{name}' is not readable");
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { base.width = width; base.height = height; Px = new Color[width * height]; }
    public Color GetPixel(int x, int y) => R[y * width + x];
    public void SetPixel(int x, int y, Color c) { if (R != null && x >= 0 && y >= 0 && x < width && y < height) Px[y * width + x] = c; }
    public void SetPixels(Color[] c) => Array.Copy(c, R, Math.Min(c.Length, Px.Length));
    public void SetPixels32(Color32[] c) => SetPixels(c.Select(p => (Color)p).ToArray());
    public void Apply() { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) => Readable &= !makeNoLongerReadable;
}

/// <summary>A render target; its size is fixed once created.</summary>
public class RenderTexture : Texture
{
    bool Made;
    public static RenderTexture active { get; set; }
    public int depth { get; set; }
    public RenderTexture(int width, int height, int depth) { base.width = width; base.height = height; this.depth = depth; }
    public override int width { get => base.width; set { if (Made) throw new InvalidOperationException("RenderTexture is created"); base.width = value; } }
    public override int height { get => base.height; set { if (Made) throw new InvalidOperationException("RenderTexture is created"); base.height = value; } }
    public bool Create() => Made = true;
    public void Release() => Made = false;
}

/// <summary>A rectangle of a texture, in pixels, with its pivot.</summary>
public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new() { texture = t, rect = r, pivot = new Vector2(pivot.x * r.width, pivot.y * r.height) };
}

public class Light : Behaviour { public float intensity = 1; }

public struct AnimatorStateInfo { public int shortNameHash, fullPathHash; }

/// <summary>An animation state machine as plain state: bool parameters by hash; the host sets State and InTransition.</summary>
public class Animator : Behaviour
{
    readonly Dictionary<int, bool> Bools = new();
    public AnimatorStateInfo State;
    public bool InTransition;
    public static int StringToHash(string n) { unchecked { var h = (int)2166136261; foreach (var c in n) h = (h ^ c) * 16777619; return h; } }
    public bool GetBool(string n) => GetBool(StringToHash(n));
    public bool GetBool(int id) => Bools.TryGetValue(id, out var v) && v;
    public void SetBool(string n, bool v) => Bools[StringToHash(n)] = v;
    public bool IsInTransition(int layer) => InTransition;
    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => State;
    public void Play(string n) => State = new AnimatorStateInfo { shortNameHash = StringToHash(n), fullPathHash = StringToHash(n) };
}
