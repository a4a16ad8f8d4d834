using Plugin.Systems.Feedback;
using Plugin.Systems.Input;
using UnityEngine;
using UnityEngine.Rendering;

namespace Plugin.Systems.VRCamera;

/// <summary>
/// A black field that narrows the view while you move or turn fast, the
/// standard relief against motion sickness in VR.
/// </summary>
internal sealed class ComfortVignette : MonoBehaviour
{
    private const float Distance = 0.25f;
    /// <summary>
    /// The material and mesh are shared by all instances and built only once.
    /// </summary>
    private static Material Mat;
    private static Mesh Quad;

    private Camera Left, Right;
    private Transform Vignette;
    private MeshRenderer Renderer;

    /// <summary>0 when the view is clear, 1 fully covered.</summary>
    internal static float Amount { get; private set; }

    /// <summary>The renderer that draws the vignette.</summary>
    internal static Renderer Ring { get; private set; }

    /// <summary>
    /// -1 lies more than 0.01 from any span (the smallest is 0.72), so the first LateUpdate always
    /// writes UVs.
    /// </summary>
    private static float LastSpan = -1f;

    internal static float? TestAmount;
    private static Vector3 LastVelocity;

    /// <summary>
    /// Adds at most one vignette per left-eye camera. The component lives on the left eye, and the
    /// quad is moved to the eye midpoint.
    /// </summary>
    public static void Attach(Camera LeftEye, Camera RightEye)
    {
        if (LeftEye == null || RightEye == null || LeftEye.GetComponent<ComfortVignette>() != null)
        {
            return;
        }
        var vignette = LeftEye.gameObject.AddComponent<ComfortVignette>();
        vignette.Left = LeftEye;
        vignette.Right = RightEye;
    }

    private void Start()
    {
        if (Mat == null)
        {
            Build();
        }
        LastSpan = -1f;

        var quad = new GameObject("VRTRAKILL Comfort Vignette", typeof(MeshFilter), typeof(MeshRenderer));
        quad.layer = 13;
        quad.transform.SetParent(transform, false);
        quad.GetComponent<MeshFilter>().sharedMesh = Quad;
        Renderer = quad.GetComponent<MeshRenderer>();
        Renderer.sharedMaterial = Mat;
        Renderer.shadowCastingMode = ShadowCastingMode.Off;
        Renderer.receiveShadows = false;
        Renderer.enabled = false;
        Ring = Renderer;
        Vignette = quad.transform;
    }

    /// <summary>
    /// A texture that is clear in the middle and fades to white toward the
    /// edge gives a soft border. The quad reaches 80 degrees to each side
    /// at <see cref="Distance"/>.
    /// </summary>
    private static void Build()
    {
        const int size = 128;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            name = "VRTRAKILL vignette",
        };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres map to -1..1, so the radius is 0 at the middle and about 1.41 at
                // the corners. Alpha is 0 inside 0.35 and 1 beyond 0.8. At radius 0.575 the
                // smoothstep gives 0.5, which is alpha 127.
                float u = (x + 0.5f) / size * 2f - 1f;
                float v = (y + 0.5f) / size * 2f - 1f;
                float radius = Mathf.Sqrt(u * u + v * v);
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.8f, radius));
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }
        texture.SetPixels32(pixels);
        // Drops the CPU copy, so the pixels cannot be read or rewritten afterwards.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        Mat = new Material(Shader.Find("UI/Default"))
        {
            name = "VRTRAKILL vignette",
            mainTexture = texture,
            renderQueue = 4000,
        };
        // Drawn last and always on top.
        Mat.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);

        // 0.25 × tan 80° ≈ 1.42, so the quad is about 2.84 units wide.
        float half = Distance * Mathf.Tan(80f * Mathf.Deg2Rad);
        Quad = new Mesh { name = "VRTRAKILL vignette quad" };
        Quad.vertices = new[]
        {
            new Vector3(-half, -half, 0f), new Vector3(half, -half, 0f),
            new Vector3(half, half, 0f), new Vector3(-half, half, 0f),
        };
        Quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        Quad.colors32 = new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
        Quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        Quad.RecalculateBounds();
    }

    private void LateUpdate()
    {
        // When TestAmount is set, Target is skipped, so LastVelocity is not updated. Amount is
        // still set when there is no renderer.
        Amount = TestAmount ?? Target(Amount);
        float strength = Amount * Vars.Config.Comfort.VignetteStrength;
        if (Renderer == null)
        {
            return;
        }

        float damage = LowHealth.EdgeAlpha;
        // The stronger edge is drawn alone; red and black are never blended.
        bool redWins = damage > strength;
        Renderer.enabled = Mathf.Max(strength, damage) > 0.01f;
        Mat.color = redWins
            ? new Color(0.55f, 0f, 0f, damage)
            : new Color(0f, 0f, 0f, strength);

        // A wider UV span shrinks the clear circle; the red damage edge
        // keeps a fixed, wide opening.
        float span = Mathf.Lerp(0.72f, 4.26f, redWins ? 0.1f : Amount);
        // Rewriting UVs allocates arrays, so changes of 0.01 or less are skipped.
        if (Mathf.Abs(span - LastSpan) > 0.01f)
        {
            LastSpan = span;
            float min = 0.5f - 0.5f * span;
            float max = 0.5f + 0.5f * span;
            Quad.uv = new[] { new Vector2(min, min), new Vector2(max, min), new Vector2(max, max), new Vector2(min, max) };
        }

        // Follow the midpoint of the eyes.
        if (Vignette != null && Right != null)
        {
            // Half the right eye's local x offset centres the quad between the eyes, 0.25 ahead.
            float x = Left.transform.InverseTransformPoint(Right.transform.position).x * .5f;
            Vignette.localPosition = new Vector3(x, 0f, Distance);
            Vignette.localRotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Moves the amount toward a target set by speed, falling, boosting,
    /// slamming, sharp direction changes and smooth turning.
    /// </summary>
    private static float Target(float Current)
    {
        float target = 0f;
        // With the vignette off the target is 0, so the view clears gradually instead of at once.
        if (Vars.Config.Comfort.Vignette)
        {
            var movement = Vars.Registered<NewMovement>();
            if (movement != null && movement.rb != null && !Vars.IsPaused)
            {
                var velocity = movement.rb.velocity;

                // Vertical speed counts half.
                var weighted = velocity;
                weighted.y *= 0.5f;
                // 12 maps to 0 and 35 maps to 1, so 23.5 gives 0.5. Falling straight down at 30
                // counts as 15, giving about 0.13.
                target = Mathf.InverseLerp(12f, 35f, weighted.magnitude);

                if (movement.boost)
                {
                    target = Mathf.Max(target, 0.85f);
                }
                if (movement.slamForce > 0f || velocity.y < -25f)
                {
                    target = Mathf.Max(target, 0.8f);
                }

                // Direction changes do not show in the magnitude alone.
                float dt = Mathf.Max(Time.deltaTime, Time.fixedDeltaTime);
                var turn = velocity - LastVelocity;
                turn.y = 0f;
                // 400 per second squared: with dt 0.02, a change of more than 8 units per second.
                if (dt > 0f && turn.magnitude / dt > 400f)
                {
                    target = Mathf.Max(target, 0.75f);
                }
                // Updated only while moving and unpaused, so the first check after a pause
                // compares against the velocity from before it.
                LastVelocity = velocity;
            }

            // Only smooth turning past the deadzone counts; snap turning adds nothing.
            if (Mathf.Abs(InputVars.TurnVector.x) > Vars.Config.Controllers.Deadzone && !Vars.Config.Controllers.SnapTurn)
            {
                target = Mathf.Max(target, 0.8f);
            }
        }

        // Rises at 6 and falls at 2 per unscaled second: 0 to 1 takes about 0.17 s, and 1 to 0
        // takes 0.5 s, regardless of time scale.
        return Mathf.MoveTowards(Current, target, Time.unscaledDeltaTime * (target > Current ? 6f : 2f));
    }
}
